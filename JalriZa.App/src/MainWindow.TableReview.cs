using JalriZa.Core;

namespace JalriZa.App;

public sealed partial class MainWindow
{
    // The table review window: the actions below are the ones its buttons hand to RunAsync.
    sealed partial class TableReview
    {
        // Cached actions, so every click passes RunAsync the same delegate.
        Func<CancellationToken, Task>? saveAsAction, runAction, closeAction;

        // Reading the sources again keeps the current picks, or retries the failed attempt.
        Task Run(CancellationToken token) =>
            retrySources.Length > 0 ? OpenSessionAsync(retrySources, token, retryPlans) : OpenSessionAsync(sources, token, pdfPlans);

        Task ApplyAsync(CancellationToken token) => OpenSessionAsync(sources, token, pdfPlans);

        // Closing is asked for inside the operation; RunAsync closes once the operation has ended.
        Task ConfirmClose(CancellationToken token)
        {
            closing = true;
            return Task.CompletedTask;
        }

        // A dismissed save error lets the next save start.
        void UpdateStatus()
        {
            ScheduleSave();
            statusText.Text = saveError is null ? "" : "尚未儲存：" + saveError;
        }

        // The window closes after its work has stopped and the draft is saved; the owner then opens
        // the chosen source or reference. A failed save keeps the window and drops the request.
        async Task OpenSource()
        {
            if (closed || applicationClosing) return;
            closing = true; UpdateControls();
            if (await StopTool()) { allowClose = true; window.Close(); return; }
            closing = false; sourceToOpen = null; referenceToCreate = null;
            UpdateControls();
        }

        async Task<bool> StopTool()
        {
            operation?.Cancel();
            historyWindow?.Close();
            if (operationDone is { } done) await done.Task;
            return await FinishSaveForCloseAsync();
        }

        string SourceStem() => sources.Length == 1 ? Path.GetFileNameWithoutExtension(sources[0]) : $"{sources.Length}份文件";

        // The selected table and its cell are shown again, and the commands follow.
        void RefreshPreview()
        {
            ShowCellDetails();
            UpdateControls();
        }
    }
}
