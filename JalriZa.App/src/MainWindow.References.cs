/*
 * Creates a case reference in two steps. A dialog loads the source text through
 * ReferenceCapture.Load and lets the person capture a passage, and then the reference is named in
 * the metadata editor. The case is chosen before the dialog opens, and the dialog's outcome is
 * used only after any load still running has finished.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using JalriZa.Core;

namespace JalriZa.App;

// A case reference started from a workspace page or an extracted table: the quoted text is
// captured first, then named in the reference editor.
public sealed partial class MainWindow
{
    /// <summary>
    /// A workspace page is referenced through its own fingerprint and has no table.
    /// </summary>
    Task CreateWorkspaceReference(WorkspacePageTarget target) => CreateSourceReference(target.Fingerprint, target, null);

    async Task CreateSourceReference(string fingerprint, WorkspacePageTarget? target, CaseReferenceTableSelection? table)
    {
        var capture = new ReferenceCapture
        {
            owner = this, fingerprint = fingerprint, target = target!, table = table!, units = [], lifetime = new(),
            text = new TextBox { IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 120, MaxHeight = 260 },
            candidates = new ComboBox { Header = "引用來源", HorizontalAlignment = HorizontalAlignment.Stretch },
            count = Copy("", 12), source = Copy("", 12), message = Copy("", 12), rangeNote = Copy("", 12),
        };
        var cases = new Projects(store).Snapshot();
        // The open case is used when it holds the document; otherwise the first case that does.
        capture.project = (cases.FirstOrDefault(p => p.Id == activeProject && capture.ContainsDocument(p)) ?? cases.FirstOrDefault(capture.ContainsDocument))?.Id!;
        // Without a case that holds the document there is nothing to attach the reference to, so
        // no dialog opens.
        if (capture.project is null) { await ShowInfo("案件引用", "這份文件尚未加入案件，請先在案件工作區加入後再建立引用。"); return; }
        var panel = new StackPanel { Spacing = 8, Children = { Copy("選取要引用的原文，再按「下一步」命名這則引用。", 12), capture.candidates, capture.source, capture.text, capture.count, capture.rangeNote, capture.message } };
        // The scroll area is 170 less than the main window's height, but at least 200: a height of
        // 900 gives 730, and 300 gives 200.
        capture.dialog = new ContentDialog { XamlRoot = root.XamlRoot, Title = "建立案件引用", Content = new ScrollViewer { Content = panel, MaxHeight = Math.Max(200, root.ActualHeight - 170) }, PrimaryButtonText = "下一步", CloseButtonText = "取消" };
        capture.candidates.SelectionChanged += capture.CandidateChanged;
        capture.text.SelectionChanged += capture.TextSelectionChanged;
        capture.dialog.Opened += capture.Opened;
        capture.dialog.PrimaryButtonClick += capture.CaptureClick;
        capture.dialog.Closing += capture.Closing;
        capture.dialog.Closed += capture.Closed;
        try
        {
            await capture.dialog.ShowAsync();
            // Waits for a load that is still running after the dialog closed, so nothing continues
            // while it runs.
            if (capture.loading is { } loading) await loading;
            // Without a captured anchor, or once the main window has closed, no reference is made.
            if (capture.anchor is null || windowClosed) return;
            // The journal is read just before naming, so the metadata editor receives the case's
            // current revision.
            var journal = await ReferenceRequest<CaseReferenceJournal>(capture.project, new("list"), CancellationToken.None);
            await EditReferenceMetadata(capture.project, target!, capture.anchor, table!, journal.Revision, null);
        }
        finally { capture.lifetime.Dispose(); }
    }

    private sealed partial class ReferenceCapture
    {
        // A workspace page gives one text unit; a table gives one per table it holds.
        internal async Task Load()
        {
            running = true; UpdateState();
            message.Text = "正在讀取原文…";
            try
            {
                // A workspace page asks for one unit and wraps it in an array; a table asks for
                // all its units in one request.
                units = table is null
                    ? [await owner.ReferenceRequest<CaseReferenceUnit>(project, new("workspace-source", null, null, null, null, target), lifetime.Token)]
                    : await owner.ReferenceRequest<CaseReferenceUnit[]>(project, new("table-sources", null, null, null, null, null, table), lifetime.Token);
                if (closed) return;
                // Each candidate reads as "file name · location", in the order of units.
                candidates.ItemsSource = units.Select(u => Path.GetFileName(u.Source) + " · " + u.Location).ToArray();
                message.Text = units.Length == 0 ? "沒有可引用的文字。" : "";
            }
            catch (Exception failure) { if (!closed) message.Text = UiOperation.ErrorMessage(failure); }
            finally { running = false; }
            if (closed) return;
            // The first unit is selected when there is one; otherwise -1 leaves nothing selected,
            // and ShowUnit receives -1.
            candidates.SelectedIndex = units.Length > 0 ? 0 : -1;
            ShowUnit(candidates.SelectedIndex);
        }
    }
}
