/*
 * Adds text lines to a PDF page as embedded-font content objects, resolves named destinations to
 * page indexes, collects paint quads of given colors from a single-page document, and rewrites a
 * single-page document's content through an OfficeLayerFilter. Every PDFium call here runs inside
 * the shared Gate lock. Where a fingerprint is passed, it must equal Recovery.Hash of the input
 * before the PDFium document is loaded. Text insertion first checks the input and the font's glyph
 * coverage with SkiaSharp, then edits and saves the page. It reloads the saved bytes and compares
 * inventories and per-line geometry, so a copy is returned only when the re-read result matches
 * what was written.
 */
using JalriZa.Core;
using System.Text.RegularExpressions;
using SK = SkiaSharp;

namespace JalriZa.Engine;

public static partial class Pdfium
{
    /// <summary>
    /// Returns the saved bytes, the input and output hashes, the page index, the font hash, and
    /// each inserted line's object index and display box. Blank lines create no object but still
    /// take a line pitch, so later lines keep their spacing. Every failure throws
    /// InvalidDataException and no copy is returned.
    /// </summary>
    public static PdfContentTextInsertion InsertContentText(byte[] pdf, string fingerprint, int pageIndex, string text,
        Box bounds, byte[] fontData, PdfContentTextStyle? style = null, CancellationToken token = default)
    {
        var input = ContentSource(pdf, token);
        // The hash of the resolved source must equal the caller's fingerprint, so a changed
        // original is rejected before any editing.
        string before = Recovery.Hash(input);
        if (before != fingerprint)
            throw new InvalidDataException("原件已變更，請重新選取文字位置。");
        ContentImageBoundsRequired(bounds);
        style ??= new PdfContentTextStyle(18, 0, 0, 0, 1.25f);
        if (!float.IsFinite(style.Size) || style.Size is < 4 or > 288 ||
            !float.IsFinite(style.LineSpacing) || style.LineSpacing is < 1 or > 3)
            throw new InvalidDataException("字級須介於4至288點，行距須介於1至3倍。");
        if (text == null || text.Length is 0 or > 8000)
            throw new InvalidDataException("請輸入1至8000字元。");
        // CRLF and lone CR both become LF, so "a\r\nb\rc" splits into three lines.
        string normalized = text.Replace("\r\n", "\n").Replace('\r', '\n');
        if (normalized.Any(c => char.IsControl(c) && c != '\n') || string.IsNullOrWhiteSpace(normalized))
            throw new InvalidDataException("文字包含控制字元或沒有可見內容。");
        // Little-endian UTF-16 with no byte-order mark and throwOnInvalidBytes set; the discarded
        // GetBytes call makes an unpaired surrogate throw here, before any PDF work.
        var encoding = new System.Text.UnicodeEncoding(false, false, true);
        encoding.GetBytes(normalized);
        // The 128-line limit counts blank lines too.
        string[] lines = normalized.Split('\n');
        if (lines.Length > 128)
            throw new InvalidDataException("新增文字最多128行。");
        // The first four bytes must be the TrueType sfnt version 00 01 00 00, and 12 bytes is the
        // size of the sfnt offset table, so other font formats are refused.
        if (fontData == null || fontData.Length is < 12 or > 33_554_432 ||
            !fontData.AsSpan(0, 4).SequenceEqual(new byte[] { 0, 1, 0, 0 }))
            throw new InvalidDataException("請提供可嵌入的TrueType字型，最大32 MB。");
        // One private copy feeds both the glyph check and embedding, so later changes to the
        // caller's array cannot make them differ.
        byte[] font = (byte[])fontData.Clone();
        using (var fontSource = SK.SKData.CreateCopy(font))
        using (var face = SK.SKTypeface.FromData(fontSource) ?? throw new InvalidDataException("無法讀取指定字型。"))
        using (var skFont = new SK.SKFont(face, style.Size, 1, 0))
        {
            foreach (string line in lines)
            {
                token.ThrowIfCancellationRequested();
                // Coverage is checked line by line before Gate is taken, so a missing glyph fails
                // without opening the document.
                if (!skFont.ContainsGlyphs(line))
                    throw new InvalidDataException("指定字型缺少部分文字，請更換字型；未以空白或方框代替。");
            }
        }
        lock (Gate)
        {
            token.ThrowIfCancellationRequested();
            using var source = new LoadedDocument(new MemoryStream(input, false));
            ContentPermissions(source.Handle);
            using var embedded = new ContentFont(source.Handle, font);
            // At the chosen size, ascent must be positive and descent zero or negative; their
            // difference is one line's height, used for fitting and pitch.
            if (Native.FPDFFont_GetAscent(embedded.Handle, style.Size, out float ascent) == 0 ||
                Native.FPDFFont_GetDescent(embedded.Handle, style.Size, out float descent) == 0 ||
                !float.IsFinite(ascent) || !float.IsFinite(descent) || ascent <= 0 || descent > 0 ||
                ascent - descent <= 0)
                throw new InvalidDataException("字型行高無法核對。");
            // Inventory of the untouched page, compared after saving to prove that existing text
            // and other objects survived.
            PdfContentTextInventory original = ContentInventory(source.Handle, before, pageIndex, token);
            nint page = Page(source.Handle, pageIndex);
            var inserted = new List<(int Object, string Text, TextMatrix Matrix, Box Visible)>();
            try
            {
                // E+C, F+D is where this matrix sends the unit square's (0,1) corner, which the
                // placement below treats as the block's top-left anchor.
                TextMatrix image = ContentImageMatrix(page, bounds);
                // Lengths of the matrix columns give the box width (boxWidth) and height (boxHeight) in
                // text-space units. Dividing by them below leaves unit direction vectors, so
                // rotated boxes still work.
                double boxWidth = Math.Sqrt((double)image.A * image.A + (double)image.B * image.B);
                double boxHeight = Math.Sqrt((double)image.C * image.C + (double)image.D * image.D);
                double xAxisX = image.A / boxWidth;
                double xAxisY = image.B / boxWidth;
                double yAxisX = image.C / boxHeight;
                double yAxisY = image.D / boxHeight;
                // Pitch is the ascent-to-descent height times the spacing factor; ascent 14.4 and
                // descent -3.6 at spacing 1.25 give 22.5.
                double line = (ascent - descent) * style.LineSpacing;
                // The block needs n-1 pitches plus one ascent-to-descent height. Example: 3 lines,
                // pitch 22.5, height 18 need 63 units, so the box height must be at least that,
                // within 0.001.
                if ((lines.Length - 1) * line + ascent - descent > boxHeight + 0.001)
                    throw new InvalidDataException("文字超出指定高度，請加大文字框、減少行數或調整字級。");
                for (int index = 0; index < lines.Length; index++)
                {
                    token.ThrowIfCancellationRequested();
                    string row = lines[index];
                    if (string.IsNullOrWhiteSpace(row))
                        continue;
                    // The new object stays owned here until it is inserted; the finally block
                    // destroys it if any check fails first.
                    nint created = Native.FPDFPageObj_CreateTextObj(source.Handle, embedded.Handle, style.Size);
                    if (created == 0)
                        throw new InvalidDataException("無法建立PDF文字。");
                    try
                    {
                        // Text is passed as null-terminated UTF-16LE. Bounds are read before a
                        // matrix is set, so l is the ink's left offset and r - l its width in text
                        // units.
                        if (Native.FPDFText_SetText(created, encoding.GetBytes(row + "\0")) == 0 ||
                            Native.FPDFPageObj_GetBounds(created, out float l, out float b, out float r, out float t) == 0 ||
                            new[] { l, b, r, t }.Any(v => !float.IsFinite(v)) || t <= b || r <= l)
                            throw new InvalidDataException("文字範圍無法核對。");
                        if (r - l > boxWidth + 0.001)
                            throw new InvalidDataException("文字超出指定寬度，請換行、加大文字框或調整字級。");
                        // y is the distance from the box top to this row's baseline: one ascent
                        // for row 0, plus one pitch per later row. With ascent 14.4 and pitch
                        // 22.5, row 2 sits 59.4 below the top.
                        double y = ascent + index * line;
                        // Unit box axes keep glyphs unscaled by the box. The translation puts the
                        // ink's left edge l on the box's left edge and the baseline y below the
                        // anchor (E+C, F+D).
                        var test = new TextMatrix
                        {
                            A = (float)xAxisX,
                            B = (float)xAxisY,
                            C = (float)yAxisX,
                            D = (float)yAxisY,
                            E = (float)(image.E + image.C - xAxisX * l - yAxisX * y),
                            F = (float)(image.F + image.D - xAxisY * l - yAxisY * y),
                        };
                        if (Native.FPDFPageObj_SetMatrix(created, ref test) == 0 ||
                            Native.FPDFPageObj_SetFillColor(created, style.Red, style.Green, style.Blue, 255) == 0)
                            throw new InvalidDataException("無法套用文字位置或顏色。");
                        // The placed object's display bounds must lie inside the requested box;
                        // they are kept to compare with the reloaded page.
                        Box ink = ContentObjectDisplayBounds(page, created);
                        ContentTextInside(bounds, ink);
                        // Appending at the current object count puts the new object last, and that
                        // index is what the reload check looks up.
                        int inserted_index = Native.FPDFPage_CountObjects(page);
                        nint ownership = created;
                        // Clearing created before insertion hands the handle over, so the finally
                        // block will not destroy an object the page now holds.
                        created = 0;
                        if (Native.FPDFPage_InsertObjectAtIndex(page, ownership, (nuint)inserted_index) == 0)
                            throw new InvalidDataException("無法插入PDF文字。");
                        inserted.Add((inserted_index, row, test, ink));
                    }
                    finally
                    {
                        if (created != 0)
                            Native.FPDFPageObj_Destroy(created);
                    }
                }
                // Regenerating the content stream makes the added objects part of the saved file;
                // the page is closed in finally either way.
                if (Native.FPDFPage_GenerateContent(page) == 0)
                    throw new InvalidDataException("無法儲存新增文字。");
            }
            finally
            {
                Native.FPDF_ClosePage(page);
            }

            using var saved = new MemoryStream();
            // The saved bytes are hashed and reopened as a separate document, so every later check
            // reads back exactly what will be returned.
            SaveCopy(source.Handle, saved, token);
            byte[] output = saved.ToArray();
            string outputHash = Recovery.Hash(output);
            using var after = new LoadedDocument(new MemoryStream(output, false));
            PdfContentTextInventory inventory = ContentInventory(after.Handle, outputHash, pageIndex, token);
            // The reload must keep the page count and the count of other objects, add exactly one
            // text entry per inserted row, and keep every original text entry at the same object
            // index with the same text.
            if (inventory.Pages != original.Pages || inventory.OtherObjects != original.OtherObjects ||
                inventory.Text.Length != original.Text.Length + inserted.Count ||
                original.Text.Any(t => !inventory.Text.Any(a =>
                    a.Object == t.Object && a.Text == t.Text)))
                throw new InvalidDataException("新增後的原文字或頁面結構無法核對，未交付副本。");
            var result = new List<PdfInsertedTextLine>();
            nint verified = Page(after.Handle, pageIndex);
            try
            {
                foreach (var item in inserted)
                {
                    token.ThrowIfCancellationRequested();
                    int insertedObject = item.Object;
                    nint current = Native.FPDFPage_GetObject(verified, insertedObject);
                    // SingleOrDefault yields null when no entry has that index, and a null entry
                    // fails the text comparison.
                    var observed = inventory.Text.SingleOrDefault(t => t.Object == insertedObject);
                    // The read-back text is compared with the row after space runs are collapsed;
                    // matrix, font size and the RGBA fill must also match what was set.
                    if (observed?.Text != ContentReadableSpaces(item.Text) || current == nint.Zero ||
                        Native.FPDFPageObj_GetMatrix(current, out TextMatrix actual) == 0 ||
                        !ContentImageMatrixMatches(item.Matrix, actual) ||
                        Native.FPDFTextObj_GetFontSize(current, out float actualSize) == 0 ||
                        Math.Abs(actualSize - style.Size) > 0.001 ||
                        Native.FPDFPageObj_GetFillColor(current, out uint red, out uint green, out uint blue, out uint alpha) == 0 ||
                        red != style.Red || green != style.Green || blue != style.Blue || alpha != 255)
                        throw new InvalidDataException("新增文字有缺字、位置或樣式差異，未交付副本。");
                    Box ink = ContentObjectDisplayBounds(verified, current);
                    ContentTextInside(bounds, ink);
                    // Display bounds after reload must match those measured before saving, within
                    // 0.000005 on position and size.
                    if (new[] { ink.X - item.Visible.X, ink.Y - item.Visible.Y,
                        ink.Width - item.Visible.Width, ink.Height - item.Visible.Height }.Any(
                        delta => Math.Abs(delta) > 0.000005))
                        throw new InvalidDataException("新增文字的筆畫位置或間距改變，未交付副本。");
                    result.Add(new PdfInsertedTextLine(insertedObject, item.Text, ink));
                }
            }
            finally
            {
                Native.FPDF_ClosePage(verified);
            }
            token.ThrowIfCancellationRequested();
            return new PdfContentTextInsertion(output, before, outputHash, [pageIndex],
                Recovery.Hash(font), result.ToArray());
        }
    }

    /// <summary>
    /// Reduces each run of two or more spaces to one, so "a   b" becomes "a b", to compare an
    /// inserted row with text read from the saved page.
    /// </summary>
    private static string ContentReadableSpaces(string text) =>
        Regex.Replace(text, " {2,}", " ");

    private static void ContentTextInside(Box frame, Box ink)
    {
        // Fails if the ink box is invalid or extends past any side of the frame by more than
        // 0.000005; touching an edge is allowed.
        if (!ink.Valid || ink.X < frame.X - 0.000005 || ink.Y < frame.Y - 0.000005 ||
            ink.X + ink.Width > frame.X + frame.Width + 0.000005 ||
            ink.Y + ink.Height > frame.Y + frame.Height + 0.000005)
            throw new InvalidDataException("文字筆畫超出指定範圍，請加大文字框或更換字型。");
    }

    /// <summary>
    /// Maps the four corners of the object's bounds with ContentImageDisplayPoint and returns their
    /// axis-aligned envelope. Corners mapped to x 10..50 and y 20..30 give Box(10, 20, 40, 10).
    /// </summary>
    private static Box ContentObjectDisplayBounds(nint page, nint obj)
    {
        if (Native.FPDFPageObj_GetBounds(obj, out float left, out float bottom,
                out float right, out float top) == 0 ||
            new[] { left, bottom, right, top }.Any(v => !float.IsFinite(v)) || right <= left || top <= bottom)
            throw new InvalidDataException("PDF文字範圍無效。");
        var points = new[]
        {
            ContentImageDisplayPoint(page, left, bottom), ContentImageDisplayPoint(page, left, top),
            ContentImageDisplayPoint(page, right, bottom), ContentImageDisplayPoint(page, right, top),
        };
        double x = points.Min(p => p.X), y = points.Min(p => p.Y);
        return new Box(x, y, points.Max(p => p.X) - x, points.Max(p => p.Y) - y);
    }

    /// <summary>
    /// Resolves each name to a page index, in order. Returns null for 0 or over 2000 names,
    /// duplicates, an unknown name, an out-of-range page, a first destination not on page 0, or a
    /// page lower than the one before. Equal pages pass, so 0,0,3 is accepted while 0,2,1 and 1,2
    /// are not.
    /// </summary>
    internal static int[]? NamedDestinations(string path, IReadOnlyList<string> names)
    {
        int count = names.Count;
        if (count is < 1 or > 2000 || names.Distinct(StringComparer.Ordinal).Count() != names.Count)
            return null;
        lock (Gate)
        {
            using var document = Open(path);
            int pages = Native.FPDF_GetPageCount(document.Handle);
            var pageIndexes = new List<int>();
            foreach (string name in names)
            {
                nint destination = Native.FPDF_GetNamedDestByName(document.Handle, name);
                if (destination == 0) return null;
                int page = Native.FPDFDest_GetDestPageIndex(document.Handle, destination);
                if (page < 0 || page >= pages || (pageIndexes.Count == 0 ? page != 0 : page < pageIndexes[^1])) return null;
                pageIndexes.Add(page);
            }
            return pageIndexes.ToArray();
        }
    }

    /// <summary>
    /// Returns the page size and the quads that OfficeCellPaint collects for the given RGB colors.
    /// Any size, hash, page-count or geometry failure throws PowerPointTableGeometry.Invalid.
    /// </summary>
    internal static OfficeCellPaintInventory ReadOfficeCellPaint(byte[] data, string fingerprint,
        IReadOnlySet<uint> colors, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        if (data.Length is 0 or > 16_777_216 || colors.Count is 0 or > 20_000)
            throw PowerPointTableGeometry.Invalid();
        // Both inputs are copied before the hash and color checks, so the caller cannot change
        // them between the checks and the read.
        data = (byte[])data.Clone();
        colors = colors.ToHashSet();
        // Colors are 24-bit RGB values, so anything above 0xFFFFFF is rejected.
        if (Recovery.Hash(data) != fingerprint || colors.Any(v => v > 0xFFFFFF))
            throw PowerPointTableGeometry.Invalid();
        lock (Gate)
        {
            using var document = new LoadedDocument(new MemoryStream(data, false));
            if (Native.FPDF_GetPageCount(document.Handle) != 1)
                throw PowerPointTableGeometry.Invalid();
            nint page = Page(document.Handle, 0);
            try
            {
                double width = Native.FPDF_GetPageWidthF(page);
                double height = Native.FPDF_GetPageHeightF(page);
                // Only an unrotated page without annotations is accepted. It must be 1 to 14,400
                // units on each side, with a bounding box starting at the origin and spanning the
                // whole page within 0.01.
                if (double.IsFinite(width + height) is false ||
                    width is < 1 or > 14_400 || height is < 1 or > 14_400 ||
                    Native.FPDFPage_GetRotation(page) != 0 || Native.FPDFPage_GetAnnotCount(page) != 0 ||
                    Native.FPDF_GetPageBoundingBox(page, out var box) == 0 ||
                    Math.Abs(box.Left) > 0.01 || Math.Abs(box.Bottom) > 0.01 ||
                    Math.Abs(box.Right - width) > 0.01 || Math.Abs(box.Top - height) > 0.01)
                    throw PowerPointTableGeometry.Invalid();
                var result = new List<OfficePaintQuad>();
                // The same TableWalk, holding the result list, the 200,000 budget and the color
                // set, is passed by ref to every top-level call.
                var state = new TableWalk { result = result, budget = 200_000, colors = colors };
                int total = Native.FPDFPage_CountObjects(page);
                if (total < 0 || total > state.budget) throw PowerPointTableGeometry.Invalid();
                // Each top-level object starts its walk from TableMatrix.Identity.
                for (int i = 0; i < total; i++)
                    OfficeCellPaint(Native.FPDFPage_GetObject(page, i), TableMatrix.Identity,
                        [], false, 0, ref state);
                return new OfficeCellPaintInventory(fingerprint, width, height, result.ToArray());
            }
            finally { Native.FPDF_ClosePage(page); }
        }
    }

    /// <summary>
    /// Accepts contents 1 or 2, or 0 only with a block marker. It joins the content streams of a
    /// single unencrypted page, runs them through OfficeLayerFilter, and saves the page with one
    /// new content stream and any replacement resources.
    /// </summary>
    private static byte[] FilterOfficeLayerContent(byte[] input, int contents, CancellationToken token,
        int[]? selectedBlocks = null, string? blockMarker = null)
    {
        if (contents is not (1 or 2) && (contents != 0 || blockMarker == null))
            throw OfficePreviewComposition.Invalid();
        using var source = new MemoryStream(input, false);
        using var document = PdfSharp.Pdf.IO.PdfReader.Open(source, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify);
        if (document.PageCount != 1 || document.SecuritySettings.IsEncrypted)
            throw OfficePreviewComposition.Invalid();
        // scoped is set when either selected blocks or a marker is given, and resourcePrefix gets
        // a fresh GUID on each call.
        var layer = new OfficeLayerFilter
        {
            token = token,
            blockMarker = blockMarker,
            contents = contents,
            document = document,
            operations = 0,
            blockCount = 0,
            formCount = 0,
            decoded = 0,
            scoped = selectedBlocks != null || blockMarker != null,
            selected = selectedBlocks?.ToHashSet(),
            resourcePrefix = "/RLPreview" + Guid.NewGuid().ToString("N"),
            active = new HashSet<PdfSharp.Pdf.PdfDictionary>(ReferenceEqualityComparer.Instance),
            forms = new Dictionary<(PdfSharp.Pdf.PdfDictionary, PdfSharp.Pdf.PdfDictionary), PdfSharp.Pdf.PdfDictionary>(),
        };
        var page = document.Pages[0];
        PdfSharp.Pdf.PdfDictionary? resources = null;
        PdfSharp.Pdf.PdfDictionary? node = page;
        // Resources can be inherited, so the walk climbs /Parent links until a /Resources
        // dictionary is found. It throws once depth passes 32, and resources stays null if none
        // exists.
        for (int depth = 0; node != null; depth++)
        {
            if (depth > 32) throw OfficePreviewComposition.Invalid();
            resources = node.Elements.GetDictionary("/Resources");
            if (resources != null) break;
            node = node.Elements.GetDictionary("/Parent");
        }
        // /Contents may be a single stream, an array of streams, or absent, which gives no
        // streams.
        PdfSharp.Pdf.PdfItem? contentItem = Resolve(page.Elements["/Contents"]);
        PdfSharp.Pdf.PdfItem[] streams = contentItem is PdfSharp.Pdf.PdfArray array
            ? array.Elements.Cast<PdfSharp.Pdf.PdfItem>().ToArray()
            : contentItem == null ? [] : [contentItem];
        if (streams.Length > 4096)
            throw OfficePreviewComposition.Invalid();
        using var combined = new MemoryStream();
        foreach (var item in streams)
        {
            if (Resolve(item) is not PdfSharp.Pdf.PdfDictionary stream)
                throw OfficePreviewComposition.Invalid();
            // The newline after each stream stops the last token of one stream from merging with
            // the first token of the next.
            combined.Write(layer.ReadContent(stream));
            combined.WriteByte((byte)'\n');
        }
        var (filtered, filteredResources) = layer.Filter(combined.ToArray(), resources, 0);
        // Every requested block index must have been met during filtering; IsMissingBlock decides
        // this for each one.
        if (layer.selected != null && layer.selected.Any(layer.IsMissingBlock))
            throw OfficePreviewComposition.Invalid();
        var replacement = new PdfSharp.Pdf.PdfDictionary(document);
        // The filtered bytes become one new stream object that replaces every previous content
        // reference.
        replacement.CreateStream(filtered);
        document.Internals.AddObject(replacement);
        page.Elements["/Contents"] = replacement.Reference;
        if (filteredResources != null)
            page.Elements["/Resources"] = filteredResources;
        using var output = new OfficePreviewOutput();
        document.Save(output, false);
        // Cancellation is checked again after saving, so a cancelled call returns no bytes.
        token.ThrowIfCancellationRequested();
        return output.ToArray();
    }
}
