/*
 * Holds the controls and state of the markup reader panel and keeps their enabled state, labels
 * and counts in step with the list selection and the shared draft. UpdateCommands recomputes every
 * command from busy, the selected rows, rows, number and markup's draft and original, so it must
 * run after any of these change.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WinRT.Interop;
using JalriZa.Core;

namespace JalriZa.App;

public sealed partial class MainWindow
{
    private sealed partial class MarkupReaderController
    {
        public TaskCompletionSource? done;
        public ListView? list;
        public Button? save;
        public bool busy;
        public Button? reset;
        public Button? remove;
        public Button? all;
        public PdfAnnotationListRow[]? rows;
        public Button? group;
        public TextBox? contents;
        public TextBox? author;
        public TextBox? subject;
        public TextBox? replyText;
        public TextBox? replyAuthor;
        public Button? reply;
        public Button? undo;
        public Button? redo;
        public Button? reload;
        public Button? export;
        public Button? previous;
        public int number;
        public Button? next;
        public TextBlock? pageLabel;
        public TextBlock? count;
        public PdfMarkupReader? reader;
        public TextBlock? parentText;
        public Button? parentButton;
        public bool filtering;
        public TextBox? search;
        public CheckBox? hidden;
        public bool closed;
        public TextBlock? note;
        public TextBox? jump;
        public Grid? panel;
        /// <summary>
        /// Shared with the preview controller; UpdateCommands dereferences its draft and original,
        /// so both must be assigned before the first call.
        /// </summary>
        public MarkupPreviewController markup = null!;
        /// <summary>
        /// Yields an item only for exactly one selected row; none or several give null, which
        /// disables the single-item commands below.
        /// </summary>
        internal PdfAnnotationItem? SelectedItem() => list!.SelectedItems.Count == 1
            ? (list.SelectedItems[0] as PdfAnnotationListRow)?.Item : null;
        internal string[] SelectedIDs() => list!.SelectedItems.Cast<PdfAnnotationListRow>().Select(r => r.Item.Id).ToArray();
        internal void UpdateCommands()
        {
            var item = SelectedItem();
            save!.IsEnabled = !busy && item != null;
            // Reset needs a source edit in the draft with the selected item's Id.
            reset!.IsEnabled = !busy && item != null && markup.draft!.SourceEdits.Any(e => e.Id == item.Id);
            remove!.IsEnabled = !busy && list!.SelectedItems.Count > 0;
            // Select-all is enabled for 1 to 5000 rows; an empty list or 5001 rows disables it.
            all!.IsEnabled = !busy && rows!.Length is > 0 and <= 5000;
            group!.IsEnabled = !busy && item != null;
            // Contents stays enabled for any single item but is read-only unless IsWritableComment
            // accepts it, and its header switches to match.
            contents!.IsReadOnly = !IsWritableComment(item);
            contents.IsEnabled = author!.IsEnabled = !busy && item != null;
            // Subject is editable only when NewID returns null for the item's Id.
            subject!.IsEnabled = !busy && item != null && PdfMarkupReplies.NewID(item.Id) == null;
            replyText!.IsEnabled= replyAuthor!.IsEnabled = !busy && item != null;
            reply!.IsEnabled = !busy && item != null && !string.IsNullOrWhiteSpace(replyText.Text);
            contents.Header = IsWritableComment(item) ? "評論" : "可見文字（此處不修改）";
            undo!.IsEnabled = !busy && markup.draft!.CanUndo;
            redo!.IsEnabled = !busy && markup.draft!.CanRedo;
            reload!.IsEnabled = !busy;
            // Export needs at least one draft item or source edit.
            export!.IsEnabled = !busy && markup.draft!.Items.Length + markup.draft.SourceEdits.Length > 0;
            // number is zero-based and ignores busy: with 3 pages, number 2 disables Next and the
            // label reads 3 / 3.
            previous!.IsEnabled = number > 0;
            next!.IsEnabled = number + 1 < markup.original!.Pages;
            pageLabel!.Text = $"{number + 1} / {markup.original.Pages}";
            // The removed count counts only source edits marked Deleted.
            count!.Text = $"{rows!.Length} 則 · 已選 {list!.SelectedItems.Count} 則 · 已移除 {markup.draft!.SourceEdits.Count(e => e.Deleted)} 則";
        }
    }
}
