using Microsoft.UI.Xaml.Controls;
using JalriZa.Core;

namespace JalriZa.App;

// The captured state of dialogs and rows whose handlers live beside them.
public sealed partial class MainWindow
{
    // The reading-order dialog: the document, the page it opened on and the speech it may run.
    sealed partial class ReadingOrderDialog
    {
        public MainWindow mainWindow = null!;
        public string source = "";
        public int initial;
        public bool closed;
        public CancellationTokenSource cancel = new();
        public ReflowSnapshot snapshot = null!;
        public TextBlock message = null!;
        public ComboBox sections = null!;
        public SystemReadingSpeech speech = null!;
        public Predicate<ReflowSection>? initialSectionMatch;
        public Func<ReflowBlock, bool>? initialBlockMatch;
    }

    // One proposal request of the revision panel: the passage as read, the mode and the language.
    private sealed partial class RevisionProposalRequest
    {
        public RevisionPanel panel = null!;
        public string expectedHash = "", expectedText = "", selectedMode = "", target = "";
        public int offset, length, attempt;
    }

    // A mask row of the review list; its checkbox decides whether the mask applies.
    sealed partial class MaskCard
    {
        public MainWindow owner = null!;
        public Job document = null!;
        public int page;
        public Mask mask = null!;
        public CheckBox check = null!;

        void UpdateMask() => owner.workflow.Edit(document, page, p => p with
        {
            Masks = [.. p.Masks.Select(m => m.Id == mask.Id ? m with { Enabled = check.IsChecked == true, Origin = "manual" } : m)],
            Reviewed = false
        });
    }

    sealed partial class OccurrenceRow
    {
        // An automatic mask leaves its group; in a case the person is chosen again.
        internal async Task SplitFromGroup()
        {
            var owner = groupBody.card.sheet.mainWindow;
            var document = groupBody.card.sheet.document;
            if (document.ProjectId is null) { Review.Split(owner.workflow, document, page, mask.Id); owner.Draw(); return; }
            await owner.Show(page);
            await owner.AssignIdentity(mask, null);
        }
    }

    // The chosen end of the selected reference is checked against the original, then opened.
    private sealed partial class ReferencePick
    {
        internal async Task ResolveAsync()
        {
            if (owner.SelectedReference() is not { } reference) return;
            var hit = await owner.filterState.window.ReferenceRequest<CaseSearchHit>(owner.filterState.project, new("resolve", owner.snapshot?.Revision, Id: reference.Id, Side: side), owner.token);
            if (owner.closed) return;
            owner.jump = hit; owner.next = "jump";
        }
    }

    private sealed partial class ScanProgress
    {
        internal void Report(int done, int total) => message($"已匯入 {done}／{total} 頁…");
    }

    // One load of the revision dialog: the draft, and in whole-file scope the saved suggestions.
    sealed class RevisionLoad
    {
        public RevisionDialog revisionDialog = null!;
        public bool whole;
        public string selectedMode = "", target = "";
        public Settings configured = null!;

        // The hit the dialog opened with is checked on the first load only; a failed read of the
        // saved suggestions leaves the draft loaded and says so.
        internal async Task<(RevisionDraftReply, RevisionBatchOutput, string)> LoadAsync(CancellationToken token)
        {
            var value = await revisionDialog.mainWindow.worker.Request<RevisionDraftReply>(new WorkerRequest("document-revision-draft", revisionDialog.source, revisionDialog.position,
                WritingDraft: new RevisionDraftCommand("show", revisionDialog.firstLoad ? revisionDialog.initialHit?.Fingerprint : null)), token, null, TimeSpan.FromMinutes(5));
            if (revisionDialog.firstLoad && revisionDialog.initialHit is not null) OfficeRevisionSelection.ValidateHit(revisionDialog.initialHit, value.Draft.Fingerprint, value.Position, value.Original);
            RevisionBatchOutput saved = null!;
            string warning = null!;
            if (whole)
            {
                try { saved = await revisionDialog.RequestBatchesAsync(value.Draft.Fingerprint, selectedMode, target, configured, token); }
                catch (OperationCanceledException) { throw; }
                catch (Exception error) { warning = "已載入草稿；讀取已保存建議未完成：" + UiOperation.ErrorMessage(error) + "。可按開始全文處理準備模型或接續。"; }
            }
            return (value, saved, warning);
        }
    }

    // Ctrl+Z and Ctrl+Y of the reference list; a focused text box keeps its own undo.
    sealed class ReferenceShortcut
    {
        public ReferenceDialog referenceDialog = null!;
        public string action = "";

        internal async void ShortcutInvoked(Microsoft.UI.Xaml.Input.KeyboardAccelerator sender, Microsoft.UI.Xaml.Input.KeyboardAcceleratorInvokedEventArgs args)
        {
            if (Microsoft.UI.Xaml.Input.FocusManager.GetFocusedElement(referenceDialog.dialog.XamlRoot) is TextBox) return;
            args.Handled = true;
            await referenceDialog.ApplyAsync(action);
        }
    }
}
