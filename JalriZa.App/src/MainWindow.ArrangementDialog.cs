using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using JalriZa.Core;

namespace JalriZa.App;

public sealed partial class MainWindow
{
    // A button whose handler takes the click's sender and arguments.
    static Button Button(string label, RoutedEventHandler click)
    {
        var button = new Button { Content = label, FontSize = 13, Padding = new(12, 7, 12, 7), CornerRadius = new(6) };
        button.Click += click;
        return button;
    }

    // The voice and speed last chosen for reading aloud; kept while the window is open.
    sealed class ReadingPreferences
    {
        public string? ReadingVoiceId;
        public ReadingSpeed ReadingSpeed = ReadingSpeed.Normal;
    }

    readonly ReadingPreferences preferences = new();

    // The revision dialog opened at a text position, with a selection there or a search hit.
    Task ShowDocumentRevision(int? at, int offset = 0, int? length = null, CaseSearchHit? hit = null) => ShowRevisionAsync(at, offset, length, hit);

    // The page arrangement dialog of the open PDF, shown once. It answers the page chosen as the
    // place for a new reference, or null when the dialog was just closed.
    async Task<WorkspacePageTarget?> ArrangePagesOnce(WorkspacePageTarget? initialTarget)
    {
        if (busy || job is null) return null;
        if (!Path.GetExtension(job.Source).Equals(".pdf", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("請先開啟 PDF。");
        var editor = new ArrangementDialog
        {
            owner = this, document = job, initialTarget = initialTarget!, lifetime = new(), width = Math.Max(640, Math.Min(1100, root.ActualWidth - 120)),
            mutating = [], choose = [], detailControls = [], detailAvailability = [], selected = [], mergeSources = [],
            position = new TextBox { Header = "目標位置（空白＝最後）", Width = 180 },
            editingMode = new ComboBox { ItemsSource = new[] { "檢視", "加框遮蔽", "移除框內遮蔽" }, SelectedIndex = 0 },
            detailSolid = new CheckBox { Content = "顯示原文與遮蔽範圍" }, detailHost = new ArrangementCopiedCanvas(),
            grid = new Grid { ColumnSpacing = 8, RowSpacing = 8 }, count = Copy("", 12), statusLine = Copy("", 12), error = Copy("", 12),
            zoom = new Slider { Header = "放大", Minimum = 1, Maximum = 4, StepFrequency = .25, Value = 1, Width = 180 },
            detailPanel = new StackPanel { Spacing = 8, Visibility = Visibility.Collapsed }, detailLabel = Copy("", 12), masksPanel = new StackPanel { Spacing = 8 },
            searchableOutput = new CheckBox { Content = "可搜尋 PDF" }, searchableProgress = new ProgressBar { Visibility = Visibility.Collapsed }, createdWorkActions = new StackPanel { Spacing = 8 },
            mergeList = new ListView { Height = 120 }, mergeProgress = Copy("", 12), mergeQueue = new Expander { Header = "待加入文件", HorizontalAlignment = HorizontalAlignment.Stretch, Visibility = Visibility.Collapsed },
        };
        for (var i = 0; i < 5; i++) editor.grid.ColumnDefinitions.Add(new ColumnDefinition());
        for (var i = 0; i < 2; i++) editor.grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var tools = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var selection = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        editor.choose.Add(editor.addButton(selection, "上一組", editor.PrevTiles));
        editor.choose.Add(editor.addButton(selection, "下一組", editor.NextTiles));
        editor.choose.Add(editor.addButton(selection, "選取本組", editor.SelectVisible));
        editor.choose.Add(editor.addButton(selection, "清除選取", editor.ClearSelection));
        editor.addButton(tools, "左轉", editor.RotateLeft, true);
        editor.addButton(tools, "右轉", editor.RotateRight, true);
        editor.addButton(tools, "移到位置", editor.MoveSelected, true);
        editor.addButton(tools, "插入空白頁", editor.AddBlank, true);
        editor.addButton(tools, "刪除插入頁", editor.DeleteInserted, true);
        editor.addButton(tools, "標記移除", () => editor.SetCopiedRemoved(true), true);
        editor.addButton(tools, "取消移除", () => editor.SetCopiedRemoved(false), true);
        editor.addButton(tools, "復原", editor.Undo, true);
        editor.addButton(tools, "重做", editor.Redo, true);
        editor.referenceButton = editor.addButton(tools, "在此頁建立引用", editor.UseSelectedAsReference);
        editor.cancelButton = editor.addButton(tools, "取消作業", editor.CancelOperation);
        // Copied pages stay on the window's clipboard, so they can be pasted into another PDF.
        editor.copyButton = editor.addButton(tools, "複製頁面", editor.CopyArrangementPages);
        editor.pasteButton = editor.addButton(tools, "貼上頁面", editor.PasteArrangementPages);
        var exports = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        editor.addButton(exports, "另存選取頁", editor.ExportSelectedPages, true);
        editor.addButton(exports, "逐頁拆分", editor.SplitPages, true);
        exports.Children.Add(editor.searchableOutput);
        editor.addButton(exports, "建立整理後工作", editor.CreateArrangedWork, true);
        editor.addButton(exports, "選取頁建立接續工作", editor.CreateArrangementResumable, true);
        editor.addButton(exports, "拆分為接續工作", editor.CreateArrangementResumableSplit, true);
        editor.addButton(exports, "另存整理後原文", editor.RevealArrangedDocument, true);
        // The enlarged page: zoom, edit mode and the raw view follow the controls; a drawn box adds
        // or removes masks of a pasted page.
        editor.zoom.ValueChanged += editor.Zoom;
        editor.editingMode.SelectionChanged += editor.PageSelectionChanged;
        editor.detailSolid.Checked += editor.rawPreviewChecked;
        editor.detailSolid.Unchecked += editor.rawPreviewUnchecked;
        editor.detailHost.Edit = editor.ActiveCopiedRegion;
        var detailTools = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        editor.choose.Add(editor.addButton(detailTools, "返回頁面清單", editor.RefreshSelectedPreview));
        foreach (var item in new UIElement[] { editor.zoom, editor.editingMode, editor.detailSolid }) detailTools.Children.Add(item);
        foreach (var item in new UIElement[] { editor.detailLabel, detailTools, new ScrollViewer { Content = editor.detailHost, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 420 }, editor.masksPanel })
            editor.detailPanel.Children.Add(item);
        // PDFs waiting to be appended, in order; they are added as one step that can be undone.
        var merge = new StackPanel { Spacing = 8 };
        var mergeTools = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        editor.choose.Add(editor.addButton(mergeTools, "加入 PDF…", editor.AccumulateAsync));
        editor.addButton(mergeTools, "上移", editor.MoveMergeSourceUp);
        editor.addButton(mergeTools, "下移", editor.MoveMergeSourceDown);
        editor.addButton(mergeTools, "移除", editor.RemoveMergeSource);
        editor.addButton(mergeTools, "加入這些文件", editor.CompleteMerge, true);
        editor.mergeCancelButton = editor.addButton(mergeTools, "取消加入", editor.CancelMerge);
        foreach (var item in new UIElement[] { editor.mergeList, mergeTools, editor.mergeProgress }) merge.Children.Add(item);
        editor.mergeQueue.Content = merge;
        var body = new StackPanel { Spacing = 10 };
        foreach (var item in new UIElement[] { editor.statusLine, editor.error, selection, tools, exports, editor.searchableProgress, editor.createdWorkActions, editor.position, editor.count, editor.grid, editor.detailPanel, editor.mergeQueue })
            body.Children.Add(item);
        editor.dialog = new ContentDialog { XamlRoot = root.XamlRoot, Title = "頁面整理", CloseButtonText = "關閉", Content = new ScrollViewer { Content = body, MaxHeight = Math.Max(240, root.ActualHeight - 160) } };
        editor.dialog.Opened += async (_, _) =>
        {
            // The saved arrangement is read first; an initial target opens on its page.
            var load = new ArrangementLoad { arrangementDialog = editor };
            if (!await editor.run(load.LoadAsync)) editor.state = null!;
            editor.refreshControls();
            if (load.previous is int page && editor.state?.Plan.Pages.Any(p => p.SourcePage == page) == true) await editor.PreviewPage(page);
            else await editor.RefreshSelectedPreview();
        };
        editor.dialog.Closing += editor.CloseArrangement;
        editor.dialog.Closed += editor.ClosedArrangement;
        editor.dialog.KeyDown += editor.Undo;
        try { await editor.dialog.ShowAsync(); }
        finally { editor.lifetime.Dispose(); }
        // A work made from the arrangement closes the dialog and is opened in its place.
        if (editor.createdWork is { } created) await Open(created.Path);
        return editor.nextReference;
    }

    // An occurrence of a review group is shown on its page with its mask selected.
    async Task Jump(ReviewOccurrence occurrence)
    {
        if (current != occurrence.Page) await Show(occurrence.Page);
        selectedMask = occurrence.Mask.Id;
        RefreshMasks();
    }
}

/// <summary>The review-queue entry of a case document: how many issues still wait for a person.</summary>
internal sealed record ReviewQueueEntry(string Kind, int PendingIssues)
{
    public override string ToString() => $"{Kind} · {PendingIssues} 處待確認";
}

internal static class ReviewQueueEntries
{
    // Only documents with pending issues enter the queue; scanned files (images, or PDFs read by
    // OCR) are named as such, since their text needs checking against the page.
    public static Task<ReviewQueueEntry?> ReviewQueueItem(this LocalStore store, string extension, Settings settings, int pendingIssues, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (pendingIssues <= 0) return Task.FromResult<ReviewQueueEntry?>(null);
        var scanned = extension.ToLowerInvariant() is ".jpg" or ".jpeg" or ".png" or ".tif" or ".tiff" or ".bmp" || extension.Equals(".pdf", StringComparison.OrdinalIgnoreCase) && settings.UseOcr;
        return Task.FromResult<ReviewQueueEntry?>(new(scanned ? "掃描或辨識文件" : "文字文件", pendingIssues));
    }
}
