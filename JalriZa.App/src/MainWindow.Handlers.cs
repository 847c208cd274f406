/*
 * Menu commands of the main window that act on the open job and its current page. Mask edits go
 * through workflow.EditPages, then Show redraws the page, and status.Text reports each outcome.
 * Commands that change masks return early when no job is open or busy is set. Asynchronous work
 * started from synchronous code runs through Guard. Batch queue windows are cached per project,
 * and the recovery dialog is built in code around a RecoveryPanel that owns its button handlers.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using JalriZa.Core;

namespace JalriZa.App;

// Menu commands that have no tool of their own elsewhere.
public sealed partial class MainWindow
{
    enum ExportKind { Normal, Draft, Markdown }

    // Shows the last clean copy or draft in its folder; Markdown is exported first.
    void OpenPrevious(ExportKind kind)
    {
        // Markdown has no stored path to reveal, so the output operation is started through Guard
        // without being awaited, and the method returns at once.
        if (kind == ExportKind.Markdown) { _ = Guard(() => OutputOperation("markdown")); return; }
        var path = kind == ExportKind.Draft ? lastDraft : job?.LastOutput;
        // A recorded path whose file has since been deleted is treated the same as one that was
        // never written.
        if (path is null || !File.Exists(path)) { status.Text = kind == ExportKind.Draft ? "尚未另存待檢查草稿。" : "這份文件尚未匯出。"; return; }
        Reveal(path);
    }

    Task ShowPdfMarkup() => Guard(async () =>
    {
        // For an open PDF its own source is used; otherwise the user picks a PDF, and cancelling
        // the picker gives null, so nothing opens.
        var source = info?.Kind == "pdf" ? job?.Source : await Choose([".pdf"]);
        if (source is not null) await ShowPdfSourceAnnotations(source);
    });

    async Task ShowBatchQueue(Guid project, string[]? sources)
    {
        var key = project.ToString();
        lastQueueProject = key;
        // Only one queue window exists per project, keyed by the Guid's string; the Closed handler
        // drops the entry so the next call builds a fresh window.
        if (!batchWindows.TryGetValue(key, out var window))
        {
            window = new BatchQueueWindow(this, store, worker, project, item => Guard(() => Open(item.Source)));
            batchWindows[key] = window;
            window.Closed += (_, _) => batchWindows.Remove(key);
        }
        window.Activate();
        // With null or no sources, the window is only brought forward.
        if (sources is { Length: > 0 }) await window.AddFiles(sources);
    }

    // Pasted text is masked wherever it appears on the current page's text lines.
    async Task ManualText()
    {
        if (job is null || busy) return;
        // The job and page are captured before the input dialog is awaited, so the check after it
        // can drop the result if another document was opened meanwhile.
        var document = job; var page = current;
        var text = (await Input("貼上文字補標", "要遮蔽的完整原文"))?.Trim();
        if (string.IsNullOrEmpty(text) || document != job) return;
        var boxes = new List<Box>();
        // Every ordinal match on each line is found, and each search resumes after the previous
        // match's end, so overlapping matches are not counted. The glyphs that overlap a match's
        // range are unioned into one box. For example, "AB" in "xABAB" matches at 1 and 3, giving
        // two boxes.
        foreach (var line in document.Pages[page].Lines ?? [])
            for (var at = line.Text.IndexOf(text, StringComparison.Ordinal); at >= 0; at = line.Text.IndexOf(text, at + text.Length, StringComparison.Ordinal))
                if (line.Glyphs.Where(g => g.Start < at + text.Length && g.Start + g.Length > at).Select(g => g.Bounds).ToArray() is { Length: > 0 } covered)
                    boxes.Add(Box.Union(covered));
        if (boxes.Count == 0) { status.Text = "本頁找不到這段文字；請核對原文或改用手動補框。"; return; }
        // The new boxes are appended to the existing masks, and the page is marked unreviewed so
        // it needs checking again.
        workflow.EditPages(document, [page], p => p with { Masks = [.. p.Masks, .. boxes.Select(Mask.Manual)], Reviewed = false });
        status.Text = $"已補上 {boxes.Count} 處遮蔽，可用 Ctrl＋Z 復原。";
        await Show(page);
    }

    /// <summary>
    /// Pages marked removed are left out. With no job the array is empty, and CleanupFragments
    /// returns without doing anything.
    /// </summary>
    Task DocumentOcrCleanup() => CleanupFragments(job?.Pages.Where(p => !p.Removed).Select(p => p.Number).ToArray() ?? []);

    Task CurrentPageOcrCleanup() => CleanupFragments([current]);

    // Manual patches drawn in pieces over one text line are joined into one mask per run.
    async Task CleanupFragments(int[] pages)
    {
        if (job is null || busy || pages.Length == 0) return;
        var before = job.Pages.Where(p => pages.Contains(p.Number)).Sum(p => p.Masks.Count);
        workflow.EditPages(job, pages, JoinFragments);
        // The count is masks removed, not runs made: five fragments joined into two runs gives 5 −
        // 2 = 3.
        var joined = before - job.Pages.Where(p => pages.Contains(p.Number)).Sum(p => p.Masks.Count);
        status.Text = joined == 0 ? "沒有可合併的零碎補標。" : $"已合併 {joined} 處零碎補標，可用 Ctrl＋Z 復原。";
        await Show(current);
    }

    // Two enabled manual masks belong together when they share most of their height and the gap
    // between them is under one line height.
    static PageState JoinFragments(PageState page)
    {
        // Take a at Y 0 with height 10 and b at Y 2 with height 10. Their vertical overlap is
        // min(10,12) − max(0,2) = 8, which is more than 5. With a at X 0 and width 20 and b at X
        // 28, the gap is 28 − 20 = 8, which is under 10, so they are near. Overlapping boxes give
        // a negative gap and always pass that test.
        static bool Near(Box a, Box b) =>
            Math.Min(a.Y + a.Height, b.Y + b.Height) - Math.Max(a.Y, b.Y) > .5 * Math.Min(a.Height, b.Height)
            && Math.Max(a.X, b.X) - Math.Min(a.X + a.Width, b.X + b.Width) < Math.Max(a.Height, b.Height);
        var runs = new List<List<Box>>();
        // Boxes are taken left to right. Each one joins the first run that has any near member, or
        // else starts a new run; runs are never merged with each other afterwards.
        foreach (var box in page.Masks.Where(m => m.Enabled && m.Origin == "manual" && m.Kind == "manual").Select(m => m.Bounds).OrderBy(b => b.X))
            if (runs.FirstOrDefault(run => run.Any(other => Near(other, box))) is { } run) run.Add(box); else runs.Add([box]);
        // The same page instance is returned when no run has two boxes.
        if (runs.All(run => run.Count == 1)) return page;
        var kept = page.Masks.Where(m => !(m.Enabled && m.Origin == "manual" && m.Kind == "manual")).ToList();
        // Disabled and non-manual masks keep their order, and all runs are appended after them,
        // single boxes included, rebuilt through Mask.Manual.
        return page with { Masks = [.. kept, .. runs.Select(run => Mask.Manual(Box.Union(run)))], Reviewed = false };
    }

    // Documents whose creation was interrupted are inspected on opening; repairing retries from
    // the saved snapshot or a local backup.
    async Task ShowInitializationRecovery()
    {
        if (busy) return;
        var recovery = new RecoveryPanel
        {
            mainWindow = this, detail = Copy("正在檢查…", 12), files = Copy("", 12), error = Copy("", 12),
            restore = new Button { Content = "重試恢復", IsEnabled = false }, inspect = new Button { Content = "重新檢查" }, reveal = new Button { Content = "顯示本機紀錄資料夾" }
        };
        // The error line is drawn in red so failures stand out from the detail text.
        recovery.error.Foreground = Ink(170, 30, 30);
        recovery.restore.Click += recovery.RestoreClick;
        recovery.inspect.Click += recovery.InspectClick;
        recovery.reveal.Click += recovery.RevealClick;
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        foreach (var button in new[] { recovery.restore, recovery.inspect, recovery.reveal }) actions.Children.Add(button);
        var panel = new StackPanel { Spacing = 12 };
        foreach (var element in new UIElement[] { Copy("檢查建立新文件時中斷的工作。恢復沿用已保存的處理紀錄；損壞的原檔保存在本機 InitializationRecovery 資料夾。", 12), recovery.detail, recovery.files, actions, recovery.error })
            panel.Children.Add(element);
        // The first inspection is left to the panel's Loaded handler, which runs only once the
        // dialog shows it; the restore button starts disabled.
        panel.Loaded += recovery.PanelLoaded;
        var dialog = new ContentDialog { XamlRoot = root.XamlRoot, Title = "檢查中斷工作", Content = WindowLayout.Scroll(panel), CloseButtonText = "關閉" };
        dialog.Closing += recovery.DialogClosing;
        await dialog.ShowAsync();
    }
}
