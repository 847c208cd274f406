/*
 * Finds a corner quadrilateral for each rotated, sheared or mirrored glyph on a PDF page, tests
 * whether a glyph is vertical with a caller-owned cache, and reads all page sizes of a file.
 * MarkupQuads gathers qualifying characters per text object and briefly rewrites each object's
 * matrix so its text is laid out axis-aligned. It then reloads the text layer to read the
 * resulting boxes and maps them back through the original transform. Each box is matched to a
 * character gathered before the rewrite. Every rewritten matrix is put back in a finally block, so
 * the page keeps its original matrices unless a restore call fails.
 */
using System.Buffers;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using JalriZa.Core;
using SkiaSharp;

namespace JalriZa.Engine;

public static partial class Pdfium
{
    /// <summary>
    /// Returns quads keyed by character index in text, each eight doubles giving x,y of the
    /// top-left, top-right, bottom-left and bottom-right corners in page space. Characters that
    /// can't be matched to exactly one relaid glyph are absent from the result.
    /// </summary>
    private static Dictionary<int, double[]> MarkupQuads(
        IntPtr page,
        IntPtr text,
        int count,
        CancellationToken token)
    {
        // Keyed by text object handle, so each object keeps the matrices of its first qualifying
        // character and the characters collected from it.
        var objects = new Dictionary<IntPtr, MarkupObject>();
        var glyphs = new Dictionary<int, double[]>();
        for (var i = 0; i < count; i++)
        {
            // Cancellation is polled once every 256 characters rather than on each one.
            if (i % 256 == 0)
                token.ThrowIfCancellationRequested();
            // Generated characters are skipped, as are those whose matrix has no rotation or shear
            // and positive scales, since their plain boxes need no correction.
            if (Native.FPDFText_IsGenerated(text, i) != 0 ||
                Native.FPDFText_GetMatrix(text, i, out var global) == 0 ||
                !Finite(global) ||
                (Math.Abs(global.B) < 0.000001 &&
                 Math.Abs(global.C) < 0.000001 &&
                 global.A > 0 &&
                 global.D > 0))
                continue;
            var obj = Native.FPDFText_GetTextObject(text, i);
            if (obj == IntPtr.Zero)
                continue;
            // The first qualifying character fixes the object's record; both matrices must be
            // invertible because later steps invert them.
            if (!objects.TryGetValue(obj, out var owner))
            {
                if (Native.FPDFPageObj_GetMatrix(obj, out var original) == 0)
                    continue;
                if (Inverse(original) is not { } originalInverse)
                    continue;
                if (Inverse(global) is null)
                    continue;
                var size = Native.FPDFText_GetFontSize(text, i);
                if (!double.IsFinite(size) || size <= 0)
                    continue;
                // Tolerance grows with font size: size 12 gives 0.024, and tiny sizes are clamped
                // to 0.00001 so later grid divisions never divide by zero.
                owner = new MarkupObject(
                    original,
                    global,
                    Math.Max(0.00001, size * 0.002));
                objects.Add(obj, owner);
            }
            // A single object matrix can align only one transform, so one character with a
            // different effective matrix disables the whole object.
            if (!SameMatrix(owner.Effective, global))
            {
                owner.Valid = false;
                continue;
            }
            if (Native.FPDFText_GetCharOrigin(text, i, out var x, out var y) == 0 ||
                !double.IsFinite(x + y) ||
                Native.FPDFText_GetCharBox(text, i, out var left, out var right,
                    out var bottom, out var top) == 0)
                continue;
            // The rect is stored as left, bottom, right, top, the same order as the box compared
            // against it later.
            if (new[] { left, right, bottom, top }.All(double.IsFinite))
                owner.Characters.Add(new MarkupChar(
                    i, Native.FPDFText_GetUnicode(text, i), x, y,
                    new[] { left, bottom, right, top }));
        }
        if (objects.Count == 0)
            return glyphs;
        // Holds only objects whose matrix was actually changed, with their original matrices,
        // which the outer finally restores.
        var moved = new List<(IntPtr Object, TextMatrix Matrix)>();
        try
        {
            foreach (var (obj, entry) in objects)
            {
                token.ThrowIfCancellationRequested();
                if (!entry.Valid)
                    continue;
                var effective = entry.Effective;
                if (Inverse(entry.Original) is not { } inverse)
                    continue;
                // Full is the inverse of the effective matrix composed with the inverse of the
                // object's own matrix.
                if (Inverse(Compose(effective, inverse)) is not { } full)
                    continue;
                var scaled = entry.Effective;
                // Keeps each axis's scale length and the translation but drops rotation, shear and
                // sign; a 90° turn at size 12 (A=0, B=12, C=-12, D=0) gives A=12, D=12.
                var alignment = new TextMatrix
                {
                    A = (float)Math.Sqrt(
                        scaled.A * (double)scaled.A +
                        scaled.B * (double)scaled.B),
                    D = (float)Math.Sqrt(
                        scaled.C * (double)scaled.C +
                        scaled.D * (double)scaled.D),
                    E = scaled.E,
                    F = scaled.F
                };
                var matrix = Compose(full, alignment);
                // Objects whose new matrix is non-finite or rejected by PDFium are left unmoved
                // and aren't recorded.
                if (!Finite(matrix) || Native.FPDFPageObj_SetMatrix(obj, ref matrix) == 0)
                    continue;
                moved.Add((obj, entry.Original));
            }
            if (moved.Count == 0)
                return glyphs;
            // A negative count or more than this many characters ends the call with an empty
            // result, and the moved matrices are still restored.
            const int relaidMaximum = 500_000;
            var relaid = IntPtr.Zero;
            try
            {
                // A fresh text page is loaded because the original text handle reflects the layout
                // from before the rewrite.
                relaid = Native.FPDFText_LoadPage(page);
                if (relaid == IntPtr.Zero)
                    return glyphs;
                var inkCells = new Dictionary<
                    (IntPtr Object, uint Scalar, long X, long Y),
                    List<(double X, double Y, double[] Box)>>();
                var relaidCount = Native.FPDFText_CountChars(relaid);
                if (relaidCount < 0 || relaidCount > relaidMaximum)
                    return glyphs;
                var affected = moved.Select(x => x.Object).ToHashSet();
                for (var i = 0; i < relaidCount; i++)
                {
                    if (i % 256 == 0)
                        token.ThrowIfCancellationRequested();
                    var obj = Native.FPDFText_GetTextObject(relaid, i);
                    if (!affected.Contains(obj) ||
                        Native.FPDFText_IsGenerated(relaid, i) != 0)
                        continue;
                    var owner = objects[obj];
                    // After the rewrite, a character is used only if its matrix is axis-aligned
                    // with positive scales.
                    if (Native.FPDFText_GetMatrix(relaid, i, out var ink) == 0 ||
                        !Finite(ink) ||
                        ink.A <= 0 ||
                        ink.D <= 0 ||
                        Math.Abs(ink.B) > 0.0001 ||
                        Math.Abs(ink.C) > 0.0001)
                        continue;
                    if (Inverse(ink) is not { } toInk ||
                        Native.FPDFText_GetCharOrigin(relaid, i, out var ox, out var oy) == 0 ||
                        !double.IsFinite(ox + oy) ||
                        Native.FPDFText_GetCharBox(relaid, i,
                            out var left, out var right, out var bottom, out var top) == 0 ||
                        new[] { left, right, bottom, top }.Any(x => !double.IsFinite(x)) ||
                        left >= right || bottom >= top)
                        continue;
                    // The origin is taken into the glyph's local frame, matching how each original
                    // origin is mapped through the inverse effective matrix below.
                    var (nx, ny) = Apply(toInk, ox, oy);
                    // Maps the axis-aligned box corners back through the original effective
                    // matrix, giving the tilted quad in page space.
                    var world = Compose(owner.Effective, toInk);
                    var corners = new[] { (left, top), (right, top), (left, bottom), (right, bottom) }
                        .SelectMany(p =>
                        {
                            var q = Apply(world, p.Item1, p.Item2);
                            return new[] { q.Item1, q.Item2 };
                        }).ToArray();
                    // Hits are bucketed by object, Unicode value and a grid cell one tolerance
                    // wide; with tolerance 0.024, nx = 10.05 lands in cell 418.
                    var key = (obj, Native.FPDFText_GetUnicode(relaid, i),
                        (long)Math.Floor(nx / owner.Tolerance),
                        (long)Math.Floor(ny / owner.Tolerance));
                    if (!inkCells.TryGetValue(key, out var hits))
                    {
                        hits = new List<(double X, double Y, double[] Box)>();
                        inkCells.Add(key, hits);
                    }
                    hits.Add((nx, ny, corners));
                }
                foreach (var entry in moved)
                {
                    var obj = entry.Object;
                    var owner = objects[obj];
                    // Can't be null, since the effective matrix was checked to be invertible when
                    // the record was made.
                    var invert = Inverse(owner.Effective)!.Value;
                    foreach (var c in owner.Characters)
                    {
                        token.ThrowIfCancellationRequested();
                        var (x, y) = Apply(invert, c.X, c.Y);
                        var candidates = new List<double[]>();
                        var cx = (long)Math.Floor(x / owner.Tolerance);
                        var cy = (long)Math.Floor(y / owner.Tolerance);
                        // Scanning the 3x3 neighbouring cells catches hits within tolerance that
                        // fall across a cell boundary.
                        for (var ox = -1; ox <= 1; ox++)
                            for (var oy = -1; oy <= 1; oy++)
                            {
                                if (!inkCells.TryGetValue(
                                    (obj, c.Scalar, cx + ox, cy + oy),
                                    out var hits))
                                    continue;
                                foreach (var hit in hits)
                                {
                                    if (Math.Abs(hit.X - x) <= owner.Tolerance &&
                                        Math.Abs(hit.Y - y) <= owner.Tolerance)
                                        candidates.Add(hit.Box);
                                }
                            }
                        // No match or several matches are ambiguous, so the glyph is skipped.
                        if (candidates.Count != 1)
                            continue;
                        var quad = candidates[0];
                        var box = new[]
                        {
                            new[] { quad[0], quad[2], quad[4], quad[6] }.Min(),
                            new[] { quad[1], quad[3], quad[5], quad[7] }.Min(),
                            new[] { quad[0], quad[2], quad[4], quad[6] }.Max(),
                            new[] { quad[1], quad[3], quad[5], quad[7] }.Max()
                        };
                        // Each edge of the quad's bounding box must lie within 0.02 of the box
                        // PDFium reported before the rewrite.
                        if (box.Where((v, j) => Math.Abs(v - c.Rect[j]) > 0.02).Any())
                            continue;
                        try
                        {
                            // A quad that fails validation drops only this glyph.
                            PdfMarkupGeometry.Validate(quad, box);
                        }
                        catch (InvalidDataException)
                        {
                            continue;
                        }
                        glyphs[c.Index] = quad;
                    }
                }
            }
            finally
            {
                // The relaid page is closed even on cancellation or early return.
                if (relaid != IntPtr.Zero)
                    Native.FPDFText_ClosePage(relaid);
            }
        }
        finally
        {
            // Every object is restored even after one restore fails, and any failure raises an
            // IOException, which replaces any exception already in flight.
            var restored = true;
            foreach (var (obj, matrix) in moved)
            {
                var value = matrix;
                restored &= Native.FPDFPageObj_SetMatrix(obj, ref value) != 0;
            }
            if (!restored)
                throw new IOException("文字方向核對未完成，請重新開啟文件。");
        }
        return glyphs;
    }

    /// <summary>
    /// A negative glyph width from the font marks the character as vertical. Results, false ones
    /// included, are cached per font and scalar in the caller's dictionary. A missing text object
    /// or font returns false without caching.
    /// </summary>
    private static bool MarkupVertical(
        IntPtr text,
        int index,
        uint scalar,
        Dictionary<(IntPtr Font, uint Scalar), bool> cache)
    {
        var obj = Native.FPDFText_GetTextObject(text, index);
        if (obj == IntPtr.Zero)
            return false;
        var font = Native.FPDFTextObj_GetFont(obj);
        if (font == IntPtr.Zero)
            return false;
        var key = (font, scalar);
        if (cache.TryGetValue(key, out var vertical))
            return vertical;
        vertical = Native.FPDFFont_GetGlyphWidth(font, scalar, 1, out var width) != 0 &&
            float.IsFinite(width) &&
            width < 0;
        cache[key] = vertical;
        return vertical;
    }

    internal static PdfMarkupPageSize[] MarkupSizes(string path, CancellationToken token)
    {
        // Gate is held for the whole open, read and dispose of the document.
        lock (Gate)
        {
            using var document = Open(path);
            var count = Native.FPDF_GetPageCount((IntPtr)document);
            // Page counts outside 1 to 100,000 are rejected.
            if (count is < 1 or > 100_000)
                throw new InvalidDataException("PDF 頁數無效。");
            var result = new PdfMarkupPageSize[count];
            for (var i = 0; i < count; i++)
            {
                token.ThrowIfCancellationRequested();
                // Any unreadable, non-finite or non-positive page size fails the whole call, with
                // a 1-based page number in the message.
                if (Native.FPDF_GetPageSizeByIndexF((IntPtr)document, i, out var size) == 0 ||
                    !float.IsFinite(size.Width + size.Height) ||
                    size.Width <= 0 || size.Height <= 0)
                    throw new InvalidDataException($"第 {i + 1} 頁尺寸無效。");
                result[i] = new PdfMarkupPageSize(size.Width, size.Height);
            }
            return result;
        }
    }
}
