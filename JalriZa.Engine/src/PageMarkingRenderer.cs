/*
 * Builds header and footer stamps for the caller and paints a watermark straight into the page
 * raster's BGRA buffer. Width and height are swapped for quarter-turn rotations so bands and
 * watermark are laid out in the page's displayed orientation. The watermark is measured, scaled to
 * fit, drawn through a Skia canvas over a bitmap of the raster, and the pixels are then copied
 * back into image.Bgra.
 */
using System.Runtime.InteropServices;
using JalriZa.Core;
using SkiaSharp;
namespace JalriZa.Engine;

/// Presentation-only page marks: header/footer go through the Bates text path; the watermark is drawn with Skia.
internal static class PageMarkingRenderer
{
    /// Paints the watermark into the page image and returns the header/footer bands for the caller to stamp.
    /// The watermark is rotated/translated/scaled on one SKCanvas.
    public static List<BatesStamp> Paint(Raster image, int rotation, PdfPageMarkings style, int page, int total)
    {
        bool turned = rotation is 90 or 270;
        double width = turned ? image.PageHeight : image.PageWidth, height = turned ? image.PageWidth : image.PageHeight;
        var bands = new List<BatesStamp>();
        static void Band(string text, double width, string align, bool bottom, int page, int total,
            PdfPageMarkings style, List<BatesStamp> bands)
        {
            // Empty header or footer text adds no stamp.
            if (text.Length > 0)
                bands.Add(BatesStamp.Create(PdfPageMarkings.Expand(text, page, total), width, style.Font, style.Size, align, bottom));
        }
        Band(style.Header, width, style.HeaderAlign, false, page, total, style, bands);
        Band(style.Footer, width, style.FooterAlign, true, page, total, style, bands);
        // Without a watermark the raster is left untouched.
        if (style.Watermark.Length == 0) return bands;
        string text = PdfPageMarkings.Expand(style.Watermark, page, total);
        using SKFont font = BatesStamp.FontFor(style.Font, style.WatermarkSize, text);
        font.MeasureText(text, out SKRect metrics);
        if (metrics.IsEmpty) throw new InvalidDataException("無法繪製浮水印文字。");
        // Vertical centre as a fraction of displayed height; any other placement, including
        // "diagonal", is centred.
        double position = style.Placement switch { "upper" => .22, "lower" => .78, _ => .5 };
        double rotation_angle = style.Placement == "diagonal" ? Math.PI / 6 : 0;
        // Bounding box of the text after rotation, 30° for diagonal and 0° otherwise.
        double rotation_width = metrics.Width * Math.Cos(rotation_angle) + metrics.Height * Math.Sin(rotation_angle);
        double rotated_height = metrics.Height * Math.Cos(rotation_angle) + metrics.Width * Math.Sin(rotation_angle);
        // Never enlarges; width uses 90% of the page and height 90% of twice the gap to the nearer
        // edge, e.g. "upper" on an 800-high page allows 800×0.22×1.8=316.8.
        double fit = Math.Min(1, Math.Min(width * .9 / rotation_width, height * Math.Min(position, 1 - position) * 1.8 / rotated_height));
        // A 48-point watermark with fit 0.1 would render at 4.8 and is rejected.
        if (fit * style.WatermarkSize < 6) throw new InvalidDataException("浮水印超過頁面大小，請縮短文字。");
        using var bitmap = Imaging.Bitmap(image);
        using var canvas = new SKCanvas(bitmap);
        // Later transforms work in page units, scaled here to raster pixels.
        canvas.Scale((float)(image.Width / image.PageWidth), (float)(image.Height / image.PageHeight));
        // Map the page onto its displayed rotation once, then paint the text upright.
        switch (rotation)
        {
            case 90: canvas.Translate(0, (float)image.PageHeight); canvas.RotateDegrees(-90); break;
            case 180: canvas.Translate((float)image.PageWidth, (float)image.PageHeight); canvas.RotateDegrees(180); break;
            case 270: canvas.Translate((float)image.PageWidth, 0); canvas.RotateDegrees(90); break;
        }
        // The origin moves to the horizontal centre at the chosen height, and the text is tilted
        // and scaled about that point.
        canvas.Translate((float)(width / 2), (float)(position * height));
        canvas.RotateDegrees((float)(-rotation_angle * 180 / Math.PI));
        canvas.Scale((float)fit);
        // Opacity is on a 0–100 scale, so 40 gives alpha 102.
        using var paint = new SKPaint { IsAntialias = true, Color = SKColors.Black.WithAlpha((byte)Math.Round(style.Opacity * 2.55)) };
        // Offsetting by the bounds' midpoint centres the text on the origin.
        canvas.DrawText(text, -metrics.MidX, -metrics.MidY, SKTextAlign.Left, font, paint);
        Marshal.Copy(bitmap.GetPixels(), image.Bgra, 0, image.Bgra.Length);
        return bands;
    }
}
