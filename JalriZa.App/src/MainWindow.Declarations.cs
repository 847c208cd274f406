/*
 * Holds the main window's field groups and the computed properties that decide which view applies
 * to the open document: a page canvas, the Office layout viewer, the two-column text reader or a
 * spreadsheet. BuildWorkspace nests the controls into a root grid of three rows: menu, header and
 * content. The content area has a collapsed first column and the document column. Inside it, the
 * editor puts the three document views in one shared cell beside a fixed-width review panel. Open
 * hands loading to OpenPath and applies its options only when that produced a different job.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using JalriZa.Core;
using Point = Windows.Foundation.Point;

namespace JalriZa.App;

// The main window's fields and its code-built layout. The constructor creates the workspace
// controls; BuildWorkspace arranges them, and the dialogs and tools fill the rest while open.
public sealed partial class MainWindow
{
    // Services and the open document.
    readonly LocalStore store;
    /// <summary>
    /// Besides the document's own requests, BuildWorkspace routes the design pages' rendering
    /// through this client.
    /// </summary>
    readonly WorkerClient worker;
    readonly Workflow workflow;
    readonly PendingWorkShutdown pendingToolShutdown;
    Job? job;
    DocumentInfo? info;
    /// <summary>
    /// The number passed to Show; in reader mode it is the id of a text unit, looked up in each
    /// section's Units.
    /// </summary>
    int current;
    Raster? raster;
    string? activeProject;
    bool busy, windowClosed, preparingMainClose, allowMainClose, preparingModels;
    CancellationTokenSource? processing, rendering, operation, keywordWork, officeFocusWork, officeDetailLoading, officeRendering, officeRevisionWork;
    long renderGeneration, textPreviewGeneration, officeRevisionGeneration;
    int officePageGeneration;

    // Child windows, reused while open.
    readonly Dictionary<string, BatchQueueWindow> batchWindows;
    AnalysisOptionsWindow? analysisOptions;
    OfficeEngineSetupWindow? officeSetupWindow;
    SearchablePdfWindow? searchablePdfWindow;
    UpdateWindow? updateWindow;
    PresentationReadingWindow? presentationReading;
    ExportArchiveWindow? archiveWindow;
    SigningRequestsWindow? signingWindow;

    // The workspace.
    readonly Grid root, readerHost, keywordPanel, officeHost, officePageHost, pdfFormats, editor;
    readonly StackPanel readerTools, searchNavigation, masks, officeRevisionPanel, officeFocusPanel, officeBottom, textWorkspace, sheetWorkspace, welcome, reviewActions;
    readonly TextBlock status, filename, pageLabel, warning, searchPosition, keywordMessage, officeRevisionMessage, officeFocusMessage, officePageLabel, officeMessage, textPreviewHint, spreadsheetSummary, reviewSummary, pageState, elapsed;
    readonly TextBox keywordQuery, textPreview, goTo, officeRevisionText, outputText, unitSearch, search;
    readonly ComboBox readerPicker, keywordKind, mode, officeRevisionChoice, officeRedactionKind, officeFocusChoice, officeDisplay, filter;
    readonly ScrollViewer originalReader, outputReader, officeScroll, documentScroll;
    readonly ListView keywordHits, unitList;
    readonly ProgressBar progress;
    readonly Canvas canvas, officeRevisionLayer, officeDetailLayer, officeHighlights;
    readonly Image preview, officeDetail, officeImage;
    readonly Slider zoom;
    readonly CheckBox officeRevisionMode, currentPageOnly, solidPreview;
    readonly ProgressRing officeProgress;
    readonly DispatcherTimer elapsedTimer;
    /// <summary>
    /// These start as null! because BuildWorkspace assigns them, so none can be used before that
    /// method has run.
    /// </summary>
    Button open = null!, settingsButton = null!, analyze = null!, rerun = null!, export = null!, officePdf = null!, officeRebuild = null!, confirm = null!, remove = null!, undo = null!, redo = null!, cancel = null!, jumpButton = null!, galleryButton = null!, pdfReading = null!, pdfSlides = null!, pdfWord = null!, pdfExcel = null!;
    Button? keywordSearch, keywordApply, keywordClose, keywordAll, keywordClear, officeRevisionOpen, officeSelectionRedact, officeSelectionUnredact;
    /// <summary>
    /// Also assigned in BuildWorkspace. AdaptWorkArea and navigation code need them to exist.
    /// </summary>
    StackPanel documentNavigation = null!, documentZoomTools = null!, navigation = null!, zoomTools = null!, normalReviewPanel = null!;
    MenuFlyout pageMenu = null!;
    Rectangle? dragRectangle, officeRevisionDrag;
    Point? dragStart, officeRevisionStart;
    string? selectedMask, selectedIssueId;

    // Text, reader and spreadsheet review.
    readonly List<TextUnitView> textUnits;
    /// <summary>
    /// IsReader requires at least one section, and CurrentReader picks the first section whose
    /// Units contain current.
    /// </summary>
    ReaderSection[] readerSections;
    readonly Dictionary<int, FrameworkElement> originalParagraphs, outputParagraphs;
    DocumentSearchHit[] searchHits;
    DocumentSearchHit? selectedSearchHit;
    readonly List<SpreadsheetCell> sheetCells;
    readonly HashSet<int> cellUnitIDs;
    readonly List<string> sheetNames;
    string? selectedSheet;
    int sheetRowOffset, sheetColumnOffset;
    bool readerPreviewReady, refreshingReader, refreshingUnits;
    string? readerTitle;
    int? readerUnit;
    string? lastDraft, lastReportError;
    /// <summary>
    /// Fixed sheet extents of 30 rows and 10 columns, kept alongside sheetRowOffset and
    /// sheetColumnOffset above.
    /// </summary>
    const int SheetRows = 30, SheetColumns = 10;

    // Grouped review and the identity list.
    readonly HashSet<string> expandedGroups;
    List<ReviewGroup> groupCache;
    readonly Dictionary<string, string> labelCache;
    int groupRevision, identityRevision;
    string? groupFingerprint, identityFingerprint;
    Dictionary<string, string> identityTokens;
    CaseProject? projectCache;

    // Keyword search.
    bool keywordBusy;
    KeywordRedactionPlan? keywordPlan;
    Job? keywordDocument;

    // Office layout viewer.
    int officePage;
    OfficeLayoutReply? officeOriginal, officeOutput;
    OfficeRevisionReply? officeRevisionResult;
    CaseSearchHit? officeFocusHit;
    OfficeFocusReply? officeFocusResult;
    OfficeFocusCandidate? officeFocusSelected;
    bool changingOfficeFocus, officeSettingsWriting;

    // Dialog and tool state shared by the parts that run while a dialog is open.
    bool closed, closing, running, saving, quitting, compressing, updatingSuggestions, firstLoad;
    int generation, nudge;
    string? source, hash, output, documentPath, imagePath, contentSelectedText, contentFontPath, contentImagePath, contentImageId, recoveryFolder, fingerprint, lastQueueProject, pdfSignatureSource, pdfSignatureOutput, pdfDesignSource, pdfDesignOutput, project, searchJumpSide;
    int? failedPage;
    Job? document;
    PageTransferBundle? arrangementClipboard;
    CancellationTokenSource lifetime = new(), contentLifetime = new(), pdfSignatureLifetime = new(), pdfDesignLifetime = new(), searchCts = new();
    CancellationTokenSource? pending, pendingArt, contentRendering, contentOperation, pdfSignatureArtToken, pdfSignaturePageToken;
    CancellationToken token;
    TextBlock message = null!, count = null!, note = null!, destination = null!, replacement = null!, reason = null!, changes = null!;
    ContentDialog panel = null!;
    ComboBox kind = null!, stamp = null!, modes = null!, scope = null!, candidates = null!;
    TextBox name = null!, contents = null!, author = null!, stampText = null!, original = null!, edited = null!, acceptedText = null!;
    Slider opacity = null!, markupWidth = null!;
    ListView list = null!;
    Button reveal = null!;
    string[] kinds = [], stampKeys = [];
    PdfMarkupReader reader = null!;
    PdfMarkupDraftStore drafts = null!;
    // The markup draft of MW.17.xaml and MW.Design; the outline dialog keeps its own DocumentOutline draft.
    PdfMarkupDraft? draft;
    PdfSourcePreview? sourcePreview;
    byte[]? png;
    ImageSource? picture;
    List<List<SignaturePoint>> strokes = [];
    RevisionDraftReply? snapshot;
    RevisionBatchOutput? batch;
    RevisionResult? proposal;
    int position;
    CaseSearchHit? initialHit;
    CaseReferenceUnit[] units = [];
    CaseReferenceTableSelection? table;
    WorkspacePageTarget? target;

    // The PDF content editor.
    PdfContentStatus? contentState;
    PdfContentInspection? contentInventory;
    PdfContentExportResult? exportedContentCopy;
    Box? contentBounds;
    int[] contentTextIds = [];
    int contentNumber, contentGeneration;
    bool contentLoading, contentWorking, choosingContentPage;
    readonly List<Task> contentTasks = [];
    PdfContentCanvas contentPage = null!;
    ComboBox contentTool = null!;
    TextBox contentText = null!, contentPageInput = null!, contentSize = null!;
    TextBlock contentFontLabel = null!, contentPictureLabel = null!, contentPageLabel = null!, contentHint = null!, contentSelected = null!;
    Button previousContentPage = null!, nextContentPage = null!, goContentPage = null!, reloadContent = null!, undoContent = null!, redoContent = null!, cancelContent = null!, exportContent = null!, clearContentDraft = null!, applyContent = null!, openContentCopy = null!, contentFontButton = null!, contentPictureButton = null!;

    // The PDF signature dialog.
    SignatureDocument? pdfSignatureState;
    /// <summary>
    /// pdfSignaturePlacedPage starts at -1, and pdfDesignMoveIndex (below) does too; -1 is not an
    /// index of pdfDesignOptions.
    /// </summary>
    int pdfSignaturePage, pdfSignaturePlacedPage = -1, pdfSignaturePoints;
    bool pdfSignaturePageReady;
    Box? pdfSignatureBox;
    byte[]? pdfSignaturePng;
    ImageSource? pdfSignaturePicture;
    List<SignaturePoint>? pdfSignatureCurrent;
    readonly List<List<SignaturePoint>> pdfSignatureStrokes = [];
    Polyline? pdfSignatureLine;
    uint? pdfSignatureStrokePointer;
    PdfDesignPage pdfSignatureView = null!;
    Canvas pdfSignaturePad = null!;
    ContentDialog pdfSignatureDialog = null!;
    ScrollViewer pdfSignatureBody = null!;
    ComboBox pdfSignatureModes = null!;
    Image pdfSignatureExample = null!;
    TextBox pdfSignatureName = null!;
    FrameworkElement pdfSignatureSample = null!, pdfSignatureHand = null!, pdfSignatureChoose = null!;
    TextBlock pdfSignatureNote = null!, pdfSignatureLabel = null!, pdfSignaturePlacement = null!;
    Button pdfSignatureSaveArt = null!, pdfSignatureReturn = null!, pdfSignaturePrev = null!, pdfSignatureNext = null!;

    // The PDF radio-group designer.
    PdfDesignInfo? pdfDesignState;
    int pdfDesignPage, pdfDesignMoveIndex = -1;
    readonly List<PdfRadioPlacement> pdfDesignOptions = [];
    PdfDesignPage pdfDesignView = null!;
    ContentDialog pdfDesignDialog = null!;
    ScrollViewer pdfDesignBody = null!;
    ListView pdfDesignOptionList = null!;
    ComboBox pdfDesignCurrent = null!, pdfDesignPreset = null!;
    TextBox pdfDesignLabel = null!, pdfDesignRename = null!;
    TextBlock pdfDesignNote = null!;

    // Controls of the variant radio-group and signature pages (MainWindow.PdfProtectSignAndRadioGroup.cs).
    Image DesignCanvasImage = null!, SignaturePad = null!;
    TextBlock DesignStatusText = null!;
    TextBox SignatureNameBox = null!;
    ComboBox PdfDesignRadioGroup = null!;
    const int Len = 256;

    const string AppDisplayName = "JalriZa";
    MainWindow? StartWindow { get; set; }
    XamlRoot RootElement => root.XamlRoot;
    /// <summary>
    /// The native window handle that WinRT interop reports for this window.
    /// </summary>
    nint handle => WinRT.Interop.WindowNative.GetWindowHandle(this);
    // Column 0 holds the PDF toolbox stage, hidden until a toolbox opens; column 1 the document.
    readonly Grid ContentArea = new();
    Func<Func<Task>, Task>? ResidentPresentationClosing { get; set; }
    /// <summary>
    /// The extension is lowercased first, so "Report.DOCX" counts while ".xlsx" does not. A null
    /// source gives a null extension, which fails the pattern, so the result is false.
    /// </summary>
    bool IsOffice => info?.Kind == "text" && System.IO.Path.GetExtension(job?.Source)?.ToLowerInvariant() is ".docx" or ".pptx";
    bool IsOfficeDocument => IsOffice || IsSpreadsheet;
    /// <summary>
    /// The layout view also needs an Office engine executable; without one, Office text documents
    /// fall back to the other views.
    /// </summary>
    bool ShowOfficeLayout => IsOffice && OfficeEngine.Executable is not null;
    /// <summary>
    /// Spreadsheets are excluded even when they have reader sections, so the spreadsheet view and
    /// the reader never apply together.
    /// </summary>
    bool IsReader => info?.Kind == "text" && readerSections.Length > 0 && !IsSpreadsheet;
    ReaderSection? CurrentReader => IsReader ? readerSections.FirstOrDefault(s => s.Units.Contains(current)) : null;
    int[] ReaderIDs => CurrentReader?.Units ?? [];
    /// <summary>
    /// Index 1 selects the redacted output; any other index, including -1, shows the original
    /// layout.
    /// </summary>
    OfficeLayoutReply? CurrentOffice => officeDisplay.SelectedIndex == 1 ? officeOutput : officeOriginal;
    /// <summary>
    /// Searches the issues of every page for selectedIssueId and returns that issue's text
    /// normalized, or null when there is no job or no match.
    /// </summary>
    string? SelectedQuote => job?.Pages.SelectMany(Review.Issues).FirstOrDefault(i => i.Id == selectedIssueId) is { } issue ? Normal(issue.Text) : null;

    /// <summary>
    /// Order matters. The Build calls and the button assignments must come first, because header
    /// rows, toolbars and grids below insert those controls by reference.
    /// </summary>
    void BuildWorkspace()
    {
        // Design pages draw PDF pages through this window's worker.
        PdfDesignPage.Renderer = async (path, page, token) => { var raster = await worker.Request<Raster>(new("render", path, page, MaxEdge: 1200), token); return (raster, Bitmap(raster)); };
        BuildKeywordPanel();
        BuildTextWorkspace();
        BuildOfficeRevisionPicker();
        BuildOfficeFocus();

        open = Button("開啟文件…", OnPick);
        settingsButton = Button("設定與說明", OnSettings);
        analyze = Button("開始轉換", OnExportWorkspace);
        rerun = Button("重新辨識…", OnChooseAnalysis);
        export = Button("匯出乾淨副本", OnExport);
        Primary(export);
        officePdf = Button("另存永久遮蔽 PDF", OnExportOfficeCopy);
        cancel = Button("取消處理", OnCancel);
        confirm = Button("確認本頁", ConfirmCurrent);
        remove = Button("標記移除此頁", OnToggle);
        undo = Button("復原", OnUndo);
        redo = Button("重做", OnRedo);
        jumpButton = Button("跳頁", Jump);
        galleryButton = Button("一次檢查 10 頁", OnGallery);
        // Every export format goes through Guard, which wraps the same transcript export with a
        // different format.
        pdfReading = Button("閱讀版", () => Guard(() => ExportTranscript(TranscriptFormat.Html)));
        pdfSlides = Button("投影片", () => Guard(() => ExportTranscript(TranscriptFormat.SlidePages)));
        pdfWord = Button("Word", () => Guard(() => ExportTranscript(TranscriptFormat.Word)));
        pdfExcel = Button("Excel", () => Guard(() => ExportTranscript(TranscriptFormat.Excel)));
        officeRebuild = Button("重建版面", () => Guard(() => RefreshOfficeViewer(true)));
        pageMenu = new MenuFlyout();
        // Built from label and handler pairs. The remove-or-keep entry shares OnToggle with the
        // remove button.
        foreach (var (label, click) in new (string, RoutedEventHandler)[] { ("重新檢查此頁", OnReview), ("遮蔽選取文字", OnMarkSelectionMask), ("標記移除／保留此頁", OnToggle), ("轉換清單", OnIdentityList) })
        {
            var item = new MenuFlyoutItem { Text = label };
            item.Click += click;
            pageMenu.Items.Add(item);
        }
        Adjust("輸出方式…", Reversible);

        var pdfRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        foreach (var button in new[] { pdfReading, pdfSlides, pdfWord, pdfExcel }) pdfRow.Children.Add(button);
        pdfFormats.Children.Add(pdfRow);

        var header = new StackPanel { Spacing = 6, Padding = new(16, 10, 16, 6) };
        var title = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        title.Children.Add(filename); title.Children.Add(elapsed);
        header.Children.Add(title);
        header.Children.Add(status);
        header.Children.Add(warning);
        var work = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        work.Children.Add(progress); work.Children.Add(cancel);
        progress.Width = 240; progress.Visibility = Visibility.Collapsed; cancel.Visibility = Visibility.Collapsed;
        header.Children.Add(work);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        foreach (var button in new[] { open, analyze, rerun, export, officePdf, undo, redo, settingsButton }) actions.Children.Add(button);
        // Index 5 falls after open, analyze, rerun, export and officePdf, so the format row sits
        // just before undo.
        actions.Children.Insert(5, pdfFormats);
        header.Children.Add(HorizontalScroller(actions));

        documentNavigation = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        documentNavigation.Children.Add(Button("上一頁", Previous));
        documentNavigation.Children.Add(Button("下一頁", Next));
        documentNavigation.Children.Add(goTo);
        documentNavigation.Children.Add(jumpButton);
        goTo.KeyDown += Keyboard;
        navigation = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        navigation.Children.Add(documentNavigation);
        navigation.Children.Add(pageLabel);
        navigation.Children.Add(pageState);
        navigation.Children.Add(spreadsheetSummary);
        documentZoomTools = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        documentZoomTools.Children.Add(zoom);
        documentZoomTools.Children.Add(Button("原始大小", ResetZoom));
        zoomTools = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        zoomTools.Children.Add(documentZoomTools);
        zoomTools.Children.Add(mode);
        zoomTools.Children.Add(solidPreview);
        zoomTools.Children.Add(galleryButton);
        zoomTools.Children.Add(new Button { Content = "頁面", Flyout = pageMenu });
        // Two columns: navigation stretches and the zoom tools take their natural width. The
        // second row is left empty here, and AdaptWorkArea runs on each size change of the bar.
        var bar = new Grid { ColumnSpacing = 12, RowSpacing = 6 };
        bar.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        bar.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        bar.RowDefinitions.Add(new() { Height = GridLength.Auto });
        bar.RowDefinitions.Add(new() { Height = GridLength.Auto });
        bar.Children.Add(navigation); bar.Children.Add(zoomTools);
        Grid.SetColumn(zoomTools, 1);
        bar.SizeChanged += AdaptWorkArea;

        // Draw keeps the first two children: the page image and a fixed empty layer under the marks.
        canvas.Children.Add(preview);
        // A hit-test-invisible rectangle fills the second fixed slot, so marks drawn later sit
        // above both the image and this layer.
        canvas.Children.Add(new Rectangle { IsHitTestVisible = false });
        documentScroll.Content = canvas;
        documentScroll.SizeChanged += OnViewportSizeChanged;
        solidPreview.Click += OpenIdentityList;
        currentPageOnly.Click += MaskEdit;
        search.TextChanged += CaseIdentity;
        filter.SelectionChanged += RuleIdentity;
        // Switching between original and output redraws the current page; CurrentOffice reads the
        // new index.
        officeDisplay.SelectionChanged += async (_, _) => await Guard(() => Show(current));
        // refreshingReader stops a programmatic refill of the picker from navigating, and index -1
        // is ignored. Choosing a section shows its first unit.
        readerPicker.SelectionChanged += async (_, _) => { if (!refreshingReader && readerPicker.SelectedIndex >= 0) await Guard(() => Show(readerSections[readerPicker.SelectedIndex].Units[0])); };

        // Inserting at 0, 1 and 2 keeps image, highlights and detail layer in that stacking order,
        // beneath any children the host already holds.
        officePageHost.Children.Insert(0, officeImage);
        officePageHost.Children.Insert(1, officeHighlights);
        officeDetailLayer.Children.Add(officeDetail);
        officePageHost.Children.Insert(2, officeDetailLayer);
        officeScroll.Content = officePageHost;
        var officeTools = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        foreach (var element in new FrameworkElement[] { officeDisplay, officePageLabel, officeProgress, officeRebuild }) officeTools.Children.Add(element);
        officeHost.RowDefinitions.Add(new() { Height = GridLength.Auto });
        officeHost.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
        officeHost.RowDefinitions.Add(new() { Height = GridLength.Auto });
        officeHost.Children.Add(officeTools);
        officeHost.Children.Add(officeScroll); Grid.SetRow(officeScroll, 1);
        var officeFooter = new StackPanel { Spacing = 6 };
        officeFooter.Children.Add(officeMessage); officeFooter.Children.Add(officeBottom);
        officeHost.Children.Add(officeFooter); Grid.SetRow(officeFooter, 2);

        readerTools.Children.Add(readerPicker);
        readerHost.RowDefinitions.Add(new() { Height = GridLength.Auto });
        readerHost.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
        readerHost.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        readerHost.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        readerHost.ColumnSpacing = 10;
        // The picker spans both columns above the two readers: original on the left, output on the
        // right.
        readerHost.Children.Add(readerTools); Grid.SetColumnSpan(readerTools, 2);
        readerHost.Children.Add(originalReader); Grid.SetRow(originalReader, 1);
        readerHost.Children.Add(outputReader); Grid.SetRow(outputReader, 1); Grid.SetColumn(outputReader, 1);

        BuildSearchNavigation();

        var pages = new Grid();
        pages.RowDefinitions.Add(new() { Height = GridLength.Auto });
        pages.RowDefinitions.Add(new() { Height = GridLength.Auto });
        pages.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
        pages.Children.Add(bar);
        pages.Children.Add(searchNavigation); Grid.SetRow(searchNavigation, 1);
        // All three views share row 2 and overlap in one cell, so only one of them should be
        // visible at a time.
        foreach (var view in new FrameworkElement[] { documentScroll, officeHost, readerHost }) { pages.Children.Add(view); Grid.SetRow(view, 2); }

        normalReviewPanel = new StackPanel { Spacing = 8, Padding = new(16) };
        var confirmRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        confirmRow.Children.Add(confirm); confirmRow.Children.Add(remove);
        normalReviewPanel.Children.Add(confirmRow);
        normalReviewPanel.Children.Add(reviewSummary);
        normalReviewPanel.Children.Add(reviewActions);
        normalReviewPanel.Children.Add(Button("搜尋並批次遮蔽…", OnKeywords));
        normalReviewPanel.Children.Add(search);
        normalReviewPanel.Children.Add(filter);
        normalReviewPanel.Children.Add(currentPageOnly);
        normalReviewPanel.Children.Add(masks);
        // The normal review scroller and the keyword panel overlap in the side panel's single
        // cell.
        var side = new Grid { Width = 380, Background = new SolidColorBrush(Microsoft.UI.Colors.White) };
        side.Children.Add(new ScrollViewer { Content = normalReviewPanel });
        side.Children.Add(keywordPanel);

        editor.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        editor.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        editor.Children.Add(pages);
        editor.Children.Add(side); Grid.SetColumn(side, 1);
        // The welcome panel shares the editor's cell, so with the editor collapsed, welcome is
        // what shows first.
        editor.Visibility = Visibility.Collapsed;

        welcome.HorizontalAlignment = HorizontalAlignment.Center;
        welcome.VerticalAlignment = VerticalAlignment.Center;
        welcome.Spacing = 12;
        welcome.Children.Add(Copy("拖入 PDF、圖片或 Office 文件，或按下方按鈕開啟。", 16));
        welcome.Children.Add(Button("開啟文件…", OnPickPage));
        welcome.Children.Add(Button("工作佇列…", OnOpenWorkQueue));
        welcome.Children.Add(Button("案件工作區…", OnOpenWorkspace));

        root.RowDefinitions.Add(new() { Height = GridLength.Auto });
        root.RowDefinitions.Add(new() { Height = GridLength.Auto });
        root.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
        root.Children.Add(BuildMenu());
        root.Children.Add(header); Grid.SetRow(header, 1);
        ContentArea.ColumnDefinitions.Add(new() { Width = new(0) });
        ContentArea.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        // This empty grid sets no column and so occupies the zero-width column 0. The welcome
        // panel and the editor go to column 1.
        ContentArea.Children.Add(new Grid());
        foreach (var view in new FrameworkElement[] { welcome, editor }) { ContentArea.Children.Add(view); Grid.SetColumn(view, 1); }
        root.Children.Add(ContentArea); Grid.SetRow(ContentArea, 2);
    }

    // Opens a document: the job is loaded or created through the workflow and the worker, and the
    // first page is shown. A search hit, an expected fingerprint or a content copy pins the open to
    // that revision; attaching joins the active case.
    async Task Open(string path, CaseSearchHit? searchHit = null, string? expectedFingerprint = null, bool attachToActiveProject = false, PdfContentExportResult? contentCopy = null, bool quickResetReview = false, bool read = false, bool reversibleOutput = false)
    {
        // Clears the search text, resets the filter to its first entry and collapses all groups
        // before the new document loads.
        if (quickResetReview) { search.Text = ""; filter.SelectedIndex = 0; expandedGroups.Clear(); }
        var previous = job;
        await OpenPath(path, attachToActiveProject, expectedFingerprint, searchHit, contentCopy);
        // If the open failed or left the same job in place, the read and reversible options below
        // are not applied.
        if (job is null || ReferenceEquals(job, previous)) return;
        if (read) mode.SelectedIndex = 0;
        // The flag is saved to the store before Refresh, so the refreshed view and the stored job
        // agree.
        if (reversibleOutput) { job.ReversibleOutput = true; store.Save(job); Refresh(); }
    }
}
