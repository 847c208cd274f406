/*
 * Builds office preview PDFs with the native PDFium bindings and PdfSharp. It can concatenate
 * chosen pages of size-checked snapshot PDFs, read native text from one checked page, rename
 * clashing Type 3 fonts in a one-page document, strip a fixed background-and-marker pattern from a
 * page, and fold many loaded layers into one composed page in bounded batches. Caller arrays are
 * copied before use, and every native document is opened and closed while holding the shared Gate
 * lock. The methods that touch PDFium take that lock themselves.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Numerics;
using System.Text;
using JalriZa.Core;

namespace JalriZa.Engine;

public static partial class Pdfium
{
    /// <summary>
    /// Returns one PDF holding the selected pages in selection order. Every snapshot must load with
    /// its declared page count, and every selected page must be unrotated with a bounding box of
    /// exactly 0,0 to width,height, within 0.01.
    /// </summary>
    internal static byte[] AssembleOfficeDocument(OfficeDocumentPDF[] snapshots, OfficeDocumentPageReference[] selections, double width, double height, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        // Limits are checked before any copy: 1 to 1000 snapshots and selections, a page size from
        // 1 to 14400 on each side, and at most 16777216 snapshot bytes in total.
        if (snapshots.Length > 1000 || snapshots.Length == 0 || selections.Length > 1000 || selections.Length == 0 || !double.IsFinite(width + height) || width < 1 || height < 1 || width > 14400 || height > 14400 || snapshots.Any(x => x.Data.Length == 0 || x.Pages < 1 || x.Pages > 1000) || snapshots.Sum(x => x.Data.LongLength) > 16777216) throw OfficePreviewComposition.Invalid();
        // The work runs on private copies, and the checks are repeated on those copies, so the
        // arrays the caller holds cannot alter the bytes that get loaded.
        snapshots = snapshots.Select(x => new OfficeDocumentPDF((byte[])x.Data.Clone(), x.Fingerprint, x.Pages)).ToArray();
        selections = selections.ToArray();
        if (snapshots.Any(x => x.Data.Length == 0 || x.Pages < 1 || x.Pages > 1000) || selections.Any(x => x.Snapshot >= snapshots.Length)) throw OfficePreviewComposition.Invalid();
        // An identity request uses one snapshot and selects its pages 0..n-1 in order. For
        // example, a 3-page snapshot with selections (0,0), (0,1), (0,2) qualifies. Its pages are
        // still validated, but nothing is imported.
        bool whole = snapshots.Length == 1 && snapshots[0].Pages == selections.Length && selections.Select((x, index) => x.Snapshot == 0 && x.Page == index).All(x => x);
        lock (Gate)
        {
            var loaded = new List<LoadedDocument>();
            // This empty document receives the imported pages. It is closed in the finally block
            // along with every loaded snapshot.
            var output = Native.FPDF_CreateNewDocument();
            if (output == IntPtr.Zero) throw OfficePreviewComposition.Invalid();
            try
            {
                // Snapshots are loaded from read-only streams, and loading stops at the first one
                // whose real page count differs from its declared count.
                foreach (var snapshot in snapshots) { var document = new LoadedDocument(new MemoryStream(snapshot.Data, false), null); loaded.Add(document); if (Native.FPDF_GetPageCount((nint)document) != snapshot.Pages) throw OfficePreviewComposition.Invalid(); }
                foreach (var selection in selections)
                {
                    token.ThrowIfCancellationRequested();
                    var document = loaded[selection.Snapshot]; var count = Native.FPDF_GetPageCount((nint)document);
                    if (count is < 1 or > 1000 || selection.Page >= count) throw OfficePreviewComposition.Invalid();
                    var page = Page((nint)document, selection.Page); try { if (Native.FPDFPage_GetRotation(page) != 0 || Native.FPDF_GetPageBoundingBox(page, out var b) == 0 || Math.Abs(b.Left) > 0.01 || Math.Abs(b.Bottom) > 0.01 || Math.Abs(b.Right - width) > 0.01 || Math.Abs(b.Top - height) > 0.01) throw OfficePreviewComposition.Invalid(); } finally { Native.FPDF_ClosePage(page); }
                    // PDFium takes a 1-based page-range string, so page 0 becomes "1". Passing the
                    // current page count as the insert index appends the page to the end.
                    if (!whole && Native.FPDF_ImportPages(output, (nint)document, (selection.Page + 1).ToString(CultureInfo.InvariantCulture), Native.FPDF_GetPageCount(output)) == 0) throw OfficePreviewComposition.Invalid();
                }
                token.ThrowIfCancellationRequested();
                // This returns the cloned bytes, so the caller never receives its own array back.
                if (whole) return snapshots[0].Data;
                // A short page count after the imports means some import was dropped, so the saved
                // document would not match the selection.
                if (Native.FPDF_GetPageCount(output) != selections.Length) throw OfficePreviewComposition.Invalid();
                using var destination = new OfficePreviewOutput(); SaveCopy(output, destination, token); token.ThrowIfCancellationRequested(); return destination.ToArray();
            }
            finally { Native.FPDF_CloseDocument(output); foreach (var document in loaded) document.Dispose(); }
        }
    }

    /// <summary>
    /// Gives every glyph-carrying Type 3 font that shares its base font name and
    /// resource key with another font on the single page a unique base font name.
    /// The input is returned unchanged when no such font is found.
    /// </summary>
    private static byte[] NamespaceOfficeLayerFonts(byte[] input, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        using var source = new MemoryStream(input, false);
        using var document = global::PdfSharp.Pdf.IO.PdfReader.Open(source, global::PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify);
        if (document.PageCount != 1 || document.SecuritySettings.IsEncrypted) throw OfficePreviewComposition.Invalid();
        var fonts = new List<(global::PdfSharp.Pdf.PdfDictionary Dictionary, string BaseFont, string Key, bool HasGlyphs)>();
        // Reference equality counts the same dictionary object only once, even when it is reached
        // from several resource dictionaries.
        var seenFonts = new HashSet<global::PdfSharp.Pdf.PdfDictionary>(ReferenceEqualityComparer.Instance);
        var visited = new HashSet<global::PdfSharp.Pdf.PdfDictionary>(ReferenceEqualityComparer.Instance);

        // Follows indirect references for at most 33 hops. A chain that is still a reference after
        // that resolves to null, so reference cycles cannot loop forever.
        global::PdfSharp.Pdf.PdfItem? Resolve(global::PdfSharp.Pdf.PdfItem? item)
        {
            for (var i = 0; i <= 32 && item is global::PdfSharp.Pdf.Advanced.PdfReference r; i++) {
                item = r.Value;
            }
            return item is global::PdfSharp.Pdf.Advanced.PdfReference ? null : item;
        }
        void Visit(global::PdfSharp.Pdf.PdfDictionary resources, int depth)
        {
            token.ThrowIfCancellationRequested();
            // Visiting the same resource dictionary twice, nesting deeper than 64, or exceeding
            // the logical object limit all reject the document. None of them is skipped.
            if (depth > 64 || visited.Count > CorpusLimits.MaximumLogicalObjects || !visited.Add(resources)) throw OfficePreviewComposition.Invalid();
            global::PdfSharp.Pdf.PdfDictionary? fontResource = Resolve(resources.Elements["/Font"]) as global::PdfSharp.Pdf.PdfDictionary;
            if (fontResource is not null) {
                // A font resource dictionary that carries /BBox, /V or /Decode is treated as
                // abnormal, and none of its fonts are collected.
                var normalResource = !fontResource.Elements.ContainsKey("/BBox") && !fontResource.Elements.ContainsKey("/V") & !fontResource.Elements.ContainsKey("/Decode");
                // A font is collected only if it is a non-stream /Font with /Subtype /Type3 and a
                // non-empty /BaseFont without a hyphen. Its /CharProcs must lack /N, and every
                // glyph in it must resolve to a stream. The tuple's last flag is true when any of
                // /Encoding, /Widths, /LastChar or /DescendantFonts is present.
                foreach (var pair in fontResource.Elements)
                    if (Resolve(pair.Value) is global::PdfSharp.Pdf.PdfDictionary font && AddUnique(seenFonts, font) && fontResource.Elements.ContainsKey(pair.Key) && normalResource && font.Stream is null && font.Elements["/Type"] is global::PdfSharp.Pdf.PdfName f && f.Value == "/Font" && font.Elements["/Subtype"] is global::PdfSharp.Pdf.PdfName t && t.Value == "/Type3" && font.Elements["/BaseFont"] is global::PdfSharp.Pdf.PdfName b && !string.IsNullOrEmpty(b.Value) && b.Value.IndexOf('-') < 0 && font.Elements["/CharProcs"] is global::PdfSharp.Pdf.PdfDictionary glyphs && !glyphs.Elements.ContainsKey("/N") && glyphs.Elements.Values.Select(Resolve).All(x => x is global::PdfSharp.Pdf.PdfDictionary g && g.Stream is not null)) {
                        fonts.Add((font, b.Value, pair.Key, font.Elements["/Encoding"] is not null || font.Elements["/Widths"] is not null || font.Elements["/LastChar"] is not null || font.Elements["/DescendantFonts"] is not null));
                    }
            }
            global::PdfSharp.Pdf.PdfDictionary? xobjects = Resolve(resources.Elements["/XObject"]) as global::PdfSharp.Pdf.PdfDictionary;
            // Form XObjects carry their own resources, so fonts nested in forms are collected
            // through recursion.
            if (xobjects is not null) foreach (var item in xobjects.Elements.Values) if (Resolve(item) is global::PdfSharp.Pdf.PdfDictionary x && x.Elements["/Subtype"] is global::PdfSharp.Pdf.PdfName s && s.Value == "/Form" && Resolve(x.Elements["/Resources"]) is global::PdfSharp.Pdf.PdfDictionary children) Visit(children, depth + 1);
        }
        // Resources may be inherited, so the walk climbs /Parent links until it finds the first
        // /Resources. It rejects loops or more than 64 levels.
        var pageSeen = new HashSet<global::PdfSharp.Pdf.PdfDictionary>(ReferenceEqualityComparer.Instance); global::PdfSharp.Pdf.PdfDictionary? pageDictionary = document.Pages[0];
        while (pageDictionary is not null)
        {
            if (!pageSeen.Add(pageDictionary) || pageSeen.Count > 64) throw OfficePreviewComposition.Invalid();
            if (Resolve(pageDictionary.Elements["/Resources"]) is global::PdfSharp.Pdf.PdfDictionary resources) { Visit(resources, 0); break; }
            pageDictionary = Resolve(pageDictionary.Elements["/Parent"]) as global::PdfSharp.Pdf.PdfDictionary;
        }
        // A clash is two or more collected fonts with the same base font name and the same
        // resource key.
        var globalReuse = fonts.GroupBy(v => (v.BaseFont, v.Key)).Where(g => g.Count() > 1).ToArray();
        // More than one font without the flag inside a single clash group rejects the document.
        if (globalReuse.Any(g => g.Count(v => !v.HasGlyphs) > 1)) throw OfficePreviewComposition.Invalid();
        var shared = globalReuse.SelectMany(g => g.Where(v => v.HasGlyphs)).ToArray();
        if (shared.Length == 0) return input;
        var used = fonts.Select(v => v.Key).ToHashSet(StringComparer.Ordinal); var number = 0;
        // Names are the resource key plus a counter, for example "/F1" becomes
        // "/F1-JalriZaPrivate1". The do loop skips any name already used as a key. The hyphen also
        // keeps a renamed font out of the filter above.
        foreach (var item in shared) { token.ThrowIfCancellationRequested(); string replacement; do replacement = item.Key + "-JalriZaPrivate" + (++number).ToString(CultureInfo.InvariantCulture); while (!used.Add(replacement)); item.Dictionary.Elements.SetName("/BaseFont", replacement); }
        // Only changed documents are saved again. The unchanged case already returned the original
        // array.
        using var output = new OfficePreviewOutput(); document.Save(output, false); token.ThrowIfCancellationRequested(); return output.ToArray();
    }

    /// <summary>
    /// Removes up to two leading page-sized white rectangles and the blue and red
    /// marker rectangles in the top-left corner that follow them, then regenerates
    /// the page content. Any other layout is rejected.
    /// </summary>
    private static void RemoveOfficeGeneratedMatte(IntPtr page, double width, double height, CancellationToken token)
    {
        // Checks that a page object is an opaque filled path with exactly the given RGB colour and
        // alpha 255, with no stroke, an identity matrix and no clip paths. It must be a closed
        // axis-aligned rectangle whose bounds lie within 0.08 of l, hi, r, t.
        static bool Rectangle(IntPtr obj, double l, double hi, double r, double t, uint red, uint green, uint blue)
        {
            uint cr, cg, cb, ca;
            if (obj == IntPtr.Zero || Native.FPDFPageObj_GetType(obj) != 2 || Native.FPDFPageObj_HasTransparency(obj) != 0 || Native.FPDFPageObj_GetFillColor(obj, out cr, out cg, out cb, out ca) == 0 || cr != red || cg != green || cb != blue || ca != 255 || Native.FPDFPath_GetDrawMode(obj, out var fill, out var stroke) == 0 || fill is not (1 or 2) || stroke != 0) return false;
            if (Native.FPDFPageObj_GetMatrix(obj, out var matrix) == 0 || Math.Abs(matrix.A - 1) > 0.000001 || Math.Abs(matrix.D - 1) > 0.000001 || new[] { matrix.B, matrix.C, matrix.E, matrix.F }.Any(v => !float.IsFinite(v) || Math.Abs(v) > 0.000001) || !float.IsFinite(matrix.A) || !float.IsFinite(matrix.D)) return false;
            var clip = Native.FPDFPageObj_GetClipPath(obj);
            if (clip != IntPtr.Zero) { var clipped = Native.FPDFClipPath_CountPaths(clip); if (clipped is not (-1 or 0)) return false; }
            var count = Native.FPDFPath_CountSegments(obj);
            if (count is not (5 or 6)) return false;
            var points = new List<(double X, double Y)>();
            // Segment type 2 is PDFium's move-to and 0 is line-to, so the path must be one move
            // followed by straight lines. Only the last segment may carry the close flag.
            for (var i = 0; i < count; i++) { var segment = Native.FPDFPath_GetPathSegment(obj, i); if (segment == IntPtr.Zero || Native.FPDFPathSegment_GetType(segment) != (i == 0 ? 2 : 0) || (Native.FPDFPathSegment_GetClose(segment) != 0) != (i == count - 1) || Native.FPDFPathSegment_GetPoint(segment, out var x, out var y) == 0 || !float.IsFinite(x) || !float.IsFinite(y)) return false; points.Add((x, y)); }
            var (startX, startY) = points[0]; var (endX, endY) = points[^1]; if (startX != endX || startY != endY) return false;
            var minX = points.Min(p => p.X); var minY = points.Min(p => p.Y); var maxX = points.Max(p => p.X); var maxY = points.Max(p => p.Y);
            if (Math.Abs(minX - l) > 0.08 || Math.Abs(minY - hi) > 0.08 || Math.Abs(maxX - r) > 0.08 || Math.Abs(maxY - t) > 0.08) return false;
            var perimeter = 0.0; var area = 0.0;
            // Each step must be horizontal or vertical. The shoelace sum accumulates twice the
            // signed area. For 0,0 to w,0 to w,h to 0,h to 0,0, the perimeter is 2(w+h) and
            // |area|/2 is w·h, which matches a true rectangle.
            for (var i = 1; i < count; i++) { var (ax, ay) = points[i - 1]; var (bx, by) = points[i]; if (Math.Abs(ax - bx) > 0.00001 && Math.Abs(ay - by) > 0.00001) return false; perimeter += Math.Abs(ax - bx) + Math.Abs(ay - by); area += ax * by - bx * ay; }
            return Math.Abs(perimeter - 2 * (maxX - minX + maxY - minY)) < 0.0001 && Math.Abs(Math.Abs(area) / 2 - (maxX - minX) * (maxY - minY)) < 0.001;
        }
        // The smallest accepted page keeps the markers inside it: the red marker reaches x=15, and
        // with height 10 the markers start at y=3.
        if (width < 16 || height < 10) throw OfficePreviewComposition.Invalid();
        // index ends as the number of leading full-page white rectangles, 0, 1 or 2.
        var count = Native.FPDFPage_CountObjects(page); var index = 0; while (index < 2 && index < count && Rectangle(Native.FPDFPage_GetObject(page, index), 0, 0, width, height, 255, 255, 255)) index++;
        // The two objects right after the white rectangles must be the blue marker and then the
        // red marker, with no other object between them.
        if (count < index + 2 || !Rectangle(Native.FPDFPage_GetObject(page, index), 2, height - 7, 5, height - 2, 12, 87, 163) || !Rectangle(Native.FPDFPage_GetObject(page, index + 1), 8, height - 7, 15, height - 3, 201, 37, 91)) throw OfficePreviewComposition.Invalid();
        token.ThrowIfCancellationRequested();
        // Object 0 is removed each time because every removal shifts the rest down. After removal
        // the page no longer owns the object, so it is destroyed here.
        for (var i = 0; i < index + 2; i++) { var obj = Native.FPDFPage_GetObject(page, 0); if (Native.FPDFPage_RemoveObject(page, obj) == 0) throw OfficePreviewComposition.Invalid(); Native.FPDFPageObj_Destroy(obj); }
        // Without regenerating, the removals would not reach the page's content stream.
        if (Native.FPDFPage_GenerateContent(page) == 0) throw OfficePreviewComposition.Invalid();
    }

    /// <summary>
    /// Returns the text lines of one page, after confirming the bytes hash to the fingerprint and
    /// the page matches the given width, height, zero rotation and origin-anchored bounding box.
    /// </summary>
    internal static TextLine[] OfficeNativeText(byte[] data, string fingerprint, int pages, int index, double width, double height, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        if (data.Length is > 16777216 or 0 || pages is < 1 or > 1000 || index < 0 || index >= pages || !double.IsFinite(width + height) || width is < 1 or > 14400 || height is < 1 or > 14400) throw OfficePreviewComposition.Invalid();
        // Hashing the clone ensures the verified bytes are exactly the bytes PDFium loads.
        data = (byte[])data.Clone();
        if (Recovery.Hash(data) != fingerprint) throw OfficePreviewComposition.Invalid();
        lock (Gate)
        {
            using var document = new LoadedDocument(new MemoryStream(data, false), null);
            if (Native.FPDF_GetPageCount((nint)document) != pages) throw OfficePreviewComposition.Invalid();
            var page = Page((nint)document, index);
            try { if (Math.Abs(Native.FPDF_GetPageWidthF(page) - width) > 0.01 || Math.Abs(Native.FPDF_GetPageHeightF(page) - height) > 0.01 || Native.FPDFPage_GetRotation(page) != 0 || Native.FPDF_GetPageBoundingBox(page, out var b) == 0 || Math.Abs(b.Left) > 0.01 || Math.Abs(b.Bottom) > 0.01 || Math.Abs(b.Right - width) > 0.01 || Math.Abs(b.Top - height) > 0.01) throw OfficePreviewComposition.Invalid(); } finally { Native.FPDF_ClosePage(page); }
            var lines = ReadTextLoaded(document, index, false, null, token).ToArray();
            token.ThrowIfCancellationRequested();
            return lines;
        }
    }

    /// <summary>
    /// Loads the layers one at a time and composes them into a single page. Whenever
    /// 32 layers are pending or the next layer would exceed the byte limit, the pending
    /// layers are first folded into one composed layer.
    /// </summary>
    internal static async Task<byte[]> ComposeOfficePageLayers(double width, double height, int layerCount, Func<int, CancellationToken, Task<OfficePreviewLayer>> load, CancellationToken token = default)
    {
        // Wraps a layer array with the target size and a version computed from those same layers.
        OfficePreviewComposition Composition(OfficePreviewLayer[] layers) => new(OfficePreviewComposition.VersionFor(layers), width, height, layers);
        if (layerCount < 1 || layerCount > 10000) throw OfficePreviewComposition.Invalid();
        var pending = new List<OfficePreviewLayer>(); long bytes = 0;
        for (var index = 0; index < layerCount; index++)
        {
            token.ThrowIfCancellationRequested();
            var item = await load(index, token);
            if (item?.Data == null || item.Matrix == null) throw OfficePreviewComposition.Invalid();
            // Deep copies keep the loader from changing data, matrix or text block IDs after
            // validation.
            var copy = item with { Data = (byte[])item.Data.Clone(), Matrix = (double[])item.Matrix.Clone(), TextBlockIDs = item.TextBlockIDs == null ? null : (int[])item.TextBlockIDs.Clone() };
            // Each layer is validated alone before it can join a batch, so a bad layer fails at
            // its own index.
            Composition(new[] { copy }).Validate();
            // Folding happens when 32 layers are pending or the new layer would push the pending
            // total past 16777216 bytes. For example, the 33rd layer folds layers 1 to 32 into a
            // single layer before it is added.
            if (pending.Count > 0 && (pending.Count == 32 || bytes + copy.Data.Length > 16777216))
            {
                var composed = ComposeOfficePreview(Composition(pending.ToArray()), token);
                // The folded result re-enters the batch as one layer with the identity matrix
                // 1,0,0,1,0,0.
                pending = new List<OfficePreviewLayer>(1) { new OfficePreviewLayer(composed.Data, composed.Fingerprint, new double[] { 1, 0, 0, 1, 0, 0 }, 0, 0, null) };
                bytes = composed.Data.Length;
            }
            // Even after folding, the composed bytes plus the new layer must fit the limit,
            // otherwise the whole composition is rejected.
            if (bytes + copy.Data.Length > 16777216) throw OfficePreviewComposition.Invalid();
            pending.Add(copy); bytes += copy.Data.Length;
        }
        // The final composition covers whatever is still pending, which always holds at least one
        // layer.
        token.ThrowIfCancellationRequested(); return ComposeOfficePreview(Composition(pending.ToArray()), token).Data;
    }
}
