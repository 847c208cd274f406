/*
 * Records a comparison's original document and its PDF preview by full path and fingerprint, and
 * Verify re-checks both files against those fingerprints before the comparison is reused.
 */
namespace JalriZa.Core;

/// <summary>比較狀態以技術檔名引用資料，不可相信整個 JSON。</summary>
public record ComparisonSource(string Original, string OriginalFingerprint, string Format, string Pdf, string PdfFingerprint, int Pages, TextExtractionVersion? ExtractionVersion = null)
{
    public bool IsOffice => Format is not "pdf";
    public static readonly string[] Extensions = ["pdf", "docx", "xlsx", "pptx", "odt"];
    public async Task Verify(CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        // Each failed check throws the same IOException: an unsupported extraction version
        // (checked only when one is recorded), a format outside Extensions, a relative path, a
        // page count outside 1 to 5000, or a fingerprint mismatch on either file.
        if (ExtractionVersion is { } version && !TextExtractionVersions.Supports(version, Format) ||
            !Extensions.Contains(Format) || !Path.IsPathFullyQualified(Original) || !Path.IsPathFullyQualified(Pdf) ||
            Pages is < 1 or > 5000 ||
            await LocalStore.Fingerprint(Original, token) != OriginalFingerprint ||
            await LocalStore.Fingerprint(Pdf, token) != PdfFingerprint)
            throw new IOException("原始文件或比較預覽已變更，請重新比較。");
    }
}
