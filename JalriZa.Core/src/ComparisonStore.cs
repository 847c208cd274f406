/*
 * Defines a versioned history summary of a comparison session and the rules that make a stored
 * summary acceptable. It also defines the page of summaries returned with counts of unreadable
 * entries.
 */
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace JalriZa.Core;

public record ComparisonHistoryEntry(int Version, string Id, string CreatedAt, string Mode, string BeforeName, string AfterName, int BeforePages, int AfterPages)
{
    /// <summary>
    /// Keeps only file names, not full paths, and fixes the version at 1.
    /// </summary>
    public static ComparisonHistoryEntry From(ComparisonSession s) => new(1, s.Id, s.CreatedAt, s.Mode, Path.GetFileName(s.Before.OriginalPath), Path.GetFileName(s.After.OriginalPath), s.Before.Pages, s.After.Pages);
    public void Validate()
    {
        // Id must be a GUID in canonical hyphenated lowercase form, CreatedAt a UTC timestamp to
        // the second ending in Z, and page counts 1–5000. Names must be non-empty, at most 32768
        // UTF-8 bytes, and free of C0 and C1 control characters.
        if (Version != 1 || !Guid.TryParseExact(Id, "D", out var g) || g.ToString("D") != Id || !DateTimeOffset.TryParseExact(CreatedAt, "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out _) || Mode is not ("visual" or "text") || BeforePages is < 1 or > 5000 || AfterPages is < 1 or > 5000 || new[] { BeforeName, AfterName }.Any(n => string.IsNullOrEmpty(n) || System.Text.Encoding.UTF8.GetByteCount(n) > 32768 || n.Any(c => c < 32 || (c is >= (char)127 and <= (char)159)))) throw new InvalidDataException("比較歷史摘要無效。");
    }
}
public record ComparisonHistory(ComparisonHistoryEntry[] Entries, int Unreadable, bool HasMore);
