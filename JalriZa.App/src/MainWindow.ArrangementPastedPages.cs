using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using JalriZa.Core;

namespace JalriZa.App;

public sealed partial class MainWindow
{
    // The page arrangement window; the page clipboard is the main window's, so pages copied here
    // can be pasted into another document.
    sealed partial class ArrangementDialog
    {
        public DragEventHandler? tileDragOver;
        PageTransferBundle? arrangementClipboard { get => owner.arrangementClipboard; set => owner.arrangementClipboard = value; }

        Task LoadState(int? previous, CancellationToken token) => new ArrangementLoad { previous = previous, arrangementDialog = this }.LoadAsync(token);

        // The stored arrangement is read back and checked to be the revision held; the step then
        // continues from it.
        async Task Resume(WorkerRequest request, Func<PageArrangementState, Task> next) => await next(await owner.worker.Request<PageArrangementState>(request, operation.Token));

        // The chosen pages become new resumable work; a split also makes work of the remaining
        // pages. Each new work can be opened from the buttons left in the dialog.
        async Task CreateArrangementResumableDocuments(PageArrangementState prior, int[] pages, string folder, bool split, CancellationToken token)
        {
            var result = await owner.worker.Request<AssembledDocumentGroupResult>(new(split ? "workspace-split-work" : "workspace-extract-work", document.Source, Output: folder, Pages: pages, Arrangement: prior.Plan, ArrangementRevision: prior.Revision), token, p =>
            {
                if (!closed) statusLine.Text = $"{p.Stage} · {p.Completed}/{p.Total}";
            });
            if (closed) return;
            statusLine.Text = $"已建立 {result.Outputs.Length} 份可接續工作：{result.Folder}";
            foreach (var output in result.Outputs)
                createdWorkActions.Children.Add(MainWindow.Button("開啟 " + Path.GetFileName(output.Path), () => owner.Open(output.Path)));
        }

        // Leaving the dialog stops its work; late results see closed and leave the controls alone.
        Task Retire()
        {
            ClosedArrangement(dialog, null!);
            return Task.CompletedTask;
        }

        // The analysis of a pasted page answers with the arrangement as saved after it.
        async Task<CopiedAnalysisCompletion> AnalyzeCopied(PageArrangementState prior, int page, CancellationToken token)
        {
            var completion = await owner.worker.Request<CopiedAnalysisCompletion>(new WorkerRequest("arrangement-analyze", document.Source, page, ArrangementRevision: prior.Revision), token);
            if (!closed) state = completion.State;
            return completion;
        }

        // One mask of a pasted page is switched on or off; the page stays otherwise as it is.
        static PdfPageArrangement OneMask(PdfPageArrangement plan, int page, PageTransferMask mask, bool enabled)
        {
            var copied = plan.Pages.Single(item => item.SourcePage == page).Copied!;
            return PageArrangementEditing.ReplaceCopied(plan, page, copied with { Masks = [.. copied.Masks.Select(m => m.Id == mask.Id ? m with { Enabled = enabled } : m)] });
        }
    }

    // Display text of the pasted page's masks, people and roles.
    sealed class PastedPageLabels
    {
        public static readonly PastedPageLabels Instance = new();
        internal string MaskLabel(PageTransferMask mask) => mask.Replacement ?? mask.OriginalText ?? KindLabel(mask.Kind);
        internal string PersonLabel(CopiedIdentityPerson person) => string.IsNullOrEmpty(person.Role) ? person.Display : $"{person.Display} · {person.Role}";
        internal string RoleLabel(string role) => role.Length == 0 ? "未指定" : role;
        internal ReferenceRow ToReferenceRow(CaseReference reference) => new(reference);
    }

    // The people section of one pasted page.
    sealed class IdentitySection
    {
        public ArrangementDialog editor = null!;
        public CopiedIdentityOptions options = null!;
        public PdfPageArrangementItem item = null!;
        public int revision;
        internal bool HasPeople() => options.People.Length > 0;
        // A second person of the same name is created in the case, so a case is needed.
        internal bool InCase() => options.ProjectId is not null;
    }

    // One group of the same name on the pasted page.
    sealed class IdentityGroupEntry
    {
        public IdentitySection section = null!;
        public CopiedIdentityOptionGroup group = null!;
        internal bool IsShownMask(PageTransferMask mask) => group.MaskIDs.Contains(mask.Id);
        internal bool IsChosenPerson(CopiedIdentityPerson person) => person.Id == (group.Decision?.PersonId ?? group.RecommendedPersonId);
        internal bool IsGroupMask(PageTransferMask mask) => group.MaskIDs.Contains(mask.Id);
    }

    // The controls of one group; every action is one identity change of this pasted page.
    sealed class IdentityGroupControls
    {
        public IdentityGroupEntry groupEntry = null!;
        public ComboBox people = null!, role = null!;
        Task Change(string action, string? person = null, string? chosenRole = null) =>
            groupEntry.section.editor.applyIdentity(groupEntry.section.item.SourcePage, groupEntry.section.revision, groupEntry.section.options, new CopiedIdentityChange(action, groupEntry.group.GroupKey, person, chosenRole));
        string SelectedRole() => IdentityRole.Choices[Math.Max(0, role.SelectedIndex)];
        internal Task BindPerson() => people.SelectedIndex < 0 ? Task.CompletedTask : Change("bind", groupEntry.section.options.People[people.SelectedIndex].Id, SelectedRole());
        internal bool HasPersonSelected() => people.SelectedIndex >= 0;
        internal Task Detach() => Change("detach");
        internal Task CreatePerson() => Change("create", chosenRole: SelectedRole());
        internal Task ApplyRole() => Change("role", chosenRole: SelectedRole());
    }

    // The page shown enlarged and the snapshot it is drawn from.
    sealed class DetailPreview
    {
        public ArrangementDialog editor = null!;
        public int page;
        public PageArrangementState snapshot = null!;
        public PdfPageArrangementItem? item;
        public double magnification;
        internal bool IsPreviewedItem(PdfPageArrangementItem entry) => entry.SourcePage == page;
        internal Task Render(CancellationToken token, long seq) => editor.LoadDetail(page, magnification, item!, snapshot, token, seq);
    }

    // One mask check box of the enlarged page.
    private sealed partial class DetailMaskCheck
    {
        public DetailPreview preview = null!;
        public CheckBox box = null!;
        public PageTransferMask mask = null!;
    }
}
