/*
 * Drives the form designer dialog: page changes request a rendered preview from the worker,
 * selecting a field fills the editor controls, and edits in those controls are written back into
 * the fields list. Jump cancels any earlier render and increments a revision counter, and a raster
 * or error is shown only if no newer Jump started in the meantime, so late results are dropped.
 * Select sets the syncing flag while it fills the controls so that their change events do not call
 * Update and overwrite the field. Edits to fields that came from the document re-render the page,
 * while fields added here only redraw the overlay. Save sends every change together with the form
 * fingerprint, and keeps the dialog open if the request fails.
 */
using System;
using System.Buffers.Binary;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Pickers;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Input;
using JalriZa.Core;

namespace JalriZa.App;

public sealed partial class MainWindow : Window
{
    sealed partial class Designer
    {
        internal async Task Jump(int target, bool refreshDraft = false)
        {
            // Cancel the previous preview first; the new source is linked to lifetime, so closing
            // the dialog also cancels this render.
            activeRender?.Cancel();
            using var render = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            activeRender = render;
            page = target;
            view.Page = page;
            // The captured revision marks this request; any later Jump increments it, and this
            // result is then discarded.
            var request = ++revision;
            previous.IsEnabled = page > 0;
            next.IsEnabled = page + 1 < state.Pages;
            pageLabel.Text = $"{page + 1} / {state.Pages}";
            // A plain page change clears the image at once, while a draft refresh keeps the old
            // image until the new one arrives.
            if (!refreshDraft) view.Show(null, null);
            try
            {
                // Draft refreshes are debounced: a newer Jump cancels this 300 ms wait, so quick
                // option edits lead to a single render.
                if (refreshDraft) await Task.Delay(300, render.Token);
                // Only fields from the document on this page are sent. Non-dropdown fields copy
                // bounds, hidden state and, for checkboxes, the value onto the original record,
                // while dropdowns send the whole edited field under the original name. Edits whose
                // settings equal the original are dropped.
                var edits = fields.Where(f => f.Page == target && f.Original is not null).Select(f =>
                {
                    var original = originals[f.Original!];
                    return f.Options is null
                        ? original with { Bounds = f.Bounds, Value = f.OnName is null ? original.Value : f.Value, Hidden = f.Hidden }
                        : f with { Name = original.Name };
                }).Where(f => !f.SameSettings(originals[f.Original!])).ToArray();
                // With no effective edits the plain page render is requested instead of the design
                // preview.
                var raster = await mainWindow.worker.Request<Raster>(edits.Length == 0
                    ? new("render", source, target)
                    : new("pdf-design-preview", source, target, FormDesign: new PdfDesignChanges(state.Fingerprint, edits)),
                    render.Token);
                if (request == revision && !lifetime.IsCancellationRequested)
                    view.Show(raster, Bitmap(raster));
            }
            catch (Exception e)
            {
                // Errors, including cancellation by a newer Jump, are reported only for the
                // current request.
                if (request == revision && !lifetime.IsCancellationRequested) note.Text = JalriZa.Core.ProcessingErrors.Describe(e);
            }
            finally
            {
                // Clear the shared reference only if a later Jump has not replaced it; the using
                // declaration disposes the source.
                if (ReferenceEquals(activeRender, render)) activeRender = null;
            }
        }

        internal void Select(int index)
        {
            // While syncing is set, Update and the other edit handlers return without touching the
            // field.
            syncing = true;
            try
            {
                // Any selection change, including deselection, ends a pending refit.
                if (refitting)
                {
                    refitting = false;
                    view.Placing = false;
                    Sync();
                }
                view.Selected = index;
                selector.SelectedIndex = index;
                editor.Visibility = index < 0 ? Visibility.Collapsed : Visibility.Visible;
                if (index >= 0)
                {
                    var f = fields[index];
                    var button = f.OnName is not null;
                    // Fields with OnName are checkboxes and show the two tick boxes, fields with
                    // Options show the option editor, and the rest show the value and default text
                    // boxes.
                    currentCheck.Visibility = defaultCheck.Visibility = button ? Visibility.Visible : Visibility.Collapsed;
                    dropdown.Visibility = f.Options is null ? Visibility.Collapsed : Visibility.Visible;
                    if (f.Options is not null) dropdown.Bind(f);
                    value.Visibility = preset.Visibility = button || f.Options is not null ? Visibility.Collapsed : Visibility.Visible;
                    // For example, with OnName "Yes" and Value "Off" the box is shown unticked.
                    currentCheck.IsChecked = button && f.Value == f.OnName;
                    defaultCheck.IsChecked = button && f.Preset == f.OnName;
                    name.Text = f.Name;
                    value.Text = f.Value;
                    preset.Text = f.Preset;
                    hidden.IsChecked = f.Hidden;
                    // Only fields added in this session, which have no Original, can be removed.
                    remove.Visibility = f.Original is null ? Visibility.Visible : Visibility.Collapsed;
                    view.Placing = false;
                    Sync();
                }
            }
            finally { syncing = false; }
            view.Draw();
        }

        internal void Update()
        {
            // Ignored while Select is filling the controls, or when nothing is selected.
            if (syncing || view.Selected < 0) return;
            var index = view.Selected;
            var f = fields[index];
            // Dropdowns keep their value and preset, which are set only through Options.
            // Checkboxes store OnName when ticked; unticking replaces the on value with "Off".
            fields[index] = f with
            {
                Name = name.Text,
                Value = f.Options is not null ? f.Value : f.OnName is null ? value.Text : currentCheck.IsChecked == true ? f.OnName! : f.Value == f.OnName ? "Off" : f.Value!,
                Preset = f.Options is not null ? f.Preset : f.OnName is null ? preset.Text : defaultCheck.IsChecked == true ? f.OnName! : f.Preset == f.OnName ? "Off" : f.Preset!,
                Hidden = hidden.IsChecked == true
            };
            ((ComboBoxItem)selector.Items[index]).Content = DesignFieldLabel(fields[index]);
            // Save stays enabled only while Changes() reports something to write.
            dialog.IsPrimaryButtonEnabled = Changes().Length != 0;
        }

        internal async void Options(PdfDesignOption[] options, string? active, string? reset, bool custom)
        {
            // Applies only to a selected dropdown field.
            if (syncing || view.Selected < 0 || fields[view.Selected].Options is null) return;
            fields[view.Selected] = fields[view.Selected] with { Options = options, Value = active, Preset = reset, AllowCustom = custom };
            dialog.IsPrimaryButtonEnabled = Changes().Length != 0;
            // Document fields take the debounced draft render, while new fields only need the
            // overlay redrawn.
            if (fields[view.Selected].Original is not null) await Jump(page, true); else view.Draw();
        }

        internal async void ChangeField(object _, SelectionChangedEventArgs __)
        {
            var index = selector.SelectedIndex;
            if (syncing || index < 0) return;
            Select(index);
            // The selection is applied first, and the page is switched only when the field lies on
            // a different one.
            if (fields[index].Page != page) await Jump(fields[index].Page);
        }

        internal void EditName(TextBox _, TextBoxTextChangingEventArgs __) => Update();
        internal void EditValue(TextBox _, TextBoxTextChangingEventArgs __) => Update();
        internal void EditDefault(TextBox _, TextBoxTextChangingEventArgs __) => Update();

        internal async void EditHidden(object _, RoutedEventArgs __)
        {
            if (syncing || view.Selected < 0) return;
            Update();
            // Hiding a document field changes the rendered page, so it is rendered again.
            if (fields[view.Selected].Original is not null) await Jump(page); else view.Draw();
        }

        internal void EditCurrentCheck(object _, RoutedEventArgs __) => Update();
        internal void EditDefaultCheck(object _, RoutedEventArgs __) => Update();

        /// <summary>
        /// The selection is cleared before moving to another page.
        /// </summary>
        internal async void PreviousPage(object _, RoutedEventArgs __) { if (page > 0) { Select(-1); await Jump(page - 1); } }
        internal async void NextPage(object _, RoutedEventArgs __) { if (page + 1 < state.Pages) { Select(-1); await Jump(page + 1); } }
        /// <summary>
        /// Text insert toggles placing mode, while the checkbox and dropdown modes always switch it
        /// on; each mode clears the others.
        /// </summary>
        internal void BeginInsert(object _, RoutedEventArgs __) { addingDropdown = addingCheck = refitting = false; view.Placing = !view.Placing; Sync(); }
        internal void BeginCheckbox(object _, RoutedEventArgs __) { addingDropdown = refitting = false; addingCheck = view.Placing = true; Sync(); }
        internal void BeginDropdown(object _, RoutedEventArgs __) { addingDropdown = true; addingCheck = refitting = false; view.Placing = true; Sync(); }
        /// <summary>
        /// Refit keeps the chosen kind flags and reuses placing mode to draw new bounds for the
        /// selected field.
        /// </summary>
        internal void BeginRefit(object _, RoutedEventArgs __) { refitting = view.Placing = true; Sync(); }

        internal async void Add(Box box)
        {
            // Boxes the view reports as too small are rejected with a note.
            if (!view.FitsField(box)) { note.Text = "範圍太小，請重新框選欄位。"; return; }
            // In refit mode the drawn box replaces the selected field's bounds, but only if that
            // field is on the page shown.
            if (refitting)
            {
                var index = view.Selected;
                if (index < 0 || fields[index].Page != page) return;
                fields[index] = fields[index] with { Bounds = box };
                Select(index);
                dialog.IsPrimaryButtonEnabled = Changes().Length != 0;
                if (fields[index].Original is not null) await Jump(page);
                return;
            }
            // The default name is the prefix for the current mode plus the lowest number not taken
            // by a field name or a reserved name, either exactly or as the start of a dotted name.
            // For example, if prefix+"1" and prefix+"2.a" are taken, the number becomes 3.
            var used = fields.Select(f => f.Name).Concat(state.Reserved).ToHashSet();
            var prefix = addingDropdown ? "下拉選單" : addingCheck ? "核取方塊" : "文字欄位";
            int number = 1;
            while (used.Contains(prefix + number) || used.Any(s => s.StartsWith(prefix + number + ".", StringComparison.Ordinal))) number++;
            // A new checkbox starts with value and preset "Off" and the on value "Yes", and a
            // dropdown starts with two options; a null Original marks the field as added here.
            var field = new PdfDesignField(page, null, box, prefix + number, addingCheck ? "Off" : "", addingCheck ? "Off" : "", false, addingCheck ? "Yes" : null,
                addingDropdown ? [new("選項1", "選項1"), new("選項2", "選項2")] : null);
            fields.Add(field);
            selector.Items.Add(new ComboBoxItem { Content = DesignFieldLabel(field) });
            Select(fields.Count - 1);
            dialog.IsPrimaryButtonEnabled = true;
            name.Focus(FocusState.Programmatic);
            name.SelectAll();
        }

        internal void Remove(object _, RoutedEventArgs __)
        {
            var index = view.Selected;
            // Fields from the document cannot be removed.
            if (index < 0 || fields[index].Original is not null) return;
            // The selection is cleared first so that the view and the selector do not keep the
            // index being removed.
            Select(-1);
            fields.RemoveAt(index);
            selector.Items.RemoveAt(index);
            view.Draw();
            dialog.IsPrimaryButtonEnabled = Changes().Length != 0;
        }

        internal async void Save(ContentDialog _, ContentDialogButtonClickEventArgs args)
        {
            // The deferral holds the dialog open until the save request finishes.
            var wait = args.GetDeferral();
            body.IsEnabled = false;
            try
            {
                output = await mainWindow.worker.Request<string>(new("pdf-design-save", source, 0, null, null, null, 1600,
                    FormDesign: new PdfDesignChanges(state.Fingerprint, Changes())), lifetime.Token);
            }
            catch (Exception e)
            {
                // Cancelling the button click keeps the dialog open so the error note can be read.
                args.Cancel = true;
                note.Text = JalriZa.Core.ProcessingErrors.Describe(e);
            }
            finally
            {
                body.IsEnabled = true;
                wait.Complete();
            }
        }

        internal async void Opened(ContentDialog _, ContentDialogOpenedEventArgs __) => await Jump(page);
    }
}
