/*
 * Holds the settings loader and record shapes for analysis copied from a previously chosen folder.
 * Read takes a job's own analysis settings, or the store-wide settings when there is no job or
 * none is saved, then overlays the job's public organizations when present.
 * CopiedIdentityDecision.Validate enforces the shape of one person mapping, where State decides
 * which optional fields must be filled or absent.
 */
using System.Text;
using System.Text.Json.Serialization;

namespace JalriZa.Core;

/// <summary>讀取所選前一資料夾當次完成之分析持久設定。</summary>
public static class CopiedAnalysisSettings
{
    /// <summary>依檢查碼載入案件；有案件分析設定時沿用，否則使用全域設定，並套用案件的公開組織設定。</summary>
    public static Settings Read(LocalStore store, string fingerprint)
    {
        Job? job = store.Load(fingerprint);
        var settings = job?.AnalysisSettings ?? store.LoadSettings();
        var organizations = job?.PublicOrganizations;
        // A null organization list keeps the chosen settings' AllowedOrganizations, while a
        // non-null list, even an empty one, replaces it.
        return organizations is null ? settings : settings with { AllowedOrganizations = organizations };
    }
}

public record CopiedAnalysisCompletion(PageArrangementState State, int AddedMasks, int PendingIssues, double ElapsedSeconds);
/// <summary>
/// The optional project fields are left out of serialized JSON when null, matching the rule that
/// only "project" decisions carry them.
/// </summary>
public sealed record CopiedIdentityDecision(string GroupKey, string State, string Role, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]string? TargetProjectId = null, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]string? PersonId = null, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]string? Token = null, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]string? Original = null, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]string? Display = null)
{
    /// <summary>
    /// Limits are counted in UTF-8 bytes, not characters: 43 three-byte CJK characters make 129
    /// bytes and fail a limit of 128.
    /// </summary>
    static bool Text(string? value, int limit) => !string.IsNullOrEmpty(value) && Encoding.UTF8.GetByteCount(value) <= limit && !value.Any(char.IsControl);
    public void Validate()
    {
        // Any key without an "entity:" or "mask:" prefix becomes null and fails Text. A bare
        // "mask:" leaves an empty remainder and fails too.
        var key = GroupKey?.StartsWith("entity:", StringComparison.Ordinal) == true ? GroupKey[7..] : GroupKey?.StartsWith("mask:", StringComparison.Ordinal) == true ? GroupKey[5..] : null;
        if (!Text(key, 128) || State is not ("pending" or "detached" or "project")) throw new InvalidDataException("貼入頁人物對應格式無效。");
        IdentityRole.Validate(Role);
        if (State == "project")
        {
            // Round-tripping through ToString("D") requires the canonical lowercase hyphenated
            // form. An uppercase GUID parses but compares unequal, so it is rejected.
            if (!Guid.TryParseExact(TargetProjectId, "D", out var projectGuid) || projectGuid.ToString("D") != TargetProjectId ||
                !Guid.TryParseExact(PersonId, "D", out var personGuid) || personGuid.ToString("D") != PersonId || !Text(Token, 65_536) || !Text(Original, 65_536) || !Text(Display, 65_536))
                throw new InvalidDataException("案件人物對應缺少完整且有效的資料。");
        }
        else if (TargetProjectId is not null || PersonId is not null || Token is not null || Original is not null || Display is not null)
            throw new InvalidDataException("未指定案件的人物不得包含案件對應資料。");
    }
}

public sealed record CopiedIdentityGroup(string GroupKey, string[] Values, string[] MaskIDs, string Role, CopiedIdentityDecision Decision);
