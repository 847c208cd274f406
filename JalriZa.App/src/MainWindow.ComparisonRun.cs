/*
 * Runs a two-file comparison for the comparison window. Picking a file clears old results. The
 * compare button has a background worker prepare both files and then run either a visual or a text
 * comparison. Both paths share one generation counter and one cancellation source: each pick or
 * run bumps the counter and cancels the previous run, and later stages check the counter before
 * touching the UI, so superseded results are dropped. While a run is active, the same button
 * cancels it.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using WinRT.Interop;
using JalriZa.Core;

namespace JalriZa.App;

public sealed partial class MainWindow : Window
{
    private sealed partial class ComparisonWindowContext
    {
        private async void Compare_Click(object sender, RoutedEventArgs e)
        {
            // While a run is active, the click cancels it instead of starting another; that run's
            // finally block then restores the button.
            if (running) { comparison?.Cancel(); return; }
            if (beforeSource == null || afterSource == null) return;
            SetResultsStale(true);
            CancelDeletionCountdown();
            // Each await checkpoint compares this captured value with generation; for example, run
            // 3 stops applying results once a pick or new run raises generation to 4.
            int request = ++generation;
            comparison?.Cancel();
            // Linking to the lifetime token means closing the window also cancels the worker
            // calls.
            var cts = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            comparison = cts;
            // The mode is read once here, so toggling it mid-run does not change which branch this
            // run takes.
            bool useVisual = visualMode; running = true; state = null; visual = null; preparedBefore = null; preparedAfter = null;
            note.Text = AvailabilityText();
            list.ItemsSource = null; ShowSelection();
            start.Content = "取消比較";
            progress.Visibility = Visibility.Visible;
            count.Text = "正在比較，可隨時取消…";
            // The paths are copied here because Browse can replace the fields during the awaits
            // below.
            string before = beforeSource!, after = afterSource!;
            try
            {
                count.Text = "正在準備原版本完整頁面…";
                // The two sources are prepared in sequence, not in parallel, each with MaxEdge
                // 1600 and a three-minute timeout.
                var sourceTask = RunWorkerAsync<ComparisonSource>(new WorkerRequest("comparison-prepare", before, Output: workspace.Root, MaxEdge: 1600), cts.Token, timeout: TimeSpan.FromMinutes(3));
                ComparisonSource oldSource = await sourceTask;
                cts.Token.ThrowIfCancellationRequested();
                if (closing || generation != request) return;
                count.Text = "正在準備新版本完整頁面…";
                var afterTask = RunWorkerAsync<ComparisonSource>(new WorkerRequest("comparison-prepare", after, Output: workspace.Root, MaxEdge: 1600), cts.Token, timeout: TimeSpan.FromMinutes(3));
                ComparisonSource newSource = await afterTask;
                cts.Token.ThrowIfCancellationRequested();
                if (closing || generation != request) return;
                // Prepared sources are stored only after both succeeded for this same request.
                preparedBefore = oldSource; preparedAfter = newSource;
                count.Text = "正在比較，可隨時取消…";
                if (oldSource.IsOffice || newSource.IsOffice) note.Text = AvailabilityText() + " Office 使用本機排版頁面；隱藏內容或備忘稿未必出現在預覽中。";
                if (useVisual)
                {
                    var pageTask = RunWorkerAsync<VisualComparisonResult>(new WorkerRequest("comparison-visual", before, MaxEdge: 1600, Sources: new[] { after }, ComparisonInputs: new[] { oldSource, newSource }), cts.Token, Progress, TimeSpan.FromMinutes(30));
                    var result = await pageTask;
                    // This extra cancellation check drops results from a worker that finished
                    // without throwing after a cancel.
                    if (!closing && generation == request && !cts.IsCancellationRequested)
                    {
                        visual = new VisualComparisonNavigation(result);
                        RefreshList();
                    }
                }
                else
                {
                    var diff = RunWorkerAsync<DocumentComparisonResult>(new WorkerRequest("comparison-text", before, MaxEdge: 1600, Sources: new[] { after }, ComparisonInputs: new[] { oldSource, newSource }), cts.Token, timeout: TimeSpan.FromMinutes(30));
                    var result = await diff;
                    if (!closing && generation == request && !cts.IsCancellationRequested)
                    {
                        state = new ComparisonNavigation(result);
                        // Each row holds a 1-based index, a kind label (any kind other than
                        // inserted or deleted shows as modified), the before and after pages, and
                        // a hint when the range is coarse; for example, the first deleted
                        // difference starts "1. 刪除".
                        list.ItemsSource = result.Differences.Select((d, i) => $"{i + 1}. {(d.Kind == "inserted" ? "新增" : d.Kind == "deleted" ? "刪除" : "修改")}\n原版頁 {ComparisonPages(d.Before)} → 新版頁 {ComparisonPages(d.After)}" + (d.Coarse ? "\n範圍較大，請逐頁查看" : "")).ToArray();
                        // A null SelectedIndex becomes -1, which leaves nothing selected.
                        list.SelectedIndex = state.SelectedIndex ?? -1;
                        ShowSelection();
                    }
                }
            }
            catch (OperationCanceledException) { if (!closing && generation == request) count.Text = "已取消比較，原件未變更。"; }
            catch (Exception ex) { if (!closing && generation == request) note.Text = ProcessingErrors.Describe(ex); }
            finally
            {
                cts.Dispose();
                // The field is cleared only if no newer run has already replaced it with its own
                // source.
                if (ReferenceEquals(comparison, cts)) comparison = null;
                // A superseded run leaves the UI alone because the newer run or Browse now owns
                // it.
                if (!closing && generation == request)
                {
                    running = false; start.Content = "開始比較"; progress.Visibility = Visibility.Collapsed; UpdateSaveState(); SetResultsStale(false);
                }
            }
        }

        private async Task Browse(bool before)
        {
            try
            {
                // The picker filter is built from ComparisonSource.Extensions, with a leading dot
                // added to each.
                string? selected = await Choose(ComparisonSource.Extensions.Select(ext => "." + ext).ToArray());
                if (closing || selected == null) return;
                SetResultsStale(true);
                ++generation;
                comparison?.Cancel();
                // running is reset here because the cancelled run's finally block skips its UI
                // reset once generation has moved on.
                running = false;
                CancelDeletionCountdown();
                state = null; visual = null; preparedBefore = null; preparedAfter = null;
                list.ItemsSource = null; ShowSelection();
                if (before) { beforeSource = selected; leftName.Text = "原版本：" + Path.GetFileName(selected); }
                else { afterSource = selected; rightName.Text = "新版本：" + Path.GetFileName(selected); }
                progress.Visibility = Visibility.Collapsed;
                start.Content = "開始比較";
                // Comparing stays disabled until both sides have a chosen file.
                start.IsEnabled = beforeSource != null && afterSource != null;
                count.Text = "請開始比較所選版本。";
            }
            catch (Exception ex) { if (!closing) note.Text = ProcessingErrors.Describe(ex); }
        }
    }
}
