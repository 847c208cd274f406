/*
 * Wires the main window's toolbar, menu, keyboard and resize events to operations. Most handlers
 * pass a delegate to Guard, and page edits pass theirs to Change; both are awaited from async void
 * handlers. The edit handlers call workflow methods on job and the current page, and several use
 * the null-forgiving operator, assuming a job is already loaded. ParagraphView builds read-only
 * text blocks for either the source text or a recognized output, and stores them in shared
 * dictionaries keyed by unit number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using JalriZa.Core;
using Windows.UI;
using WinRT.Interop;
using Windows.System;
using Windows.Storage.Pickers;
using Windows.UI.Core;

namespace JalriZa.App;

public sealed partial class MainWindow : Window
{
    async void OnOpenWorkspace(object sender, RoutedEventArgs e) => await Guard(() => Projects());

    async void OnOpenWorkQueue(object sender, RoutedEventArgs e) => await Guard(() => AddFilesToProjectAsync(null, false));

    async void OnPick(object sender, RoutedEventArgs e) => await Guard(Open);

    async void OnExportWorkspace(object sender, RoutedEventArgs e) => await Guard(Analyze);
    async void OnChooseAnalysis(object sender, RoutedEventArgs e) => await Guard(ChooseAnalysis);

    async void OnExportTranscript(object sender, RoutedEventArgs e) => await Guard(() => ExportTranscript(TranscriptFormat.Excel));
    async void OnExportAllTranscriptWords(object sender, RoutedEventArgs e) => await Guard(() => ExportTranscript(TranscriptFormat.Word));
    async void OnExportOfficeCopy(object sender, RoutedEventArgs e) => await Guard(OpenOfficeSetupOrCopy);
    /// <summary>
    /// With no office executable configured, the setup dialog is shown instead. Otherwise an
    /// office-produced PDF copy is exported, with null as the first argument.
    /// </summary>
    Task OpenOfficeSetupOrCopy() => OfficeEngine.Executable is null ? ShowOfficeSetup() : ExportCopy(null, asOfficePdf: true);
    async void OnExport(object sender, RoutedEventArgs e) => await Guard(Export);
    async void OnSettings(object sender, RoutedEventArgs e) => await Guard(Settings);
    /// <summary>
    /// job! asserts that a job is loaded. The undo is wrapped in a delegate, so it runs inside
    /// Change rather than when the handler is created.
    /// </summary>
    async void OnUndo(object sender, RoutedEventArgs e) => await Change(() => workflow.Undo(job!));
    async void OnRedo(object sender, RoutedEventArgs e) => await Change(() => workflow.Redo(job!));
    async void OnGallery(object sender, RoutedEventArgs e) => await Guard(Multi);

    /// <summary>
    /// A size change discards the pending gesture state and redraws at the new size.
    /// </summary>
    void OnViewportSizeChanged(object sender, SizeChangedEventArgs e)
    {
        ClearGesture();
        Draw();
    }
    async void Previous(object sender, RoutedEventArgs e) => await Navigate(-1);

    async void Next(object sender, RoutedEventArgs e) => await Navigate(1);

    async void ResetZoom(object sender, RoutedEventArgs e)
    {
        zoom.Value = 1;
        Draw();
        // Awaiting an already completed task keeps the async void signature, but the handler
        // finishes synchronously.
        await Task.CompletedTask;
    }

    void AdaptWorkArea(object sender, SizeChangedEventArgs e)
    {
        // At a width of 600, the navigation spans both columns and the zoom tools move to row 1
        // across both columns. At 680 or more, they sit side by side in row 0.
        bool compact = e.NewSize.Width < 680;
        Grid.SetColumnSpan(navigation, compact ? 2 : 1);
        Grid.SetRow(zoomTools, compact ? 1 : 0);
        Grid.SetColumn(zoomTools, compact ? 0 : 1);
        Grid.SetColumnSpan(zoomTools, compact ? 2 : 1);
    }

    async void Keyboard(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        if (e.Key == VirtualKey.Enter)
        {
            // Enter is marked handled before the jump runs. Other keys pass through untouched.
            e.Handled = true;
            await Guard(Jump);
        }
    }

    async void OnKeywords(object sender, RoutedEventArgs e) => await Guard(OpenKeywords);

    async void OnIdentityList(object sender, RoutedEventArgs e) => await Guard(ChooseReview);

    async void OnReversible(object sender, RoutedEventArgs e) => await Guard(Reversible);

    void MaskEdit(object sender, RoutedEventArgs e) => RefreshMasks();

    /// <summary>
    /// Adds a page menu entry whose click is ignored while busy is true, so the menu cannot start
    /// an operation during a running one.
    /// </summary>
    void Adjust(string label, Func<Task> action)
    {
        MenuFlyoutItem item = new() { Text = label };
        item.Click += async (s, e) => { if (!busy) await Guard(action); };
        pageMenu.Items.Add(item);
    }

    /// <summary>
    /// Re-enables every mask on the current page and sets its Origin to manual. Reviewed is cleared
    /// so the page needs review again.
    /// </summary>
    async void OnReview(object sender, RoutedEventArgs e) => await Change(() => workflow.Edit(job!, current, p => p with { Masks = [.. p.Masks.Select(m => m with { Enabled = true, Origin = "manual" })], Reviewed = false }));

    async void OnMarkSelectionMask(object sender, RoutedEventArgs e) => await Change(MarkSelection);

    /// <summary>
    /// Flips Removed for the current page and, like the other edits, resets Reviewed to false.
    /// </summary>
    async void OnToggle(object sender, RoutedEventArgs e) => await Change(() => workflow.Edit(job!, current, p => p with { Removed = !p.Removed, Reviewed = false }));

    async void OnPickPage(object sender, RoutedEventArgs e) => await Guard(Open);

    /// <summary>
    /// When processing is null the click does nothing.
    /// </summary>
    async void OnCancel(object sender, RoutedEventArgs e) { processing?.Cancel(); await Task.CompletedTask; }
    async void OpenIdentityList(object sender, RoutedEventArgs e) => await Guard(() => Show(current));
    void CaseIdentity(object sender, TextChangedEventArgs e) => RefreshMasks();
    void RuleIdentity(object sender, SelectionChangedEventArgs e) => RefreshMasks();

    /// <summary>
    /// The focus checkbox follows the mapping selection: with a page selected, it is both enabled
    /// and checked, and the primary button switches to its other label.
    /// </summary>
    static void ExportMappingChanged(CheckBox focus, ListView mapping, ContentDialog dialog)
    {
        focus.IsEnabled = mapping.SelectedIndex >= 0;
        focus.IsChecked = mapping.SelectedIndex >= 0;
        dialog.PrimaryButtonText = mapping.SelectedIndex >= 0 ? "查看來源頁" : "開啟原工作";
    }

    /// <summary>
    /// Returns the record at the selected index, or null; both dialog buttons are enabled only when
    /// a record is selected. The mapping list gets page labels from the first output whose Hash
    /// equals hash. It is set to null when nothing is selected or no output matches.
    /// </summary>
    WorkspaceExportRecord? ExportRecordChanged(ListView list, WorkspaceExportRecord[] records, ContentDialog dialog, TextBlock source, ListView mapping, string hash)
    {
        WorkspaceExportRecord? selected = list.SelectedIndex >= 0 ? records[list.SelectedIndex] : null;
        dialog.IsPrimaryButtonEnabled = dialog.IsSecondaryButtonEnabled = selected is not null;
        source.Text = selected?.Source ?? "";
        mapping.ItemsSource = selected?.Outputs.FirstOrDefault(o => o.Hash == hash)?.Pages.Select(ExportPageLabel).ToArray();
        return selected;
    }

    /// <summary>
    /// With output null, the box shows the unit's own text and gets a masking and proofreading
    /// context menu. Otherwise it shows output's entry for unit.Number, falling back to a fixed
    /// placeholder text when the entry is missing.
    /// </summary>
    UIElement ParagraphView(TextUnitView unit, Dictionary<int, string>? output)
    {
        TextBox text = new()
        {
            Text = output is null ? unit.Text : output.GetValueOrDefault(unit.Number, "尚未辨識"),
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 15,
            BorderThickness = new Thickness(0),
            Background = Ink(255, 255, 255),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        ScrollViewer.SetHorizontalScrollBarVisibility(text, ScrollBarVisibility.Disabled);
        if (output is null)
        {
            MenuFlyout menu = new();
            MenuFlyoutItem maskItem = new() { Text = "遮蔽選取文字" };
            menu.Items.Add(maskItem);
            maskItem.Click += async (s, e) => await Change(() =>
            {
                // An empty selection or a missing job throws instead of adding a mask.
                if (job is null || text.SelectionLength == 0) throw new InvalidOperationException("請先選取需要遮蔽的文字。");
                int start = text.SelectionStart;
                int length = text.SelectionLength;
                // The mask keeps the selected text and its start offset, with fixed Box values.
                // For example, start 12 and length 5 take characters 12 to 16.
                Mask mask = new(Guid.NewGuid().ToString(), new Box(0, 0.1, 1, 0.1), "manual", text.Text.Substring(start, length), "manual", true, start, null, null, null, null, null, null);
                workflow.Edit(job, unit.Number, p => p with { Masks = [.. p.Masks, mask], Reviewed = false });
            });
            MenuFlyoutItem proofItem = new() { Text = "本機校稿這段…" };
            menu.Items.Add(proofItem);
            // Without a selection, the length passed is null rather than 0, and the start is the
            // caret position.
            proofItem.Click += async (s, e) => await Guard(() => ShowDocumentRevision(unit.Number, text.SelectionStart, text.SelectionLength > 0 ? text.SelectionLength : default(int?), null));
            text.ContextFlyout = menu;
        }
        StackPanel panel = new() { Spacing = 4 };
        // Only locations containing one of these four markers get a small caption above the text.
        if (unit.Location.Contains("備忘稿") || unit.Location.Contains("註解") || unit.Location.Contains("替代") || unit.Location.Contains("描述"))
            panel.Children.Add(Copy(unit.Location, 12));
        panel.Children.Add(text);
        // The left border is highlighted when job is set and the page found in job.Pages by
        // unit.Number is still pending review.
        Border border = new()
        {
            Child = panel,
            Padding = new Thickness(4),
            BorderThickness = new Thickness(3, 0, 0, 0),
            BorderBrush = job is not null && Review.Pending(job.Pages[unit.Number]) ? Ink(204, 140, 35) : Ink(225, 235, 230),
            Background = Ink(255, 255, 255)
        };
        // Source boxes and output borders are stored in separate dictionaries by unit number,
        // replacing any earlier view of the same unit.
        if (output is null) originalParagraphs[unit.Number] = text;
        else outputParagraphs[unit.Number] = border;
        return border;
    }
}
