/*
 * Reads PDFs into line-level text units for comparison, and serves page previews and per-glyph
 * geometry for one compared page. Every entry point checks the file's fingerprint before it works
 * and again afterwards, so it returns a result only if the file matched the same fingerprint both
 * times. Each one opens the PDF with PdfSharp in import mode just to reject encrypted files and
 * files that forbid content extraction, then reads pages through Pdfium by path. Compare reads
 * both files with Read, diffs them with DocumentComparison, and checks both fingerprints again.
 */
using JalriZa.Core;
using PdfSharp.Pdf.IO;

namespace JalriZa.Engine;

public static class PdfComparison
{
    public static async Task<Raster> Preview(string source, string fingerprint, int page, int maxEdge, CancellationToken token)
    {
        // maxEdge must lie in 256 to 4000 inclusive, and a null fingerprint becomes an empty
        // string before the hash check; the upper page bound waits until the page count is known.
        if (!PageTransferSnapshot.HashValid(fingerprint ?? "") || maxEdge < 256 || maxEdge > 4000 || page < 0)
            throw new InvalidDataException("比較預覽參數無效。");
        if (await LocalStore.Fingerprint(source, token) != fingerprint) throw new IOException("來源已變更，請重新比較。");
        token.ThrowIfCancellationRequested();
        // The using disposes the PdfSharp document before Pdfium opens the same path.
        using (var document = PdfReader.Open(source, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import))
            if (document.SecuritySettings.IsEncrypted || !document.SecuritySettings.PermitExtractContent || page >= document.PageCount)
                throw new InvalidDataException("無法讀取比較頁面。");
        var raster = Pdfium.Render(source, page, maxEdge);
        token.ThrowIfCancellationRequested();
        // This second check means a file edited while rendering throws instead of returning an
        // image of the new content under the old fingerprint.
        if (await LocalStore.Fingerprint(source, token) != fingerprint) throw new IOException("來源已變更，請重新比較。");
        return raster;
    }

    public static async Task<ComparisonPageGeometry> Geometry(string source, string fingerprint, int page, CancellationToken token)
    {
        // A page below zero and a changed file raise the same IOException here.
        if (!PageTransferSnapshot.HashValid(fingerprint) || page < 0 || await LocalStore.Fingerprint(source, token) != fingerprint)
            throw new IOException("來源已變更或頁碼無效，請重新比較。");
        using (var document = PdfReader.Open(source, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import))
            if (document.SecuritySettings.IsEncrypted || !document.SecuritySettings.PermitExtractContent || page >= document.PageCount)
                throw new InvalidDataException("無法讀取比較頁面。");
        var lines = new List<ComparisonLineGeometry>();
        foreach (var line in Pdfium.PrintedText(source, page))
        {
            token.ThrowIfCancellationRequested();
            // Trailing line breaks are removed and blank lines skipped, so lines.Count numbers
            // only kept lines: if the second Pdfium line is blank, the third gets index 1.
            var text = line.Text.TrimEnd('\r', '\n');
            if (string.IsNullOrWhiteSpace(text)) continue;
            // Estimated lines carry no glyphs; others keep a glyph only if its span fits in the
            // trimmed text and its bounds are valid, e.g. text length 5 with Start 4, Length 2
            // ends at 6 and is dropped.
            var glyphs = line.Estimated ? Array.Empty<ComparisonGlyph>() : line.Glyphs
                .Where(g => g.Start >= 0 && g.Length > 0 && g.Start + g.Length <= text.Length && g.Bounds.Valid)
                .Select(g => new ComparisonGlyph(g.Start, g.Length, [g.Bounds.X, g.Bounds.Y, g.Bounds.Width, g.Bounds.Height])).ToArray();
            lines.Add(new ComparisonLineGeometry(lines.Count, text, glyphs, line.Estimated));
        }
        if (await LocalStore.Fingerprint(source, token) != fingerprint) throw new IOException("來源已變更，請重新比較。");
        return new ComparisonPageGeometry(fingerprint, page, lines.ToArray());
    }

    public static async Task<ComparisonDocument> Read(string source, CancellationToken token)
    {
        if (!Path.GetExtension(source).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("請選擇 PDF 文件。");
        // This fingerprint is compared again at the end, so the units describe one unchanged file.
        var fingerprint = await LocalStore.Fingerprint(source, token);
        using (var document = PdfReader.Open(source, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import))
            if (document.SecuritySettings.IsEncrypted || !document.SecuritySettings.PermitExtractContent)
                throw new InvalidDataException("請先解除 PDF 保護。");
        var pages = Pdfium.Info(source).Pages;
        if (pages < 1 || pages > 5000) throw new InvalidDataException("一次最多比較5000頁。");
        var units = new List<ComparisonUnit>(); long characters = 0;
        for (int p = 0; p < pages; p++)
        {
            token.ThrowIfCancellationRequested();
            // Sequence restarts on each page and counts only kept lines.
            int sequence = 0;
            foreach (var line in Pdfium.PrintedText(source, p))
            {
                token.ThrowIfCancellationRequested();
                var text = line.Text.TrimEnd('\r', '\n');
                if (string.IsNullOrWhiteSpace(text)) continue;
                characters += text.Length;
                // Both limits run across the whole document and are checked before the unit is
                // added, so at most 100,000 units are kept.
                if (characters > 20_000_000 || units.Count >= 100_000) throw new InvalidDataException("比較文件文字量超過上限。");
                // Invalid line bounds are stored as null rather than as an array.
                units.Add(new ComparisonUnit(p, sequence++, text, line.Bounds.Valid ? [line.Bounds.X, line.Bounds.Y, line.Bounds.Width, line.Bounds.Height] : null, line.Estimated));
            }
        }
        if (await LocalStore.Fingerprint(source, token) != fingerprint) throw new IOException("比較期間文件已變更，請重試。");
        var comparison = new ComparisonDocument(fingerprint, pages, [.. units]);
        comparison.Validate(token);
        return comparison;
    }

    public static async Task<DocumentComparisonResult> Compare(string before, string after, CancellationToken token)
    {
        var left = await Read(before, token); var right = await Read(after, token);
        var result = DocumentComparison.Compare(left, right, token, 2_000_000);
        // Read's own checks come before the diff, so both files are checked again after it.
        if (await LocalStore.Fingerprint(before, token) != left.Fingerprint || await LocalStore.Fingerprint(after, token) != right.Fingerprint)
            throw new IOException("比較期間文件已變更，請重試。");
        return result;
    }
}
