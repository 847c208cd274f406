using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using JalriZa.App.Assistants;
using JalriZa.Core;

namespace JalriZa.App;

// The PDF workspace's hosting in the main window: its scope, assistant, stage and the way back.
public sealed partial class MainWindow
{
    PdfToolboxWork WorkScope() => new();

    // The form tool asks for the form assistant, the layout tools for the layout one.
    static AiAssistantKind AssistantKind(int tool) => tool switch { 3 => AiAssistantKind.PdfForm, 0 => AiAssistantKind.ReflowLayout, _ => AiAssistantKind.TranslateImprove };

    // Releases the current assistant and opens the one asked for for the page. Without a kind only
    // the cleanup runs; an assistant that cannot be opened leaves the tool working without one.
    async Task<(PdfToolbox? Assistant, bool CleanupOnly)> ReplaceAssistant(PdfToolbox? current, AiAssistantKind? kind, PdfToolboxPage? page, bool reopen)
    {
        current?.Dispose();
        if (kind is not { } wanted) return (null, true);
        try { return (await AiAssistant.Open(wanted), false); }
        catch (InvalidOperationException) { return (null, false); }
    }

    void RemoveWorkspacePage()
    {
        if (PdfToolboxPage.Page is { Parent: Panel parent } page) parent.Children.Remove(page);
        PdfToolboxPage.Page = null;
    }

    async Task WhenInactive() { while (worker.HasActiveRequest) await Task.Delay(100); }

    Task Dispatch(Action action) => DispatcherQueue.EnqueueAsync(action);

    // A resident presentation retires once no worker request runs; its close handler runs then.
    bool TryRetireResidentPresentation(Grid resident)
    {
        if (worker.HasActiveRequest) return false;
        if (ResidentPresentationClosing is { } closing) { ResidentPresentationClosing = null; _ = closing(() => Task.CompletedTask); }
        return true;
    }

    // Queued so the change lands after the running layout pass.
    static void MutateOutsideLayout(Action action, DispatcherQueue queue, DispatcherQueuePriority priority) => queue.TryEnqueue(priority, () => action());

    // The header's buttons follow the busy state again.
    void RefreshNavigationBrushes() => Refresh();

    UIElement SettingsRoot => (StartWindow ?? this).Content;

    // Back from a workspace to the open file: the stage is emptied and the editor shows again.
    void ShowFile()
    {
        if (ContentArea.Children[0] is Grid stage) stage.Children.Clear();
        preview.Visibility = Visibility.Visible;
        ShowStartPage(false);
        Refresh();
    }

    Task ShowIdentityAdvice(Window? owner, string title, IdentityAdvice? advice)
    {
        var text = advice?.Explanation ?? "找不到可歸因位置；未傳送 PDF";
        if (owner is null) return ShowDialogAsync(title, text);
        Notice(owner, text, title);
        return Task.CompletedTask;
    }

    // The open document's state after a check: kept pages, confirmed pages and masks.
    string BuildSummary() => job is null ? "" :
        $"保留 {job.Pages.Count(p => !p.Removed)} 頁，已確認 {job.Pages.Count(p => p.Reviewed && !p.Removed)} 頁，遮蔽 {job.Pages.Sum(p => p.Masks.Count(m => m.Enabled))} 處。";

    // Binds the workspace session to the job again after a completed rebuild; a kept output stays
    // the file the session continues from, otherwise the source does.
    async Task RebindPdfOutputContinuationAfterCompletedRebuild(Job document, bool preserveOutput)
    {
        var baseFile = preserveOutput ? document.LastOutput ?? document.Source : document.Source;
        PdfToolboxPage.SessionBinding = new(document.Source, document.Fingerprint, baseFile, document.Revision, await LocalStore.Fingerprint(document.Source));
    }
}
