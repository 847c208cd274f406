/*
 * Renders PDF pages to RGBA pixels and compares two documents page by page, either as a whole or
 * for one manually chosen page pair, and inspects a page's content streams so that `RequiresOCR`
 * can report true or false. `Compare` fingerprints both files, renders every page once to get a
 * signature per page, aligns the two signature lists, and renders again only for the paired pages
 * whose alignment is not exact. Both public comparison methods check the fingerprints again after
 * their work, so a result never describes files that changed while it ran. `PdfVisualContent`
 * walks content, forms, patterns and annotation appearances. It shares budgets for operators,
 * streams and decoded bytes across the whole walk.
 */
using System.IO.Compression;
using JalriZa.Core;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;

namespace JalriZa.Engine;

public static class PdfVisualComparison
{
    /// <summary>
    /// Renders one zero-based page and swaps the first and third byte of every four-byte pixel, so
    /// the BGRA-ordered raster becomes RGBA in place, with the page size carried alongside.
    /// </summary>
    public static ComparisonPixels Pixels(string source, int page, int maxEdge, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var raster = Pdfium.Render(source, page, maxEdge);
        var bytes = raster.Bgra;
        for (var index = 0; index < bytes.Length; index += 4)
        {
            // Checks cancellation once every 65,536 bytes, which is every 16,384 pixels, rather
            // than once per pixel.
            if (index % 65_536 == 0) token.ThrowIfCancellationRequested();
            (bytes[index], bytes[index + 2]) = (bytes[index + 2], bytes[index]);
        }
        return new(raster.Width, raster.Height, raster.PageWidth, raster.PageHeight, bytes);
    }

    /// <summary>
    /// Opens the file read-only and refuses encrypted files, files that forbid content extraction,
    /// and files with no pages or with more than 5000 pages; valid page indices are then 0 to count
    /// minus 1.
    /// </summary>
    static int Count(string source)
    {
        using var document = PdfReader.Open(source, PdfDocumentOpenMode.Import);
        if (document.SecuritySettings.IsEncrypted || !document.SecuritySettings.PermitExtractContent ||
            document.PageCount < 1 || document.PageCount > 5000)
            throw new InvalidDataException("請先解除PDF保護，一次最多比較5000頁。");
        return document.PageCount;
    }

    public static async Task<VisualPairComparison> ComparePair(string before, string after,
        VisualPairRequest request, CancellationToken token)
    {
        request.Validate();
        token.ThrowIfCancellationRequested();
        if (!Path.GetExtension(before).Equals(".pdf", StringComparison.OrdinalIgnoreCase) ||
            !Path.GetExtension(after).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("請選擇兩份 PDF。");
        // Fails if either file no longer matches the fingerprint stored in the request. The same
        // check after rendering ensures the returned difference belongs to those exact files.
        await EnsureSources();
        // Pages are zero-based, so a page equal to the count is rejected; for a 10-page file the
        // highest allowed index is 9.
        if (request.BeforePage >= Count(before) || request.AfterPage >= Count(after))
            throw new InvalidDataException("無法讀取人工配對頁面。");
        var difference = VisualComparison.Compare(Pixels(before, request.BeforePage, request.MaxEdge, token),
            Pixels(after, request.AfterPage, request.MaxEdge, token), new(request.BeforePage, request.AfterPage, "manual"),
            request.Threshold, token);
        await EnsureSources();
        return new(request, difference);

        async Task EnsureSources()
        {
            if (await LocalStore.Fingerprint(before, token) != request.BeforeFingerprint ||
                await LocalStore.Fingerprint(after, token) != request.AfterFingerprint)
                throw new IOException("來源已變更，請重新比較整份文件。");
        }
    }

    public static async Task<VisualComparisonResult> Compare(string before, string after,
        CancellationToken token, int maxEdge = 1200, int threshold = 8, Action<WorkerProgress>? progress = null)
    {
        if (!Path.GetExtension(before).Equals(".pdf", StringComparison.OrdinalIgnoreCase) ||
            !Path.GetExtension(after).Equals(".pdf", StringComparison.OrdinalIgnoreCase) ||
            maxEdge is < 256 or > 2048 || threshold is < 0 or > 64)
            throw new InvalidDataException("視覺比較參數無效。");
        var hashA = await LocalStore.Fingerprint(before, token);
        var hashB = await LocalStore.Fingerprint(after, token);
        var countA = Count(before);
        var countB = Count(after);
        var signaturesA = new List<string>();
        var signaturesB = new List<string>();
        // Holds the pixel area of each before-page, indexed by page, and is reused as the size
        // figure when an exact pair skips rendering.
        var dimensions = new List<int>();
        for (var index = 0; index < countA; index++)
        {
            var pixels = Pixels(before, index, maxEdge, token);
            signaturesA.Add(pixels.Signature());
            dimensions.Add(pixels.Width * pixels.Height);
            // The first phase reports against countA + countB steps; for 3 and 4 pages it counts 1
            // to 7 of 7, with before-pages first.
            progress?.Invoke(new("讀取頁面外觀", index + 1, countA + countB, 0));
        }
        for (var index = 0; index < countB; index++)
        {
            signaturesB.Add(Pixels(after, index, maxEdge, token).Signature());
            progress?.Invoke(new("讀取頁面外觀", countA + index + 1, countA + countB, 0));
        }
        var pairs = VisualComparison.Align(signaturesA.ToArray(), signaturesB.ToArray(), token);
        var pages = new List<VisualPageDifference>();
        for (var index = 0; index < pairs.Length; index++)
        {
            token.ThrowIfCancellationRequested();
            var pair = pairs[index];
            if (pair.Before is { } beforeIndex && pair.After is { } afterIndex)
            {
                // An exact alignment means the signatures matched, so the pages are not rendered a
                // second time and the pair is recorded as an unchanged preview with no regions.
                if (pair.Alignment == "exact")
                    pages.Add(new(pair, "same-preview", 0, dimensions[beforeIndex], false,
                        Array.Empty<double[]>()));
                else
                    pages.Add(VisualComparison.Compare(Pixels(before, beforeIndex, maxEdge, token),
                        Pixels(after, afterIndex, maxEdge, token), pair, threshold, token));
            }
            else pages.Add(new(pair, pair.Alignment == "unpaired" ? "unpaired" :
                pair.Before is null ? "inserted" : "deleted", null, null, false,
                [[0, 0, 1, 1]]));
            progress?.Invoke(new("比較對應頁面", index + 1, pairs.Length, 0));
        }
        if (await LocalStore.Fingerprint(before, token) != hashA ||
            await LocalStore.Fingerprint(after, token) != hashB)
            throw new IOException("比較期間來源已變更，請重試。");
        return new(1, hashA, hashB, countA, countB, maxEdge, threshold, [.. pages]);
    }
}

/// <summary>
/// Each instance is used for one page scan, because its counters and recursion set are budgets
/// shared across every stream reached from that page.
/// </summary>
internal sealed class PdfVisualContent(CancellationToken token)
{
    int operations, streams;
    long decodedBytes;
    /// <summary>
    /// Holds the streams currently being walked, compared by reference, so that a form or pattern
    /// which draws itself is caught as a cycle.
    /// </summary>
    readonly HashSet<PdfDictionary> active = new(ReferenceEqualityComparer.Instance);

    static PdfItem? Value(PdfItem? item) => item is PdfReference reference ? reference.Value : item;
    static PdfDictionary? Dictionary(PdfItem? item) => Value(item) as PdfDictionary;

    /// <summary>
    /// Returns true for Type3 text, images, soft masks, non-shading patterns, visible text in
    /// annotation appearances, and anything malformed or over budget. Every exception except
    /// cancellation and out-of-memory also yields true, including an out-of-range page index.
    /// </summary>
    internal static bool RequiresOCR(string path, int page, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        try
        {
            using var document = PdfReader.Open(path, PdfDocumentOpenMode.Import);
            var scanner = new PdfVisualContent(token);
            var contentPage = document.Pages[page];
            var resources = scanner.PageResources(contentPage);
            return scanner.Operations(scanner.PageContent(contentPage), resources, 0, false, false) ||
                scanner.Annotations(contentPage);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception exception) when (exception is not OutOfMemoryException) { return true; }
    }

    /// <summary>
    /// Follows /Parent links for at most 32 levels to find inherited /Resources, and returns null
    /// when no level has any.
    /// </summary>
    PdfDictionary? PageResources(PdfDictionary page)
    {
        for (var depth = 0; depth < 32; depth++)
        {
            token.ThrowIfCancellationRequested();
            if (page.Elements.GetDictionary("/Resources") is { } resources) return resources;
            if (page.Elements.GetDictionary("/Parent") is not { } parent) return null;
            page = parent;
        }
        throw new InvalidDataException("PDF resource inheritance exceeds limit.");
    }

    byte[] Bytes(PdfDictionary stream)
    {
        token.ThrowIfCancellationRequested();
        // The inflate limit is the smaller of 16 MiB and what remains of the 64 MiB total; after
        // 60 MiB have been decoded, a stream may inflate to only 4 MiB.
        if (++streams > 4096 || stream.Stream is null || stream.Stream.Value.Length > 16 << 20 ||
            !InflatesWithin(stream, Math.Min(16 << 20, (64L << 20) - decodedBytes)))
            throw new InvalidDataException("PDF stream limit.");
        var bytes = stream.Stream.UnfilteredValue;
        decodedBytes += bytes.Length;
        // Checked again after PDFsharp decodes, because filters other than Flate are not measured
        // beforehand.
        if (bytes.Length > 16 << 20 || decodedBytes > 64L << 20) throw new InvalidDataException("PDF decoded stream limit.");
        return bytes;
    }

    // A FlateDecode stream is inflated first only as far as the limit, so one that expands to
    // gigabytes is refused before PDFsharp decodes it whole. Data that is not zlib is left to
    // PDFsharp.
    internal static bool InflatesWithin(PdfDictionary stream, long limit)
    {
        var filter = Value(stream.Elements["/Filter"]);
        // Only the first filter in a filter array is considered, so a chain is measured at the
        // output of its first stage.
        if (filter is PdfArray filters) filter = filters.Elements.Count > 0 ? Value(filters.Elements[0]) : null;
        if (filter is not PdfName { Value: "/FlateDecode" or "/Fl" }) return true;
        using var inflate = new ZLibStream(new MemoryStream(stream.Stream!.Value), CompressionMode.Decompress);
        var buffer = new byte[81920]; long total = 0;
        try { for (int count; (count = inflate.Read(buffer)) > 0;) if ((total += count) > limit) return false; }
        catch (InvalidDataException) { }
        return true;
    }

    CSequence PageContent(PdfDictionary page)
    {
        var contents = Value(page.Elements["/Contents"]);
        // A page without content yields an empty sequence, which the scan treats as plain.
        if (contents is null || contents is PdfNull) return [];
        using var combined = new MemoryStream();
        PdfItem[] parts = contents is PdfArray array ? array.Elements.Cast<PdfItem>().ToArray() : [contents];
        if (parts.Length > 4096) throw new InvalidDataException("PDF content count limit.");
        foreach (var part in parts)
        {
            var stream = Dictionary(part) ?? throw new InvalidDataException("PDF content missing.");
            // A newline follows each part so that tokens at the end of one stream and the start of
            // the next do not merge.
            combined.Write(Bytes(stream)); combined.WriteByte(0x0a);
        }
        return ContentReader.ReadContent(combined.ToArray());
    }

    bool Stream(PdfDictionary stream, PdfDictionary? parent, int depth, bool type3, bool appearance)
    {
        // Deeper than 32 levels, or a stream already on the active path, counts as true; the
        // removal in finally lets the same form be drawn again from sibling calls.
        if (depth > 32 || !active.Add(stream)) return true;
        try
        {
            // A form without its own resources uses the caller's resources; patterns pass null, so
            // they can see only their own.
            var resources = stream.Elements.GetDictionary("/Resources") ?? parent;
            return Operations(ContentReader.ReadContent(Bytes(stream)), resources, depth, type3, appearance);
        }
        finally
        {
            active.Remove(stream);
        }
    }

    /// <summary>
    /// A text operand counts as visible only if it is a non-empty string or an array holding one;
    /// numeric kerning entries alone do not count.
    /// </summary>
    static bool Nonempty(CObject item) => item switch
    {
        CString text => text.Value.Length > 0,
        CArray array => array.Any(Nonempty),
        _ => false,
    };

    bool Operations(CSequence content, PdfDictionary? resources, int depth, bool type3, bool appearance)
    {
        // Saves the Type3 flag on q and restores it on Q, so a font chosen inside a q...Q block
        // ends with that block. A Q without a matching q returns true.
        Stack<bool> saved = new();
        foreach (var item in content)
        {
            token.ThrowIfCancellationRequested();
            // Stops with true after 200,000 operators across the whole scan, or when an item is
            // not an operator.
            if (++operations > 200_000 || item is not COperator op) return true;
            var operands = op.Operands;
            switch (op.OpCode.Name)
            {
                case "q": saved.Push(type3); break;
                case "Q": if (!saved.TryPop(out type3)) return true; break;
                case "Tf":
                    if (operands.Count != 2 || operands[0] is not CName fontName ||
                        Named("/Font", fontName.Name, resources) is not { } font) return true;
                    type3 = font.Elements.GetName("/Subtype") == "/Type3";
                    break;
                case "gs":
                    if (operands.Count != 1 || operands[0] is not CName gsName ||
                        Named("/ExtGState", gsName.Name, resources) is not { } graphics) return true;
                    var graphicsFont = Value(graphics.Elements["/Font"]);
                    if (graphicsFont is not null)
                    {
                        if (graphicsFont is not PdfArray fontArray || fontArray.Elements.Count != 2 ||
                            Dictionary(fontArray.Elements[0]) is not { } embedded) return true;
                        type3 = embedded.Elements.GetName("/Subtype") == "/Type3";
                    }
                    var mask = Value(graphics.Elements["/SMask"]);
                    // Any soft mask other than /None returns true.
                    if (mask is not null && mask is not PdfNull && mask.ToString() != "/None") return true;
                    break;
                case "Tj": case "TJ": case "\"": case "'":
                    // Text is allowed unless the current font is Type3 or the stream is an
                    // annotation appearance; text with no operands also returns true.
                    if ((type3 || appearance) && (operands.Count == 0 || Nonempty(operands.Last())))
                        return true;
                    break;
                case "Do":
                    if (operands.Count != 1 || operands[0] is not CName xobjectName ||
                        Named("/XObject", xobjectName.Name, resources) is not { } xobject) return true;
                    var subtype = xobject.Elements.GetName("/Subtype");
                    // Images return true, and so does any XObject that is not a form; forms are
                    // scanned one level deeper, with the current Type3 state.
                    if (subtype == "/Image" || subtype != "/Form" || Stream(xobject, resources, depth + 1, type3, appearance))
                        return true;
                    break;
                case "scn": case "SCN":
                    if (operands.LastOrDefault() is CName patternName)
                    {
                        if (Named("/Pattern", patternName.Name, resources) is not { } pattern) return true;
                        var pattern_type = pattern.Elements.GetInteger("/PatternType");
                        // Shading patterns (type 2) pass; tiling patterns (type 1) are scanned as
                        // streams; any other type returns true.
                        if (pattern_type != 2 && (pattern_type != 1 || Stream(pattern, null, depth + 1, type3, appearance))) return true;
                    }
                    break;
                // Inline images return true.
                case "BI": case "EI": case "ID": return true;
            }
        }
        return false;
    }

    bool Annotations(PdfDictionary page)
    {
        if (page.Elements.GetArray("/Annots") is not { } annotations) return false;
        if (annotations.Elements.Count > 10_000) return true;
        foreach (var item in annotations.Elements)
        {
            token.ThrowIfCancellationRequested();
            if (Dictionary(item) is not { } annotation) return true;
            var flags = annotation.Elements.GetInteger("/F");
            // Skips annotations with the Hidden flag (2), and those with NoView (32) but without
            // Print (4).
            if ((flags & 0x2) != 0 || ((flags & 0x20) != 0 && (flags & 0x4) == 0)) continue;
            if (annotation.Elements.GetDictionary("/AP") is not { } appearances)
            {
                // Without an appearance dictionary, widgets and free-text annotations return true
                // and other subtypes are skipped.
                if (annotation.Elements.GetName("/Subtype") is "/Widget" or "/FreeText") return true;
                continue;
            }
            if (appearances.Elements.GetDictionary("/N") is not { } normal) return true;
            if (normal.Stream is null)
            {
                // When /N holds appearance states rather than a stream, the state named by /AS is
                // used; a missing state returns true.
                if (normal.Elements.GetDictionary(annotation.Elements.GetName("/AS")) is not { Stream: not null } state) return true;
                normal = state;
            }
            // Appearance streams are scanned in appearance mode, so any visible text in them
            // returns true.
            if (Stream(normal, null, 0, false, true)) return true;
        }
        return false;
    }

    /// <summary>
    /// Looks up one entry under a resource category, such as a font name under /Font, and gives
    /// null when either level is missing.
    /// </summary>
    static PdfDictionary? Named(string category, string name, PdfDictionary? resources)
        => resources?.Elements.GetDictionary(category)?.Elements.GetDictionary(name);
}
