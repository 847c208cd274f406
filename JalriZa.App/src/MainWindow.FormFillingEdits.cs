/*
 * Collects pending edits to PDF form fields inside a dialog and saves them through the background
 * worker. Each edit is keyed by page and annotation number in changes, and the dialog's save
 * button is enabled only while changes has entries. Picking a field shows its pending or current
 * value and renders its page, ignoring renders that finish after another page was requested.
 * Saving sends every pending change together with the form's fingerprint.
 */
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using JalriZa.Core;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.UI;
using WinRT.Interop;

namespace JalriZa.App;

public sealed partial class MainWindow : Window
{
    sealed partial class FormEditSession
    {
        /// <summary>
        /// Records a checkbox or radio edit, keeping at most one pending edit for each button
        /// group.
        /// </summary>
        public void SetButton(bool wanted)
        {
            // Ignores events raised while the controls are being synced and events with no field
            // selected.
            if (syncing || selector.SelectedIndex < 0) return;
            PdfFormField field = fields[selector.SelectedIndex];
            if (field.Button is null) return;
            // An earlier edit in the same group is dropped first, so choosing a second radio
            // button replaces the first choice.
            KeyValuePair<(int, int), PdfFormField> previous = buttonEdits.FirstOrDefault(pair => PdfFormButton.SameGroup(field, pair.Value));
            if (previous.Value is not null)
            {
                changes.Remove(previous.Key);
                buttonEdits.Remove(previous.Key);
            }
            // Going back to the field's original state leaves no pending change.
            if (field.Button.Checked != wanted)
            {
                (int, int) key = (field.Page, field.Annotation);
                changes[key] = new(field.Page, field.Annotation, "", wanted, null);
                buttonEdits[key] = field;
            }
            ShowButtonToggle(field);
            dialog.IsPrimaryButtonEnabled = changes.Count > 0;
        }
        public void CheckBoxChecked(object sender, RoutedEventArgs args) => SetButton(true);
        public void CheckBoxUnchecked(object sender, RoutedEventArgs args) => SetButton(false);
        /// <summary>
        /// Radio buttons handle only Checked; another button's Checked event covers the unchecking.
        /// </summary>
        public void RadioChecked(object sender, RoutedEventArgs args) => SetButton(true);
        public async void SelectFormField(object sender, SelectionChangedEventArgs args)
        {
            if (selector.SelectedIndex < 0) return;
            PdfFormField field = fields[selector.SelectedIndex];
            ShowButtonToggle(field);
            (int, int) key = (field.Page, field.Annotation);
            // The choice editor returns null to clear the pending edit for this field.
            ShowFormChoices(choices, field, changes.GetValueOrDefault(key), edit =>
            {
                if (edit is null) changes.Remove(key);
                else changes[key] = edit;
                dialog.IsPrimaryButtonEnabled = changes.Count > 0;
            });
            value.AcceptsReturn = field.Multiline;
            // A pending edit takes priority over the value stored in the file.
            value.Text = (changes.TryGetValue((field.Page, field.Annotation), out var pending) ? pending.Value : null) ?? field.Value;
            // On the same page only the highlight is resized, and no new render is requested.
            if (requestedPage == field.Page)
            {
                SizeHighlight();
                return;
            }
            requestedPage = field.Page;
            displayed = null;
            SizeHighlight();
            preview.Source = null;
            try
            {
                // After this await the user may have picked a field on another page, so the result
                // is checked before it is shown.
                Raster image = await window.worker!.Request<Raster>(new("render", source, field.Page, null, null, null, 800), lifetime.Token);
                if (requestedPage != field.Page || lifetime.IsCancellationRequested) return;
                displayed = image;
                preview.Source = Bitmap(image);
                SizeHighlight();
            }
            catch (Exception error)
            {
                // Errors from a stale or cancelled render are not shown.
                if (!lifetime.IsCancellationRequested && requestedPage == field.Page)
                    note.Text = ProcessingErrors.Describe(error);
            }
        }
        public void EditTextField(TextBox sender, TextBoxTextChangingEventArgs args)
        {
            if (selector.SelectedIndex < 0) return;
            PdfFormField field = fields[selector.SelectedIndex];
            // Buttons and choice fields are edited elsewhere, not through the text box.
            if (field.Button is not null || field.Choice) return;
            if (value.Text == field.Value) changes.Remove((field.Page, field.Annotation));
            else changes[(field.Page, field.Annotation)] = new(field.Page, field.Annotation, value.Text);
            dialog.IsPrimaryButtonEnabled = changes.Count > 0;
        }
        public async void SaveForm(ContentDialog _, ContentDialogButtonClickEventArgs args)
        {
            // The deferral keeps the dialog open until the save finishes.
            var deferral = args.GetDeferral();
            body.IsEnabled = false;
            try
            {
                output = await window.worker!.Request<string>(new("pdf-form-save", source,
                    FormChanges: new PdfFormChanges(form.Fingerprint, [.. changes.Values])));
            }
            catch (Exception error)
            {
                // Cancelling the close keeps the dialog open so the error message stays visible
                // and the user can try again.
                args.Cancel = true;
                note.Text = ProcessingErrors.Describe(error);
            }
            finally
            {
                body.IsEnabled = true;
                deferral.Complete();
            }
        }
    }
}
