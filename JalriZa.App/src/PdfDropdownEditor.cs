/*
 * Edits the option list of one form field, together with its current value, its preset value and
 * whether free-text entry is allowed, and reports each edit through Changed with all four. Bind
 * loads a field and Populate refreshes the option picker, then ShowOption and ShowSelections
 * refresh the detail and selection controls. Every edit swaps in a new rows array and calls
 * Publish. The shared updating flag is raised while the code itself writes to controls, so their
 * change handlers return instead of treating those writes as user edits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using JalriZa.Core;

namespace JalriZa.App;

/// <summary>
/// Complete option editor for one form field. The editor keeps its own working
/// copy of the option list and reports every edit through <see cref="Changed"/>.
/// </summary>
internal sealed class PdfDropdownEditor : StackPanel
{
    /// <summary>
    /// Replaced by a new array on every edit and never written in place, so neither the array
    /// passed to Bind nor one already sent through Changed is altered later.
    /// </summary>
    private PdfDesignOption[] rows = System.Array.Empty<PdfDesignOption>();
    /// <summary>
    /// Export value of the current choice; "" means nothing is chosen.
    /// </summary>
    private string value = "";
    private string reset = "";
    private bool updating;
    private readonly ComboBox options = new() { Header = "要編輯的選項", HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly TextBox label = new() { Header = "顯示文字", MaxLength = 4096 };
    private readonly TextBox export = new() { Header = "儲存值", MaxLength = 4096 };
    private readonly Button add = new() { Content = "加入選項" };
    private readonly Button remove = new() { Content = "移除選項" };
    private readonly Button up = new() { Content = "上移" };
    private readonly Button down = new() { Content = "下移" };
    private readonly ComboBox current = new() { Header = "目前選項" };
    private readonly ComboBox preset = new() { Header = "預設選項" };
    private readonly CheckBox custom = new() { Content = "允許填表者輸入其他值" };
    private readonly TextBox currentText = new() { Header = "目前值" };
    private readonly TextBox presetText = new() { Header = "預設值" };
    /// <summary>
    /// Receives the options, the current value, the preset value and the allow-custom flag.
    /// </summary>
    public Action<PdfDesignOption[], string, string, bool> Changed { get; set; }

    public PdfDropdownEditor()
    {
        Spacing = 8;
        var actions = new QueueActionPanel();
        foreach (Button button in new[] { add, remove, up, down })
            actions.Children.Add(button);
        foreach (FrameworkElement item in new FrameworkElement[]
                 { options, actions, label, export, custom, current, preset, currentText, presetText })
            Children.Add(item);

        // Guarded because Populate and EditOption reset the item list and selected index.
        options.SelectionChanged += (_, _) => { if (!updating) ShowOption(); };
        add.Click += (_, _) =>
        {
            // The search starts at count + 1 and steps up past taken exports, so with three rows
            // where one export is already "選項4", the new option becomes "選項5".
            int next = rows.Length + 1;
            while (rows.Any(o => o.Export == "選項" + next)) next++;
            rows = rows.Append(new PdfDesignOption("選項" + next, "選項" + next)).ToArray();
            Populate(rows.Length - 1);
            Publish();
            label.Focus(FocusState.Programmatic);
            label.SelectAll();
        };
        remove.Click += (_, _) =>
        {
            int index = options.SelectedIndex;
            // At least one option always remains.
            if (index < 0 || rows.Length <= 1) return;
            string removed = rows[index].Export;
            rows = rows.Where((_, i) => i != index).ToArray();
            // With custom entry allowed, a value naming the removed export stays as free text.
            if (custom.IsChecked != true)
            {
                if (value == removed) value = "";
                if (reset == removed) reset = "";
            }
            // Selects the row that moved into the freed slot, or the new last row: removing index
            // 2 of 3 selects index 1.
            Populate(Math.Min(index, rows.Length - 1));
            Publish();
        };
        up.Click += (_, _) => Move(-1);
        down.Click += (_, _) => Move(1);
        label.TextChanging += (_, _) => EditOption(editingLabel: true);
        export.TextChanging += (_, _) => EditOption(editingLabel: false);
        custom.Checked += (_, _) => CustomChanged();
        custom.Unchecked += (_, _) => CustomChanged();
        current.SelectionChanged += (_, _) => Pick(current, active: true);
        preset.SelectionChanged += (_, _) => Pick(preset, active: false);
        currentText.TextChanging += (_, _) =>
        {
            if (!updating)
            {
                value = currentText.Text;
                Publish();
            }
        };
        presetText.TextChanging += (_, _) =>
        {
            if (!updating)
            {
                reset = presetText.Text;
                Publish();
            }
        };
    }

    public void Bind(PdfDesignField f)
    {
        rows = f.Options;
        value = f.Value;
        reset = f.Preset;
        // The flag makes CustomChanged return early, so loading a field neither clears value or
        // reset nor publishes.
        updating = true;
        custom.IsChecked = f.AllowCustom;
        updating = false;
        Populate(0);
    }

    /// <summary>
    /// IsChecked is nullable, and == true maps null to false.
    /// </summary>
    private void Publish() => Changed?.Invoke(rows, value, reset, custom.IsChecked == true);

    private void Move(int direction)
    {
        // The bounds check makes moving the first row up or the last row down do nothing.
        int from = options.SelectedIndex, to = from + direction;
        if (from < 0 || to < 0 || to >= rows.Length) return;
        PdfDesignOption[] next = rows.ToArray();
        (next[from], next[to]) = (next[to], next[from]);
        rows = next;
        Populate(to);
        Publish();
    }

    private void Populate(int index)
    {
        updating = true;
        // The picker shows labels only, and rows are tracked by index, so duplicate labels still
        // address the right row.
        options.ItemsSource = rows.Select(o => o.Label).ToArray();
        options.SelectedIndex = index;
        updating = false;
        ShowOption();
        ShowSelections();
    }

    private void ShowOption()
    {
        int i = options.SelectedIndex;
        if (i < 0) return;
        updating = true;
        label.Text = rows[i].Label;
        export.Text = rows[i].Export;
        up.IsEnabled = i > 0;
        down.IsEnabled = i + 1 < rows.Length;
        remove.IsEnabled = rows.Length > 1;
        // Adding stops at 4096 options.
        add.IsEnabled = rows.Length < 4096;
        updating = false;
    }

    private void EditOption(bool editingLabel)
    {
        int i = options.SelectedIndex;
        // Skips the writes made by ShowOption and by the export mirror below.
        if (updating || i < 0) return;
        PdfDesignOption oldRow = rows[i];
        // While label and value are identical, editing the label carries the
        // value along; otherwise the value stays as typed.
        string stored = editingLabel && (oldRow.Label == oldRow.Export)
            ? label.Text : export.Text;
        // With label "Yes" and export "Yes", typing "Yes!" stores ("Yes!", "Yes!"). With export
        // "Y", the row becomes ("Yes!", "Y").
        PdfDesignOption[] next = rows.ToArray();
        next[i] = new PdfDesignOption(label.Text, stored);
        rows = next;
        // The current and preset values follow a renamed export so their selection survives. An
        // empty old export is skipped so that an unselected "" value does not get bound to the new
        // text.
        if (oldRow.Export.Length > 0 && value == oldRow.Export) value = stored;
        if (oldRow.Export.Length > 0 && reset == oldRow.Export) reset = stored;
        updating = true;
        // Mirrors a carried-along value into the export box while updating suppresses the
        // resulting TextChanging.
        if (export.Text != stored) export.Text = stored;
        options.ItemsSource = rows.Select(o => o.Label).ToArray();
        options.SelectedIndex = i;
        updating = false;
        ShowSelections();
        Publish();
    }

    private void ShowSelections()
    {
        updating = true;
        // Index 0 is the placeholder for no choice, so row i appears at index i + 1.
        string[] choices = new List<string> { "（未選取）" }.Concat(rows.Select(o => o.Label)).ToArray();
        current.ItemsSource = choices;
        preset.ItemsSource = choices;
        // FindIndex returns -1 when no export matches, which lands on the placeholder. Exports A,
        // B, C with value "B" give 1 + 1 = 2.
        current.SelectedIndex = Array.FindIndex(rows, o => o.Export == value) + 1;
        preset.SelectedIndex = Array.FindIndex(rows, o => o.Export == reset) + 1;
        bool free = custom.IsChecked == true;
        // Custom mode swaps the fixed pickers for free-text boxes.
        current.Visibility = preset.Visibility = free ? Visibility.Collapsed : Visibility.Visible;
        currentText.Visibility = presetText.Visibility = free ? Visibility.Visible : Visibility.Collapsed;
        currentText.Text = value;
        presetText.Text = reset;
        updating = false;
    }

    private void CustomChanged()
    {
        if (updating) return;
        if (custom.IsChecked != true)
        {
            // A free-text value outside the list cannot stay selected in a fixed combo box.
            if (!rows.Any(o => o.Export == value)) value = "";
            if (!rows.Any(o => o.Export == reset)) reset = "";
        }
        ShowSelections();
        Publish();
    }

    private void Pick(ComboBox picker, bool active)
    {
        if (updating || picker.SelectedIndex < 0) return;
        // Index 0 maps back to "", and other indexes shift down by one into rows.
        string selected = picker.SelectedIndex == 0 ? "" : rows[picker.SelectedIndex - 1].Export;
        if (active) value = selected; else reset = selected;
        Publish();
    }
}
