/*
 * Adds the review and analysis controls of the main window. Analyze prepares local models, runs
 * the workflow over the selected pages with live progress, and then reports the outcome and
 * chooses the page to show. RefreshGroupedReview rebuilds the side panel from cached review groups
 * keyed by the job's fingerprint and revision. That panel shows manual-check issues with buttons
 * to resolve them, and mask groups whose occurrence lists fill in only when expanded. The shared
 * busy flag and the processing token source keep Analyze and Draft from overlapping, and both are
 * reset in finally blocks.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using JalriZa.Core;
using System.Linq;
using Windows.ApplicationModel.DataTransfer;

namespace JalriZa.App;

public sealed partial class MainWindow
{
    /// <summary>
    /// Returns at once when there is no job or another operation holds busy. An empty selection
    /// only sets a status hint and never touches busy or the timer.
    /// </summary>
    async Task Analyze(IEnumerable<int> selection, bool force = false, bool limitMatchesToSelection = false)
    {
        if (job is null || busy) return;
        var selected = selection.ToArray();
        if (selected.Length == 0)
        {
            status.Text = "目前沒有未完成的項目；可用「重新辨識」指定範圍重跑。";
            return;
        }
        busy = true;
        // The new token source is the one a stop request cancels; it lives only for this run and
        // is disposed in the finally block.
        processing = new();
        var cancel = processing.Token;
        var timer = System.Diagnostics.Stopwatch.StartNew();
        // The running time is shown while the run lasts; the final time replaces it at the end.
        void ElapsedTimer_Tick(object? sender, object e) => elapsed.Text = $"已耗時 {timer.Elapsed.TotalSeconds:F0} 秒";
        try
        {
            // The work lease is tied to the job fingerprint, and RequireCurrent checks that the
            // stored job still matches before anything is saved over it.
            using var localWork = store.BeginWork(job.Fingerprint);
            localWork.Store.RequireCurrent(job);
            StartupDiagnostics.Stage("辨識：初始化進度介面");
            readerPreviewReady = false;
            textPreviewGeneration++;
            elapsedTimer.Tick += ElapsedTimer_Tick;
            elapsedTimer.Start();
            Refresh();
            progress.IsIndeterminate = true;
            progress.Value = 0;
            StartupDiagnostics.Stage("辨識：準備本機模型");
            status.Text = "準備本機辨識；首次使用需下載模型…";
            preparingModels = true;
            // Model preparation runs off the UI thread. It may return adjusted settings, which
            // replace the requested ones and are saved before analysis starts.
            job.AnalysisSettings = await Task.Run(
                () => new Models(store).Prepare(requested: job.AnalysisSettings),
                cancel);
            localWork.Store.Save(job);
            preparingModels = false;
            progress.IsIndeterminate = false;
            progress.Value = 0;
            StartupDiagnostics.Stage("辨識：開始工作程序");
            await workflow.Analyze(
                job, selected,
                (done, total) =>
                {
                    // The bar uses floating-point division, while the reader-mode percentage uses
                    // integer division guarded by Math.Max. For example, 5 of 12 gives 41.67 on
                    // the bar and 41% in the text.
                    progress.Value = 100.0 * done / total;
                    status.Text = IsReader
                        ? $"分析文件中 · 已完成 {100*done/Math.Max(1,total)}%"
                        : $"已處理 {done} / {total} {UnitNoun} · 結果持續保存於本機";
                    Refresh(); Draw();
                },
                cancel, force,
                page => status.Text = IsReader
                    ? $"正在分析{readerSections.FirstOrDefault(s => s.Units.Contains(page))?.Title ?? "文件"} · 可停止並保留進度"
                    : $"正在辨識第 {page + 1} {UnitNoun} / 共 {job.Pages.Count} {UnitNoun} · 可停止並保留進度", localWork.Lease,
                limitMatchesToSelection);
            // Only the selected pages are counted here: pages that still need a retry, and the
            // enabled masks kept on them.
            var failed = selected.Count(i => AnalysisSelection.NeedsRetry(job.Pages[i]));
            var saved = selected.Sum(i => job.Pages[i].Masks.Count(m => m.Enabled));
            status.Text = failed > 0
                ? $"辨識尚未完整完成：{failed} {UnitNoun}需重試，已保留 {saved} 個遮蔽。請查看本頁提醒，或選擇「重新辨識 → 重試失敗頁」。"
                : $"已完成 {selected.Length} {UnitNoun}辨識 · {saved} 個遮蔽 · 可直接匯出，稍後繼續補遮。";
            // Counts pages across the whole job that are neither removed, analyzed nor reviewed,
            // so the message can offer to continue them.
            var undone = job.Pages.Count(p => !p.Removed && !p.Analyzed && !p.Reviewed);
            if (undone > 0) status.Text += $" 尚有 {undone} {UnitNoun}未完成辨識，可按「繼續未完成」。";
            if (info?.Kind == "pdf")
            {
                var next = PdfReviewNavigation.AfterAnalysis(job, selected, current);
                // For PDFs the page is re-shown even when unchanged if the solid preview is on, so
                // the display picks up the new masks.
                if (next != current || solidPreview.IsChecked == true) await Show(next);
            }
            else if (failed > 0)
            {
                // First cannot throw here, because failed > 0 guarantees that at least one
                // selected page needs a retry.
                var first = selected.First(i => AnalysisSelection.NeedsRetry(job.Pages[i]));
                if (current != first) await Show(first);
            }
        }
        finally
        {
            preparingModels = false;
            // The timer is stopped and the local handler detached before the token source is
            // disposed, so no tick runs after the run ends.
            elapsedTimer.Stop();
            elapsedTimer.Tick -= ElapsedTimer_Tick;
            processing.Dispose(); processing = null;
            try
            {
                // UI updates are skipped once the window has closed. The inner finally still
                // releases busy even if the preview update throws.
                if (!windowClosed)
                {
                    elapsed.Text = $"本次耗時 {timer.Elapsed.TotalSeconds:F1} 秒";
                    StartupDiagnostics.Stage("辨識：更新已保存結果的輸出預覽");
                    await UpdateTextPreview();
                }
            }
            finally
            {
                busy = false;
                if (!windowClosed) Refresh();
            }
            StartupDiagnostics.Stage("辨識：已完成介面清理");
        }
    }
    /// <summary>
    /// Builds a wrapping, selectable text block that is reused for every explanatory line in the
    /// panel.
    /// </summary>
    static TextBlock Copy(string text, int size = 12) =>
        new() { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true };
    /// <summary>
    /// Guard wraps the handler. Reader mode uses its own confirmation path instead of confirming
    /// the single current page.
    /// </summary>
    Task ConfirmCurrent() => Guard(async () => {
        if (job is null || busy) return;
        if (IsReader) { await ConfirmReader(); return; }
        Review.Confirm(workflow, job, new[] { current });
        Refresh();
        // Export the whole job when this page completes it; otherwise continue
        // with the next pending page.
        if (job.Pages.All(p => p.Removed || p.Reviewed)) await Export();
        else await NextPending();
    });
    /// <summary>
    /// Asks first, then has the worker write a draft PDF of the current masks and removed pages.
    /// The returned path is kept in lastDraft and revealed.
    /// </summary>
    async Task Draft()
    {
        if (job is null || busy) return;
        if (!await Ask("另存待檢查草稿？", "只套用目前遮蔽與移除頁面，每頁加上待檢查標記。尚未確認處可能仍含個資，請勿對外提供；不變更審核進度。", "另存草稿 PDF")) return;
        busy = true; processing = new(); Refresh(); progress.IsIndeterminate = true;
        try
        {
            lastDraft = (await worker.Request<ExportReply>(new(
                "draft", job.Source, 0, Job: job), processing.Token)).Path;
            status.Text = "已另存待檢查草稿；請勿對外提供。";
            Reveal(lastDraft);
        }
        finally { busy = false; processing.Dispose(); processing = null; Refresh(); }
    }
    void RefreshGroupedReview()
    {
        masks.Children.Clear();
        if (job is null) return;
        var document = job;
        // The groups, the project and the name labels are rebuilt only when the fingerprint or
        // revision changes. Plain redraws reuse the cached values.
        if (groupFingerprint != document.Fingerprint || groupRevision != document.Revision)
        {
            groupFingerprint = document.Fingerprint; groupRevision = document.Revision;
            groupCache = Review.Groups(document);
            projectCache = document.ProjectId is null ? null
                : new Projects(store).List().FirstOrDefault(p => p.Id == document.ProjectId);
            labelCache.Clear();
            foreach (var candidate in groupCache)
                if (candidate.Kind == "name")
                    labelCache[candidate.Key] = JalriZa.Core.Projects.MaskedName(candidate.Canonical,
                        Review.Ordinal(document, candidate.Occurrences[0].Mask));
        }
        // Issues are gathered only from pages that are not removed, each paired with its page
        // number for the list text and for jumping.
        var issues = document.Pages.Where(p => !p.Removed)
            .SelectMany(p => Review.Issues(p).Select(i => (Page: p.Number, Issue: i))).ToArray();
        if (issues.Length > 0 && !IsReader)
        {
            var issueList = new StackPanel { Spacing = 6 };
            var list = new ListView { MaxHeight = 150, SelectionMode = ListViewSelectionMode.Single,
                ItemsSource = issues.Select(x => $"第 {x.Page + 1} 頁 · " + x.Issue.Text).ToArray() };
            list.SelectionChanged += (_, _) => {
                var next = list.SelectedIndex;
                // An index of -1 or one out of range gives the default tuple, whose Issue is null,
                // so the handler does nothing.
                var item = next >= 0 && next < issues.Length ? issues[next] : default;
                if (item.Issue is null) return;
                SelectReviewIssue(item.Page, item.Issue);
            };
            issueList.Children.Add(Copy("黃色範圍是提醒，不是遮蔽。移除頁面不需處理其中提醒。"));
            issueList.Children.Add(list);
            // The selected issue is found by comparing normalized issue text with SelectedQuote.
            // Only that issue gets a reason line and resolution buttons.
            var selected = issues.FirstOrDefault(x => Normal(x.Issue.Text) == SelectedQuote);
            if (selected.Issue is not null)
            {
                var issue = selected.Issue;
                issueList.Children.Add(Copy(issue.Reason));
                if (!document.Pages[selected.Page].Removed)
                {
                    foreach (var (label, resolution) in new[]
                    {
                        ("已補框並檢查", "manuallyRedacted"),
                        ("已檢查，無須遮蔽", "noRedaction"),
                        ("此提醒範圍全部遮黑", "regionRedacted"),
                        ("重新列為待確認", "pending")
                    })
                    {
                        issueList.Children.Add(Button(label, async () =>
                        {
                            // The resolution is applied through the workflow. The next issue is
                            // selected before the save, refresh and redraw rebuild this panel.
                            workflow.Edit(document, selected.Page, p => Review.Resolve(p, issue.Id, resolution));
                            status.Text = resolution switch
                            {
                                "manuallyRedacted" => "已記錄：已另以黑色方塊遮蔽。",
                                "noRedaction" => "已記錄：檢查後不需要遮蔽。",
                                "regionRedacted" => "已記錄：此提醒範圍已整體遮黑。",
                                _ => "已重新列入待確認。"
                            };
                            SelectNextReviewIssue(issue);
                            store.Save(document); Refresh(); Draw();
                        }));
                    }
                    issueList.Children.Add(Button("手動補框", AddManual));
                }
            }
            // The header counts only issues still marked pending, even though resolved ones stay
            // in the list.
            masks.Children.Add(new Expander {
                Header = $"需人工確認 {issues.Count(x => x.Issue.Resolution == "pending")} 處",
                IsExpanded = true, Content = issueList, HorizontalAlignment = HorizontalAlignment.Stretch });
        }
        var groups = groupCache.Where(Matches).ToArray();
        masks.Children.Add(Copy($"{groups.Length} 組 · 群組操作套用整份文件，逐筆操作只影響該處。"));
        if (groups.Length == 0) masks.Children.Add(Copy("沒有符合條件的標記。請核對原文，必要時補框或貼上文字補標。", 13));
        foreach (var group in groups)
        {
            // A group is shown as checked when any of its occurrences is enabled. Clicking applies
            // the new state to the whole group.
            var toggle = new CheckBox { Content = Copy(group.Values.Length > 0
                    ? string.Join("／", group.Values) : "人工補框", 14),
                    IsChecked = group.Occurrences.Any(o => o.Mask.Enabled), IsEnabled = !busy };
            toggle.Click += (_, _) => SetGroup(group, toggle.IsChecked == true);
            var header = new StackPanel { Spacing = 3, MaxWidth = 245 };
            header.Children.Add(toggle);
            header.Children.Add(Copy(DisplayGroup(group)));
            header.Children.Add(Copy($"共 {group.Occurrences.Count} 處 · {group.Occurrences.Count(o => o.Mask.Enabled)} 遮蔽"));
            var body = new StackPanel { Spacing = 8 };
            // The visible counter starts at SheetColumns for each group and grows by SheetColumns
            // per click, capped at the occurrence count. With 25 occurrences and SheetColumns of
            // 10, the first button offers 10 and the next offers 5.
            var visible = SheetColumns;
            void Fill()
            {
                body.Children.Clear();
                var grid = new VirtualKeyboardGrid { MaxWidth = 245, ItemWidth = double.NaN, ItemGap = 9, Columns = 2, ActionCount = group.Occurrences.Count, ActionProvider = i => group.Occurrences[i], Activate = Jump };
                body.Children.Add(Copy("如群組仍會辨識；只有個別區域需要改變時才折疊並略過。此檢視比主畫面輕量。"));
                body.Children.Add(grid); body.Children.Add(Copy("辨識標記：紅"));
                if (group.Occurrences.Count > visible)
                {
                    body.Children.Add(Button($"再載入 {Math.Min(group.Occurrences.Count - visible, SheetColumns)} 個標記", () => { visible = Math.Min(group.Occurrences.Count, visible + SheetColumns); Fill(); return Task.CompletedTask; }));
                    if (visible < group.Occurrences.Count) body.Children.Add(Button("載入全部標記", () => { visible = group.Occurrences.Count; Fill(); return Task.CompletedTask; }));
                }
            }
            var expander = new Expander { Header = header, Content = body,
                HorizontalAlignment = HorizontalAlignment.Stretch };
            // Content is built only when the expander expands. The expanded keys survive rebuilds,
            // so a group stays open after Refresh.
            expander.Expanding += (_, _) => { expandedGroups.Add(group.Key); Fill(); };
            expander.Collapsed += (_, _) => expandedGroups.Remove(group.Key);
            if (expandedGroups.Contains(group.Key) || group.Occurrences.Any(o => o.Page == current)) expander.IsExpanded = true;
            masks.Children.Add(expander);
        }
    }
    /// <summary>
    /// Picks the group label in a fixed precedence. Identity state comes first, then reversible
    /// text tokens, then project identities, then the cached name label or the kind label.
    /// </summary>
    string DisplayGroup(ReviewGroup group)
    {
        if (job is null) return group.Kind;
        var identityState = group.Occurrences[0].Mask.IdentityState;
        if (identityState is not null && identityState != "detached") return "待指定人物 · 保留來源顯示";
        if (identityState == "detached") return "永久遮蔽 · 已解除人物對應";
        if (info?.Kind == "text" && job.UsesReversible)
            return identityFingerprint == job.Fingerprint && identityRevision == job.Revision
                ? identityTokens.GetValueOrDefault(group.Key, "待更新預覽") : "待更新預覽";
        if (job.ProjectId is not null
            && (projectCache ?? new Projects(store).List().FirstOrDefault(p => p.Id == job.ProjectId)) is { } project)
        {
            // Without a cached project, the project with this ID is looked up; a missing project falls through to the default label.
            // An occurrence's identity ID, when present, selects the entry;
            // otherwise match by kind and alias.
            var sample = group.Occurrences[0].Mask;
            var people = project.Identities.Where(i => sample.Identity is not null
                ? i.Id == sample.Identity : i.Kind == sample.Kind && i.Aliases.Contains(sample.Text)).ToArray();
            // More than one matching identity is ambiguous and is labelled as a same-name person
            // still to be assigned.
            if (people.Length > 1) return "同名人物待指定";
            if (people.Length == 1)
            {
                var prefix = group.Kind == "name" ? JalriZa.Core.Projects.IndexDisplay(project, people[0]) + " · " : "";
                return prefix + people[0].Token;
            }
        }
        return group.Kind == "name"
            ? labelCache.GetValueOrDefault(group.Key, group.Canonical) : KindLabel(group.Kind);
    }
    /// <summary>
    /// Builds a one-line text region spanning the full width, with each character given an equal
    /// slice. For four characters each glyph is 0.25 wide at x = 0, 0.25, 0.5 and 0.75. Math.Max
    /// keeps empty text from dividing by zero, and empty text gives no glyphs.
    /// </summary>
    static TextLine TextRegion(string text) => new("manual-text", text, new(0, .1, 1, .1), Enumerable.Range(0, text.Length).Select(i => new Glyph(i, 1, new(i / (double)Math.Max(1, text.Length), .1, 1.0 / Math.Max(1, text.Length), .1))).ToList());
}
