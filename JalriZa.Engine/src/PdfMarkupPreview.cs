/*
 * Renders one PDF page through Pdfium and, when a markup request is given, paints its pending
 * annotations over the returned raster with SkiaSharp. Layout and Read both reject anything that
 * is not a .pdf with a well-formed fingerprint. Both compare the file's current fingerprint with
 * the caller's before and after the Pdfium work, so a file changed mid-render throws instead of
 * returning mixed data. Paint draws highlights and clipped line markups itself and passes review
 * shapes to PaintReview, which works in coordinates local to each item's rectangle.
 */
using JalriZa.Core;
using SkiaSharp;
using System.Buffers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;

namespace JalriZa.Engine;

public static class PdfMarkupPreview
{
    public static async Task<PdfMarkupDocument> Layout(string source, string fingerprint, CancellationToken token)
    {
        // The extension test ignores case, and a null fingerprint is checked as an empty string,
        // so null fails HashValid instead of throwing here.
        if (!Path.GetExtension(source).Equals(".pdf", StringComparison.OrdinalIgnoreCase)
            || !PageTransferSnapshot.HashValid(fingerprint ?? ""))
            throw new InvalidDataException("請提供 PDF 與有效的來源指紋。");
        if (await LocalStore.Fingerprint(source, token) != fingerprint) throw new IOException("文件已變更，請重新開啟批註。");
        var sizes = Pdfium.MarkupSizes(source, token);
        // The file is fingerprinted again after reading page sizes, so sizes read from a file
        // replaced during the call are not returned.
        if (await LocalStore.Fingerprint(source, token) != fingerprint) throw new IOException("文件已變更，請重新開啟批註。");
        return new PdfMarkupDocument(fingerprint, sizes);
    }

    public static async Task<PdfMarkupPage> Read(string source, int page, string fingerprint, PdfMarkupRequest? markup, int edge, CancellationToken token)
    {
        if (!Path.GetExtension(source).Equals(".pdf", StringComparison.OrdinalIgnoreCase)
            || !PageTransferSnapshot.HashValid(fingerprint ?? ""))
            throw new InvalidDataException("請提供 PDF 與有效的來源指紋。");
        if (markup is not null)
        {
            // Markup must pass its own validation and match this exact fingerprint and page before
            // any rendering starts; an item for another page rejects the whole request.
            markup.Validate(false);
            if (markup.SourceEdits is { Length: > 0 })
                throw new InvalidDataException("原有批註修改須先建立草稿底圖，未顯示不完整預覽。");
            if (markup.Fingerprint != fingerprint || markup.Items.Any(i => i.Page != page))
                throw new InvalidDataException("批註預覽與頁面不符。");
        }
        if (await LocalStore.Fingerprint(source, token) != fingerprint) throw new IOException("文件已變更，請重新開啟批註。");
        token.ThrowIfCancellationRequested();
        // This happens between two fingerprint checks, and painting happens before the second, so
        // a changed file discards the painted result too.
        var result = Pdfium.MarkupPage(source, page, fingerprint, edge, token);
        if (markup is not null) result = result with { Raster = Paint(result, markup.Items, token) };
        if (await LocalStore.Fingerprint(source, token) != fingerprint) throw new IOException("文件已變更，請重新開啟批註。");
        return result;
    }

    /// <summary>
    /// Copies the Pdfium BGRA bytes into a premultiplied Skia bitmap, draws every item, then copies
    /// the pixels into a new array of the same length. The input raster is left untouched.
    /// </summary>
    static Raster Paint(PdfMarkupPage page, PdfMarkupItem[] items, CancellationToken token)
    {
        var raster = page.Raster;
        var transform = page.Transform;
        using var bitmap = new SKBitmap(raster.Width, raster.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
        Marshal.Copy(raster.Bgra, 0, bitmap.GetPixels(), raster.Bgra.Length);
        using (var canvas = new SKCanvas(bitmap))
        {
            // The page transform maps page coordinates into the 0..1 unit square; scaling its rows
            // by raster width and height turns that into pixels, so items are drawn in page
            // coordinates.
            canvas.SetMatrix(new SKMatrix(
                (float)(transform[0] * raster.Width), (float)(transform[2] * raster.Width), (float)(transform[4] * raster.Width),
                (float)(transform[1] * raster.Height), (float)(transform[3] * raster.Height), (float)(transform[5] * raster.Height),
                0, 0, 1));
            foreach (var item in items)
            {
                token.ThrowIfCancellationRequested();
                var rect = item.Rect;
                // All four corners of the item rectangle must map inside the unit square, allowing
                // 1e-8 of rounding. A corner mapping to -0.001 throws and fails the whole preview.
                foreach (var (x, y) in new[] { (rect[0], rect[1]), (rect[0], rect[3]), (rect[2], rect[1]), (rect[2], rect[3]) })
                {
                    var unit = PdfMarkupSelection.Map(transform, x, y);
                    if (unit.Item1 < -1e-8 || unit.Item2 < -1e-8 || unit.Item1 > 1 + 1e-8 || unit.Item2 > 1 + 1e-8)
                        throw new InvalidDataException("批註範圍超出可見頁面。");
                }

                using var paint = new SKPaint
                {
                    Color = new SKColor((byte)Math.Round(item.Color[0] * 255), (byte)Math.Round(item.Color[1] * 255),
                        (byte)Math.Round(item.Color[2] * 255), (byte)Math.Round(item.Opacity * 255)),
                    IsAntialias = true,
                    Style = item.Kind == "highlight" ? SKPaintStyle.Fill : SKPaintStyle.Stroke,
                    StrokeWidth = (float)item.Width,
                    StrokeCap = SKStrokeCap.Butt,
                    BlendMode = item.Kind == "highlight" ? SKBlendMode.Multiply : SKBlendMode.SrcOver
                };
                if (item.IsReviewShape)
                {
                    PaintReview(canvas, paint, item);
                    continue;
                }
                var p = item.Points;
                using var path = new SKPath();
                // Pairs are visited in the order 0, 1, 3, 2 to trace the quadrilateral's outline.
                path.MoveTo((float)p[0], (float)p[1]); path.LineTo((float)p[2], (float)p[3]);
                path.LineTo((float)p[6], (float)p[7]); path.LineTo((float)p[4], (float)p[5]);
                path.Close();
                if (item.Kind == "highlight")
                {
                    canvas.DrawPath(path, paint);
                    continue;
                }
                // Non-highlight line markups draw a single stroke clipped to the quadrilateral;
                // butt caps keep the ends from extending past the computed line.
                var line = PdfMarkupGeometry.Stroke(item);
                canvas.Save(); canvas.ClipPath(path, SKClipOperation.Intersect);
                canvas.DrawLine((float)line[0], (float)line[1], (float)line[2], (float)line[3], paint);
                canvas.Restore();
            }
        }
        var pixels = new byte[raster.Bgra.Length];
        Marshal.Copy(bitmap.GetPixels(), pixels, 0, pixels.Length);
        return raster with { Bgra = pixels };
    }

    /// <summary>
    /// Moves the origin to the item rectangle's first corner and clips to its size, so every shape
    /// is drawn in local coordinates. It changes the per-item paint's style, caps, joins and width.
    /// </summary>
    static void PaintReview(SKCanvas canvas, SKPaint paint, PdfMarkupItem item)
    {
        var rect = item.Rect;
        float width = (float)(rect[2] - rect[0]), height = (float)(rect[3] - rect[1]), stroke = (float)item.Width;
        canvas.Save();
        canvas.Translate((float)rect[0], (float)rect[1]);
        canvas.ClipRect(new SKRect(0, 0, width, height));
        paint.Style = SKPaintStyle.Stroke; paint.StrokeCap = SKStrokeCap.Round; paint.StrokeJoin = SKStrokeJoin.Round;
        void Points(float[] points)
        {
            using var path = new SKPath();
            path.MoveTo(points[0], points[1]);
            for (var i = 2; i < points.Length; i += 2) path.LineTo(points[i], points[i + 1]);
            canvas.DrawPath(path, paint);
        }
        if (item.Kind == "ink")
        {
            foreach (var stroke_ in item.Strokes)
            {
                // A two-value stroke is a single point, drawn as a filled dot whose diameter
                // equals the stroke width.
                if (stroke_.Length == 2)
                {
                    paint.Style = SKPaintStyle.Fill; canvas.DrawCircle((float)(stroke_[0] - rect[0]), (float)(stroke_[1] - rect[1]), stroke / 2, paint); paint.Style = SKPaintStyle.Stroke; continue;
                }
                // Even indices are x values and odd ones y, so each subtracts the matching
                // rectangle origin.
                Points(stroke_.Select((v, i) => (float)(v - rect[i % 2])).ToArray());
            }
        }
        else if (item.Kind == "rectangle") canvas.DrawRect(stroke / 2, stroke / 2, width - stroke, height - stroke, paint);
        else
        {
            // The line width is capped at a sixth of the shorter side: stroke 10 on a 30 by 24 box
            // gives inset 4 and pad 2.
            float inset = Math.Min(stroke, Math.Min(width, height) / 6), pad = inset / 2; paint.StrokeWidth = inset;
            if (item.Kind == "note")
            {
                float fold = Math.Min(width, height) * 0.25f; using var path = new SKPath();
                path.MoveTo(pad, pad); path.LineTo(width - pad, pad); path.LineTo(width - pad, height - fold);
                path.LineTo(width - fold, height - pad); path.LineTo(pad, height - pad); path.Close(); canvas.DrawPath(path, paint);
                // The fold crease joins the cut corner; the three short lines sit at 28, 45 and 62
                // percent of the height.
                Points(new[] { width - fold, height - pad, width - fold, height - fold, width - pad, height - fold });
                foreach (var fraction in new[] { .28f, .45f, .62f }) Points(new[] { width * .2f, height * fraction, width * .7f, height * fraction });
            }
            else
            {
                canvas.DrawRect(pad, pad, width - inset, height - inset, paint);
                if (item.StampText is not null)
                {
                    // This early return needs its own Restore to balance the Save above.
                    CustomStampAppearance.Draw(canvas, paint, item.StampText, width, height, inset + 3);
                    canvas.Restore();
                    return;
                }
                string text = item.Stamp.ToUpperInvariant(); float target = inset + 3;
                // Size fits a monospaced line assuming each glyph is 0.6 of the size wide and 0.8
                // tall: width 120, height 40, inset 4 and DRAFT give min(106/3, 26/0.8) = 32.5.
                float size = Math.Max(1, Math.Min((width - 2 * target) / (0.6f * text.Length), (height - 2 * target) / 0.8f));
                using var type = SKTypeface.FromFamilyName(OperatingSystem.IsWindows() ? "Courier New" : "Courier", SKFontStyle.Bold);
                using var font = new SKFont(type, size);
                paint.Style = SKPaintStyle.Fill;
                // Centres the text box, (120 - 97.5) / 2 = 11.25 across in that example, then
                // flips the y axis before drawing.
                canvas.Translate((width - size * .6f * text.Length) / 2, (height - size * .6f) / 2); canvas.Scale(1, -1);
                canvas.DrawText(text, 0, 0, SKTextAlign.Left, font, paint);
            }
        }
        canvas.Restore();
    }
}
