/*
 * Event handlers for the markup review sheet read the selected rows, page number or stamp settings
 * from its controls and pass edits, undo/redo, navigation and saves on to ApplyDraft, LoadMarkup,
 * the reader and the owner's worker. The shared saving flag is set before each guarded await and
 * cleared in finally, so handlers that check it will not start while another runs, and Controls()
 * is called around each change of it to refresh the UI. The closed flag stops status and control
 * updates once MarkupClosed has torn down the reader and editor lifetime.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using JalriZa.Core;
using System;
using System.IO;
using System.Linq;
using Windows.System;

namespace JalriZa.App;

public sealed partial class MainWindow : Window
{
    private sealed partial class MarkupCommandSheet
    {
        /// <summary>
        /// Gives each selected item its normalized colour, checks every item against its page
        /// bounds, and only when all pass applies them as an edit with no deletions. The bounds
        /// check allows a tolerance of 0.00001 for rounding: with a lower bound of 0, a left edge
        /// of -0.000005 passes while -0.00002 throws.
        /// </summary>
        internal async void MarkupEdit(object _, RoutedEventArgs __)
        {
            if (saving || closed) return;
            var selected = list.SelectedItems.Cast<MarkupRow>().Select(r => r.Item).ToArray();
            if (selected.Length == 0) return;
            saving = true;
            Controls();
            // Stays null on cancellation or any failed check, so no partial edit is ever applied.
            PdfMarkupItem[]? changed = null;
            try
            {
                var items = selected.Select(item => item with { Color = PdfMarkupColors.Normalize(item.Kind, item.Color) }).ToArray();
                // Grouping by page means each page is fetched only once, however many of its items
                // are selected.
                var groups = items.GroupBy(item => item.Page);
                foreach (var group in groups)
                {
                    // The reader's cached page is used when present; otherwise the worker is asked
                    // for it, and only its Transform is used here.
                    var page = reader.CachedPage(group.Key)
                               ?? await editor!.owner!.worker.Request<PdfMarkupPage>(new WorkerRequest("pdf-markup-page", editor!.source, group.Key, MaxEdge: 100, PreviewProof: editor!.hash), editor!.token);
                    var bounds = PdfReviewInteraction.Bounds(page.Transform);
                    foreach (var item in group)
                        if (item.Rect[0] < bounds[0] - 0.00001 || item.Rect[1] < bounds[1] - 0.00001 ||
                            item.Rect[2] > bounds[2] + 0.00001 || item.Rect[3] > bounds[3] + 0.00001)
                            throw new InvalidDataException("線寬超出頁面邊緣，請縮小線寬。");
                }
                changed = items;
            }
            catch (OperationCanceledException) { }
            catch (Exception error) { if (!closed) status.Text = ProcessingErrors.Describe(error); }
            finally
            {
                saving = false;
                if (!closed) Controls();
            }
            // Runs after finally, so saving is already cleared and the controls are refreshed
            // before ApplyDraft starts.
            if (changed is not null && !closed) await ApplyDraft("edit", changed, Array.Empty<string>());
        }
        internal async void MarkupDelete(object _, RoutedEventArgs __)
        {
            // A deletion is sent as an edit with an empty item array and only the selected ids.
            var selected = list.SelectedItems.Cast<MarkupRow>().Select(r => r.Item.Id).ToArray();
            if (selected.Length > 0) await ApplyDraft("edit", Array.Empty<PdfMarkupItem>(), selected);
        }
        internal async void MarkupUndo(object _, RoutedEventArgs __) => await ApplyDraft("undo");
        internal async void MarkupRedo(object _, RoutedEventArgs __) => await ApplyDraft("redo");
        internal async void MarkupPrev(object _, RoutedEventArgs __) => await LoadMarkup(number - 1, true);
        internal async void MarkupNext(object _, RoutedEventArgs __) => await LoadMarkup(number + 1, true);
        internal async void MarkupGo(object _, RoutedEventArgs __)
        {
            // The box holds a one-based page number while LoadMarkup takes a zero-based index: "3"
            // in a 10-page document loads index 2, while "0", "11" or non-numeric text only shows
            // the range message.
            if (int.TryParse(jump.Text, out var target) && target >= 1 && target <= editor!.document.Pages) await LoadMarkup(target - 1, true);
            else status.Text = $"請輸入 1 至 {editor!.document.Pages} 的頁碼。";
        }
        /// <summary>
        /// A factor of 1/1.25, or 0.8, reverses one zoom-in step.
        /// </summary>
        internal void MarkupZoomOut(object _, RoutedEventArgs __) => reader.Zoom(1 / 1.25);
        internal void MarkupZoomIn(object _, RoutedEventArgs __) => reader.Zoom(1.25);
        internal void MarkupZoomFit(object _, RoutedEventArgs __) => reader.Fit();
        internal async void WorkflowSource(object _, RoutedEventArgs __) => await MarkupSource();
        internal async void MarkupSourceAnnotations(object _, RoutedEventArgs __)
        {
            if (saving) return;
            saving = true;
            Controls();
            try
            {
                await editor!.owner!.ShowPdfSourceAnnotations(editor!.source, null);
            }
            catch (Exception error) { if (!closed) status.Text = ProcessingErrors.Describe(error); }
            finally
            {
                saving = false;
                if (!closed) Controls();
            }
            // MarkupSource runs again whenever the window is still open, even if the annotation
            // dialog failed.
            if (!closed) await MarkupSource();
        }
        internal async void WorkflowStamps(object _, RoutedEventArgs __)
        {
            if (saving || closed) return;
            try
            {
                // The stamp library gets two callbacks: one builds a preset from the current
                // controls, the other loads a chosen preset back into them.
                await editor!.owner!.ShowStampLibrary(window,
                    (name, id) => {
                        // Math.Max maps a SelectedIndex of -1 to the first stamp key.
                        var key = stampKeys[Math.Max(0, stamp.SelectedIndex)];
                        // An existing id is kept so a preset can be updated in place; otherwise a
                        // new Guid is made. Free text is stored only for the custom key.
                        var preset = new PdfStampPreset(id ?? Guid.NewGuid().ToString(), name, key, key == "custom" ? stampText.Text : null,
                            Selected(), opacity.Value / 100, width.Value, stampSize.ToArray());
                        preset.Validate();
                        return preset;
                    },
                    preset => {
                        // Throwing lets the stamp library report that the preset cannot be applied
                        // now.
                        if (saving || closed) throw new IOException("批註視窗已關閉或正在保存，請稍後重新選用。");
                        refreshing = true;
                        try
                        {
                            list.SelectedItems.Clear();
                            tool.SelectedIndex = 5;
                            stamp.SelectedIndex = Array.IndexOf(stampKeys, preset.Stamp);
                            stampText.Text = preset.StampText ?? "";
                            stampSize = preset.Size.ToArray(); customColor = preset.Color.ToArray();
                            // Any extra colour entry after the fixed list is removed first, so at
                            // most one custom entry exists, and it is re-added at index
                            // colors.Length only when the preset colour matches none of the fixed
                            // colours.
                            if (color.Items.Count > colors.Length) color.Items.RemoveAt(colors.Length);
                            var colorIndex = Array.FindIndex(colors, c => c.SequenceEqual(preset.Color));
                            if (colorIndex < 0) { color.Items.Add("收藏自訂色"); colorIndex = colors.Length; }
                            color.SelectedIndex = colorIndex;
                            // The minimum is lowered when the preset's opacity is below 1 percent,
                            // so a preset of 0.005 sets both minimum and value to 0.5.
                            opacity.Minimum = Math.Min(1, preset.Opacity * 100); opacity.Value = preset.Opacity * 100; width.Value = preset.Width;
                            contents.Text = ""; author.Text = "";
                        }
                        finally { refreshing = false; }
                        // These run after refreshing is reset.
                        ClearReaderSelection(); HighlightSelected(); reader.SetMode("stamp"); selectionLabel.Text = AnnotationSummary();
                        Controls(); status.Text = $"已選用「{preset.Name}」，點擊頁面放置；既有批註不變。";
                    });
            }
            catch (Exception error) { if (!closed) status.Text = ProcessingErrors.Describe(error); }
        }
        internal async void MarkupSave(object _, RoutedEventArgs __)
        {
            if (saving) return;
            saving = true; Controls();
            // The draft is captured before the await, so the save and the reported revision
            // reflect the draft at the moment of the click.
            var snapshot = editor!.draft;
            try
            {
                var result = await editor!.owner!.worker.Request<PdfMarkupResult>(new WorkerRequest("pdf-markup", editor!.source, Markup: new(editor!.hash, snapshot.Items, ExportPolicy(), snapshot.SourceEdits)), editor!.token);
                if (!closed)
                {
                    // Stored for Reveal, which does nothing until a save has succeeded.
                    output = result.Path;
                    reveal.Visibility = Visibility.Visible;
                    status.Text = $"已另存 {result.Report.Added} 筆批註（草稿版本 {snapshot.Revision}）。原文仍存在，尚未去識別化。";
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception error) { if (!closed) status.Text = ProcessingErrors.Describe(error); }
            finally { saving = false; if (!closed) Controls(); }
        }
        internal void OpenOld(object _, RoutedEventArgs __) { Controls(); }
        internal void ToggleBubbles(object _, RoutedEventArgs __) => Controls();
        internal void Reveal(object _, RoutedEventArgs __)
        {
            try { if (output is not null) MainWindow.Reveal(output); }
            catch (Exception error) { status.Text = ProcessingErrors.Describe(error); }
        }
        /// <summary>
        /// Registers a shortcut on the panel. It acts only when the window is open, no save is
        /// running, no rows are selected and no TextBox has focus, so text boxes keep their own
        /// undo and redo. It is always marked handled, and an unknown action throws only when the
        /// key is pressed.
        /// </summary>
        internal void MarkupKey(VirtualKey key, VirtualKeyModifiers modifiers, string action)
        {
            var accelerator = new KeyboardAccelerator { Key = key, Modifiers = modifiers };
            accelerator.Invoked += (sender, args) =>
            {
                args.Handled = true;
                var text = FocusManager.GetFocusedElement(window.Content.XamlRoot) as Microsoft.UI.Xaml.Controls.TextBox;
                if (!closed && !saving && list.SelectedItems.Count == 0 && text is null)
                {
                    if (action == "undo") MarkupUndo(sender, new RoutedEventArgs());
                    else if (action == "redo") MarkupRedo(sender, new RoutedEventArgs());
                    else if (action == "reveal") Reveal(sender, new RoutedEventArgs());
                    else throw new InvalidOperationException("未知的批註快捷鍵。");
                }
            };
            panel.KeyboardAccelerators.Add(accelerator);
        }
        // Cancel in-progress review gestures when focus changes away from the window.
        internal void WindowActivated(object _, WindowActivatedEventArgs e)
        {
            if (e.WindowActivationState == WindowActivationState.Deactivated) reader.CancelReviewGesture();
        }
        internal void MarkupClosed(object _, WindowEventArgs __)
        {
            // Set first so that handlers still awaiting work skip their UI updates.
            closed = true;
            reader.Dispose();
            editor!.lifetime.Cancel();
            // TrySetResult tolerates a task that is already complete.
            done.TrySetResult();
        }
    }
}
