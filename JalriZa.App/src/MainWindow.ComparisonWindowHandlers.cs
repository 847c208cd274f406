/*
 * Handles the events of a window that compares two versions. It lists page differences,
 * re-compares a chosen page pair on a background worker, switches modes, moves through the list
 * and saves progress before the window closes. A shared generation counter, the running flag and
 * the comparison token source tie these handlers together, so work that was started earlier cannot
 * touch the UI after a newer request, a mode change or a close. Closing goes through CloseAsync,
 * which saves first and only then sets allowClose.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using JalriZa.Core;

namespace JalriZa.App;

public sealed partial class MainWindow : Window
{
    private sealed partial class ComparisonWindowContext
    {
        /// <summary>
        /// Builds one text row for each difference, with page numbers shown 1-based. A missing side
        /// shows 無, so a pair with Before 0 and After 2 reads 原版頁 1 → 新版頁 3. Rows carry extra lines
        /// for ordered, manual and unpaired entries.
        /// </summary>
        internal void RefreshList()
        {
            if (visual == null) return;
            // The old selection is read before ItemsSource is swapped, so it can be written back
            // afterwards. When nothing is selected it is -1.
            var selected = visual.SelectedIndex ?? -1;
            list.ItemsSource = visual.Pages.Select((difference, index) =>
                $"{index + 1}. {ComparisonKindLabel(difference.Kind)}\n原版頁 {(difference.Pair.Before is { } before ? (before + 1).ToString() : "無")} → 新版頁 {(difference.Pair.After is { } after ? (after + 1).ToString() : "無")}"
                + (difference.Pair.Alignment == "ordered" ? "\n按頁序配對，請核對" : "")
                + (difference.Pair.Alignment == "manual" ? "\n人工指定配對" : "")
                + (difference.Kind == "unpaired" ? "\n未推測新增／刪除" : "")).ToArray();
            list.SelectedIndex = selected;
            ShowSelection();
        }

        internal void ResetPairsClicked(object sender, RoutedEventArgs e)
        {
            if (running || visual == null) return;
            // Swaps the current navigation for a new one built from the same Result, which drops
            // any pairing done since then.
            visual = new VisualComparisonNavigation(visual.Result);
            RefreshList();
        }

        internal async void ComparePairClicked(object sender, RoutedEventArgs e)
        {
            if (running || visual == null || beforeSource == null || afterSource == null || preparedBefore == null || preparedAfter == null) return;
            var original = visual;
            // The revision and generation are captured before the await, so a result that arrives
            // after newer work can be spotted and thrown away.
            var expected = original.Revision;
            var request = ++generation;
            comparison?.Cancel();
            // Linked to lifetime, so closing the window also cancels this worker call.
            var cancel = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            comparison = cancel;
            running = true; UpdateSaveState();
            start.Content = "取消比較"; progress.Visibility = Visibility.Visible;
            try
            {
                var pair = original.PairRequest();
                count.Text = $"正在比較原版第 {pair.BeforePage + 1} 頁與新版第 {pair.AfterPage + 1} 頁…";
                var result = await RunWorkerAsync<VisualPairComparison>(new WorkerRequest(
                    "comparison-pair", beforeSource, 0, null, null, null, 1600, new[] { afterSource },
                    null, null, null, null, null, null, null, null, false, null, null, null,
                    null, null, null, null, null, null, false, null, null, null,
                    null, null, null, null, null, null, null, null, null, null,
                    null, null, null, null, null, null, false, null, null, null,
                    null, pair, new[] { preparedBefore, preparedAfter }, null, null, null, true, null, null, null,
                    null, null, null, null, null, null, null, null, null, false),
                    cancel.Token, null, TimeSpan.FromMinutes(5));
                // Drops the result if the window is closing, a newer request or a mode change
                // bumped generation, the call was cancelled, or a reset replaced visual.
                if (closing || generation != request || cancel.IsCancellationRequested || !ReferenceEquals(original, visual)) return;
                // Apply is given the revision that was captured before the worker ran.
                original.Apply(result, expected); RefreshList();
            }
            catch (OperationCanceledException) { if (!closing && generation == request) { count.Text = "已取消配對，保留先前比較結果。"; } }
            catch (Exception exception) { if (!closing && generation == request) note.Text = ProcessingErrors.Describe(exception); }
            finally { cancel.Dispose(); if (comparison == cancel) comparison = null; if (!closing && generation == request) { running = false; start.Content = "開始比較"; progress.Visibility = Visibility.Collapsed; UpdateSaveState(); SaveState(false); } }
        }

        /// <summary>
        /// Any mode switch throws away all results and the prepared inputs, so the user has to
        /// start the comparison again.
        /// </summary>
        internal void ModeChanged(object sender, SelectionChangedEventArgs e)
        {
            // A stored index swallows exactly one event, the one raised when the code itself
            // restores the mode.
            if (restoringModeIndex == mode.SelectedIndex) { restoringModeIndex = null; return; }
            SaveState(true); SaveCompletion();
            // Bumping generation makes a pair comparison still in flight skip its own finally
            // cleanup, which is why running and the UI are reset here.
            ++generation;
            comparison?.Cancel();
            running = false;
            visualMode = mode.SelectedIndex == 0;
            state = null; visual = null; preparedBefore = null; preparedAfter = null;
            list.ItemsSource = null;
            ShowSelection();
            progress.Visibility = Visibility.Collapsed;
            start.Content = "開始比較";
            start.IsEnabled = beforeSource != null && afterSource != null; note.Text = AvailabilityText(); count.Text = "請開始比較所選版本。";
        }

        internal async void PickBeforeClicked(object sender, RoutedEventArgs e) => await Browse(true);

        internal async void PickAfterClicked(object sender, RoutedEventArgs e) => await Browse(false);

        internal void ListSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (changingList) return;
            // The UI is refreshed only when Select returns true.
            if ((visual != null ? visual.Select(list.SelectedIndex) : state?.Select(list.SelectedIndex)) == true) ShowSelection();
        }

        internal void MoveList(int offset)
        {
            if ((visual != null ? visual.Move(offset) : state?.Move(offset)) != true) return;
            // Move returned true, so either visual or state is non-null and the Value dereference
            // holds.
            list.SelectedIndex = (visual?.SelectedIndex ?? state?.SelectedIndex)!.Value;
            if (list.SelectedItem != null) list.ScrollIntoView(list.SelectedItem);
        }

        internal void PreviousClicked(object sender, RoutedEventArgs e) => MoveList(-1);

        internal void NextClicked(object sender, RoutedEventArgs e) => MoveList(1);

        /// <summary>
        /// Re-entry is blocked. The method cancels work, saves, and waits for the latest save
        /// before closing. If that save fails it re-enables the window and offers retry or discard
        /// instead of closing.
        /// </summary>
        internal async Task CloseAsync()
        {
            if (savingClose || closing) return;
            savingClose = true; saveTimer.Stop(); contentHost.IsEnabled = false;
            comparison?.Cancel(); ++generation; running = false; SaveState(true);
            // allowClose is set before Close is queued, so AppWindowClosing lets that close
            // through.
            try { if (latestSave != null) await latestSave; allowClose = true; root.DispatcherQueue.TryEnqueue(() => window.Close()); }
            catch (Exception exception) { saveNote.Text = $"比較進度未保存：{ProcessingErrors.Describe(exception)}"; retrySave.Visibility = discardClose.Visibility = Visibility.Visible; savingClose = false; contentHost.IsEnabled = true; start.Content = "開始比較"; progress.Visibility = Visibility.Collapsed; UpdateSaveState(); }
        }

        internal void DiscardCloseClicked(object sender, RoutedEventArgs e)
        {
            allowClose = true;
            window.Close();
        }

        internal async void RetrySaveClicked(object sender, RoutedEventArgs e) => await CloseAsync();

        internal void AppWindowClosing(AppWindow sender, AppWindowClosingEventArgs args)
        {
            // A close the user starts is cancelled the first time and sent through CloseAsync, so
            // state is saved first.
            if (allowClose) return;
            args.Cancel = true;
            _ = CloseAsync();
        }

        internal void WindowClosed(object sender, WindowEventArgs e)
        {
            saveTimer.Stop();
            // Saves only when the window closed without going through the allowed path.
            if (!allowClose) SaveState(true);
            closing = true;
            foreach (var history in historyWindows.ToArray()) history.Close();
            // Bumps both generations and cancels every operation so late completions are ignored,
            // disposes the resources, and signals the closed task.
            ++generation; ++inlineGeneration; lifetime.Cancel(); inlineWork?.Cancel(); comparison?.Cancel(); left.Dispose(); right.Dispose(); workspace.Dispose(); closed.TrySetResult();
        }
    }
}
