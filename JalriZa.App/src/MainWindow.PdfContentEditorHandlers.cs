/*
 * Handles the events of the PDF content editor window and of several small helper objects for the
 * flatten dialog, form choice editing and the form designer. A click or drag on the page is turned
 * into a selection held in `texts`, `image` and `bounds`. `ApplyClick` later reads that selection
 * to build a `PdfContentChange` for the "edit" command, while undo, redo, export and page
 * navigation are handed to `Track` as commands or page loads. Closing is coordinated through the
 * `choosing`, `quitting` and `closed` flags: `BeginQuit`, then `CanQuitAsync`, then `EndQuit`.
 * `FlattenDialog` sends a "pdf-flatten" request to the worker and keeps the dialog open until it
 * ends. `FormChoiceState` reports a form edit only when the choice differs from the field's
 * original.
 */
using System.Linq;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using JalriZa.Core;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.System;
using WinRT.Interop;

namespace JalriZa.App;

/// <summary>預覽與編輯畫面；所有檔案作業都交給隔離的處理程序。</summary>
public sealed partial class MainWindow : Window
{
    sealed partial class PdfContentEditorWindow
    {
        /// <summary>
        /// What a selection means depends on the current tool. For text replacement, a click or a
        /// drag both select text objects and drop any image or bounds. For image tools, a click
        /// picks the image and a later drag (move-image only, with an image chosen) sets its
        /// destination. For any other tool, only a valid drag sets `bounds`, and a click leaves the
        /// selection as it was.
        /// </summary>
        internal void SelectRegion(Box region, bool point)
        {
            // Nothing changes while editing is not allowed, so a click on the page during other
            // work leaves the selection untouched.
            if (!CanEdit()) return;
            if (ToolAction() == "replace-text")
            {
                // The selected text objects are concatenated in selection order into the text box.
                // `selectedText` keeps that starting text so `OpenCopyClick` can tell whether the
                // user has typed unapplied changes.
                texts = PdfContentSelection.Text(inventory.Text.Locations, region, point);
                image = null;
                bounds = null;
                text.Text = string.Concat(texts.Select(ObjectText));
                selectedText = text.Text;
                selected.Text = texts.Length == 0 ? "此處沒有可修改的文字" : "已選取文字；修改後按套用。";
            }
            else if (ToolAction() is "move-image" or "replace-image")
            {
                if (point)
                {
                    // A new click drops any earlier destination, so a drag made for a previous
                    // image is never applied to this one.
                    image = PdfContentSelection.Image(inventory.Images.Images, region);
                    bounds = null;
                    selected.Text = image is null ? "此處沒有頂層圖片" : "已選取圖片";
                    if (image is int id)
                    {
                        // `Single` throws unless exactly one image in the inventory has this
                        // object id.
                        var target = inventory.Images.Images.Single(t => t.Object == id);
                        // Each image carries a separate reason for refusing a move and a
                        // replacement, so the check follows the active tool.
                        var issue = ToolAction() == "move-image" ? target.MoveIssue : target.ReplaceIssue;
                        if (issue is not null)
                        {
                            // The refusal text is shown and the image is dropped, leaving
                            // `ApplyClick` with no image target.
                            message.Text = issue;
                            image = null;
                        }
                    }
                }
                else if (ToolAction() == "move-image" && image is not null && region.Valid)
                    bounds = region;
            }
            else if (!point && region.Valid)
                bounds = region;
            // The page overlay is redrawn on every path, even when the selection did not change,
            // and the controls are then refreshed from the new selection.
            page.Selection(texts, image, bounds);
            UpdateControls();
        }

        /// <summary>
        /// `Single` throws unless exactly one text entry in the inventory has this object id.
        /// </summary>
        internal string ObjectText(int id) => inventory.Text.Text.Single(t => t.Object == id).Text;

        /// <summary>
        /// Changing the tool clears the selection, because a selection made under one tool means
        /// something different under another.
        /// </summary>
        internal void ToolChanged(object sender, SelectionChangedEventArgs args) => ClearSelection();

        internal void ClearSelectionClick(object sender, RoutedEventArgs args) => ClearSelection();

        internal void TextEdited(object sender, TextChangedEventArgs args) => UpdateControls();

        /// <summary>
        /// `font` chooses the filter: `true` allows only .ttf, `false` allows .png, .jpg and .jpeg.
        /// Only the path and the displayed name are stored here; the file is read later through the
        /// change.
        /// </summary>
        internal async Task ChooseFileAsync(bool font)
        {
            if (!CanEdit()) return;
            // choosing blocks closing the window while the picker is open; CanQuitAsync returns false while
            // it is set.
            choosing = true;
            UpdateControls();
            try
            {
                var picker = new FileOpenPicker();
                // A WinUI desktop picker must be tied to the owning window handle before it can be
                // shown.
                InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(window));
                foreach (var extension in font ? new[] { ".ttf" } : new[] { ".png", ".jpg", ".jpeg" })
                    picker.FileTypeFilter.Add(extension);
                var file = await picker.PickSingleFileAsync();
                // The window may have closed while the picker was awaited, so a late result is
                // discarded rather than written into closed controls.
                if (file is not null && !closed)
                {
                    if (font)
                    {
                        fontPath = file.Path;
                        fontLabel.Text = file.Name;
                    }
                    else
                    {
                        imagePath = file.Path;
                        pictureLabel.Text = file.Name;
                    }
                }
            }
            catch (Exception exception)
            {
                if (!closed) message.Text = ProcessingErrors.Describe(exception);
            }
            finally
            {
                // Clearing the flag in `finally` lets a quit proceed again even when the picker
                // threw.
                choosing = false;
                if (!closed) UpdateControls();
            }
        }

        internal void ChooseFontClick(object sender, RoutedEventArgs args) => Track(ChooseFileAsync(true));

        internal void ChoosePictureClick(object sender, RoutedEventArgs args) => Track(ChooseFileAsync(false));

        /// <summary>
        /// Each field of the change is filled only for the actions that use it. For example,
        /// "move-image" sends `bounds` and `image` and leaves text, picture path, font path, style
        /// and text ids null. "replace-text" sends the typed text, font path and selected text ids.
        /// </summary>
        internal void ApplyClick(object sender, RoutedEventArgs args)
        {
            // Returning when Apply is disabled makes the enable state computed by `UpdateControls`
            // the single rule for when a change may be sent.
            if (!apply.IsEnabled)
                return;
            var action = ToolAction();
            var change = new PdfContentChange(action, number, action is "replace-text" or "insert-text" ? text.Text : null,
                action is "insert-text" or "insert-image" or "move-image" ? bounds : null,
                action is "insert-image" or "replace-image" ? imagePath : null,
                action is "replace-text" or "insert-text" ? fontPath : null,
                action == "insert-text" ? new PdfContentFontStyle((float)size.Value, 0, 0, 0, 1.25f) : null,
                action == "replace-text" ? texts : null,
                action is "move-image" or "replace-image" ? image : null);
            Track(RunCommand("edit", change));
        }

        internal void UndoClick(object sender, RoutedEventArgs args) => Track(RunCommand("undo", null));

        internal void RedoClick(object sender, RoutedEventArgs args) => Track(RunCommand("redo", null));

        internal void ExportClick(object sender, RoutedEventArgs args) => Track(RunCommand("export", null));

        /// <summary>
        /// `number` is a zero-based page index; the previous and next buttons step it by one.
        /// </summary>
        internal void PreviousPageClick(object sender, RoutedEventArgs args) => Track(LoadPage(number - 1, false));

        internal void NextPageClick(object sender, RoutedEventArgs args) => Track(LoadPage(number + 1, false));

        internal void ReloadClick(object sender, RoutedEventArgs args) => Track(LoadPage(number, true));

        internal void GoToEnteredPage()
        {
            // The entry is one-based. With 10 pages, "3" loads index 2, while "0", "11",
            // non-numbers or no loaded state only show the range message.
            if (state is not null && int.TryParse(jump.Text, out var entered) && entered >= 1 && entered <= state.PageCount)
                Track(LoadPage(entered - 1, false));
            else
                message.Text = "請輸入文件範圍內的頁碼。";
        }

        internal void GoClick(object sender, RoutedEventArgs args) => GoToEnteredPage();

        internal void JumpKeyDown(object sender, KeyRoutedEventArgs e)
        {
            if (e.Key == VirtualKey.Enter)
            {
                GoToEnteredPage();
                // Marking Enter as handled stops it from being processed again by parent elements.
                e.Handled = true;
            }
        }

        /// <summary>
        /// 0.8 and 1.25 are reciprocals, so zooming out once and then in once returns to the same
        /// scale.
        /// </summary>
        internal void ZoomOutClick(object sender, RoutedEventArgs args) => page.Zoom(0.8);

        internal void ZoomInClick(object sender, RoutedEventArgs args) => page.Zoom(1.25);

        internal void FitClick(object sender, RoutedEventArgs args) => page.Fit();

        internal void StopClick(object sender, RoutedEventArgs args)
        {
            // Rendering and the running operation are cancelled separately; either one may be
            // absent.
            rendering?.Cancel();
            operation?.Cancel();
        }

        internal void OpenCopyClick(object sender, RoutedEventArgs args)
        {
            // Opening the copy needs an exported copy and an editable state.
            if (!CanEdit() || exportedCopy is null)
                return;
            // A pending destination box or typed text that differs from the selected text counts
            // as unapplied input and blocks opening.
            if (bounds is not null || text.Text != selectedText)
            {
                message.Text = "請先套用或取消尚未儲存的輸入，再開啟副本。";
                return;
            }
            // The copy to open is recorded before closing so it can be picked up after the window
            // has closed.
            requestedCopy = exportedCopy;
            window.Close();
        }

        internal void RevealClick(object sender, RoutedEventArgs args)
        {
            try { MainWindow.Reveal(output); }
            catch (Exception exception) { message.Text = ProcessingErrors.Describe(exception); }
        }

        internal void PanelKeyDown(object sender, KeyRoutedEventArgs e)
        {
            // Arrow keys are left alone while a TextBox has focus or the tool selector has any
            // focus, so caret movement and list navigation keep working.
            if (FocusManager.GetFocusedElement(panel.XamlRoot) is TextBox || tool.FocusState != FocusState.Unfocused)
                return;
            // The enabled state of the previous and next buttons doubles as the page range check
            // for keyboard navigation.
            if (e.Key == VirtualKey.Left && previous.IsEnabled)
            {
                Track(LoadPage(number - 1, false));
                e.Handled = true;
            }
            else if (e.Key == VirtualKey.Right && next.IsEnabled)
            {
                Track(LoadPage(number + 1, false));
                e.Handled = true;
            }
        }

        internal void BeginQuit()
        {
            // Quitting is three steps: `BeginQuit` marks the window and stops rendering,
            // `CanQuitAsync` decides, and `EndQuit` closes or restores the controls.
            quitting = true;
            rendering?.Cancel();
            UpdateControls();
        }

        internal async Task<bool> CanQuitAsync()
        {
            // An open picker refuses the quit at once, because its await cannot be joined here.
            if (choosing)
                return false;
            // A snapshot of the tracked tasks is awaited, and the answer is whether no work is
            // still marked as running afterwards.
            await Task.WhenAll(tasks.ToArray());
            return !working;
        }

        internal void EndQuit(bool approved)
        {
            quitting = false;
            // When the quit is refused, the controls are refreshed so those disabled by
            // `BeginQuit` come back.
            if (approved) window.Close();
            else if (!closed) UpdateControls();
        }

        internal void WindowClosed(object sender, WindowEventArgs args)
        {
            owner.pendingToolShutdown.Unregister(quit);
            closed = true;
            // Setting `closed` and increasing `generation` let async paths that are still pending
            // skip their UI updates. `TrySetResult` tolerates the completion having been set
            // already.
            ++generation; lifetime.Cancel(); page.Show(null, null, null); done.TrySetResult();
        }

        internal void WindowActivated(object sender, WindowActivatedEventArgs e)
        {
            // Only deactivation cancels the page's in-progress interaction; activation events are
            // ignored.
            if (e.WindowActivationState != WindowActivationState.Deactivated) return;
            page.Cancel();
        }
    }
    /// <summary>
    /// Holds an object id and serves as a predicate that matches the image target with that id.
    /// </summary>
    sealed class ImageTargetMatch { public int id { get; set; }

        internal bool Matches(PdfContentImageTarget t)
        {
            return t.Object == id;
        }
    }
    sealed class ContentEditorShortcut { public string action { get; set; }
        public PdfContentEditorWindow editorWindow { get; set; }

        internal void ShortcutInvoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs e)
        {
            // 復原與重做是常見文字編輯手勢；文字輸入中仍讓 TextBox 維持原生還原行為。
            if (FocusManager.GetFocusedElement(editorWindow.panel.XamlRoot) is TextBox) return;
            // The shortcut is marked handled even when nothing runs, so it is not passed on to
            // other handlers. The command runs only when editing is allowed and the state reports
            // an undo or redo as available.
            e.Handled = true;
            if (editorWindow.CanEdit() && (action == "undo" ? editorWindow.state.CanUndo : editorWindow.state.CanRedo)) editorWindow.Track(editorWindow.RunCommand(action, null));
        }
    }
    /// <summary>
    /// Holds the flatten dialog's controls and run state. `running` blocks closing and routes the
    /// cancel button to the token while a request is in flight.
    /// </summary>
    sealed class FlattenDialog
    {
        public CancellationTokenSource cancellation { get; set; }
        public ContentDialog dialog { get; set; }
        public CheckBox forms { get; set; }
        public CheckBox annotations { get; set; }
        public bool running { get; set; }
        public Button cancel { get; set; }
        public TextBlock note { get; set; }
        public MainWindow mainWindow { get; set; }
        public string source { get; set; }
        public PdfFlattenResult output { get; set; }
        public Action<WorkerProgress> progress { get; set; }

        internal void CancelClick(object sender, RoutedEventArgs args)
        {
            cancellation.Cancel();
        }

        internal void UpdatePrimaryButton()
        {
            // The flatten button is enabled only when at least one of forms or annotations is
            // checked.
            dialog.IsPrimaryButtonEnabled = forms.IsChecked == true || annotations.IsChecked == true;
        }

        internal void ced(object sender, RoutedEventArgs args)
        {
            UpdatePrimaryButton();
        }

        internal void cee(object sender, RoutedEventArgs args)
        {
            UpdatePrimaryButton();
        }

        internal void cef(object sender, RoutedEventArgs args)
        {
            UpdatePrimaryButton();
        }

        internal void ceg(object sender, RoutedEventArgs args)
        {
            UpdatePrimaryButton();
        }

        internal void DialogClosing(ContentDialog sender, ContentDialogClosingEventArgs e)
        {
            // While the worker request runs, every attempt to close the dialog is refused.
            if (running) e.Cancel = true;
        }

        internal void CancelIfRunning(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            if (running) cancellation.Cancel();
        }

        /// <summary>
        /// The deferral holds the dialog open until the request ends. A cancellation shows its note
        /// and lets the dialog close with `output` left unset; any other failure sets `e.Cancel` so
        /// the dialog stays open showing the error.
        /// </summary>
        internal async void FlattenClick(ContentDialog sender, ContentDialogButtonClickEventArgs e)
        {
            var deferral = e.GetDeferral();
            try
            {
                running = true;
                forms.IsEnabled = annotations.IsEnabled = dialog.IsPrimaryButtonEnabled = false;
                cancel.Visibility = Visibility.Visible;
                note.Text = "正在固定外觀並核對副本…";
                // The request has a two-minute limit. `??=` stores `ReportProgress` the first time
                // and reuses the stored handler afterwards. `ConfigureAwait(true)` resumes on the
                // UI thread, so the control updates that follow are made there.
                output = await mainWindow.worker.Request<PdfFlattenResult>(new WorkerRequest("pdf-flatten", source, Flatten: new PdfFlattenOptions(forms.IsChecked == true, annotations.IsChecked == true)),
                         cancellation.Token, progress ??= ReportProgress, null, TimeSpan.FromMinutes(2)).ConfigureAwait(true);
            }
            catch (OperationCanceledException) { note.Text = "已取消，原檔未變更。"; }
            catch (Exception exception) { e.Cancel = true; note.Text = ProcessingErrors.Describe(exception); }
            finally
            {
                // The inputs and the primary button are restored on every outcome, and the
                // deferral completes last so the dialog acts only after its state is consistent.
                running = false; forms.IsEnabled = annotations.IsEnabled = true; UpdatePrimaryButton(); cancel.Visibility = Visibility.Collapsed;
                deferral.Complete();
            }
        }

        internal void ReportProgress(WorkerProgress p)
        {
            // Progress is marshalled to the UI thread at low priority. `running` is checked when
            // the item runs, so a report arriving after the request has finished does not
            // overwrite the final note. Stage "S" with 3 of 10 shows "S：3 / 10 頁"; a total of 0
            // shows just "S".
            mainWindow.DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () =>
            {
                if (running) note.Text = p.Total > 0 ? $"{p.Stage}：{p.Completed} / {p.Total} 頁" : p.Stage;
            });
        }
    }
    /// <summary>
    /// Shows one captured progress value in the dialog's note with the same format as
    /// `ReportProgress`, and only while the flatten is running.
    /// </summary>
    sealed class FlattenProgress
    {
        public WorkerProgress p { get; set; }
        public FlattenDialog flattenDialog { get; set; }

        internal void ShowProgress()
        {
            if (flattenDialog.running) flattenDialog.note.Text = p.Total > 0 ? $"{p.Stage}：{p.Completed} / {p.Total} 頁" : p.Stage;
        }
    }
    /// <summary>
    /// Reports the current choice for one form field through `update`: null when the choice matches
    /// the field's original, otherwise a `PdfFormEdit`.
    /// </summary>
    sealed class FormChoiceState
    {
        public Action<PdfFormEdit> update { get; set; }
        public PdfFormOptions options { get; set; }
        public PdfFormField field { get; set; }
        public TextBox input { get; set; }
        public ComboBox picker { get; set; }
        public int customIndex { get; set; }

        internal void SendSelection(int[] selected)
        {
            // The original selection [2] followed by picking index 2 sends null; picking [1] sends
            // an edit with empty text and that selection.
            update(options.Selected.SequenceEqual(selected) ? null : new PdfFormEdit(field.Page, field.Annotation, "", null, selected));
        }

        internal void SendText()
        {
            // Typed text counts as unchanged only when no option was originally selected and the
            // text equals the field's stored value.
            update(options.Selected.Length == 0 && field.Value == input.Text ? null : new PdfFormEdit(field.Page, field.Annotation, input.Text, null, null));
        }

        internal void PickerChanged(object sender, SelectionChangedEventArgs args)
        {
            // The custom entry is at `customIndex` only when the options allow custom text; the
            // input box is shown just for that entry.
            var custom = options.Custom && picker.SelectedIndex == customIndex;
            input.Visibility = custom ? Visibility.Visible : Visibility.Collapsed;
            if (custom) SendText();
            else if (picker.SelectedIndex >= 0) SendSelection([picker.SelectedIndex]);
        }

        internal void InputChanging(TextBox sender, TextBoxTextChangingEventArgs args)
        {
            if (options.Custom && picker.SelectedIndex == customIndex) SendText();
        }

        internal void ClearClick(object sender, RoutedEventArgs args)
        {
            // Clearing sets the index to -1 and sends an empty selection. PickerChanged ignores the -1 so it
            // does not overwrite this.
            picker.SelectedIndex = -1;
            SendSelection([]);
        }
    }
    /// <summary>
    /// Sends the multi-select list's selected option indices through the shared choice state.
    /// </summary>
    sealed class FormChoiceList { public ListView list { get; set; }
        public FormChoiceState choiceState { get; set; }

        internal void ListSelectionChanged(object sender, SelectionChangedEventArgs args)
        {
            // Indices are sorted so the same set of choices compares equal in SendSelection whatever order
            // the user clicked them.
            choiceState.SendSelection([.. list.SelectedItems.Cast<FormOption>().Select(r => r.Index).Order()]);
        }
    }
    sealed partial class Designer
    {
        public List<PdfDesignField> fields { get; set; }
        public Dictionary<string, PdfDesignField> originals { get; set; }
        public Button add { get; set; }
        public PdfDesignPage view { get; set; }
        public TextBlock note { get; set; }
        public bool refitting { get; set; }
        public bool addingDropdown { get; set; }
        public bool addingCheck { get; set; }
        public CancellationTokenSource activeRender { get; set; }
        public CancellationTokenSource lifetime { get; set; }
        public int page { get; set; }
        public int revision { get; set; }
        public Button previous { get; set; }
        public Button next { get; set; }
        public PdfDesignInfo state { get; set; }
        public TextBlock pageLabel { get; set; }
        public string source { get; set; }
        public MainWindow mainWindow { get; set; }
        public bool syncing { get; set; }
        public ComboBox selector { get; set; }
        public StackPanel editor { get; set; }
        public CheckBox currentCheck { get; set; }
        public CheckBox defaultCheck { get; set; }
        public PdfDropdownEditor dropdown { get; set; }
        public TextBox value { get; set; }
        public TextBox preset { get; set; }
        public TextBox name { get; set; }
        public CheckBox hidden { get; set; }
        public Button remove { get; set; }
        public ContentDialog dialog { get; set; }
        public ScrollViewer body { get; set; }
        public string output { get; set; }

        /// <summary>
        /// A field is a change when it is new (no `Original` key) or its settings differ from the
        /// original under that key. The dictionary lookup throws if that key is missing.
        /// </summary>
        internal PdfDesignField[] Changes()
        {
            return fields.Where(f => f.Original is null || !f.SameSettings(originals[f.Original])).ToArray();
        }

        /// <summary>
        /// The add button's caption flips while placing. The note shows the refit hint first;
        /// otherwise, while placing, it shows the dropdown, checkbox or text field hint in that
        /// order; otherwise it shows the general instructions.
        /// </summary>
        internal void Sync()
        {
            add.Content = view.Placing ? "取消框選" : "新增文字欄位";
            note.Text = refitting
                ? "在同一頁拖曳，框出所選欄位的新位置與大小。"
                : view.Placing
                    ? addingDropdown ? "在頁面拖曳框出下拉選單。" : addingCheck ? "在頁面拖曳框出核取方塊。" : "在頁面拖曳框出文字欄位。"
                    : "點選頁面方框或從欄位清單選取，修改後另存本機表單原文。";
        }
    }
}
