using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using JalriZa.Core;

namespace JalriZa.App;

// The page can also be drawn from a PDF path and show a radio group's boxes.
internal sealed partial class PdfDesignPage
{
    // Pages of a PDF are rendered by the main window's worker; the window sets this once.
    public static Func<string, int, CancellationToken, Task<(Raster Page, ImageSource Image)>>? Renderer { get; set; }

    string? pdf;
    int rendering;
    IReadOnlyList<PdfDesignBox> boxes = [];

    public event EventHandler? Ready;
    public event Action<Box>? Placed;

    // A page image without its raster: the paper takes the image's own pixel size.
    public ImageSource? Image
    {
        get => image.Source;
        set
        {
            if (value is BitmapSource { PixelWidth: > 0 } bitmap) Show(new Raster(bitmap.PixelWidth, bitmap.PixelHeight, [], bitmap.PixelWidth, bitmap.PixelHeight), value);
            else Show(null, value);
            Ready?.Invoke(this, EventArgs.Empty);
        }
    }

    // The box of the option the designer is working on, drawn highlighted.
    public Box? Active { get; set; }
    public string Label { get; set; } = "";
    // A signed or otherwise locked signature place cannot be changed.
    public bool Protected { get; set; }

    public void SetBoxes(string label, PdfDesignBox[] items)
    {
        Label = label;
        boxes = items;
        Draw();
    }

    public void EndField()
    {
        Cancel();
        Selected = -1;
        Draw();
    }

    public void RenderPdf(string path)
    {
        pdf = path;
        _ = Draw(Page);
    }

    // Shows another page of the PDF given to RenderPdf; a newer request makes this one stale.
    public async Task Draw(int page)
    {
        Page = page;
        if (pdf is null || Renderer is null) { Draw(); return; }
        var ticket = ++rendering;
        var (raster, source) = await Renderer(pdf, page, CancellationToken.None);
        if (ticket != rendering) return;
        Show(raster, source);
        Ready?.Invoke(this, EventArgs.Empty);
    }

    // Shows the page turned and scaled; a new projection drops the selection unless kept.
    public bool TryProject(PageRotation rotation, double scale, bool keepSelection, double? zoom = null, bool notify = false)
    {
        if (displayed is null || scale <= 0) return false;
        var factor = scale * (zoom ?? 1);
        paper.RenderTransformOrigin = new(.5, .5);
        paper.RenderTransform = new CompositeTransform { Rotation = rotation.Degrees, ScaleX = rotation.Mirrored ? -factor : factor, ScaleY = factor };
        if (!keepSelection) Selected = -1;
        Fit();
        if (notify) Ready?.Invoke(this, EventArgs.Empty);
        return true;
    }

    void DrawBoxes()
    {
        foreach (var item in boxes)
        {
            var region = Region(item.Bounds, item.Moving);
            if (item.Moving) region.StrokeDashArray = [4, 3];
            overlay.Children.Add(region);
        }
        if (Active is { } active)
        {
            var highlight = Region(active, true);
            highlight.Stroke = new SolidColorBrush(Colors.DarkOrange);
            overlay.Children.Add(highlight);
        }
        if (boxes.Count > 0 && Label.Length > 0)
        {
            var first = boxes[0].Bounds;
            var name = new TextBlock { Text = Label, FontSize = 11, IsHitTestVisible = false, Foreground = new SolidColorBrush(Colors.Teal) };
            Canvas.SetLeft(name, first.X * paper.Width); Canvas.SetTop(name, Math.Max(0, first.Y * paper.Height - 16));
            overlay.Children.Add(name);
        }
    }
}
