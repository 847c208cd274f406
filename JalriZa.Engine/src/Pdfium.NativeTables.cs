/*
 * Reads one PDF page through native PDFium calls and rebuilds a ruled table from it, either
 * listing candidate table regions or extracting one table's cells with their text. NativeTableCore
 * checks the file and page, walks the page objects into horizontal and vertical rules, and passes
 * them to PdfTableCandidates or PdfTableGrid. For extraction it runs the grid once without text to
 * learn the cell boxes, assigns each glyph to exactly one cell, groups the glyphs into runs, and
 * then extracts again with those fragments. The file is hashed before and after the native work,
 * so a source that changes in between aborts the result. The helpers at the end do affine math on
 * six-component TextMatrix values.
 */
using System.Runtime.CompilerServices;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using SkiaSharp;
using JalriZa.Core;

namespace JalriZa.Engine;

public static partial class Pdfium
{
    /// <summary>
    /// Returns either the extracted table (discover false) or the candidate regions (discover
    /// true), and the other tuple slot is null. Any failed check throws TableInvalid.
    /// </summary>
    private static (PdfTableGridResult Manual, PdfTableCandidatePage Candidates) NativeTableCore(string path, int index,
        CancellationToken token, double[] region, int tableIndex, bool discover)
    {
        token.ThrowIfCancellationRequested();
        var info = new FileInfo(path);
        if (!info.Exists || info.Length > 128L * 1024 * 1024)
        { throw TableInvalid(); }
        // This hash identifies the source in the results and is compared again after the native
        // work to detect a file that changed on disk.
        var sourceHash = Recovery.Hash(File.ReadAllBytes(path));
        // All document and page handling runs under the Gate lock, so these native calls never
        // overlap with other code that takes Gate.
        lock (Gate)
        {
            using var doc = Open(path);
            // Bit 0x10 is the PDF permission for extracting text and graphics. Pages from
            // searchable OCR documents are refused as well.
            if ((Native.FPDF_GetDocPermissions(doc).Value & 0x10) == 0 || SearchableOcrDocument(doc))
            { throw TableInvalid(); }
            var pages = Native.FPDF_GetPageCount(doc);
            if (pages is < 1 or > 5000)
            { throw TableInvalid(); }
            var page = Page(doc, index);
            try
            {
                var model = new TableModel();
                if (Native.FPDF_GetPageBoundingBox(page, out var media) == 0)
                { throw TableInvalid(); }
                var clip = new TableRect(media.Left, media.Bottom, media.Right, media.Top);
                // Rejects a zero-area page box, or any coordinate that is NaN, infinite or larger
                // than 1e9 in magnitude.
                if (clip.Empty || !new[] { clip.L, clip.B, clip.R, clip.T }.All(v => double.IsFinite(v) && Math.Abs(v) <= 1e9))
                { throw TableInvalid(); }
                model.horizontal = [];
                model.vertical = [];
                model.objects = 0;
                var count = Native.FPDFPage_CountObjects(page);
                if (count is < 0 or > 200000)
                { throw TableInvalid(); }
                // Walk fills model.horizontal and model.vertical with rule segments. Each object
                // starts from the identity matrix at depth 0.
                for (int i = 0; i < count; i++)
                {
                    model.Walk(Native.FPDFPage_GetObject(page, i), TableMatrix.Identity, clip, 0, ref token, ref page);
                }
                if (discover)
                {
                    var candidates = PdfTableCandidates.Regions(
                        model.horizontal.ToArray(), model.vertical.ToArray(), token);
                    // The file is re-read after the native work, and a different hash means the
                    // candidates may describe stale content.
                    if (Recovery.Hash(File.ReadAllBytes(path)) != sourceHash)
                    { throw new IOException("PDF來源已變更。"); }
                    return (null!, new PdfTableCandidatePage(sourceHash, index, pages, candidates));
                }
                var selected = PdfTableGrid.SelectRules(
                    model.horizontal.ToArray(), model.vertical.ToArray(), region, token);
                // This first pass passes no text fragments and rotation 0, and only its cell
                // source bounds are used, as the ownership boxes for glyphs.
                var manual = PdfTableGrid.Extract(
                    sourceHash, index, selected.Horizontal, selected.Vertical,
                    [], tableIndex, 0.0005, token, 0);
                model.boxes = manual.Sources.Select(
                    s => new Box(s.Bounds[0], s.Bounds[1], s.Bounds[2], s.Bounds[3])).ToArray();
                // limit is the union of all cell boxes, which is used to drop glyphs that lie
                // outside every cell before the bucket lookup.
                var limit = Box.Union(model.boxes);
                // This is a 64x64 spatial index in which each cell box is listed in every bucket
                // it touches, so a glyph only tests a few nearby boxes.
                var buckets = new Dictionary<int, List<int>>();
                for (int b = 0; b < model.boxes.Length; b++)
                {
                    var box = model.boxes[b];
                    var firstY = Bucket(box.Y);
                    var lastY = Bucket(box.Y + box.Height);
                    var firstX = Bucket(box.X);
                    var lastX = Bucket(box.X + box.Width);
                    for (int yy = firstY; yy <= lastY; yy++)
                    {
                        for (int xx = firstX; xx <= lastX; xx++)
                        {
                            // The key is row-major. For example, yy 2 and xx 5 give key 133.
                            var key = yy * 64 + xx;
                            if (!buckets.TryGetValue(key, out var list))
                            { buckets[key] = list = []; }
                            list.Add(b);
                        }
                    }
                }
                var text = Native.FPDFText_LoadPage(page);
                if (text == nint.Zero)
                { throw TableInvalid(); }
                model.fragments = [];
                try
                {
                    var count2 = Native.FPDFText_CountChars(text);
                    if (count2 is <= 0 or > 200000)
                    { throw TableInvalid(); }
                    var utf = new string[count2];
                    // units[c] is 2 where positions c and c+1 form a surrogate pair. The low half
                    // is then stored as an empty string, so later loops skip it as whitespace.
                    var units = Enumerable.Repeat(1, count2).ToArray();
                    var metricBuffer = new byte[256];
                    for (int c = 0; c < count2; c++)
                    {
                        var code = Native.FPDFText_GetUnicode(text, c);
                        if (code is >= 0xD800 and <= 0xDBFF && c + 1 < count2)
                        {
                            var low = Native.FPDFText_GetUnicode(text, c + 1);
                            if (low is >= 0xDC00 and <= 0xDFFF)
                            {
                                // For example, 0xD83D followed by 0xDE00 gives 0x10000 + (0x3D <<
                                // 10) + 0x200 = 0x1F600.
                                code = 0x10000 + ((code - 0xD800) << 10) + (low - 0xDC00);
                                units[c] = 2;
                                utf[c + 1] = "";
                            }
                        }
                        // A lone surrogate fails Rune.IsValid, so an unpaired high or low half
                        // throws instead of producing a broken string.
                        if (code == 0 || !Rune.IsValid((int)code))
                        { throw TableInvalid(); }
                        utf[c] = char.ConvertFromUtf32((int)code);
                        // Skips the low half that was already folded into this code point.
                        if (units[c] == 2)
                        { c++; }
                    }
                    var builders = new (int Begin, int End, StringBuilder Text, Box Bounds,
                                            List<PdfTableTextGlyph> Glyphs)?[
                                            model.boxes.Length];
                    for (int c = 0; c < count2; c++)
                    {
                        token.ThrowIfCancellationRequested();
                        if (string.IsNullOrWhiteSpace(utf[c])) { continue; }
                        if (SearchableOcrFont(text, c, metricBuffer)) { throw TableInvalid(); }
                        if (Native.FPDFText_GetCharBox(text, c, out var rawL, out var rawR,
                                                       out var rawB, out var rawT) == 0 ||
                            (!new[] { rawL, rawR, rawB, rawT }.All(v => double.IsFinite(v) && Math.Abs(v) <= 1e9) ||
                             rawR <= rawL || rawT <= rawB))
                        { throw TableInvalid(); }
                        // For a pair, the glyph box is the union of the boxes of both UTF-16
                        // positions.
                        if (units[c] == 2)
                        {
                            if (Native.FPDFText_GetCharBox(text, c + 1, out var loL, out var loR,
                                                           out var loB, out var loT) == 0)
                            { throw TableInvalid(); }
                            rawL = Math.Min(rawL, loL);
                            rawR = Math.Max(rawR, loR);
                            rawB = Math.Min(rawB, loB);
                            rawT = Math.Max(rawT, loT);
                        }
                        var charBox = new TableRect(rawL, rawB, rawR, rawT);
                        // Glyphs that lie wholly outside the page box are ignored. The transform
                        // below still uses the raw, unclipped corners.
                        var clipped = charBox.Intersect(clip);
                        if (clipped.Empty) { continue; }
                        // All four corners are transformed and their axis-aligned bounds are
                        // taken, so a rotated page still gives a correct upright box.
                        var pt = new[] {
                            Apply(page, new TablePoint(rawL, rawB)),
                            Apply(page, new TablePoint(rawL, rawT)),
                            Apply(page, new TablePoint(rawR, rawB)),
                            Apply(page, new TablePoint(rawR, rawT)) };
                        var box = new Box(pt.Min(p => p.X), pt.Min(p => p.Y),
                                          pt.Max(p => p.X) - pt.Min(p => p.X),
                                          pt.Max(p => p.Y) - pt.Min(p => p.Y));
                        if (box.X + box.Width <= limit.X || box.X >= limit.X + limit.Width ||
                            box.Y + box.Height <= limit.Y || box.Y >= limit.Y + limit.Height)
                        { continue; }
                        // Only the bucket of the glyph centre is searched, and a missing bucket
                        // yields an empty list.
                        var index2 = buckets.GetValueOrDefault(
                            Bucket(box.Y + box.Height / 2d) * 64 + Bucket(box.X + box.Width / 2d)) ?? [];
                        var owners = index2.Where(i => Contains(model.boxes[i], box)).ToArray();
                        // A glyph must sit inside exactly one cell. A glyph that lies in no cell
                        // or spans cells throws instead of guessing.
                        if (owners.Length != 1)
                        { throw TableInvalid(); }
                        var owner = owners[0];
                        var separator = "";
                        if (builders[owner] is { } running)
                        {
                            var docPlain = false;
                            // Scans the characters between the end of the cell's open run and this
                            // glyph. Any non-whitespace character (for example text from another
                            // cell) or any line break closes the run.
                            for (int i = running.End; i < c; i++)
                            {
                                if (utf[i].Any(ch => !char.IsWhiteSpace(ch) || ch is '\n' or '\r'))
                                {
                                    docPlain = true;
                                    break;
                                }
                            }
                            // Otherwise the skipped whitespace is kept as the separator, so spaces
                            // inside a cell survive.
                            if (docPlain) { model.FinishRun(owner, builders); }
                            else { separator = string.Concat(utf.Skip(running.End).Take(c - running.End)); }
                        }
                        // This reads builders again because FinishRun may have closed the run
                        // above, and in that case a new run starts in the else branch.
                        if (builders[owner] is { } current)
                        {
                            // The glyph offset counts the separator that is appended before it.
                            // For example, text "ab" plus separator " " puts the next glyph at
                            // offset 3.
                            current.Glyphs.Add(new PdfTableTextGlyph(
                                current.Text.Length + separator.Length, utf[c].Length,
                                [box.X, box.Y, box.Width, box.Height]));
                            current.Text.Append(separator).Append(utf[c]);
                            // End advances past both halves of a surrogate pair.
                            builders[owner] = (current.Begin, c + units[c], current.Text,
                                Box.Union([current.Bounds, box]), current.Glyphs);
                        }
                        else
                        {
                            builders[owner] = (c, c + units[c], new StringBuilder(utf[c]), box,
                                [new PdfTableTextGlyph(0, utf[c].Length, [box.X, box.Y, box.Width, box.Height])]);
                        }
                    }
                    // Flushes the runs still open at the end of the page into model.fragments.
                    for (int k = 0; k < builders.Length; k++) { model.FinishRun(k, builders); }
                }
                finally { Native.FPDFText_ClosePage(text); }
                var start = Apply(page, new TablePoint(clip.L, clip.B));
                var end = Apply(page, new TablePoint(clip.R, clip.B));
                // Page rotation is inferred from where the bottom edge of the page box lands. For
                // example, a start at (0,0) and an end at (612,0) give 0, and a start at (0,0) and
                // an end at (0,-612) give 270.
                var mediaRotation = Math.Abs(end.X - start.X) > Math.Abs(end.Y - start.Y)
                    ? (end.X > start.X ? 0 : 180) : (end.Y > start.Y ? 90 : 270);
                var extracted = PdfTableGrid.Extract(
                    sourceHash, index, selected.Horizontal, selected.Vertical,
                    model.fragments.ToArray(), tableIndex, 0.0005, token, mediaRotation);
                // The hash is checked again after extraction, so results from a changed file are
                // never returned.
                if (Recovery.Hash(File.ReadAllBytes(path)) != sourceHash)
                { throw new IOException("PDF來源已變更，請重新開啟。"); }
                // The page count and two notes are added to describe how the table was built.
                var manual2 = extracted with { SourcePageCount = pages };
                var table = extracted.Table with
                {
                    Notes = [.. extracted.Table.Notes, "native-vector-rules", "visual-occlusion-not-verified"]
                };
                return (manual2 with { Table = table }, null!);
            }
            finally { Native.FPDF_ClosePage(page); }
        }
        // Clamps the coordinate to [0,1] and scales it by 64. For example, 0.5 maps to 32, 1.0
        // gives 64 and is clamped to 63, and negative values map to 0.
        int Bucket(double value) => Math.Clamp((int)Math.Floor(Math.Clamp(value, 0, 1) * 64), 0, 63);
    }

    /// <summary>
    /// Returns true only when all six matrix components are finite floats.
    /// </summary>
    private static bool Finite(TextMatrix m)
        => new[] { m.A, m.B, m.C, m.D, m.E, m.F }.All(float.IsFinite);

    /// <summary>
    /// The result applies b first and then a. The x coefficient, for instance, is a.A*b.A +
    /// a.C*b.B, which matches Apply run on b's output.
    /// </summary>
    private static TextMatrix Compose(TextMatrix a, TextMatrix b) => new()
    {
        A = a.A * b.A + a.C * b.B,
        B = a.B * b.A + a.D * b.B,
        C = a.A * b.C + a.C * b.D,
        D = a.B * b.C + a.D * b.D,
        E = a.A * b.E + a.C * b.F + a.E,
        F = a.B * b.E + a.D * b.F + a.F
    };

    /// <summary>
    /// Returns null for a non-finite or near-singular matrix. For example, A=D=2 with E=10 inverts
    /// to A=D=0.5 with E=-5, so 30 maps back to 10.
    /// </summary>
    private static TextMatrix? Inverse(TextMatrix m)
    {
        // The determinant is computed in double to limit float cancellation before it is compared
        // with the 1e-12 threshold.
        var det = (double)m.A * m.D - (double)m.B * m.C;
        if (!Finite(m) || Math.Abs(det) < 1e-12)
        { return null; }
        var result = new TextMatrix
        {
            A = (float)(m.D / det),
            B = (float)(-m.B / det),
            C = (float)(-m.C / det),
            D = (float)(m.A / det),
            E = (float)(((double)m.C * m.F - (double)m.D * m.E) / det),
            F = (float)(((double)m.B * m.E - (double)m.A * m.F) / det)
        };
        // The values are rounded back to float, which can overflow for tiny determinants, so the
        // result is checked again.
        return Finite(result) ? result : null;
    }

    /// <summary>
    /// Maps the point (x, y) as a row vector, with A, B, C and D as the linear part and E and F as
    /// the translation.
    /// </summary>
    private static (double X, double Y) Apply(TextMatrix m, double x, double y)
        => (m.A * x + m.C * y + m.E, m.B * x + m.D * y + m.F);

    /// <summary>
    /// Two matrices count as equal when every component differs by less than 1e-5 in absolute
    /// terms, translation included.
    /// </summary>
    private static bool SameMatrix(TextMatrix a, TextMatrix b) => new[]
    {
        a.A - b.A, a.B - b.B, a.C - b.C, a.D - b.D, a.E - b.E, a.F - b.F
    }.All(v => Math.Abs(v) < 1e-5);
}
