/*
 * Keeps the table review panel's state in step with its controls: edits to table order, check
 * marks, selection, zoom and mask mode become draft updates that are saved in the background after
 * a short delay. The edit handlers here change order, included or selected and then call
 * RecordChange, which writes them into draft, schedules SaveDraftAsync and refreshes
 * UpdateControls. Long work goes through RunAsync, which sets running, waits for pending saves
 * unless told to discard them, and resumes any close that RequestCloseAsync put off.
 * OpenSessionAsync asks the table worker to open sources and passes the result to
 * ApplySessionAsync, which resets the panel. The applying flag marks control changes made by code
 * so that their handlers do not record them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using JalriZa.Core;

namespace JalriZa.App;

public sealed partial class MainWindow : Window
{
    private sealed partial class TableReview
    {
        private void UpdateControls()
        {
            // While any operation, close or application shutdown is in progress, nearly every
            // control is disabled.
            bool work = running || closing || applicationClosing;
            // The PDF adjust button shows when any source is a PDF, checking the failed sources
            // kept for retry when there are any and the loaded sources otherwise.
            adjustPdf.IsEnabled = !work; adjustPdf.Visibility = (retrySources.Length == 0 ? sources : retrySources).Any(s => Path.GetExtension(s).Equals(".pdf", StringComparison.OrdinalIgnoreCase)) ? Visibility.Visible : Visibility.Collapsed;
            choose.IsEnabled = historyButton.IsEnabled = !work; refresh.IsEnabled = !work && sources.Length > 0;
            operations.IsEnabled = !work && draft is not null; reextract.IsEnabled = !work && draft is not null; versions.IsEnabled = !work && draft?.Value.ExtractionHistory?.Length > 0;
            list.IsEnabled = all.IsEnabled = none.IsEnabled = !work; chooseFolder.IsEnabled = fileName.IsEnabled = !work;
            // Update preview is hidden in original mode (index 0) because that mode shows unmasked
            // text and needs no output preview.
            pane.View.IsEnabled = zoom.IsEnabled = !work; mode.IsEnabled = !work && draft is not null; updatePreview.IsEnabled = !work; updatePreview.Visibility = mode.SelectedIndex == 0 ? Visibility.Collapsed : Visibility.Visible;
            save.Content = "另存" + MaskModeLabel() + " XLSX"; cancel.Visibility = progressBar.Visibility = running ? Visibility.Visible : Visibility.Collapsed;
            sourceOpen.IsEnabled = locateSource.IsEnabled = !work && selected.HasValue; createReference.IsEnabled = !work && selected.HasValue && draft is not null; createReference.Visibility = selected.HasValue ? Visibility.Visible : Visibility.Collapsed;
            createReference.Content = selectedCell.HasValue ? "從此格建立引用…" : "從此表格建立引用…";
            // In a masking mode, saving also needs a reviewed preview, which RecordChange clears
            // whenever the checked set moves away from the one reviewed.
            sourceChoices.IsEnabled = !work; sourceGo.IsEnabled = !work && sourceChoices.SelectedIndex >= 0; save.IsEnabled = !work && draft is not null && included.Count > 0 && folder is not null && (mode.SelectedIndex == 0 || reviewedPreview is not null);
            count.Text = $"已選 {included.Count}／{entries.Count} 份表格";
            // at is -1 with no selection, so both arrows are disabled; with three tables and the
            // last one selected (at 2), only Up is enabled.
            int at = selected is null ? -1 : order.IndexOf(selected.Value); up.IsEnabled = !work && at > 0; down.IsEnabled = !work && at >= 0 && at < order.Count - 1;
            // Precedence: a save error wins, then having no draft, then a running save task or
            // unsaved changes.
            persistence.Text = saveError is not null ? "尚未儲存：" + saveError : draft is null ? "勾選、排序與閱讀位置會自動保存。" : saveTask is object || draft.IsDirty ? "正在儲存…" : "已儲存，可下次接續";
            persistence.MaxLines = 2;
            retrySave.Visibility = reloadSaved.Visibility = saveError is null ? Visibility.Collapsed : Visibility.Visible; retrySave.IsEnabled = reloadSaved.IsEnabled = !work && saveTask is null;
        }
        internal void RecordChange()
        {
            // The applying guard keeps control values set by code from being recorded as user
            // edits.
            if (applying || running || closing || applicationClosing || draft is null) return;
            // A null reviewedSelection makes the comparison non-true, so the preview is dropped as
            // well.
            if (reviewedPreview is not null && reviewedSelection?.SetEquals(included) != true)
            {
                reviewedPreview = null;
                previewWork?.Cancel();
                generation++;
                layout = null;
                pane.Set(null);
                statusText.Text = "選取已變更，請按更新遮蔽預覽。";
            }
            // Earlier source search hits may no longer match the changed state, so they are
            // cleared.
            sourceHits = []; sourceChoicePanel.Visibility = Visibility.Collapsed; sourceChoices.ItemsSource = null;
            try
            {
                // Included ids are sorted so the stored set does not depend on hash order, and the
                // zoom slider's percent becomes a fraction (150 becomes 1.5).
                draft.Replace(order.ToArray(), included.Order().ToArray(), selected, selectedCell, zoom.Value / 100, mode.SelectedIndex == 0 ? "original" : MaskMode());
                ScheduleSave();
            }
            catch (Exception error) { saveError = ProcessingErrors.Describe(error); }
            UpdateControls();
        }
        private async Task SaveDraftAsync()
        {
            // The delay lets a burst of quick edits collect into one save, because ScheduleSave
            // starts nothing while saveTask is set.
            await Task.Delay(200);
            // The loop goes on while draft hands out requests, so edits made while a save was
            // running are sent in the next pass.
            while (draft?.BeginSave() is { } request)
            {
                try
                {
                    TableSession saved = await tableWorker.Request<TableSession>(new("table-session-save", "")
                    {
                        TableRevision = request.Value.Revision, TableSession = request.Value
                    }, timeout: TimeSpan.FromMinutes(2));
                    draft.Accept(request, saved);
                }
                catch (Exception error)
                {
                    // After a failure the loop stops, and saveError keeps further saves from being
                    // scheduled.
                    draft.Reject(request);
                    saveError = ProcessingErrors.Describe(error);
                    break;
                }
            }
            // Clearing saveTask lets ScheduleSave start a new loop.
            saveTask = null;
            if (!closed) UpdateControls();
        }
        /// <summary>
        /// The three checks keep at most one save loop running and do not retry after an error.
        /// </summary>
        private void ScheduleSave() { if (saveTask is null && saveError is null && draft?.IsDirty == true) saveTask = SaveDraftAsync(); }
        private void ShowCellDetails()
        {
            // Both a selected cell and a built layout are needed to resolve the address and text.
            cellTitle.Text = selectedCell is not null && layout is not null ? "儲存格 " + layout.Address(selectedCell.Value) + " 的完整內容" : "儲存格內容";
            details.Text = selectedCell is not null && layout is not null ? layout.Table.Cells[selectedCell.Value].Text : "選取儲存格即可查看全文。";
        }
        private void RebuildList()
        {
            // applying stays set while items are rebuilt so that setting SelectedIndex below does
            // not run OnListSelectionChanged.
            applying = true;
            try
            {
                list.Items.Clear();
                foreach (int id in order)
                {
                    TableEntry entry = entries[id];
                    // IsChecked is set before the handlers are attached, so building the item does
                    // not fire them.
                    CheckBox checkBox = new() { IsChecked = included.Contains(id), VerticalAlignment = VerticalAlignment.Top };
                    // Each handler captures its own id, since a foreach variable is fresh on every
                    // pass.
                    checkBox.Checked += (_, _) => { included.Add(id); RecordChange(); };
                    checkBox.Unchecked += (_, _) => { included.Remove(id); RecordChange(); };
                    StackPanel panel = new() { Spacing = 4 };
                    panel.Children.Add(Copy(entry.Title, 12));
                    panel.Children.Add(Copy(Path.GetFileName(entry.Source), 12));
                    panel.Children.Add(Copy($"{entry.Table.Rows} 列 × {entry.Table.Columns} 欄", 12));
                    Grid grid = new() { ColumnSpacing = 8 };
                    grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
                    grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
                    grid.Children.Add(checkBox);
                    Grid.SetColumn(panel, 1);
                    grid.Children.Add(panel);
                    // The Tag carries the table id that OnListSelectionChanged reads back.
                    list.Items.Add(new ListViewItem { Content = grid, Tag = id, HorizontalContentAlignment = HorizontalAlignment.Stretch });
                }
                list.SelectedIndex = selected is null ? -1 : order.IndexOf(selected.Value);
            }
            finally { applying = false; }
            UpdateControls();
        }
        internal async Task ApplySessionAsync(ResumedTableSession value)
        {
            outputGeneration++;
            TableReviewDraft replacement = new(value.Session);
            previewWork?.Cancel(); generation++;
            applying = true;
            // "original" maps to 0 and "reversible" to 1; any other mode falls to 2.
            mode.SelectedIndex = value.Session.EffectiveOutputMode == "original" ? 0 : value.Session.EffectiveOutputMode == "reversible" ? 1 : 2;
            applying = false; reviewedPreview = null;
            note.Text = mode.SelectedIndex == 0 ? "目前顯示原文，另存不會去識別化。" : "正在重新核對已保存的遮蔽模式…";
            fileName.Text = "萃取表格_" + MaskModeLabel() + ".xlsx";
            extractionNotice.Text = "上次切換結果：" + (value.Session.ChangedTables?.Length ?? 0) + " 份表格內容或結構改變；" + (value.Session.UnmatchedIncluded ?? 0) + " 份原勾選無法對應。請核對內容，新表格不會自動勾選。";
            extractionNotice.Visibility = value.Session.ExtractionHistory?.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            batch = value.Batch;
            sources = batch.Sources.Select(s => s.Path).ToArray();
            // Only sources that have PDF picks get a plan, keyed by fingerprint.
            pdfPlans = batch.Sources.Where(s => s.PdfPicks is not null).ToDictionary(s => s.Fingerprint, s => s.PdfPicks!);
            // With the retry lists empty, UpdateControls looks at the loaded sources again.
            retrySources = []; retryPlans = [];
            draft = replacement; saveError = null;
            if (pdfPlans.Count > 0) note.Text = "PDF 遮蔽沿用原頁設定。手動畫框會依文字座標產生可還原短碼；請核對輸出預覽。";
            // Ids are running indexes across all sources, matching the list positions that
            // RebuildList looks up; sources with 2 and 1 tables give ids 0, 1 and 2.
            entries.Clear(); foreach (TableExtractionInput source in batch.Sources) foreach (ExtractedTable entry in source.Tables) entries.Add(new(entries.Count, source.Path, entry));
            order = value.Session.Order.ToList(); included = value.Session.Included.ToHashSet(); selected = value.Session.SelectedTable; selectedCell = value.Session.SelectedCell;
            // The slider shows percent while the session stores a fraction, and applying keeps
            // this change from being recorded.
            applying = true; zoom.Value = value.Session.Zoom * 100; applying = false; pane.Zoom(value.Session.Zoom); saved = null; reveal.Visibility = Visibility.Collapsed;
            sourceText.Text = $"已選 {sources.Length} 份文件：" + string.Join("、", sources.Select(Path.GetFileName));
            RebuildList(); layout = null; pane.Set(null); ShowCellDetails(); warningBox.Visibility = Visibility.Collapsed;
            // A direct table preview happens only in original mode; masking modes are rebuilt
            // through RefreshOutputAsync below.
            if (selected is int selectedId && mode.SelectedIndex == 0) await PreviewTable(selectedId);
            else tableTitle.Text = "選取左側表格以預覽。";
            statusText.Text = entries.Count == 0 ? "未找到支援的結構化表格；請調整PDF框選範圍，或核對文件中的表格結構。" : value.Reused ? "已接續上次的模式、勾選、排序及閱讀位置。" : "表格工作已儲存，操作會自動保存。";
            // The running operation's token is used when there is one, and no cancellation
            // otherwise.
            if (mode.SelectedIndex != 0) await RefreshOutputAsync(operation?.Token ?? CancellationToken.None);
        }
        /// <summary>
        /// A new table clears the cell selection, and the change is recorded before the preview
        /// loads.
        /// </summary>
        private async void OnListSelectionChanged(object sender, SelectionChangedEventArgs e) { if (applying || running || closing || applicationClosing || list.SelectedItem is not ListViewItem item) return; selected = (int)item.Tag; selectedCell = null; RecordChange(); await PreviewTable(selected.Value); }
        private void MoveSelected(int delta)
        {
            if (selected is null) return;
            // Swaps with a neighbour: for order [5, 2, 7] with 2 selected, delta -1 gives target 0
            // and [2, 5, 7].
            int at = order.IndexOf(selected.Value), target = at + delta; if (target < 0 || target >= order.Count) return;
            (order[at], order[target]) = (order[target], order[at]); RebuildList(); RecordChange();
        }
        private void OnMoveUp(object sender, RoutedEventArgs e) => MoveSelected(-1);
        private void OnMoveDown(object sender, RoutedEventArgs e) => MoveSelected(1);
        /// <summary>
        /// Every listed table is checked, and the rebuild shows the new check marks.
        /// </summary>
        private void OnSelectAll(object sender, RoutedEventArgs e) { included = order.ToHashSet(); RebuildList(); RecordChange(); }
        private void OnSelectNone(object sender, RoutedEventArgs e) { included.Clear(); RebuildList(); RecordChange(); }
        private async Task RequestCloseAsync()
        {
            if (allowClose || closed || applicationClosing) return;
            // During an operation the close is only marked and the operation cancelled; RunAsync's
            // finally calls this method again once running is cleared.
            if (running) { closing = true; operation?.Cancel(); historyWindow?.Close(); UpdateControls(); return; }
            if (closing) return;
            closing = true; UpdateControls();
            // allowClose lets the second Close call go through without starting this sequence
            // again.
            if (await FinishSaveForCloseAsync()) { allowClose = true; window.Close(); }
            else { closing = false; sourceToOpen = null; referenceToCreate = null; UpdateControls(); }
        }
        private async Task RunAsync(Func<CancellationToken, Task> action, bool discard = false)
        {
            if (running || closing || closed || applicationClosing) return;
            // completion is signalled in the finally block for anything awaiting operationDone.
            running = true; CancellationTokenSource cts = new(); operation = cts; TaskCompletionSource completion = new(); operationDone = completion; UpdateControls();
            // Unless discard is set, the action runs only after pending saves finish; an early
            // return still resets state in finally.
            try { if (!discard && !await FinishSaveForCloseAsync()) return; cts.Token.ThrowIfCancellationRequested(); await action(cts.Token); }
            catch (OperationCanceledException) { statusText.Text = "已取消；原件未修改。若保存或另存已完成，請先查看工作歷程或指定檔案。"; }
            catch (Exception error) { statusText.Text = ProcessingErrors.Describe(error); }
            finally { operation = null; cts.Dispose(); running = false; operationDone = null; completion.TrySetResult(); UpdateControls(); if (closing && !applicationClosing) { closing = false; await RequestCloseAsync(); } }
        }
        private async Task OpenSessionAsync(string[] input, CancellationToken token, Dictionary<string, PdfTablePick[]>? plans = null)
        {
            plans ??= pdfPlans;
            // The inputs are kept for retry before the request, so after a failure the PDF adjust
            // button can still find them.
            retrySources = input; retryPlans = plans;
            statusText.Text = "正在讀取表格…";
            ResumedTableSession value = await tableWorker.Request<ResumedTableSession>(new("table-session-open", "")
            {
                Sources = input, PdfPicks = plans
            }, token, x => root.DispatcherQueue.TryEnqueue(() => { if (!closed) statusText.Text = $"檢查表格：{x.Completed}/{x.Total}"; }), timeout: TimeSpan.FromMinutes(10));
            // A window closed during the request does not apply the result.
            if (!closed) await ApplySessionAsync(value);
        }
    }
}
