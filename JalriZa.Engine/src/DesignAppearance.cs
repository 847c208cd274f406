/*
 * Builds appearance streams for PDF form fields: a two-state checkbox and a text field. Checkbox
 * returns a normal-appearance dictionary keyed by state name, with each state as its own 20 by 20
 * form XObject. Create rasterizes non-empty text into a one-bit stencil image kept in the form's
 * resources and stretches it across the field. Empty text gives a form with an empty content
 * stream and empty resources.
 */
using System.Globalization;
using System.IO.Compression;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using SkiaSharp;
using JalriZa.Core;

namespace JalriZa.Engine;

static class DesignAppearance
{
    internal static PdfDictionary Checkbox(PdfDocument doc)
    {
        var states = new PdfDictionary(doc);
        foreach (var (name, check) in new[] { ("/Off", false), ("/Yes", true) })
        {
            var form = new PdfDictionary(doc); doc.Internals.AddObject(form);
            form.Elements.SetName("/Type", "/XObject"); form.Elements.SetName("/Subtype", "/Form");
            form.Elements.SetRectangle("/BBox", new PdfRectangle(new XRect(0, 0, 20, 20)));
            form.Elements["/Resources"] = new PdfDictionary(doc);
            // Both states draw the same white square with a 1 point border inset by half a point.
            // Only /Yes adds the 2.5 point tick stroke.
            var check_ = check ? "2.5 w 4 10 m 8 5 l 16 15 l S " : "";
            form.CreateStream(System.Text.Encoding.ASCII.GetBytes("q 1 g 0 0 20 20 re f 0 G 1 w 0.5 0.5 19 19 re S " + check_ + "Q"));
            states.Elements[name] = form.Reference;
        }
        // Here /N maps each state name to its form, while Create puts a single form directly under
        // /N.
        return new PdfDictionary(doc) { Elements = { ["/N"] = states } };
    }

    internal static PdfDictionary Create(PdfDocument doc, Box rect, string text)
    {
        var form = new PdfDictionary(doc); doc.Internals.AddObject(form);
        form.Elements.SetName("/Type", "/XObject"); form.Elements.SetName("/Subtype", "/Form");
        form.Elements.SetRectangle("/BBox", new PdfRectangle(new XRect(0, 0, rect.Width, rect.Height)));
        var resources = new PdfDictionary(doc); form.Elements["/Resources"] = resources;
        var content = Array.Empty<byte>();
        if (!string.IsNullOrEmpty(text))
        {
            // Text is rendered with the same font lookup as Bates stamps.
            // Black ink on an opaque white bitmap gives the field a crisp
            // one-bit appearance, while the 512 px ceiling bounds the
            // widget-specific memory use.
            var density = Math.Min(3.0, Math.Min(4096 / rect.Width, 512 / rect.Height));
            var width = Math.Max(1, (int)Math.Ceiling(rect.Width * density));
            var height = Math.Max(1, (int)Math.Ceiling(rect.Height * density));
            // The font size is 70% of the field height, capped at 12 points, converted to pixels
            // and never below 1. The 20 point field above gets 12 x 3 = 36 px.
            var size = Math.Max(1, (int)Math.Round(Math.Min(12, rect.Height * 0.7) * density));
            using var bitmap = new SKBitmap(width, height, SKColorType.Bgra8888, SKAlphaType.Opaque);
            using (var canvas = new SKCanvas(bitmap))
            {
                using var font = BatesStamp.FontFor("sans", size, text);
                using var paint = new SKPaint { Color = SKColors.Black, IsAntialias = true };
                canvas.Clear(SKColors.White);
                // Skia's ascent is negative and its descent positive, so this baseline centres the
                // ascent-to-descent band vertically. Text starts 2 points from the left and is not
                // scaled to fit, so longer text is cut off at the bitmap edge.
                canvas.DrawText(text, (float)(2 * density), (height - font.Metrics.Ascent - font.Metrics.Descent) / 2, SKTextAlign.Left, font, paint);
            }
            // Rows are padded to whole bytes, so a 450 px width gives (450 + 7) / 8 = 57 bytes per
            // row.
            var rowBytes = (width + 7) / 8; var bits = new byte[rowBytes * height]; var pixels = bitmap.GetPixelSpan();
            for (var y = 0; y < height; y++) for (var x = 0; x < width; x++)
                // /BitsPerComponent 1 with /Decode [1 0]: bit 1 paints, and a
                // stencil /ImageMask takes its colour from the current fill.
                if (pixels[y * bitmap.RowBytes + 4 * x] < 160) bits[y * rowBytes + x / 8] |= (byte)(0x80 >> (x % 8));
            using var compressed = new MemoryStream();
            using (var deflate = new ZLibStream(compressed, CompressionLevel.Fastest, leaveOpen: true)) deflate.Write(bits);
            var image = new PdfDictionary(doc); doc.Internals.AddObject(image);
            image.Elements.SetName("/Type", "/XObject"); image.Elements.SetName("/Subtype", "/Image");
            image.Elements.SetInteger("/Width", width); image.Elements.SetInteger("/Height", height);
            image.Elements.SetInteger("/BitsPerComponent", 1); image.Elements.SetBoolean("/ImageMask", true);
            image.Elements["/Decode"] = new PdfArray(doc, new PdfInteger(1), new PdfInteger(0));
            image.CreateStream(compressed.ToArray()); image.Elements.SetName("/Filter", "/FlateDecode");
            var xobjects = new PdfDictionary(doc); xobjects.Elements["/Ink"] = image.Reference; resources.Elements["/XObject"] = xobjects;
            // The 0 g operator sets a black fill for the stencil to paint with, and cm stretches
            // the image to the field's width and height. No flip is needed, because bitmap row 0
            // and a PDF image's first row are both the top.
            content = System.Text.Encoding.ASCII.GetBytes(string.Create(CultureInfo.InvariantCulture, $"q 0 g {rect.Width:0.######} 0 0 {rect.Height:0.######} 0 0 cm /Ink Do Q"));
        }
        form.CreateStream(content);
        return new PdfDictionary(doc) { Elements = { ["/N"] = form.Reference } };
    }
}
