/*
 * Drives one side of a side-by-side comparison view, the original or the new version as chosen by
 * the before flag. It renders a document page as a bitmap inside a zoomable scroller, outlines
 * changed areas with coloured boxes, and lists the page's changed text with highlights. Show
 * handles text comparisons and ShowVisual handles image comparisons; each sets up its notes, then
 * calls ShowPage, which loads and caches the page raster, after which Show may refine the boxes
 * from word geometry. Two counters keep late async results from landing: Show, ShowVisual and
 * Clear bump presentation, each new render and Clear bump generation, and a result whose captured
 * number no longer matches is dropped. This pane does not change pages itself; its buttons, page
 * box and list raise Navigate with a zero-based page index.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Input;
using System.Runtime.InteropServices;
using Windows.System;
using JalriZa.Core;

namespace JalriZa.App;

public sealed partial class MainWindow : Window
{
    private sealed partial class ComparisonPagePane : IDisposable
    {
        /// <summary>
        /// Builds a five-row layout: zoom controls, the page area (the scroller with the status
        /// note centred over it), the page bar, the geometry note and the collapsible text details.
        /// </summary>
        public ComparisonPagePane(bool before)
        {
            this.before = before;
            text.IsTextSelectionEnabled = true;
            geometryNote.FontSize = 12;
            geometryNote.Visibility = Visibility.Collapsed;
            var textScroll = WindowLayout.Scroll(text);
            textScroll.MaxHeight = 130;
            details.Content = new StackPanel { Spacing = 6, Children = { textScroll, detailNote } };
            details.Visibility = Visibility.Collapsed;
            canvas.Children.Add(image);
            canvas.Children.Add(overlay);
            fit = new Viewbox { Child = canvas, Stretch = Stretch.Uniform };
            scroll = new() { Content = fit, ZoomMode = ZoomMode.Enabled, MinZoomFactor = .5f, MaxZoomFactor = 4,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            // Keeps the Viewbox 16 pixels smaller than the scroller in each direction, never below
            // 1, so at zoom 1 the whole page is scaled to fit; an 816×616 scroller gives an
            // 800×600 fit area.
            scroll.SizeChanged += (_, _) => {
                fit.Width = Math.Max(1, scroll.ActualWidth - 16);
                fit.Height = Math.Max(1, scroll.ActualHeight - 16);
            };
            var controls = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6,
                Children = { Copy(before ? "原版本" : "新版本"),
                    new Button { Content = "−" }, new Button { Content = "整頁" }, new Button { Content = "＋" } } };
            var pageSelection = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5,
                Children = { previous, input, total, next, pages } };
            var pageBar = new ScrollViewer { Content = pageSelection,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, HorizontalScrollMode = ScrollMode.Auto,
                VerticalScrollBarVisibility = ScrollBarVisibility.Disabled };
            var pane = new Grid();
            pane.Children.Add(scroll);
            pane.Children.Add(note);
            note.VerticalAlignment = VerticalAlignment.Center;
            note.HorizontalAlignment = HorizontalAlignment.Center;
            // The zoom buttons are picked by position, so the order in controls must stay label,
            // −, 整頁, ＋.
            var (first, fitPage, last) = ((Button)controls.Children[1], (Button)controls.Children[2], (Button)controls.Children[3]);
            Root.RowDefinitions.Add(new() { Height = GridLength.Auto });
            Root.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
            Root.RowDefinitions.Add(new() { Height = GridLength.Auto });
            Root.RowDefinitions.Add(new() { Height = GridLength.Auto });
            Root.RowDefinitions.Add(new() { Height = GridLength.Auto });
            Root.Children.Add(controls);
            Grid.SetRow(pane, 1);
            Root.Children.Add(pane);
            Grid.SetRow(pageBar, 2);
            Root.Children.Add(pageBar);
            Grid.SetRow(geometryNote, 3);
            Root.Children.Add(geometryNote);
            Grid.SetRow(details, 4);
            Root.Children.Add(details);
            // With no current page, previous asks for (1 − 1) = 0 and next for (−1 + 1) = 0, so
            // both request the first page; no bounds check is made here.
            previous.Click += (_, _) => Navigate?.Invoke((currentPage ?? 1) - 1);
            next.Click += (_, _) => Navigate?.Invoke((currentPage ?? -1) + 1);
            // The box shows 1-based numbers, so typing 5 and pressing Enter requests index 4; text
            // that isn't a positive integer is ignored and the key is left unhandled.
            input.KeyDown += (_, e) => { if (e.Key == VirtualKey.Enter && int.TryParse(input.Text, out int page) && page > 0) { Navigate?.Invoke(page - 1); e.Handled = true; } };
            // The updating flag mutes this while ShowPage refills the list, so repopulating the
            // list doesn't navigate; each item's Tag holds the zero-based page.
            pages.SelectionChanged += (_, _) => { if (!updating && pages.SelectedItem is ComboBoxItem item && item.Tag is int page) Navigate?.Invoke(page); };
            // Zoom steps by 0.25 within the scroller's 0.5 to 4 range, and 整頁 returns to the
            // top-left at zoom 1, the fitted size.
            first.Click += (_, _) => scroll.ChangeView(null, null, Math.Max(.5f, scroll.ZoomFactor - .25f));
            fitPage.Click += (_, _) => scroll.ChangeView(0, 0, 1);
            last.Click += (_, _) => scroll.ChangeView(null, null, Math.Min(4, scroll.ZoomFactor + .25f));
        }

        public void Clear()
        {
            // Bumping both counters and cancelling both token sources makes any pending Show,
            // ShowVisual or render discard its result instead of repainting over the cleared pane.
            presentation++;
            refining?.Cancel();
            geometryNote.Visibility = Visibility.Collapsed;
            generation++;
            rendering?.Cancel();
            // Clearing loadedKey forces the next ShowPage to render again, even for the same page.
            loadedKey = focus = null;
            raster = null;
            image.Source = null;
            overlay.Children.Clear();
            note.Text = "選擇兩份 PDF 或 Office 文件並開始比較。";
            note.Visibility = Visibility.Visible;
            previous.IsEnabled = next.IsEnabled = input.IsEnabled = pages.IsEnabled = false;
            details.Visibility = Visibility.Collapsed;
        }

        public async Task Show(
            ComparisonNavigation state, string source, ComparisonInlineResult? inline, bool inlineFailed,
            Func<string, int, string, CancellationToken, Task<Raster>> render,
            Func<int, CancellationToken, Task<ComparisonPageGeometry>> locate,
            CancellationToken lifetime)
        {
            if (closed) return;
            // The captured version is compared after each await; a newer Show, ShowVisual or Clear
            // changes presentation and makes this call stop.
            int version = ++presentation;
            refining?.Cancel();
            geometryNote.Visibility = Visibility.Collapsed;
            int? page = before ? state.BeforePage : state.AfterPage;
            string hash = before ? state.Result.BeforeFingerprint : state.Result.AfterFingerprint;
            int count = before ? state.Result.BeforePages : state.Result.AfterPages;
            var units = state.Units(before);
            var allUnits = before ? state.Selected?.Before : state.Selected?.After;
            var pageRanges = before ? inline?.Before : inline?.After;
            var shown = ComparisonInline.Page(allUnits ?? [], page ?? -1, pageRanges ?? [], 20_000);
            text.Text = shown.Text;
            text.TextHighlighters.Clear();
            details.Visibility = units.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            var changes = new TextHighlighter {
                Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 25, 25, 25)),
                Background = new SolidColorBrush(before
                    ? Windows.UI.Color.FromArgb(255, 255, 218, 170)
                    : Windows.UI.Color.FromArgb(255, 185, 220, 255)) };
            // The ranges come from the same shown result as the text, so they index the excerpt
            // that is actually displayed.
            foreach (var range in shown.Ranges) changes.Ranges.Add(new TextRange { StartIndex = range.Location, Length = range.Length });
            // An empty highlighter is not added, so the list stays empty when nothing on this page
            // changed.
            if (changes.Ranges.Count > 0) text.TextHighlighters.Add(changes);
            details.Header = "改動字詞（本頁）" + (inlineFailed ? " · 細比未完成" : inline is null ? " · 細比中…" : "");
            // Each warning that applies is appended with a trailing space; an empty result hides
            // the note.
            string detailWarning = (inline?.Coarse == true ? "此處較長，色底含未細分文字。 " : "")
                + (inline?.LineBreakChanged == true ? "含換行差異。 " : "")
                + (shown.Truncated ? "僅顯示前段，完整內容請看頁面。 " : "")
                + (units.Any(static u => u.Estimated || u.Rect is null) ? "部分文字位置待核對。" : "");
            detailNote.Text = detailWarning;
            detailNote.Visibility = detailWarning.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            // Only units that have a rectangle are boxed, and at most the first 4,096 of them;
            // these whole-line boxes stay until refinement replaces them.
            await ShowPage(source, page, hash, count, [.. units.Where(u => u.Rect is not null).Take(4_096).Select(u => u.Rect!)],
                state.Pages(before), state.Selected?.Id,
                before ? "此差異為新增，原版本沒有對應內容。" : "此差異為刪除，新版本沒有對應內容。",
                render, lifetime);
            // Refinement needs a rendered page on screen and changes to place; a page that failed
            // to load, or a call superseded during the render, stops here.
            if (closed || version != presentation || page is null || raster is null || units.Length == 0) return;
            geometryNote.Visibility = Visibility.Visible;
            // Without inline results there are no word ranges to project, so the coarse boxes
            // stay.
            if (inline is null)
            {
                geometryNote.Text = units.Length > 4_096
                    ? "此頁提示較多，暫時只顯示前 4,096 處整行位置；請核對完整頁面。"
                    : "細比尚未完成，目前先標示整行。";
                return;
            }
            geometryNote.Text = units.Length > 4_096
                ? "此頁提示較多，暫時只顯示前 4,096 處整行位置；請核對完整頁面。"
                : "正在定位改動字詞，目前先標示整行。";
            // Linked to lifetime and stored in refining, so either the owner's token or the next
            // Show or Clear cancels the geometry work.
            var cancel = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
            refining = cancel;
            try
            {
                var layout = await locate(page.Value, cancel.Token);
                // Projection runs on the thread pool, off the UI thread, and observes the same
                // token.
                var highlights = await Task.Run(() => ComparisonGeometry.Project(
                    layout, hash, page.Value, allUnits ?? [], before ? inline.Before : inline.After,
                    inline.Coarse, cancel.Token), cancel.Token);
                // Re-checked after both awaits, because a cancellation that arrives too late to
                // throw must still not draw stale boxes.
                if (closed || version != presentation || cancel.IsCancellationRequested) return;
                MarkRegions(highlights.Rects);
                geometryNote.Text = highlights.Approximate
                    ? "部分位置為估計或未細分，目前使用整行提示，請核對原頁。"
                    : highlights.Unlocated > 0 ? "部分改動沒有可靠字跡位置；請一併查看下方文字差異。" : "";
                geometryNote.Visibility = geometryNote.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            }
            catch (OperationCanceledException) { }
            catch (Exception failure)
            {
                if (!closed && version == presentation)
                {
                    geometryNote.Text = "字詞定位未完成，先標示整行：" + ProcessingErrors.Describe(failure);
                    geometryNote.Visibility = Visibility.Visible;
                }
            }
            finally
            {
                // A newer call may already have stored its own source in refining; only this
                // call's source is cleared, though it is always disposed.
                if (ReferenceEquals(refining, cancel)) refining = null;
                cancel.Dispose();
            }
        }

        public async Task ShowVisual(
            VisualComparisonNavigation state, string source,
            Func<string, int, string, CancellationToken, Task<Raster>> render,
            CancellationToken lifetime)
        {
            // Plays the same role as the ++presentation in Show.
            int version = Interlocked.Increment(ref presentation);
            refining?.Cancel();
            geometryNote.Visibility = Visibility.Collapsed;
            details.Visibility = Visibility.Collapsed;
            int? page = before ? state.BeforePage : state.AfterPage;
            string? hash = before ? state.Result.BeforeFingerprint : state.Result.AfterFingerprint;
            int count = before ? state.Result.BeforePages : state.Result.AfterPages;
            // A missing fingerprint becomes an empty string in the cache key.
            await ShowPage(source, page, hash ?? "", count, state.Regions(before), state.ChangedPages(before),
                state.SelectedIndex?.ToString(),
                before ? "此頁沒有圖像差異。" : "此頁沒有圖像差異，或新版已無此頁。",
                render, lifetime);
            // The explanatory note appears only when the page rendered and has difference regions.
            if (!closed && version == presentation && page is not null && raster is not null && state.Regions(before).Length > 0)
            {
                geometryNote.Text = "紅色框標示主要圖像差異；可縮放查看，也可以切換差異頁。";
                geometryNote.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Each region is [left, top, width, height] as fractions of the raster; on a 1000×1400
        /// raster, [0.1, 0.2, 0.5, 0.05] becomes a 500×70 box at (100, 280) in canvas pixels.
        /// Entries of any other length are skipped, and with no raster the overlay is only emptied.
        /// </summary>
        private void MarkRegions(double[][] regions)
        {
            overlay.Children.Clear();
            if (raster is null) return;
            foreach (var rect in regions)
                if (rect.Length == 4)
                {
                    var color = before
                        ? Windows.UI.Color.FromArgb(255, 215, 115, 0)
                        : Windows.UI.Color.FromArgb(255, 0, 105, 210);
                    var box = new Border {
                        Width = rect[2] * raster.Width, Height = rect[3] * raster.Height,
                        BorderBrush = new SolidColorBrush(color),
                        BorderThickness = new Microsoft.UI.Xaml.Thickness(2),
                        Background = new SolidColorBrush(Windows.UI.Color.FromArgb(35, color.R, color.G, color.B)) };
                    Canvas.SetLeft(box, rect[0] * raster.Width);
                    Canvas.SetTop(box, rect[1] * raster.Height);
                    overlay.Children.Add(box);
                }
        }

        private async Task ShowPage(string source,
            int? page, string hash, int count, double[][] regions, int[] differencePages, string? selectedFocus, string emptyText,
            Func<string, int, string, CancellationToken, Task<Raster>> render, CancellationToken lifetime)
        {
            // Compared before focus is overwritten, so a cached page is reset to the top-left view
            // only when the selected difference changed.
            bool changedSelection = focus != selectedFocus;
            focus = selectedFocus;
            currentPage = page;
            input.Text = page is null ? "" : (page.Value + 1).ToString();
            total.Text = "/ " + count; input.IsEnabled = true;
            // Pages are zero-based: previous is disabled on page 0 and next on page count − 1.
            previous.IsEnabled = page != 0; next.IsEnabled = page != count - 1;
            // Refilling the list with updating set keeps its handler from navigating;
            // SelectedIndex −1 leaves nothing selected, so picking any entry fires a change.
            updating = true;
            pages.Items.Clear();
            foreach (int candidate in differencePages)
                pages.Items.Add(new ComboBoxItem { Content = $"第 {candidate + 1} 頁", Tag = candidate });
            pages.IsEnabled = pages.Items.Count > 0;
            pages.SelectedIndex = -1;
            updating = false;
            // Source, fingerprint and page identify a raster; on a hit with the raster still
            // present, only the boxes are redrawn.
            var key = $"{source}|{hash}|{page}";
            if (key == loadedKey && raster is not null)
            {
                MarkRegions(regions);
                if (changedSelection) scroll.ChangeView(0, 0, 1, disableAnimation: true);
                return;
            }
            // A new generation marks this render as current; the previous render is cancelled and
            // the pane is emptied before the new page is requested.
            int request = ++generation;
            rendering?.Cancel();
            loadedKey = null;
            raster = null;
            image.Source = null;
            overlay.Children.Clear();
            note.Visibility = Visibility.Visible;
            if (page is null) { note.Text = emptyText; return; }
            note.Text = "載入頁面…";
            // Stored in rendering so that the next uncached ShowPage, Clear or the owner's
            // lifetime token can cancel this render.
            var cancel = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
            rendering = cancel;
            try
            {
                var pixels = await render(source, page.Value, hash, cancel.Token);
                // A stale or cancelled result is dropped, so a slow earlier page can't overwrite a
                // later one.
                if (closed || request != generation || cancel.IsCancellationRequested) return;
                raster = pixels; loadedKey = key;
                // Sizing the canvas to the pixel dimensions gives the image and the overlay one
                // coordinate space, which the Viewbox then scales together.
                canvas.Width = pixels.Width; canvas.Height = pixels.Height;
                image.Source = Bitmap(pixels);
                MarkRegions(regions);
                note.Visibility = Visibility.Collapsed;
                scroll.ChangeView(0, 0, 1, disableAnimation: true);
            }
            catch (OperationCanceledException) { }
            catch (Exception failure)
            { if (!closed && request == generation) note.Text = ProcessingErrors.Describe(failure); }
            finally { if (ReferenceEquals(rendering, cancel)) rendering = null; cancel.Dispose(); }
        }

        /// <summary>
        /// closed is set before Clear so that continuations still awaiting return early instead of
        /// touching the pane.
        /// </summary>
        public void Dispose() { closed = true; Clear(); }
    }
}
