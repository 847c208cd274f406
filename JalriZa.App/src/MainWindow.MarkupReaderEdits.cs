/*
 * Keeps the annotation list, its detail fields and the page reader in step, and turns user actions
 * into draft changes passed to Commit. A list selection change reaches Picked, which calls Detail
 * to fill the fields, redraw outlines through Render and refresh the commands. Filter rebuilds the
 * rows and restores the selection while the filtering flag makes Picked ignore the events this
 * raises. Edits treat original annotations, which become PdfSourceAnnotationEdit records, apart
 * from locally added replies, which PdfMarkupReplies.NewID recognises and which are upserted or
 * removed. Reply and Save share the busy flag, and the closed flag stops UI updates once the
 * window has closed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using JalriZa.Core;
using Windows.System;
using WinRT.Interop;

namespace JalriZa.App;

public sealed partial class MainWindow : Window
{
    private sealed partial class MarkupReaderController
    {
        // Outline the selected annotations on their pages, clipped to the page bounds.
        void Render()
        {
            List<PdfMarkupItem> marks = [];
            foreach (PdfAnnotationListRow row in list.SelectedItems.Cast<PdfAnnotationListRow>())
            {
                PdfAnnotationItem item = row.Item;
                // An annotation is outlined only if its rectangle has exactly four finite numbers.
                if (item == null || item.Rect.Length != 4 || item.Rect.Any(v => !double.IsFinite(v))) continue;
                PdfMarkupPage page = reader.CachedPage(item.Page);
                if (page == null) continue;
                double[] bounds = PdfReviewInteraction.Bounds(page.Transform);
                double[] rect = item.Rect;
                // Intersects the rectangle with the page bounds; for example rect [-10,0,50,40]
                // with bounds [0,0,600,800] gives [0,0,50,40].
                double[] clipped = [Math.Max(rect[0], bounds[0]), Math.Max(rect[1], bounds[1]),
                    Math.Min(rect[2], bounds[2]), Math.Min(rect[3], bounds[3])];
                // Keeps the outline only when the clipped box has positive width and height, so an
                // annotation lying wholly off the page adds nothing.
                if (!(clipped[2] <= clipped[0]) && !(clipped[3] <= clipped[1]))
                    marks.Add(new PdfMarkupItem(Guid.NewGuid().ToString(), item.Page, "rectangle", clipped,
                        [0, .5, 1], .3, 1, null, null, null, null, null, null, null));
            }
            reader.ClearSelection();
            // Passes the outlines for the whole current selection, which is an empty array when no
            // row qualifies.
            reader.Highlight(marks.ToArray());
        }

        void Detail()
        {
            PdfAnnotationItem item = SelectedItem();
            // The parent is found in the index by the selected item's ReplyTo id.
            PdfAnnotationItem parent = markup.index.Items.FirstOrDefault(i => i.Id == item?.ReplyTo);
            // Summaries over 80 UTF-16 chars are cut to their first 80 runes, so a surrogate pair
            // is never split, and an ellipsis is added.
            parentText.Text = parent == null ? "" : "回覆對象：" + (parent.SummaryText.Length > 80
                ? string.Concat(parent.SummaryText.EnumerateRunes().Take(80)) + "…"
                : parent.SummaryText);
            parentButton.Visibility = parent == null ? Visibility.Collapsed : Visibility.Visible;
            // Falls back to a default label when the item gives no ParentActionTitle.
            parentButton.Content = item?.ParentActionTitle ?? "查看所回覆的批註";
            contents.Text = item?.Text ?? "";
            author.Text = item?.Author ?? "";
            subject.Text = item?.Subject ?? "";
            Render();
            UpdateCommands();
        }

        void Filter(string[] choose = null, bool reloadFields = false)
        {
            // Ids to re-select after rebuilding: the given ones, or else the current selection,
            // compared ordinally.
            HashSet<string> ids = (choose ?? SelectedIDs()).ToHashSet(StringComparer.Ordinal);
            // Replacing ItemsSource and adding selected rows raise selection events; with this
            // flag set, Picked ignores them, so Detail runs at most once, below.
            filtering = true;
            try
            {
                // Rows without an Item are dropped, which lets the selection step and Select read
                // r.Item.Id without a null check.
                rows = PdfAnnotationList.Make(markup.index, search.Text, "", hidden.IsChecked == true, true, null, false)
                    .Rows.Where(r => r.Item != null).ToArray();
                list.ItemsSource = rows;
                // Ids not among the filtered rows are simply left unselected.
                foreach (PdfAnnotationListRow row in rows.Where(r => ids.Contains(r.Item.Id)))
                    list.SelectedItems.Add(row);
            }
            finally { filtering = false; }
            // Only with reloadFields are the detail fields refilled; otherwise text typed into
            // them stays and only the commands refresh.
            if (reloadFields) Detail();
            else UpdateCommands();
        }

        void Picked(object s, SelectionChangedEventArgs e)
        {
            if (filtering) return;
            Detail();
            PdfAnnotationItem item = SelectedItem();
            // Each pick also moves the reader to the page of the chosen item.
            if (item != null) reader.Jump(item.Page, false);
        }
        void Search(object s, TextChangedEventArgs e)
        {
            string[] old = SelectedIDs();
            Filter();
            // Detail runs only if the search changed the selection, so edits in progress survive a
            // search that keeps the same rows selected.
            if (!SelectedIDs().SequenceEqual(old)) Detail();
        }
        void ToggleHidden(object s, RoutedEventArgs e) { Filter(); Detail(); }
        void Reload(object s, RoutedEventArgs e) { Filter(); Detail(); }
        void ShowRoot(object s, RoutedEventArgs e)
        {
            PdfAnnotationItem item = SelectedItem();
            // Binds id only when the selected item has a non-null ReplyTo.
            if (item?.ReplyTo is not { } id) return;
            // The search and hidden boxes are reset before filtering, so the rows are rebuilt from
            // those settings with only the parent id chosen.
            search.Text = "";
            hidden.IsChecked = true;
            Filter([id], true);
            // SelectedItem now gives the parent only if its row was present and got selected.
            PdfAnnotationItem parent = SelectedItem();
            if (parent != null) reader.Jump(parent.Page, false);
        }
        void Select(object sender, RoutedEventArgs e)
            => Filter(rows.Select(r => r.Item.Id).ToArray(), true);
        void SelectConversation(object sender, RoutedEventArgs e)
        {
            PdfAnnotationItem item = SelectedItem();
            if (item == null) return;
            // Conversations may be null, in which case nothing is selected.
            PdfAnnotationConversation conversation = markup.index.Conversations?.FirstOrDefault(v =>
                v.ItemIDs.Contains(item.Id));
            if (conversation == null) return;
            // Conversations above 5,000 items are refused with a note instead of being selected.
            if (conversation.ItemIDs.Length > 5000)
            { note.Text = "此組超過單次5,000則上限，請分批選取。"; return; }
            search.Text = "";
            hidden.IsChecked = true;
            Filter(conversation.ItemIDs, true);
        }
        async void Apply(object sender, RoutedEventArgs e)
        {
            PdfAnnotationItem parent = SelectedItem();
            if (parent == null) return;
            // A non-null result marks the parent as a locally added reply, which exists only in
            // the draft.
            string added = PdfMarkupReplies.NewID(parent.Id);
            if (added != null)
            {
                // A locally-authored reply is upserted wholesale; there is no
                // on-disk original to patch.
                PdfMarkupItem reply = markup.draft.Items.Single(i => i.Id == added) with
                {
                    Contents = string.IsNullOrWhiteSpace(contents.Text) ? null : contents.Text,
                    Author = string.IsNullOrWhiteSpace(author.Text) ? null : author.Text
                };
                await Commit("edit", upserts: [reply]);
                return;
            }
            // Single throws if the id is missing from the original set or appears there twice.
            PdfAnnotationItem prior = markup.original.Items.Single(i => i.Id == parent.Id);
            // Contents from the field are used only for writable comments; otherwise the parent's
            // own text is kept.
            string text = IsWritableComment(parent) ? contents.Text : parent.Text;
            // Each field is null when it equals the original, so the edit records only real
            // changes; changing just the author gives (null, newAuthor, null).
            PdfSourceAnnotationEdit edit = new(parent.Id, parent.Kind, false,
                text == prior.Text ? null : text,
                author.Text == prior.Author ? null : author.Text,
                subject.Text == prior.Subject ? null : subject.Text);
            if (edit.Contents == null && edit.Author == null && edit.Subject == null)
            {
                // Fields changed away and back to the original: drop any
                // field edit already recorded for this id.
                if (markup.draft.SourceEdits.Any(v => v.Id == parent.Id))
                    await Commit("edit", reverting: [parent.Id]);
                else note.Text = "內容沒有變更。";
                return;
            }
            await Commit("edit", [edit]);
        }
        async void RestoreOriginalText(object sender, RoutedEventArgs e)
        {
            PdfAnnotationItem item = SelectedItem();
            // Reverting drops any recorded edit for the selected id, returning it to the original.
            if (item != null) await Commit("edit", reverting: [item.Id]);
        }
        // Delete every selected annotation: original ones through a deleting
        // source edit, locally-added replies by removing them from the draft.
        async void DeleteSelected(object sender, RoutedEventArgs e)
        {
            HashSet<string> ids = SelectedIDs().ToHashSet();
            if (ids.Count == 0) return;
            // One commit splits the selection: original ids become deleting edits with the flag
            // true, and ids NewID maps become draft removals; one original plus one reply gives
            // one edit and one removal.
            await Commit("edit",
                edits: markup.index.Items
                    .Where(i => ids.Contains(i.Id) && PdfMarkupReplies.NewID(i.Id) == null)
                    .Select(i => new PdfSourceAnnotationEdit(i.Id, i.Kind, true, null, null, null)).ToArray(),
                removing: ids.Select(PdfMarkupReplies.NewID).OfType<string>().ToArray());
        }
        void Edited(object sender, TextChangedEventArgs e) => UpdateCommands();
        // Add a reply note beside the selected annotation on its page.
        async void Reply(object sender, RoutedEventArgs e)
        {
            // Guards against a second reply while the page fetch is still pending.
            if (busy) return;
            PdfAnnotationItem parent = SelectedItem();
            if (parent == null) return;
            busy = true; UpdateCommands();
            PdfMarkupItem staged = null;
            try
            {
                // Uses the cached page when there is one, otherwise asks the worker for it under
                // the markup cancellation token.
                PdfMarkupPage page = reader.CachedPage(parent.Page) ?? await markup.owner!.worker.Request<PdfMarkupPage>(
                    new WorkerRequest("pdf-markup-page", markup.source, parent.Page, null, null, null, 100,
                        null, null, null, null, null, null, null, null, null, false,
                        null, null, null, null, null, null, null, null, null, false,
                        null, null, null, null, null, null, null, null, markup.hash,
                        null, null, null, null, null, null, null, null, null, null, false,
                        null, null, null, null, null, null, null, null, null, true,
                        null, null, null, null, null, null, null, null, null, null, null, null, false),
                    markup.token, null, null, null);
                double[] bounds = PdfReviewInteraction.Bounds(page.Transform);
                // The 24-by-24 note must fit on the page in both directions.
                if (bounds[2] - bounds[0] < 24 || bounds[3] - bounds[1] < 24)
                    throw new InvalidDataException("頁面太小，無法放置回覆便箋。");
                double[] anchor = parent.Rect;
                bool plotted = anchor.Length == 4 && anchor.All(double.IsFinite);
                // Puts the note 4 units right of the anchor, clamped inside the page; an anchor
                // right edge of 590 in bounds [0,0,600,800] gives 594, clamped to 576. Without a
                // usable rectangle it goes at the bounds' lower corner.
                double x = Math.Clamp(plotted ? anchor[2] + 4 : bounds[0], bounds[0], bounds[2] - 24);
                double y = Math.Clamp(plotted ? anchor[1] : bounds[1], bounds[1], bounds[3] - 24);
                // The reply target is "source:" plus the id for an original parent, or the draft
                // id unchanged for a local reply.
                staged = new(Guid.NewGuid().ToString(), parent.Page, "note",
                    [x, y, x + 24, y + 24], [1, 1, 0], .35, 1.5, null, replyText.Text,
                    string.IsNullOrWhiteSpace(replyAuthor.Text) ? null : replyAuthor.Text, null, null,
                    PdfMarkupReplies.NewID(parent.Id) == null
                        ? "source:" + parent.Id : parent.Id, null);
                // Validation failures fall into the catch below and become a note, so nothing is
                // committed.
                staged.Validate();
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { staged = null; if (!closed) { note.Text = ProcessingErrors.Describe(ex); } }
            finally { busy = false; if (!closed) UpdateCommands(); }
            // Commit runs after busy is cleared and only if staging worked, then focuses the new
            // note.
            if (staged != null && !closed)
                await Commit("edit", upserts: [staged], focus: "new:" + staged.Id);
        }

        async void Undo(object sender, RoutedEventArgs e) => await Commit("undo");
        async void Redo(object sender, RoutedEventArgs e) => await Commit("redo");
        async void Save(object sender, RoutedEventArgs e)
        {
            if (busy) return;
            busy = true;
            UpdateCommands();
            PdfMarkupDraft saved = markup.draft;
            try
            {
                // The request carries the draft's items and source edits with the source hash.
                PdfMarkupRequest request = new(markup.hash, saved.Items, null, saved.SourceEdits);
                PdfMarkupResult result = await markup.owner!.worker.Request<PdfMarkupResult>(
                    new WorkerRequest("pdf-markup", markup.source, 0, null, null, null, 1600,
                        null, null, null, null, null, null, null, null, null, false,
                        null, null, null, null, null, null, null, null, null, false,
                        null, null, null, null, null, null, null, null, null,
                        null, null, null, null, null, null, null, null, null, null, false,
                        null, null, null, request, null, null, null, null, null, true,
                        null, null, null, null, null, null, null, null, null, null, null, null, false),
                    markup.token, null, null, null);
                // Shows the saved copy's path and reveals it.
                if (!closed) { note.Text = $"已另存批註副本（尚未去識別化）：{result.Path}"; Reveal(result.Path); }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { if (!closed) note.Text = ProcessingErrors.Describe(ex); }
            finally { busy = false; if (!closed) UpdateCommands(); }
        }

        /// <summary>
        /// Reader page numbers are zero-based; Prev and Next pass number ± 1 without a range check
        /// here.
        /// </summary>
        void Prev(object s, RoutedEventArgs e) => reader.Jump(number - 1, false);
        void Next(object s, RoutedEventArgs e) => reader.Jump(number + 1, false);
        void Go(object s, RoutedEventArgs e)
        {
            // Accepts 1 to Pages inclusive and converts to the reader's zero-based numbering.
            if (int.TryParse(jump.Text, out int page) && page >= 1 && page <= markup.original.Pages)
                reader.Jump(page - 1, false);
            else note.Text = $"請輸入1至{markup.original.Pages}的頁碼。";
        }
        /// <summary>
        /// Uses the reciprocal of the zoom-in factor, so zooming out then in gives back the same
        /// scale.
        /// </summary>
        void ZoomOutClick(object s, RoutedEventArgs e) => reader.Zoom(1 / 1.25);
        void ZoomInClick(object s, RoutedEventArgs e) => reader.Zoom(1.25);
        void Fit(object s, RoutedEventArgs e) => reader.Fit();
        /// <summary>
        /// Render skips pages not yet cached, so outlines are redrawn as each page finishes
        /// drawing.
        /// </summary>
        void PageDrawn(PdfMarkupPage page) { if (!closed) Render(); }
        void PageChanged(int number) { this.number = number; UpdateCommands(); }
        /// <summary>
        /// Status messages are held back while busy so they do not overwrite the Reply or Save
        /// outcome.
        /// </summary>
        void Status(string message) { if (!closed && !busy) note.Text = message; }

        void Closed(object s, WindowEventArgs e)
        {
            // Setting closed first stops pending async handlers from touching the UI; then the
            // reader is disposed, work is cancelled and anyone awaiting done is released, with
            // TrySetResult tolerating a repeat.
            closed = true;
            reader.Dispose();
            markup.lifetime.Cancel();
            done.TrySetResult();
        }
    }
}
