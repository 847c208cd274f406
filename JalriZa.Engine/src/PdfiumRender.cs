/*
 * Rasterises a PDF page into a pinned BGRA byte array that PDFium draws into directly after it is
 * filled opaque white, and returns it with the page's size. Render scales the whole page so its
 * longer side equals the target edge; RenderViewport draws the page at a validated size, shifted
 * so that only the requested region lands in a fixed-size bitmap. Both hold Gate across open, draw
 * and close, and free the pin and bitmap even when drawing fails.
 */
using System.Runtime.InteropServices;
using JalriZa.Core;

namespace JalriZa.Engine;

public static partial class Pdfium
{
    // The longest output edge is clamped to the accepted processing range.
    public static JalriZa.Core.Raster Render(
        string path, int index, int maxEdge = 1600, PdfCompression? compression = null)
    {
        // The caller's edge must be 100–3200 pixels; only the compression path below may raise it,
        // up to 4000.
        if (maxEdge is < 100 or > 3200) throw new ArgumentOutOfRangeException(nameof(maxEdge));
        // PDFium document, form and page handles require one worker at a time.
        lock (Gate)
        {
            using var doc = Open(path);
            var page = Page(doc, index);
            try
            {
                var pageWidth = Native.FPDF_GetPageWidthF(page);
                var pageHeight = Native.FPDF_GetPageHeightF(page);
                // Summing both sizes lets one IsFinite check reject NaN or infinity in either.
                if (!double.IsFinite(pageWidth + pageHeight) || pageWidth <= 0 || pageHeight <= 0)
                    throw new InvalidDataException("頁面尺寸無效。");
                // The DPI-derived edge never drops below maxEdge: a 612×792 page at 300 DPI gives
                // ceil(792×300/72) = 3300, kept as is because it lies within 1600–4000.
                if (compression is not null)
                    maxEdge = (int)Math.Clamp(Math.Ceiling(Math.Max(pageWidth, pageHeight)
                        * compression.Dpi / 72d), maxEdge, 4000);
                // With maxEdge 1600 on a 612×792 page, scale ≈ 2.02, so w = round(1236.4) = 1236
                // and h = 1600; Max(1, …) keeps a very thin page at least one pixel wide.
                var scale = maxEdge / Math.Max(pageWidth, pageHeight);
                int w = Math.Max(1, (int)Math.Round(pageWidth * scale)), h = Math.Max(1, (int)Math.Round(pageHeight * scale));
                // checked turns an overflowing size into an exception instead of an undersized
                // buffer.
                var pixels = new byte[checked(w * h * 4)];
                var pin = GCHandle.Alloc(pixels, GCHandleType.Pinned);
                try
                {
                    var bitmap = Native.FPDFBitmap_CreateEx(w, h, 4, pin.AddrOfPinnedObject(), w * 4);
                    if (bitmap == IntPtr.Zero) throw new IOException("無法配置頁面影像。");
                    try
                    {
                        // Filling white first makes transparent page areas come out white rather
                        // than zero bytes.
                        Native.FPDFBitmap_FillRect(bitmap, 0, 0, w, h, 0xFFFFFFFF);
                        RenderWithForm(doc, page, index, bitmap, 0, 0, w, h);
                    }
                    finally { Native.FPDFBitmap_Destroy(bitmap); }
                }
                finally { pin.Free(); }
                return new JalriZa.Core.Raster(w, h, pixels, pageWidth, pageHeight);
            }
            finally { Native.FPDF_ClosePage(page); }
        }
    }

    public static JalriZa.Core.Raster RenderViewport(string path, int index, PageViewport viewport)
    {
        // Validate supplies the page offset and full draw size, while PixelWidth and PixelHeight
        // size the output bitmap.
        var (left, top, width, height) = viewport.Validate();
        var pixelWidth = viewport.PixelWidth; var pixelHeight = viewport.PixelHeight;
        lock (Gate)
        {
            using var doc = Open(path);
            var page = Page(doc, index);
            try
            {
                var pageWidth = Native.FPDF_GetPageWidthF(page);
                var pageHeight = Native.FPDF_GetPageHeightF(page);
                if (!double.IsFinite(pageWidth + pageHeight) || pageWidth <= 0 || pageHeight <= 0)
                    throw new InvalidDataException("頁面尺寸無效。");
                var pixels = new byte[checked(pixelWidth * pixelHeight * 4)];
                var pin = GCHandle.Alloc(pixels, GCHandleType.Pinned);
                try
                {
                    var bitmap = Native.FPDFBitmap_CreateEx(
                        pixelWidth, pixelHeight, 4, pin.AddrOfPinnedObject(), pixelWidth * 4);
                    if (bitmap == IntPtr.Zero) throw new IOException("無法配置頁面預覽。");
                    try
                    {
                        Native.FPDFBitmap_FillRect(
                            bitmap, 0, 0, pixelWidth, pixelHeight, 0xFFFFFFFF);
                        // Drawing the page at width×height offset by the negated corner puts that
                        // corner at the bitmap origin, e.g. left 200 and top 100 map page pixel
                        // (200, 100) to (0, 0); anything outside the bitmap is clipped.
                        RenderWithForm(doc, page, index, bitmap,
                            -left, -top, width, height);
                    }
                    finally { Native.FPDFBitmap_Destroy(bitmap); }
                }
                finally { pin.Free(); }
                // The raster keeps the full page size alongside the viewport pixels.
                return new JalriZa.Core.Raster(
                    pixelWidth, pixelHeight, pixels, pageWidth, pageHeight);
            }
            finally { Native.FPDF_ClosePage(page); }
        }
    }
}
