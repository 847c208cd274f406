using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using JalriZa.Core;

namespace JalriZa.App;

// Helpers of the protected copy, the owned table pick, the grouped review and the export tools.
public sealed partial class MainWindow
{
    // Writes the protected copy through the worker; a refused or failed write leaves null, and the
    // reason is shown in the status line.
    async Task<string?> WriteProtectedCopy(string source, string existingOwner, string reader, string owner, bool printing, bool editing)
    {
        try
        {
            var options = new PdfProtectionOptions(existingOwner, reader, owner, printing, editing);
            options.Validate();
            return await worker.Request<string>(new WorkerRequest("pdf-protect", source, Protection: options));
        }
        catch (Exception error) { status.Text = ProcessingErrors.Describe(error); return null; }
    }

    // The table pick completes once; continuations run off the window's dispatcher.
    static TaskCompletionSource<PdfTablePick[]?> CreateTableCompletionSource() => new(TaskCreationOptions.RunContinuationsAsynchronously);
    static void SetTableCompletion(TaskCompletionSource<PdfTablePick[]?> completion, PdfTablePick[]? picks) => completion.TrySetResult(picks);
    static void CancelTableCompletion(TaskCompletionSource<PdfTablePick[]?> completion) => completion.TrySetCanceled();

    // The settings of the open document, or the saved ones when none is open.
    Settings settings => job?.AnalysisSettings ?? store.LoadSettings();

    // A writing revision the person has not adopted or dropped yet.
    RevisionResult? ActiveRevisionSession => proposal;

    // Saves the open document's record; a failure is shown and stops the caller.
    async Task<bool> SaveCurrentDocument()
    {
        try { store.Save(job!); return true; }
        catch (Exception error) { await ShowPipelineError(error); return false; }
    }

    // With no document open, the approvals live in the saved settings alone.
    async Task<bool> SaveApprovalsStandalone()
    {
        try { store.SaveSettings(settings); return true; }
        catch (Exception error) { await ShowPipelineError(error); return false; }
    }

    // Moves the Office document's working PDF into the chosen folder and relinks it there, so its
    // masks, removed pages and undo record carry on from the new place.
    async Task RelocateOfficeWorkingCopy(Job document, string folder)
    {
        var copy = (await worker.Request<OfficeReviewImportLookup>(new WorkerRequest("office-import-existing", document.Source)))?.Copy
            ?? throw new InvalidOperationException("這份 Office 文件尚無工作副本。");
        var target = Path.Combine(folder, Path.GetFileName(copy.Output));
        File.Move(copy.Output, target);
        await worker.Request<OfficeReviewImportResult>(new WorkerRequest("office-import-relocate", document.Source, Output: target));
    }
}
