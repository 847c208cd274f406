/*
 * Walks PDFium page objects and PdfSharp dictionaries under depth, count and cycle limits,
 * throwing InvalidDataException when a structure is too deep, cyclic or ambiguous. Several helpers
 * move points between page space and a 0–1 fraction of the rendered page by projecting onto a
 * large square virtual device. Others pull axis-aligned rectangles or parallelograms out of path
 * and clip segments, or repoint form fields at matching widgets. Recursive helpers pass a ref
 * state struct down every level, so its cancellation token, visited sets and counters are shared
 * across the whole walk. LoadedDocument feeds a managed stream to the native loader through a read
 * callback.
 */
using System.IO.Compression;
using System.Xml.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Fonts;
using SkiaSharp;

namespace JalriZa.Engine;

public static partial class Pdfium
{
    /// <summary>
    /// Returns how many text objects under obj are burnable (invisible or transparent) and whether
    /// any kept content was found. A text object gives (1,false) when burnable and (0,true)
    /// otherwise. A form object sums its children, and an empty form gives (0,false).
    /// </summary>
    private static (int Objects, bool Burned) BurnHiddenPageObject(nint obj, int depth, ref HiddenBurnState state)
    {
        state.token.ThrowIfCancellationRequested();
        // visited counts every object in the whole walk, while stack holds only the current
        // recursion path and is emptied in finally, so the same object may appear in sibling
        // branches but not inside itself.
        if (obj == nint.Zero || depth > 32 || ++state.visited > 20000 || !state.stack.Add(obj)) throw new InvalidDataException("PDF隱藏文字結構過深或無效。");
        try
        {
            int type = Native.FPDFPageObj_GetType(obj);
            // In PDFium's object-type constants, 1 is text and 5 is form.
            if (type == 1)
            {
                int mode = Native.FPDFTextObj_GetTextRenderMode(obj);
                // Render modes 0–7 follow the PDF text render modes; an unknown mode or a failed
                // active query means visibility cannot be decided.
                if (mode < 0 || mode > 7 || Native.FPDFPageObj_GetIsActive(obj, out int active) == 0) throw new InvalidDataException("無法判斷PDF文字是否可見。");
                if (mode == 7) throw new InvalidDataException("此頁使用文字裁切效果，尚無法安全更新圖片與隱藏文字。");
                // Mode 3 (neither fill nor stroke) and inactive objects are burnable without
                // checking paint.
                bool burn = mode == 3 || active == 0;
                if (!burn)
                {
                    bool fill = ContentTransparentText(obj, mode);
                    burn = mode <= 2 && fill;
                    // Modes 4–6 add the text to the clip path, so transparent text in those modes
                    // still changes what is drawn.
                    if (mode >= 4 && fill) throw new InvalidDataException("透明文字仍有裁切效果，尚無法安全更新此頁圖片。");
                }
                return burn ? (1, false) : (0, true);
            }
            // Any non-text, non-form object counts as kept visible content.
            if (type != 5) return (0, true);
            int count = Native.FPDFFormObj_CountObjects(obj);
            if (count < 0 || count > 20000) throw new InvalidDataException("PDF表單物件數無效。");
            int burnt = 0; bool preserved = false;
            for (int index = 0; index < count; index++)
            {
                // Children share state and go one level deeper, so the 32-level and 20000-object
                // limits apply to the whole tree.
                var (objects, remains) = BurnHiddenPageObject(Native.FPDFFormObj_GetObject(obj, new CULong((uint)index)), depth + 1, ref state);
                burnt += objects; preserved |= remains;
            }
            // A form holding both burnable text and kept content cannot be split, so it is refused
            // rather than partly changed.
            if (burnt > 0 && preserved) throw new InvalidDataException("此頁把隱藏OCR和可見內容放在同一個內嵌物件，尚無法安全分離；未修改圖片。");
            return (burnt, preserved);
        }
        finally { state.stack.Remove(obj); }
    }
    /// <summary>
    /// Maps a point on the copied image from its old display rectangle to the new bounds by keeping
    /// its relative position, then converts it back to page space. Example: old X .2, Width .4,
    /// image X .4 gives fraction .5; with bounds X .1, Width .2 the new X is .2, which is device
    /// pixel 200000.
    /// </summary>
    private static (double X, double Y) TrackCopiedImageByIdentity(double x, double y, ref ContentMoveState state)
    {
        var image = ContentImageDisplayPoint(state.page, x, y);
        double newX = state.bounds.X + ((image.X - state.old.X) / state.old.Width) * state.bounds.Width, newY = state.bounds.Y + ((image.Y - state.old.Y) / state.old.Height) * state.bounds.Height;
        // The 1,000,000-unit device at rotation 0 turns the 0–1 fraction into integer pixels, so
        // precision is one millionth of the page.
        return Native.FPDF_DeviceToPage(state.page, 0, 0, 1_000_000, 1_000_000, 0, (int)Math.Round(newX * 1_000_000), (int)Math.Round(newY * 1_000_000), out double movedX, out double movedY) != 0
            ? (movedX, movedY) : throw new InvalidDataException("圖片新位置無法轉換。");
    }
    /// <summary>
    /// Compares by element count and by each value's string form under the same key.
    /// </summary>
    internal static bool DictionaryEquals(PdfDictionary left, PdfDictionary right) => left.Elements.Count == right.Elements.Count
        && left.Elements.All(pair => right.Elements[pair.Key]?.ToString() == pair.Value?.ToString());
    /// <summary>
    /// Walks a field array and its /Kids. Each leaf field that is not itself a known widget but has
    /// exactly one content-equal widget is replaced in the array by that widget's reference, and
    /// the pair is recorded in aliases.
    /// </summary>
    private static void RemapShared(PdfArray? fields, int depth, ref ReferenceRemapState state)
    {
        if (fields is null) return;
        if (depth > 64) throw new InvalidDataException("PDF 欄位樹過深。");
        for (int index = 0; index < fields.Elements.Count; index++)
        {
            state.token.ThrowIfCancellationRequested();
            var field = fields.Elements.GetDictionary(index);
            // A field reached twice throws, so shared or cyclic field trees are refused.
            if (field == null || !state.visited.Add(field)) throw new InvalidDataException("PDF 欄位樹無效。");
            var kids = field.Elements.GetArray("/Kids");
            if (kids is { Elements.Count: > 0 }) { RemapShared(kids, depth + 1, ref state); continue; }
            if (state.widgets.Contains(field, ReferenceEqualityComparer.Instance)) continue;
            // Taking two is enough to tell a unique match from an ambiguous one; no match, two
            // matches, or a match with no reference leaves the entry unchanged.
            var matches = state.widgets.Where(w => DictionaryEquals(field, w)).Take(2).ToArray();
            if (matches.Length != 1 || matches[0].Reference is null) continue;
            fields.Elements[index] = matches[0].Reference!;
            state.aliases.Add(field, matches[0]);
        }
    }
    /// <summary>
    /// Returns true only when every leaf under annotations is one of state.widgets and not seen
    /// before. A null entry, a repeat, depth over 64 or an unlisted widget gives false. An empty
    /// array gives true.
    /// </summary>
    private static bool CollectExclusiveSecurityWidgets(PdfArray? annotations, int depth, ref SecurityRemovalScope scope, ref SecurityRemovalState state)
    {
        if (annotations is null || depth > 64) return false;
        foreach (var item in annotations.Elements)
        {
            scope.token.ThrowIfCancellationRequested();
            var widget = (item is PdfReference r ? r.Value : item) as PdfDictionary;
            if (widget == null || !state.seen.Add(widget)) return false;
            var kids = widget.Elements.GetArray("/Kids");
            if (kids is { Elements.Count: > 0 })
            {
                if (CollectExclusiveSecurityWidgets(kids, depth + 1, ref scope, ref state)) continue;
                return false;
            }
            if (!state.widgets.Contains(widget) || !state.covered.Add(widget)) return false;
        }
        return true;
    }
    /// <summary>
    /// Projects the point onto a 100,000-unit device and clamps each axis to 0–1; a point landing
    /// at pixel 150000 becomes 1.
    /// </summary>
    private static (double X, double Y) DisplayToWidgetPoint(double x, double y, ref ClickState state)
    {
        if (Native.FPDF_PageToDevice(state.page, 0, 0, 100_000, 100_000, 0, x, y, out int px, out int py) == 0) throw new InvalidDataException("無法定位表單欄位。");
        return (Math.Clamp(px / 100_000.0, 0, 1), Math.Clamp(py / 100_000.0, 0, 1));
    }

    private static TableMatrix FormObjectMatrix(nint obj)
    {
        // Non-finite or larger than 1e9 matrix entries are refused before they can spread into
        // geometry.
        if (Native.FPDFPageObj_GetMatrix(obj, out var value) == 0
            || new[] { value.A, value.B, value.C, value.D, value.E, value.F }.Any(v => !float.IsFinite(v) || Math.Abs(v) > 1e9))
            throw PowerPointTableGeometry.Invalid();
        return new(value.A, value.B, value.C, value.D, value.E, value.F);
    }
    private static TablePoint GeometrySegmentPoint(nint segment, TableMatrix matrix)
    {
        if (segment == nint.Zero || Native.FPDFPathSegment_GetPoint(segment, out float x, out float y) == 0 || !float.IsFinite(x) || !float.IsFinite(y)) throw PowerPointTableGeometry.Invalid();
        return matrix.Apply(new(x, y));
    }
    /// <summary>
    /// Returns the four corners of a path made of one moveto (type 2) and three to five linetos
    /// (type 0), or null when the path is not a strictly convex parallelogram. Failing point reads
    /// throw instead of returning null.
    /// </summary>
    private static List<TablePoint>? PathPoints(Func<int, nint> segment, int count, TableMatrix matrix)
    {
        if (count is < 4 or > 6) return null;
        var points = new List<TablePoint>();
        for (int index = 0; index < count; index++)
        {
            nint item = segment(index); if (item == nint.Zero) return null;
            if (Native.FPDFPathSegment_GetType(item) != (index == 0 ? 2 : 0)) return null;
            var point = GeometrySegmentPoint(item, matrix);
            // Consecutive duplicates are dropped. Example: (0,0),(1,0),(1,1),(0,1),(0,0) keeps
            // five points, and the closing copy of the first is removed below, leaving four.
            if (points.Count == 0 || points[^1] != point) points.Add(point);
        }
        if (points.Count > 1 && points[0] == points[^1]) points.RemoveAt(points.Count - 1);
        if (points.Count != 4 || points.Any(p => !double.IsFinite(p.X + p.Y) || Math.Abs(p.X) > 1e9 || Math.Abs(p.Y) > 1e9)) return null;
        var signs = Enumerable.Range(0, 4).Select(i => Cross(points[i], points[(i + 1) % 4], points[(i + 2) % 4])).ToArray();
        // All turns must share one nonzero sign, so collinear corners or self-crossing quads are
        // rejected.
        if (signs.Any(v => Math.Abs(v) < 1e-8) || !signs.All(v => Math.Sign(v) == Math.Sign(signs[0]))) return null;
        // Opposite corners of a parallelogram have equal sums; for (0,0),(1,0),(1,1),(0,1),
        // 0+1−1−0 is 0. A tolerance of .02 is allowed.
        if (Math.Abs(points[0].X + points[2].X - points[1].X - points[3].X) > .02 || Math.Abs(points[0].Y + points[2].Y - points[1].Y - points[3].Y) > .02) return null;
        return points;
    }
    /// <summary>
    /// Z component of (b−a)×(c−b); its sign gives the turn direction at b.
    /// </summary>
    private static double Cross(TablePoint a, TablePoint b, TablePoint c) => (b.X - a.X) * (c.Y - b.Y) - (b.Y - a.Y) * (c.X - b.X);
    private static bool Inside(TablePoint p, List<TablePoint> polygon)
    {
        var crosses = Enumerable.Range(0, 4).Select(i =>
        {
            var a = polygon[i]; var b = polygon[(i + 1) % 4]; return (b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X);
        }).ToArray();
        // A point is inside a convex quad when it lies on the same side of every edge. Accepting
        // either sign handles both windings, and the .001 margin counts points on an edge as
        // inside.
        return crosses.All(v => v >= -.001) || crosses.All(v => v <= .001);
    }

    /// <summary>
    /// Resolves one level of indirect reference; any other item is returned unchanged.
    /// </summary>
    internal static PdfItem Unref(PdfItem value) => value is PdfReference r ? r.Value : value;
    internal static PdfItem ResolveReference(PdfItem value) => value is PdfReference r ? r.Value : value;
    /// <summary>
    /// Collects TrueType and Type1 fonts that have a /BaseFont from a resource dictionary and from
    /// the resources of every form XObject reachable from it, noting whether a font file stream is
    /// embedded.
    /// </summary>
    private static void CollectOfficeResourceFonts(PdfDictionary? resources, int depth, ref OfficeFontCollection state)
    {
        state.token.ThrowIfCancellationRequested();
        // Already-visited resources return quietly, so shared dictionaries are scanned once and
        // cycles end.
        if (resources == null || !state.visited.Add(resources)) return;
        if (depth > 64 || state.visited.Count > 10000) throw OfficePreviewComposition.Invalid();
        if (ResolveReference(resources.Elements["/Font"]) is PdfDictionary fonts)
            foreach (var item in fonts.Elements)
            {
                state.token.ThrowIfCancellationRequested();
                // A font entry that is not a dictionary makes the whole collection invalid.
                if (ResolveReference(item.Value) is not PdfDictionary font) throw OfficePreviewComposition.Invalid();
                if (!state.seenFonts.Add(font)) continue;
                string subtype = font.Elements.GetName("/Subtype"), basename = font.Elements.GetName("/BaseFont");
                if (subtype is not ("/TrueType" or "/Type1") || string.IsNullOrEmpty(basename)) continue;
                var descriptor = ResolveReference(font.Elements["/FontDescriptor"]) as PdfDictionary;
                bool attached = descriptor != null && new[] { "/FontFile", "/FontFile2", "/FontFile3" }.Any(key =>
                    ResolveReference(descriptor.Elements[key]) is PdfDictionary file && file.Stream != null);
                string family = basename[1..];
                // A PDF name starts with '/', removed above. A six-letter subset tag is then
                // stripped only for embedded fonts: "/ABCDEFG+Arial" style names with '+' at index
                // 6 drop their first seven characters, leaving "Arial".
                if (attached && family.Length > 7 && family[6] == '+') family = family[7..];
                state.fonts.Add((font, subtype, family, attached));
                if (state.fonts.Count > 10000) throw OfficePreviewComposition.Invalid();
            }
        if (ResolveReference(resources.Elements["/XObject"]) is PdfDictionary objects)
            foreach (var item in objects.Elements)
                if (ResolveReference(item.Value) is PdfDictionary xobject && xobject.Elements.GetName("/Subtype") == "/Form")
                    CollectOfficeResourceFonts(ResolveReference(xobject.Elements["/Resources"]) as PdfDictionary, depth + 1, ref state);
    }
    /// <summary>
    /// Pairs the layers with the page size from state and a version derived from the layers.
    /// </summary>
    private static OfficePreviewComposition Compose(OfficePreviewLayer[] layers, ref OfficePageState state) => new(
        OfficePreviewComposition.VersionFor(layers), state.width, state.height, layers);
    /// <summary>
    /// Maps a page-space point to a fraction of the rendered page through a 1,000,000-unit device.
    /// Non-finite or oversized input is refused before the native call.
    /// </summary>
    private static TablePoint DisplayToPage(TablePoint p, ref EditState state)
    {
        if (!double.IsFinite(p.X) || !double.IsFinite(p.Y) || Math.Abs(p.X) > 1e9 || Math.Abs(p.Y) > 1e9
            || Native.FPDF_PageToDevice(state.page, 0, 0, 1_000_000, 1_000_000, 0, p.X, p.Y, out int x, out int y) == 0) throw TableInvalid();
        return new(x / 1_000_000.0, y / 1_000_000.0);
    }
    private static TableMatrix ObjectMatrix(nint obj)
    {
        if (Native.FPDFPageObj_GetMatrix(obj, out var value) == 0
            || new[] { value.A, value.B, value.C, value.D, value.E, value.F }.Any(v => !float.IsFinite(v) || Math.Abs(v) > 1e9)) throw TableInvalid();
        return new(value.A, value.B, value.C, value.D, value.E, value.F);
    }
    private static TablePoint SegmentPoint(nint segment, TableMatrix transform)
    {
        if (segment == nint.Zero || Native.FPDFPathSegment_GetPoint(segment, out float x, out float y) == 0 || !float.IsFinite(x) || !float.IsFinite(y)) throw TableInvalid();
        return transform.Apply(new(x, y));
    }
    /// <summary>
    /// Narrows prior by each clip path, each of which must be an axis-aligned rectangle in parent's
    /// space; other clip shapes throw.
    /// </summary>
    private static TableRect IntersectClip(nint obj, TableMatrix parent, TableRect prior)
    {
        nint clip = Native.FPDFPageObj_GetClipPath(obj);
        if (clip == nint.Zero) return prior;
        int paths = Native.FPDFClipPath_CountPaths(clip);
        // A count of −1 is treated as no clip.
        if (paths == -1) return prior;
        if (paths is < 0 or > 64) throw TableInvalid();
        for (int p = 0; p < paths; p++)
        {
            int count = Native.FPDFClipPath_CountPathSegments(clip, p);
            if (count is < 4 or > 5) throw TableInvalid();
            var points = new List<TablePoint>();
            for (int s = 0; s < count; s++)
            {
                nint segment = Native.FPDFClipPath_GetPathSegment(clip, p, s);
                if (Native.FPDFPathSegment_GetType(segment) != (s == 0 ? 2 : 0)) throw TableInvalid();
                points.Add(SegmentPoint(segment, parent));
            }
            // A five-segment clip must end where it starts.
            if (points.Count == 5)
            {
                if (points[0] != points[4]) throw TableInvalid();
                points.RemoveAt(4);
            }
            if (points.Distinct().Count() != 4) throw TableInvalid();
            var rect = new TableRect(points.Min(p => p.X), points.Min(p => p.Y), points.Max(p => p.X), points.Max(p => p.Y));
            // An empty rectangle is returned at once, without reading the remaining paths.
            if (rect.Empty) return rect;
            for (int i = 0; i < 4; i++)
            {
                var a = points[i]; var b = points[(i + 1) % 4];
                // Each edge must be horizontal or vertical within 1e-5, so rotated clips are
                // refused.
                if (Math.Abs(a.X - b.X) > .00001 && Math.Abs(a.Y - b.Y) > .00001) throw TableInvalid();
            }
            prior = prior.Intersect(rect);
        }
        return prior;
    }
    /// <summary>
    /// Maps 0–1 to one of 64 buckets: .5 gives 32, while 1.0 gives 64 and is clamped to 63. Values
    /// below 0 give 0.
    /// </summary>
    internal static int Bucket(double x) => Math.Clamp((int)Math.Floor(Math.Clamp(x, 0, 1) * 64), 0, 63);
    private static (double X, double Y) DisplayToPage(double x, double y, ref SelectionState state)
    {
        if (Native.FPDF_PageToDevice(state.page, 0, 0, 1_000_000, 1_000_000, 0, x, y, out int px, out int py) == 0)
            throw new InvalidDataException("無法轉換選字座標。");
        return (px / 1_000_000.0, py / 1_000_000.0);
    }

    /// <summary>
    /// Owns the stream, the read delegate, an unmanaged file-access struct and the document handle.
    /// Dispose closes the document before freeing the struct it reads through.
    /// </summary>
    private sealed class LoadedDocument : IDisposable
    {
        /// <summary>
        /// The delegate is held in a field so it is not collected while native code holds its
        /// function pointer.
        /// </summary>
        private readonly Stream stream; private Delegate? callback; private nint access; private nint document;
        public LoadedDocument(string path, string? password = null) : this(File.OpenRead(path), password) { }
        public LoadedDocument(Stream input, string? password = null)
        {
            stream = input;
            try
            {
                if (OperatingSystem.IsWindows())
                {
                    // The Windows access struct stores a 32-bit length.
                    if (stream.Length > uint.MaxValue) throw new InvalidDataException("PDF 超過本機讀取器的 4 GiB 上限，請先拆分。");
                    callback = new ReadWindows((_,offset,buffer,size)=>Read(offset,buffer,size));
                    AccessWindows windows = new(){Length=(uint)stream.Length,Read=Marshal.GetFunctionPointerForDelegate(callback)};
                    access = Marshal.AllocHGlobal(Marshal.SizeOf<AccessWindows>()); Marshal.StructureToPtr(windows, access, false);
                }
                else
                {
                    callback = new ReadUnix((_,offset,buffer,size)=>Read(offset,buffer,size));
                    AccessUnix unix = new(){Length=(ulong)stream.Length,Read=Marshal.GetFunctionPointerForDelegate(callback)};
                    access = Marshal.AllocHGlobal(Marshal.SizeOf<AccessUnix>()); Marshal.StructureToPtr(unix, access, false);
                }
                document = Native.FPDF_LoadCustomDocument(access, password);
                if (document == nint.Zero) throw new InvalidDataException("無法開啟 PDF，可能損毀或需要密碼。");
            }
            catch { Dispose(); throw; }
        }
        /// <summary>
        /// Native read callback: copies size bytes at offset into the native buffer and returns 1,
        /// or returns 0 on a range failure or any exception. The range is checked against remaining
        /// length, so offset plus size cannot overflow.
        /// </summary>
        private unsafe int Read(ulong offset, nint buffer, ulong size)
        {
            try
            {
                if (size > int.MaxValue || offset > (ulong)stream.Length || size > (ulong)(stream.Length - (long)offset)) return 0;
                // ReadExactly throws on a short read, which the catch turns into 0.
                stream.Position = (long)offset; stream.ReadExactly(new Span<byte>((void*)buffer, (int)size)); return 1;
            }
            catch { return 0; }
        }
        /// <summary>
        /// After Dispose the handle is zero.
        /// </summary>
        public static implicit operator nint(LoadedDocument value) => value.document;
        public nint Handle => document;
        public void Dispose()
        {
            if (document != nint.Zero) { Native.FPDF_CloseDocument(document); document = nint.Zero; }
            if (access != nint.Zero) { Marshal.FreeHGlobal(access); access = nint.Zero; }
            // KeepAlive keeps the delegate reachable until the document using it has been closed.
            stream.Dispose(); GC.KeepAlive(callback); callback = null;
        }
    }
    private sealed record HiddenContentPlan(int[] Objects, int TextCount);
    private sealed class ContentFont : IDisposable
    {
        public nint Handle { get; private set; }
        public ContentFont(nint doc, byte[]? bytes)
        {
            if (bytes == null) return;
            // Font type 2 is TrueType in PDFium's constants, and the final 1 loads it as a CID
            // font. Null bytes leave Handle zero, which makes Dispose a no-op.
            Handle = Native.FPDFText_LoadFont(doc, bytes, (uint)bytes.Length, 2, 1);
            if (Handle == nint.Zero) throw new InvalidDataException("無法載入替換字型。");
        }
        public void Dispose() { if (Handle != nint.Zero) { Native.FPDFFont_Close(Handle); Handle = nint.Zero; } }
    }
    private sealed partial class FormEnvironment : IDisposable
    {
        private readonly nint storage, page; private readonly FindPage find; private readonly CurrentPage current;
        public nint Handle { get; }
    }
}
