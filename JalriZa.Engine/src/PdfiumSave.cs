/*
 * Isolates one page of an in-memory PDF as its own single-page file and returns it with its text
 * blocks and visibility data, after checking the input against a fingerprint. PDFium extracts the
 * page; PdfSharp then inspects its annotations and strips them only when each one is a borderless
 * link without an appearance stream, rejecting the page otherwise. The returned bytes are hashed
 * again so the text and visibility readers are keyed to the page actually returned. A separate
 * helper counts pages of prepared content PDFs within fixed limits.
 */
using JalriZa.Core;

namespace JalriZa.Engine;

public static partial class Pdfium
{
    public static OfficePageVisibilityResult ReadOfficePageVisibility(
        byte[] source, string fingerprint, int pages, int index,
        CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        checked
        {
            // Accepted inputs are 1 to 134,217,728 bytes, 1–2000 pages, and a zero-based index
            // below pages.
            if (source is null || source.Length > 128 * 1024 * 1024 || source.Length == 0
                || pages is < 1 or > 2000
                || index < 0 || index >= pages)
                throw OfficePreviewComposition.Invalid();
        }
        // Only the copy is hashed and parsed, so later changes the caller makes to its own array
        // cannot differ from what was checked.
        source = (byte[])source.Clone();
        if (Recovery.Hash(source) != fingerprint)
            throw OfficePreviewComposition.Invalid();
        byte[] pageBytes;
        string sourcePdf;
        lock (Gate)
        {
            using var original = new LoadedDocument(new MemoryStream(source, false));
            // The declared page count must match the document exactly, not merely bound the index.
            if (Native.FPDF_GetPageCount(original) != pages)
                throw OfficePreviewComposition.Invalid();
            var filtered = Native.FPDF_CreateNewDocument();
            if (filtered == IntPtr.Zero)
                throw OfficePreviewComposition.Invalid();
            try
            {
                // Only page index+1 (one-based) is imported, at position 0, and the result must
                // hold exactly one page.
                if (Native.FPDF_ImportPages(filtered, original, (index + 1)
                    .ToString(System.Globalization.CultureInfo.InvariantCulture), 0) == 0
                    || Native.FPDF_GetPageCount(filtered) != 1)
                    throw OfficePreviewComposition.Invalid();
                using var copy = new OfficePreviewOutput();
                SaveCopy(filtered, copy, token);
                pageBytes = copy.ToArray();
            }
            finally { Native.FPDF_CloseDocument(filtered); }
        }
        // The using covers the whole if below; when the page has no annotations, the PDFium output
        // is returned unchanged.
        using (var filteredPdf = PdfSharp.Pdf.IO.PdfReader.Open(new MemoryStream(pageBytes, false),
            PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify))
        if (filteredPdf.Pages[0].Elements.GetArray("/Annots") is { Elements.Count: > 0 } annotations)
        {
            checked { if (annotations.Elements.Count > 20_000) throw OfficePreviewComposition.Invalid(); }
            foreach (var item in annotations.Elements)
            {
                token.ThrowIfCancellationRequested();
                // Any entry that is not a link dictionary, or that carries its own /AP appearance,
                // rejects the page.
                if (Resolve(item) is not PdfSharp.Pdf.PdfDictionary annotation
                    || annotation.Elements.GetName("/Subtype") != "/Link"
                    || annotation.Elements.ContainsKey("/AP"))
                    throw InvalidOfficeVisibility();
                var border = annotation.Elements.GetArray("/Border");
                var borderStyle = annotation.Elements.GetDictionary("/BS");
                // A /BS width takes precedence; without /BS, the third /Border element (the width)
                // must be 0, and a missing or short array is rejected because the PDF default
                // border is visible.
                if (borderStyle is not null)
                {
                    if (borderStyle.Elements.ContainsKey("/W") is false
                        || Number(borderStyle.Elements["/W"]) != 0)
                        throw InvalidOfficeVisibility();
                }
                else if (border is null || border.Elements.Count < 3
                    || Number(border.Elements[2]) != 0)
                    throw InvalidOfficeVisibility();
            }
            // Every annotation passed, so all of them are removed and the page is re-serialised.
            filteredPdf.Pages[0].Elements.Remove("/Annots");
            using var cleanOutput = new OfficePreviewOutput();
            filteredPdf.Save(cleanOutput, closeStream: false);
            pageBytes = cleanOutput.ToArray();
        }
        // The hash is recomputed because pageBytes may have been rewritten above.
        sourcePdf = Recovery.Hash(pageBytes);
        var text = ReadOfficePreviewTextBlocks(pageBytes, sourcePdf, token);
        var visibility = ReadOfficePreviewVisibility(pageBytes, sourcePdf, token);
        token.ThrowIfCancellationRequested();
        return new OfficePageVisibilityResult(1, fingerprint, pages, index, pageBytes, text, visibility);
    }

    /// <summary>
    /// Shared rejection raised for annotations that the visibility check cannot accept.
    /// </summary>
    internal static InvalidDataException InvalidOfficeVisibility() => new(
        "\u6b64\u8655\u6587\u5b57\u88ab\u8986\u84cb\u6216\u7121\u6cd5\u78ba\u8a8d\u756b\u9762\u4f4d\u7f6e\uff0c\u8acb\u5f9e\u539f\u6587\u6e05\u55ae\u8655\u7406\u3002");

    internal static int ContentPageCount(byte[] pdf, CancellationToken token)
    {
        var source = ContentSource(pdf, token);
        lock (Gate)
        {
            token.ThrowIfCancellationRequested();
            using var document = new LoadedDocument(new MemoryStream(source, false));
            ContentPermissions(document);
            var pages = Native.FPDF_GetPageCount(document);
            // Counts outside 1–100,000 are treated as malformed.
            if (pages is < 1 or > 100_000) throw new InvalidDataException("PDF頁數無效。");
            return pages;
        }
    }
}
