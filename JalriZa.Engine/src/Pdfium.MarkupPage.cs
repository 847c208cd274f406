/*
 * Builds an annotation-ready view of a PDF page by combining a PDFium raster with per-character
 * text geometry, and renders pages for scanned-table review. MarkupPage opens the page under the
 * shared Gate lock, derives an affine PDF-to-device transform from the page's visible box, and
 * reads each character's code point, box, matrix and origin. It then groups the glyphs into lines
 * and reading bands, assigns order and line numbers, and collects warnings. Small helpers resolve
 * PdfSharp references and numbers and convert fractional device positions back to page
 * coordinates.
 */
using Microsoft.ML.OnnxRuntime.Tensors;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using JalriZa.Core;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace JalriZa.Engine;

/// <summary>PDFium P/Invoke wrapper for page rendering and text/geometry extraction.</summary>
/// <threadsafety>All calls are serialised behind an internal lock (PDFium is not thread-safe).</threadsafety>
public static partial class Pdfium
{
    /// <summary>
    /// Produces the page snapshot used for markup: one PdfMarkupGlyph per usable character in
    /// reading order, the rendered raster, the total page count and the PDF-to-device transform.
    /// PDFium handles are released in nested finally blocks, text page before page. The token is
    /// checked every 256 characters rather than on each one.
    /// </summary>
    internal static PdfMarkupPage MarkupPage(string path, int index, string hash, int edge, CancellationToken token)
    {
        // Rendering, opening and all text queries run inside Gate, so no other PDFium call can
        // interleave with this page's handles.
        lock (Gate)
        {
            var raster = Render(path, index, edge);
            using var doc = Open(path);
            var page = Page(doc, index);
            try
            {
                // The bounding box must be finite and have positive width and height, because its
                // width and height are divisors in the transform below.
                if (Native.FPDF_GetPageBoundingBox(page, out var box) == 0 || !new[] { box.Left, box.Bottom, box.Right, box.Top }.All(float.IsFinite) || box.Right <= box.Left || box.Top <= box.Bottom)
                    throw new InvalidDataException("無法取得頁面可見範圍。");
                var pageOrigin = Map(page, box.Left, box.Bottom);
                var pageRight = Map(page, box.Right, box.Bottom);
                var pageTop = Map(page, box.Left, box.Top);
                // Coefficients follow the PDF matrix order a,b,c,d,e,f, so device X = a·x + c·y +
                // e and Y = b·x + d·y + f. They are fitted so the box corners land where Map puts
                // them. Example: a 600×800 box at the origin with mapped origin (0,1), right (1,1)
                // and top (0,0) gives a=1/600, b=0, c=0, d=-1/800, e=0, f=1.
                var pdfToDevice = new[]
                {
                    (pageRight.X - pageOrigin.X) / (box.Right - box.Left),
                    (pageRight.Y - pageOrigin.Y) / (box.Right - box.Left),
                    (pageTop.X - pageOrigin.X) / (box.Top - box.Bottom),
                    (pageTop.Y - pageOrigin.Y) / (box.Top - box.Bottom),
                    pageOrigin.X - (pageRight.X - pageOrigin.X) / (box.Right - box.Left) * box.Left - (pageTop.X - pageOrigin.X) / (box.Top - box.Bottom) * box.Bottom,
                    pageOrigin.Y - (pageRight.Y - pageOrigin.Y) / (box.Right - box.Left) * box.Left - (pageTop.Y - pageOrigin.Y) / (box.Top - box.Bottom) * box.Bottom
                };
                var text = Native.FPDFText_LoadPage(page);
                if (text == nint.Zero)
                    throw new InvalidDataException("無法讀取 PDF 文字。");
                try
                {
                    var count = Native.FPDFText_CountChars(text);
                    // Rejects negative counts, which signal a PDFium error, and pages with an
                    // implausible character count before any per-character work starts.
                    if (count < 0 || count > 500000)
                        throw new InvalidDataException("單頁文字量異常。");
                    var quads = MarkupQuads(page, text, count, token);
                    var ownersEmitted = new Dictionary<(nint Object, uint Generation), bool>();
                    var glyphs = new List<(PdfMarkupGlyph Glyph, double Top, double Height, double Angle, bool Vertical)>();
                    var invalid = false;
                    var searchableOcr = SearchableOcrDocument(doc);
                    var fontName = new byte[256];
                    for (var i = 0; i < count; i++)
                    {
                        if (i % 256 == 0)
                            token.ThrowIfCancellationRequested();
                        // original keeps the PDFium index of the first UTF-16 unit; all box,
                        // angle, font and quad lookups use it even after i skips a low surrogate.
                        var original = i;
                        var code = Native.FPDFText_GetUnicode(text, i);
                        var surrogatePair = false;
                        if (code is >= 0xD800 and <= 0xDBFF && i + 1 < count)
                        {
                            var low = Native.FPDFText_GetUnicode(text, i + 1);
                            if (low is >= 0xDC00 and <= 0xDFFF)
                            {
                                // Combines a high and low surrogate into one code point, for
                                // example 0xD83D and 0xDE00 give 0x10000 + (0x3D << 10) + 0x200 =
                                // 0x1F600.
                                code = 0x10000u + ((code - 0xD800u) << 10) + (low - 0xDC00u);
                                i++;
                                surrogatePair = true;
                            }
                        }
                        // Line breaks are dropped silently, without marking the page invalid.
                        if (code is 10 or 13)
                            continue;
                        // NUL, values beyond the Unicode range and unpaired surrogates cannot be
                        // converted by char.ConvertFromUtf32, so they are skipped and flagged.
                        if (code is 0 or > 0x10FFFF || code is >= 0xD800 and <= 0xDFFF)
                        {
                            invalid = true;
                            continue;
                        }
                        var value = char.ConvertFromUtf32((int)code);
                        if (Native.FPDFText_GetCharBox(text, original, out var left, out var right, out var bottom, out var top) == 0)
                        {
                            invalid = true;
                            continue;
                        }
                        // For a pair, the box is widened to cover the low surrogate's box as well,
                        // when PDFium reports one.
                        if (surrogatePair && Native.FPDFText_GetCharBox(text, i, out var pairLeft, out var pairRight, out var pairBottom, out var pairTop) != 0)
                        {
                            left = Math.Min(left, pairLeft);
                            right = Math.Max(right, pairRight);
                            bottom = Math.Min(bottom, pairBottom);
                            top = Math.Max(top, pairTop);
                        }
                        // Zero-area or non-finite boxes are common for spaces, so they only raise
                        // the invalid flag when the character is visible.
                        if (!new[] { left, right, bottom, top }.All(double.IsFinite) || right <= left || top <= bottom)
                        {
                            if (!string.IsNullOrWhiteSpace(value))
                                invalid = true;
                            continue;
                        }
                        var angle = Native.FPDFText_GetCharAngle(text, original);
                        var pointSize = Native.FPDFText_GetFontSize(text, original);
                        var matrixAvailable = Native.FPDFText_GetMatrix(text, original, out var textMatrix) != 0;
                        // The font size is scaled by the length of the matrix's second column
                        // (c,d), the vertical scale. Without a matrix it becomes NaN, which later
                        // falls back to the box height.
                        pointSize = matrixAvailable ? pointSize * Math.Sqrt((double)textMatrix.C * textMatrix.C + (double)textMatrix.D * textMatrix.D) : double.NaN;
                        var hasOrigin = Native.FPDFText_GetCharOrigin(text, original, out var originX, out var originY) != 0 && double.IsFinite(originX + originY);
                        var quad = quads.GetValueOrDefault(original);
                        var axisAligned = matrixAvailable && Math.Abs(textMatrix.B) < 0.000001 && Math.Abs(textMatrix.C) < 0.000001 && textMatrix.A > 0 && textMatrix.D > 0;
                        // A glyph is supported when its geometry can be checked. That needs an
                        // origin, a finite matrix, and either an unrotated upright matrix or a
                        // quad, plus a positive size and a box fully inside the visible page.
                        var supported = hasOrigin && matrixAvailable && Finite(textMatrix) && double.IsFinite(angle) && ((axisAligned && Math.Abs(angle) < 0.001) || quad is not null) &&
                            double.IsFinite(pointSize) && pointSize > 0 && left >= box.Left && bottom >= box.Bottom && right <= box.Right && top <= box.Top;
                        // Quads are indexed by a single character position, so a quad is not used
                        // for a character built from two positions.
                        if (quad is not null && surrogatePair)
                        {
                            supported = false;
                            quad = null;
                        }
                        if (quad is not null)
                        {
                            var quadBounds = PdfMarkupSelection.QuadBounds(quad);
                            supported &= quadBounds[0] >= box.Left && quadBounds[1] >= box.Bottom && quadBounds[2] <= box.Right && quadBounds[3] <= box.Top;
                        }
                        var selectL = Math.Max(left, box.Left);
                        var selectB = Math.Max(bottom, box.Bottom);
                        var selectR = Math.Min(right, box.Right);
                        var selectT = Math.Min(top, box.Top);
                        // The box is clipped to the visible page first; a glyph entirely outside
                        // it is dropped without a warning flag.
                        if (selectL >= selectR || selectB >= selectT) continue;
                        var corners = new[] { (selectL, selectB), (selectL, selectT), (selectR, selectB), (selectR, selectT) }
                            .Select(p => PdfMarkupSelection.Map(pdfToDevice, p.Item1, p.Item2)).ToArray();
                        // All four clipped corners are mapped because a rotated transform can move
                        // any corner to the extreme. The resulting device box is clamped to [0,1].
                        var boundsLeft = Math.Clamp(corners.Min(p => p.X), 0, 1);
                        var boundsBottom = Math.Clamp(corners.Min(p => p.Y), 0, 1);
                        var boundsRight = Math.Clamp(corners.Max(p => p.X), 0, 1);
                        var boundsTop = Math.Clamp(corners.Max(p => p.Y), 0, 1);
                        var boundsLength = Math.Max(0, boundsRight - boundsLeft);
                        var boundsHeight = Math.Max(0, boundsTop - boundsBottom);
                        var bounds = new Box(boundsLeft, boundsBottom, boundsLength, boundsHeight);
                        if (!bounds.Valid)
                        {
                            invalid = true;
                            continue;
                        }
                        var fontVertical = MarkupVertical(text, original, code, ownersEmitted);
                        if (fontVertical)
                        {
                            // Without a quad, one is built in the order top-left, top-right,
                            // bottom-left, bottom-right. Vertical glyphs rotate it so the first
                            // edge runs down the right side.
                            var oldQuad = quad ?? [left, top, right, top, left, bottom, right, bottom];
                            quad = [oldQuad[2], oldQuad[3], oldQuad[6], oldQuad[7], oldQuad[0], oldQuad[1], oldQuad[4], oldQuad[5]];
                        }
                        // end is the direction of the quad's first edge and the glyph's writing
                        // direction. A horizontal glyph without a quad gives 0; the default
                        // vertical quad gives atan2(bottom − top, 0) = −π/2.
                        var end = quad is null ? 0 : Math.Atan2(quad[3] - quad[1], quad[2] - quad[0]);
                        var allQuadPoints = quad is null ? null : new[] { 0, 1, 2, 3 }.SelectMany(k =>
                        {
                            var device = PdfMarkupSelection.Map(pdfToDevice, quad[2 * k], quad[2 * k + 1]);
                            return new[] { device.X, device.Y };
                        }).ToArray();
                        // Top is the origin projected onto the normal of the writing direction. At
                        // angle 0 this is originY; at −π/2 it is originX, so vertical columns are
                        // later ordered right to left.
                        glyphs.Add((new PdfMarkupGlyph(original, 0, value, quad is null ? [left, bottom, right, top] : PdfMarkupSelection.QuadBounds(quad), bounds, supported,
                            searchableOcr || SearchableOcrFont(text, original, fontName), quad, allQuadPoints),
                            hasOrigin ? -Math.Sin(end) * originX + Math.Cos(end) * originY : bottom,
                            double.IsFinite(pointSize) && pointSize > 0 ? pointSize : top - bottom, end, fontVertical));
                    }
                    var order = 0;
                    var line = 0;
                    var ordered = new List<PdfMarkupGlyph>();
                    var lines = new List<List<(PdfMarkupGlyph Glyph, double Top, double Height, double Angle, bool Vertical)>>();
                    // Glyphs sharing a direction (rounded to 0.001 rad) and orientation are sliced
                    // into lines by descending Top. A glyph starts a new line when it lies below
                    // the line's first glyph by more than max(0.5, 12% of the smaller height).
                    // With height 10 the limit is 1.2, so a drop of 1.5 breaks the line.
                    foreach (var group in glyphs.GroupBy(v => (Angle: Math.Round(v.Angle, 3), v.Vertical)))
                    {
                        var current = new List<(PdfMarkupGlyph Glyph, double Top, double Height, double Angle, bool Vertical)>();
                        foreach (var item in group.OrderByDescending(v => v.Top))
                        {
                            if (current.Count > 0 && current[0].Top - item.Top > Math.Max(.5, Math.Min(current[0].Height, item.Height) * .12))
                            {
                                lines.Add(current);
                                current = [];
                            }
                            current.Add(item);
                        }
                        if (current.Count > 0) lines.Add(current);
                    }
                    // Each horizontal line forms its own block. Vertical lines of one angle form a
                    // single block, with columns ordered by descending Top. Blocks are ordered
                    // top-down by their highest Rect top, then left to right by their lowest Rect
                    // left, both in PDF units.
                    var groups = lines.Where(r => !r[0].Vertical)
                        .Select(r => new[] { r })
                        .Concat(lines.Where(r => r[0].Vertical)
                            .GroupBy(r => Math.Round(r[0].Angle, 3))
                            .Select(g => g.OrderByDescending(r => r[0].Top).ToArray()))
                        .OrderByDescending(b => b.Max(r => r.Max(v => v.Glyph.Rect[3])))
                        .ThenBy(b => b.Min(r => r.Min(v => v.Glyph.Rect[0])));
                    foreach (var band in groups.SelectMany(b => b))
                    {
                        var progression = (X: Math.Cos(band[0].Angle), Y: Math.Sin(band[0].Angle));
                        double? previous = null;
                        double previousSize = 0;
                        // Within a band, glyphs run along the writing direction, with ties kept in
                        // PDFium order.
                        foreach (var item in band.OrderBy(v => Extent(v.Glyph, progression).Start).ThenBy(v => v.Glyph.Order))
                        {
                            var span = Extent(item.Glyph, progression);
                            // A gap wider than 2.5 times the larger of the two heights splits the
                            // band into separate line numbers. previous keeps the furthest end
                            // seen, so overlapping glyphs never produce a gap.
                            if (previous is not null && span.Start - previous.Value > Math.Max(item.Height, previousSize) * 2.5) line++;
                            ordered.Add(item.Glyph with { Order = order++, Line = line });
                            previous = Math.Max(previous ?? double.NegativeInfinity, span.End);
                            previousSize = item.Height;
                        }
                        // Every band also ends its own line, so line numbers never span two bands.
                        line++;
                    }
                    var warnings = new List<string>();
                    if (ordered.Count == 0) warnings.Add("此頁沒有可選取文字；掃描圖片需先建立可搜尋 PDF。");
                    // These warnings are computed on the final ordered list, so glyphs dropped
                    // above do not contribute to them.
                    if (ordered.Any(g => g.Estimated)) warnings.Add("此頁包含 OCR 搜尋文字層，字元位置可能為估計；仍可批註，請對照原圖確認位置。批註不會遮蔽個資。");
                    if (ordered.Any(g => !g.Supported)) warnings.Add("此頁部分文字座標無法核對或超出可見範圍，無法精確批註這些文字。");
                    // The invalid flag covers characters skipped for bad code points, boxes or
                    // device bounds; such characters are missing from the glyph list.
                    if (invalid) warnings.Add("部分文字缺少有效字元或座標，請核對頁面。");
                    return new PdfMarkupPage(index, Native.FPDF_GetPageCount(doc), hash, raster, [.. ordered], pdfToDevice, warnings.ToArray());
                }
                finally { Native.FPDFText_ClosePage(text); }
            }
            finally { Native.FPDF_ClosePage(page); }
        }
    }

    /// <summary>Renders one page for the scanned-page table review UI.</summary>
    /// <exception cref="InvalidDataException"><paramref name="path"/> is missing, oversized, does not allow text extraction, has an unsupported page count, or <paramref name="index"/> is outside the page range.</exception>
    public static (Raster Raster, int PageCount) ScannedTablePage(string path, int index, CancellationToken token = default)
    {
        // Cancellation is checked once, before any file or PDFium work; rendering itself is not
        // interrupted.
        token.ThrowIfCancellationRequested();
        var info = new FileInfo(path);
        // The file must exist and be at most 128 MiB before Gate is taken.
        if (!info.Exists || info.Length > 128 * 1024 * 1024)
            throw new InvalidDataException("無法讀取掃描表格原頁。");
        lock (Gate)
        {
            using var doc = Open(path);
            var pages = Native.FPDF_GetPageCount(doc);
            // The page is served only when the document grants text extraction and has between 1
            // and 5000 pages.
            var pdfa = ((Native.FPdfPermissions)Native.FPDF_GetDocPermissions(doc).Value).HasFlag(Native.FPdfPermissions.ExtractText)
                && pages is >= 1 and <= 5000;
            if (!pdfa || index < 0 || index >= pages)
                throw new InvalidDataException("無法讀取掃描表格原頁。");
            // Rendered at a fixed edge of 2400, whatever size MarkupPage callers request.
            return (Render(path, index, 2400), pages);
        }
    }

    /// <summary>
    /// Follows one PdfReference to its target; direct items and null pass through unchanged.
    /// </summary>
    internal static PdfItem? Resolve(PdfItem? item) =>
        item is PdfReference r ? r.Value : item;
    /// <summary>
    /// Null, missing and non-numeric items yield NaN, so callers must check the result with
    /// double.IsFinite.
    /// </summary>
    internal static double Number(PdfItem? item) =>
        (Resolve(item)) switch { PdfInteger integer => integer.Value, PdfReal real => real.Value, _ => double.NaN };
    /// <summary>
    /// x and y are fractions of a virtual 1,000,000 × 1,000,000 device with rotation 0. For
    /// example, 0.5 becomes device pixel 500000, which gives a resolution of one millionth of the
    /// page.
    /// </summary>
    private static (double X, double Y) PageFromDevice(double x, double y, nint page)
    {
        if (Native.FPDF_DeviceToPage(page, 0, 0, 1_000_000, 1_000_000, 0, (int)Math.Round(x * 1_000_000), (int)Math.Round(y * 1_000_000), out var px, out var py) == 0 || !double.IsFinite(px) || !double.IsFinite(py))
            throw new InvalidDataException("圖片座標無法轉換。");
        return (px, py);
    }
}
