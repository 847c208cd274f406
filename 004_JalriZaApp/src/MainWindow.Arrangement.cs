using Microsoft.UI.Xaml;
using JalriZa.Core;

namespace JalriZa.App;

// The page arrangement dialog's work steps: every change runs through Modal, which locks the
// dialog, and the saved state is read back after it.
public sealed partial class MainWindow
{
    // One step at a time; cancelling or closing the dialog cancels the step's token.
    async Task<bool> Modal(Func<CancellationToken, Task> work)
    {
        if (working || closed) return false;
        working = true;
        error.Text = "";
        detailHost.CancelGesture();
        operation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        try
        {
            rendering?.Cancel();
            await work(operation.Token);
            return !closed;
        }
        catch (OperationCanceledException) { if (!closed) error.Text = "已取消，正在重新載入已儲存的狀態。"; return false; }
        catch (Exception exception) { if (!closed) error.Text = UiOperation.ErrorMessage(exception); return false; }
        finally { operation.Dispose(); operation = null; }
    }

    // Ends a step: the controls follow the state again.
    void Idle()
    {
        working = false;
        if (closed) return;
        statusLine.Text = state is null ? "" : $"已選 {selected.Count} 頁，共 {state.Plan.Pages.Length} 頁";
    }

    // Reads the saved arrangement and shows the current block of ten pages.
    async Task Pages()
    {
        if (document is null || closed) return;
        var next = await worker.Request<PageArrangementState>(new("pages", document.Source), lifetime.Token);
        if (closed) return;
        state = next;
        selected.IntersectWith(next.Plan.Pages.Select(p => p.SourcePage));
        first = Math.Clamp(first, 0, Math.Max(0, (next.Plan.Pages.Length - 1) / 10 * 10));
        Idle();
        if (previewing is int page) await RenderPage(page);
    }

    // After a failed or cancelled step the dialog shows what was saved, not what was requested.
    async Task RestoreBusyDocument()
    {
        var message = error.Text;
        try { await Pages(); }
        catch (Exception exception) { if (!closed) error.Text = UiOperation.ErrorMessage(exception); return; }
        if (!closed && message.Length > 0) error.Text = message.Replace("正在重新載入已儲存的狀態。", "已載入目前保存的狀態。");
    }

    // The position box names the page a new page goes before; empty means after the last page,
    // or before the first when appending is not allowed.
    int? CurrentInsertionBefore(bool appendDefault)
    {
        if (state is null) return null;
        if (selected.Count == 0) return appendDefault ? null : state.Plan.Pages[0].SourcePage;
        // The first selected page in plan order is the insertion point.
        return state.Plan.Pages.First(p => selected.Contains(p.SourcePage)).SourcePage;
    }

    Task RotatePages(bool clockwise) => ApplyArrangement(p => PageArrangementEditing.Rotate(p, selected, clockwise ? 90 : 270));

    // An edit of the plan is saved as one revision; a failed save reloads the saved state.
    async Task ApplyArrangement(Func<PdfPageArrangement, PdfPageArrangement> edit)
    {
        if (state is null || document is null || working) return;
        var prior = state;
        PdfPageArrangement plan;
        try { plan = edit(prior.Plan); }
        catch (Exception exception) { error.Text = UiOperation.ErrorMessage(exception); return; }
        var saved = await Modal(async token =>
        {
            var next = await worker.Request<PageArrangementState>(new("arrangement-save", document.Source, Arrangement: plan, ArrangementRevision: prior.Revision), token);
            if (!closed) { state = next; selected.IntersectWith(next.Plan.Pages.Select(p => p.SourcePage)); }
        });
        if (closed) return;
        Idle();
        if (saved) { if (previewing is int page) await RenderPage(page); }
        else await RestoreBusyDocument();
    }

    // Shows one page of the plan in the detail view, as masked output or, when asked, raw.
    async Task RenderPage(int page)
    {
        if (state is null || document is null || closed || state.Plan.Pages.SingleOrDefault(p => p.SourcePage == page) is not { } item) return;
        rendering?.Cancel();
        var cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        rendering = cancellation;
        var ticket = ++generation;
        previewing = page;
        try
        {
            var raster = await worker.Request<Raster>(new("arrangement-preview", document.Source, page, ArrangementRevision: state.Revision, ArrangementRawPreview: rawPreview), cancellation.Token);
            if (closed || ticket != generation) return;
            detailHost.Show(item, raster, Bitmap(raster), rawPreview, (width - 20) * zoom.Value, 340 * zoom.Value);
        }
        catch (OperationCanceledException) { }
        catch (Exception exception) { if (!closed && ticket == generation) error.Text = UiOperation.ErrorMessage(exception); }
        finally { if (ReferenceEquals(rendering, cancellation)) rendering = null; cancellation.Dispose(); }
    }

    // The PDFs waiting to be appended, in the order they will be added.
    void RefreshAccumulate()
    {
        mergeQueue.Header = $"待加入文件（{mergeSources.Count}）";
        mergeQueue.Content = Copy(string.Join("\n", mergeSources.Select((path, index) => $"{index + 1}. {Path.GetFileName(path)}")), 12);
        mergeQueue.Visibility = mergeSources.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    // Leaving the dialog stops its work; late results see closed and leave the controls alone.
    Task Retire()
    {
        closed = true;
        detailHost.CancelGesture();
        operation?.Cancel();
        rendering?.Cancel();
        lifetime.Cancel();
        return Task.CompletedTask;
    }
}
