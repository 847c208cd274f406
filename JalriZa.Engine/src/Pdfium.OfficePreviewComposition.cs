/*
 * Builds and reads single-page Office preview PDFs through PDFium, with the native page work done
 * while holding Gate. ComposeOfficePreview stacks each layer's one-page PDF onto a new page of the
 * plan's size as a transformed form object. Before that it may filter the layer's content or strip
 * a generated matte, and it returns the saved bytes with their hash. ReadOfficePreviewTextBlocks
 * checks bytes against a fingerprint and tags text through FilterOfficeLayerContent with a fresh
 * marker. It then uses OfficeMarkedObjects to find each text object's block id, and groups
 * PDFium's extracted glyphs into blocks with page-relative boxes and optional paint colours. A
 * failed geometry, count or consistency check throws OfficePreviewComposition.Invalid().
 */
using System.Buffers;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.IO.Compression;
using SkiaSharp;
using JalriZa.Core;

namespace JalriZa.Engine;

public static partial class Pdfium
{
    /// <summary>
    /// Layers are drawn in array order: layer i is inserted as page object i, so later layers paint
    /// over earlier ones. Cancellation is checked before each layer and again before the bytes are
    /// returned.
    /// </summary>
    public static OfficePreviewCompositionResult ComposeOfficePreview(
        OfficePreviewComposition plan,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(plan);
        plan.Validate();
        token.ThrowIfCancellationRequested();
        // Deep-copies each layer's arrays so the caller cannot change them while native code reads
        // them.
        plan = plan with { Layers = plan.Layers.Select(
            l => l with { Data = (byte[])l.Data.Clone(), Matrix = (double[])l.Matrix.Clone(),
                TextBlockIDs = l.TextBlockIDs is null ? null : (int[])l.TextBlockIDs.Clone() }).ToArray() };
        // True when the first two coordinates are within 0.01 of zero and the other two are within
        // 0.01 of the plan size; for example (0, 0, 612, 792) passes on a 612x792 plan, while a
        // right edge of 612.02 fails.
        bool SameBox(float l, float c, float y, float a) =>
            Math.Abs(l) < 0.01 && Math.Abs(c) < 0.01 && Math.Abs(y - plan.Width) < 0.01 && Math.Abs(a - plan.Height) < 0.01;
        // Validating the copies again means the checked arrays are exactly the ones used below.
        plan.Validate();
        // The recursive call below re-enters Gate on the same thread, which a C# lock allows.
        lock (Gate)
        {
            // Source documents stay open until the output document has been saved and closed, then
            // are disposed in the outer finally.
            var loaded = new List<LoadedDocument>();
            var output = Native.FPDF_CreateNewDocument();
            if (output == 0)
                throw OfficePreviewComposition.Invalid();
            try
            {
                var page = Native.FPDFPage_New(output, 0, plan.Width, plan.Height);
                if (page == 0)
                    throw OfficePreviewComposition.Invalid();
                try
                {
                    for (int i = 0; i < plan.Layers.Length; i++)
                    {
                        token.ThrowIfCancellationRequested();
                        var layer = plan.Layers[i];
                        var bytes = layer.Data;
                        // The matte layer is flattened by a nested single-layer composition with
                        // an identity matrix. Its output bytes, not the original data, are then
                        // filtered against this layer's Contents and TextBlockIDs.
                        if (layer.Contents != 0)
                        {
                            // A layer with a generated matte is first flattened
                            // into a single-layer composition before filtering.
                            if (layer.GeneratedMatteVersion == 1)
                                bytes = ComposeOfficePreview(new(2,
                                    plan.Width, plan.Height,
                                    [new(layer.Data, layer.Fingerprint, [1, 0, 0, 1, 0, 0], 1, 0, null)]), token).Data;
                            bytes = FilterOfficeLayerContent(bytes, layer.Contents, token, layer.TextBlockIDs, null);
                        }
                        else if (layer.GeneratedMatteVersion == 1)
                            bytes = NamespaceOfficeLayerFonts(bytes, token);
                        // Each layer must be exactly one page whose bounding box matches the plan
                        // size, with no rotation and no annotations. Media and crop boxes are only
                        // compared when PDFium reports them.
                        var document = new LoadedDocument(new MemoryStream(bytes, false), null);
                        loaded.Add(document);
                        if (Native.FPDF_GetPageCount(document) != 1)
                            throw OfficePreviewComposition.Invalid();
                        var sourcePage = Page(document, 0);
                        try
                        {
                            if (Native.FPDFPage_GetRotation(sourcePage) != 0 ||
                                Native.FPDFPage_GetAnnotCount(sourcePage) != 0 ||
                                Native.FPDF_GetPageBoundingBox(sourcePage, out RectF box) == 0 ||
                                !SameBox(box.Left, box.Bottom, box.Right, box.Top) ||
                                (Native.FPDFPage_GetMediaBox(sourcePage, out float left,
                                     out float bottom, out float right, out float top) != 0 &&
                                 !SameBox(left, bottom, right, top)) ||
                                (Native.FPDFPage_GetCropBox(sourcePage, out left, out bottom, out right, out top) != 0 &&
                                 !SameBox(left, bottom, right, top)))
                                throw OfficePreviewComposition.Invalid();
                            // The matte is removed from the loaded source page before it is turned
                            // into an XObject, so the removal shows up in the composed page.
                            if (layer.GeneratedMatteVersion == 1 &&
                                layer.Contents == 0)
                                RemoveOfficeGeneratedMatte(sourcePage, plan.Width, plan.Height, token);
                        }
                        finally
                        {
                            Native.FPDF_ClosePage(sourcePage);
                        }
                        // Imports page 0 of the source into the output document as a reusable
                        // XObject, which is closed after its form object is created.
                        var xObject = Native.FPDF_NewXObjectFromPage(output, document, 0);
                        if (xObject == 0)
                            throw OfficePreviewComposition.Invalid();
                        try
                        {
                            var objected = Native.FPDF_NewFormObjectFromXObject(xObject);
                            if (objected == 0)
                                throw OfficePreviewComposition.Invalid();
                            try
                            {
                                var matrix = layer.Matrix;
                                // The six values are the PDF affine matrix a, b, c, d, e, f; [1,
                                // 0, 0, 1, 0, 0] leaves the layer unchanged.
                                Native.FPDFPageObj_Transform(objected, matrix[0], matrix[1], matrix[2],
                                    matrix[3], matrix[4], matrix[5]);
                                // Once inserted, the page owns the form object.
                                var wrapped = objected;
                                // Clearing objected before insertion stops the finally block from
                                // destroying an object the page now owns.
                                objected = 0;
                                if (Native.FPDFPage_InsertObjectAtIndex(page, wrapped, (nuint)i) == 0)
                                    throw OfficePreviewComposition.Invalid();
                            }
                            finally { if (objected != 0) Native.FPDFPageObj_Destroy(objected); }
                        }
                        finally { Native.FPDF_CloseXObject(xObject); }
                    }
                    // Writes the inserted objects into the page's content stream; without this the
                    // saved copy would not contain them.
                    if (Native.FPDFPage_GenerateContent(page) == 0)
                        throw OfficePreviewComposition.Invalid();
                    using var finalOutput = new OfficePreviewOutput();
                    SaveCopy(output, finalOutput, token);
                    token.ThrowIfCancellationRequested();
                    var data = finalOutput.ToArray();
                    // The result carries the plan version and the hash of exactly the returned
                    // bytes.
                    return new OfficePreviewCompositionResult(plan.Version, data,
                        Recovery.Hash(data), 1);
                }
                finally
                {
                    Native.FPDF_ClosePage(page);
                }
            }
            finally
            {
                Native.FPDF_CloseDocument(output);
                foreach (var document in loaded)
                    document.Dispose();
            }
        }
    }

    // Reads the text blocks of a single-page Office preview whose hash matches
    // the fingerprint. The page must have a zero origin, no rotation and no
    // annotations, and each block's non-whitespace text must match the glyphs
    // PDFium extracted for it.
    public static OfficePreviewTextInventory ReadOfficePreviewTextBlocks(
        byte[] data,
        string fingerprint,
        CancellationToken token = default,
        bool includePaint = false)
    {
        token.ThrowIfCancellationRequested();
        // Accepts 1 byte up to 16 MiB.
        if (data is null || data.Length is < 1 or > 16777216)
            throw OfficePreviewComposition.Invalid();
        // Hashing the private copy guarantees the bytes matched against the fingerprint are the
        // ones parsed.
        data = (byte[])data.Clone();
        if (Recovery.Hash(data) != fingerprint)
            throw OfficePreviewComposition.Invalid();
        // A random per-read marker keeps mark names already present in the
        // document from posing as block ids.
        var blockMarker = "JalriZaPreviewBlock" +
            Guid.NewGuid().ToString("N") + "B";
        // The filtered copy is what gets parsed; OfficeMarkedObjects later requires every text
        // object in it to carry a mark named with this marker plus an id.
        var filtered = FilterOfficeLayerContent(data, 0, token,
            null, blockMarker);
        lock (Gate)
        {
        // The document is disposed at the end of the lock block, after both page handles are
        // closed.
        using var full = new LoadedDocument(new MemoryStream(filtered, false), null);
        if (Native.FPDF_GetPageCount(full) != 1)
            throw OfficePreviewComposition.Invalid();
        var page = Page(full, 0);
        try
        {
            // The bounding box must start at the origin and span the full page within 0.01pt, so
            // glyph boxes can be normalised by width and height alone.
            double width = Native.FPDF_GetPageWidthF(page), height = Native.FPDF_GetPageHeightF(page);
            // Large pages are accepted up to 14400pt per side; only degenerate
            // or oversized geometry is rejected.
            if (!double.IsFinite(width + height) || width < 1 || height < 1 ||
                width > 14400 || height > 14400 ||
                Native.FPDFPage_GetRotation(page) != 0 || Native.FPDFPage_GetAnnotCount(page) != 0 ||
                Native.FPDF_GetPageBoundingBox(page, out RectF box) == 0 ||
                Math.Abs(box.Left) > .01 || Math.Abs(box.Bottom) > .01 ||
                Math.Abs(box.Right - width) > .01 || Math.Abs(box.Top - height) > .01)
                throw OfficePreviewComposition.Invalid();
            var text = Native.FPDFText_LoadPage(page);
            if (text == 0)
                throw OfficePreviewComposition.Invalid();
            try
            {
                // Walk nested Form XObjects; only text objects carrying the
                // per-read block marker may contribute geometry.
                var candidates = OfficeMarkedObjects(page, blockMarker, token)
                    .Where(o => o.Block is not null)
                    .Select(o => (o.Object, o.Block!.Value))
                    .ToList();
                // Paint colour is only read on request. The text render mode
                // decides whether the fill or the stroke colour applies.
                var colors = new Dictionary<nint, uint?>();
                // Only fully opaque colours are kept, packed as 0xRRGGBB; r=255, g=128, b=0 gives
                // 0xFF8000. Mode 2 (fill and stroke) keeps a colour only when both agree; other
                // modes get null.
                if (includePaint)
                    foreach (var entry in candidates)
                    {
                        uint? fill = null, stroke = null;
                        var mode = Native.FPDFTextObj_GetTextRenderMode(entry.Item1);
                        if (Native.FPDFPageObj_GetFillColor(entry.Item1, out uint r, out uint g, out uint b, out uint a) != 0 &&
                            a == 255 && r <= 255 && g <= 255 && b <= 255)
                            fill = (r << 16) | (g << 8) | b;
                        if (Native.FPDFPageObj_GetStrokeColor(entry.Item1, out r, out g, out b, out a) != 0 &&
                            a == 255 && r <= 255 && g <= 255 && b <= 255)
                            stroke = (r << 16) | (g << 8) | b;
                        colors.Add(entry.Item1, mode switch
                        {
                            0 => fill,
                            1 => stroke,
                            2 => fill is not null && fill == stroke ? fill : null,
                            _ => null
                        });
                    }

                // OfficeMarkedObjects rejects repeated handles, so each text object is a unique
                // key here and in colors.
                var raw = candidates.ToDictionary(v => v.Item1, _ => new List<(string, Box)>());
                int count = Native.FPDFText_CountChars(text);
                // A complete one-page Office preview must stay bounded.
                if (count is < 0 or > 500000)
                    throw OfficePreviewComposition.Invalid();
                for (int i = 0; i < count; i++)
                {
                    token.ThrowIfCancellationRequested();
                    // Characters PDFium synthesised (value 1) are skipped; any value other than 0
                    // or 1 is treated as an error.
                    int generated = Native.FPDFText_IsGenerated(text, i);
                    if (generated == 1)
                        continue;
                    var obj = Native.FPDFText_GetTextObject(text, i);
                    uint u = Native.FPDFText_GetUnicode(text, i);
                    // Every real character must belong to a marked text object and be a Unicode
                    // scalar value, not zero or a surrogate.
                    if (generated != 0 ||
                        !raw.TryGetValue(obj, out var glyphs) || u is 0 or > 0x10FFFF || u is >= 0xD800 and <= 0xDFFF)
                        throw OfficePreviewComposition.Invalid();
                    string s = char.ConvertFromUtf32((int)u);
                    if (char.IsWhiteSpace(s, 0))
                        continue;
                    if (Native.FPDFText_GetCharBox(text, i, out double l, out double r, out double b, out double t) == 0)
                        throw OfficePreviewComposition.Invalid();
                    // Boxes become fractions of the page with a top-left origin. On a 600x800
                    // page, l=60, r=72, b=700, t=712 gives (0.1, 0.11, 0.02, 0.015).
                    var charBox = new Box((l / width), (height - t) / height,
                        (r - l) / width, (t - b) / height);
                    if (!charBox.Valid)
                        throw OfficePreviewComposition.Invalid();
                    glyphs.Add((s, charBox));
                }
                // Group glyphs by block id rather than by visual line, so
                // distinct blocks laid out on one baseline stay apart.
                var grouped = new SortedDictionary<int, List<(string, Box, uint?)>>();
                foreach (var entry in candidates)
                {
                    token.ThrowIfCancellationRequested();
                    var glyphs = raw[entry.Item1];
                    // First call with a null buffer returns the required byte count: even, 2 to
                    // 65536 bytes of UTF-16 including the trailing NUL.
                    CULong neededText = Native.FPDFTextObj_GetOfficeText(entry.Item1, text, null, new CULong(0));
                    if (neededText.Value < 2 || neededText.Value > 1 << 16 || neededText.Value % 2 != 0)
                        throw OfficePreviewComposition.Invalid();
                    var actualBytes = new ushort[neededText.Value / 2];
                    if (Native.FPDFTextObj_GetOfficeText(entry.Item1, text, actualBytes, neededText).Value != neededText.Value ||
                        actualBytes[^1] != 0)
                        throw OfficePreviewComposition.Invalid();
                    // Whitespace is dropped on both sides, so the object's own text and the
                    // extracted glyphs must agree character for character.
                    if (string.Concat(new string([.. actualBytes[..^1].Select(v => (char)v)])
                            .Where(c => !char.IsWhiteSpace(c))) !=
                        string.Concat(glyphs.Select(c => c.Item1)))
                        throw OfficePreviewComposition.Invalid();
                    if (!grouped.TryGetValue(entry.Item2, out var pieces))
                        grouped.Add(entry.Item2, pieces = []);
                    // Each glyph takes its object's colour; with includePaint false the lookup
                    // gives null.
                    pieces.AddRange(glyphs.Select(c => (c.Item1, c.Item2,
                        colors.GetValueOrDefault(entry.Item1))));
                }
                // Version 2 marks an inventory that carries colours. Blocks without non-whitespace
                // glyphs are dropped.
                return new OfficePreviewTextInventory(includePaint ? 2 : 1, fingerprint, width, height, grouped.Where(
                    v => v.Value.Count > 0).Select(v =>
                {
                    int offset = 0;
                    var glyphs = new List<Glyph>();
                    foreach (var c in v.Value)
                    {
                        // Offsets count UTF-16 units in the block text: glyphs "A", a surrogate
                        // pair, "b" get offsets 0, 1, 3 in a text of length 4.
                        glyphs.Add(new Glyph(offset, c.Item1.Length, c.Item2));
                        offset += c.Item1.Length;
                    }
                    return new OfficePreviewTextBlock(v.Key,
                        string.Concat(v.Value.Select(c => c.Item1)),
                        [.. glyphs], includePaint ? [.. v.Value.Select(c => c.Item3)] : null);
                }).ToArray());
            }
            finally
            {
                // The text page is closed before its page, which the outer finally closes.
                Native.FPDFText_ClosePage(text);
            }
        }
        finally
        {
            Native.FPDF_ClosePage(page);
        }
        }
    }

    // FPDFPage_GetObject returns top-level objects only, so Form XObjects are
    // walked recursively. Every text object must carry exactly one block
    // marker with a numeric id.
    private static List<OfficeMarkedObject> OfficeMarkedObjects(
        nint page, string marker, CancellationToken token)
    {
        // Every visited object is listed, including non-text ones with a null id, together with
        // its active flag.
        var result = new List<OfficeMarkedObject>();
        var seen = new HashSet<nint>();
        // One budget covers the whole walk: 200000 visits across all nesting levels.
        int budget = 200000;
        void Visit(nint obj, int depth)
        {
            token.ThrowIfCancellationRequested();
            // Null handles, nesting deeper than 32, an exhausted budget, an object reached twice,
            // or a failed active-flag query all reject the page.
            if (obj == 0 || depth > 32 || --budget < 0 || !seen.Add(obj) ||
                Native.FPDFPageObj_GetIsActive(obj, out int active) == 0)
                throw OfficePreviewComposition.Invalid();
            int type = Native.FPDFPageObj_GetType(obj);
            int? id = null;
            // PDFium object type 1 is text; only text objects get an id.
            if (type == 1)
            {
                int markCount = Native.FPDFPageObj_CountMarks(obj);
                if (markCount is < 0 or > 1000)
                    throw OfficePreviewComposition.Invalid();
                for (int i = 0; i < markCount; i++)
                {
                    var mark = Native.FPDFPageObj_GetMark(obj, new CULong((uint)i));
                    // The name size is queried first and must be an even UTF-16 byte count from 2
                    // to 65536 before the name is read.
                    bool ok = Native.FPDFPageObjMark_GetName(mark, null, new CULong(0), out CULong needed) != 0;
                    if (ok && (needed.Value < 2 || needed.Value > 1 << 16))
                        ok = false;
                    if (!ok || needed.Value % 2 != 0)
                        throw OfficePreviewComposition.Invalid();
                    var bytes = new ushort[needed.Value / 2];
                    if (Native.FPDFPageObjMark_GetName(mark, bytes, needed, out CULong actual) == 0 ||
                        actual.Value != needed.Value || bytes[^1] != 0)
                        throw OfficePreviewComposition.Invalid();
                    var name = new string([.. bytes[..^1].Select(v => (char)v)]);
                    // Marks without the marker are ignored. A matching suffix must parse to an id
                    // from 0 to 19999, and a second matching mark is rejected.
                    if (name.StartsWith(marker, StringComparison.Ordinal))
                    {
                        if (id is not null || !int.TryParse(name[marker.Length..], out int parsed) ||
                            parsed is < 0 or >= 20000)
                            throw OfficePreviewComposition.Invalid();
                        id = parsed;
                    }
                }
                if (id is null)
                    throw OfficePreviewComposition.Invalid();
            }
            result.Add(new(obj, id, active));
            // Type 5 is a form object; its children are visited one level deeper, and their count
            // may not exceed the remaining budget.
            if (type == 5)
            {
                int count = Native.FPDFFormObj_CountObjects(obj);
                if (count < 0 || count > budget)
                    throw OfficePreviewComposition.Invalid();
                for (int i = 0; i < count; i++)
                    Visit(Native.FPDFFormObj_GetObject(obj, new CULong((uint)i)), depth + 1);
            }
        }
        // The top-level count is checked against the full budget before walking starts.
        int top = Native.FPDFPage_CountObjects(page);
        if (top < 0 || top > budget)
            throw OfficePreviewComposition.Invalid();
        for (int i = 0; i < top; i++)
            Visit(Native.FPDFPage_GetObject(page, i), 0);
        return result;
    }
}
