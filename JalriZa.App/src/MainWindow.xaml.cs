/*
 * Builds and wires the main window of a desktop tool that opens documents, checks the masked
 * regions found locally and exports a masked copy. The partial class constructor creates every
 * control and collection up front, then starts the external worker and the workflow that wraps it,
 * runs cache recovery in the background and calls BuildWorkspace to lay the controls out. After
 * that it attaches drag-and-drop, canvas pointer handling, keyboard shortcuts and the
 * window-closing logic. Closing is held back while spreadsheet tool work still has to be saved,
 * and once the window closes all pending work is cancelled.
 */
using System.Text.Json;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.Win32;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Streams;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using Windows.System;
using Windows.ApplicationModel.DataTransfer;
using Windows.UI;
using WinRT.Interop;
using JalriZa.Core;

namespace JalriZa.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Every field is assigned here before BuildWorkspace runs, so the layout code and the event
    /// handlers attached later find no unset controls.
    /// </summary>
    public MainWindow()
    {
        batchWindows = [];
        readerHost = new() { Visibility = Visibility.Collapsed, Margin = new(14), RowSpacing = 10 };
        readerTools = new() { Spacing = 6 };
        readerPicker = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
        originalReader = new() { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        outputReader = new() { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        readerSections = [];
        originalParagraphs = [];
        outputParagraphs = [];
        searchHits = [];
        searchNavigation = new() { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 8, Visibility = Visibility.Collapsed };
        searchPosition = new() { VerticalAlignment = VerticalAlignment.Center };
        keywordPanel = new()
        {
            Visibility = Visibility.Collapsed,
            Padding = new(16),
            RowSpacing = 12
        };
        keywordQuery = new()
        {
            PlaceholderText = "姓名、電話或其他完整文字",
            MaxLength = 200
        };
        keywordKind = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
        // The hint says ticked hits get masked and clicking an entry shows its place in the
        // document, which is why the list below allows both multiple selection and item clicks.
        keywordMessage = Copy("勾選要遮蔽的位置；按清單內容可同步查看左側文件。未勾選項目保留原狀。", 12);
        keywordHits = new() { SelectionMode = ListViewSelectionMode.Multiple, IsItemClickEnabled = true };
        store = new();
        textPreview = new()
        {
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 19,
            MinWidth = 650,
            MinHeight = 700,
            Visibility = Visibility.Collapsed
        };
        root = new();
        status = new() { Text = "拖入文件 → 本機辨識 → 檢查 → 匯出乾淨副本", TextWrapping = TextWrapping.Wrap };
        filename = new() { Text = "開啟文件，保護隱私", FontSize = 19, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
        pageLabel = new() { VerticalAlignment = VerticalAlignment.Center };
        warning = new() { TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Colors.DarkOrange) };
        progress = new() { Minimum = 0, Maximum = 100 };
        canvas = new() { Background = new SolidColorBrush(Colors.White), Width = 700, Height = 990 };
        preview = new() { Stretch = Stretch.Fill };
        masks = new() { Spacing = 6 };
        mode = new() { Width = 150 };
        // The three modes are browse, add a mask and drag a box to remove masks; index 0 makes
        // browsing the starting mode.
        mode.Items.Add("瀏覽");
        mode.Items.Add("補上遮蔽");
        mode.Items.Add("框選取消遮蔽");
        mode.SelectedIndex = 0;
        goTo = new() { Width = 65, PlaceholderText = "頁碼" };
        // Canvas zoom runs from 0.4 to 2 and starts at 1. The Office preview scroller below has
        // its own wider range of 0.25 to 8.
        zoom = new() { Minimum = .4, Maximum = 2, Value = 1, Width = 150 };
        pendingToolShutdown = new();
        officeRevisionLayer = new()
        {
            Background = new SolidColorBrush(Colors.Transparent),
            IsHitTestVisible = false
        };
        officeRevisionMode = new() { Content = "框選原文" };
        officeRevisionPanel = new() { Spacing = 6, Visibility = Visibility.Collapsed };
        officeRevisionText = new()
        {
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MaxHeight = 75,
            Header = "已框選文字（請核對）"
        };
        officeRevisionMessage = Copy("", 12);
        officeRevisionChoice = new()
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            PlaceholderText = "相同文字有多個來源，請選擇"
        };
        officeRedactionKind = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
        officeFocusPanel = new() { Spacing = 6, Visibility = Visibility.Collapsed };
        officeFocusMessage = Copy("", 12);
        officeFocusChoice = new()
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            PlaceholderText = "選擇原文位置"
        };
        officeHost = new() { Visibility = Visibility.Collapsed, RowSpacing = 10, Margin = new(12) };
        officePageHost = new();
        officeBottom = new() { Spacing = 6 };
        officeDetailLayer = new() { IsHitTestVisible = false };
        officeDetail = new() { Stretch = Stretch.Fill, IsHitTestVisible = false };
        officeHighlights = new() { IsHitTestVisible = false };
        officeImage = new() { Stretch = Stretch.Uniform };
        officeScroll = new()
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            ZoomMode = ZoomMode.Enabled,
            MinZoomFactor = .25f,
            MaxZoomFactor = 8
        };
        officeDisplay = new() { Width = 170 };
        officeDisplay.Items.Add("原始文件");
        officeDisplay.Items.Add("遮蔽結果");
        officeDisplay.SelectedIndex = 0;
        officePageLabel = Copy("", 12);
        officeMessage = Copy("", 12);
        officeProgress = new() { Width = 32, Height = 32, IsActive = false };
        currentPageOnly = new() { Content = "僅本頁", FontSize = 12 };
        expandedGroups = [];
        groupRevision = -1;
        groupCache = [];
        labelCache = [];
        outputText = new()
        {
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 16
        };
        textWorkspace = new() { Visibility = Visibility.Collapsed, Spacing = 12, Margin = new(12) };
        textPreviewHint = Copy("文字內容預覽，不呈現 Office 原始排版。", 12);
        unitSearch = new() { PlaceholderText = "搜尋原文區段" };
        unitList = new() { Height = 150, SelectionMode = ListViewSelectionMode.Single };
        identityRevision = -1;
        identityTokens = [];
        textUnits = [];
        sheetCells = [];
        cellUnitIDs = [];
        sheetNames = [];
        sheetWorkspace = new() { Visibility = Visibility.Collapsed, Spacing = 8 };
        spreadsheetSummary = Copy("", 12);
        documentScroll = new() { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        editor = new();
        welcome = new();
        reviewSummary = new() { FontSize = 12, Foreground = Ink(100, 115, 108), TextWrapping = TextWrapping.Wrap };
        pageState = new() { FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Foreground = Ink(100, 115, 108) };
        elapsed = new() { FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Foreground = Ink(100, 115, 108) };
        search = new() { PlaceholderText = "搜尋原文或人物代號", FontSize = 13 };
        filter = ReviewKindPicker(true);
        solidPreview = new() { Content = "實色預覽", FontSize = 12, MinWidth = 0 };
        pdfFormats = new() { ColumnSpacing = 6 };
        reviewActions = new() { Spacing = 8 };
        elapsedTimer = new() { Interval = TimeSpan.FromSeconds(1) };
        Title = AppDisplayName;
        // Setting ContentDialogMaxWidth on root lets dialogs shown under this window grow to 1000
        // pixels wide instead of the theme default.
        root.Resources["ContentDialogMaxWidth"] = 1000d;
        root.Background = new SolidColorBrush(Color.FromArgb(255, 246, 249, 246));
        // A missing or unreadable icon is ignored so that it cannot stop the window from opening.
        try { AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "JalriZa.ico")); } catch { }
        AppWindow.Resize(new Windows.Graphics.SizeInt32(1280, 900));
        // The worker is the command-line executable shipped in the worker folder beside the app,
        // and the workflow is given both the store and that worker.
        worker = new(Path.Combine(AppContext.BaseDirectory, "worker", "JalriZa.Cli.exe"));
        workflow = new(store, worker);
        // Both recoveries run on the thread pool and their tasks are discarded, so the window
        // opens without waiting for them.
        _ = Task.Run(() => OfficePreviewCache.Recover(Path.Combine(store.Root, "office-layouts"), 128));
        _ = Task.Run(() =>
        {
            // The store-based PDF recovery returns counts that are written to the startup
            // diagnostics, so cache clean-up can be followed after launch.
            var result = PdfSourcePreviewCache.RecoverAbandoned(store, 256);
            StartupDiagnostics.Stage($"批註暫存回收：清除 {result.Removed}、使用中 {result.InUse}、保留 {result.Retained}、達上限 {result.Limited}");
        });
        // Runs after the worker and workflow exist and before root becomes the window content.
        BuildWorkspace();

        Content = root;
        root.AllowDrop = true;
        root.DragOver += (_, e) =>
        {
            // Only drags carrying storage items are accepted, as copies; anything else gets no
            // accepted operation and cannot be dropped.
            if (e.DataView.Contains(StandardDataFormats.StorageItems)) e.AcceptedOperation = DataPackageOperation.Copy;
        };
        root.Drop += async (_, e) =>
        {
            // Handled is set before the first await, because anything an async handler sets after
            // awaiting is applied too late for the event.
            e.Handled = true;
            await Guard(async () =>
            {
                var paths = await QueueDrop.ReadPaths(e);
                // Several files, or any drop while the window is busy or a batch window is
                // running, go to the project queue. For example, dropping two files adds both
                // there, while dropping one file when idle opens it directly.
                if (paths.Length > 1 || busy || batchWindows.Values.Any(window => window.IsRunning))
                {
                    await AddFilesToProjectAsync(paths, false);
                    return;
                }
                await Open(paths[0], quickResetReview: true);
            });
        };
        // Changing zoom drops any half-finished pointer gesture before redrawing the canvas.
        zoom.ValueChanged += (_, _) => { ClearGesture(); Draw(); };

        canvas.PointerPressed += PointerDown;
        canvas.PointerMoved += PointerMove;
        canvas.PointerReleased += PointerUp;
        // A cancelled pointer, lost capture or mode switch all end the current gesture, so a drag
        // never continues after its pointer session ends or its mode changes.
        canvas.PointerCanceled += (_, _) => ClearGesture();
        canvas.PointerCaptureLost += (_, _) => ClearGesture();
        mode.SelectionChanged += (_, _) => ClearGesture();

        Shortcut(VirtualKey.Left, 0, () => Navigate(-1));
        Shortcut(VirtualKey.Right, 0, () => Navigate(1));
        Shortcut(VirtualKey.O, VirtualKeyModifiers.Control, Open);
        Shortcut(VirtualKey.F, VirtualKeyModifiers.Control, SearchDocument);
        Shortcut(VirtualKey.G, VirtualKeyModifiers.Control, () => NavigateSearch(1));
        Shortcut(VirtualKey.G, VirtualKeyModifiers.Control | VirtualKeyModifiers.Shift, () => NavigateSearch(-1));
        Shortcut(VirtualKey.S, VirtualKeyModifiers.Control, Export);
        Shortcut(VirtualKey.Delete, 0, CancelSelected);
        // Undo and redo both go through Change, acting on the currently open job.
        Shortcut(VirtualKey.Z, VirtualKeyModifiers.Control, () => Change(() => workflow.Undo(job!)));
        Shortcut(VirtualKey.Y, VirtualKeyModifiers.Control, () => Change(() => workflow.Redo(job!)));
        AppWindow.Closing += async (_, e) =>
        {
            // Closing goes ahead at once when a prepared close was already approved or when no
            // table tool still has shutdown work registered.
            if (allowMainClose || !pendingToolShutdown.HasParticipants) return;
            // Cancel is set before the first await because the host reads it when the handler
            // first returns.
            e.Cancel = true;
            // Repeated close requests while preparation is still running are swallowed, so Prepare
            // is never started twice.
            if (preparingMainClose) return;
            preparingMainClose = true;
            // The whole window stops taking input while table work is saved, and input is restored
            // afterwards whatever the result.
            root.IsHitTestVisible = false; status.Text = "正在保存表格工作，完成後關閉…";
            var finished = await pendingToolShutdown.Prepare();
            preparingMainClose = false; root.IsHitTestVisible = true;
            if (finished)
            {
                // The flag is set before Close so that the re-entered Closing handler passes the
                // first check and the window really closes.
                allowMainClose = true;
                Close();
            }
            else
            {
                status.Text = "尚未關閉：表格儲存未完成、等待逾時或工作清單已變更。請到表格工具查看狀態並重試。";
            }
        };
        Closed += (_, _) =>
        {
            // Every auxiliary window and background operation is closed or cancelled with
            // null-conditional calls, since any of them may never have been started; windowClosed
            // is set for code that finishes after this point.
            presentationReading?.Close(); windowClosed = true; ClearOfficeRevisionSelection(); keywordWork?.Cancel(); officeSetupWindow?.Close(); searchablePdfWindow?.Close(); analysisOptions?.Close();
            processing?.Cancel(); rendering?.Cancel(); officeRendering?.Cancel(); officeDetailLoading?.Cancel();
            officeFocusWork?.Cancel(); ReleaseOfficePreview();
        };

        // The opening status joins the hardware and licence messages, and adds a notice to install
        // the Visual C++ runtime only when RuntimeRequirements reports it is not ready.
        status.Text = $"{Hardware.Inspect().Message} · {new Licensing(store).Status().Message}" + (RuntimeRequirements.Ready() ? "" : "\n需安裝 Microsoft Visual C++ 運算元件。請到設定與說明 → 安裝 Microsoft 運算元件，完成後重新開啟 JalriZa。");
        Refresh();
    }

    /// <summary>
    /// Builds a styled button whose click awaits the given action inside an async event handler, so
    /// the click returns at the action's first await.
    /// </summary>
    static Button Button(string label, Func<Task> action)
    {
        var button = new Button { Content = label, FontSize = 13, Padding = new(12, 7, 12, 7), CornerRadius = new(6) };
        button.Click += async (_, _) => await action();
        return button;
    }
}
