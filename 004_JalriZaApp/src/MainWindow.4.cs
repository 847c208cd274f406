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
    /// Opens a separate window listing the source PDF's annotations and returns only after that
    /// window closes, so the lifetime token below covers every request the window starts.
    /// </summary>
    private async Task ShowPdfAnnotations()
    {
        // When the open document is already a PDF its job source is reused; otherwise the user
        // picks a file, and cancelling the picker leaves without opening a window.
        string? source = info?.Kind == "pdf" ? job?.Source : await Choose([".pdf"]); if (source is null) return;
        PdfAnnotationIndex index = await worker.Request<PdfAnnotationIndex>(new WorkerRequest("pdf-annotations", source));
        PdfAnnotationHighlightStore highlightStore = new PdfAnnotationHighlightStore(store); IReadOnlyList<PdfOriginalHighlight> highlights = highlightStore.Load(index);
        Window view = new() { Title = "原件註釋總覽 · JalriZa" };
        // Linked to each preview render and each refresh request, and cancelled on close; it is
        // disposed only in the finally block, after the awaited close at the end.
        CancellationTokenSource lifetime = new(); try
        {
        TextBox search = new() { PlaceholderText = "搜尋內容、作者或主旨" };
        ComboBox kind = new() { HorizontalAlignment = HorizontalAlignment.Stretch }; kind.Items.Add("全部類型");
        // Entry 0 is "all types", so the type at combo index n is kinds[n - 1]. Each entry shows
        // the label of the first item of that type.
        string?[] kinds = [.. index.Items.Select(i => i.Kind).Distinct().Order()]; foreach (string? value in kinds) kind.Items.Add(index.Items.First(i => i.Kind == value).Label); kind.SelectedIndex = 0;
        CheckBox hidden = new() { Content = "包含隱藏批註" }; CheckBox grouping = new() { Content = "依關係分組", IsChecked = true }; CheckBox onlyImportant = new() { Content = "只看重點" };
        TextBlock count = Copy("", 12); ListView list = new() { Height = 240, SelectionMode = ListViewSelectionMode.Single };
        list.ItemTemplate = (DataTemplate)Microsoft.UI.Xaml.Markup.XamlReader.Load("<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">\n    <TextBlock Text=\"{Binding Text}\" TextWrapping=\"Wrap\" Margin=\"4,6\"/>\n</DataTemplate>");
        // Rows without an Item are disabled so they cannot be selected. Recycled containers are
        // re-enabled so a reused container does not stay disabled.
        list.ContainerContentChanging += (_, args) => { args.ItemContainer.IsEnabled = args.InRecycleQueue || args.Item is PdfAnnotationListRow { Item: not null }; args.ItemContainer.HorizontalContentAlignment = HorizontalAlignment.Stretch; };
        TextBlock detail = Copy("", 12); detail.IsTextSelectionEnabled = true; Button parent = new() { Content = "查看所回覆的批註", Visibility = Microsoft.UI.Xaml.Visibility.Collapsed };
        TextBlock note = Copy("此處查看原件及原文重點。查看或修改已保存草稿，請開啟「編輯原有批註」。", 12);
        Image preview = new() { Stretch = Microsoft.UI.Xaml.Media.Stretch.Fill };
        Border marker = new() { BorderBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 230, 125, 0)), Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(35, 255, 165, 0)), BorderThickness = new Thickness(3), Visibility = Microsoft.UI.Xaml.Visibility.Collapsed, IsHitTestVisible = false };
        Canvas overlay = new() { IsHitTestVisible = false }; overlay.Children.Add(marker);
        Grid pageCanvas = new(); pageCanvas.Children.Add(preview); pageCanvas.Children.Add(overlay);
        Viewbox fit = new() { Child = pageCanvas, Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform };
        ScrollViewer previewScroll = new() { Content = fit, ZoomMode = ZoomMode.Enabled, MinZoomFactor = .5f, MaxZoomFactor = 4, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // Keeps the preview at the page's aspect ratio when the pane resizes. The page size is
        // kept in kind.Tag; for example, 793 × 1122 at a width of 160 gives a height of about 226.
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
        Button markButton = new() { IsEnabled = false }; WindowLayout.Wrap(markButton, "列為重點");
        Button exportButton = new(); WindowLayout.Wrap(exportButton, "匯出原文重點");
        Button reloadButton = new(); WindowLayout.Wrap(reloadButton, "重新讀取重點");
        string? reportPath = null;
        Button reportButton = new() { Visibility = Microsoft.UI.Xaml.Visibility.Collapsed }; WindowLayout.Wrap(reportButton, "在資料夾顯示報告"); reportButton.Click += delegate { if (reportPath is not null) Reveal(reportPath); };
        Button editOriginal = new() { }; WindowLayout.Wrap(editOriginal, "編輯原有批註…");
        Grid actions = new() { ColumnSpacing = 8 }; for (int i = 0; i < 5; i++) actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        foreach ((Button item, int column) in new[] { (markButton, 0), (exportButton, 1), (reloadButton, 2), (reportButton, 3), (editOriginal, 4) }) { Grid.SetColumn(item, column); actions.Children.Add(item); }
        page.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); Grid.SetRow(actions, 3); page.Children.Add(actions);
        bool exporting = false; bool closedWindow = false; view.Content = page; WindowLayout.Size(view, this, 1100, 740);
        // The generation counter and the rendering token together let a late preview from an
        // earlier selection be dropped.
        PdfAnnotationItem? selected = null; int generation = 0; CancellationTokenSource? rendering = null;
        // Rebuilds the list and the counts from the current filters. It runs on every filter
        // change, after a reload and after an export.
        void show()
        {
            // The type list is rebuilt here so the combo index maps through kinds[SelectedIndex -
            // 1] below.
            kinds = [.. index.Clipped(onlyImportant.IsChecked == true && kind.SelectedIndex <= 0 ? highlights : Array.Empty<PdfOriginalHighlight>()).Select(x => x.Kind).Distinct().Order()];
            list.ItemsSource = index.ListRows(string.Empty, grouping.IsChecked == true, hidden.IsChecked == true, kind.SelectedIndex > 0 ? kinds[kind.SelectedIndex - 1] : (string?)null, onlyImportant.IsChecked == true, highlights); detail.Text = "請選擇框中批註。"; parent.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            markButton.IsEnabled = false;
            exportButton.Tag = highlightStore.Changed(highlights) ? "重新匯出" : "匯出原文重點"; ToolTipService.SetToolTip(exportButton, exportButton.Tag as string);
            if (!string.IsNullOrWhiteSpace(search.Text))
            {
                List<PdfAnnotationItem> result = index.Search(search.Text, hidden.IsChecked == true);
                count.Text = $"找到 {result.Count} 項。建議清除條件後再檢視關係。";
                selected = result.FirstOrDefault();
                // The row position comes from the unfiltered row list built with the search text,
                // because the list and the search result are produced by different calls.
                if (selected is not null) list.SelectedIndex = index.ListRows(search.Text, grouping.IsChecked == true, hidden.IsChecked == true, highlights: highlights).Select((row, i) => (row, i)).First(x => x.row.Item == selected).i;
            }
            else count.Text = onlyImportant.IsChecked == true ? $"原件共 {index.Items.Count} 項；重點 {highlights.Count(x => string.IsNullOrWhiteSpace(x.Text))} 項。搜尋會同時檢查內容、作者、主旨、頁碼與關係。" : $"原件共 {index.Items.Count} 項；重點 {highlights.Count(x => string.IsNullOrWhiteSpace(x.Text))} 項。改用清單瀏覽（200 項一批）。";
            exportButton.IsEnabled = true;
        }
        // Fills the detail pane and renders the page preview for the selected row. The method is
        // async void, so each await is followed by a check that the selection is still current.
        async void select()
        {
            selected = (list.SelectedItem as PdfAnnotationListRow)?.Item;
            if (selected is null) { parent.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed; return; }
            // The last matching record wins, and only records with blank Text count as marks; the
            // same rule is used by the mark button and the counts.
            PdfOriginalHighlight? highlight = highlights.LastOrDefault(item => item.Key == selected.Key && string.IsNullOrWhiteSpace(item.Text)); bool draftOpen = worker.OpenJob is not null;
            markButton.Content = highlight is null ? "列為重點" : "改用清單瀏覽（200 項一批）。"; markButton.IsEnabled = !draftOpen;
            ToolTipService.SetToolTip(markButton, draftOpen ? "影像草稿開啟時不能改寫原件重點。" : highlight is null ? "保存這個原件項目；不替換原件，也不影響原有批註。" : "取消這個原件項目的列為重點。");
            string jobText = string.IsNullOrWhiteSpace(highlight?.NewJob) || worker.OpenJob is null ? "取用原文：重新開啟原件內容。" : highlight.StoredNewTextSha256 is null ? "取用原文：重新開啟原件內容。" : highlight.NewJob == worker.OpenJob.Id || highlight.StoredNewTextSha256 != highlight.OriginalSha256 ? $"處理草稿：已套用重要文字 · 草稿 {highlight.NewJob[..8]}" : highlight.NewText is not null && $"sha256:{Sha256.ToHex(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(highlight.NewText)))}" == highlight.StoredNewTextSha256 ? $"這項只有「重新開啟原文」可回到原件；不能送回已關閉的處理草稿 {highlight.NewJob[..8]} 接續。若不想處理，將游標放在『重新開啟原件』上會看到說明。" : $"重點草稿不一致：草稿 {highlight.NewJob[..8]}，所選紀錄有 {highlight.StoredNewJob?[..8] ?? "未附草稿"} · 可改用草稿中的原件文字";
            string style = highlight is null || PdfOriginalAnnotationApi.SingleText(highlight.StampName) != PdfOriginalAnnotationApi.ImportantStampName ? "翻查型" : worker.OpenJob is null ? "跨任務重點" : highlight.NewJob == worker.OpenJob.Id ? "當前重點" : "跨任務重點";
            detail.Text = $"註釋 {selected.LocalKey}\n標籤 {highlight?.Label ?? "無"}\n未保存草稿 參考\n類別 {selected.Kind}\n頁 {selected.PageNumber}（PDF 第 {selected.PdfPageNumber ?? 0} 頁）\n作者 {selected.Author ?? "未記載"}\n主旨 {selected.Subject ?? "未記載"}\n修改 {selected.ModificationDate ?? "未記載"}\n內容 {(string.IsNullOrWhiteSpace(selected.Text) ? "空白" : selected.Text)}\n註釋 {PdfOriginalAnnotationApi.DescribeStamp(selected.StampName)}\n標示 {style}\n紀錄 記錄建立 {highlight?.CreatedUtc ?? "新紀錄"}\n操作 {(highlight is null ? "保存中或處理草稿初始化尚未開啟時不能列為重點" : highlight.NewJob is null ? "原件 " + Short(highlight.Page) : $"{jobText}\n{(highlight.Done is null ? "處理草稿尚未列為完成再製" : $"處理草稿已完成 {Display(highlight.Done)} · 草稿 {highlight.Done.Meta.Id[..8]}{(highlight.Done.Meta.Current ? "" : " · 舊版草稿")}")}")}\n指紋 原件 {Sha256.Parse(selected.OriginalSha256).ToHex()[..16]}{(highlight is null ? "" : $" · 送出 {highlight.RequestSha256[..16]}\n受理/保存 sha256:{highlight.SubmissionRequestSha256![..16]} / sha256:{highlight.StoredRequestSha256![..16]}")}{(highlight?.NewTextSha256 is null ? "" : $" · 文字 {Sha256.Parse(highlight.NewTextSha256).ToHex()[..16]}")}";
            parent.Tag = selected.ReplyTo; parent.Visibility = selected.ReplyTo is null ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;
            // Only equality with the latest value matters, so wrapping under unchecked still tells
            // a stale render from the current one.
            int current = unchecked(++generation); marker.Width = marker.Height = 0;
            preview.Source = null;
            // A small placeholder and a default page size are set before the render, so the resize
            // handler has a ratio to use while the image loads.
            fit.Width = 160; preview.Width = 160; fit.Height = 225; preview.Height = 225; kind.Tag = new PdfPageSize(793, 1122);
            // Cancels the previous render before starting a new one. The linked source also ends
            // when the window closes.
            rendering?.Cancel(); rendering = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            CancellationToken token = rendering.Token;
            string endpoint = selected.Item is null ? "pdf-original-annotation-preview" : "pdf-page-preview"; WorkerRequest previewRequest = selected.Item is null
                ? new WorkerRequest(endpoint, source, Query: selected.LocalKey)
                : new WorkerRequest(endpoint, source, selected.PageNumber);
            byte[] image = await worker.Request<byte[]>(previewRequest, token);
            // After the await the user may have moved to another row; the result is dropped unless
            // the same item is still selected.
            if (token.IsCancellationRequested || selected != (list.SelectedItem as PdfAnnotationListRow)?.Item) return;
            using InMemoryRandomAccessStream stream = new(); using DataWriter writer = new(stream.GetOutputStreamAt(0)); writer.WriteBytes(image); await writer.StoreAsync(); await writer.FlushAsync();
            BitmapImage bitmap = new(); await bitmap.SetSourceAsync(stream);
            // Decoding the bitmap is a second await, so staleness is checked again, this time
            // against the generation.
            if (token.IsCancellationRequested || current != generation) return; preview.Source = bitmap;
            // The page size comes from the anchor rectangle when one exists. Otherwise the
            // annotation rectangle's own size is used when it lies on the same page. Fixed
            // fallbacks cover a missing rectangle (360 × 160) and a rectangle on another page (800
            // × 1000).
            PdfPageSize size = selected.Item is PdfAnnotationItem anchor ? new PdfPageSize(anchor.Rect.Width, anchor.Rect.Height) : selected.Rect is null ? new PdfPageSize(360, 160) : selected.Rect.SamePageAs(selected.CoordinateSpace) ? selected.Rect.Size : new PdfPageSize(800, 1000);
            double width = 620, height = width * size.Height / size.Width;
            // Height is clamped between 360 and the window height minus 360. For a 612 × 792 page,
            // 620 × 792 / 612 gives about 802; in a 700-high window, min(802, 340) is 340, which
            // is then raised to 360.
            if (page.ActualHeight is > 0 and var windowHeight) height = Math.Max(360, Math.Min(height, windowHeight - 360));
            fit.Width = width; preview.Width = width; fit.Height = height; preview.Height = height; kind.Tag = size;
            void mapMarker()
            {
                if (selected.Item is PdfAnnotationItem anchor)
                {
                    // X and Y are scaled separately because the image uses Stretch.Fill, so the
                    // rendered width and height need not keep the page ratio.
                    double scaleX = preview.ActualWidth / anchor.Rect.Width, scaleY = preview.ActualHeight / anchor.Rect.Height;
                    // ContentRect, when present, narrows the box to the content; otherwise the
                    // whole anchor rectangle is outlined.
                    double left = (anchor.ContentRect?.X ?? anchor.Rect.X) * scaleX;
                    double top = (anchor.ContentRect?.Y ?? anchor.Rect.Y) * scaleY;
                    double markerWidth = (anchor.ContentRect?.Width ?? anchor.Rect.Width) * scaleX;
                    double markerHeight = (anchor.ContentRect?.Height ?? anchor.Rect.Height) * scaleY;
                    Canvas.SetLeft(marker, left); Canvas.SetTop(marker, top);
                    // Six pixels are added, with a floor of 6, so a zero-size or tiny rectangle
                    // still shows a visible box around the 3-pixel border.
                    marker.Width = Math.Max(6, markerWidth + 6); marker.Height = Math.Max(6, markerHeight + 6);
                    marker.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
                    return;
                }
                if (selected.Rect is null) { marker.Width = marker.Height = 0; return; }
                // One scale from width is used for both axes here, so this path assumes the
                // preview keeps the page ratio.
                double scale = preview.ActualWidth / size.Width;
                Canvas.SetLeft(marker, selected.Rect.X * scale); Canvas.SetTop(marker, selected.Rect.Y * scale);
                marker.Width = Math.Max(6, selected.Rect.Width * scale); marker.Height = Math.Max(6, selected.Rect.Height * scale);
                // A rectangle given in another page's coordinate space is hidden rather than drawn
                // in the wrong place.
                marker.Visibility = selected.Rect.SamePageAs(selected.CoordinateSpace) ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
            }
            mapMarker();
            // Runs once the image has laid out: it corrects the size from the real width,
            // re-places the marker and scrolls the marker to the centre of the viewport.
            void onPreview(object _, object __)
            {
                // ActualWidth of 1 or less means layout has not happened yet, so scaling would
                // divide a near-zero size.
                if (token.IsCancellationRequested || preview.ActualWidth <= 1) return;
                preview.Height = preview.Width * size.Height / size.Width; fit.Width = preview.Width; fit.Height = preview.Height; mapMarker();
                if (selected.Item is PdfAnnotationItem anchor)
                    previewScroll.ChangeView(Math.Max(0, (Canvas.GetLeft(marker) + marker.Width / 2) - previewScroll.ViewportWidth / 2), Math.Max(0, (Canvas.GetTop(marker) + marker.Height / 2) - previewScroll.ViewportHeight / 2), null);
                else if (selected.Rect is { } target && selected.Rect.SamePageAs(selected.CoordinateSpace))
                    previewScroll.ChangeView(Math.Max(0, (Canvas.GetLeft(marker) + marker.Width / 2) - previewScroll.ViewportWidth / 2), Math.Max(0, (Canvas.GetTop(marker) + marker.Height / 2) - previewScroll.ViewportHeight / 2), null);
                else previewScroll.ScrollToVerticalOffset(0);
                // The handler removes itself so it handles only this image's first ImageOpened.
                preview.ImageOpened -= onPreview;
            }
            // Removing before adding keeps repeated selections from stacking handlers on the same
            // image.
            preview.ImageOpened -= onPreview; preview.ImageOpened += onPreview;
        }
        list.SelectionChanged += (_, _) => select();
        search.TextChanged += (_, _) => show(); kind.SelectionChanged += (_, _) => show(); hidden.Checked += (_, _) => show(); hidden.Unchecked += (_, _) => show(); grouping.Checked += (_, _) => show(); grouping.Unchecked += (_, _) => show(); onlyImportant.Checked += (_, _) => show(); onlyImportant.Unchecked += (_, _) => show();
        // An unmarked item is marked on the original. A marked item is either removed from the
        // current draft, after confirmation, or unmarked on the original. After every await the
        // closedWindow flag guards the UI updates.
        markButton.Click += async delegate { PdfAnnotationItem? item = (list.SelectedItem as PdfAnnotationListRow)?.Item; if (item is null) return; PdfOriginalHighlight? active = highlights.LastOrDefault(found => found.Key == item.Key && string.IsNullOrWhiteSpace(found.Text)); byte[] requestImage = await worker.Request<byte[]>(new WorkerRequest("pdf-png", source, item.PageNumber, null, (string?)null, job, PdfOriginalAnnotationApi.DefaultMarkPixels)); if (worker.OpenJob is not null && info is not null) Preview(info, true); try { if (active is null) { await worker.Request<MutationResult>(new WorkerRequest("pdf-original-annotation-mark", source, item.PageNumber, Query: item.LocalKey)); if (!closedWindow) highlights = highlightStore.Load(index); if (!closedWindow) Notice(view, "已將這個原件批註列為重點。"); } else if (job is null || active.JobDigests.Contains(Sha256.Parse(job.Fingerprint).ToHex()) && active.NewJob == job.Id) { bool hasDraft = !string.IsNullOrWhiteSpace(job?.Draft) && Path.GetFileName(job.Draft.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)).StartsWith("v", StringComparison.OrdinalIgnoreCase) && Path.GetFileName(job.Draft.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)) is { Length: > 1 } revisionName && revisionName[1..].All(char.IsAsciiDigit); bool hasVisualDraft = hasDraft && active.NewTextSha256 is null; bool confirmed = closedWindow || hasVisualDraft || await ConfirmAsync("取消重點", new TextBlock { Text = "將取消目前處理草稿中的原件重點。批註本身不會被更動。", TextWrapping = TextWrapping.Wrap }, "取消重點"); if (!confirmed) return; if (!closedWindow) await worker.Request<JobResult>(new WorkerRequest(hasVisualDraft ? "visual-revision-mark" : "revision-original-annotation-mark", source, job!.CurrentPage, Job: job, Viewport: this.preview.ActualWidth > 1 ? new PageViewport(this.preview.ActualWidth, this.preview.ActualHeight) : null, Query: item.LocalKey)); if (!closedWindow) highlights = highlightStore.Load(index); if (!closedWindow) Notice(view, hasDraft ? "已將原件重點從目前草稿取消。" : hasVisualDraft ? "已將原件重點從目前影像草稿取消。" : "已將原件重點取消列為草稿，並保留批註。"); }
                else { if (!closedWindow) await worker.Request<MutationResult>(new WorkerRequest(active.NewTextSha256 is null ? "pdf-original-annotation-unmark" : "pdf-original-annotation-text-unmark", source, items: new[] { active.LocalKey }, limit: 1, pages: new[] { active.Page }, jobDigests: Array.Empty<string>(), viewport: null, columnMode: false, enforceCharacterLimit: true, deleteStructures: true, variantRequestPngBase64: Convert.ToBase64String(requestImage), variantDraft: null, editedText: null, replyTo: item.LocalKey)); if (!closedWindow) highlights = highlightStore.Load(index); if (!closedWindow) Notice(view, "已取消這個原件項目的列為重點。"); }
                using CancellationTokenSource refreshLifetime = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token); await store.RunSerializedAsync(() => highlightStore.RefreshJobMarks(index, [active?.NewJob], refreshLifetime.Token), refreshLifetime.Token); if (!closedWindow && worker.OpenJob is not null && info is not null && (job is null || active?.NewJob == job.Id)) Preview(info, true); }
            catch (Exception error) { if (!closedWindow) Notice(view, new TextBlock { Text = error.Message, TextWrapping = TextWrapping.Wrap }, "這項文字無法處理"); }
        };
        // Reloads the stored marks without asking the worker, then refreshes the list.
        reloadButton.Click += delegate { highlights = highlightStore.Load(index); show(); Notice(view, "已重新讀取原件重點。"); };
        exportButton.Click += async delegate
        {
            // The exporting flag blocks a second export while one is running. The request uses
            // CancellationToken.None, so closing the window does not stop an export already
            // started.
            if (exporting || closedWindow) return; exporting = true; exportButton.IsEnabled = false;
            try { try { PdfOriginalFiles files = await worker.Request<PdfOriginalFiles>(new WorkerRequest("pdf-original-annotations-html", source), CancellationToken.None); if (!closedWindow) { reportPath = files.Report.Path; reportButton.Visibility = Microsoft.UI.Xaml.Visibility.Visible; show(); Notice(view, files.Report.Count == 0 ? "這個檔案目前沒有符合條件的註釋" : $"已匯出 {files.Report.Count} 筆 · 本機未留底備份", "匯出完成"); } } finally { exporting = false; if (!closedWindow) exportButton.IsEnabled = true; } }
            catch (Exception error) { if (!closedWindow) Notice(view, new TextBlock { Text = error.Message, TextWrapping = TextWrapping.Wrap }, "無法匯出原文重點"); }
        };
        // Jumps only when the replied-to annotation lies on the indexed page and is found in the
        // current items; otherwise the click does nothing.
        parent.Click += delegate { if (parent.Tag is not PdfAnnotationAnchor reply || reply.PageIndex != index.Page || index.Items.FirstOrDefault(item => item.LocalKey == reply.LocalKey) is not { } replyItem) return; selected = replyItem; list.SelectedIndex = index.ListRows(search.Text, grouping.IsChecked == true, hidden.IsChecked == true, highlights: highlights).Select((row, position) => (row, position)).First(x => x.row.Item == replyItem).position; };
        // Setting closedWindow here lets pending handlers skip UI work, and completing the task
        // releases the await at the end of this method.
        TaskCompletionSource closed = new(); view.Closed += delegate { lifetime.Cancel(); closedWindow = true; rendering?.Cancel(); closed.TrySetResult(); };
        editOriginal.Click += async delegate
        {
            try
            {
                // Snapshot of the marks taken before editing. It is compared with the snapshot
                // after the save to decide whether jobs must be invalidated.
                HashSet<string> before = new(highlights.Select(highlight => HighlightSnapshot(highlight, info, job)));
                OriginalAnnotationPage page = await OriginalAnnotationEditor.Show(view, worker, info!);
                // An unsaved edit changes nothing here.
                if (!page.Saved) return; page.Window.Show(); page.Window.BringToFront();
                using CancellationTokenSource refreshLifetime = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                PdfAnnotationIndex fresh = await worker.Request<PdfAnnotationIndex>(new WorkerRequest("pdf-annotations", source), refreshLifetime.Token);
                PdfAnnotationHighlightStore freshStore = new PdfAnnotationHighlightStore(store);
                // The index, its store and the marks are replaced together, so later loads and
                // filters read the newly saved file.
                index = fresh; highlightStore = freshStore; highlights = freshStore.Load(fresh);
                if (!closedWindow) show();
                // The symmetric difference holds snapshots that exist only before or only after
                // the edit; any entry means marks were added, removed or changed.
                HashSet<string> changed = new(before); changed.SymmetricExceptWith(highlights.Select(highlight => HighlightSnapshot(highlight, info, job)));
                // A change requeues the source and invalidates dependent worker jobs; otherwise
                // the worker only re-detects them.
                if (changed.Count > 0) Queue.Requeue(source);
                await worker.Request<MutationResult>(new WorkerRequest(changed.Count > 0 ? "pdf-post-worker-jobs-invalidate" : "pdf-post-worker-jobs-detect", source), refreshLifetime.Token);
                if (job is not null) { if (!closedWindow) job = await worker.Request<Job>(new WorkerRequest("job", job.Source, Job: job)); if (!closedWindow && job.Draft == page.Source || changed.Count > 0) { info = null; preview.Source = null; if (job.Draft is not null) { await worker.Request<string>(new WorkerRequest("job-draft", job.Source, Job: null, draft: job.Draft), refreshLifetime.Token); job = await worker.Request<Job>(new WorkerRequest("job", job.Source, Job: job)); job = await worker.Request<Job>(new WorkerRequest("reset-redactions", job.Source)); if (!closedWindow) job = await worker.Request<Job>(new WorkerRequest("job", job.Source, Job: job)); if (!closedWindow) Preview(info, true); } if (!closedWindow && worker.OpenJob is not null && worker.OpenSource == job.Source && job.HasProcessed && job.Draft != page.Source) Preview(info, true); } }
                // With no job open, the saved file is inspected again and previewed directly.
                if (!closedWindow && job is null) { info = await worker.Request<DocumentInfo>(new WorkerRequest("inspect", page.Source), refreshLifetime.Token); highlights = highlightStore.Load(index); Preview(info, true); show(); }
                if (!closedWindow) { page.Window.Close(); Notice(view, "已更新註釋與批註。設定已保留。"); }
            }
            catch (Exception error) { if (!closedWindow) Notice(view, new TextBlock { Text = error.Message, TextWrapping = TextWrapping.Wrap }, "無法編輯原有批註"); }
        };
        // Awaiting the close keeps the lifetime source alive for as long as the window can issue
        // requests.
        show(); view.Activate(); await closed.Task;
        } finally { lifetime.Dispose(); }
    }
}
