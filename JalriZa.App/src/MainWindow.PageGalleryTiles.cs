/*
 * Drives several review dialogs through three helper classes. SearchSession sends a document
 * search to the window's worker and lists the hits. MultiPageGrid pages through the document in
 * groups of ten thumbnails, keeps a set of checked page indices and applies the chosen action to a
 * page. IdentityListPanel filters rows, keeps the selection across filter changes and locks its
 * controls while an action runs. Each async path asks the worker for data and drops the result
 * once its cancellation token is cancelled or a newer request has started.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using JalriZa.Core;

namespace JalriZa.App;

public sealed partial class MainWindow : Window {
    private sealed partial class SearchSession
    {
        /// <summary>
        /// Returns at once if submit is already disabled, which blocks a second search while one is
        /// running. It clears the previous hits and disables the primary button until a hit is
        /// selected.
        /// </summary>
        public async void Search(object? a, RoutedEventArgs b)
        {
            if (!submit.IsEnabled) return;
            submit.IsEnabled = query.IsEnabled = false;
            dialog.IsPrimaryButtonEnabled = false;
            list.ItemsSource = null;
            found = [];
            message.Text = "搜尋中…";
            try
            {
                var reply = await window.worker.Request<DocumentSearchReply>(
                    new WorkerRequest("search-document", document.Source, Job: document, MaxEdge: 1600, Query: query.Text),
                    token);
                // A reply can still arrive after cancellation, so this check keeps a closed
                // dialog's list and message from being updated.
                token.ThrowIfCancellationRequested();
                list.ItemsSource = reply.Hits;
                found = reply.Hits;
                message.Text = $"找到 {reply.Hits.Length} 筆" +
                    (reply.Truncated ? "（僅列前 1000 筆，請縮小關鍵字範圍）" : "") +
                    (reply.UnsearchablePages.Length == 0
                        ? "" : $"；{reply.UnsearchablePages.Length} 頁沒有可搜尋文字，請先完成 OCR。");
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception error)
            {
                // Cancellation shows nothing; any other error puts its description in the message
                // line.
                message.Text = UiOperation.ErrorMessage(error);
            }
            finally
            {
                // Runs on success, error and cancellation, so the search controls are always
                // re-enabled.
                submit.IsEnabled = query.IsEnabled = true;
            }
        }

        public void SelectionChanged(object? a, SelectionChangedEventArgs b)
        {
            // The primary button is enabled only while the selected item is a DocumentSearchHit;
            // clearing the list also clears the selection and disables it.
            dialog.IsPrimaryButtonEnabled = list.SelectedItem is DocumentSearchHit;
        }
        /// <summary>
        /// Closing the dialog cancels the session's cancellation source.
        /// </summary>
        public void Closed(ContentDialog a, ContentDialogClosedEventArgs b) => cancellation.Cancel();
    }
    /// <summary>
    /// Holds the controls and state for the grid dialog; the fields are assigned after construction
    /// and must be set before any method runs.
    /// </summary>
    private sealed class MultiPageGrid
    {
        public CheckBox suggestionsOnly = default!;
        public Image large = default!;
        public Slider scale = default!;
        /// <summary>
        /// Each source is linked to closed, so closing the dialog cancels both the preview and the
        /// thumbnail batch.
        /// </summary>
        public CancellationTokenSource? detail, batch;
        public CancellationTokenSource closed = default!;
        /// <summary>
        /// Each call to Show increments this value, and a batch stops when the value no longer
        /// matches the one it captured.
        /// </summary>
        public long generation;
        public Grid tiles = default!;
        public TextBlock label = default!, range = default!;
        /// <summary>
        /// Position in Visible() where the current group of ten starts; it is kept at a multiple of
        /// ten.
        /// </summary>
        public int first;
        public HashSet<int> selected = default!;
        public ComboBox action = default!;
        public Job document = default!;
        public MainWindow mainWindow = default!;
        /// <summary>
        /// When suggestionsOnly is checked, this keeps only removed or pending pages; otherwise it
        /// keeps every page, in document order.
        /// </summary>
        public int[] Visible() => suggestionsOnly.IsChecked == true
            ? [.. document.Pages.Where(p => p.Removed || Review.Pending(p)).Select(p => p.Number)]
            : [.. document.Pages.Select(p => p.Number)];
        /// <summary>
        /// A slider value of 1 gives a 460-pixel preview and 2 gives 920.
        /// </summary>
        public void Scale(object? a, RangeBaseValueChangedEventArgs b) => large.Height = 460 * scale.Value;
        public async Task Select(int index)
        {
            // Replaces any earlier preview request, so quick clicks on several tiles show only the
            // last page.
            detail?.Cancel();
            detail?.Dispose();
            detail = CancellationTokenSource.CreateLinkedTokenSource(closed.Token);
            var token = detail.Token;
            large.Source = null;
            label.Text = $"第 {index + 1} 頁 · {document.Pages[index].Issue ?? "請檢查遮蔽範圍"}";
            try
            {
                var raster = await mainWindow.worker.Request<Raster>(
                    new WorkerRequest("render", document.Source, index, MaxEdge: 1400), token);
                // Assigns the image only if no newer Select or closing of the dialog has cancelled
                // this token.
                if (!token.IsCancellationRequested) large.Source = Bitmap(raster);
            }
            catch (OperationCanceledException)
            {
            }
            catch
            {
                label.Text = "無法預覽此頁，可回主畫面重試。";
            }
        }
        public async Task Show()
        {
            batch?.Cancel();
            batch?.Dispose();
            batch = CancellationTokenSource.CreateLinkedTokenSource(closed.Token);
            var token = batch.Token;
            // Captured after the old batch is cancelled; renders that finish for an older sequence
            // are thrown away.
            var sequence = ++generation;
            tiles.Children.Clear();
            var indices = Visible();
            // Moves first back to the start of the last group. For example, 23 pages give (22 /
            // 10) * 10 = 20. With 0 pages, -1 / 10 truncates to 0, so first becomes 0.
            first = Math.Min(first, Math.Max(0, ((indices.Length - 1) / 10) * 10));
            range.Text = indices.Length == 0 ? "沒有提醒或已標記頁" : $"第 {first / 10 + 1} 組 · {indices.Length} 頁";
            var shown = new List<(int Index, Image Image)>();
            for (var offset = first; offset < Math.Min(first + 10, indices.Length); offset++)
            {
                var index = indices[offset];
                var page = document.Pages[index];
                var image = new Image { Height = 65, Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform };
                // The checkbox starts checked from the selected set, so checked pages stay checked
                // when you page or refresh.
                var tile = new CheckBox { Content = $"{index + 1} · {(page.Removed ? "移除" : page.Reviewed ? "已確認" : "待確認")}", IsChecked = selected.Contains(index) };
                tile.Click += (_, _) =>
                {
                    if (tile.IsChecked == true) selected.Add(index); else selected.Remove(index);
                };
                var panel = new StackPanel();
                panel.Children.Add(tile);
                var preview = new Button { Content = image, HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch };
                preview.Click += async (_, _) => await Select(index);
                panel.Children.Add(preview);
                // Lays out the ten tiles in two columns and five rows; the sixth tile, at offset
                // 5, goes to column 1, row 2.
                Grid.SetColumn(panel, (offset - first) % 2);
                Grid.SetRow(panel, (offset - first) / 2);
                tiles.Children.Add(panel);
                shown.Add((index, image));
            }
            try
            {
                // Thumbnails are requested one at a time in tile order, so a cancel or a newer
                // batch stops the remaining ones.
                foreach (var (index, image) in shown)
                {
                    var raster = await mainWindow.worker.Request<Raster>(
                        new WorkerRequest("render", document.Source, index, MaxEdge: 220), token);
                    if (sequence != generation) return;
                    image.Source = Bitmap(raster);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch
            {
                // The first failure ends the loop, so any later tiles stay blank.
                range.Text += " · 部分縮圖失敗";
            }
        }
        public async Task Previous()
        {
            // Moves back one group and stops at 0.
            first = Math.Max(0, first - 10);
            await Show();
        }
        public async Task Next()
        {
            // Moves forward one group but never past the last group's start, using the same
            // rounding as Show.
            first = Math.Min(Math.Max(0, ((Visible().Length - 1) / 10) * 10), first + 10);
            await Show();
        }
        public async Task SelectVisible()
        {
            var indices = Visible();
            // Adds the current group's entries to the selected set without removing any that are
            // already there.
            foreach (var index in indices.Skip(first).Take(10)) selected.Add(index);
            await Show();
        }
        public async Task ClearSelection()
        {
            selected.Clear();
            await Show();
        }
        public async void Refresh(object? a, RoutedEventArgs b) { first = 0; await Show(); }
        /// <summary>
        /// Switches between scales 1 and 2; any value above 1 goes back to 1.
        /// </summary>
        public void Zoom(object? a, Microsoft.UI.Xaml.Input.DoubleTappedRoutedEventArgs b) => scale.Value = scale.Value > 1 ? 1 : 2;
        public async void Reload(object? a, RoutedEventArgs b) => await Show();
        /// <summary>
        /// Returns a changed copy of the page. Index 0 removes it and 1 restores it, and both clear
        /// Reviewed. Index 2 marks it reviewed. Index 4 adds a manual mask with Box(0, 0, 1, 1) and
        /// marks each review issue as regionRedacted. Any other index, 3 included, enables every
        /// mask as manual and clears Reviewed.
        /// </summary>
        public PageState ApplyDecision(PageState p)
        {
            return action.SelectedIndex switch
            {
                0 => p with { Removed = true, Reviewed = false },
                1 => p with { Removed = false, Reviewed = false },
                2 => p with { Reviewed = true },
                4 => p with
                {
                    Masks = [.. p.Masks, Mask.Manual(new Box(0, 0, 1, 1))],
                    Issues = [.. Review.Issues(p).Select(i => i with { Resolution = "regionRedacted" })],
                    Reviewed = false,
                },
                _ => p with
                {
                    Masks = [.. p.Masks.Select(m => m with { Enabled = true, Origin = "manual" })],
                    Reviewed = false,
                },
            };
        }
    }
    private sealed class PageActionPicker
    {
        public ComboBox action = default!;
        public string[] items = default!;
        /// <summary>
        /// Returns -1 when the text is not one of the items.
        /// </summary>
        public int Index(string s) => Array.IndexOf(items, s);
        /// <summary>
        /// Index 0 only marks the page reviewed. Any other choice enables all masks as manual and
        /// clears Reviewed so the page is checked again.
        /// </summary>
        public PageState Explicit(PageState p)
        {
            if (action.SelectedIndex != 0)
                return p with { Masks = [.. p.Masks.Select(m => m with { Enabled = true, Origin = "manual" })], Reviewed = false };
            return p with { Reviewed = true };
        }
    }

    private sealed partial class IdentityListPanel
    {
        public ListView list = default!;
        public TextBlock selectedCount = default!;
        public IdentityListRow[] visible = default!;
        public TextBox query = default!;
        public CheckBox attention = default!;
        public ComboBox category = default!;
        /// <summary>
        /// True while an Undoable action runs; ShowCount uses it to lock the panel.
        /// </summary>
        public bool changing;
        public Button selectAll = default!, redact = default!, keep = default!;
        public StackPanel details = default!;
        public TextBlock info = default!;
        public IdentityListRow[] rows = default!;
        /// <summary>
        /// True only while ApplyFilter replaces the list's source and selection.
        /// </summary>
        public bool filtering;
        public MainWindow mainWindow = default!;
        public Job document = default!;
        public string assignmentKey = default!;
        public ContentDialog dialog = default!;
        public Func<Task> redactAction = default!, keepAction = default!;
        public Func<ReviewGroup, bool> assignmentMatch = default!;
        public Task SelectAll()
        {
            list.SelectAll();
            return Task.CompletedTask;
        }

        public void ShowCount()
        {
            var selected = list.SelectedItems.Count;
            selectedCount.Text = $"已選 {selected}／{visible.Length} 項";
            // While changing is true, every input is disabled. Afterwards, Select all is enabled
            // only if some visible rows are still unselected, and the redact and keep buttons only
            // if a row is selected.
            var editable = changing;
            list.IsEnabled = query.IsEnabled = attention.IsEnabled = category.IsEnabled = !editable;
            selectAll.IsEnabled = !editable && selected < visible.Length;
            redact.IsEnabled = keep.IsEnabled = !editable && selected > 0;
            details.IsHitTestVisible = !editable;
            foreach (var child in details.Children.OfType<Control>()) child.IsEnabled = !editable;
        }
        public async Task Undoable(Func<Task> action)
        {
            // Ignores a second action while one is still running. The finally block resets the
            // flag and unlocks the controls even when the action fails, and the error text goes to
            // info.
            if (changing) return;
            changing = true;
            ShowCount();
            try { await action(); }
            catch (Exception error) { info.Text = ProcessingErrors.Describe(error); }
            finally { changing = false; ShowCount(); }
        }
        public void ApplyFilter()
        {
            // Rows are remembered by Key, because filtering replaces the list source and clears
            // the selection.
            var selected = ((IEnumerable<object>)list.SelectedItems).Cast<IdentityListRow>().Select(r => r.Key).ToHashSet();
            var term = query.Text.Trim();
            var waitingCount = rows.Count(r => r.IdentityReviewReason is not null);
            attention.Content = $"只看待確認人物（{waitingCount}）";
            var focused = attention.IsChecked == true;
            // The attention box stays visible while it is checked even if no rows are waiting, so
            // you can uncheck it.
            attention.Visibility = focused || waitingCount > 0 ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
            // A row must pass all three tests: the waiting filter, the category and the search
            // term.
            visible = rows.Where(r => (!focused || r.IdentityReviewReason is not null) && MatchesReviewKind(category, r.Kind) && r.Matches(term, KindLabel(r.Kind))).ToArray();
            filtering = true;
            try
            {
                ((IList<object>)list.SelectedItems).Clear();
                list.ItemsSource = visible;
                // Selects again only those saved rows that are still visible, so rows the filter
                // hides lose their selection.
                foreach (var row in visible.Where(r => selected.Contains(r.Key))) ((IList<object>)list.SelectedItems).Add(row);
            }
            finally { filtering = false; }
            ShowDetails();
        }
    }
}
