/*
 * Turns a signature into PNG bytes from one of three sources: typed text, handwritten strokes, or
 * an imported PNG or JPEG file. Create chooses the source by mode, and each builder returns a
 * bitmap that Create encodes and then disposes. Typed and Handwritten only work out the ink
 * bounds. They pass those bounds and a drawing callback to Paint, which sizes the canvas and
 * places the ink on it.
 */
using JalriZa.Core;
using SkiaSharp;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace JalriZa.Engine;

internal static class SignatureArtwork
{
    internal static byte[] Create(string source, SignatureInput input)
    {
        // Any mode other than the three listed throws before a bitmap exists, so a bad mode
        // allocates nothing.
        using var bitmap = input.Mode switch
        {
            "typed" => Typed(input.Text),
            "ink" => Handwritten(input.Strokes!),
            "image" => Import(source),
            _ => throw new InvalidDataException("請選擇簽名方式。"),
        };
        using var encoded = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        return encoded.ToArray();
    }

    private static SKBitmap Import(string source)
    {
        var format = Path.GetExtension(source).ToLowerInvariant() switch
        {
            ".png" => SKEncodedImageFormat.Png,
            ".jpg" or ".jpeg" => SKEncodedImageFormat.Jpeg,
            _ => throw new InvalidDataException("請選擇 PNG 或 JPEG。"),
        };
        using var file = File.OpenRead(source);
        // The file must be between 1 byte and 24 MB inclusive, and the check runs before decoding.
        if (file.Length is < 1 or > 24 * 1024 * 1024)
            throw new InvalidDataException("圖檔上限為 24 MB。");
        var raster = Imaging.Decode(file, 2048, format, true);
        var bitmap = new SKBitmap(raster.Width, raster.Height, SKColorType.Bgra8888, SKAlphaType.Unpremul);
        Marshal.Copy(raster.Bgra, 0, bitmap.GetPixels(), raster.Bgra.Length);
        // A pixel counts as visible when its darkness (255 minus the lowest channel) times its
        // alpha is above 2550. For example, min 200 and alpha 255 gives 55*255=14025, which is
        // visible, while min 250 gives 1275, which is not.
        for (var i = 0; i < raster.Bgra.Length; i += 4)
        {
            var value = Math.Min(raster.Bgra[i], Math.Min(raster.Bgra[i + 1], raster.Bgra[i + 2]));
            if ((255 - value) * raster.Bgra[i + 3] > 255 * 10) return bitmap;
        }
        // If no pixel passes, the bitmap is disposed here because the caller never receives it.
        bitmap.Dispose();
        throw new InvalidDataException("圖檔內沒有可見的簽名。");
    }

    private static SKBitmap Typed(string? text)
    {
        text = text?.Trim();
        if (string.IsNullOrEmpty(text) || text.Length > 80 || text.Any(char.IsControl))
            throw new InvalidDataException("請輸入 80 字以內的簽名。");
        using var font = BatesStamp.FontFor("serif", 96, text);
        // The measured ink rectangle is relative to the text origin, so Paint's offset moves glyph
        // tops that sit above the baseline into view.
        font.MeasureText(text, out var ink);
        return Paint(ink, 1f, (canvas, paint) => canvas.DrawText(text, 0, 0, SKTextAlign.Left, font, paint));
    }

    private static SKBitmap Handwritten(SignaturePoint[][] strokes)
    {
        // The total is summed as long so that huge stroke arrays cannot overflow before the
        // 100,000 limit is checked.
        if (strokes is null || strokes.Length > 100_000 || strokes.Any(s => s is null) ||
            strokes.Sum(s => (long)s.Length) > 100_000)
            throw new InvalidDataException("簽名筆跡過多，請清除後重新書寫。");
        var points = strokes.SelectMany(s => s).ToArray();
        if (points.Length == 0 || points.Any(p => p is null ||
            !float.IsFinite(p.X) || !float.IsFinite(p.Y) || Math.Abs(p.X) > 4096 || Math.Abs(p.Y) > 4096))
            throw new InvalidDataException("請在簽名區內書寫。");
        // The bounds are padded by 1 on each side, which covers the dot radius and the half stroke
        // width drawn below.
        return Paint(new SKRect(points.Min(p => p.X) - 1, points.Min(p => p.Y) - 1,
            points.Max(p => p.X) + 1, points.Max(p => p.Y) + 1), 3f, (canvas, paint) =>
            {
                paint.StrokeWidth = 2f;
                paint.StrokeCap = SKStrokeCap.Round;
                paint.StrokeJoin = SKStrokeJoin.Round;
                foreach (var stroke in strokes.Where(s => s.Length > 0))
                {
                    // Each stroke starts with a filled dot so that a single-point tap still leaves
                    // ink, and the style is reset to Stroke for the path afterwards.
                    paint.Style = SKPaintStyle.Fill;
                    canvas.DrawCircle(stroke[0].X, stroke[0].Y, 1f, paint);
                    if (stroke.Length == 1) continue;
                    using var path = new SKPath();
                    path.MoveTo(stroke[0].X, stroke[0].Y);
                    foreach (var point in stroke.Skip(1)) path.LineTo(point.X, point.Y);
                    paint.Style = SKPaintStyle.Stroke;
                    canvas.DrawPath(path, paint);
                }
            });
    }

    private static SKBitmap Paint(SKRect bounds, float scale, Action<SKCanvas, SKPaint> draw)
    {
        if (bounds.IsEmpty) throw new InvalidDataException("請提供可見的簽名。");
        // The scale is capped so the longer side is at most 2040 pixels. For example, a width of
        // 1000 at scale 3 drops to 2.04, which gives a bitmap 2046 pixels wide after the 6-pixel
        // margin.
        scale = Math.Min(scale, 2040f / Math.Max(bounds.Width, bounds.Height));
        var bitmap = new SKBitmap((int)Math.Ceiling(bounds.Width * scale) + 6,
            (int)Math.Ceiling(bounds.Height * scale) + 6, isOpaque: false);
        using var canvas = new SKCanvas(bitmap);
        using var paint = new SKPaint { Color = SKColors.Black, IsAntialias = true };
        canvas.Clear(SKColors.Transparent);
        // Together these transforms map x to 3 + scale*(x - bounds.Left), so the ink starts inside
        // a 3-pixel transparent margin.
        canvas.Translate(3, 3);
        canvas.Scale(scale);
        canvas.Translate(-bounds.Left, -bounds.Top);
        draw(canvas, paint);
        return bitmap;
    }
}
