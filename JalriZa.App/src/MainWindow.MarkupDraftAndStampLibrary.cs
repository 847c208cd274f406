/*
 * Keeps a PDF markup draft, a stamp preset library and a table-pick draft in step between the
 * window and their stores, each behind its own guard. For the markup reader, reload and apply
 * compute the new draft and index, prepare a replacement source preview only when needed, then
 * swap state and dispose the old preview on the UI thread. Draft saves check the source
 * fingerprint and pass the base revision to the store. The stamp dialog and preset save route
 * every store call through a shared error handler, and the table picker checks its store state
 * before it saves or rereads policy.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JalriZa.Core;
using Windows.Foundation;

namespace JalriZa.App {
    public sealed partial class MainWindow : Window {
        private sealed partial class MarkupReaderController {
            /// <summary>
            /// Runs as async void from the UI, so every error is caught here. The busy flag makes a
            /// second call while one is running return at once. The draft is loaded on a worker
            /// thread, then the preview is prepared before any field changes. A failure or cancel
            /// therefore leaves the current draft, index and preview untouched.
            /// </summary>
            internal async void ReloadDraft() {
                if (busy) {
                    return;
                }
                busy = true;
                UpdateCommands();
                PdfSourcePreview prepared = null;
                try {
                    PdfMarkupDraft loaded = await Task.Run(() => markup.drafts.Load(markup.hash, markup.original.Pages), markup.token);
                    PdfAnnotationIndex index = loaded.ReviewIndex(markup.original);
                    prepared = await PdfSourcePreview.Prepare(markup.source, loaded, markup.owner!.store, (request, cancel) => markup.owner!.worker.Request<PdfMarkupResult>(request, cancel, null, null, null), markup.token);
                    // The reader may close during the awaits. Returning here skips the swap, and
                    // the finally block disposes the preview that was never handed over.
                    if (closed) {
                        return;
                    }
                    PdfSourcePreview previous = markup.preview;
                    markup.preview = prepared;
                    // Setting this to null passes ownership to markup.preview, so the finally
                    // block won't dispose the preview that is now in use.
                    prepared = null;
                    markup.draft = loaded;
                    markup.index = index;
                    // The old preview is disposed only after the new one is in place, so the
                    // reader never points at a disposed preview.
                    previous?.Dispose();
                    Filter(null, true);
                    reader.Invalidate();
                    note.Text = "已讀取最新草稿。";
                } catch (OperationCanceledException) {
                } catch (Exception ex) {
                    // Cancellation goes to the empty catch above and stays silent. Other errors
                    // are shown only while the reader is open.
                    if (!closed) {
                        note.Text = ProcessingErrors.Describe(ex);
                    }
                } finally {
                    prepared?.Dispose();
                    // Cleared on every path, including the early return when closed. Without this
                    // the commands would stay locked.
                    busy = false;
                    if (!closed) {
                        UpdateCommands();
                    }
                }
            }

            /// <summary>
            /// Undo and redo step through the draft's history. Any other action builds the next
            /// draft from upserts, removals, source edits and reverts. Null upserts or removals
            /// become empty arrays here, but edits and reverting are passed on as given. The
            /// parameters are packed into a MarkupDraftChange so the save can run on a worker
            /// thread.
            /// </summary>
            internal async Task ApplyChangeAsync(string action, PdfMarkupItem[] upserts, string[] removing, PdfSourceAnnotationEdit[] edits, string[] reverting, string focus) {
                MainWindow.MarkupDraftChange change = new MainWindow.MarkupDraftChange();
                change.controller = this;
                change.action = action;
                change.upserts = upserts;
                change.removing = removing;
                change.edits = edits;
                change.reverting = reverting;
                // A call made while busy or after close is dropped, not queued, so the caller gets
                // no signal that nothing happened.
                if (busy | closed) {
                    return;
                }
                busy = true;
                UpdateCommands();
                note.Text = "正在核對並更新草稿預覽…";
                PdfSourcePreview prepared = null;
                try {
                    // The next draft is computed in memory first; nothing is persisted until the
                    // fingerprint check in MarkupDraftChange.SaveAsync passes.
                    PdfMarkupDraft next = change.action == "undo" ? markup.draft.Stepping(false) : change.action == "redo" ? markup.draft.Stepping(true) : markup.draft.Changing(change.upserts ?? Array.Empty<PdfMarkupItem>(), change.removing ?? Array.Empty<string>(), change.edits, change.reverting);
                    PdfAnnotationIndex index = next.ReviewIndex(markup.original);
                    // Compares source edits one element at a time. For example, adding a markup
                    // item while the source edits stay equal keeps the current preview, and no new
                    // one is prepared.
                    bool sourceChanged = !next.SourceEdits.AsSpan().SequenceEqual(markup.draft.SourceEdits);
                    if (sourceChanged) {
                        prepared = await PdfSourcePreview.Prepare(markup.source, next, markup.owner!.store, (request, cancel) => markup.owner!.worker.Request<PdfMarkupResult>(request, cancel, null, null, null), markup.token);
                    }
                    // The revision the change was computed from. It goes to drafts.Change along
                    // with the change itself.
                    change.revision = markup.draft.Revision;
                    // Saving runs off the UI thread; if it throws, markup.draft, markup.index and the
                    // preview stay as they were.
                    PdfMarkupDraft saved = await Task.Run<PdfMarkupDraft>(change.SaveAsync, markup.token);
                    if (closed) {
                        return;
                    }
                    if (sourceChanged) {
                        PdfSourcePreview previous = markup.preview;
                        markup.preview = prepared;
                        prepared = null;
                        previous?.Dispose();
                    }
                    // The stored draft is the one the save returns, while the index was built from
                    // the in-memory next draft.
                    markup.draft = saved;
                    markup.index = index;
                    // With a focus id, the search is cleared and hidden items are shown, so the
                    // filter can show that one item. The reply fields are then emptied.
                    if (focus != null) {
                        search.Text = "";
                        hidden.IsChecked = true;
                        Filter(new string[] {
                            focus
                        }, true);
                        replyText.Text = "";
                        replyAuthor.Text = "";
                    } else {
                        Filter(null, true);
                    }
                    reader.Invalidate();
                    note.Text = "草稿已保存，可跨日復原；原檔未變更。";
                } catch (OperationCanceledException) {
                } catch (Exception ex) {
                    if (!closed) {
                        note.Text = ProcessingErrors.Describe(ex);
                    }
                } finally {
                    // Disposes a prepared preview that was never installed, for example when the
                    // save threw or the reader closed.
                    prepared?.Dispose();
                    busy = false;
                    if (!closed) {
                        UpdateCommands();
                    }
                }
            }
        }

        /// <summary>
        /// Binds one keyboard accelerator to an undo or redo action on a reader controller.
        /// </summary>
        private sealed class MarkupReaderShortcut {
            public string action;
            public MainWindow.MarkupReaderController controller;

            public MarkupReaderShortcut() {
            }

            /// <summary>
            /// When an editable TextBox has focus, the key is left unhandled so the box keeps its
            /// own text undo. Otherwise the key is marked handled even if nothing runs, for example
            /// while busy or with nothing to undo. Any action other than "undo" checks CanRedo.
            /// </summary>
            internal async void Invoked(KeyboardAccelerator accelerator, KeyboardAcceleratorInvokedEventArgs args) {
                TextBox focused = FocusManager.GetFocusedElement(this.controller.panel.XamlRoot) as TextBox;
                if (focused != null && !focused.IsReadOnly) {
                    return;
                }
                args.Handled = true;
                if (this.controller.busy) {
                    return;
                }
                bool available = this.action == "undo" ? this.controller.markup.draft.CanUndo : this.controller.markup.draft.CanRedo;
                if (available) {
                    await this.controller.ApplyChangeAsync(this.action, null, null, null, null, null);
                }
            }
        }

        /// <summary>
        /// Carries one draft change and its base revision from the UI thread to SaveAsync, which
        /// runs inside Task.Run.
        /// </summary>
        private sealed class MarkupDraftChange {
            public string action;

            public JalriZa.Core.PdfMarkupItem[] upserts;

            public string[] removing;

            public JalriZa.Core.PdfSourceAnnotationEdit[] edits;

            public string[] reverting;

            public int revision;

            public MainWindow.MarkupReaderController controller;

            public MarkupDraftChange() {
            }

            /// <summary>
            /// Fingerprints the source file again and compares it with the hash recorded for the
            /// draft. On a mismatch it throws before anything is written, so the draft is never
            /// saved against a file that has changed. Cancellation is checked once more just before
            /// the write.
            /// </summary>
            internal async System.Threading.Tasks.Task<JalriZa.Core.PdfMarkupDraft> SaveAsync() {
                string actualHash = await JalriZa.Core.LocalStore.Fingerprint(controller.markup.source, controller.markup.token);
                if (actualHash != controller.markup.hash) {
                    throw new System.IO.IOException("原件已變更，未更新草稿。");
                }
                controller.markup.token.ThrowIfCancellationRequested();
                return controller.markup.drafts.Change(controller.markup.hash, controller.markup.original.Pages, revision, action, upserts, removing, edits, reverting);
            }
        }

        /// <summary>
        /// Holds the last stamp library snapshot read from or returned by the store. Each change
        /// passes that snapshot's revision back to the store. ready stays false until a load
        /// succeeds, and pendingDelete holds the id waiting for a second delete click.
        /// </summary>
        private sealed class StampLibraryDialog {
            public ListView list;

            public Button add;

            public bool ready;

            public Button replace;

            public Button rename;

            public Button remove;

            public Button use;

            public string pendingDelete;

            public PdfStampLibrary library;

            public TextBlock message;

            public PdfStampLibraryStore saved;

            public Func<string, string, PdfStampPreset> capture;

            public TextBox name;

            public Window window;

            public Action<PdfStampPreset> apply;

            public TaskCompletionSource done;

            public StampLibraryDialog() {
            }

            /// <summary>
            /// Returns null when nothing is selected or the selected item is not a StampLibraryRow.
            /// </summary>
            internal PdfStampPreset SelectedPreset() {
                return (list.SelectedItem as MainWindow.StampLibraryRow)?.Preset;
            }

            internal void UpdateButtons() {
                add.IsEnabled = ready;
                // Add needs only a loaded library. Replace, rename, remove and use also need a
                // selected preset.
                replace.IsEnabled = rename.IsEnabled = remove.IsEnabled = use.IsEnabled = ready && SelectedPreset() != null;
            }

            /// <summary>
            /// Rebuilding the rows cancels any pending delete and restores the remove label. Each
            /// row shows the name, then the stamp text or stamp title, then the size rounded to at
            /// most two decimals. For example, a size of 40 by 20.125 shows as "40 × 20.13 點". The
            /// row whose preset id equals id is selected, and if none matches, nothing is selected.
            /// </summary>
            internal void ShowRows(string id = null) {
                pendingDelete = null;
                WindowLayout.Wrap(remove, "刪除收藏");
                MainWindow.StampLibraryRow[] rows = library.Items.Select(p => new MainWindow.StampLibraryRow(p, $"{p.Name}\n{p.StampText ?? PdfReviewInteraction.StampTitle(p.Stamp)} · {p.Size[0]:0.##} × {p.Size[1]:0.##} 點")).ToArray();
                list.ItemsSource = rows;
                list.SelectedItem = rows.FirstOrDefault(r => r.Preset.Id == id);
                UpdateButtons();
            }

            /// <summary>
            /// Shows any exception in the message line instead of letting it reach the event
            /// handler. Fields set before the throw keep their new values.
            /// </summary>
            internal void TryRun(Action action) {
                try {
                    action();
                } catch (Exception ex) {
                    message.Text = ProcessingErrors.Describe(ex);
                }
            }

            /// <summary>
            /// ready is cleared first, so a failed load leaves the buttons disabled. The
            /// UpdateButtons call after TryRun covers that failure path, because the lambda's own
            /// call never runs.
            /// </summary>
            internal void Reload() {
                ready = false;
                TryRun(() => {
                    library = saved.Load();
                    ready = true;
                    message.Text = library.Items.Length == 0 ? "尚無收藏。可將目前印章樣式加入收藏。" : "已重新讀取。";
                    ShowRows(null);
                });
                UpdateButtons();
            }

            /// <summary>
            /// Both add and replace share StampPresetSave, so its errors go through TryRun too.
            /// </summary>
            internal void SavePreset(bool replacing) {
                MainWindow.StampPresetSave save = new MainWindow.StampPresetSave();
                save.dialog = this;
                save.replacing = replacing;
                TryRun(save.Run);
            }

            /// <summary>
            /// Changing the selection cancels a half-done delete, so a second click on another
            /// preset starts over.
            /// </summary>
            internal void ListSelectionChanged(object sender, SelectionChangedEventArgs args) {
                name.Text = SelectedPreset()?.Name ?? "";
                pendingDelete = null;
                WindowLayout.Wrap(remove, "刪除收藏");
                UpdateButtons();
            }

            internal void ReloadClick(object sender, RoutedEventArgs args) {
                Reload();
            }

            internal void CloseClick(object sender, RoutedEventArgs args) {
                window.Close();
            }

            internal void AddClick(object sender, RoutedEventArgs args) {
                SavePreset(false);
            }

            internal void ReplaceClick(object sender, RoutedEventArgs args) {
                SavePreset(true);
            }

            internal void RenameClick(object sender, RoutedEventArgs args) {
                TryRun(RenameSelected);
            }

            /// <summary>
            /// Sends a renamed copy, made with a record with-expression, together with the snapshot
            /// revision. The library returned by the store then replaces the local snapshot. If the
            /// store throws, TryRun shows the error and the snapshot stays as it was.
            /// </summary>
            internal void RenameSelected() {
                PdfStampPreset selected = SelectedPreset();
                if (selected == null) {
                    return;
                }
                library = saved.Change(library.Revision, new PdfStampPreset[] {
                    selected with { Name = name.Text }
                }, null);
                ShowRows(selected.Id);
                message.Text = "收藏已改名。";
            }

            internal void RemoveClick(object sender, RoutedEventArgs args) {
                TryRun(RemoveSelected);
            }

            /// <summary>
            /// Deleting takes two clicks on the same preset. The first click only records its id
            /// and changes the button label. The second click removes it from the store and
            /// rebuilds the list with no selection.
            /// </summary>
            internal void RemoveSelected() {
                PdfStampPreset selected = SelectedPreset();
                if (selected == null) {
                    return;
                }
                if (pendingDelete != selected.Id) {
                    pendingDelete = selected.Id;
                    WindowLayout.Wrap(remove, "確認刪除收藏");
                    message.Text = "再次按下確認刪除。文件中的印章與復原紀錄不受影響。";
                    return;
                }
                library = saved.Change(library.Revision, null, new string[] {
                    selected.Id
                });
                ShowRows(null);
                message.Text = "收藏已刪除，文件中的印章仍保留。";
            }

            internal void UseClick(object sender, RoutedEventArgs args) {
                TryRun(UseSelected);
            }

            /// <summary>
            /// The store is read again before use. If its revision differs from this snapshot, the
            /// error is shown, the window stays open, and nothing is applied. Otherwise a copy of
            /// the preset is applied and the dialog closes.
            /// </summary>
            internal void UseSelected() {
                PdfStampPreset selected = SelectedPreset();
                if (selected == null) {
                    return;
                }
                if (saved.Load().Revision != library.Revision) {
                    throw new IOException("收藏已由另一個視窗修改，請重新讀取。");
                }
                apply(selected.Copy());
                window.Close();
            }

            /// <summary>
            /// TrySetResult does not throw if the task already completed, and it releases whoever
            /// awaits done.
            /// </summary>
            internal void WindowClosed(object sender, WindowEventArgs args) {
                done.TrySetResult();
            }
        }

        /// <summary>
        /// Captures the current stamp style under the typed name and stores it as one upsert.
        /// </summary>
        private sealed class StampPresetSave {
            public bool replacing;

            public MainWindow.StampLibraryDialog dialog;

            public StampPresetSave() {
            }

            internal void Run() {
                // A replace passes the selected preset's id to capture, and an add passes null. A
                // replace with nothing selected also passes null.
                string targetID = this.replacing ? this.dialog.SelectedPreset()?.Id : null;
                PdfStampPreset preset = this.dialog.capture(this.dialog.name.Text, targetID);
                this.dialog.library = this.dialog.saved.Change(this.dialog.library.Revision, new PdfStampPreset[] {
                    preset
                }, null);
                // Selects the row of the preset just saved.
                this.dialog.ShowRows(preset.Id);
                this.dialog.message.Text = "收藏已保存，文件中的印章不會改變。";
            }
        }

        private sealed partial class TablePicker {
            public int pageCount;

            public string fingerprint;

            public int page;

            public Slider zoom;

            public PdfTablePick[] picks;

            public double[] pending;

            public PdfTablePickDraft savedDraft;

            public string draftGeneration;

            public PdfTablePickDraftStore draftStore;

            public TextBlock persistence;

            public Button retrySave;

            public Button discard;

            public Grid root;

            public bool discardUnsaved;

            public Window panel;

            public TextBlock message;

            public PdfTablePagePolicy pagePolicy;

            public PdfTablePagePolicyStore policies;

            public PdfTableCandidatePage suggestions;

            public Button previous;

            public Button next;

            public TextBlock total;

            public TextBlock count;

            public Button confirm;

            public TextBlock policyNote;

            public Button refreshPolicy;

            public bool loading;

            public Button findTables;

            public bool finding;

            public bool scanning;

            public Raster raster;

            public Button searchAll;

            public Button stopSearch;

            public Button retrySearch;

            public Dictionary<int, PdfTableSearchEntry> scanEntries;

            public ProgressBar searchProgress;

            public int scanDone;

            public Button add;

            public Button clear;

            public Button whole;

            public ProgressBar progress;

            public Canvas overlay;

            public Grid canvas;

            public ScrollViewer scroll;

            public bool ended;

            public CancellationTokenSource searchWork;

            public CancellationTokenSource renderWork;

            public CancellationToken token;

            public int generation;

            public TextBox pageInput;

            public Point? start;

            public Image image;

            public WorkerClient tableWorker;

            public string source;

            public PdfTableSearchStore scanStore;

            public List<Task> renders;

            public ListView ledger;

            public TextBlock searchStatus;

            public CancellationTokenSource scanWork;

            public Guid scanID;

            public long scanRefresh;

            public TaskCompletionSource<PdfTablePick[]> done;

            public Func<PdfTableSearchEntry, bool> cox;

            public DispatcherQueueHandler coy;

            public TablePicker() {
            }

            /// <summary>
            /// A picker with no pages counts as saved and writes nothing. Otherwise it builds the
            /// draft, with the zoom slider turned into a fraction, so 150 becomes 1.5. It then
            /// checks that the store state is still current for this fingerprint and generation.
            /// The draft is written only when its JSON differs from the last saved one, with the
            /// last revision as the expected base. On failure the retry and discard buttons appear
            /// and false is returned.
            /// </summary>
            internal bool TrySaveDraft() {
                bool result;
                if (this.pageCount == 0) {
                    result = true;
                } else {
                    PdfTablePickDraft value = new PdfTablePickDraft(this.fingerprint, this.pageCount, this.page, this.zoom.Value / 100.0, this.picks, this.pending, 1, (savedDraft != null) ? savedDraft.Revision : 0, draftGeneration);
                    try {
                        this.draftStore.State.RequireCurrent(this.fingerprint, this.draftGeneration);
                        if (this.savedDraft == null || Json.Encode<PdfTablePickDraft>(value) != Json.Encode<PdfTablePickDraft>(this.savedDraft)) {
                            this.savedDraft = this.draftStore.Save(value, this.savedDraft?.Revision);
                        }
                        this.persistence.Text = "框選草稿已儲存，可關閉後續作。";
                        this.retrySave.Visibility = Visibility.Collapsed;
                        this.discard.Visibility = Visibility.Collapsed;
                        result = true;
                    } catch (Exception ex) {
                        this.persistence.Text = "草稿尚未儲存：" + ProcessingErrors.Describe(ex);
                        this.retrySave.Visibility = Visibility.Visible;
                        this.discard.Visibility = Visibility.Visible;
                        result = false;
                    }
                }
                return result;
            }

            internal void RetrySaveClick(object sender, RoutedEventArgs args) {
                this.TrySaveDraft();
            }

            /// <summary>
            /// With no page policy loaded yet, no picks count as usable.
            /// </summary>
            internal PdfTablePick[] UsablePicks() {
                return this.pagePolicy?.Retaining(this.picks) ?? Array.Empty<PdfTablePick>();
            }

            /// <summary>
            /// Rereads the page policy from the store and keeps it even when this method throws.
            /// Suggestions are dropped if the current page is no longer retained. When the removed
            /// pages differ from the previous policy, the overlay and controls are redrawn. The
            /// method then throws so the caller stops and the user can check the picks. The first
            /// read, with no earlier policy, never throws for this reason.
            /// </summary>
            internal PdfTablePagePolicy CurrentPolicy() {
                this.draftStore.State.RequireCurrent(this.fingerprint, this.draftGeneration);
                PdfTablePagePolicy pdfTablePagePolicy = this.policies.Read(this.fingerprint, this.pageCount);
                PdfTablePagePolicy oldPolicy = this.pagePolicy;
                this.pagePolicy = pdfTablePagePolicy;
                if (!pdfTablePagePolicy.Retains(this.page)) {
                    this.suggestions = null;
                }
                this.UpdateLedger();
                if (oldPolicy != null && !oldPolicy.RemovedPages.AsSpan<int>().SequenceEqual(pdfTablePagePolicy.RemovedPages)) {
                    this.DrawOverlay();
                    this.UpdateControls();
                    throw new IOException("移除頁決定已更新；原框選保留，請確認可使用的表格後再操作。");
                }
                return pdfTablePagePolicy;
            }
        }
    }
}
