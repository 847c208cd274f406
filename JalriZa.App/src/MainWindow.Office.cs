/*
 * Renders the current office page into the window. It asks the worker for a full-page raster with
 * highlight rectangles, sizes the image and overlay layers to match, then requests a sharper
 * bitmap of just the visible viewport. A generation counter, bumped on each page render and
 * checked after awaits, drops results from renders that a newer one has superseded. A shared
 * cancellation source lets each detail request cancel the one before it.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using JalriZa.Core;
using Windows.UI;
using Path = System.IO.Path;

namespace JalriZa.App;

public sealed partial class MainWindow
{
    async Task RenderOfficePage(CancellationToken token)
    {
        ClearOfficeRevisionSelection();
        // Incrementing before any await makes every older in-flight render fail its generation
        // check and discard its result.
        var generation = ++officePageGeneration;
        officeDetailLoading?.Cancel();
        officeDetail.Source = null;
        var layout = CurrentOffice;
        officeImage.Source = null;
        officeHighlights.Children.Clear();
        if (layout is null)
        {
            officeMessage.Text = officeDisplay.SelectedIndex == 1
                ? "完成辨識後，這裡會顯示實際遮蔽版面。"
                : "正在準備文件。";
            return;
        }
        officePage = Math.Clamp(officePage, 0, layout.Pages - 1);
        var rendered = await worker.Request<OfficePageReply>(new(
            "office-page", layout.Path, officePage, Markers: layout.Marks),
            token);
        token.ThrowIfCancellationRequested();
        var raster = rendered.Raster;
        var bitmap = new WriteableBitmap(raster.Width, raster.Height);
        using (var s = bitmap.PixelBuffer.AsStream()) await s.WriteAsync(raster.Bgra, token);
        token.ThrowIfCancellationRequested();
        // The window may have closed, a newer render started, or the layout changed during the
        // awaits; any of these drops this bitmap.
        if (windowClosed || generation != officePageGeneration || CurrentOffice != layout) return;
        officeImage.Source = bitmap;
        // Spreadsheets keep their natural width, converting points to pixels by 96/72, so a
        // 540-point sheet becomes 720 pixels. Other documents fill the viewport less 24 pixels.
        // Both get at least 300.
        officeImage.Width = Path.GetExtension(job!.Source)
            .Equals(".xlsx", StringComparison.OrdinalIgnoreCase)
            ? Math.Max(300, raster.PageWidth * 96 / 72)
            : Math.Max(300, officeScroll.ViewportWidth - 24);
        // Height keeps the raster's aspect ratio, so a 1000×1400 raster shown 720 wide becomes
        // 1008 high.
        officeImage.Height = officeImage.Width * raster.Height / raster.Width;
        officePageHost.Width = officeImage.Width;
        officePageHost.Height = officeImage.Height;
        officeRevisionLayer.Width = officeImage.Width;
        officeRevisionLayer.Height = officeImage.Height;
        RefreshOfficeRevisionControls();
        foreach (var area in rendered.Highlights)
        {
            // Highlight areas arrive as fractions of the page, so multiplying by the displayed
            // size positions them. The alpha of 64 gives a translucent fill.
            var rectangle = new Rectangle
            {
                Width = area.Width * officeImage.Width,
                Height = area.Height * officeImage.Height,
                Fill = new SolidColorBrush(Color.FromArgb(64, 0xFF, 0xAB, 0x40))
            };
            Canvas.SetLeft(rectangle, area.X * officeImage.Width);
            Canvas.SetTop(rectangle, area.Y * officeImage.Height);
            officeHighlights.Children.Add(rectangle);
        }
        if (generation != officePageGeneration) return;
        DrawOfficeFocus();
        await RefreshOfficeDetail();
        if (windowClosed || generation != officePageGeneration || CurrentOffice != layout) return;
        officePageLabel.Text = $"{officePage + 1}／{layout.Pages} " +
            (Path.GetExtension(job!.Source).Equals(".xlsx", StringComparison.OrdinalIgnoreCase) ? "工作表" : "頁");
    }

    /// <summary>
    /// Loads a sharp bitmap covering only the visible part of the page at the current zoom, and
    /// overlays it on the base image.
    /// </summary>
    async Task RefreshOfficeDetail()
    {
        officeDetailLoading?.Cancel();
        var layout = CurrentOffice;
        var page = officePage;
        var generation = officePageGeneration;
        if (windowClosed || layout is null || officeImage.Source is null || !IsOffice
            || officeScroll.ViewportWidth < 1 || officeScroll.ViewportHeight < 1) return;
        var loading = new CancellationTokenSource();
        officeDetailLoading = loading;
        try
        {
            // This debounces the request: a newer call cancels this token during the delay, so
            // rapid scrolling or zooming sends only the last request.
            await Task.Delay(120, loading.Token);
            var zoom = officeScroll.ZoomFactor;
            var pageWidth = officePageHost.Width;
            var pageHeight = officePageHost.Height;
            if (!double.IsFinite(pageWidth + pageHeight) || pageWidth <= 0 || pageHeight <= 0) return;
            // Scroll offsets and viewport size are in zoomed pixels. Dividing by zoom gives the
            // visible rectangle in page coordinates, clipped to the page.
            var x = Math.Clamp(officeScroll.HorizontalOffset / zoom, 0, pageWidth);
            var y = Math.Clamp(officeScroll.VerticalOffset / zoom, 0, pageHeight);
            var width = Math.Min(officeScroll.ViewportWidth / zoom, pageWidth - x);
            var height = Math.Min(officeScroll.ViewportHeight / zoom, pageHeight - y);
            if (width < 1 || height < 1) return;
            // 最新放大倍率跟著變化；大小限度仍嚴格守住畫面傳送預算。
            const int budget = 2048;
            // Quality is the screen density wanted, capped so neither side exceeds the budget. For
            // an 800×600 view at scale 1.5 and zoom 2, that is min(3, 2.56) = 2.56, giving
            // 2048×1536 pixels.
            var quality = Math.Min((root.XamlRoot?.RasterizationScale ?? 1) * zoom,
                Math.Min(budget / width, budget / height));
            var request = new PageViewport(
                x / pageWidth,
                y / pageHeight,
                width / pageWidth,
                height / pageHeight,
                Math.Max(1, (int)Math.Round(width * quality)),
                Math.Max(1, (int)Math.Round(height * quality)));
            var detail = await worker.Request<Raster>(new(
                "office-viewport", layout.Path, page, Viewport: request),
                loading.Token);
            loading.Token.ThrowIfCancellationRequested();
            if (windowClosed || generation != officePageGeneration || CurrentOffice != layout
                || page != officePage)
                return;
            var bitmap = new WriteableBitmap(detail.Width, detail.Height);
            using (var s = bitmap.PixelBuffer.AsStream())
                await s.WriteAsync(detail.Bgra, loading.Token);
            loading.Token.ThrowIfCancellationRequested();
            // The overlay is placed in unzoomed page coordinates, so the scroll viewer's zoom
            // scales it together with the page.
            officeDetail.Width = width;
            officeDetail.Height = height;
            Canvas.SetLeft(officeDetail, x);
            Canvas.SetTop(officeDetail, y);
            officeDetail.Source = bitmap;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            // Only the call that still owns the shared source reports an error, so a superseded
            // request cannot overwrite the message.
            if (ReferenceEquals(loading, officeDetailLoading))
                officeMessage.Text = "細節預覽暫時無法更新：" + UiOperation.ErrorMessage(exception);
        }
        finally
        {
            if (ReferenceEquals(loading, officeDetailLoading)) officeDetailLoading = null;
            loading.Dispose();
        }
    }

    Task ShowOfficeExtras() { return ShowOfficeExtras((CaseSearchHit?)null); }

    Task ArrangePages() { return ArrangePages(null); }

    /// <summary>
    /// Each pass may return a target. A workspace reference is then created for that target, and
    /// arrangement reopens at it. The loop ends when no target is returned or the window closes.
    /// </summary>
    async Task ArrangePages(WorkspacePageTarget? initialTarget)
    {
        WorkspacePageTarget? createAfter;
        do
        {
            createAfter = await ArrangePagesOnce(initialTarget);
            var next = createAfter;
            if (next is null || windowClosed) return;
            await Guard(() => CreateWorkspaceReference(next));
            initialTarget = next;
        }
        while (!windowClosed);
    }
}
