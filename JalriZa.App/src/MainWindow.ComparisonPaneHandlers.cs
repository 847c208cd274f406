/*
 * Shows one side of a visual page comparison in a pane and handles the pane's zoom and
 * page-navigation controls. ShowAsync clears the previous note, details and highlights, then
 * passes the before or after page, fingerprint, page count, regions and paired page from the
 * navigation state to ShowPage. The zoom handlers keep the scroll viewer's zoom between 0.5 and 4.
 * The navigation handlers only raise Navigate with a zero-based page index. The records below
 * supply display text for lists and table entries.
 */
#pragma warning disable CA1416
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using JalriZa.Core;

namespace JalriZa.App;

public sealed partial class MainWindow : Window
{
    private sealed partial class ComparisonPagePane : IDisposable
    {
        public async Task ShowAsync(VisualComparisonNavigation state, string source, Func<string, int, string, CancellationToken, Task<Raster>> render, CancellationToken lifetime)
        {
            if (closed)
            {
                return;
            }

            // Both steps happen before the awaited ShowPage, so presentation is bumped and any
            // pending refining source is cancelled before the new page starts loading.
            presentation++;
            refining?.Cancel();
            geometryNote.Visibility = Visibility.Collapsed;
            details.Visibility = Visibility.Collapsed;
            text.Text = "";
            text.TextHighlighters.Clear();
            // The paired page is a nullable int wrapped in an array; OfType<int> drops a null, so
            // at most one page is highlighted. The note differs for an "unpaired" selection and
            // for every other kind.
            await ShowPage(source, before ? state.BeforePage : state.AfterPage, before ? state.Result.BeforeFingerprint : state.Result.AfterFingerprint, before ? state.Result.BeforePages : state.Result.AfterPages, state.Regions(before), new[] { (before ? state.Selected?.Pair.Before : state.Selected?.Pair.After) }.OfType<int>().ToArray(), $"visual-{state.SelectedIndex}", state.Selected?.Kind == "unpaired" ? "尚未找到對應頁；可手動翻頁核對。" : "此版本沒有對應頁；可手動翻頁核對。", render, lifetime);
        }

        private void Zoom(object _, RoutedEventArgs __)
        {
            // Each click lowers zoom by 0.25, floored at 0.5, so 0.6 becomes 0.5.
            scroll.ChangeView(null, null, Math.Max(.5f, scroll.ZoomFactor - .25f));
        }

        private void Height(object _, RoutedEventArgs __)
        {
            // Scrolls back to the top-left and resets zoom to 1.
            scroll.ChangeView(0, 0, 1);
        }

        private void Grow(object _, RoutedEventArgs __)
        {
            scroll.ChangeView(null, null, Math.Min(4, scroll.ZoomFactor + .25f));
        }

        private void Previous(object _, RoutedEventArgs __)
        {
            // With no current page, (1) - 1 gives index 0. Bounds are left to the Navigate
            // handler.
            Navigate?.Invoke((currentPage ?? 1) - 1);
        }

        private void Next(object _, RoutedEventArgs __)
        {
            // With no current page, (-1) + 1 also gives index 0.
            Navigate?.Invoke((currentPage ?? -1) + 1);
        }

        private void Enter(object _, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
        {
            if (e.Key == Windows.System.VirtualKey.Enter && int.TryParse(input.Text, out var page) && page > 0)
            {
                // The box takes one-based numbers; text that isn't a number, or is 0 or less, is
                // ignored and the key is left unhandled.
                Navigate?.Invoke(page - 1);
                e.Handled = true;
            }
        }

        private void Changed(object _, SelectionChangedEventArgs __)
        {
            // The updating flag keeps selection changes from raising Navigate while it is set, and
            // only items whose Tag is an int navigate.
            if (!updating && pages.SelectedItem is ComboBoxItem { Tag: int page })
            {
                Navigate?.Invoke(page);
            }
        }
    }

    private sealed record FormOption(int Index, string Label)
    {
        /// <summary>
        /// A list bound to these records shows only the label.
        /// </summary>
        public override string ToString() => Label;
    }

    public sealed record MarkupRow(PdfMarkupItem Item, string Text);
    private sealed record StampLibraryRow(PdfStampPreset Preset, string Text);

    private record TextUnitView(int Number, string Location, string Text, bool SheetName = false, string? VisibilityHint = null)
    {
        public override string ToString() => Location + " · " + Text;
    }

    private sealed record TableEntry(int Id, string Source, ExtractedTable Table)
    {
        /// <summary>
        /// PDF and PPTX titles show one-based page or slide and table numbers. XLSX uses the source
        /// label if present. Other formats get a suffix unless the part is word/document.xml or
        /// content.xml.
        /// </summary>
        public string Title => Table.Format == "pdf" ? $"第 {(Table.SourceIndex ?? 0) + 1} 頁・表格 {Table.TableIndex + 1}" :
            Table.Format == "xlsx" ? Table.SourceLabel ?? $"工作表 {(Table.SourceIndex ?? 0) + 1}" :
            Table.Format == "pptx" ? $"投影片 {(Table.SourceIndex ?? 0) + 1}・表格 {Table.TableIndex + 1}" :
            $"表格 {Table.TableIndex + 1}" + (Table.Part is "word/document.xml" or "content.xml" ? "" : "（附屬內容）");
    }

    private sealed record TableReferenceRequest(CaseReferenceTableSelection Selection, string Fingerprint, string Folder, string FileName);
}
