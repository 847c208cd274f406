/*
 * Records here describe the extracted text lines of a document, a validated set of those lines,
 * and the differences found between two documents. Validate must pass before a ComparisonDocument
 * is used, since it enforces size limits and ordering. DocumentComparisonResult derives its counts
 * from its Differences array when building Summary.
 */
using System.Text.Json.Serialization;

namespace JalriZa.Core;

public record ComparisonUnit(
    int Page,
    int Line,
    string Text,
    double[]? Rect = null,
    bool Estimated = false);

public record ComparisonDocument(string Fingerprint, int Pages, ComparisonUnit[] Units)
{
    /// <summary>
    /// Lists page indexes from 0 to Pages-1 that no unit refers to; for example, Pages 3 with units
    /// on pages 0 and 2 yields [1].
    /// </summary>
    public int[] PagesWithoutText => Enumerable.Range(0, Pages).Except(Units.Select(u => u.Page)).ToArray();

    public void Validate(CancellationToken token = default)
    {
        if (!PageTransferSnapshot.HashValid(Fingerprint) || Pages is < 1 or > 5_000 || Units is null || Units.Length > 100_000)
            throw new InvalidDataException("比較文件超過上限或來源資料無效。");
        var chars = 0L;
        var previousPage = -1;
        var previousLine = -1;
        foreach (var unit in Units)
        {
            token.ThrowIfCancellationRequested();
            // Units must be strictly ascending by Page, then by Line, so a repeated line on the
            // same page fails. Characters are added up inside the condition, so a total above
            // 20,000,000 fails.
            if (unit is null || unit.Page is < 0 || unit.Page >= Pages || unit.Line is < 0 ||
                string.IsNullOrWhiteSpace(unit.Text) || unit.Page < previousPage ||
                (unit.Page == previousPage && unit.Line <= previousLine) ||
                (chars += unit.Text.Length) > 20_000_000)
                throw new InvalidDataException("比較文字或來源位置無效。");
            // A null Rect is allowed; otherwise it needs exactly four values that form a valid
            // Box.
            if (unit.Rect is not null && (unit.Rect.Length != 4 || !new Box(unit.Rect[0], unit.Rect[1], unit.Rect[2], unit.Rect[3]).Valid))
                throw new InvalidDataException("比較文字座標無效。");
            previousPage = unit.Page;
            previousLine = unit.Line;
        }
    }
}

public record ComparisonDifference(
    string Id,
    string Kind,
    int BeforeStart,
    int AfterStart,
    ComparisonUnit[] Before,
    ComparisonUnit[] After,
    bool Coarse);

public record DocumentComparisonResult(
    int Version,
    string BeforeFingerprint,
    string AfterFingerprint,
    int BeforePages,
    int AfterPages,
    int[] BeforePagesWithoutText,
    int[] AfterPagesWithoutText,
    ComparisonDifference[] Differences)
{
    /// <summary>
    /// JsonIgnore keeps these out of the serialized result, but Summary still reports them.
    /// </summary>
    [JsonIgnore] public bool TextOnly => true;
    [JsonIgnore] public bool Redacted => false;
    [JsonIgnore] public int CoarseRegions => Differences.Count(d => d.Coarse);
    /// <summary>
    /// Kind is matched by exact string, so a difference of any other kind counts only toward the
    /// Differences total.
    /// </summary>
    public object Summary() => new
    {
        Version, BeforePages, AfterPages, BeforePagesWithoutText, AfterPagesWithoutText,
        Differences = Differences.Length,
        Inserted = Differences.Count(d => d.Kind == "inserted"),
        Deleted = Differences.Count(d => d.Kind == "deleted"),
        Changed = Differences.Count(d => d.Kind == "changed"),
        CoarseRegions, TextOnly, Redacted,
        Conclusion = "僅比較可擷取文字；沒有文字差異不代表圖像、排版或掃描頁相同。詳細內容僅供本機人工檢查。"
    };
}
