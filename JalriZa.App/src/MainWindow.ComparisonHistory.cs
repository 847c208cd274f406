/*
 * Shows the list of saved comparisons in a separate window and lets the user reload it, re-point
 * one side of a saved comparison to a new file, or resume a saved comparison in this context. Each
 * action sends a WorkerRequest through WorkAsync and shares the local flags working, which keeps
 * actions from overlapping, and ended, which is set once the window closes. Resume replaces the
 * context's sources, mode, navigation state and difference list with the restored session.
 * OpenHistoryAsync awaits until the history window closes, and TextGeometry asks the worker for
 * the text geometry of one page.
 */
using System.Runtime.InteropServices;
using Windows.Storage;
using Microsoft.UI.Input;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using Microsoft.Windows.ApplicationModel.Resources;
using WinRT.Interop;
using JalriZa.Core;

namespace JalriZa.App;

public sealed partial class MainWindow : Window
{
    private sealed partial class ComparisonWindowContext
    {
    private async Task OpenHistoryAsync()
    {
        // If this comparison context is already closing, no history window is opened and the task
        // completes at once.
        if (closing)
        {
            return;
        }

        var working = false;
        var resume = new Button
        {
            Content = "接續這份比較",
            IsEnabled = false,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        var refresh = new Button
        {
            Content = "重新整理",
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        var relocateBefore = new Button
        {
            Content = "重新指定原版本",
            IsEnabled = false,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        var relocateAfter = new Button
        {
            Content = "重新指定新版本",
            IsEnabled = false,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        var close = new Button { Content = Loc.Text("Button.Close"), HorizontalAlignment = HorizontalAlignment.Stretch };
        var rows = new ListView { SelectionMode = ListViewSelectionMode.Single };
        var message = new TextBlock
        {
            Text = "正在讀取比較歷史…",
            IsTextSelectionEnabled = true,
            TextWrapping = TextWrapping.Wrap
        };
        var panel = new Window { Title = Loc.Text("Comparison.Title"), Content = new ThemedDialogFrame(Loc.Text("Comparison.Title"), message, [rows],
                [close, refresh, relocateBefore, relocateAfter, resume]) };
        // The window is tracked in historyWindows until its Closed handler removes it.
        historyWindows.Add(panel);
        var ended = false;
        var done = new TaskCompletionSource();
        CancellationTokenSource cancel = new();
        // Holds the entries from the last successful refresh, so rows.SelectedIndex can index into
        // it directly.
        ComparisonHistoryEntry[] entries = [];
        // A selected entry can be resumed or relocated; nothing runs twice.
        void SetEnabled()
        {
            refresh.IsEnabled = rows.IsEnabled = !working;
            resume.IsEnabled = relocateBefore.IsEnabled = relocateAfter.IsEnabled = !working && rows.SelectedIndex >= 0;
        }
        rows.SelectionChanged += (_, _) => SetEnabled();
        refresh.Click += async (_, _) => await RefreshAsync();
        relocateBefore.Click += async (_, _) => await RelocateAndResumeAsync(true);
        relocateAfter.Click += async (_, _) => await RelocateAndResumeAsync(false);
        close.Click += (_, _) => panel.Close();
        async Task RefreshAsync()
        {
            // A refresh that starts while another action runs, or after the window closed, is
            // dropped rather than queued.
            if (working | ended)
            {
                return;
            }

            working = true;
            SetEnabled();
            message.Text = "正在讀取比較歷史…";
            try
            {
                var history = await WorkAsync<ComparisonHistory>(new WorkerRequest("comparison-session-list", "", 0, null, null, null, 1600,
                    null, null, null, null, null, null, null, null, null, false,
                    null, null, null, null, null, null, null, null, null, false,
                    null, null, null, null, null, null, null, null, null, null,
                    null, null, null, null, null, null, null, null, null, false,
                    null, null, null, null, null, null, null, null, null, true,
                    null, null, null, null, null, null, null, null, null, null,
                    null, null, false), cancel.Token);
                // The window may have closed while the worker was busy, so no UI is touched after
                // that.
                if (ended) return;
                // The entries and the displayed strings are rebuilt together, so each row index
                // maps to the entry at the same index.
                entries = history.Entries;
                // Each row shows both names, a mode label (only Mode "visual" gives the visual
                // label; any other value gives the text label), both page counts and the creation
                // time.
                rows.ItemsSource = entries.Select(e =>
                    $"{e.BeforeName} → {e.AfterName}\n{(e.Mode == "visual" ? "外觀比較" : "文字比較")} · {e.BeforePages}／{e.AfterPages} 頁 · {e.CreatedAt}").ToArray();
                message.Text = entries.Length == 0 ? "尚無已保存的比較。" : "選擇先前的比較，接續人工配對與閱讀位置。";
                // Unreadable records are only counted in the message; they are not listed.
                if (history.Unreadable > 0)
                {
                    message.Text += $" 有 {history.Unreadable} 份紀錄無法讀取，未刪除或重建。";
                }
                if (history.HasMore)
                {
                    message.Text += " 目前列出最多 200 份紀錄，其餘仍保留。";
                }
            }
            catch (Exception exception)
            {
                if (!ended)
                {
                    message.Text = ProcessingErrors.Describe(exception);
                }
            }
            finally
            {
                // Runs on success, failure and early return, so the buttons are always unlocked
                // unless the window has ended.
                working = false;
                if (!ended) SetEnabled();
            }
        }
        async Task RelocateAndResumeAsync(bool before)
        {
            if (working | ended || rows.SelectedIndex < 0)
            {
                return;
            }

            // The id is read before the file picker is awaited.
            var id = entries[rows.SelectedIndex].Id;
            working = true;
            SetEnabled();
            try
            {
                // Each extension gets a leading dot for the picker, so "x" becomes ".x"; a null
                // path means the picker was dismissed.
                var startPath = await Choose([.. ComparisonSource.Extensions.Select(e => "." + e)]);
                if (ended || startPath is null) return;
                // The session is read first so its current Revision can be sent with the relocate
                // request that follows.
                var session = await WorkAsync<ComparisonSession>(new WorkerRequest("comparison-session-read", "", 0, null, null, null, 1600,
                    null, null, null, null, null, null, null, null, null, false,
                    null, null, null, null, null, null, null, null, null, false,
                    null, null, null, null, null, null, null, null, null, null,
                    null, null, null, null, null, null, null, null, null, false,
                    null, null, null, null, null, null, null, id, null, true,
                    null, null, null, null, null, null, null, null, null, null,
                    null, null, false), cancel.Token);
                // The relocated session returned here is not used; only the status message
                // changes, and the user resumes separately.
                await WorkAsync<ComparisonSession>(new WorkerRequest("comparison-session-relocate", "", 0, null, null, null, 1600,
                    null, null, null, null, null, null, null, null, null, false,
                    null, null, null, null, null, null, null, null, null, false,
                    null, null, startPath, null, null, null, null, null, null, null,
                    null, null, null, null, null, null, null, null, null, false,
                    null, null, null, null, null, null, null, id, session.Revision, before,
                    null, null, null, null, null, null, null, null, null, null,
                    null, null, false), cancel.Token);
                if (!ended)
                {
                    message.Text = "已核對內容並更新位置，現在可以接續比較。";
                }
            }
            catch (Exception exception)
            {
                if (!ended)
                {
                    message.Text = ProcessingErrors.Describe(exception);
                }
            }
            finally
            {
                working = false;
                if (!ended) SetEnabled();
            }
        }
        resume.Click += async (_, _) =>
        {
            if (working | ended || rows.SelectedIndex < 0)
            {
                return;
            }
            // A comparison that is still running must finish or be cancelled first, because
            // resuming replaces the sources and navigation it uses.
            if (running)
            {
                message.Text = "請先取消或完成目前比較，再接續另一份工作。";
                return;
            }
            working = true;
            SetEnabled();
            try
            {
                var resumed = await WorkAsync<ResumedComparison>(new WorkerRequest("comparison-session-resume", "", 0, null, null, null, 1600,
                    null, null, null, null, null, null, null, null, null, false,
                    null, null, null, null, null, null, null, null, null, false,
                    null, null, null, null, null, null, null, null, null, null,
                    null, null, null, null, null, null, null, null, null, false,
                    null, null, null, null, null, null, null, entries[rows.SelectedIndex].Id, null, true,
                    null, null, null, null, null, null, null, null, null, null,
                    null, null, false), cancel.Token);
                // The outer closing flag is checked here as well, since the main context may have
                // started closing during the await.
                if (ended || closing) return;
                // Image search and any running comparison are stopped, and generation is
                // incremented, before any source or navigation field is replaced.
                CancelImageSearch(true);
                generation++;
                comparison?.Cancel();
                CancelComparison();
                beforeSource = resumed.Before.Original;
                afterSource = resumed.After.Original;
                preparedBefore = resumed.Before;
                preparedAfter = resumed.After;
                leftName.Text = "原版本：" + Path.GetFileName(beforeSource);
                rightName.Text = "新版本：" + Path.GetFileName(afterSource);
                visualMode = resumed.Session.Mode == "visual";
                // Index 0 selects visual mode and index 1 selects text mode.
                var modeIndex = visualMode ? 0 : 1;
                if (mode.SelectedIndex != modeIndex)
                {
                    // restoringModeIndex is recorded before SelectedIndex is assigned, so it is
                    // already set when that assignment raises selection events.
                    restoringModeIndex = modeIndex;
                    mode.SelectedIndex = modeIndex;
                }
                // The writer is built from the restored session instead of a new one.
                sessionWriter = new(resumed.Session, true);
                // Exactly one of visual and state is non-null after these two lines, depending on
                // the restored mode.
                visual = visualMode ? VisualComparisonNavigation.Restore(resumed.Session) : null;
                state = visualMode ? null : ComparisonNavigation.Restore(resumed.Session);
                // changingList stays true while the list items and selection are rebuilt and is
                // cleared before the final ShowSelection.
                changingList = true;
                if (visual is not null)
                {
                    RefreshList();
                }
                else
                {
                    // Pages are zero-based in the data and shown one-based without repeats, so a
                    // deletion whose Before units sit on pages 0, 0 and 2 lists its original pages
                    // as "1、3".
                    list.ItemsSource = state!.Result.Differences.Select((d, i) =>
                        $"{i + 1}. {(d.Kind == "inserted" ? "新增" : d.Kind == "deleted" ? "刪除" : "修改")}\n原版頁 {string.Join("、", d.Before.Select(u => u.Page + 1).Distinct())} → 新版頁 {string.Join("、", d.After.Select(u => u.Page + 1).Distinct())}").ToArray();
                    // A restored session with no saved selection leaves the list with nothing
                    // selected.
                    list.SelectedIndex = state.SelectedIndex ?? -1;
                    ShowSelection();
                }
                changingList = false;
                ShowSelection();
                // Closing the panel raises Closed, which sets ended and lets OpenHistoryAsync
                // return.
                start.IsEnabled = true;
                panel.Close();
            }
            catch (Exception exception)
            {
                if (!ended)
                {
                    message.Text = ProcessingErrors.Describe(exception);
                }
            }
            finally
            {
                working = false;
                if (!ended) SetEnabled();
            }
        };
        // The first load runs before the window is shown, so it opens with the list already filled
        // or with an error message.
        await RefreshAsync();
        panel.Activate();
        // The handler cancels any worker call still in flight and completes done, which is the
        // only thing that releases the await below.
        panel.Closed += (_, _) =>
        {
            ended = true;
            cancel.Cancel();
            historyWindows.Remove(panel);
            done.TrySetResult();
        };
        await done.Task;
    }

    /// <summary>
    /// Asks the worker for the geometry of one page of the source, passing both its path and the
    /// source itself; the caller's token can cancel the request.
    /// </summary>
    private async Task<ComparisonPageGeometry> TextGeometry(ComparisonSource source, int page, CancellationToken token) =>
        await WorkAsync<ComparisonPageGeometry>(new WorkerRequest("comparison-geometry", source.Original, page, null, null, null, 1600,
            null, null, null, null, null, null, null, null, null, false,
            null, null, null, null, null, null, null, null, null, false,
            null, null, null, null, null, null, null, null, null, null,
            null, null, null, null, null, null, null, null, null, false,
            null, null, null, null, null, [source], null, null, null, true,
            null, null, null, null, null, null, null, null, null, null,
            null, null, false), token);
    }
}
