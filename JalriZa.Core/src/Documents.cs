/*
 * Holds three records that check PDF options before use: a page plan that keeps every original
 * page and may add blank or pasted pages; header, footer and watermark markings; and password
 * protection settings. Each record checks itself and throws InvalidDataException with a
 * user-facing message on the first rule it breaks. PdfPageMarkings.Validated also returns a
 * trimmed copy.
 */
using System.Globalization;
using System.Text;

namespace JalriZa.Core;

public record PdfPageArrangement(string Fingerprint, int PageCount, PdfPageArrangementItem[] Pages,
                                  int Version = 1)
{
    /// <summary>The page identity (SourcePage) at a zero-based plan position.</summary>
    public int PageNumber(int index) => Pages[index].SourcePage;
    /// <summary>保留原頁可套用 90 度旋轉；插入頁使用明講的頁面大小。</summary>
    public void Validate()
    {
        CopiedPage[] copies;
        // Each original page must appear exactly once. Non-negative SourcePage values must be
        // below PageCount and carry neither Blank nor Copied, they must all differ, and there must
        // be PageCount of them. A negative SourcePage from -1 to -1 000 000 marks an inserted
        // page. It is either a valid Blank with no Copied (Version 2 or later) or a Copied with no
        // Blank (Version 3 or later). Example: PageCount 3 with SourcePages 0, 2, 1, -1 (blank,
        // Version 2) passes.
        if (Version is < 1 or > 5 || PageCount is < 1 or > 100_000 ||
            Pages == null || Pages.Length < PageCount || Pages.Length > 100_000 ||
            Fingerprint == null || Fingerprint.Length != 64 || !Fingerprint.All(Uri.IsHexDigit) ||
            Pages.Any(x => x == null || x.ClockwiseDegrees is not (0 or 90 or 180 or 270) ||
                           (x.SourcePage >= 0
                               ? x.SourcePage >= PageCount || x.Blank != null || x.Copied != null
                               : x.SourcePage < -1_000_000 ||
                                 ((!(x.Blank?.Valid ?? false) || x.Copied != null || Version < 2) &&
                                  (x.Blank != null || x.Copied == null || Version < 3)))) ||
            (Pages.Select(x => x.SourcePage).Distinct().Count() != Pages.Length ||
             Pages.Count(x => x.SourcePage >= 0) != PageCount))
            throw new InvalidDataException("頁面安排需完整保留原頁身分；插入頁需有獨立識別，旋轉只能為90度倍數。");
        // Pasted pages are checked only after the layout check, so every Copied seen here belongs
        // to a negative SourcePage.
        copies = Pages.Select(x => x.Copied).OfType<CopiedPage>().ToArray();
        PageOutlineReference.ValidateGroups(copies.Select(x => x.Navigation).OfType<PageOutlineReference>());
        foreach (var copiedPage in copies)
        {
            // Navigation needs Version 5 and identity decisions need Version 4; older plans
            // holding them are rejected.
            if (Version < 5 && copiedPage.Navigation != null)
                throw new InvalidDataException("貼入目錄需要新版頁面安排格式。");
            copiedPage.Validate();
            if (Version < 4 && (copiedPage.IdentityDecisions?.Length ?? 0) > 0)
                throw new InvalidDataException("人物對應需要新版頁面安排格式。");
        }
        // Occurrence is compared with ordinal, case-sensitive matching, so two pastes whose
        // strings differ only in case count as different.
        if (copies.Select(x => x.Occurrence).Distinct(StringComparer.Ordinal).Count() != copies.Length)
            throw new InvalidDataException("每次貼上需有獨立頁面識別。");
    }
}

/// <summary>頁首/頁尾/浮水印；印在輸出副本（不改乾淨基底）。</summary>
public sealed record PdfPageMarkings(string Header = "", string Footer = "", string Watermark = "",
    string HeaderAlign = "left", string FooterAlign = "center", string Font = "sans", int Size = 12,
    string Placement = "diagonal", int WatermarkSize = 36, int Opacity = 25)
{
    /// <summary>True when header, footer and watermark are all blank, so there is nothing to stamp.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsEmpty => string.IsNullOrWhiteSpace(Header) && string.IsNullOrWhiteSpace(Footer) && string.IsNullOrWhiteSpace(Watermark);
    public PdfPageMarkings Validated()
    {
        // Each field is limited to one line: no control characters, line or paragraph separators,
        // or format characters. The 160-character limit is counted before trimming, so surrounding
        // spaces count.
        if (new[] { Header, Footer, Watermark }.Any(x => x == null || x.Length > 160 ||
            x.Any(c => char.IsControl(c) || char.GetUnicodeCategory(c) is
                UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator or UnicodeCategory.Format)))
            throw new InvalidDataException("頁面標示限單行，每欄最多 160 字元。");
        // At least one of the three texts must hold something other than whitespace.
        if (string.IsNullOrWhiteSpace(Header) && string.IsNullOrWhiteSpace(Footer) &&
            string.IsNullOrWhiteSpace(Watermark)) throw new InvalidDataException("請填寫頁首、頁尾或浮水印。");
        if (HeaderAlign is not ("left" or "center" or "right") || FooterAlign is not ("left" or "center" or "right") ||
            Placement is not ("diagonal" or "center" or "upper" or "lower") ||
            Font is not ("sans" or "serif" or "mono"))
            throw new InvalidDataException("請確認標示位置與字型。");
        if (Size is < 8 or > 36 || WatermarkSize is < 8 or > 96 || Opacity is < 5 or > 80)
            throw new InvalidDataException("頁緣字級為 8–36，浮水印字級為 8–96，不透明度為 5–80%。");
        // Trimming happens only after every check passes; the original record is left unchanged.
        return this with { Header = Header.Trim(), Footer = Footer.Trim(), Watermark = Watermark.Trim() };
    }
    /// <summary>Markings from a style per part; header and footer share the header's font and size.</summary>
    public static PdfPageMarkings From(string header, string footer, string watermark,
        PageMarkingStyle headerStyle, PageMarkingStyle footerStyle, PageMarkingStyle watermarkStyle) =>
        new(header, footer, watermark, headerStyle.Position, footerStyle.Position, headerStyle.Font, (int)headerStyle.Size,
            watermarkStyle.Position, (int)watermarkStyle.Size, (int)(watermarkStyle.Opacity ?? 25));
    /// <summary>{page}、{pages} → 目前補齊後的頁碼，例如「第 1 / 4 頁」。</summary>
    public static string Expand(string text, int page, int total) =>
        text.Replace("{page}", page.ToString(CultureInfo.InvariantCulture))
            .Replace("{pages}", total.ToString(CultureInfo.InvariantCulture));
}

/// <summary>PDF 密碼保護；開啟密碼可留空（只設編輯密碼）。</summary>
public sealed record PdfProtectionOptions(string ExistingOwner, string Reader, string Owner,
    bool Printing, bool Editing)
{
    /// <summary>使用 UTF-8 位元組上限；不接受控制字元或只含空白的管理密碼。</summary>
    public void Validate()
    {
        // The limit counts UTF-8 bytes, not characters, so 43 three-byte characters (129 bytes)
        // already fail.
        if (new[] { ExistingOwner, Reader, Owner }.Any(x => x == null ||
            Encoding.UTF8.GetByteCount(x) > 127 || x.Any(char.IsControl)))
            throw new InvalidDataException("PDF 密碼上限為 127 個 UTF-8 位元組，請勿使用控制字元。");
        // A whitespace-only reader password is allowed; only the owner password must have visible
        // content.
        if (string.IsNullOrWhiteSpace(Owner) || Owner == Reader)
            throw new InvalidDataException("請設定管理密碼，並與開啟密碼區分。");
        // With no reader password, at least one of printing or editing must be restricted.
        if (Reader.Length == 0 && Printing && Editing)
            throw new InvalidDataException("請設定開啟密碼，或限制列印、編輯其中一項。");
    }

    /// <summary>
    /// Returns a fixed name, so the record's default ToString, which would list every property,
    /// never puts the passwords into text.
    /// </summary>
    public override string ToString() => "PdfProtectionOptions";
}
