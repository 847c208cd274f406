/*
 * Describes pages staged for transfer. An outline reference ties a pasted page to a source hash, a
 * group GUID and a page index. ValidateGroups requires each group to share one hash and list each
 * page only once. An entry holds a snapshot or blank size, a rotation and an optional reference,
 * and its null fields are left out of the JSON.
 */
using System.Text.Json.Serialization;

namespace JalriZa.Core;

/// <summary>貼入頁的目錄對應，只保存來源雜湊、群組與頁碼。</summary>
public record PageOutlineReference(string Hash, string Group, int Page)
{
    public void Validate()
    {
        // Round-tripping through "D" format accepts only the lowercase hyphenated form, so an
        // uppercase GUID fails. Pages must be in 0..99,999.
        if (!PageTransferSnapshot.HashValid(Hash) || !Guid.TryParseExact(Group, "D", out Guid group) ||
            group.ToString("D") != Group || Page is < 0 or >= 100_000)
        {
            throw new InvalidDataException("貼入頁的目錄對應無效。");
        }
    }

    /// <summary>同一個群組只能來自同一來源，且每頁只出現一次。</summary>
    public static void ValidateGroups(IEnumerable<PageOutlineReference> references)
    {
        // The sequence is enumerated only once.
        PageOutlineReference[] all = [.. references];
        foreach (PageOutlineReference reference in all) { reference.Validate(); }
        foreach (var group in all.GroupBy(r => r.Group))
        {
            // Example: a group with pages 3 and 3 has one distinct page but a count of 2, so it
            // throws.
            if (group.Select(i => i.Hash).Distinct().Count() != 1 ||
                group.Select(i => i.Page).Distinct().Count() != group.Count())
            {
                throw new InvalidDataException("貼入目錄群組的來源或頁面重複。");
            }
        }
    }
}

/// <summary>暫存頁的資料來源。</summary>
public record PageTransferEntry(
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Snapshot = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] BlankPageSize? Blank = null,
    int ClockwiseDegrees = 0,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] PageOutlineReference? Navigation = null);
