using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using JalriZa.Core;

namespace JalriZa.App;

public sealed partial class MainWindow
{
    // The form-filling dialog: text fields use the value box, buttons the check box or the radio
    // button, and choice fields one check box per option.
    sealed partial class FormEditSession
    {

        // The pending edit of a button's group decides what the button shows; without one it
        // shows the state saved in the file.
        void ShowButtonToggle(PdfFormField field)
        {
            syncing = true;
            try
            {
                var button = field.Button;
                checkbox.Visibility = button is { Radio: false } ? Visibility.Visible : Visibility.Collapsed;
                radio.Visibility = button is { Radio: true } ? Visibility.Visible : Visibility.Collapsed;
                value.Visibility = button is null && !field.Choice ? Visibility.Visible : Visibility.Collapsed;
                if (button is null) return;
                var pending = buttonEdits.Values.FirstOrDefault(other => PdfFormButton.SameGroup(field, other));
                var shown = pending is null ? button.Checked : PdfFormButton.After(field, pending, changes[(pending.Page, pending.Annotation)].Checked == true);
                if (button.Radio) radio.Content = (shown ? "● " : "○ ") + button.Option;
                else checkbox.IsChecked = shown;
            }
            finally { syncing = false; }
        }

        // Choice fields: a list for multiple choices, otherwise a picker with a free-text entry
        // when the field allows one. Choosing what the file holds again leaves no pending edit.
        static void ShowFormChoices(StackPanel host, PdfFormField field, PdfFormEdit? edit, Action<PdfFormEdit?> changed)
        {
            host.Children.Clear();
            if (field.Options is not { } options) return;
            var selected = edit?.Selected ?? options.Selected;
            if (options.Multiple)
            {
                var list = new ListView { SelectionMode = ListViewSelectionMode.Multiple, MaxHeight = 200, ItemsSource = options.Labels.Select((label, index) => new FormOption(index, label)).ToArray() };
                foreach (var item in list.Items.Cast<FormOption>().Where(option => selected.Contains(option.Index))) list.SelectedItems.Add(item);
                list.SelectionChanged += new FormChoiceList { list = list, choiceState = new FormChoiceState { update = value => changed(value), options = options, field = field } }.ListSelectionChanged;
                host.Children.Add(list);
                return;
            }
            var text = edit?.Value ?? field.Value;
            var picker = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, ItemsSource = options.Custom ? [.. options.Labels, "其他（自行輸入）"] : options.Labels };
            var input = new TextBox { Header = "自行輸入", Text = text };
            var state = new FormChoiceState { update = value => changed(value), options = options, field = field, input = input, picker = picker, customIndex = options.Labels.Length };
            picker.SelectedIndex = selected.Length > 0 ? selected[0] : options.Custom && text.Length > 0 ? options.Labels.Length : -1;
            input.Visibility = options.Custom && picker.SelectedIndex == options.Labels.Length ? Visibility.Visible : Visibility.Collapsed;
            picker.SelectionChanged += state.PickerChanged;
            input.TextChanging += state.InputChanging;
            var clear = new Button { Content = "清除選取" };
            clear.Click += state.ClearClick;
            foreach (var control in new Control[] { picker, input, clear }) host.Children.Add(control);
        }
    }
}
