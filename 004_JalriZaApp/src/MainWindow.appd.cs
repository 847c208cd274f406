using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using JalriZa.Core;

namespace JalriZa.App;

public sealed partial class MainWindow
{
    // A button whose handler takes the click's sender and arguments.
    static Button Button(string label, RoutedEventHandler click)
    {
        var button = new Button { Content = label, FontSize = 13, Padding = new(12, 7, 12, 7), CornerRadius = new(6) };
        button.Click += click;
        return button;
    }

    // The voice and speed last chosen for reading aloud; kept while the window is open.
    sealed class ReadingPreferences
    {
        public string? ReadingVoiceId;
        public ReadingSpeed ReadingSpeed = ReadingSpeed.Normal;
    }

    readonly ReadingPreferences preferences = new();

    // Undo or redo of the page arrangement, saved as one revision like any other edit.
    async Task Transform(string action, PdfPageArrangement? plan)
    {
        if (state is null || document is null || working) return;
        var prior = state;
        var saved = await Modal(async token =>
        {
            var next = await worker.Request<PageArrangementState>(new("arrangement-" + action, document.Source, Arrangement: plan, ArrangementRevision: prior.Revision), token);
            if (!closed) { state = next; selected.IntersectWith(next.Plan.Pages.Select(p => p.SourcePage)); }
        });
        if (closed) return;
        Idle();
        if (saved) { if (previewing is int page) await RenderPage(page); }
        else await RestoreBusyDocument();
    }

    // The stored arrangement is read back and checked to be the revision held; the step then
    // continues from it.
    async Task Resume(WorkerRequest request, Func<PageArrangementState, Task> next)
    {
        var saved = await worker.Request<PageArrangementState>(request, operation!.Token);
        await next(saved);
    }

    // The chosen pages become new resumable work; a split also makes work of the remaining pages.
    // Each new work can be opened from the buttons left in the dialog.
    async Task CreateArrangementResumableDocuments(PageArrangementState prior, int[] pages, string folder, bool split, CancellationToken token)
    {
        var result = await worker.Request<AssembledDocumentGroupResult>(new(split ? "workspace-split-work" : "workspace-extract-work", document!.Source, Output: folder, Pages: pages, Arrangement: prior.Plan, ArrangementRevision: prior.Revision), token, p =>
        {
            if (!closed) statusLine.Text = $"{p.Stage} · {p.Completed}/{p.Total}";
        });
        if (closed) return;
        statusLine.Text = $"已建立 {result.Outputs.Length} 份可接續工作：{result.Folder}";
        foreach (var output in result.Outputs)
            createdWorkActions.Children.Add(Button("開啟 " + Path.GetFileName(output.Path), () => Open(output.Path)));
    }
}
