/*
 * Holds two flows of the main window and two setup steps. ConfirmAndRestore sends a
 * recovery-restore request to the worker only when exactly one complete, exact recovery candidate
 * exists and the person agrees. ShowTableExtractionOnce builds a TableReview, waits on its
 * finished task, and then either returns a reference request or opens a source the review asked
 * for. TableReview.Build lays out the table window, registers it for application shutdown and
 * starts either a resumed session or the open document. MarkupReaderController.Wire connects the
 * markup reader's controls to its handlers and applies the first filter.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage.Pickers;
using WinRT.Interop;
using JalriZa.Core;

namespace JalriZa.App;

public sealed partial class MainWindow
{
    // The open document is restored from the one complete, exact recovery source found for it,
    // after the person confirms; the copy is written to output. Other cases go through Restore.
    async Task ConfirmAndRestore(string output)
    {
        var source = job!.Source;
        var candidates = await worker.Request<List<RecoveryCandidate>>(new WorkerRequest("recovery-list", source));
        // The list pattern matches exactly one complete, exact candidate; none or several throw,
        // and the message points the person to Restore instead.
        if (candidates.Where(c => c.Complete && c.Exact).ToArray() is not [var chosen])
            throw new InvalidOperationException("找不到唯一完整符合的還原來源；請改用「還原…」選擇來源。");
        // Declining ends here with nothing written.
        if (!await Ask("還原目前文件", $"以「{chosen.Record.Label}」還原並另存為 {Path.GetFileName(output)}。還原結果重新含個資，只留在本機。", "還原並另存")) return;
        // Only the chosen candidate's id is sent as the source.
        await RunOperation(new WorkerRequest("recovery-restore", source, Output: output, Sources: [chosen.Id]));
    }

    // The table window opens once: it resumes the session a reference was asked from, or reads the
    // open document. It answers the reference to create, after opening a source asked for instead.
    async Task<TableReferenceRequest?> ShowTableExtractionOnce(TableReferenceRequest? pending)
    {
        // The review uses this window's worker and store and gets a window of its own.
        var review = new TableReview { owner = this, tableWorker = worker, tableStore = store, window = new Window { Title = "萃取表格 · JalriZa" } };
        // A pending request resumes its session; otherwise the open document, if any, is read;
        // with neither, the window opens empty.
        if (pending is not null) review.resume = pending; else if (job?.Source is { } current) review.initial = current;
        // Build has to run before the await below, because it creates the finished task.
        review.Build();
        await review.finished.Task;
        // A reference request takes priority: when both are set, the source to open is ignored.
        if (review.referenceToCreate is { } request) return request;
        // The requested source opens with the hit the review recorded for it.
        if (review.sourceToOpen is { } path) await Open(path, review.sourceHit);
        return null;
    }

    private sealed partial class TableReview
    {
        // Sources and tables on the left, the chosen table and its cells on the right; every
        // control runs the review's own handlers.
        internal void Build()
        {
            // Every list is reset and finished is replaced, so each Build starts an empty review
            // and a new finished task.
            entries = []; order = []; included = []; sources = []; retrySources = []; pdfPlans = []; retryPlans = []; sourceHits = []; finished = new();
            // Picking runs through RunAsync, which supplies the token checked after the picker
            // returns.
            choose = Tool("選擇文件…", async (_, _) => await RunAsync(async token =>
            {
                var picker = new FileOpenPicker();
                // The picker is given this window's handle before it is shown, as a desktop WinUI
                // window requires.
                InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(window));
                foreach (var extension in Extensions) picker.FileTypeFilter.Add(extension);
                var files = await picker.PickMultipleFilesAsync();
                // A stop requested while the picker was open ends the import before it starts.
                token.ThrowIfCancellationRequested();
                // Cancelling the picker returns no files, and nothing is imported.
                if (files.Count > 0) await PickTablesAndImport([.. files.Select(f => f.Path)], token);
            }));
            // Adjusting reuses retrySources when there are any, otherwise the current sources.
            adjustPdf = Tool("調整 PDF 表格範圍…", async (_, _) => await RunAsync(token => PickTablesAndImport(retrySources.Length > 0 ? retrySources : sources, token)));
            historyButton = Tool("表格工作歷程…", TableHistoryClick);
            refresh = new MenuFlyoutItem { Text = "重新找表格" }; refresh.Click += DiscoverTablesClick;
            reextract = new MenuFlyoutItem { Text = "以目前設定重新辨識…" }; reextract.Click += ReExtractClick;
            versions = new MenuFlyoutItem { Text = "回復舊的表格結果…" }; versions.Click += RestoreExtractionClick;
            operations = new DropDownButton { Content = "更多", Flyout = new MenuFlyout { Items = { refresh, reextract, versions } } };
            list = new ListView { Height = 300, SelectionMode = ListViewSelectionMode.Single }; list.SelectionChanged += OnListSelectionChanged;
            all = Tool("全選", OnSelectAll); none = Tool("全不選", OnSelectNone); up = Tool("上移", OnMoveUp); down = Tool("下移", OnMoveDown);
            // Three output modes, starting at index 0; changes go to OutputModeChanged.
            mode = new ComboBox { Header = "另存內容", ItemsSource = new[] { "原文", "可還原遮蔽", "永久遮蔽" }, SelectedIndex = 0 }; mode.SelectionChanged += OutputModeChanged;
            updatePreview = Tool("更新遮蔽預覽", RefreshPreviewClick);
            chooseFolder = Tool("選擇儲存位置…", async (_, _) => await RunAsync(PickFolderAsync));
            folderName = Copy("尚未選擇儲存位置", 12); fileName = new TextBox { Header = "檔名", Text = "萃取表格.xlsx" };
            save = Tool("另存原文 XLSX", SaveAsClick); cancel = Tool("停止", CancelClick); reveal = Tool("在資料夾顯示", RevealClick);
            progressBar = new ProgressBar { IsIndeterminate = true };
            retrySave = Tool("重試儲存", DismissErrorClick); reloadSaved = Tool("重新載入已儲存版本", async (_, _) => await RunAsync(ResumeAsync, true));
            // Zoom runs from 50 to 300, starting at 100 to match the "100%" label below.
            zoom = new Slider { Header = "縮放", Minimum = 50, Maximum = 300, Value = 100, Width = 200 }; zoom.ValueChanged += ZoomChanged;
            pane = new TableGridPreview { Selected = SelectCell };
            sourceOpen = Tool("開啟原文件", OpenOriginalClick); locateSource = Tool("找出原文位置", LocateSourceClick); createReference = Tool("從此表格建立引用…", CreateReferenceClick);
            sourceChoices = new ComboBox { MinWidth = 240 }; sourceChoices.SelectionChanged += (_, _) => UpdateControls(); sourceGo = Tool("前往", OpenChoiceClick);
            sourceChoicePanel = Row(sourceChoices, sourceGo); sourceChoicePanel.Visibility = Visibility.Collapsed;
            // Every text block listed here allows text selection, so its contents can be copied.
            foreach (var text in new[] { statusText = Copy("", 12), persistence = Copy("", 12), count = Copy("", 12), note = Copy("目前顯示原文，另存不會去識別化。", 12), extractionNotice = Copy("", 12),
                sourceText = Copy("尚未選擇文件。", 12), tableTitle = Copy("選取左側表格以預覽。", 14), zoomText = Copy("100%", 12), cellTitle = Copy("儲存格內容", 12), details = Copy("選取儲存格即可查看全文。", 12), warnings = Copy("", 12) })
                text.IsTextSelectionEnabled = true;
            warningBox = new Expander { Header = "表格注意事項", Content = warnings, Visibility = Visibility.Collapsed, HorizontalAlignment = HorizontalAlignment.Stretch };
            // Reveal and the extraction notice stay hidden at first.
            reveal.Visibility = extractionNotice.Visibility = Visibility.Collapsed;
            var side = new StackPanel { Spacing = 8, Width = 380 };
            foreach (var element in new UIElement[] { sourceText, Row(choose, adjustPdf), Row(historyButton, operations), list, Row(all, none, up, down), count, persistence, Row(retrySave, reloadSaved),
                mode, updatePreview, note, extractionNotice, Row(chooseFolder, folderName), fileName, Row(save, cancel, reveal), progressBar, statusText })
                side.Children.Add(element);
            var detail = new StackPanel { Spacing = 8 };
            foreach (var element in new UIElement[] { cellTitle, details, warningBox, Row(sourceOpen, locateSource, createReference), sourceChoicePanel }) detail.Children.Add(element);
            var table = new Grid { RowSpacing = 8 };
            // Rows on the right: the title, the zoom header, the table view taking the remaining
            // height, then the scrollable cell details.
            foreach (var height in new[] { GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto }) table.RowDefinitions.Add(new RowDefinition { Height = height });
            var tableHeader = Row(zoom, zoomText);
            foreach (var (element, position) in new (FrameworkElement, int)[] { (tableTitle, 0), (tableHeader, 1), (pane.View, 2), (WindowLayout.Scroll(detail), 3) }) { Grid.SetRow(element, position); table.Children.Add(element); }
            root = new Grid { Padding = new Thickness(16), ColumnSpacing = 16 };
            // The left column sizes to the 380-wide side panel, and the right column takes the
            // rest.
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var sideScroll = WindowLayout.Scroll(side); root.Children.Add(sideScroll); Grid.SetColumn(table, 1); root.Children.Add(table);
            window.Content = root;
            WindowLayout.Size(window, owner, 1240, 820);
            // Quitting the application asks this window first, so a save or an open can finish.
            quitRegistration = owner.pendingToolShutdown.Register(ApplicationQuitting, PrepareQuit, QuitDecided);
            // Closing passes through AppWindowClosing before the window closes, and WindowClosed
            // handles the close itself.
            window.AppWindow.Closing += AppWindowClosing; window.Closed += WindowClosed;
            UpdateControls();
            window.Activate();
            // A resumed session takes priority over the open document; either task runs through
            // RunAsync without being awaited here.
            if (resume is not null) _ = RunAsync(ResumeSession);
            else if (initial is not null) _ = RunAsync(OpenInitial);
        }
    }

    private sealed partial class MarkupReaderController
    {
        // The window's controls call the controller's handlers; the list then opens on the chosen
        // annotation, or on none.
        internal void Wire(Window window, string? selectedID, Button go, Button zoomOut, Button zoomIn, Button fit)
        {
            // Checking and unchecking hidden both go to the same handler.
            list!.SelectionChanged += Picked; search!.TextChanged += Search; hidden!.Checked += ToggleHidden; hidden.Unchecked += ToggleHidden;
            parentButton!.Click += ShowRoot; all!.Click += Select; group!.Click += SelectConversation;
            save!.Click += Apply; reset!.Click += RestoreOriginalText; remove!.Click += DeleteSelected; reply!.Click += Reply;
            // Editing any of the four text boxes goes to the same Edited handler.
            foreach (var box in new[] { contents!, author!, subject!, replyText! }) box.TextChanged += Edited;
            undo!.Click += Undo; redo!.Click += Redo; reload!.Click += (_, _) => ReloadDraft(); export!.Click += Save;
            previous!.Click += Prev; next!.Click += Next; go.Click += Go; zoomOut.Click += ZoomOutClick; zoomIn.Click += ZoomInClick; fit.Click += Fit;
            // Reader events update the page view, the current page and the status text.
            reader!.PageLoaded += PageDrawn; reader.CurrentChanged += PageChanged; reader.Message += Status;
            window.Closed += Closed;
            // The list starts filtered to the chosen annotation, or to none when no id was given.
            Filter(selectedID is null ? [] : [selectedID], true);
        }
    }
}
