/*
 * Carries out the page arrangement dialog's commands: queuing PDFs to merge, copying and pasting
 * pages, rotating, paging through tiles, editing copied-page regions, exporting or splitting
 * selected pages, building an arranged document or resumable work, keyboard undo and redo, and
 * closing. Most commands first save the current state as `prior`, then pass its Revision, and
 * often its Plan, to `owner.worker` inside `run`, whose bool result decides between refreshing and
 * `ReloadAfterFailure`. Each await may outlast the dialog, so the code checks `closed` again
 * before it touches any control. `ClosedArrangement` sets that flag and cancels the lifetime,
 * rendering and operation tokens.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Dispatching;
using Microsoft.Windows.ApplicationModel.Resources;
using JalriZa.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage.Streams;
using Windows.Storage;
using Windows.System;
using Windows.UI.Core;
using WinRT.Interop;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Windows.Storage.Pickers;
using Windows.ApplicationModel.DataTransfer;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using System.Runtime.CompilerServices;
using Windows.Media.Capture;
namespace JalriZa.App;

public sealed partial class MainWindow : Window
{
    // The page arrangement dialog's own steps, on the dialog's state.
    sealed partial class ArrangementDialog
    {
    internal async Task AccumulateAsync()
    {
        // Does nothing while no arrangement state is loaded or another operation is working.
        if (state == null | working) return;
        FileOpenPicker picker = new();
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(owner));
        picker.FileTypeFilter.Add(".pdf");
        var files = await picker.PickMultipleFilesAsync();
        // The dialog may have closed while the picker was open, so it stops here before touching
        // any control.
        if (closed) return;
        // The cap covers queued and newly picked files together: 95 queued plus 6 picked is 101,
        // so the whole pick is rejected and nothing is added.
        if (mergeSources.Count + files.Count > 100) { error.Text = "一次最多加入100份 PDF。"; return; }
        mergeSources.AddRange(files.Select(f => f.Path)); RefreshMergeList(); mergeQueue.IsExpanded = true;
    }

    internal async Task CopyArrangementPages()
    {
        if (state == null || selected.Count == 0) return;
        // The state and selection are saved before awaiting, so changes made during the request do
        // not alter what gets copied.
        var prior = state; var ids = selected.ToArray();
        var copySucceeded = await run(async token =>
        {
            // The bundle is built from the saved revision and passes `Validate` before it can
            // replace the clipboard, and only while the dialog is still open.
            var copied = await owner.worker.Request<PageTransferBundle>(new("arrangement-copy", document.Source, ArrangementRevision: prior.Revision, Pages: ids), token);
            copied.Validate(); if (!closed) arrangementClipboard = copied;
        });
        if (closed) return; refreshControls();
        if (copySucceeded) { await RefreshSelectedPreview(); statusLine.Text = $"已複製 {ids.Length} 頁，可切換文件後貼上。"; }
        else await ReloadAfterFailure();
    }

    internal async Task PasteArrangementPages()
    {
        if (state == null || arrangementClipboard == null) return; int? before;
        // An insertion point that cannot be worked out shows its error and ends the paste before
        // any worker request is sent.
        try { before = InsertionPoint(true); } catch (Exception exception) { error.Text = UiOperation.ErrorMessage(exception); return; }
        var prior = state; var bundle = arrangementClipboard;
        // The paste runs inside `Resume`, and its callback uses the Plan and Revision of the
        // `saved` state it receives rather than those of `prior`.
        var pasted = await run(token => Resume(new("arrangement-resume", document.Source, TransferBundle: bundle, Arrangement: prior.Plan, ArrangementRevision: prior.Revision), async saved =>
        {
            var pastedIds = await owner.worker.Request<int[]>(new("arrangement-paste", document.Source, ArrangementBefore: before, TransferBundle: bundle, Arrangement: saved.Plan, ArrangementRevision: saved.Revision), token);
            // The state is reloaded after the paste so the new selection below is checked against
            // the plan that now holds the pasted pages.
            state = await owner.worker.Request<PageArrangementState>(new("pages", document.Source), token);
            // The pasted pages are checked against the freshly reloaded state, not the one captured
            // before the paste. Ids that match no copied page are dropped, so the selection may
            // hold fewer pages than were pasted.
            selected = pastedIds.Where(page => state.Plan.Pages.Any(item => item.SourcePage == page && item.Copied is not null)).ToHashSet();
        }));
        if (!closed)
        {
            refreshControls(); if (pasted) await RefreshSelectedPreview(); else await ReloadAfterFailure();
        }
    }

    /// <summary>
    /// Clockwise maps to the right turn and counterclockwise to the left.
    /// </summary>
    Task RotateClockwise() => RotateRight();
    Task RotateCounterclockwise() => RotateLeft();

    /// <summary>
    /// Steps back one page of ten tiles and never goes below the first tile.
    /// </summary>
    internal async Task PrevTiles() { first = Math.Max(0, first - 10); await RefreshSelectedPreview(); }
    /// <summary>
    /// The last start is the final index rounded down to a multiple of ten: 23 pages give 22 / 10 *
    /// 10 = 20, so the start never passes 20. With no pages, -1 / 10 truncates to 0.
    /// </summary>
    internal async Task NextTiles() { if (state != null) first = Math.Min((state.Plan.Pages.Length - 1) / 10 * 10, first + 10); await RefreshSelectedPreview(); }
    Task MovePages() => Save(p => JalriZa.Core.PageArrangementEditing.Move(p, selected, null));
    internal void Zoom(object _, RangeBaseValueChangedEventArgs _1)
    { detailHost.CancelGesture(); detailHost.Resize((width - 20) * zoom.Value, 340 * zoom.Value); }

    internal async Task ActiveCopiedRegion(Box bounds, bool remove)
    {
        // Acts only on the page being previewed, and only when the current plan shows it as a
        // copied page. The `!= true` test also returns when `state` is null.
        if (working || closed || previewing is not { } page || state?.Plan.Pages.Any(item => item.SourcePage == page && item.Copied != null) != true) return;
        // `remove` selects between dropping enclosed regions and adding a mask over `bounds`.
        await Save(p => remove ? JalriZa.Core.CopiedPageEditing.RemoveEnclosed(p, page, bounds) : JalriZa.Core.CopiedPageEditing.AddMask(p, page, bounds));
    }

    internal void PageSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        detailHost.CancelGesture();
        // The detail host's mode follows the editing mode list, and any mode past the first clears
        // the solid option.
        detailHost.Mode = editingMode.SelectedIndex;
        if (editingMode.SelectedIndex > 0 && detailSolid.IsChecked == true) detailSolid.IsChecked = false;
    }

    internal async void rawPreviewChecked(object _, RoutedEventArgs _1)
    {
        // The flag check makes a repeated check event do nothing. Otherwise the current page is
        // rendered again in raw mode.
        if (rawPreview || working || closed) return;
        detailHost.CancelGesture(); rawPreview = true;
        if (previewing is { } page) await PreviewPage(page);
    }

    internal async void rawPreviewUnchecked(object _, RoutedEventArgs _1)
    {
        if (!rawPreview || working || closed) return;
        detailHost.CancelGesture(); rawPreview = false;
        if (previewing is { } page) await PreviewPage(page);
    }
    internal Task AddBlank() => Save(p => JalriZa.Core.PageArrangementEditing.InsertBlank(p, InsertionPoint(false), null));
    internal Task DeleteInserted() => Save(p => JalriZa.Core.PageArrangementEditing.RemoveInserted(p, selected));
    async Task ExportPages(bool split, bool searchable = false)
    {
        if (state == null || working) return;
        if (selected.Count == 0) { error.Text = "請先勾選要另存的頁面。"; return; }
        var prior = state; var ids = selected.ToArray();
        // The output folder sits beside the source, named with the first 8 hex digits of a new
        // Guid, so repeated exports go to separate folders.
        var folder = Path.Combine(Path.GetDirectoryName(document.Source)!, Path.GetFileNameWithoutExtension(document.Source) + "_拆分_" + Guid.NewGuid().ToString("N")[..8]);
        var saved = await run(async token =>
        {
            // A split goes either through the searchable workspace request, which also carries
            // settings, the job and the plan, or through the plain split. Otherwise a plain export
            // of the chosen pages is sent. Only searchable runs get the 90-minute timeout.
            await owner.worker.Request<ExportSet>(split ? new WorkerRequest(searchable ? "workspace-searchable-split" : "arrangement-export-split", document.Source, Settings: searchable ? owner.store.LoadSettings() : null, Job: searchable ? document : null, ArrangementRevision: prior.Revision, Arrangement: searchable ? prior.Plan : null, Pages: ids, Output: folder) : new("arrangement-export", document.Source, ArrangementRevision: prior.Revision, Pages: ids, Output: folder), token, p =>
            {
                if (!closed)
                {
                    statusLine.Text = p.Total > 0 ? $"{p.Stage} · {p.Completed}/{p.Total}" : p.Stage;
                    // A total of zero or less shows an indeterminate bar. Otherwise the bar shows
                    // the clamped fraction, for example 3 of 12 gives 0.25.
                    searchableProgress.IsIndeterminate = p.Total <= 0; searchableProgress.Value = p.Total > 0 ? Math.Clamp((double)p.Completed / p.Total, 0, 1) : 0;
                }
            }, timeout: searchable ? TimeSpan.FromMinutes(90) : null);
        });
        if (!closed)
        {
            // The progress bar is hidden whether the export succeeded or failed.
            searchableProgress.Visibility = Visibility.Collapsed;
            if (!saved) await ReloadAfterFailure();
        }
    }

    internal Task ExportSelectedPages() => ExportPages(false, searchableOutput.IsChecked == true);
    internal Task SplitPages() => ExportPages(true, searchableOutput.IsChecked == true);
    internal async Task CreateArrangedWork()
    {
        if (state == null) return;
        var prior = state;
        var succeeded = await run(async token =>
        {
            // The whole current plan is assembled under a two-minute timeout, and progress always
            // shows as Completed/Total.
            var result = await owner.worker.Request<AssembledDocumentResult>(new("arrangement-create-work", document.Source, ArrangementRevision: prior.Revision, Arrangement: prior.Plan), token, p =>
            {
                if (!closed) statusLine.Text = $"{p.Stage} · {p.Completed}/{p.Total}";
            }, timeout: TimeSpan.FromMinutes(2));
            if (!closed)
            {
                createdWork = result;
                statusLine.Text = result.Message + (result.Archive?.Warning is { } warning ? "\n" + warning : "");
            }
        });
        if (closed) return;
        // The dialog hides only when the run succeeded and a result was stored, which happens only
        // if the dialog was still open.
        if (succeeded && createdWork != null)
        {
            dialog.Hide();
            return;
        }

        await ReloadAfterFailure();
    }
    async Task CreateArrangementResumables(bool split)
    {
        if (state == null || working) return;
        if (selected.Count == 0) { error.Text = "請先勾選要建立接續工作的頁面。"; return; }
        var prior = state; var ids = selected.ToArray();
        // Buttons left by an earlier run are cleared before new resumable documents are created.
        createdWorkActions.Children.Clear();
        var folder = Path.Combine(Path.GetDirectoryName(document.Source)!, Path.GetFileNameWithoutExtension(document.Source) + "_接續工作_" + Guid.NewGuid().ToString("N")[..8]);
        var created = await run(token => CreateArrangementResumableDocuments(prior, ids, folder, split, token));
        if (!closed && !created)
        {
            await ReloadAfterFailure();
        }
    }

    internal Task CreateArrangementResumable() => CreateArrangementResumables(false);
    internal Task CreateArrangementResumableSplit() => CreateArrangementResumables(true);

    internal async Task RevealArrangedDocument()
    {
        if (state == null) return;
        var prior = state;
        var succeeded = await run(async token =>
        {
            // Exports the whole current plan, with no page list, then shows the status and reveals
            // the resulting path.
            var result = await owner.worker.Request<ArrangementExport>(new("arrangement-export", document.Source, Arrangement: prior.Plan, ArrangementRevision: prior.Revision), token);
            if (!closed)
            {
                statusLine.Text = result.Message + (result.Archive?.Warning is { } warning ? "\n" + warning : "");
                Reveal(result.Path);
            }
        });
        if (!closed && !succeeded) await ReloadAfterFailure();
    }

    internal async void Undo(object _, KeyRoutedEventArgs e)
    {
        // Keys are ignored while a text box has focus, so its own undo keeps working.
        if (FocusManager.GetFocusedElement(owner.root.XamlRoot) is TextBox) return;
        var menu = (InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control) & CoreVirtualKeyStates.Down) != 0;
        // Ctrl+Z undoes and Ctrl+Y redoes. The key is marked handled so it is not processed
        // further.
        if (menu && e.Key is VirtualKey.Z or VirtualKey.Y)
        {
            e.Handled = true;
            await ApplyArrangement(e.Key == VirtualKey.Z ? "undo" : "redo");
        }
    }
    /// <summary>
    /// Closing cancels any operation still running. The `closed` flag is set only in the Closed
    /// handler.
    /// </summary>
    internal void CloseArrangement(ContentDialog _, ContentDialogClosingEventArgs _1) => operation?.Cancel();
    /// <summary>
    /// Once closed, `closed` makes pending continuations skip their UI updates, and each
    /// outstanding token is cancelled.
    /// </summary>
    internal void ClosedArrangement(ContentDialog _, ContentDialogClosedEventArgs _1)
    { closed = true; detailHost.CancelGesture(); lifetime.Cancel(); rendering?.Cancel(); operation?.Cancel(); }
    async void ArrangementClosed(object _, RoutedEventArgs _1) => await Retire();
    }
}
