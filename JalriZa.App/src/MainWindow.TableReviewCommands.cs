/*
 * Runs the command handlers of a table-review window: exporting the reviewed table session to a
 * new XLSX file, locating a selection in its source text, starting a case reference, and closing
 * or quitting. Most handlers pass RunAsync a delegate that takes a cancellation token, and the
 * export, run and close delegates are cached in fields so later clicks reuse the same instance.
 * Each request for the table session goes to tableWorker as a WorkerRequest with a five- or
 * ten-minute limit, and all but the resume request carry the draft's session id and revision.
 * Several paths end in OpenSource after setting sourceToOpen, sourceHit or referenceToCreate.
 * Quitting is split into steps: ApplicationQuitting sets a flag, PrepareQuit cancels and waits for
 * the running operation before StopTool, and QuitDecided either clears the flags or closes the
 * window.
 */
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using JalriZa.Core;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace JalriZa.App
{
    public sealed partial class MainWindow {
        private sealed partial class TableReview {
            internal async void SaveAsClick(object a, Microsoft.UI.Xaml.RoutedEventArgs b) {
                // The export delegate is built once and cached in saveAsAction, so every later click passes
                // the same instance to Busy. It reads the file name, mode and draft only when it
                // runs, so each call uses the current values.
                var f = saveAsAction ?? (saveAsAction = async (System.Threading.CancellationToken token) => {
                    // The name is trimmed before checking. For example, " report.XLSX " becomes
                    // "report.XLSX" and passes, because the extension test ignores case.
                    // "sub\report.xlsx" fails because GetFileName returns "report.xlsx", which
                    // differs from the input. An empty name, invalid file-name characters or any
                    // other extension also throw here, before any request is sent.
                    var name = this.fileName.Text.Trim();
                    if (name.Length == 0 || name != System.IO.Path.GetFileName(name) || name.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0 || !name.EndsWith(".xlsx", System.StringComparison.OrdinalIgnoreCase)) {
                        throw new System.IO.InvalidDataException("請輸入不含資料夾路徑的新 XLSX 檔名。");
                    }
                    // The file is always written into the window's chosen folder; only the bare
                    // file name comes from the text box.
                    var path = System.IO.Path.Combine(this.folder, name);
                    // The workspace check is skipped when there is no Workspace.
                    this.tableStore.Workspace?.RequirePath(path, false);
                    var session = this.draft.Value;
                    this.statusText.Text = "正在核對原件並另存…";
                    // Index 0 exports the unmasked original-text tables. Any other index sends a
                    // command whose name ends with MaskMode() and needs a loaded preview.
                    if (this.mode.SelectedIndex == 0) {
                        JalriZa.Core.TableExtractionCompletion completion = await this.tableWorker.Request<JalriZa.Core.TableExtractionCompletion>(new JalriZa.Core.WorkerRequest("table-session-export", "", 0, null/*[Settings]*/, path, null/*[Job]*/, 1600, null/*[string[]]*/, null/*[int[]]*/, null/*[string]*/, null/*[string]*/, null/*[string[]]*/, null/*[PageViewport]*/, null/*[string]*/, null/*[DocumentOutline]*/, null/*[string]*/, false, null/*[int?]*/, null/*[int?]*/, null/*[string]*/, null/*[string]*/, null/*[string[]]*/, null/*[PdfPageArrangement]*/, null/*[int?]*/, null/*[PageTransferBundle]*/, null/*[int?]*/, false, null/*[CopiedIdentityChange]*/, null/*[string]*/, null/*[string]*/, null/*[int?]*/, null/*[CaseSearchHit]*/, null/*[BatesNumbering]*/, null/*[PdfPageMarkings]*/, null/*[PdfCompression]*/, null/*[string]*/, null/*[BatchPublication]*/, null/*[PdfFormChanges]*/, null/*[PdfDesignChanges]*/, null/*[SignatureInput]*/, null/*[SignaturePlacement]*/, null/*[PdfProtectionOptions]*/, null/*[RevisionRequest]*/, null/*[RevisionDraftCommand]*/, null/*[RevisionBatchWork]*/, null/*[OfficeRevisionPick]*/, false, null/*[RestoreApproval]*/, null/*[PdfFlattenOptions]*/, null/*[double[]]*/, null/*[PdfMarkupRequest]*/, null/*[VisualPairRequest]*/, null/*[ComparisonSource[]]*/, null/*[ComparisonSession]*/, null/*[string]*/, null/*[int?]*/, true, null/*[string]*/, null/*[int[]]*/, null/*[TableSession]*/, session.Id, session.Revision, null/*[NativePdfTableSelection]*/, null/*[System.Collections.Generic.Dictionary<System.String,JalriZa.Core.PdfTablePick[]>]*/, null/*[string]*/, null/*[WorkspacePageTarget]*/, null/*[CaseReferenceCommand]*/, null/*[PdfContentCommand]*/, null/*[TextCoordinateContext]*/, false), token, null/*[Action<JalriZa.Core.WorkerProgress>]*/, System.TimeSpan.FromMinutes(10), null/*[TimeSpan?]*/);
                        // The output path is stored in saved so RevealClick can show the file
                        // later.
                        this.saved = completion.Output;
                        this.statusText.Text = $"已另存 {completion.Tables} 份原文表格。{completion.Archive?.Warning}";
                    } else {
                        // Without a loaded masked preview this throws before the worker is
                        // contacted. The preview's Proof is passed in the request.
                        var preview = this.reviewedPreview ?? throw new System.IO.InvalidDataException("請先載入遮蔽預覽。");
                        JalriZa.Core.ReviewedTableExportCompletion exported = await this.tableWorker.Request<JalriZa.Core.ReviewedTableExportCompletion>(new JalriZa.Core.WorkerRequest("table-session-export-" + this.MaskMode(), "", 0, null/*[Settings]*/, path, null/*[Job]*/, 1600, null/*[string[]]*/, null/*[int[]]*/, null/*[string]*/, null/*[string]*/, null/*[string[]]*/, null/*[PageViewport]*/, null/*[string]*/, null/*[DocumentOutline]*/, null/*[string]*/, false, null/*[int?]*/, null/*[int?]*/, null/*[string]*/, null/*[string]*/, null/*[string[]]*/, null/*[PdfPageArrangement]*/, null/*[int?]*/, null/*[PageTransferBundle]*/, null/*[int?]*/, false, null/*[CopiedIdentityChange]*/, null/*[string]*/, null/*[string]*/, null/*[int?]*/, null/*[CaseSearchHit]*/, null/*[BatesNumbering]*/, null/*[PdfPageMarkings]*/, null/*[PdfCompression]*/, preview.Proof, null/*[BatchPublication]*/, null/*[PdfFormChanges]*/, null/*[PdfDesignChanges]*/, null/*[SignatureInput]*/, null/*[SignaturePlacement]*/, null/*[PdfProtectionOptions]*/, null/*[RevisionRequest]*/, null/*[RevisionDraftCommand]*/, null/*[RevisionBatchWork]*/, null/*[OfficeRevisionPick]*/, false, null/*[RestoreApproval]*/, null/*[PdfFlattenOptions]*/, null/*[double[]]*/, null/*[PdfMarkupRequest]*/, null/*[VisualPairRequest]*/, null/*[ComparisonSource[]]*/, null/*[ComparisonSession]*/, null/*[string]*/, null/*[int?]*/, true, null/*[string]*/, null/*[int[]]*/, null/*[TableSession]*/, session.Id, session.Revision, null/*[NativePdfTableSelection]*/, null/*[System.Collections.Generic.Dictionary<System.String,JalriZa.Core.PdfTablePick[]>]*/, null/*[string]*/, null/*[WorkspacePageTarget]*/, null/*[CaseReferenceCommand]*/, null/*[PdfContentCommand]*/, null/*[TextCoordinateContext]*/, false), token, null/*[Action<JalriZa.Core.WorkerProgress>]*/, System.TimeSpan.FromMinutes(10), null/*[TimeSpan?]*/);
                        this.saved = exported.Output;
                        // A recovery-file note is added only when RecoveryPath is set. Null
                        // warnings interpolate as empty text, so the status can end with the table
                        // count alone.
                        this.statusText.Text = $"已另存 {exported.Tables} 份{this.MaskModeLabel()}表格。{(exported.RecoveryPath == null ? "" : "還原檔已留存本機，可由智慧還原選擇。")}{exported.Warning}{exported.Archive?.Warning}";
                    }
                    // This is reached only after a successful export; an exception on either
                    // branch leaves the reveal control hidden.
                    this.reveal.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
                });
                await this.RunAsync(f, false);
            }
            /// <summary>
            /// Both calls are null-conditional, so Cancel does nothing when no operation or history
            /// window exists.
            /// </summary>
            internal void CancelClick(object a, Microsoft.UI.Xaml.RoutedEventArgs b) { operation?.Cancel(); historyWindow?.Close(); }
            /// <summary>
            /// The method group Run is turned into a delegate once and cached in runAction.
            /// CloseClick does the same with ConfirmClose but passes true to RunAsync, unlike the
            /// other handlers.
            /// </summary>
            internal async void RunClick(object a, Microsoft.UI.Xaml.RoutedEventArgs b) { await RunAsync(runAction ?? (runAction = this.Run), false); }
            /// <summary>
            /// Clearing saveError and refreshing both status and controls removes the shown error
            /// without starting any work.
            /// </summary>
            internal void DismissErrorClick(object a, Microsoft.UI.Xaml.RoutedEventArgs b) { this.saveError = null; this.UpdateStatus(); this.UpdateControls(); }
            internal async void CloseClick(object a, Microsoft.UI.Xaml.RoutedEventArgs b) { await RunAsync(closeAction ?? (closeAction = this.ConfirmClose), true); }
            internal async void LocateSourceClick(object a, Microsoft.UI.Xaml.RoutedEventArgs b) {
                // target is set inside the delegate and read only after RunAsync returns, so
                // OpenSource runs outside that operation.
                CaseSearchHit target = null;
                await RunAsync(new System.Func<System.Threading.CancellationToken, System.Threading.Tasks.Task>(async (System.Threading.CancellationToken token) => {
                    // With no draft the delegate returns at once, target stays null and nothing
                    // opens.
                    if (this.draft is null) { return; }
                    var session = this.draft.Value;
                    this.statusText.Text = "正在核對原文位置…";
                    JalriZa.Core.CaseSearchHit[] hits = await this.tableWorker.Request<JalriZa.Core.CaseSearchHit[]>(new JalriZa.Core.WorkerRequest("table-session-source", "", 0, null/*[Settings]*/, null/*[string]*/, null/*[Job]*/, 1600, null/*[string[]]*/, null/*[int[]]*/, null/*[string]*/, null/*[string]*/, null/*[string[]]*/, null/*[PageViewport]*/, null/*[string]*/, null/*[DocumentOutline]*/, null/*[string]*/, false, null/*[int?]*/, null/*[int?]*/, null/*[string]*/, null/*[string]*/, null/*[string[]]*/, null/*[PdfPageArrangement]*/, null/*[int?]*/, null/*[PageTransferBundle]*/, null/*[int?]*/, false, null/*[CopiedIdentityChange]*/, null/*[string]*/, null/*[string]*/, null/*[int?]*/, null/*[CaseSearchHit]*/, null/*[BatesNumbering]*/, null/*[PdfPageMarkings]*/, null/*[PdfCompression]*/, null/*[string]*/, null/*[BatchPublication]*/, null/*[PdfFormChanges]*/, null/*[PdfDesignChanges]*/, null/*[SignatureInput]*/, null/*[SignaturePlacement]*/, null/*[PdfProtectionOptions]*/, null/*[RevisionRequest]*/, null/*[RevisionDraftCommand]*/, null/*[RevisionBatchWork]*/, null/*[OfficeRevisionPick]*/, false, null/*[RestoreApproval]*/, null/*[PdfFlattenOptions]*/, null/*[double[]]*/, null/*[PdfMarkupRequest]*/, null/*[VisualPairRequest]*/, null/*[ComparisonSource[]]*/, null/*[ComparisonSession]*/, null/*[string]*/, null/*[int?]*/, true, null/*[string]*/, null/*[int[]]*/, null/*[TableSession]*/, session.Id, session.Revision, null/*[NativePdfTableSelection]*/, null/*[System.Collections.Generic.Dictionary<System.String,JalriZa.Core.PdfTablePick[]>]*/, null/*[string]*/, null/*[WorkspacePageTarget]*/, null/*[CaseReferenceCommand]*/, null/*[PdfContentCommand]*/, null/*[TextCoordinateContext]*/, false), token, null/*[Action<JalriZa.Core.WorkerProgress>]*/, System.TimeSpan.FromMinutes(5), null/*[TimeSpan?]*/);
                    // A cancel that arrives while the request is finishing discards the hits
                    // instead of showing them.
                    token.ThrowIfCancellationRequested();
                    // Results that arrive after the window has closed are dropped.
                    if (this.closed) { return; }
                    this.sourceHits = hits;
                    this.sourceChoicePanel.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
                    // Zero hits gives a message, and exactly one hit opens directly. Several hits
                    // are listed so the user can choose.
                    if (hits.Length == 0) {
                        this.statusText.Text = "此選取沒有可定位的文字。可用「開啟原件」查看空白格或圖片。";
                    } else if (hits.Length == 1) {
                        target = hits[0];
                    } else {
                        // Each label is the 1-based position plus the hit's context, cut to 160
                        // characters. For example, a 200-character context for the third hit
                        // becomes "第 3 段 · " plus its first 160 characters and "…".
                        this.sourceChoices.ItemsSource = hits.Select((JalriZa.Core.CaseSearchHit h, int i) => $"第 {i + 1} 段 · " + ((h.Context.Length > 160) ? h.Context.Substring(0, 160) + "…" : h.Context)).ToArray();
                        // No entry starts selected. OpenChoiceClick ignores the resulting -1
                        // index.
                        this.sourceChoices.SelectedIndex = -1;
                        this.sourceChoicePanel.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
                        this.statusText.Text = "選取範圍含多個段落；請選擇原文，若版面有重複位置會再列出候選。";
                    }
                }), false);
                // The source opens only when the window is still open and the application is not
                // quitting.
                if (target != null && !this.closed && !this.applicationClosing) { this.sourceToOpen = target.Source; this.sourceHit = target; await OpenSource(); }
            }
            internal async void CreateReferenceClick(object a, Microsoft.UI.Xaml.RoutedEventArgs b) {
                MainWindow.TableReferenceRequest request = null;
                // The delegate does no asynchronous work and returns a completed task. request is
                // built only when a draft exists, a row is selected and batch is set.
                await RunAsync(new System.Func<System.Threading.CancellationToken, System.Threading.Tasks.Task>((System.Threading.CancellationToken token) => {
                    if (this.draft is not null && this.selected.HasValue) {
                        int index = this.selected.GetValueOrDefault();
                        if (this.batch != null) {
                            JalriZa.Core.TableSession session = this.draft.Value;
                            // Single throws unless exactly one batch source has the selected
                            // entry's Source path.
                            JalriZa.Core.TableExtractionInput source = this.batch.Sources.Single((JalriZa.Core.TableExtractionInput s) => s.Path == this.entries[index].Source);
                            // The file-name text is passed as typed, without the trimming that the
                            // export applies.
                            request = new MainWindow.TableReferenceRequest(new JalriZa.Core.CaseReferenceTableSelection(session.Id, session.Revision), source.Fingerprint, this.folder, this.fileName.Text);
                        }
                    }
                    return System.Threading.Tasks.Task.CompletedTask;
                }), false);
                // As with locating, the reference is handed to OpenSource only while the window is
                // open and the application is not quitting.
                if (request != null && !this.closed && !this.applicationClosing) { referenceToCreate = request; await OpenSource(); }
            }
            internal void ModeChanged(object a, Microsoft.UI.Xaml.Controls.SelectionChangedEventArgs b) { UpdateControls(); }
            /// <summary>
            /// The choice is ignored while any operation is running, during closing or quitting,
            /// and for an index outside the current hit list. This covers the -1 set when the list
            /// is filled.
            /// </summary>
            internal async void OpenChoiceClick(object a, Microsoft.UI.Xaml.RoutedEventArgs b) { var index = this.sourceChoices.SelectedIndex; if ((this.running | this.closing | this.closed | this.applicationClosing) || index < 0 || index >= this.sourceHits.Length) { return; } this.sourceHit = this.sourceHits[index]; this.sourceToOpen = this.sourceHit.Source; await OpenSource(); }
            /// <summary>
            /// saved holds the last export's output path.
            /// </summary>
            internal void RevealClick(object a, Microsoft.UI.Xaml.RoutedEventArgs b) { Reveal(this.saved); }
            /// <summary>
            /// sourceHit is cleared so the original opens without a located text position.
            /// </summary>
            internal async void OpenOriginalClick(object a, Microsoft.UI.Xaml.RoutedEventArgs b) { if (this.selected.HasValue) { this.sourceToOpen = this.entries[this.selected.Value].Source; this.sourceHit = null; await OpenSource(); } }
            internal async void ResumeClick(object a, Microsoft.UI.Xaml.RoutedEventArgs b) { await OpenSource(); }
            /// <summary>
            /// Unless allowClose has been set, the window close is cancelled and OpenSource is
            /// called instead. Only QuitDecided(true) sets allowClose.
            /// </summary>
            internal async void AppWindowClosing(Microsoft.UI.Windowing.AppWindow a, Microsoft.UI.Windowing.AppWindowClosingEventArgs e) { if (this.allowClose) { return; } e.Cancel = true; await OpenSource(); }
            internal void ApplicationQuitting() { applicationClosing = true; UpdateControls(); }
            /// <summary>
            /// The order matters: cancel, close history, then wait for any running operation to
            /// finish before clearing saveError. The result of StopTool decides whether quitting
            /// goes ahead.
            /// </summary>
            internal async System.Threading.Tasks.Task<bool> PrepareQuit() { operation?.Cancel(); historyWindow?.Close(); if (this.operationDone != null) { System.Threading.Tasks.TaskCompletionSource done = this.operationDone; await done.Task; } saveError = null; return await StopTool(); }
            /// <summary>
            /// A refusal resets both applicationClosing and closing so the controls become usable
            /// again. Approval clears sourceToOpen and sets allowClose before Close, so
            /// AppWindowClosing lets this close through.
            /// </summary>
            internal void QuitDecided(bool approved) { if (!approved) { applicationClosing = closing = false; UpdateControls(); return; } sourceToOpen = null; allowClose = true; window.Close(); }
            /// <summary>
            /// Bumping generation and cancelling previewWork stop pending preview work after close.
            /// TrySetResult keeps a second call from throwing.
            /// </summary>
            internal void WindowClosed(object a, Microsoft.UI.Xaml.WindowEventArgs b) { owner.pendingToolShutdown.Unregister(quitRegistration); closed = true; generation++; previewWork?.Cancel(); historyWindow?.Close(); pane.Set(null, default(int?)); finished.TrySetResult(); }
            /// <summary>
            /// The resume request names only the stored session and passes no revision. After the
            /// session is applied, the folder and file name are restored. A null folder shows a
            /// placeholder saying no save location has been chosen yet.
            /// </summary>
            internal async System.Threading.Tasks.Task ResumeSession(System.Threading.CancellationToken token) { JalriZa.Core.ResumedTableSession resumed = await tableWorker.Request<JalriZa.Core.ResumedTableSession>(new JalriZa.Core.WorkerRequest("table-session-resume", "", 0, null/*[Settings]*/, null/*[string]*/, null/*[Job]*/, 1600, null/*[string[]]*/, null/*[int[]]*/, null/*[string]*/, null/*[string]*/, null/*[string[]]*/, null/*[PageViewport]*/, null/*[string]*/, null/*[DocumentOutline]*/, null/*[string]*/, false, null/*[int?]*/, null/*[int?]*/, null/*[string]*/, null/*[string]*/, null/*[string[]]*/, null/*[PdfPageArrangement]*/, null/*[int?]*/, null/*[PageTransferBundle]*/, null/*[int?]*/, false, null/*[CopiedIdentityChange]*/, null/*[string]*/, null/*[string]*/, null/*[int?]*/, null/*[CaseSearchHit]*/, null/*[BatesNumbering]*/, null/*[PdfPageMarkings]*/, null/*[PdfCompression]*/, null/*[string]*/, null/*[BatchPublication]*/, null/*[PdfFormChanges]*/, null/*[PdfDesignChanges]*/, null/*[SignatureInput]*/, null/*[SignaturePlacement]*/, null/*[PdfProtectionOptions]*/, null/*[RevisionRequest]*/, null/*[RevisionDraftCommand]*/, null/*[RevisionBatchWork]*/, null/*[OfficeRevisionPick]*/, false, null/*[RestoreApproval]*/, null/*[PdfFlattenOptions]*/, null/*[double[]]*/, null/*[PdfMarkupRequest]*/, null/*[VisualPairRequest]*/, null/*[ComparisonSource[]]*/, null/*[ComparisonSession]*/, null/*[string]*/, null/*[int?]*/, true, null/*[string]*/, null/*[int[]]*/, null/*[TableSession]*/, this.resume.Selection.Session, null/*[int?]*/, null/*[NativePdfTableSelection]*/, null/*[System.Collections.Generic.Dictionary<System.String,JalriZa.Core.PdfTablePick[]>]*/, null/*[string]*/, null/*[WorkspacePageTarget]*/, null/*[CaseReferenceCommand]*/, null/*[PdfContentCommand]*/, null/*[TextCoordinateContext]*/, false), token, null/*[Action<JalriZa.Core.WorkerProgress>]*/, System.TimeSpan.FromMinutes(10), null/*[TimeSpan?]*/); await ApplySessionAsync(resumed); this.folder = resume.Folder; folderName.Text = folder ?? "尚未選擇儲存位置"; fileName.Text = resume.FileName; }
            /// <summary>
            /// The single initial path is wrapped in a one-element array for OpenSessionAsync.
            /// </summary>
            internal System.Threading.Tasks.Task OpenInitial(System.Threading.CancellationToken token) {
                return OpenSessionAsync(new string[] { initial }, token);
            }
        }
    }
}
