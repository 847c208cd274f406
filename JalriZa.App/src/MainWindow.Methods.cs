using System.Globalization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;
using JalriZa.Core;

namespace JalriZa.App;

// Shared helpers of the main window: messages, progress, pickers and the office layout viewer.
public sealed partial class MainWindow
{
    long busyTotal = 1;

    // Messages. Every dialog belongs to the main window's root unless another window is named.
    async Task ShowDialogAsync(string title, string message)
    {
        if (windowClosed) return;
        await new ContentDialog { XamlRoot = root.XamlRoot, Title = title, Content = Copy(message, 14), CloseButtonText = "關閉" }.ShowAsync();
    }

    Task ShowInfo(string title, string message, Job? document = null) =>
        ShowDialogAsync(title, document is null ? message : $"{Path.GetFileName(document.Source)}\n{message}");

    // Not awaited by its callers: the message stays open while the caller goes on.
    void Alert(string title, string message) => _ = ShowDialogAsync(title, message);

    Task ShowError(string title, Exception error) => ShowDialogAsync(title, UiOperation.ErrorMessage(error));

    void ShowResult(string title, string message) { status.Text = title; Alert(title, message); }

    async Task ShowPipelineError(Exception error)
    {
        StartupDiagnostics.Error("工作流程失敗", error);
        if (windowClosed) return;
        status.Text = "未完成：" + UiOperation.ErrorMessage(error);
        await ShowOperationError(error);
    }

    // A message shown on another window, such as a tool window opened beside the main one.
    void Notice(Window owner, string message, string title = "JalriZa") => Notice(owner, Copy(message, 14), title);

    void Notice(Window owner, UIElement content, string title)
    {
        if (owner.Content?.XamlRoot is not { } xamlRoot) return;
        _ = new ContentDialog { XamlRoot = xamlRoot, Title = title, Content = content, CloseButtonText = "關閉" }.ShowAsync().AsTask();
    }

    async Task<bool> ConfirmAsync(string title, UIElement content, string yes) =>
        await new ContentDialog { XamlRoot = root.XamlRoot, Title = title, Content = content, PrimaryButtonText = yes, CloseButtonText = "取消", DefaultButton = ContentDialogButton.Close }.ShowAsync() == ContentDialogResult.Primary;

    async Task<bool> Ask(string title, string message, string yes, string no) =>
        await new ContentDialog { XamlRoot = root.XamlRoot, Title = title, Content = Copy(message, 14), PrimaryButtonText = yes, CloseButtonText = no }.ShowAsync() == ContentDialogResult.Primary;

    // English systems read the English caption; every other language keeps the Chinese one.
    static string TextOrArray(string text, string english) =>
        CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "en" ? english : text;

    // Progress of the long workflows in the header.
    void ShowBusy(WorkerProgress progressState, bool cancellable, int step = 0)
    {
        busyTotal = Math.Max(1, progressState.Total);
        progress.Visibility = Visibility.Visible;
        progress.IsIndeterminate = false;
        progress.Value = 100.0 * Math.Max(progressState.Completed, step) / busyTotal;
        cancel.Visibility = cancellable ? Visibility.Visible : Visibility.Collapsed;
        status.Text = progressState.Stage;
        Refresh();
    }

    async Task ShowProgress(int step, string? message = null)
    {
        progress.Visibility = Visibility.Visible;
        progress.Value = Math.Min(100, 100.0 * step / busyTotal);
        if (message is not null) status.Text = message;
        // Lets the header repaint before the next step starts.
        await Task.Yield();
    }

    void SetProcessing() { var active = busy || running; progress.IsIndeterminate = active; progress.Visibility = active ? Visibility.Visible : Visibility.Collapsed; Refresh(); }

    async Task<T> RunBusyAsync<T>(Func<CancellationToken, Task<T>> work, string message)
    {
        if (busy) throw new InvalidOperationException("請先完成或停止目前工作。");
        busy = true; processing = new(); status.Text = message; progress.IsIndeterminate = true; progress.Visibility = Visibility.Visible; Refresh();
        try { return await work(processing.Token); }
        finally { busy = false; processing.Dispose(); processing = null; progress.IsIndeterminate = false; progress.Visibility = Visibility.Collapsed; if (!windowClosed) Refresh(); }
    }

    Task RunBusyAsync(Func<CancellationToken, Task> work, string message) =>
        RunBusyAsync(async token => { await work(token); return true; }, message);

    // Releases what rendering left behind before a large step starts.
    static Task ReclaimMemory() => Task.Run(() => { GC.Collect(); GC.WaitForPendingFinalizers(); GC.Collect(); });

    // Pickers.
    async Task<StorageFile?> OpenPdfAsync(string prompt)
    {
        var picker = new FileOpenPicker { CommitButtonText = prompt };
        InitializeWithWindow.Initialize(picker, handle);
        picker.FileTypeFilter.Add(".pdf");
        return await picker.PickSingleFileAsync();
    }

    async Task<string?> PickPdfAsync() => (await OpenPdfAsync("選擇 PDF"))?.Path;

    async Task<string?> Save(string title, string suggestedName, string[]? fileTypes = null)
    {
        var picker = new FileSavePicker { SuggestedFileName = suggestedName, CommitButtonText = title };
        InitializeWithWindow.Initialize(picker, handle);
        var types = fileTypes ?? [Path.GetExtension(suggestedName)];
        foreach (var type in types) picker.FileTypeChoices.Add(type.TrimStart('.').ToUpperInvariant(), new List<string> { type });
        return (await picker.PickSaveFileAsync())?.Path;
    }

    // Menu commands run through the same guard as the toolbar.
    Task Run(Func<Task> action) => Guard(action);

    static string Normal(string? text) => string.Join(' ', (text ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    // Review of the reminders in the side panel.
    void SelectReviewIssue(int page, ReviewIssue issue)
    {
        selectedIssueId = issue.Id;
        _ = Guard(() => Show(page));
    }

    void SelectNextReviewIssue(ReviewIssue issue)
    {
        var issues = job!.Pages.Where(p => !p.Removed).SelectMany(Review.Issues).ToList();
        var index = issues.FindIndex(i => i.Id == issue.Id);
        selectedIssueId = issues.Skip(index + 1).Concat(issues.Take(Math.Max(0, index))).FirstOrDefault(i => i.Resolution == "pending")?.Id;
    }

    void SetGroup(ReviewGroup group, bool enabled)
    {
        if (job is null || busy) return;
        Review.ToggleGroup(workflow, job, group.Key, enabled);
        Refresh();
        _ = Guard(() => Show(current));
    }

    // A group is listed when it matches the search text, the kind filter and, when asked, the
    // current page.
    bool Matches(ReviewGroup group) =>
        (string.IsNullOrWhiteSpace(search.Text) || group.Values.Any(v => v.Contains(search.Text.Trim(), StringComparison.OrdinalIgnoreCase)))
        && (filter.SelectedIndex <= 0 || MatchesReviewKind(filter, group.Kind))
        && (currentPageOnly.IsChecked != true || group.Occurrences.Any(o => o.Page == current));

    Task AddManual()
    {
        mode.SelectedIndex = 1;
        status.Text = "請在頁面上拖曳框出要補上的遮蔽範圍。";
        return Task.CompletedTask;
    }

    // The reader moves by sections, the page viewer by pages.
    int ReaderMove(int delta)
    {
        if (!IsReader || CurrentReader is not { } section) return current + delta;
        var index = Array.IndexOf(readerSections, section) + delta;
        return index < 0 || index >= readerSections.Length ? current : readerSections[index].Units[0];
    }

    UIElement ReaderParagraph(TextUnitView unit, Dictionary<int, string?>? output) =>
        ParagraphView(unit, output?.Where(p => p.Value is not null).ToDictionary(p => p.Key, p => p.Value!));

    // The office layout viewer.
    async Task ShowOfficePage(int page, bool render)
    {
        if (job is null || !IsOffice) return;
        officePage = CurrentOffice is { } layout ? Math.Clamp(page, 0, layout.Pages - 1) : Math.Max(0, page);
        if (!render && officeImage.Source is not null && officePageGeneration > 0 && officeRendering is null) { await RenderOfficePage(CancellationToken.None); return; }
        await RenderOfficeAsync();
    }

    async Task RenderOfficeAsync()
    {
        officeRendering?.Cancel();
        var cancellation = new CancellationTokenSource();
        officeRendering = cancellation;
        officeProgress.IsActive = true;
        RefreshOfficeRevisionControls();
        try { await RenderOfficePage(cancellation.Token); }
        catch (OperationCanceledException) { }
        finally
        {
            if (ReferenceEquals(officeRendering, cancellation)) { officeRendering = null; officeProgress.IsActive = false; }
            cancellation.Dispose();
            if (!windowClosed) RefreshOfficeRevisionControls();
        }
    }

    // Reads the original and masked layouts again; rebuild asks the worker to lay the document out
    // anew instead of reusing its cached layout.
    async Task RefreshOfficeViewer(bool rebuild)
    {
        if (job is null || !ShowOfficeLayout) return;
        var document = job;
        officeMessage.Text = "正在準備完整文件版面…";
        officeProgress.IsActive = true;
        try
        {
            officeOriginal = await worker.Request<OfficeLayoutReply>(new("office-layout", document.Source, RebuildIndex: rebuild));
            officeOutput = document.Pages.Any(p => p.Analyzed)
                ? await worker.Request<OfficeLayoutReply>(new("office-layout", document.Source, Job: document, RebuildIndex: rebuild)) : null;
            if (windowClosed || !ReferenceEquals(document, job)) return;
            officeMessage.Text = "";
            await RenderOfficeAsync();
        }
        finally { if (!windowClosed) officeProgress.IsActive = officeRendering is not null; }
    }

    void ResetOfficeViewer()
    {
        officeRendering?.Cancel();
        officeDetailLoading?.Cancel();
        officeOriginal = officeOutput = null;
        officePage = 0;
        officePageGeneration++;
        ClearOfficeFocus();
        ClearOfficeRevisionSelection();
        ReleaseOfficePreview();
        officePageLabel.Text = officeMessage.Text = "";
    }

    void ReleaseOfficePreview()
    {
        officeImage.Source = null;
        officeDetail.Source = null;
        officeHighlights.Children.Clear();
    }

    // Makes sure the original layout is loaded before a search hit is located on it.
    async Task RetainOfficePreview(CancellationToken token)
    {
        if (officeOriginal is not null) return;
        await RefreshOfficeViewer(false);
        token.ThrowIfCancellationRequested();
    }

    // The revision and focus pickers sit under the office layout when it is shown, otherwise under
    // the text workspace.
    void PlaceOfficePicker()
    {
        var host = ShowOfficeLayout ? (Panel)officeHost.Children[officeHost.Children.Count - 1] : textWorkspace;
        if (officeBottom.Parent == host) return;
        (officeBottom.Parent as Panel)?.Children.Remove(officeBottom);
        host.Children.Add(officeBottom);
    }

    Task ShowOfficeExtras(CaseSearchHit? hit) => ShowSupplementalTextAsync(hit);
    // Case references are read and edited by the worker, one command at a time.
    Task<T> ReferenceRequest<T>(string project, CaseReferenceCommand command, CancellationToken token, CaseSearchHit? hit = null) =>
        worker.Request<T>(new WorkerRequest("case-references", project, CaseHit: hit, CaseReference: command), token);

    static string DescribeReferenceAnchor(CaseReferenceAnchor? anchor) =>
        anchor is null ? "尚未選擇" : $"{anchor.SourceName} · {anchor.Location}：{anchor.Quote}";

    // After the annotations of the original change, the main preview is drawn again from the
    // document info the worker returned.
    void Preview(DocumentInfo document, bool refresh)
    {
        info = document;
        if (refresh) _ = Guard(() => Show(current));
    }

    static PageState EnableDetectedMasks(PageState page) =>
        page with { Masks = [.. page.Masks.Select(m => m with { Enabled = true, Origin = "manual" })], Reviewed = false };

    void UnitSelected(int index) { candidates.SelectedIndex = index; message.Text = ""; }

    // The supplemental-text dialog lists the document's text units: by default only hidden and
    // supplemental ones, or every unit when asked; the search text filters both.
    async Task RefreshCaseSearchResultsAsync(ListView list, TextBlock count, string query, CancellationToken token) =>
        ShowSupplementalRows(list, count, await SupplementalUnits(query, token, hiddenOnly: true));

    async Task RefreshSupplementalTextAsync(ListView list, TextBox original, TextBox output, TextBlock count, string query, CancellationToken token)
    {
        var units = await SupplementalUnits(query, token, hiddenOnly: false);
        original.Text = output.Text = "";
        ShowSupplementalRows(list, count, units);
    }

    async Task<TextUnitView[]> SupplementalUnits(string query, CancellationToken token, bool hiddenOnly)
    {
        await LoadTextUnits();
        token.ThrowIfCancellationRequested();
        return textUnits.Where(unit => (!hiddenOnly || unit.VisibilityHint is not null)
            && (query.Length == 0 || unit.Text.Contains(query, StringComparison.OrdinalIgnoreCase) || unit.Location.Contains(query, StringComparison.OrdinalIgnoreCase))).ToArray();
    }

    void ShowSupplementalRows(ListView list, TextBlock count, TextUnitView[] units)
    {
        list.ItemsSource = units.Select(unit => new SupplementalRow(unit, job?.Source ?? "")).ToArray();
        count.Text = $"共 {units.Length} 筆";
    }
}
