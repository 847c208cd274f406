/*
 * Opens a separate window that lists the annotations of a PDF, filters them, previews the page of
 * the selected one with a rectangle drawn over it, and lets the user mark, export, reload or edit
 * them. The file is the open job's source when the current info is a PDF; otherwise the user picks
 * one. Worker requests supply the annotation index, the page sizes and each page image, and a
 * highlight store supplies the set of marked ids. show() rebuilds the list from the filters, and
 * select() fills the detail text and renders the preview. The local functions and handlers share
 * index, highlights, selected, the render generation and the closedWindow flag, and the method
 * returns only after the window has closed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using JalriZa.Core;

namespace JalriZa.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Returns only when the annotation window closes, because it awaits the window's Closed event
    /// at the end.
    /// </summary>
    private async Task ShowPdfAnnotations()
    {
        // A null source ends the method before any window exists. This happens when the info is a
        // PDF but there is no job, or when the picker is dismissed.
        string? source = info?.Kind == "pdf" ? job?.Source : await Choose([".pdf"]); if (source is null) return;
        // The index's Fingerprint is passed on to the layout request below, so both requests
        // describe the same file.
        PdfAnnotationIndex index = await worker.Request<PdfAnnotationIndex>(new WorkerRequest("pdf-annotations", source));
        // highlights.IDs is the set of marked ids. The list filter, the detail text, the mark
        // button and the counts all read it.
        PdfAnnotationHighlightStore highlightStore = new PdfAnnotationHighlightStore(store); PdfAnnotationHighlights highlights = highlightStore.Load(index);
        // Page sizes in PDF points, so an annotation rectangle can be placed on its page image.
        PdfMarkupDocument layout = await worker.Request<PdfMarkupDocument>(new WorkerRequest("pdf-markup-layout", source, PreviewProof: index.Fingerprint));
        Window view = new() { Title = "原件註釋總覽 · JalriZa" };
        // lifetime is cancelled when the window closes and is linked into every render and refresh
        // token. The finally disposes it only after the awaited close.
        CancellationTokenSource lifetime = new(); try
        {
        TextBox search = new() { PlaceholderText = "搜尋內容、作者或主旨" };
        ComboBox kind = new() { HorizontalAlignment = HorizontalAlignment.Stretch }; kind.Items.Add("全部類型");
        // kinds holds the distinct kind values in sorted order, and each one adds a combo entry
        // showing the label of the first item of that kind. Combo index i therefore maps to
        // kinds[i - 1]: with kinds ["ink", "text"], entry 2 selects "text".
        string?[] kinds = [.. index.Items.Select(i => i.Kind).Distinct().Order()]; foreach (string? value in kinds) kind.Items.Add(index.Items.First(i => i.Kind == value).Label); kind.SelectedIndex = 0;
        CheckBox hidden = new() { Content = "包含隱藏批註" }; CheckBox grouping = new() { Content = "依關係分組", IsChecked = true }; CheckBox onlyImportant = new() { Content = "只看重點" };
        TextBlock count = Copy("", 12); ListView list = new() { Height = 240, SelectionMode = ListViewSelectionMode.Single };
        list.ItemTemplate = (DataTemplate)Microsoft.UI.Xaml.Markup.XamlReader.Load("<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">\n    <TextBlock Text=\"{Binding Text}\" TextWrapping=\"Wrap\" Margin=\"4,6\"/>\n</DataTemplate>");
        // Rows without an item, such as group headers, get a disabled container so they cannot be
        // selected. Containers going to the recycle queue are re-enabled for reuse.
        list.ContainerContentChanging += (_, args) => { args.ItemContainer.IsEnabled = args.InRecycleQueue || args.Item is PdfAnnotationListRow { Item: not null }; args.ItemContainer.HorizontalContentAlignment = HorizontalAlignment.Stretch; };
        TextBlock detail = Copy("", 12); detail.IsTextSelectionEnabled = true; Button parent = new() { Content = "查看所回覆的批註", Visibility = Microsoft.UI.Xaml.Visibility.Collapsed };
        TextBlock note = Copy("此處查看原件及原文重點。查看或修改已保存草稿，請開啟「編輯原有批註」。", 12);
        Image preview = new() { Stretch = Microsoft.UI.Xaml.Media.Stretch.Fill };
        Border marker = new() { BorderBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 230, 125, 0)), Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(35, 255, 165, 0)), BorderThickness = new Thickness(3), Visibility = Microsoft.UI.Xaml.Visibility.Collapsed, IsHitTestVisible = false };
        Canvas overlay = new() { IsHitTestVisible = false }; overlay.Children.Add(marker);
        // The image and the overlay canvas share one grid cell, so canvas coordinates line up with
        // image pixels.
        Grid pageCanvas = new(); pageCanvas.Children.Add(preview); pageCanvas.Children.Add(overlay);
        Viewbox fit = new() { Child = pageCanvas, Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform };
        ScrollViewer previewScroll = new() { Content = fit, ZoomMode = ZoomMode.Enabled, MinZoomFactor = .5f, MaxZoomFactor = 4, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // kind.Tag holds the size of the page on show, set by select(). On resize the height is
        // recomputed from the width to keep that page ratio; for example, a width of 620 on a 595
        // × 842 page gives about 877.
        previewScroll.SizeChanged += (_, _) => { if (kind.Tag is PdfPageSize pageSize) fit.Height = pageSize.Height * fit.Width / pageSize.Width; };
        ScrollViewer detailScroll = WindowLayout.Scroll(detail); detailScroll.MaxHeight = 180;
        StackPanel controls = new() { Spacing = 8 }; controls.Children.Add(search); controls.Children.Add(kind); controls.Children.Add(hidden); controls.Children.Add(grouping); controls.Children.Add(onlyImportant); controls.Children.Add(count); controls.Children.Add(list); controls.Children.Add(detailScroll); controls.Children.Add(parent);
        Grid body = new() { ColumnSpacing = 16 }; body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(340) }); body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        ScrollViewer controlScroll = WindowLayout.Scroll(controls);
        body.Children.Add(controlScroll); Grid.SetColumn(previewScroll, 1); body.Children.Add(previewScroll);
        Grid page = new() { Padding = new Thickness(20), RowSpacing = 12 };
        page.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); page.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        page.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        page.Children.Add(Copy(Path.GetFileName(source), 12));
        Grid.SetRow(note, 1); page.Children.Add(note); Grid.SetRow(body, 2); page.Children.Add(body);
        // Stays disabled until select() has a concrete item to act on.
        Button markButton = new() { IsEnabled = false }; WindowLayout.Wrap(markButton, "列為重點");
        Button exportButton = new(); WindowLayout.Wrap(exportButton, "匯出原文重點");
        Button reloadButton = new(); WindowLayout.Wrap(reloadButton, "重新讀取重點");
        // Set after a successful export. It switches the export tooltip and lets the report button
        // reveal the file.
        string? reportPath = null;
        Button reportButton = new() { Visibility = Microsoft.UI.Xaml.Visibility.Collapsed }; WindowLayout.Wrap(reportButton, "在資料夾顯示報告"); reportButton.Click += delegate { if (reportPath is not null) Reveal(reportPath); };
        Button editOriginal = new() { }; WindowLayout.Wrap(editOriginal, "編輯原有批註…");
        Grid actions = new() { ColumnSpacing = 8 }; for (int i = 0; i < 5; i++) actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        foreach ((Button item, int column) in new[] { (markButton, 0), (exportButton, 1), (reloadButton, 2), (reportButton, 3), (editOriginal, 4) }) { Grid.SetColumn(item, column); actions.Children.Add(item); }
        page.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); Grid.SetRow(actions, 3); page.Children.Add(actions);
        // exporting stops a second export while one is running. closedWindow is checked after
        // awaits so that a closed window's controls are left alone.
        bool exporting = false; bool closedWindow = false; view.Content = page; WindowLayout.Size(view, this, 1100, 740);
        // generation counts calls to select(), so an image that arrives after a newer selection is
        // dropped. rendering cancels the previous preview request.
        PdfAnnotationItem? selected = null; int generation = 0; CancellationTokenSource? rendering = null;
        void show()
        {
            // The rows follow every filter, the search text included, so a row picked below is one
            // the list shows. Entry 0 of the type list is "all types".
            PdfAnnotationListRow[] rows = PdfAnnotationList.Make(index, search.Text, kind.SelectedIndex > 0 ? kinds[kind.SelectedIndex - 1] ?? "" : "", hidden.IsChecked == true, grouping.IsChecked == true, highlights.IDs.ToHashSet(StringComparer.Ordinal), onlyImportant.IsChecked == true).Rows;
            // Replacing ItemsSource drops the current selection, so the detail, the reply button
            // and the mark button are reset to their empty state.
            list.ItemsSource = rows; detail.Text = "請選擇框中批註。"; parent.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            markButton.IsEnabled = false;
            // The tooltip comes from the Tag, which switches to the re-export wording once a
            // report exists.
            exportButton.Tag = reportPath is not null ? "重新匯出" : "匯出原文重點"; ToolTipService.SetToolTip(exportButton, exportButton.Tag as string);
            if (!string.IsNullOrWhiteSpace(search.Text))
            {
                // The count uses the item's own Matches with no kind and without the
                // important-only filter, so it can be larger than the number of rows shown.
                List<PdfAnnotationItem> result = index.Items.Where(item => item.Matches(search.Text, "", hidden.IsChecked == true)).ToList();
                count.Text = $"找到 {result.Count} 項。建議清除條件後再檢視關係。";
                selected = result.FirstOrDefault();
                // The first match is selected only if it also appears among the filtered rows.
                if (selected is not null) list.SelectedItem = rows.FirstOrDefault(row => row.Item == selected);
            }
            else count.Text = onlyImportant.IsChecked == true ? $"原件共 {index.Items.Length} 項；重點 {highlights.IDs.Length} 項。搜尋會同時檢查內容、作者、主旨、頁碼與關係。" : $"原件共 {index.Items.Length} 項；重點 {highlights.IDs.Length} 項。改用清單瀏覽（200 項一批）。";
            exportButton.IsEnabled = true;
        }
        // Runs on every selection change, including a selection cleared by show(). Its awaits let
        // a newer selection overtake it, so each resumption checks the token and the generation
        // before touching the UI.
        async void select()
        {
            selected = (list.SelectedItem as PdfAnnotationListRow)?.Item;
            if (selected is null) { parent.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed; return; }
            // An item counts as marked when the stored record selects its id; the same rule is
            // used by the mark button and the counts.
            bool highlight = highlights.IDs.Contains(selected.Id);
            markButton.Content = highlight ? "取消列為重點" : "列為重點"; markButton.IsEnabled = true;
            ToolTipService.SetToolTip(markButton, highlight ? "取消這個原件項目的列為重點。" : "保存這個原件項目；不替換原件，也不影響原有批註。");
            detail.Text = $"註釋 {selected.Id}\n類別 {selected.Label}\n頁 {Short(selected.Page)}\n作者 {(selected.Author.Length == 0 ? "未記載" : selected.Author)}\n主旨 {(selected.Subject.Length == 0 ? "未記載" : selected.Subject)}\n修改 {(selected.Modified.Length == 0 ? "未記載" : selected.Modified)}\n內容 {(string.IsNullOrWhiteSpace(selected.Text) ? "空白" : selected.Text)}\n標示 {(highlight ? "重點" : "未列為重點")}{(selected.RelationshipLabel.Length == 0 ? "" : "\n關係 " + selected.RelationshipLabel)}";
            parent.Tag = selected.ReplyTo; parent.Visibility = selected.ReplyTo is null ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;
            // unchecked lets the counter wrap instead of throwing. Equality is all that matters
            // here. The marker shrinks to zero until the new page is ready.
            int current = unchecked(++generation); marker.Width = marker.Height = 0;
            preview.Source = null;
            // A small placeholder size and a default page ratio are used until the image arrives
            // and select() reaches the real sizing below.
            fit.Width = 160; preview.Width = 160; fit.Height = 225; preview.Height = 225; kind.Tag = new PdfPageSize(793, 1122);
            // The new source is linked to lifetime, so closing the window also cancels an
            // outstanding preview.
            rendering?.Cancel(); rendering = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            CancellationToken token = rendering.Token;
            WorkerRequest previewRequest = new WorkerRequest("pdf-original-annotation-preview", source, selected.Page, Query: selected.Id);
            byte[] image = await worker.Request<byte[]>(previewRequest, token);
            // The result is discarded if a newer call cancelled this one or if the list now
            // selects a different item.
            if (token.IsCancellationRequested || selected != (list.SelectedItem as PdfAnnotationListRow)?.Item) return;
            using InMemoryRandomAccessStream stream = new(); using DataWriter writer = new(stream.GetOutputStreamAt(0)); writer.WriteBytes(image); await writer.StoreAsync(); await writer.FlushAsync();
            BitmapImage bitmap = new(); await bitmap.SetSourceAsync(stream);
            // This second check follows the bitmap decode, which is itself awaited, and it uses
            // the generation captured for this call.
            if (token.IsCancellationRequested || current != generation) return; preview.Source = bitmap;
            // The page size comes from the document layout; a fixed fallback (800 × 1000) covers
            // a page the layout does not list.
            PdfPageSize size = layout.Sizes.ElementAtOrDefault(selected.Page) is { } pageSize ? new PdfPageSize(pageSize.Width, pageSize.Height) : new PdfPageSize(800, 1000);
            // The target width is 620 and the height follows the page ratio. For example, an 800 ×
            // 1000 fallback page gives 775.
            double width = 620, height = width * size.Height / size.Width;
            // Once the page has a measured height, the image height is capped at that height minus
            // 360, but it never drops below 360. With a window height of 700 the cap would be 340,
            // so the result is 360.
            if (page.ActualHeight is > 0 and var windowHeight) height = Math.Max(360, Math.Min(height, windowHeight - 360));
            fit.Width = width; preview.Width = width; fit.Height = height; preview.Height = height; kind.Tag = size;
            void mapMarker()
            {
                // A rectangle that is not four numbers has no place on the page.
                if (selected.Rect.Length != 4) { marker.Width = marker.Height = 0; return; }
                // X and Y are scaled separately because the image uses Stretch.Fill, so the
                // rendered width and height need not keep the page ratio. The rectangle is in PDF
                // points from the lower-left corner, so its top is measured down from the page top.
                double scaleX = preview.ActualWidth / size.Width, scaleY = preview.ActualHeight / size.Height;
                // Worked example: a 600 × 800 page shown at 300 × 400 gives scales of 0.5. A
                // rectangle of [100, 600, 200, 700] then gives left 50.
                double left = selected.Rect[0] * scaleX;
                // With the same example, top is (800 − 700) × 0.5 = 50, measured down from the
                // page top.
                double top = (size.Height - selected.Rect[3]) * scaleY;
                double markerWidth = (selected.Rect[2] - selected.Rect[0]) * scaleX;
                // Both sides come out as 50 in the example, before the padding below is added.
                double markerHeight = (selected.Rect[3] - selected.Rect[1]) * scaleY;
                Canvas.SetLeft(marker, left); Canvas.SetTop(marker, top);
                // Adding 6 and keeping at least 6 leaves a zero-area annotation visible as a small
                // box. The example above becomes 56 × 56.
                marker.Width = Math.Max(6, markerWidth + 6); marker.Height = Math.Max(6, markerHeight + 6);
                marker.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            }
            mapMarker();
            // Runs when the bitmap has loaded and the image has a real layout size. It resizes the
            // image to the page ratio, redraws the marker at the new scale and scrolls to it.
            void onPreview(object _, object __)
            {
                // An image width of 1 or less means layout has not happened yet, so the marker
                // would have no scale to work from.
                if (token.IsCancellationRequested || preview.ActualWidth <= 1) return;
                preview.Height = preview.Width * size.Height / size.Width; fit.Width = preview.Width; fit.Height = preview.Height; mapMarker();
                // The offsets place the marker's centre in the middle of the viewport and are
                // clamped at 0, so a marker near the top left scrolls to the origin.
                if (selected.Rect.Length == 4)
                    previewScroll.ChangeView(Math.Max(0, (Canvas.GetLeft(marker) + marker.Width / 2) - previewScroll.ViewportWidth / 2), Math.Max(0, (Canvas.GetTop(marker) + marker.Height / 2) - previewScroll.ViewportHeight / 2), null);
                else previewScroll.ScrollToVerticalOffset(0);
                // The handler detaches itself after its first run, so later image loads do not run
                // this selection's code.
                preview.ImageOpened -= onPreview;
            }
            preview.ImageOpened -= onPreview; preview.ImageOpened += onPreview;
        }
        list.SelectionChanged += (_, _) => select();
        // Every filter change, the search text included, rebuilds the rows through show().
        search.TextChanged += (_, _) => show(); kind.SelectionChanged += (_, _) => show(); hidden.Checked += (_, _) => show(); hidden.Unchecked += (_, _) => show(); grouping.Checked += (_, _) => show(); grouping.Unchecked += (_, _) => show(); onlyImportant.Checked += (_, _) => show(); onlyImportant.Unchecked += (_, _) => show();
        // An unmarked item is marked on the original. A marked item is either removed from the
        // draft of the open document, after confirmation, or unmarked on the original. After
        // every await the closedWindow flag guards the UI updates.
        markButton.Click += async delegate { PdfAnnotationItem? item = (list.SelectedItem as PdfAnnotationListRow)?.Item; if (item is null) return; bool active = highlights.IDs.Contains(item.Id); try { if (!active) { highlights = await worker.Request<PdfAnnotationHighlights>(new WorkerRequest("pdf-original-annotation-mark", source, item.Page, Query: item.Id)); if (!closedWindow) Notice(view, "已將這個原件批註列為重點。"); } else if (job is not null && job.Source == source) { bool confirmed = closedWindow || await ConfirmAsync("取消重點", new TextBlock { Text = "將取消目前處理草稿中的原件重點。批註本身不會被更動。", TextWrapping = TextWrapping.Wrap }, "取消重點"); if (!confirmed) return; if (!closedWindow) { JobResult result = await worker.Request<JobResult>(new WorkerRequest("revision-original-annotation-mark", source, job.CurrentPage, Job: job, Query: item.Id)); info = result.Info; } if (!closedWindow) highlights = highlightStore.Load(index); if (!closedWindow) Notice(view, "已將原件重點從目前草稿取消。"); }
                else { if (!closedWindow) highlights = await worker.Request<PdfAnnotationHighlights>(new WorkerRequest("pdf-original-annotation-unmark", source, item.Page, Query: item.Id)); if (!closedWindow) Notice(view, "已取消這個原件項目的列為重點。"); }
                // After any mark change, the main window's preview is refreshed when the open job
                // works on this same file.
                if (!closedWindow && job?.Source == source && info is not null) Preview(info, true); }
            catch (Exception error) { if (!closedWindow) Notice(view, new TextBlock { Text = error.Message, TextWrapping = TextWrapping.Wrap }, "這項文字無法處理"); }
        };
        // Reads the marks again from the store against the current index and rebuilds the list
        // with them.
        reloadButton.Click += delegate { highlights = highlightStore.Load(index); show(); Notice(view, "已重新讀取原件重點。"); };
        exportButton.Click += async delegate
        {
            // The guard and the disabled button together allow only one export at a time, and
            // never one after the window has closed.
            if (exporting || closedWindow) return; exporting = true; exportButton.IsEnabled = false;
            // The export runs with no cancellation token, so it finishes even if the window closes
            // meanwhile. The finally always clears the exporting flag.
            try { try { PdfOriginalFiles files = await worker.Request<PdfOriginalFiles>(new WorkerRequest("pdf-original-annotations-html", source), CancellationToken.None); if (!closedWindow) { reportPath = files.Report.Path; reportButton.Visibility = Microsoft.UI.Xaml.Visibility.Visible; show(); Notice(view, files.Report.Count == 0 ? "這個檔案目前沒有符合條件的註釋" : $"已匯出 {files.Report.Count} 筆 · 本機未留底備份", "匯出完成"); } } finally { exporting = false; if (!closedWindow) exportButton.IsEnabled = true; } }
            catch (Exception error) { if (!closedWindow) Notice(view, new TextBlock { Text = error.Message, TextWrapping = TextWrapping.Wrap }, "無法匯出原文重點"); }
        };
        // Jumps only when the replied-to annotation is in the index and shown in the list;
        // otherwise the click does nothing.
        parent.Click += delegate { if (parent.Tag is not string replyTo || index.Items.FirstOrDefault(item => item.Id == replyTo) is not { } replyItem || (list.ItemsSource as PdfAnnotationListRow[] ?? []).FirstOrDefault(row => row.Item == replyItem) is not { } replyRow) return; selected = replyItem; list.SelectedItem = replyRow; };
        // closed completes when the window closes. The method awaits it so that lifetime is
        // disposed only after the window has gone.
        TaskCompletionSource closed = new(); view.Closed += delegate { lifetime.Cancel(); closedWindow = true; rendering?.Cancel(); closed.TrySetResult(); };
        editOriginal.Click += async delegate
        {
            try
            {
                // The marks are taken before editing and compared with those after, to decide
                // whether jobs must be invalidated.
                HashSet<string> before = new(highlights.IDs);
                // The original annotations are edited in their own window, as a draft beside the
                // unchanged file.
                await ShowPdfSourceAnnotations(source, selected?.Id);
                using CancellationTokenSource refreshLifetime = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                // The refresh is linked to lifetime, so closing the window during the reload
                // cancels it.
                PdfAnnotationIndex fresh = await worker.Request<PdfAnnotationIndex>(new WorkerRequest("pdf-annotations", source), refreshLifetime.Token);
                PdfAnnotationHighlightStore freshStore = new PdfAnnotationHighlightStore(store);
                // The index, its store and the marks are replaced together, so later loads and
                // filters read the file as it is now.
                index = fresh; highlightStore = freshStore; highlights = freshStore.Load(fresh);
                // The list is rebuilt from the fresh index before the worker's answer below
                // replaces the marks once more.
                if (!closedWindow) show();
                // The symmetric difference holds marks that exist only before or only after the
                // edit; any entry means marks were added or removed.
                HashSet<string> changed = new(before); changed.SymmetricExceptWith(highlights.IDs);
                // A change invalidates dependent worker jobs; otherwise the worker only re-detects
                // them. Either way it answers the marks as they stand.
                highlights = await worker.Request<PdfAnnotationHighlights>(new WorkerRequest(changed.Count > 0 ? "pdf-post-worker-jobs-invalidate" : "pdf-post-worker-jobs-detect", source), refreshLifetime.Token);
                // As after marking, the main preview is refreshed only for a job on this same
                // file.
                if (!closedWindow && job?.Source == source && info is not null) Preview(info, true);
                if (!closedWindow) Notice(view, "已更新註釋與批註。設定已保留。");
            }
            catch (Exception error) { if (!closedWindow) Notice(view, new TextBlock { Text = error.Message, TextWrapping = TextWrapping.Wrap }, "無法編輯原有批註"); }
        };
        // The list is filled before the window appears. The await keeps this method, and with it
        // lifetime, alive until the window closes.
        show(); view.Activate(); await closed.Task;
        } finally { lifetime.Dispose(); }
    }
}
