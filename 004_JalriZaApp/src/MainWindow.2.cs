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
        RefreshKeywordControls();
        RefreshOfficeRevisionControls();
        bool open = job is not null;
        welcome.Visibility = open ? Visibility.Collapsed : Visibility.Visible;
        editor.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        progress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        if (!busy) progress.IsIndeterminate = false;
        cancel.Visibility = busy && processing is not null ? Visibility.Visible : Visibility.Collapsed;
        rerun.IsEnabled = open && !busy;
        // The rerun button appears only after at least one page has been analyzed or has recorded
        // an issue. The analyze button's label follows the same test.
        rerun.Visibility = open && job!.Pages.Any(p => p.Analyzed || p.Issue is not null) ? Visibility.Visible : Visibility.Collapsed;
        foreach (Control item in reviewActions.Children.OfType<Control>()) item.IsEnabled = !busy;
        analyze.Content = open && job!.Pages.Any(p => p.Analyzed || p.Issue is not null) ? "繼續未完成" : "開始轉換";
        this.open.IsEnabled = settingsButton.IsEnabled = !busy;
        analyze.IsEnabled = open && !busy && Hardware.Inspect().Supported && AnalysisSelection.Pages(job!, AnalysisScope.All).Length != 0;
        export.IsEnabled = open && !busy && OutputPageSelection.CanExportLocally(job, store);
        officePdf.Visibility = IsOfficeDocument ? Visibility.Visible : Visibility.Collapsed;
        officePdf.IsEnabled = export.IsEnabled;
        pdfFormats.Visibility = info?.Kind is "pdf" ? Visibility.Visible : Visibility.Collapsed;
        Button reading = pdfReading, slides = pdfSlides;
        pdfExcel.IsEnabled = pdfWord.IsEnabled = reading.IsEnabled = slides.IsEnabled = export.IsEnabled;
        confirm.IsEnabled = open && !busy;
        mode.IsEnabled = open && !busy && info?.Kind != "text";
        remove.IsEnabled = open && !busy && info?.Kind == "pdf";
        undo.IsEnabled = open && !busy && job!.Undo.Count > 0;
        redo.IsEnabled = open && !busy && job!.Redo.Count > 0;
        RefreshSearchNavigation();
        if (job is null) return;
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
        reviewSummary.Text = $"已確認 {job.Pages.Count(p => p.Reviewed && !p.Removed)} / {job.Pages.Count(p => !p.Removed)} {UnitNoun}"
            + (info?.Kind == "text" ? "" : $" · 移除 {job.Pages.Count(p => p.Removed)} 頁");
        reviewSummary.Text += info?.Kind == "text" ? (job.UsesReversible ? " · 可還原編碼" : " · 永久遮蔽") : " · 永久遮蔽";
        pageState.Text = page.Removed ? "將移除"
            : page.Reviewed ? "已確認"
            : AnalysisSelection.NeedsRetry(page) ? "辨識未完成"
            : info?.Kind == "pdf" && !PdfReviewNavigation.HasResult(page) ? "尚未辨識"
            : "待檢查";
        remove.Content = page.Removed ? "保留此頁" : "標記移除此頁";
        // Confirming also needs something to have been shown: the text preview for text documents,
        // or a rendered raster for page documents. Removed pages and pages with pending review
        // items cannot be confirmed.
        confirm.IsEnabled &= !page.Removed && !Review.Pending(page) && (info?.Kind == "text" ? textPreview.Visibility == Visibility.Visible : raster is not null);
        // The current page counts as handled here, so the button label can announce the automatic
        // save when this is the last open page.
        var allDisposed = job.Pages.All(p => p.Removed || p.Reviewed || p.Number == current);
        confirm.Content = info?.Kind == "pdf" && !page.Reviewed && !PdfReviewNavigation.HasResult(page)
            ? (allDisposed ? "人工確認未辨識頁並自動儲存" : "人工確認尚未辨識的頁面")
            : allDisposed ? "確認並自動儲存" : info?.Kind == "text" ? "確認此區段，前往下一區段" : "確認本頁";
        mode.IsEnabled &= !page.Removed;
        warning.Text = page.Removed ? "此頁將從輸出文件移除。"
            : page.Issue?.Contains('�') == true ? "舊版紀錄有文字編碼錯誤。請使用重新辨識 → 重試失敗頁修復；人工決定會保留。"
            : page.Issue ?? "自動偵測可能遺漏；請檢查姓名、簽名、照片及遮蔽範圍。";
        ToolTipService.SetToolTip(status, status.Text);
        RefreshReaderControls();
        RefreshMasks();
    }

    private async Task ExportTranscript(TranscriptFormat format)
    {
        // The job is captured into a local at the start, so later changes to the field do not
        // affect this export.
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
                    // Progress updates are queued to the UI thread and can arrive after this
                    // export has ended or another has started; only updates from the run that
                    // still owns processing may touch the status line.
                    if (!ReferenceEquals(processing, cancellation)) return;
                    status.Text = update.Stage == "準備 OCR 模型"
                        ? "準備 OCR 模型…"
                        : $"{update.Stage} {update.Completed}／{update.Total} 頁…";
                    progress.IsIndeterminate = update.Total <= 0;
                    // Only a positive total gives a percentage; zero or a negative total leaves
                    // the bar indeterminate instead of dividing by zero. For example, 3 of 12
                    // pages gives 25.
                    if (update.Total > 0) progress.Value = 100.0 * update.Completed / update.Total;
                }), format), cancellation.Token);
            Reveal(completion.Output);
            status.Text = $"已另存 {TranscriptFormats.Title(format)} · {completion.Pages} 頁 · {elapsed.Elapsed.TotalSeconds:F1} 秒　{Path.GetFileName(completion.Output)} {completion.Archive.Warning}";
        }
        finally
        {
            // The cleanup runs on success, failure and cancellation alike. It clears processing
            // first, so any progress callbacks still queued stop updating the UI.
            processing = null;
            busy = false;
            progress.IsIndeterminate = false;
            Refresh();
        }
    }

    private Task Export() => ExportCopy(null);

    private async Task ExportCopy(BatesNumbering? numbering, PdfPageMarkings? markings = null, PdfCompression? compression = null, string? previewProof = null, bool asOfficePdf = false)
    {
        if (busy || this.job is null) return;
        var job = this.job;
        using var cancellation = new CancellationTokenSource();
        processing = cancellation;
        busy = true;
        Refresh();
        var elapsed = Stopwatch.StartNew();
        try
        {
            status.Text = "檢查確認紀錄…";
            progress.IsIndeterminate = true;
            // Stored findings for each page are merged into the job before exporting, so decisions
            // and automatic findings from the review data take part in the output. Pages with no
            // stored findings leave the job unchanged.
            foreach (var page in AnalysisSelection.Pages(job, AnalysisScope.All))
            {
                var (findings, _) = await Task.Run(() => new ReviewSidecar(store.ReviewDataDirectory).LoadFor(page, job.Fingerprint));
                if (findings.Count == 0) continue;
                var decisions = Review.Merge(job.Decisions, findings);
                // Each automatic finding is created against the merged decisions plus all
                // findings. This lets it account for entries that already cover it.
                var automatic = findings.Select(f => f.CreateAutomaticUndecided([.. decisions, .. findings]))!;
                job.SetFindings(decisions.Concat(automatic));
            }
            // A searchable output is built only when the sandbox is disabled and between 1 and 500
            // pages are included. Zero pages, or 501 and more, give a non-searchable workspace.
            var searchable = settings.Value.Sandbox == SandboxPolicy.Disabled
                && job.Pages.Count(p => OutputPageSelection.Includes(p, job, store)) is > 0 and <= 500;
            // A job with a detached verification writes into a branch workspace tied to its
            // session directory. This path requires PreferredSessionDirectory to be set.
            JobWorkspace workspace = job.DetachedVerification is null
                ? store.CreateOutputWorkspace(job.CurrentVersion, searchable)
                : store.CreateBranchOutputWorkspace(job.CurrentVersion, job.PreferredSessionDirectory!);
            status.Text = $"準備 {OutputPageSelection.UpToDateCount(job, store):N0} 頁；{OutputPageSelection.RedactCount(job, store):N0} 頁需要重繪…";
            progress.IsIndeterminate = true;
            var output = await Task.Run(() => OutputExporter.Export(job, workspace,
                update => DispatcherQueue.TryEnqueue(() =>
                {
                    status.Text = update.Total > 1 ? $"準備 {update.Completed} / {update.Total}…" : "寫入 PDF…";
                    progress.IsIndeterminate = update.Total <= 1;
                    // The denominator is Total - 1, so the last step shows 100%. This is guarded
                    // by Total > 1, which avoids dividing by zero; with 5 steps, Completed = 4
                    // gives 100 * 4 / 4 = 100.
                    if (update.Total > 1) progress.Value = 100.0 * update.Completed / (update.Total - 1);
                }), cancellation.Token, numbering, markings, PdfArchitecture, compression, previewProof), cancellation.Token);
            // Cancellation or a finished run clears processing; a null here means this export was
            // stopped, so it throws when cancellation was requested and otherwise returns before
            // publishing.
            if (processing is null) { cancellation.Token.ThrowIfCancellationRequested(); return; }
            status.Text = asOfficePdf ? "儲存校稿 PDF…" : "驗證並發布輸出檔…";
            PublishedOutput published;
            string deliveredPath;
            if (asOfficePdf)
            {
                // An office-PDF export is not saved through a dialog. The output stays where it
                // was written, and its hash is taken directly for the audit trail.
                deliveredPath = output.Path;
                published = new PublishedOutput(output.Path, Security.StreamSha256(output.Path));
            }
            else
            {
                var save = new FileSavePicker();
                InitializeWithWindow.Initialize(save, handle);
                // A single target keeps the source file's extension as the only save choice;
                // several targets are always offered as one PDF. For example, "report.docx" gives
                // the choice "DOCX" with ".docx".
                if (output.Targets.Length <= 1) save.FileTypeChoices.Add(Path.GetExtension(job.Source)[1..].ToUpperInvariant(), [Path.GetExtension(job.Source)]);
                else save.FileTypeChoices.Add("遮蔽紙本", [".pdf"]);
                save.SuggestedStartLocation = PickerLocationId.DocumentsLibrary;
                save.SuggestedFileName = Path.GetFileNameWithoutExtension(job.Source);
                var destination = (await save.PickSaveFileAsync())?.Path;
                // Cancelling the save dialog ends the export here. Nothing is published or
                // audited, but the finally block still resets the busy state.
                if (destination is null) return;
                deliveredPath = destination;
                // Any existing file at the chosen path and its manifest are deleted before
                // publishing, so an earlier output's manifest cannot sit beside the new file.
                TryDelete(destination);
                TryDelete(ArchiveService.ManifestPath(destination));
                published = store.Publish(output.Path, destination, output.Expected);
            }
            status.Text = "記錄匯出稽核…";
            // The audit writes run in a fixed order: created, then the evidence report, then
            // completed. The completed entry carries the hash of the published file.
            await Task.Run(() =>
            {
                store.AppendAudit(AuditEvent.Create("export.created",
                    machine: UserProfile.Configured.AllowAuditStorage,
                    sessionDirectory: job.PreferredSessionDirectory,
                    documentFingerprint: job.Fingerprint,
                    job: job, checkpoint: workspace.Checkpoint,
                    files: [AuditFile.From("source", job.Source), AuditFile.From("published", deliveredPath)],
                    emitAt: job.EmitAt));
                // The evidence file name joins the source fingerprint, the source file's SHA-256
                // and the published file's SHA-256. Each distinct source and output pair therefore
                // gets its own report.
                Security.WriteLocalEvidence("export-report", $"{job.Fingerprint}-{Security.StreamSha256(job.Source)}-{published.Sha256}.json",
                    new
                    {
                        script = job.Fingerprint,
                        rules = job.Configuration,
                        source = job.Fingerprint,
                        sourceAlgorithm = job.LegacyFingerprint,
                        sourceSha256 = Security.StreamSha256(job.Source),
                        redactions = OutputPageSelection.RedactCount(job, store),
                        model = PdfImageRedactor.DetectionModelSha256,
                        parser = store.ParserVersion,
                        getContent = job.ExtractionVersion,
                        revision = job.CurrentVersion.Id,
                        createdAt = job.CreatedAt,
                        emitAt = job.EmitAt
                    });
                store.AppendAudit(AuditEvent.Create("export.completed",
                    machine: UserProfile.Configured.AllowAuditStorage,
                    sessionDirectory: job.PreferredSessionDirectory,
                    documentFingerprint: job.Fingerprint,
                    job: job, files: [AuditFile.From("published", deliveredPath, published.Sha256)], emitAt: job.EmitAt));
            });
            // With exactly one target its name is shown. Otherwise the first target whose path
            // matches Update.SamePath is shown, falling back to the first target.
            status.Text = $"驗證完成 · {elapsed.Elapsed.TotalSeconds:F1} 秒{(asOfficePdf ? $" · 共 {output.TotalPages:N0} 頁 PDF" : " · ") + Path.GetFileName((output.Targets.Length == 1 ? output.Targets[0] : (output.Targets.FirstOrDefault(Update.SamePath) ?? output.Targets[0])).Path)}";
            await ShowHealth();
        }
        finally
        {
            processing = null;
            busy = false;
            Refresh();
        }
    }

    private Task ShowOfficeSetup()
    {
        if (officeSetupWindow is null)
        {
            officeSetupWindow = new OfficeEngineSetupWindow(this, store, async () =>
            {
                // The callback can fire after this window has closed or the document has changed.
                // It reloads the viewer only while a text-kind document is still open.
                if (windowClosed || job is null || info?.Kind != "text") return;
                ResetOfficeViewer();
                await Guard(() => Show(current));
            });
            // The setup window is reused while it is open; clearing the field when it closes lets
            // the next call create a new one.
            officeSetupWindow.Closed += (_, _) => officeSetupWindow = null;
        }
        officeSetupWindow.Activate();
        return Task.CompletedTask;
    }

    private async Task ShowOfficeOrigins() => _ = Windows.System.Launcher.LaunchUriAsync(new($"{RedactedDocument.PublicationPrefix}/{RedactedDocument.OriginIndex}"));
    private async Task RelocateOfficePdf()
    {
        // These guards return before any picker opens, so nothing starts while another operation
        // runs or office settings are being written.
        if (busy || windowClosed || job is null || officeSettingsWriting || !IsOfficeDocument) return;
        var folder = new FolderPicker { SuggestedStartLocation = PickerLocationId.Desktop };
        folder.FileTypeFilter.Add("*");
        InitializeWithWindow.Initialize(folder, handle);
        var parent = await folder.PickSingleFolderAsync();
        if (parent is null) return;
        busy = true;
        Refresh();
        try
        {
            await Task.Run(() => store.RelocateOfficePdf(job, parent.Path));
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
            await Task.Run(() => store.ImportOfficePdf(job, choice.Path));
            status.Text = "已設定辦公室文件備份 PDF";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException or FormatException)
        { status.Text = "無法匯入辦公室備份：" + exception.Message; }
        finally { busy = false; Refresh(); }
    }

    /// <summary>
    /// Picking a revision region needs an idle, non-isolated store, the first display option, and a
    /// rendered image. The preview must also belong to the current job and carry a valid hash.
    /// </summary>
    private bool CanPickOfficeRevision => officeRendering is null && !busy && !windowClosed && !store.IsIsolated
        && ShowOfficeLayout && officeDisplay.SelectedIndex == 0 && job is not null && officeImage.Source is not null
        && officeOriginal?.SourceFingerprint == job.Fingerprint && RevisionDraft.ValidHash(officeOriginal.PreviewFingerprint);

    private void BuildOfficeRevisionPicker()
    {
        officePageHost.Children.Add(officeRevisionLayer);
        officeRevisionOpen = Button("校稿選取文字…", () => Guard(OpenOfficeRevision));
        var sourceControls = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        sourceControls.Children.Add(officeRevisionMode);
        sourceControls.Children.Add(officeRevisionOpen);
        officeBottom.Children.Add(sourceControls);
        foreach (var kind in new[] { "name", "nationalID", "phone", "email", "address", "birthDate", "account", "organization", "passport", "businessID", "licensePlate", "location" })
            officeRedactionKind.Items.Add(new ComboBoxItem { Content = KindLabel(kind), Tag = kind });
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
        officeRevisionMode.Checked += (_, _) => { ClearOfficeRevisionSelection(); RefreshOfficeRevisionControls(); };
        officeRevisionMode.Unchecked += (_, _) => { ClearOfficeRevisionSelection(); RefreshOfficeRevisionControls(); };
        officeRevisionChoice.SelectionChanged += (_, _) => RefreshOfficeRevisionControls();
        officeRevisionLayer.PointerPressed += OfficeRevisionPressed;
        officeRevisionLayer.PointerMoved += OfficeRevisionMoved;
        officeRevisionLayer.PointerReleased += async (_, e) => await ReleaseOfficeRevision(e);
        officeRevisionLayer.PointerCanceled += (_, _) => ClearOfficeRevisionSelection();
        // Losing pointer capture cancels only a drag that is in progress. Capture released by
        // clearing the selection finds the start already null.
        officeRevisionLayer.PointerCaptureLost += (_, _) => { if (officeRevisionStart is not null) ClearOfficeRevisionSelection(); };
        RefreshOfficeRevisionControls();
    }

    private void ClearOfficeRevisionSelection()
    {
        // Bumping the generation marks results from any earlier selection as stale before the
        // pending work is cancelled.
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
        if (officeRevisionOpen is not null) officeRevisionOpen.IsEnabled = false;
        if (officeSelectionRedact is not null) officeSelectionRedact.IsEnabled = false;
        if (officeSelectionUnredact is not null) officeSelectionUnredact.IsEnabled = false;
    }

    private void RefreshOfficeRevisionControls()
    {
        if (officeRebuild is not null) officeRebuild.IsEnabled = IsOffice && !busy && !windowClosed && officeRendering is null;
        bool pickable = CanPickOfficeRevision;
        officeRevisionMode.IsEnabled = pickable;
        // If picking stops being possible, any selection, drag or pending lookup is dropped, so no
        // stale result stays on screen.
        if (!pickable && (officeRevisionResult is not null || officeRevisionStart is not null || officeRevisionWork is not null)) ClearOfficeRevisionSelection();
        officeRevisionLayer.IsHitTestVisible = pickable && officeRevisionMode.IsChecked == true;
        var selected = pickable && officeRevisionMode.IsChecked == true && officeRevisionChoice.SelectedItem is OfficeRevisionOption;
        if (officeRevisionOpen is not null) officeRevisionOpen.IsEnabled = selected;
        officeRedactionKind.IsEnabled = pickable;
        // Redacting a selection needs a chosen option whose page exists, has been analyzed and is
        // not marked for removal. Unredacting follows the same condition.
        if (officeSelectionRedact is not null) officeSelectionRedact.IsEnabled = selected && officeRevisionChoice.SelectedItem is OfficeRevisionOption option && job!.Pages.Any(p => p.Number == option.Hit.Position && p.Analyzed && !p.Removed);
        if (officeSelectionUnredact is not null) officeSelectionUnredact.IsEnabled = officeSelectionRedact?.IsEnabled == true;
    }

    private void OfficeRevisionPressed(object? sender, PointerRoutedEventArgs e)
    {
        // A new drag starts only with the left button. It clears any previous selection and
        // captures the pointer so the move and release events reach this layer.
        if (!CanPickOfficeRevision || officeRevisionMode.IsChecked != true) return;
        var point = e.GetCurrentPoint(officeRevisionLayer);
        if (!point.Properties.IsLeftButtonPressed) return;
        ClearOfficeRevisionSelection();
        officeRevisionStart = point.Position;
        officeRevisionDrag = new Microsoft.UI.Xaml.Shapes.Rectangle
        {
            Stroke = new SolidColorBrush(Microsoft.UI.Colors.DodgerBlue),
            Fill = new SolidColorBrush(Windows.UI.Color.FromArgb(35, (byte)SheetRows, 120, 240)),
            StrokeThickness = 1
        };
        officeRevisionLayer.Children.Add(officeRevisionDrag);
        officeRevisionLayer.CapturePointer(e.Pointer);
        e.Handled = true;
    }
}
