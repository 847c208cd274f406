/*
 * Holds the nested helper classes behind MainWindow's outline and page-arrangement dialogs.
 * saveOutline checks the edited outline and compares the source fingerprint before saving on a
 * worker thread, then closes the dialog and can jump to a page. ArrangementDialog runs previews
 * and long operations against shared state: a generation counter, a working flag and cancellation
 * sources linked to lifetime. run cancels and awaits any preview before its work starts, and
 * refreshControls sets each control's enabled state from that shared state. applyIdentity sends
 * its change through run, then either reloads or re-previews the page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using JalriZa.Core;

namespace JalriZa.App;

public sealed partial class MainWindow : Window
{
    sealed partial class OutlineDialog
    {
        internal async Task saveOutline(bool navigate)
        {
            // Ignores repeated calls while a save or other work is already running.
            if (working) return;
            try
            {
                // Runs before items is copied, so that whatever CommitEdit changes is included in
                // the saved value.
                CommitEdit();
                var value = draft with { Items = items };
                value.Validate();
                // The target page is read from the selected item before saving. When navigating
                // with nothing selected, this throws and the error is shown instead of saving.
                int? page = navigate ? items.FirstOrDefault(x => x.Id == selected)?.Page : null;
                if (navigate && page is null) throw new InvalidDataException("請先選取目錄。");
                SetWorking(true);
                error.Text = "";
                // The fingerprint recorded in draft must still match the current source. Otherwise
                // the save is refused, so the outline is never written against a changed document.
                if (await LocalStore.Fingerprint(document.Source, token) != draft.Fingerprint) throw new InvalidDataException("來源已變更，未儲存目錄。請重新開啟文件。");
                token.ThrowIfCancellationRequested();
                // Save runs on the thread pool, and its result replaces draft, so later saves
                // compare against the fingerprint it returns.
                draft = await Task.Run(() => outlineStore.Save(value), token);
                token.ThrowIfCancellationRequested();
                dialog.Hide();
                // Navigates only if the main window still shows the same Job object that this
                // dialog was opened for.
                if (page is int target && ReferenceEquals(document, owner.job)) await owner.Show(target);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Cancellation is swallowed silently. Other failures show a message only while the
                // dialog is still open.
                if (!closed) error.Text = UiOperation.ErrorMessage(ex);
            }
            finally
            {
                if (!closed) SetWorking(false);
            }
        }
    }

    /// <summary>
    /// report can be called from any thread and posts the update to the UI dispatcher. The note
    /// changes only if the dialog is open and its inference still refers to this operation, so
    /// progress from a superseded inference is dropped.
    /// </summary>
    sealed class OutlineProgress
    {
        public CancellationTokenSource operation = null!;
        public OutlineDialog owner = null!;

        internal void report(WorkerProgress p)
        {
            owner.owner.DispatcherQueue.TryEnqueue(() => { if (!owner.closed && ReferenceEquals(owner.inference, this.operation)) owner.note.Text = p.Stage; });
        }
    }

    /// <summary>
    /// withLevel copies an item with its level taken from levels at the same index, so index must
    /// be within levels.
    /// </summary>
    sealed class LevelScope
    {
        public int[] levels = null!;
        public OutlineProgress progress = null!;

        internal OutlineItem withLevel(OutlineItem item, int index) => item with { Level = levels[index] };
    }

    sealed class ProgressStage
    {
        public WorkerProgress progress = null!;
        public OutlineProgress scope = null!;

        /// <summary>
        /// Uses the same staleness check as report but sets note directly, so it has to be called
        /// on the UI thread.
        /// </summary>
        internal void show()
        {
            if (!scope.owner.closed && ReferenceEquals(scope.owner.inference, scope.operation)) scope.owner.note.Text = progress.Stage;
        }
    }

    sealed class OutlineSave
    {
        public DocumentOutline value = null!;
        public OutlineDialog owner = null!;

        internal DocumentOutline save() => owner.outlineStore.Save(value);
    }

    sealed partial class ArrangementDialog
    {
        /// <summary>
        /// These controls are enabled only while idle and after state has loaded.
        /// </summary>
        public List<Control> mutating = null!;
        public bool working;
        public PageArrangementState state = null!;
        public List<Control> choose = null!;
        public TextBox position = null!;
        public List<Control> detailControls = null!;
        /// <summary>
        /// Gives per-control availability tests. Detail controls without an entry are enabled
        /// whenever no work is running.
        /// </summary>
        public Dictionary<Control, Func<bool>> detailAvailability = null!;
        /// <summary>
        /// The source page number being previewed, or null when no page is previewed.
        /// </summary>
        public int? previewing;
        public ComboBox editingMode = null!;
        public CheckBox detailSolid = null!;
        public ArrangementCopiedCanvas detailHost = null!;
        public Button reviewedButton = null!;
        public Grid grid = null!;
        public Button referenceButton = null!;
        public HashSet<int> selected = null!;
        public Job document = null!;
        public TextBlock count = null!;
        public Button copyButton = null!;
        public Button pasteButton = null!;
        public Button cancelButton = null!;
        public Button mergeCancelButton = null!;
        public CancellationTokenSource rendering = null!;
        public Task activeRender = null!;
        /// <summary>
        /// Bumped by every render and run call. A render whose number is no longer current abandons
        /// its work and reports no errors.
        /// </summary>
        public long generation;
        public bool closed;
        /// <summary>
        /// Parent of both the rendering and operation sources, so cancelling it stops previews and
        /// operations alike.
        /// </summary>
        public CancellationTokenSource lifetime = null!;
        public TextBlock error = null!;
        public CancellationTokenSource operation = null!;
        public Task activeOperation = null!;
        public TextBlock statusLine = null!;
        public MainWindow owner = null!;
        public Slider zoom = null!;
        public StackPanel detailPanel = null!;
        public double width;
        public TextBlock detailLabel = null!;
        public StackPanel masksPanel = null!;
        public bool rawPreview;
        public int first;
        public WorkspacePageTarget initialTarget = null!;
        public WorkspacePageTarget nextReference = null!;
        public ContentDialog dialog = null!;
        public ListView mergeList = null!;
        public List<string> mergeSources = null!;
        public Expander mergeQueue = null!;
        public TextBlock mergeProgress = null!;
        public ProgressBar searchableProgress = null!;
        public CheckBox searchableOutput = null!;
        public AssembledDocumentResult createdWork = null!;
        public StackPanel createdWorkActions = null!;

        internal Button addButton(Panel parent, string label, Func<Task> action, bool mutation = false)
        {
            var button = MainWindow.Button(label, action);
            parent.Children.Add(button);
            if (mutation) mutating.Add(button);
            return button;
        }

        /// <summary>
        /// Recomputes every control's enabled state from working, state, selection and previewing.
        /// Call it after any of these changes.
        /// </summary>
        internal void refreshControls()
        {
            foreach (var control in mutating) control.IsEnabled = !working && state is not null;
            foreach (var control in choose) control.IsEnabled = !working;
            position.IsEnabled = !working;
            foreach (var control in detailControls) control.IsEnabled = !working && (!detailAvailability.TryGetValue(control, out var available) || available());
            // True when the previewed page has a Copied entry in the plan.
            var copied = previewing is int current && (state?.Plan.Pages.Any(i => i.SourcePage == current && i.Copied is not null) ?? false);
            editingMode.IsEnabled = !working & copied;
            detailSolid.IsEnabled = !working && previewing.HasValue;
            detailHost.EditingEnabled = !working & copied;
            if (reviewedButton is not null)
                reviewedButton.IsEnabled = !working & copied && state.Plan.Pages.Single(i => i.SourcePage == previewing).Copied.Issues.All(i => i.Resolution != "pending");
            // Page tiles are Borders wrapping StackPanels. Their checkboxes and buttons are locked
            // while working, and drag handles stop dragging.
            foreach (var panel in grid.Children.OfType<Border>().Select(b => b.Child).OfType<StackPanel>())
                foreach (var child in panel.Children)
                {
                    if (child is CheckBox or Microsoft.UI.Xaml.Controls.Button) ((Control)child).IsEnabled = !working;
                    if (child is Grid handle) handle.CanDrag = !working;
                }
            if (referenceButton is not null)
                referenceButton.IsEnabled = !working && selected.Count == 1 && (state?.Plan.Pages.Any(p => selected.Contains(p.SourcePage) && p.Blank is null && p.Copied?.Removed != true && !document.Pages.Any(page => page.Number == p.SourcePage && page.Removed)) ?? false);
            count.Text = $"已選 {selected.Count} 頁";
            if (copyButton is not null) copyButton.IsEnabled = !working && state is not null && selected.Count > 0;
            if (pasteButton is not null)
            {
                pasteButton.IsEnabled = !working && state is not null && arrangementClipboard is not null;
                pasteButton.Content = arrangementClipboard is null ? "貼上頁面" : $"貼上 {arrangementClipboard.Pages.Length} 頁";
            }
            // Cancel buttons follow working directly, the reverse of every other control.
            if (cancelButton is not null) cancelButton.IsEnabled = working;
            if (mergeCancelButton is not null) mergeCancelButton.IsEnabled = working;
        }

        internal void setWorking(bool value)
        {
            working = value;
            // Stops any in-progress gesture on the detail canvas as soon as work begins.
            if (value) detailHost.CancelGesture();
            refreshControls();
        }

        /// <summary>
        /// Cancels the current preview and waits for it to end. Every exception is swallowed here,
        /// because render reports its own errors.
        /// </summary>
        internal async Task stopRendering()
        {
            rendering?.Cancel();
            try
            {
                await activeRender;
            }
            catch (OperationCanceledException) { }
            catch { }
        }

        internal async Task render(Func<CancellationToken, long, Task> draw)
        {
            // For example, if two calls overlap, the first takes seq 5 and the second seq 6. After
            // awaiting stopRendering, the first sees generation 6 and returns without drawing.
            var seq = ++generation;
            await stopRendering();
            // Also skips drawing while run owns the dialog.
            if (closed || seq != generation || working) return;
            rendering?.Dispose();
            // Each preview gets a new source linked to lifetime, and the old one is disposed
            // first.
            rendering = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            activeRender = draw(rendering.Token, seq);
            try
            {
                await activeRender;
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Reports a failure only if this preview is still the latest and the dialog is
                // open.
                if (!closed && seq == generation) error.Text = UiOperation.ErrorMessage(ex);
            }
        }

        /// <summary>
        /// Returns true only if work finished without throwing and the dialog is still open.
        /// Callers use false to decide whether to reload.
        /// </summary>
        internal async Task<bool> run(Func<CancellationToken, Task> work)
        {
            if (working || closed) return false;
            // Invalidates any preview still in flight, so its continuation will not draw or report
            // errors.
            generation++;
            setWorking(true);
            error.Text = "";
            var completed = false;
            operation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            // activeOperation completes when the finally block ends, whatever the outcome.
            // Continuations run asynchronously, so waiters never run inline inside finally.
            var finished = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            activeOperation = finished.Task;
            try
            {
                // Previews and operations never overlap; any preview is stopped before work
                // starts.
                await stopRendering();
                operation.Token.ThrowIfCancellationRequested();
                await work(operation.Token);
                completed = !closed;
            }
            catch (OperationCanceledException)
            {
                if (!closed) error.Text = "已取消，正在重新載入已儲存的狀態。";
            }
            catch (Exception ex)
            {
                if (!closed) error.Text = UiOperation.ErrorMessage(ex);
            }
            finally
            {
                // operation is disposed and cleared, so it exists only while run is executing.
                operation.Dispose();
                operation = null!;
                if (!closed) setWorking(false);
                finished.TrySetResult(true);
            }
            return completed;
        }

        /// <summary>
        /// Applies an identity change to the previewed copied page through the worker, then
        /// re-previews that page. Any failure or cancellation reloads the dialog instead.
        /// </summary>
        internal async Task applyIdentity(int page, int revision, CopiedIdentityOptions options, CopiedIdentityChange change)
        {
            if (working || closed || state is null) return;
            // Rejects a change built against an older state revision or a different page than the
            // one on screen.
            if (state.Revision != revision || previewing != page)
            {
                error.Text = "人物清單已過期，請重新載入。";
                return;
            }
            var completed = await run(async token =>
            {
                // The expected project signature comes from options, so the worker can tell
                // whether the project has changed since the options were read.
                var request = new WorkerRequest("arrangement-identity-apply", document.Source, page, null, null, null, 1600, null, null, null, null, null, null, null, null, null, false, null, null, null, null, null, null, revision, null, null, false, change with { ExpectedProjectSignature = options.ProjectSignature });
                var updated = await owner.worker.Request<PageArrangementState>(request, token);
                // The returned state is kept only while the dialog is open.
                if (!closed) state = updated;
            });
            if (closed) return;
            if (!completed)
            {
                await Refresh();
                return;
            }
            await PreviewPage(page);
        }
    }
}
