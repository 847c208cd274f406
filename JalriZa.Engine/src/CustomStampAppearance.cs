/*
 * Turns a markup item's stamp text into a one-bit stencil image for a PDF appearance. Attach sizes
 * a bitmap from the item's rectangle and lets Draw fit and centre the text on a y-flipped canvas.
 * It then thresholds the pixels into packed bits, adds a deflated image XObject, and returns
 * operators that place the image over the whole rectangle.
 */
using System.IO.Compression;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using JalriZa.Core;
using SkiaSharp;

namespace JalriZa.Engine;

// The text is rasterized with the same font lookup as Bates stamps, then
// embedded as an independent /ImageMask, keeping the exact stamp print size.
// The 4 px/point ceiling bounds both time and memory.
static class CustomStampAppearance
{
    internal static void Draw(SKCanvas canvas, SKPaint paint, string text, float width, float height, float margin)
    {
        using var font = BatesStamp.FontFor("sans", 100, text);
        font.MeasureText(text, out var bounds);
        if (bounds.IsEmpty || !float.IsFinite(bounds.Width) || !float.IsFinite(bounds.Height))
            throw new InvalidDataException("印章文字無法繪製，請改用可見文字。");
        // The text is measured at size 100 and scaled to fit inside the margins. For example, a
        // 100 x 40 box with margin 5 and bounds of 200 x 50 gives min(90/200, 30/50) = 0.45.
        var scale = Math.Min((width - 2 * margin) / bounds.Width, (height - 2 * margin) / bounds.Height);
        using var ink = new SKPaint { Color = paint.Color, IsAntialias = true };
        canvas.Save();
        canvas.Translate((width - bounds.Width * scale) / 2 - bounds.Left * scale, (height + bounds.Height * scale) / 2 + bounds.Top * scale);
        // The negative y scale undoes the y-up flip set by Attach. The translation moves the
        // scaled bounds so the text box is centred both across and down.
        canvas.Scale(scale, -scale);
        canvas.DrawText(text, 0, 0, SKTextAlign.Left, font, ink);
        canvas.Restore();
    }

    internal static string Attach(PdfDocument doc, PdfDictionary resources, PdfMarkupItem item)
    {
        var w = item.Rect[2] - item.Rect[0]; var h = item.Rect[3] - item.Rect[1];
        var margin = Math.Min(item.Width, Math.Min(w, h) / 6);
        // Pixels per point are capped at 4 and by a 4096 x 1024 pixel bitmap. A 200 x 50 stamp
        // gets 4, giving 800 x 200 pixels, while a 2000-point-wide stamp gets 2.048.
        var density = Math.Min(4.0, Math.Min(4096 / w, 1024 / h));
        var iw = Math.Max(1, (int)Math.Ceiling(w * density)); var ih = Math.Max(1, (int)Math.Ceiling(h * density));
        using var ink = new SKBitmap(iw, ih, SKColorType.Bgra8888, SKAlphaType.Opaque);
        using (var canvas = new SKCanvas(ink))
        {
            // With points mapped to pixels and y pointing up, bitmap row 0 is the top of the
            // stamp, which matches the row order of a PDF image.
            canvas.Clear(SKColors.White); canvas.Translate(0, ih); canvas.Scale(iw / (float)w, -ih / (float)h);
            using var paint = new SKPaint { Color = SKColors.Black };
            Draw(canvas, paint, item.StampText, (float)w, (float)h, (float)(margin + 3));
            canvas.Flush();
        }
        var rowBytes = (iw + 7) / 8; var bits = new byte[rowBytes * ih]; var pixels = ink.GetPixelSpan(); var any = false;
        for (var y = 0; y < ih; y++) for (var x = 0; x < iw; x++)
            if (pixels[y * ink.RowBytes + 4 * x] < 160) { bits[y * rowBytes + x / 8] |= (byte)(0x80 >> (x % 8)); any = true; }
        if (!any) throw new InvalidDataException("印章文字太小，請放大範圍或縮短文字。");
        using var deflate = new MemoryStream();
        using (var z = new ZLibStream(deflate, CompressionLevel.Fastest, leaveOpen: true)) z.Write(bits);
        var image = new PdfDictionary(doc); doc.Internals.AddObject(image);
        image.Elements.SetName("/Type", "/XObject"); image.Elements.SetName("/Subtype", "/Image");
        image.Elements.SetInteger("/Width", iw); image.Elements.SetInteger("/Height", ih);
        image.Elements.SetInteger("/BitsPerComponent", 1); image.Elements.SetBoolean("/ImageMask", true);
        image.Elements["/Decode"] = new PdfArray(doc, new PdfInteger(1), new PdfInteger(0));
        image.CreateStream(deflate.ToArray()); image.Elements.SetName("/Filter", "/FlateDecode");
        var xobjects = new PdfDictionary(doc); xobjects.Elements["/StampInk"] = image.Reference;
        // The resources /XObject entry is replaced by a dictionary that holds only StampInk.
        resources.Elements["/XObject"] = xobjects;
        // The cm operator stretches the unit image square to w by h. Invariant formatting keeps a
        // dot as the decimal separator.
        return FormattableString.Invariant($" q {w:0.######} 0 0 {h:0.######} 0 0 cm /StampInk Do Q ");
    }
}
