/*
 * Keeps the markup sheet's controls, annotation list and page reader in step with one another.
 * Controls recomputes every enabled, visible and caption state from the saving flag, the tool
 * mode, the list selection and the draft, so many handlers end by calling it. A refreshing flag is
 * raised while this code changes list or tool selection itself, and the selection handlers return
 * early while it is set, which keeps programmatic changes from re-entering them. Edits reach the
 * draft through ApplyDraft, and the saving flag blocks further edits while one is running; the
 * closed flag guards UI writes that follow an await.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;
using JalriZa.Core;

namespace JalriZa.App;

public sealed partial class MainWindow : Window
{
    sealed partial class MarkupCommandSheet
    {
        /// <summary>
        /// Rebuilds each control's state from the current fields rather than tracking changes, so
        /// calling it again after any change is enough; editor must already be non-null.
        /// </summary>
        internal void Controls()
        {
            previous.IsEnabled = number > 0;
            // Next is enabled only while a later page exists: with 5 pages, number 3 gives 4 < 5
            // (enabled) and number 4 gives 5 < 5 (disabled).
            next.IsEnabled = number + 1 < editor!.document.Pages;
            go.IsEnabled = jump.IsEnabled = true;
            stampLibrary.IsEnabled = !saving;
            reload.IsEnabled = editOriginal.IsEnabled = !saving;
            undo.IsEnabled = !saving && editor!.draft.CanUndo;
            redo.IsEnabled = !saving && editor!.draft.CanRedo;
            // Adding needs a finished reader selection, so the button stays disabled while the
            // user is still dragging (Selecting).
            add.IsEnabled = !saving && Mode() == "text" && reader.Selection is not null && !reader.Selecting;
            add.Visibility = Mode() == "text" ? Visibility.Visible : Visibility.Collapsed;
            var referenced = SelectedItem();
            var single = list.SelectedItems.Count <= 1;
            // With no selection, referenced is null and the comparison is false, so only the mode
            // decides; a selected item that is not a review shape also shows the kind picker.
            kind.Visibility = Mode() == "text" || referenced?.IsReviewShape == false ? Visibility.Visible
                : Visibility.Collapsed;
            stamp.Visibility = Mode() == "stamp" || referenced?.Kind == "stamp"
                              ? Visibility.Visible : Visibility.Collapsed;
            contents.Visibility = author.Visibility = single ? Visibility.Visible : Visibility.Collapsed;
            multipleHint.Visibility = single ? Visibility.Collapsed : Visibility.Visible;
            contents.Header = referenced?.Kind == "note" || Mode() == "note"
                ? "便箋內容" : "評論（選填）";
            // The extra stamp text and its hint appear only when the stamp picker is visible and
            // its index is 4.
            stampText.Visibility = stampHint.Visibility = stamp.Visibility == Visibility.Visible
                && stamp.SelectedIndex == 4
                ? Visibility.Visible : Visibility.Collapsed;
            contents.IsEnabled = author.IsEnabled = stamp.IsEnabled = tool.IsEnabled =
                stampText.IsEnabled = !saving;
            if (apply.Content is TextBlock applyCaption)
            {
                // With zero items selected the multi-item caption is shown, but apply is disabled
                // a few lines below.
                applyCaption.Text = list.SelectedItems.Count == 1
                    ? "儲存內容與樣式" : "套用樣式到選取批註";
            }
            reader.SetEditingEnabled(!saving);
            apply.IsEnabled = remove.IsEnabled = !saving && list.SelectedItems.Count > 0;
            // Notes count toward export only when comments are included, so a draft holding only
            // notes, with that box unchecked and no source edits, disables export.
            export.IsEnabled = !saving && (editor!.draft.SourceEdits.Length > 0
                                           || editor!.draft.Items.Any(i => includeComments.IsChecked == true
                                                                       || i.Kind != "note"));
            includeComments.IsEnabled = includeAuthors.IsEnabled = !saving;
            list.IsEnabled = !saving;
            kind.IsEnabled = color.IsEnabled = opacity.IsEnabled = width.IsEnabled = !saving;
            // number is zero-based; the label is one-based, so page index 0 of 12 reads "1 / 12".
            pageLabel.Text = $"{number + 1} / {editor!.document.Pages}";
            countLabel.Text = $"已保存 {editor!.draft.Items.Length} 筆批註，可多選編輯";
        }
        internal void ClearReaderSelection()
        {
            reader.ClearSelection();
        }

        internal void HighlightSelected()
        {
            reader.Highlight(list.SelectedItems.Cast<MarkupRow>().Select(r => r.Item).ToArray());
        }

        internal void RefreshList(bool loadInspector = false)
        {
            // Selected ids are captured before ItemsSource is replaced, because the rebuilt rows
            // are new MarkupRow objects and selection can only be restored by matching Id.
            var ids = list.SelectedItems.Cast<MarkupRow>().Select(r => r.Item.Id).ToHashSet();
            // Raised so ListSelectionChanged ignores the clearing and re-adding below; finally
            // lowers it even if building the rows throws.
            refreshing = true;
            try
            {
                var rows = editor!.draft.Items.Select(item =>
                {
                    // The title prefers stamp text, then contents, then the stamp's title, and a
                    // null Stamp leaves it empty.
                    var title = item.StampText ?? item.Contents ?? (item.Stamp is null ? ""
                        : PdfReviewInteraction.StampTitle(item.Stamp));
                    // Untitled text markups take their title from the page text; if the page is
                    // not cached yet the title stays empty, and PageLoaded may rebuild the list
                    // once it arrives.
                    if (!item.IsReviewShape && title.Length == 0)
                    {
                        var loaded = reader.CachedPage(item.Page);
                        if (loaded is not null)
                        {
                            // A glyph is kept when its centre lies inside the item rectangle: a
                            // glyph at [10,20,14,30] has centre (12,25) and is included for an
                            // item at [0,0,100,50].
                            title = string.Concat(loaded.Glyphs.Where(g =>
                                (g.Rect[0] + g.Rect[2]) / 2 >= item.Rect[0]
                                && (g.Rect[0] + g.Rect[2]) / 2 <= item.Rect[2]
                                && (g.Rect[1] + g.Rect[3]) / 2 >= item.Rect[1]
                                && (g.Rect[1] + g.Rect[3]) / 2 <= item.Rect[3]).Select(g => g.Text));
                        }
                    }
                    // A 75-character title is cut to its first 60 characters plus the ellipsis.
                    if (title.Length > 60) { title = title[..60] + "…"; }
                    return new MarkupRow(
                        item, $"第 {item.Page + 1} 頁 · {ReviewTitle(item.Kind)}" +
                        (title.Length == 0 ? "" : "\n" + title));
                }).ToArray();
                list.ItemsSource = rows;
                foreach (var row in rows.Where(row => ids.Contains(row.Item.Id)))
                {
                    list.SelectedItems.Add(row);
                }
            }
            finally { refreshing = false; }
            // The reader and inspector are updated after refreshing is lowered, so Controls and
            // the highlight see the restored selection.
            reader.SetItems(editor!.draft.Items);
            if (loadInspector) { LoadSelected(); }
            Controls();
            HighlightSelected();
        }

        /// <summary>
        /// The jump runs synchronously and a completed task is returned; number is read back from
        /// reader.CurrentPage rather than taken from requested, so the label follows where the
        /// reader actually is.
        /// </summary>
        internal Task LoadMarkup(int requested, bool resetZoom = true)
        {
            if (!closed)
            {
                reader.Jump(requested, resetZoom);
                number = reader.CurrentPage;
                Controls();
            }
            return Task.CompletedTask;
        }

        internal void SetPage(int page)
        {
            number = page; Controls();
        }

        /// <summary>
        /// Rebuilds only when nothing is selected, so a page arriving while the user has a list
        /// selection does not disturb it.
        /// </summary>
        internal void PageLoaded(PdfMarkupPage a)
        {
            if (!closed && list.SelectedItems.Count == 0)
            {
                RefreshList();
            }
        }

        internal void ShowStatus(string message)
        {
            // Skipped while saving so progress messages written during a save are not overwritten.
            if (!closed && !saving)
            {
                status.Text = message;
            }
        }

        /// <summary>
        /// A reader text selection and a list selection do not coexist: a non-null selection clears
        /// the list under refreshing, so ListSelectionChanged does not react to the clearing.
        /// </summary>
        internal void ReaderSelectionChanged()
        {
            if (closed) { return; }
            var selection = reader.Selection;
            if (selection is not null)
            {
                refreshing = true;
                try { list.SelectedItems.Clear(); }
                finally { refreshing = false; }
                // Pages are shown one-based: a selection from page index 2 to 4 reads as pages
                // 3–5.
                var ordered = selection.Ordered;
                selectionLabel.Text = reader.Selecting
                    ? "正在選取文字…"
                    : $"已選第 {ordered.Item1.Page + 1}–{ordered.Item2.Page + 1} 頁文字；"
                        + "一次加入、一次復原。";
                if (reader.VisibleSelectionEstimated)
                {
                    selectionLabel.Text += " OCR 估計位置，請對照原圖。";
                }
            }
            else { selectionLabel.Text = AnnotationSummary(); }
            Controls();
        }

        /// <summary>
        /// A stamp index of -1 is clamped to 0 so stampKeys[0] is used; stamp text is kept only for
        /// the custom key, the 0–100 opacity slider is scaled to a fraction (40 becomes 0.4), and a
        /// missing id gets a new Guid.
        /// </summary>
        internal PdfStampPreset MakeStampPreset(
            string name, string? id)
        {
            var preset = new PdfStampPreset(
                id ?? Guid.NewGuid().ToString(), name,
                stampKeys[Math.Max(0, stamp.SelectedIndex)],
                stampKeys[Math.Max(0, stamp.SelectedIndex)] == "custom" ? stampText.Text : null,
                Selected(), opacity.Value / 100, width.Value, stampSize.ToArray());
            preset.Validate();
            return preset;
        }

        internal void UseStampPreset(PdfStampPreset preset)
        {
            // Throws instead of returning quietly, so callers must handle the refusal.
            if (saving || closed)
            {
                throw new IOException("批註視窗已關閉或正在保存，請稍後重新選用。");
            }
            // Tool, picker and list changes are made under refreshing, so ToolSelectionChanged and
            // ListSelectionChanged return early until the preset is fully applied.
            refreshing = true;
            try
            {
                list.SelectedItems.Clear();
                tool.SelectedIndex = 5;
                // IndexOf gives -1 for a key not in stampKeys; MakeStampPreset and MakeGesture
                // then fall back to index 0.
                stamp.SelectedIndex = Array.IndexOf(stampKeys, preset.Stamp);
                stampText.Text = preset.StampText ?? "";
                stampSize = preset.Size.ToArray();
                customColor = preset.Color.ToArray();
                // Drops an extra colour entry left from an earlier preset, so at most one entry
                // beyond the fixed palette exists.
                if (color.Items.Count > colors.Length)
                {
                    color.Items.RemoveAt(colors.Length);
                }
                // The palette is searched element by element; with no match, one extra entry is
                // appended and selected at index colors.Length.
                var matchingColor = Array.FindIndex(
                    colors, c => c.SequenceEqual(preset.Color));
                if (matchingColor < 0)
                {
                    color.Items.Add("收藏自訂色");
                    matchingColor = colors.Length;
                }
                color.SelectedIndex = matchingColor;
                // Lowers the minimum only for presets under 1%: opacity 0.005 gives 0.5, so the
                // minimum becomes 0.5, while opacity 0.4 gives min(1, 40) = 1.
                opacity.Minimum = Math.Min(1, preset.Opacity * 100);
                opacity.Value = preset.Opacity * 100;
                width.Value = preset.Width;
                contents.Text = "";
                author.Text = "";
            }
            finally { refreshing = false; }
            // Called after refreshing is lowered so the reader and labels reflect the new stamp
            // mode.
            ClearReaderSelection();
            HighlightSelected();
            reader.SetMode("stamp");
            selectionLabel.Text = AnnotationSummary();
            Controls();
            status.Text = "已選用「" + preset.Name + "」，點擊頁面放置；既有批註不變。";
        }

        /// <summary>
        /// Refreshes control states on every selection change, with no refreshing guard.
        /// </summary>
        internal void chx(object a, SelectionChangedEventArgs b)
        {
            Controls();
        }

        internal void ToolSelectionChanged(object a, SelectionChangedEventArgs b)
        {
            // Ignores programmatic changes and any change made while saving or after closing.
            if (refreshing || saving || closed)
            {
                return;
            }
            // Leaving the select tool drops the list selection and clears the inspector, so new
            // markup does not inherit the previous item's contents or author.
            if (Mode() != "select")
            {
                refreshing = true;
                try { list.SelectedItems.Clear(); }
                finally { refreshing = false; }
                contents.Text = "";
                author.Text = "";
                reader.Highlight(Array.Empty<PdfMarkupItem>());
            }
            reader.SetMode(Mode());
            selectionLabel.Text = AnnotationSummary();
            Controls();
        }

        /// <summary>
        /// async void, so all exceptions are caught here and shown in status, because no caller
        /// awaits this method.
        /// </summary>
        internal async void ListSelectionChanged(object a, SelectionChangedEventArgs b)
        {
            if (refreshing || saving || closed) { return; }
            try
            {
                ClearReaderSelection();
                if (list.SelectedItems.Count > 0)
                {
                    // This tool change is not under refreshing, so ToolSelectionChanged also runs,
                    // sees select mode and keeps the list selection.
                    tool.SelectedIndex = 1;
                    reader.SetMode("select");
                }
                LoadSelected();
                HighlightSelected();
                Controls();
                var reference = SelectedItem();
                // Moves to the item's page without resetting zoom only when it differs from the
                // current page.
                if (reference is not null && reference.Page != number)
                {
                    await LoadMarkup(reference.Page, false);
                }
            }
            catch (Exception error)
            { if (!closed) { status.Text = ProcessingErrors.Describe(error); } }
        }

        /// <summary>
        /// Selection happens under refreshing, so ListSelectionChanged is skipped and its loading,
        /// highlighting and mode steps are repeated below; an unknown id leaves the list empty.
        /// </summary>
        internal void SelectItem(string id, bool focusContents = false)
        {
            if (saving || closed) { return; }
            refreshing = true;
            try
            {
                tool.SelectedIndex = 1;
                list.SelectedItems.Clear();
                if (list.ItemsSource is MarkupRow[] rows &&
                    rows.FirstOrDefault(r => r.Item.Id == id) is { } row)
                {
                    list.SelectedItems.Add(row);
                }
            }
            finally { refreshing = false; }
            reader.SetMode("select");
            LoadSelected();
            HighlightSelected();
            Controls();
            selectionLabel.Text = AnnotationSummary();
            // Focus moves to contents only when an item was actually found.
            if (focusContents && SelectedItem() is not null) { contents.Focus(FocusState.Programmatic); }
        }

        internal void SelectItemById(string id)
        {
            SelectItem(id);
        }

        /// <summary>
        /// points must hold at least two values; only the first x and y are passed, with the full
        /// shape given by bounds.
        /// </summary>
        internal PdfReviewGesture MakeGesture(int page, double[] points, double[] bounds)
        {
            return new(Mode(), page, points[0], points[1], bounds, Selected(),
                opacity.Value / 100, width.Value,
                PdfReviewInteraction.OptionalText(contents.Text),
                PdfReviewInteraction.OptionalText(author.Text),
                stampKeys[Math.Max(0, stamp.SelectedIndex)], stampText.Text, stampSize);
        }

        /// <summary>
        /// The edit is dropped when saving or closed; failures go to status because nothing awaits
        /// this method.
        /// </summary>
        internal async void SaveItem(PdfMarkupItem item)
        {
            try { if (!saving && !closed) { await ApplyDraft("edit", new[] { item }, Array.Empty<string>()); } }
            catch (Exception error) { if (!closed) { status.Text = ProcessingErrors.Describe(error); } }
        }

        internal async void PlaceItem(PdfMarkupItem item)
        {
            try
            {
                if (saving || closed) { return; }
                await ApplyDraft("edit", new[] { item }, Array.Empty<string>());
                // Only a note that is still in the draft after the edit is selected, with contents
                // focused so the user can type its text.
                if (!closed && editor!.draft.Items.Any(i => i.Id == item.Id) && item.Kind == "note")
                {
                    SelectItem(item.Id, true);
                }
            }
            catch (Exception error) { if (!closed) { status.Text = ProcessingErrors.Describe(error); } }
        }

        internal async void AddSelectionClick(object a, RoutedEventArgs b)
        {
            var selection = reader.Selection;
            if (selection is null || saving) { return; }
            // saving locks the controls while a multi-page selection is turned into items, which
            // can take a worker request per page that is not cached.
            saving = true;
            Controls();
            PdfMarkupItem[]? items = null;
            try
            {
                items = await selection.Items(
                    editor!.hash, editor!.document.Pages,
                    async (p, cancel) =>
                        reader.CachedPage(p) ?? await editor!.owner!.worker.Request<PdfMarkupPage>(
                            new WorkerRequest("pdf-markup-page", editor!.source, p, null, null, null, 100,
                                null, null, null, null, null, null, null, null, null, false,
                                null, null, null, null, null, null, null, null, null, false,
                                null, null, null, null, null, null, null, null, editor!.hash), cancel),
                    kinds[kind.SelectedIndex], Selected(), opacity.Value / 100, width.Value,
                    editor!.token,
                    new Progress<int>(done =>
                    {
                        // Progress is shown only while this save is still running and the sheet is
                        // open.
                        if (!closed && saving)
                        {
                            status.Text = $"正在整理跨頁選取… {done} 頁";
                        }
                    }));
            }
            catch (OperationCanceledException) { }
            catch (Exception error) { if (!closed) { status.Text = ProcessingErrors.Describe(error); } }
            finally
            {
                // saving is cleared before ApplyDraft, the same state SaveItem and PlaceItem
                // require before they call it; a cancellation leaves items null so nothing is
                // applied.
                saving = false;
                if (!closed) { Controls(); }
            }
            if (items is not null && !closed)
            {
                // Inspector contents and author are read after the await and applied to every
                // produced item.
                items = items.Select(i => i with
                {
                    Contents = PdfReviewInteraction.OptionalText(contents.Text),
                    Author = PdfReviewInteraction.OptionalText(author.Text)
                }).ToArray();
                await ApplyDraft("edit", items, Array.Empty<string>());
            }
        }
    }
}
