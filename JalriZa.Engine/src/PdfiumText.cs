/*
 * Extracts a page's text as lines of boxed glyphs by walking PDFium's character list in order.
 * Each character is decoded (joining surrogate pairs), boxed, mapped through Transform and added
 * to the current line until a newline or a vertical jump closes it through the local Far flush.
 * With searchLayout, unrotated characters get a box derived from font size and baseline instead of
 * their glyph box. Lines are flagged approximate when the document's Producer metadata or a
 * character's font name marks OCR output.
 */
using System.Runtime.InteropServices;
using System.Text;
using JalriZa.Core;

namespace JalriZa.Engine;

public static partial class Pdfium
{
    // Searchable OCR output is recognised by the Producer metadata written by our own
    // searchable OCR formatter, and by its own OCR font names.
    private static bool SearchableOcrDocument(IntPtr document)
    {
        // 128 UTF-16 units is 256 bytes; PDFium reports the needed byte count including the
        // terminator, and a value larger than the buffer counts as no match. The length argument
        // is uint on Windows and ulong elsewhere.
        var buffer = new ushort[128];
        ulong bytes = OperatingSystem.IsWindows() ? Native.FPDF_GetMetaTextWindows(document, "Producer", buffer, (uint)(buffer.Length * 2)) : Native.FPDF_GetMetaTextUnix(document, "Producer", buffer, (ulong)(buffer.Length * 2));
        return bytes > 0 && bytes <= (ulong)(buffer.Length * 2)
            && new string(buffer.TakeWhile(x => x != 0).Select(x => (char)x).ToArray()).Contains("JalriZa searchable OCR v1", StringComparison.Ordinal);
    }

    private static bool SearchableOcrFont(IntPtr text, int index, byte[] buffer)
    {
        // The returned length includes the terminating NUL, hence bytes - 1 below; a name that did
        // not fit returns false.
        ulong bytes = OperatingSystem.IsWindows() ? Native.FPDFText_GetFontInfoWindows(text, index, buffer, (uint)buffer.Length, out _) : Native.FPDFText_GetFontInfoUnix(text, index, buffer, (ulong)buffer.Length, out _);
        if (bytes == 0 || bytes > (ulong)buffer.LongLength) return false;
        var name = Encoding.UTF8.GetString(buffer, 0, (int)bytes - 1);
        return name.Contains("GlyphLessFont", StringComparison.OrdinalIgnoreCase)
            || name.Contains("JalriZaOCR", StringComparison.OrdinalIgnoreCase);
    }

    public static List<TextLine> Text(string path, int index = 0) =>
        ReadText(path, index, false);

    internal static List<TextLine> PrintedText(string path, int index) =>
        ReadText(path, index, true);

    internal static List<TextLine> ReadText(string path, int index,
        bool searchLayout, List<PdfFormField>? fields = null)
    {
        lock (Gate)
        {
            using var doc = Open(path);
            return ReadTextLoaded(doc, index, searchLayout, fields);
        }
    }

    private static List<TextLine> ReadTextLoaded(LoadedDocument doc, int index,
        bool searchLayout, List<PdfFormField>? fields = null, CancellationToken token = default)
    {
        // Form fields are appended to the caller's list before the page text is read.
        if (fields is not null) fields.AddRange(ReadFields(doc, index, false));
        var page = Page(doc, index);
        try
        {
            var text = Native.FPDFText_LoadPage(page);
            if (text == IntPtr.Zero) throw new InvalidDataException("無法讀取文字層。");
            try
            {
                // Once true, approximate stays true for the rest of the page, and each line
                // records the value current when it is flushed, so lines flushed before the first
                // OCR font keep false.
                bool approximate = SearchableOcrDocument(doc);
                var fontBuffer = new byte[256];
                var lines = new List<TextLine>();
                var builder = new StringBuilder();
                var glyphs = new List<Glyph>();
                Box? previous = null;
                // Far adds the pending line with a box spanning x 0 to 1 over the glyphs' combined
                // vertical extent and an id such as p3-l0, then resets; an empty builder adds
                // nothing.
                void Far()
                {
                    if (builder.Length > 0)
                    {
                        var box = Box.Union(glyphs.Select(x => x.Bounds));
                        lines.Add(new TextLine($"p{index}-l{lines.Count}", builder.ToString(), new Box(0, box.Y, 1, box.Height), [.. glyphs], approximate));
                    }
                    builder.Clear(); glyphs.Clear(); previous = null;
                }
                // A negative count runs no iterations, and more than 500,000 characters is
                // rejected.
                int count = Native.FPDFText_CountChars(text);
                if (count > 500_000) throw new InvalidDataException("單頁文字量異常。");
                for (int i = 0; i < count; i++)
                {
                    token.ThrowIfCancellationRequested();
                    // nativeIndex keeps the high surrogate's position for box, angle and origin
                    // queries after i moves to the low half.
                    var nativeIndex = i;
                    if (!approximate)
                        approximate = SearchableOcrFont(text, i, fontBuffer);
                    uint code = Native.FPDFText_GetUnicode(text, i);
                    bool pair = false;
                    if (code is >= 0xD800 and <= 0xDBFF && i + 1 < count)
                    {
                        uint low = Native.FPDFText_GetUnicode(text, i + 1);
                        if (low is >= 0xDC00 and <= 0xDFFF)
                        {
                            // For example, 0xD83D followed by 0xDE00 gives 0x10000 + (0x3D << 10)
                            // + 0x200 = 0x1F600.
                            code = 0x10000 + ((code - 0xD800) << 10) + low - 0xDC00;
                            pair = true;
                            i++;
                        }
                    }
                    if (code == '\r' || code == '\n') { Far(); continue; }
                    // NUL, values past U+10FFFF and unpaired surrogates are dropped.
                    if (code == 0 || code > 0x10FFFF || code is >= 0xD800 and <= 0xDFFF) continue;
                    var ch = char.ConvertFromUtf32((int)code);
                    // Characters PDFium cannot box are skipped entirely.
                    if (Native.FPDFText_GetCharBox(text, nativeIndex, out var left, out var right,
                        out var bottom, out var top) == 0)
                        continue;
                    // The low half's box, when available, is merged into the pair's box.
                    if (pair && Native.FPDFText_GetCharBox(text, i, out var lowLeft,
                        out var lowRight, out var lowBottom, out var lowTop) != 0)
                    {
                        left = Math.Min(left, lowLeft); right = Math.Max(right, lowRight);
                        bottom = Math.Min(bottom, lowBottom); top = Math.Max(top, lowTop);
                    }
                    // For characters with an angle under 0.001, the vertical extent comes from the
                    // font: size 10 at baseline 700 gives bottom 698.2 and top 708.2, so line
                    // heights follow font size rather than each glyph's bounds.
                    if (searchLayout && Math.Abs(Native.FPDFText_GetCharAngle(text, nativeIndex)) < 0.001
                        && Native.FPDFText_GetCharOrigin(text, nativeIndex,
                        out _, out var baseline) != 0)
                    {
                        var size = Native.FPDFText_GetFontSize(text, nativeIndex);
                        if (size > 0) { bottom = baseline - size * .18; top = bottom + size; }
                    }
                    // All four corners pass through Transform and their axis-aligned bounds are
                    // kept, so a rotated mapping still yields a covering box.
                    var corners = new[] { (left,bottom),(left,top),(right,bottom),(right,top) }.Select(p => Transform(page, p.Item1, p.Item2)).Select(p => (left: p.X, bottom: p.Y)).ToArray();
                    var box = new Box(corners.Min(p => p.left), corners.Min(p => p.bottom), corners.Max(p => p.left) - corners.Min(p => p.left), corners.Max(p => p.bottom) - corners.Min(p => p.bottom));
                    // Whitespace without a valid box still enters the text but gets no glyph
                    // entry; other characters with invalid boxes are dropped.
                    if (!box.Valid) { if (char.IsWhiteSpace(ch, 0)) builder.Append(ch); continue; }
                    // A new line starts when the box lies more than 0.002 entirely above or below
                    // the line accumulated so far; any overlap within that tolerance keeps it on
                    // the same line.
                    if (previous is not null && (box.Y > previous.Y + previous.Height + .002
                        || previous.Y > box.Y + box.Height + .002))
                        Far();
                    // Each glyph records its UTF-16 offset and length in the line text, with
                    // length 2 for a surrogate pair.
                    glyphs.Add(new Glyph(builder.Length, ch.Length, box));
                    builder.Append(ch);
                    previous = previous is null ? box : Box.Union([previous, box]);
                }
                // This flushes the final line, which has no trailing newline.
                Far();
                return lines;
            }
            finally { Native.FPDFText_ClosePage(text); }
        }
        finally { Native.FPDF_ClosePage(page); }
    }
}
