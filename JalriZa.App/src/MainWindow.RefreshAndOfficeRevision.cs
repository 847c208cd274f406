/*
 * Recomputes the window's controls from shared state and runs the export, office backup and office
 * revision-picking actions. Refresh reads the fields job, busy, processing, info and current and
 * sets visibility, enablement and labels from them. ExportTranscript, RelocateOfficePdf and
 * ImportOfficePdf each set busy, call Refresh, do their work, then clear busy and call Refresh
 * again in a finally block. BuildOfficeRevisionPicker builds the picker controls and wires the
 * overlay's pointer events. ClearOfficeRevisionSelection and RefreshOfficeRevisionControls then
 * keep any drag or selection consistent with CanPickOfficeRevision.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Win32;
using JalriZa.Core;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace JalriZa.App;

public sealed partial class MainWindow : Window
{
    private void Refresh()
    {
        // Revision controls are refreshed first, so a state change that rules out picking clears
        // any pending selection before the rest is laid out.
        RefreshKeywordControls();
        RefreshOfficeRevisionControls();
        bool open = job is not null;
        welcome.Visibility = open ? Visibility.Collapsed : Visibility.Visible;
        editor.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        progress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        if (!busy) progress.IsIndeterminate = false;
        // The cancel button appears only when an operation has stored a cancellation source in
        // processing. Relocate and import set busy without one, so the button stays hidden during
        // them.
        cancel.Visibility = busy && processing is not null ? Visibility.Visible : Visibility.Collapsed;
        rerun.IsEnabled = open && !busy;
        // This test and the one on the analyze label both ask whether any page already has a
        // result or a recorded issue. If so, rerun appears and analyze is worded as resuming.
        rerun.Visibility = open && job!.Pages.Any(p => p.Analyzed || p.Issue is not null) ? Visibility.Visible : Visibility.Collapsed;
        foreach (Control item in reviewActions.Children.OfType<Control>()) item.IsEnabled = !busy;
        analyze.Content = open && job!.Pages.Any(p => p.Analyzed || p.Issue is not null) ? "繼續未完成" : "開始轉換";
        this.open.IsEnabled = settingsButton.IsEnabled = !busy;
        // Analyze also needs hardware support and at least one page from the All scope. If the
        // selection returns zero pages, the button stays disabled even with a document open.
        analyze.IsEnabled = open && !busy && Hardware.Inspect().Supported && AnalysisSelection.Pages(job!, AnalysisScope.All).Length != 0;
        export.IsEnabled = open && !busy && OutputPageSelection.CanExportLocally(job, store);
        officePdf.Visibility = IsOfficeDocument ? Visibility.Visible : Visibility.Collapsed;
        officePdf.IsEnabled = export.IsEnabled;
        pdfFormats.Visibility = info?.Kind is "pdf" ? Visibility.Visible : Visibility.Collapsed;
        Button reading = pdfReading, slides = pdfSlides;
        // Every format export button copies export.IsEnabled, so they all share its conditions.
        pdfExcel.IsEnabled = pdfWord.IsEnabled = reading.IsEnabled = slides.IsEnabled = export.IsEnabled;
        confirm.IsEnabled = open && !busy;
        mode.IsEnabled = open && !busy && info?.Kind != "text";
        remove.IsEnabled = open && !busy && info?.Kind == "pdf";
        undo.IsEnabled = open && !busy && job!.Undo.Count > 0;
        redo.IsEnabled = open && !busy && job!.Redo.Count > 0;
        RefreshSearchNavigation();
        // Everything below indexes job.Pages with current, so it runs only when a document is
        // open.
        if (job is null) return;
        // current is zero-based, so the first of 12 pages shows as "1 / 12".
        pageLabel.Text = $"{current + 1} / {job.Pages.Count} {UnitNoun}";
        goTo.PlaceholderText = info?.Kind == "text" ? "區段" : "頁碼";
        jumpButton.Content = info?.Kind == "text" ? "前往" : "跳頁";
        documentNavigation.Visibility = IsOffice || IsSpreadsheet ? Visibility.Collapsed : Visibility.Visible;
        spreadsheetSummary.Visibility = IsSpreadsheet && !IsOffice ? Visibility.Visible : Visibility.Collapsed;
        spreadsheetSummary.Text = $"共 {sheetNames.Count} 張工作表 · {job.Pages.Count} 個文字區段（含儲存格及其他文字）";
        documentZoomTools.Visibility = galleryButton.Visibility = mode.Visibility
            = solidPreview.Visibility = info?.Kind == "text" ? Visibility.Collapsed : Visibility.Visible;
        remove.Visibility = info?.Kind == "text" ? Visibility.Collapsed : Visibility.Visible;
        currentPageOnly.Content = info?.Kind == "text" ? "僅此區段" : "僅本頁";
        var page = job.Pages[current];
        // Removed pages are left out of both counts. For example, 10 pages with 2 removed and 3
        // others reviewed give "3 / 8" and a removal count of 2.
        reviewSummary.Text = $"已確認 {job.Pages.Count(p => p.Reviewed && !p.Removed)} / {job.Pages.Count(p => !p.Removed)} {UnitNoun}"
            + (info?.Kind == "text" ? "" : $" · 移除 {job.Pages.Count(p => p.Removed)} 頁");
        // The reversible-encoding label is possible only for text documents; every other kind
        // reports permanent masking.
        reviewSummary.Text += info?.Kind == "text" ? (job.UsesReversible ? " · 可還原編碼" : " · 永久遮蔽") : " · 永久遮蔽";
        // The state labels take priority in this order: removed, reviewed, needs retry, PDF page
        // without a result, and otherwise awaiting a check.
        pageState.Text = page.Removed ? "將移除"
            : page.Reviewed ? "已確認"
            : AnalysisSelection.NeedsRetry(page) ? "辨識未完成"
            : info?.Kind == "pdf" && !PdfReviewNavigation.HasResult(page) ? "尚未辨識"
            : "待檢查";
        remove.Content = page.Removed ? "保留此頁" : "標記移除此頁";
        // The &= keeps the earlier open-and-not-busy test. It adds that the page is not removed,
        // has no pending review, and shows something to confirm: the text preview for text, a
        // rendered raster otherwise.
        confirm.IsEnabled &= !page.Removed && !Review.Pending(page) && (info?.Kind == "text" ? textPreview.Visibility == Visibility.Visible : raster is not null);
        // True when every page except the one whose Number equals current is removed or reviewed.
        // Confirming this page then completes the document, so the label switches to the auto-save
        // wording.
        var allDisposed = job.Pages.All(p => p.Removed || p.Reviewed || p.Number == current);
        confirm.Content = info?.Kind == "pdf" && !page.Reviewed && !PdfReviewNavigation.HasResult(page)
            ? (allDisposed ? "人工確認未辨識頁並自動儲存" : "人工確認尚未辨識的頁面")
            : allDisposed ? "確認並自動儲存" : info?.Kind == "text" ? "確認此區段，前往下一區段" : "確認本頁";
        mode.IsEnabled &= !page.Removed;
        // A recorded issue containing the replacement character U+FFFD gets a repair hint instead
        // of its own text. A page with no issue gets the generic reminder to check the masking.
        warning.Text = page.Removed ? "此頁將從輸出文件移除。"
            : page.Issue?.Contains('�') == true ? "舊版紀錄有文字編碼錯誤。請使用重新辨識 → 重試失敗頁修復；人工決定會保留。"
            : page.Issue ?? "自動偵測可能遺漏；請檢查姓名、簽名、照片及遮蔽範圍。";
        // The tooltip repeats the status text so the whole message can be read on hover.
        ToolTipService.SetToolTip(status, status.Text);
        RefreshReaderControls();
        RefreshMasks();
    }

    /// <summary>
    /// Does nothing while another operation is busy or no document is open. Storing the
    /// cancellation source in processing reveals the cancel button and tags this run's progress
    /// callbacks.
    /// </summary>
    private async Task ExportTranscript(TranscriptFormat format)
    {
        if (busy || job is not { } document) return;
        using var cancellation = new CancellationTokenSource();
        processing = cancellation;
        busy = true;
        Refresh();
        var elapsed = Stopwatch.StartNew();
        try
        {
            status.Text = $"準備 {TranscriptFormats.Title(format)}…";
            progress.IsIndeterminate = true;
            var completion = await Task.Run(() => new PdfTranscriptWorkflow(store, worker).Run(
                document, cancellation.Token,
                update => DispatcherQueue.TryEnqueue(() =>
                {
                    // Callbacks queued after this export finished, or after another operation
                    // replaced processing, are dropped by this reference check.
                    if (!ReferenceEquals(processing, cancellation)) return;
                    // The model-preparation stage has no page counts, so it is shown without
                    // numbers.
                    status.Text = update.Stage == "準備 OCR 模型"
                        ? "準備 OCR 模型…"
                        : $"{update.Stage} {update.Completed}／{update.Total} 頁…";
                    // A total of zero or less switches to an indeterminate bar; otherwise 3 of 12
                    // pages sets the value to 25.
                    progress.IsIndeterminate = update.Total <= 0;
                    if (update.Total > 0) progress.Value = 100.0 * update.Completed / update.Total;
                }), format), cancellation.Token);
            Reveal(completion.Output);
            // Elapsed time is shown to one decimal, followed by the output file name and any
            // archive warning.
            status.Text = $"已另存 {TranscriptFormats.Title(format)} · {completion.Pages} 頁 · {elapsed.Elapsed.TotalSeconds:F1} 秒　{Path.GetFileName(completion.Output)} {completion.Archive.Warning}";
        }
        finally
        {
            // processing is cleared first, so dispatcher callbacks still queued fail the
            // ReferenceEquals check once this run ends.
            processing = null;
            busy = false;
            progress.IsIndeterminate = false;
            Refresh();
        }
    }

    private Task Export() => ExportCopy(null);

    /// <summary>
    /// Returns without writing anything while busy or when no document is open.
    /// </summary>
    private async Task ExportCopy(BatesNumbering? numbering, PdfPageMarkings? markings = null, PdfCompression? compression = null, string? previewProof = null, bool asOfficePdf = false)
    {
        if (busy || this.job is null) return;
        // The copy is written, proved and recorded by Export, which takes the same choices.
        await Export(asOfficePdf, numbering, markings, compression, previewProof);
    }

    private Task ShowOfficeSetup()
    {
        // Only one setup window exists at a time; a later call just activates the existing one.
        if (officeSetupWindow is null)
        {
            officeSetupWindow = new OfficeEngineSetupWindow(this, store, async () =>
            {
                // The completion callback reloads the view only if the window is still open and a
                // text-kind document is loaded. It then resets the office viewer and shows the
                // current page again.
                if (windowClosed || job is null || info?.Kind != "text") return;
                ResetOfficeViewer();
                await Guard(() => Show(current));
            });
            // Clearing the field on close lets the next call create a fresh setup window.
            officeSetupWindow.Closed += (_, _) => officeSetupWindow = null;
        }
        officeSetupWindow.Activate();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Opens the origin index under the publication prefix with the system's default handler; the
    /// launch is not awaited.
    /// </summary>
    private async Task ShowOfficeOrigins() => _ = Windows.System.Launcher.LaunchUriAsync(new($"{RedactedDocument.PublicationPrefix}/{RedactedDocument.OriginIndex}"));
    private async Task RelocateOfficePdf()
    {
        // Refused while busy, after the window closes, without a document, while office settings
        // are being written, or for non-office documents.
        if (busy || windowClosed || job is null || officeSettingsWriting || !IsOfficeDocument) return;
        var folder = new FolderPicker { SuggestedStartLocation = PickerLocationId.Desktop };
        // A FolderPicker needs at least one file type filter before it can open; "*" accepts
        // everything.
        folder.FileTypeFilter.Add("*");
        // Desktop WinUI pickers must be tied to the window handle before they can be shown.
        InitializeWithWindow.Initialize(folder, handle);
        var parent = await folder.PickSingleFolderAsync();
        // A cancelled pick returns null, so nothing changes and busy is never set.
        if (parent is null) return;
        busy = true;
        Refresh();
        try
        {
            // Only IO, access and invalid-operation failures are reported in the status bar. Other
            // exceptions propagate after the finally block resets busy.
            await RelocateOfficeWorkingCopy(job, parent.Path);
            status.Text = "辦公室文件備份已改存離機位置";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        { status.Text = "無法改存辦公室備份：" + exception.Message; }
        finally { busy = false; Refresh(); }
    }

    private async Task ImportOfficePdf()
    {
        if (busy || windowClosed || job is null || officeSettingsWriting || !IsOfficeDocument) return;
        var picker = new FileOpenPicker { FileTypeFilter = { ".pdf" }, SuggestedStartLocation = PickerLocationId.Desktop };
        InitializeWithWindow.Initialize(picker, handle);
        var choice = await picker.PickSingleFileAsync();
        if (choice is null) return;
        busy = true;
        Refresh();
        try
        {
            // The worker receives the document source and the chosen PDF as output. Import also
            // reports FormatException, unlike relocation.
            await worker.Request<OfficeReviewImportResult>(new WorkerRequest("office-import-relocate", job.Source, Output: choice.Path));
            status.Text = "已設定辦公室文件備份 PDF";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException or FormatException)
        { status.Text = "無法匯入辦公室備份：" + exception.Message; }
        finally { busy = false; Refresh(); }
    }

    /// <summary>
    /// Picking needs the office layout on its first display with a rendered image and no render in
    /// progress. The saved original must match the job fingerprint and carry a valid preview hash.
    /// </summary>
    private bool CanPickOfficeRevision => officeRendering is null && !busy && !windowClosed && !store.IsIsolated
        && ShowOfficeLayout && officeDisplay.SelectedIndex == 0 && job is not null && officeImage.Source is not null
        && officeOriginal?.SourceFingerprint == job.Fingerprint && RevisionDraft.ValidHash(officeOriginal.PreviewFingerprint);

    private void BuildOfficeRevisionPicker()
    {
        // The selection layer sits on the office page host so drags are measured over the rendered
        // page.
        officePageHost.Children.Add(officeRevisionLayer);
        officeRevisionOpen = Button("校稿選取文字…", () => Guard(OpenOfficeRevision));
        var sourceControls = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        sourceControls.Children.Add(officeRevisionMode);
        sourceControls.Children.Add(officeRevisionOpen);
        officeBottom.Children.Add(sourceControls);
        // Each of the twelve kinds is stored raw in Tag, and KindLabel supplies the shown text.
        foreach (var kind in new[] { "name", "nationalID", "phone", "email", "address", "birthDate", "account", "organization", "passport", "businessID", "licensePlate", "location" })
            officeRedactionKind.Items.Add(new ComboBoxItem { Content = KindLabel(kind), Tag = kind });
        // The first kind is preselected so a redaction kind is always chosen.
        officeRedactionKind.SelectedIndex = 0;
        officeSelectionRedact = Button("遮蔽選取文字", () => Guard(() => RedactOfficeSelection(true)));
        var redactionControls = new Grid { ColumnSpacing = 8 };
        redactionControls.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        redactionControls.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        redactionControls.Children.Add(officeRedactionKind);
        Grid.SetColumn(officeSelectionRedact, 1);
        redactionControls.Children.Add(officeSelectionRedact);
        officeBottom.Children.Add(redactionControls);
        officeSelectionUnredact = Button("取消選取範圍遮蔽", () => Guard(() => RedactOfficeSelection(false)));
        officeBottom.Children.Add(officeSelectionUnredact);
        officeRevisionPanel.Children.Add(officeRevisionText);
        officeRevisionPanel.Children.Add(officeRevisionMessage);
        officeRevisionPanel.Children.Add(officeRevisionChoice);
        officeBottom.Children.Add(officeRevisionPanel);
        // Toggling the mode either way discards any existing selection.
        officeRevisionMode.Checked += (_, _) => { ClearOfficeRevisionSelection(); RefreshOfficeRevisionControls(); };
        officeRevisionMode.Unchecked += (_, _) => { ClearOfficeRevisionSelection(); RefreshOfficeRevisionControls(); };
        officeRevisionChoice.SelectionChanged += (_, _) => RefreshOfficeRevisionControls();
        officeRevisionLayer.PointerPressed += OfficeRevisionPressed;
        officeRevisionLayer.PointerMoved += OfficeRevisionMoved;
        officeRevisionLayer.PointerReleased += async (_, e) => await ReleaseOfficeRevision(e);
        officeRevisionLayer.PointerCanceled += (_, _) => ClearOfficeRevisionSelection();
        // A lost capture clears only while a drag has started.
        officeRevisionLayer.PointerCaptureLost += (_, _) => { if (officeRevisionStart is not null) ClearOfficeRevisionSelection(); };
        RefreshOfficeRevisionControls();
    }

    private void ClearOfficeRevisionSelection()
    {
        // Bumping the generation lets asynchronous work that is still running recognise its result
        // as stale; the cancellation stops it where it checks the token.
        officeRevisionGeneration++;
        officeRevisionWork?.Cancel();
        officeRevisionStart = null;
        officeRevisionDrag = null;
        officeRevisionLayer.ReleasePointerCaptures();
        officeRevisionLayer.Children.Clear();
        officeRevisionResult = null;
        officeRevisionChoice.ItemsSource = null;
        officeRevisionChoice.Visibility = Visibility.Collapsed;
        officeRevisionText.Text = "";
        officeRevisionMessage.Text = "";
        officeRevisionPanel.Visibility = Visibility.Collapsed;
        // These buttons are created in BuildOfficeRevisionPicker, so they may still be null here.
        if (officeRevisionOpen is not null) officeRevisionOpen.IsEnabled = false;
        if (officeSelectionRedact is not null) officeSelectionRedact.IsEnabled = false;
        if (officeSelectionUnredact is not null) officeSelectionUnredact.IsEnabled = false;
    }

    private void RefreshOfficeRevisionControls()
    {
        if (officeRebuild is not null) officeRebuild.IsEnabled = IsOffice && !busy && !windowClosed && officeRendering is null;
        bool pickable = CanPickOfficeRevision;
        officeRevisionMode.IsEnabled = pickable;
        // When picking becomes impossible, any result, drag or running work is cleared.
        if (!pickable && (officeRevisionResult is not null || officeRevisionStart is not null || officeRevisionWork is not null)) ClearOfficeRevisionSelection();
        // The layer takes pointer input only in revision mode; otherwise hit testing passes
        // through to the page.
        officeRevisionLayer.IsHitTestVisible = pickable && officeRevisionMode.IsChecked == true;
        var selected = pickable && officeRevisionMode.IsChecked == true && officeRevisionChoice.SelectedItem is OfficeRevisionOption;
        if (officeRevisionOpen is not null) officeRevisionOpen.IsEnabled = selected;
        officeRedactionKind.IsEnabled = pickable;
        // Redaction needs a selected option whose hit position matches an analyzed page that is
        // not removed.
        if (officeSelectionRedact is not null) officeSelectionRedact.IsEnabled = selected && officeRevisionChoice.SelectedItem is OfficeRevisionOption option && job!.Pages.Any(p => p.Number == option.Hit.Position && p.Analyzed && !p.Removed);
        // Unredact is enabled exactly when redact is.
        if (officeSelectionUnredact is not null) officeSelectionUnredact.IsEnabled = officeSelectionRedact?.IsEnabled == true;
    }

    private void OfficeRevisionPressed(object? sender, PointerRoutedEventArgs e)
    {
        if (!CanPickOfficeRevision || officeRevisionMode.IsChecked != true) return;
        var point = e.GetCurrentPoint(officeRevisionLayer);
        // Only a left-button press starts a selection.
        if (!point.Properties.IsLeftButtonPressed) return;
        // A new press discards the previous selection before recording the start point.
        ClearOfficeRevisionSelection();
        officeRevisionStart = point.Position;
        officeRevisionDrag = new Microsoft.UI.Xaml.Shapes.Rectangle
        {
            Stroke = new SolidColorBrush(Microsoft.UI.Colors.DodgerBlue),
            Fill = new SolidColorBrush(Windows.UI.Color.FromArgb(35, (byte)SheetRows, 120, 240)),
            StrokeThickness = 1
        };
        officeRevisionLayer.Children.Add(officeRevisionDrag);
        // Capture keeps moves and the release arriving even outside the layer, and marking the
        // press handled stops it bubbling further.
        officeRevisionLayer.CapturePointer(e.Pointer);
        e.Handled = true;
    }
}
