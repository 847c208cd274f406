/*
 * Drives the table review preview pane and the session commands beside it. PreviewTable cancels
 * any earlier preview and bumps a generation counter. It then builds a TablePreviewLayout on a
 * background thread and applies the result only if the window is still open and no newer preview
 * has started. The other methods pick an output folder, or re-extract or reload the whole session
 * through tableWorker after a confirmation dialog. Before closing, FinishSaveForCloseAsync waits
 * until no save is pending and reports whether the draft ended up saved without error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using JalriZa.Core;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.UI;
using WinRT.Interop;
using WinDispatcher = Microsoft.UI.Dispatching.DispatcherQueueHandler;
using WinTimer = Microsoft.UI.Xaml.DispatcherTimer;
using WinDragEventArgs = Microsoft.UI.Xaml.DragEventArgs;
using WinButton = Microsoft.UI.Xaml.Controls.Button;
using WinWindow = Microsoft.UI.Xaml.Window;

namespace JalriZa.App;

public sealed partial class MainWindow
{
    private sealed partial class TableReview
    {
        private async Task PreviewTable(int id)
        {
            // Cancelling the previous token lets its background layout stop early; that call's own
            // finally disposes it.
            previewWork?.Cancel();
            // The local copy is compared with the field after the await, so a layout finished for
            // an older call is dropped even when its token was never observed.
            var generation = ++this.generation;
            var cts = new CancellationTokenSource();
            previewWork = cts;
            // Clearing the old layout before the await keeps the previous table from showing while
            // the new one is computed.
            layout = null;
            pane.Set(null);
            RefreshPreview();
            tableTitle.Text = entries[id].Title;
            // Modes other than index 0 need reviewedPreview; these early returns happen before the
            // try, so they must reset previewWork and dispose the token themselves.
            if (mode.SelectedIndex != 0 && reviewedPreview == null)
            {
                details.Text = "尚無遮蔽預覽。請先在主視窗辨識，再按更新遮蔽預覽。";
                previewWork = null;
                cts.Dispose();
                return;
            }
            // A table whose reviewed copy carries the not-selected-preview note has no masked
            // version to show.
            if (mode.SelectedIndex != 0 && reviewedPreview?.Tables[id].Notes.Contains("not-selected-preview") == true)
            {
                details.Text = "此表格未勾選，不會另存；勾選後請更新遮蔽預覽。";
                previewWork = null;
                cts.Dispose();
                return;
            }
            var labels = new Dictionary<string, string>
            {
                ["ocr-text-unverified"] = "此表格由掃描辨識，請對照原頁核對文字與欄位；另存原文表格尚未遮蔽個資。",
                ["estimated-source-geometry"] = "掃描座標為估計位置，不能直接套用原PDF的可還原文字遮蔽。",
                ["saved-display-text"] = "使用文件已儲存的顯示文字，不重新計算。",
                ["covered-cell-text-included"] = "合併格內另有文字，已一併保留。",
                ["header-footer-included"] = "此表格位於頁首或頁尾。",
                ["supplemental-text-included"] = "包含附屬或隱藏文字，請確認內容。",
                ["hidden-sheet-included"] = "包含隱藏工作表。",
                ["hidden-cells-included"] = "包含隱藏列欄。",
                ["hidden-slide-included"] = "包含隱藏投影片。",
                ["hidden-text-included"] = "包含隱藏文字。",
                ["tracked-changes-included"] = "包含修訂文字，請確認要保留的版本。",
                ["merged-continuation-text"] = "合併區域的續接文字已保留。",
                ["nested-tables-linked"] = "巢狀表格另列於左側清單。",
                ["formula-cached-values"] = "公式使用原件儲存的結果，不重新計算。",
                ["dates-normalized"] = "日期以統一格式顯示。",
                ["number-format-not-rendered"] = "數字預覽顯示原值；另存保留原件數字格式。",
                ["empty-worksheet"] = "這是空白工作表。",
                ["visual-occlusion-not-verified"] = "PDF 可能含遮住文字的圖形或圖片；請對照原頁，避免另存原本不可見的文字。"
            };
            // Only notes with a label are shown and unknown ones are dropped, e.g. notes
            // ["dates-normalized", "x"] yield one line; notes are read from the source table, not
            // the reviewed copy.
            warnings.Text = string.Join("\n", entries[id].Table.Notes.Where(labels.ContainsKey).Select(n => labels[n]));
            warningBox.Visibility = warnings.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            try
            {
                // Whenever a reviewed preview exists, its table is used even in mode 0; otherwise
                // the source table is used.
                var table = reviewedPreview?.Tables[id] ?? entries[id].Table;
                var layoutResult = await Task.Run(() => new TablePreviewLayout(table, cts.Token), cts.Token);
                // A closed window, a newer generation or a cancelled token all discard the
                // finished layout.
                if (closed || generation != this.generation || cts.IsCancellationRequested) return;
                layout = layoutResult;
                pane.Set(layoutResult, selectedCell);
                RefreshPreview();
            }
            catch (OperationCanceledException) { }
            catch (Exception error) { if (!closed && generation == this.generation) statusText.Text = ProcessingErrors.Describe(error); }
            finally
            {
                // A newer call may already have replaced previewWork, so it is cleared only when
                // it still holds this token.
                if (previewWork == cts) previewWork = null;
                cts.Dispose();
            }
        }

        private async Task PickFolderAsync(CancellationToken token)
        {
            var folderPicker = new FolderPicker { FileTypeFilter = { "*" } };
            InitializeWithWindow.Initialize(folderPicker, WindowNative.GetWindowHandle(window));
            var folder = await folderPicker.PickSingleFolderAsync();
            // The picker itself takes no token, so cancellation is checked afterwards to avoid
            // applying a folder chosen for an abandoned operation.
            token.ThrowIfCancellationRequested();
            if (folder != null)
            {
                // The workspace sees a sample .xlsx path inside the folder before the choice is
                // stored, so an exception there leaves the previous folder in place.
                tableStore.Workspace?.RequirePath(Path.Combine(folder.Path, "new.xlsx"));
                this.folder = folder.Path;
                folderName.Text = folder.Path;
            }
        }

        private async Task ReviewAllAsync(CancellationToken token)
        {
            var confirm = new ContentDialog
            {
                XamlRoot = root.XamlRoot,
                Title = "使用目前設定重新辨識？",
                Content = WindowLayout.Scroll(Copy("將重新讀取此工作的所有表格，掃描表格使用目前OCR設定。完成前保留現有結果；完成後保留可對應的勾選、排序與閱讀位置，舊結果可回復。來源遮蔽與移除頁決定不會刪除。", 12)),
                PrimaryButtonText = "重新辨識",
                CloseButtonText = "取消"
            };
            if (await confirm.ShowAsync() != ContentDialogResult.Primary) return;
            token.ThrowIfCancellationRequested();
            var c = draft!.Value;
            // Re-extraction sends both the draft's Id and Revision. Progress callbacks are
            // marshalled onto the UI dispatcher before touching statusText.
            var resumed = await tableWorker.Request<ResumedTableSession>(new WorkerRequest("table-session-reextract", "", TableSessionId: c.Id, TableRevision: c.Revision), token,
                progress: p =>
                {
                    root.DispatcherQueue.TryEnqueue(() =>
                    {
                        if (!closed) statusText.Text = $"重新辨識表格：{p.Completed}/{p.Total}";
                    });
                }, timeout: TimeSpan.FromMinutes(10));
            // Results arriving after the window closed are not applied.
            if (!closed) await ApplySessionAsync(resumed);
        }

        private async Task ResumeAsync(CancellationToken token)
        {
            var confirm = new ContentDialog
            {
                XamlRoot = root.XamlRoot,
                Title = "放棄尚未儲存的變更？",
                Content = Copy("目前視窗未儲存的勾選、排序及閱讀位置將被取代。已保存的工作與原文件不會刪除。", 12),
                PrimaryButtonText = "重新載入已儲存版本",
                CloseButtonText = "取消"
            };
            if (await confirm.ShowAsync() != ContentDialogResult.Primary) return;
            token.ThrowIfCancellationRequested();
            // Resuming sends only the session Id, and the result is applied without checking
            // closed.
            var resumed = await tableWorker.Request<ResumedTableSession>(new WorkerRequest("table-session-resume", "", TableSessionId: draft!.Value.Id), token, timeout: TimeSpan.FromMinutes(10));
            await ApplySessionAsync(resumed);
        }

        private async Task<bool> FinishSaveForCloseAsync()
        {
            // Scheduling first makes any unsaved changes start a save before the wait.
            ScheduleSave();
            // The field is re-read after each await, because another save may have replaced it;
            // the loop ends only once it is null.
            while (saveTask != null)
            {
                var task = saveTask;
                await task;
            }
            // A null draft counts as clean when no save error was recorded.
            return saveError == null && draft?.IsDirty != true && draft?.IsSaving != true;
        }
    }
}
