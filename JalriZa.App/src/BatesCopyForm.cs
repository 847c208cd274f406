/*
 * Holds the controls of the numbered-copy dialog, added one by one to body through AddText and
 * AddChoice, and turns their contents into a BatesNumbering. Each text or selection handler calls
 * UpdatePreview, which parses every field again, builds a candidate numbering, writes either the
 * sample labels or the parse error into preview, and enables the primary button only when a
 * candidate was kept.
 */
using System.Globalization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace JalriZa.App;

/// <summary>
/// The fields of the numbered-copy dialog. Every edit rebuilds <see cref="numbering"/>; it stays
/// null while any field is invalid, and the save button follows it.
/// </summary>
internal sealed class BatesCopyForm
{
    /// <summary>
    /// The selected index of the position and font boxes indexes these arrays, so their order must
    /// match the items those boxes show.
    /// </summary>
    private static readonly string[] Positions = ["topLeft", "topCenter", "topRight", "bottomLeft", "bottomCenter", "bottomRight"];
    private static readonly string[] Fonts = ["sans", "serif", "mono"];
    public int count, next;
    public string? owner;
    public StackPanel body = null!;
    public TextBox pages = null!, prefix = null!, suffix = null!, start = null!, digits = null!, size = null!;
    public ComboBox position = null!, font = null!;
    public TextBlock preview = null!;
    public ContentDialog dialog = null!;
    public BatesNumbering? numbering;

    public TextBox AddText(string header, string text)
    {
        var box = new TextBox { Header = header, Text = text };
        body.Children.Add(box);
        return box;
    }

    public ComboBox AddChoice(string header, string[] items, int selected)
    {
        var box = new ComboBox { Header = header, ItemsSource = items, SelectedIndex = selected, HorizontalAlignment = HorizontalAlignment.Stretch };
        body.Children.Add(box);
        return box;
    }

    public void OnTextChanged(object sender, TextChangedEventArgs e) => UpdatePreview();
    public void OnPositionChanged(object sender, SelectionChangedEventArgs e) => UpdatePreview();
    public void OnFontChanged(object sender, SelectionChangedEventArgs e) => UpdatePreview();

    public void UpdatePreview()
    {
        // Cleared first, so an exception thrown anywhere below leaves numbering null rather than
        // holding the previous valid value.
        numbering = null;
        try
        {
            // A blank start continues the project's numbering; without a project it starts at 1.
            var automatic = string.IsNullOrWhiteSpace(start.Text);
            // The last argument is true only when start is blank and owner is set; a typed start
            // number always turns it off.
            var candidate = new BatesNumbering(prefix.Text, suffix.Text, automatic ? next : Number(start.Text, "起始號碼"),
                Number(digits.Text, "最少位數"), pages.Text, Positions[Math.Max(0, position.SelectedIndex)], Fonts[Math.Max(0, font.SelectedIndex)],
                Number(size.Text, "字級"), automatic && owner != null);
            // The labels use offsets from first, so when Resolve gives pages 3 to 7 the preview
            // shows Label(0) and Label(4).
            var (first, last) = candidate.Resolve(count);
            preview.Text = $"第 {first}–{last} 頁將編為 {candidate.Label(0)} 至 {candidate.Label(last - first)}。";
            numbering = candidate;
        }
        catch (InvalidDataException error) { preview.Text = error.Message; }
        // The null check lets UpdatePreview run while the form is being built, before dialog is
        // assigned.
        if (dialog is not null) dialog.IsPrimaryButtonEnabled = numbering is not null;
    }

    /// <summary>
    /// The text is trimmed, then parsed with NumberStyles.None, so a sign, thousands separator or
    /// decimal point fails: "12" parses, while "-1" and "1,000" raise the error shown in the
    /// preview.
    /// </summary>
    private static int Number(string text, string field) =>
        int.TryParse(text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var value) ? value : throw new InvalidDataException($"請在「{field}」輸入整數。");
}
