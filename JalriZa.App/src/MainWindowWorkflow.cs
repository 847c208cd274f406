/*
 * Holds the state of the form-fill dialog and maps between the preview image and field bounds,
 * which are fractions of the page. The raster is fitted into the sheet at one uniform scale and
 * centred, and SizeHighlight and Select both compute that same scale and offset, in opposite
 * directions. SelectGroup shows the control that matches the field's kind and, for buttons, takes
 * the checked state from any pending edit in the same group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Windows.Foundation;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using JalriZa.Core;

namespace JalriZa.App;

public sealed partial class MainWindow : Window
{
    sealed partial class FormEditSession
    {
        public Border highlight = null!;
        public Raster? displayed;
        public ComboBox selector = null!;
        public PdfFormField[] fields = null!;
        public Grid sheet = null!;
        public Button radio = null!;
        public CheckBox checkbox = null!;
        public TextBox value = null!;
        /// <summary>
        /// Pending button changes, keyed like changes by page and annotation; SelectGroup expects
        /// each entry here to have a changes entry whose Checked is set.
        /// </summary>
        public Dictionary<(int Page, int Annotation), PdfFormField> buttonEdits = null!;
        public Dictionary<(int Page, int Annotation), PdfFormEdit> changes = null!;
        public bool syncing;
        public ContentDialog dialog = null!;
        public StackPanel choices = null!;
        public int requestedPage;
        public Image preview = null!;
        public MainWindow window = null!;
        public string source = "";
        public CancellationTokenSource lifetime = null!;
        public TextBlock note = null!;
        public ScrollViewer body = null!;

        public PdfFormInfo form = null!;
        public string? output;

        public void SizeHighlight()
        {
            highlight.Visibility = Visibility.Collapsed;
            if (displayed is null || selector.SelectedIndex < 0) return;
            var p = fields[selector.SelectedIndex].Bounds;
            // For example, an 800x600 sheet and a 400x400 raster give scale 1.5, a 600x600 image
            // and a left offset of 100, so a field at X 0.5 starts 400 from the left.
            var scale = Math.Min(sheet.ActualWidth / displayed.Width, sheet.ActualHeight / displayed.Height);
            if (!p.Valid || scale <= 0) return;
            var width = displayed.Width * scale;
            var height = displayed.Height * scale;
            highlight.Width = p.Width * width;
            highlight.Height = p.Height * height;
            highlight.Margin = new((sheet.ActualWidth - width) / 2 + p.X * width, (sheet.ActualHeight - height) / 2 + p.Y * height, 0, 0);
            highlight.Visibility = Visibility.Visible;
        }

        public void Resize(object _, SizeChangedEventArgs __) => SizeHighlight();
        public void Select(object _, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs args)
        {
            if (displayed is null || selector.SelectedIndex < 0) return;
            var scale = Math.Min(sheet.ActualWidth / displayed.Width, sheet.ActualHeight / displayed.Height);
            if (scale <= 0) return;
            var width = displayed.Width * scale;
            var height = displayed.Height * scale;
            var point = args.GetPosition(sheet);
            // Converts the tap point back into page fractions as a zero-size box for hit testing.
            var file = new Box((point.X - (sheet.ActualWidth - width) / 2) / width, (point.Y - (sheet.ActualHeight - height) / 2) / height, 0, 0);
            // Only fields on the page of the current selection are tested, and the first match in
            // array order wins.
            var hit = Array.FindIndex(fields, f => f.Page == fields[selector.SelectedIndex].Page && f.Bounds.Contains(file));
            if (hit < 0) return;
            selector.SelectedIndex = hit;
            // Focus goes to the control for the field's kind: radio, checkbox, selector for
            // choices, or the text box.
            Control next = fields[hit].Button is { Radio: true } ? radio : fields[hit].Button is not null ? checkbox :
                fields[hit].Choice ? selector : value;
            next.Focus(FocusState.Programmatic);
        }

        public void SelectGroup(PdfFormField field)
        {
            var button = field.Button;
            value.Visibility = button is null && !field.Choice ? Visibility.Visible : Visibility.Collapsed;
            checkbox.Visibility = button is { Radio: false } ? Visibility.Visible : Visibility.Collapsed;
            radio.Visibility = button is { Radio: true } ? Visibility.Visible : Visibility.Collapsed;
            if (button is null) return;
            var selected = buttonEdits.Values.FirstOrDefault(target => PdfFormButton.SameGroup(field, target));
            // A pending edit in the same group decides the state; with none, the button's stored
            // state is used.
            var state = selected is null ? button.Checked : PdfFormButton.After(field, selected, changes[(selected.Page, selected.Annotation)].Checked!.Value);
            // syncing marks the IsChecked change as programmatic rather than a user edit.
            syncing = true;
            try
            {
                checkbox.IsChecked = state;
                radio.Content = state ? "已選擇此項" : "選擇此項";
                // A chosen radio option cannot be unchosen from here, so its button is disabled.
                radio.IsEnabled = !state;
            }
            finally { syncing = false; }
        }
    }
}
