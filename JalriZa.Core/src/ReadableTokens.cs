/*
 * Builds short readable tokens that stand in for sensitive text in AI analysis, and restores them
 * afterwards. A token is a Han character, "○", then a Han character and/or a number. A token is
 * chosen so that it is not already used and does not appear in the supplied source texts.
 * ReadableCodebook holds one scope's entries and assigns tokens in batches. Restore maps tokens
 * back to originals only when the confirmed scope matches. It refuses if any token looks damaged
 * or unknown, or if nothing was replaced.
 */
namespace JalriZa.Core;

using System.Text.RegularExpressions;

// Human-readable references for the separate AI analysis mode.
public static class ReadableIdentities
{
    public const string Han = @"[\u3400-\u4DBF\u4E00-\u9FFF\uF900-\uFAFF]";

    /// <summary>
    /// The number cannot start with 0, and the lookahead stops a match that runs straight into an
    /// ASCII letter or digit, so "人○3" matches but "人○3a" does not.
    /// </summary>
    public const string Pattern = Han + @"○(?:" + Han + @"(?:[1-9][0-9]*)?|[1-9][0-9]*)(?![A-Za-z0-9])";

    /// <summary>
    /// Callers pass text with valid tokens already removed, so any leftover Han plus "○", or a
    /// known token with its "○" swapped for a look-alike circle or letter O, signals a token that
    /// was altered.
    /// </summary>
    public static bool HasDamagedToken(string remainder, IEnumerable<string>? knownTokens = null)
    {
        if (Regex.IsMatch(remainder, Han + @"○"))
            return true;
        return (knownTokens ?? []).Where(Contains).Any(t =>
            new[] { "O", "Ｏ", "◯", "〇" }.Any(c => remainder.Contains(t.Replace("○", c), StringComparison.Ordinal)));
    }

    public static bool Contains(string text) =>
        Regex.IsMatch(text, Pattern, RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));

    public static string Allocate(string kind, string original, IEnumerable<string> used, IEnumerable<string>? sourceTexts = null, bool retainLast = true)
    {
        if (string.IsNullOrEmpty(original)) throw new InvalidDataException("原文不可空白。");
        // Only names of 2 to 6 Han characters keep their own characters; other kinds use the
        // kind's label character.
        var single = kind == "name" && original.Length is >= 2 and <= 6 && Regex.IsMatch(original, "^(?:" + Han + ")+$");
        var label = kind switch
        {
            "name" => "人",
            "phone" => "電",
            "email" => "郵",
            "address" => "址",
            "account" => "帳",
            "nationalID" => "證",
            "birthDate" => "生",
            "organization" => "機",
            "sheet" => "表",
            _ => "文",
        };
        var retained = single && original.Length >= 3 && retainLast;
        // A three-character name becomes first + "○" + last, tried bare first and then with 2, 3
        // and so on; a two-character name becomes first + "○" + 1, 2 and so on; a phone becomes
        // "電○1", "電○2", and so on.
        var baseToken = retained ? original[0] + "○" + original[^1] : single ? original[0] + "○" : label + "○";
        // A passed HashSet is used as-is, so its own comparer applies.
        var taken = used as HashSet<string> ?? used.ToHashSet(StringComparer.Ordinal);
        var context = (sourceTexts ?? []).ToArray();
        for (var i = 1; i <= 1_000_000; i++)
        {
            var token = baseToken + (retained && i == 1 ? "" : i.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // A candidate found in any source text is skipped, so Restore never rewrites text that
            // was already there.
            if (!taken.Contains(token) && !context.Any(s => s.Contains(token, StringComparison.Ordinal))) return token;
        }
        throw new InvalidDataException("無法配置不衝突的可讀代號。");
    }
}

public record ReadableRequest(string Id, string Kind, string Original);

public record ReadableIdentity(string Id, string Kind, string Original, string Token, string? Role = null);

public sealed class ReadableCodebook
{
    public int Version { get; init; } = 1;
    public string Scope { get; init; } = "";
    public List<ReadableIdentity> Entries { get; init; } = [];

    /// <summary>
    /// For an id already present with the same kind and original, this returns the existing entry
    /// without allocating.
    /// </summary>
    public ReadableIdentity Assign(string id, string kind, string original, IEnumerable<string>? sourceTexts = null, bool retainLast = true)
    {
        AssignAll([new(id, kind, original)], sourceTexts, retainLast);
        return Entries.Single(e => e.Id == id);
    }

    // A batch allocation avoids repeatedly comparing every identity against
    // every other identity when a case has many high-frequency names.
    public void AssignAll(IEnumerable<ReadableRequest> requests, IEnumerable<string>? sourceTexts = null, bool retainLast = true)
    {
        // Validation runs first so a corrupt codebook is never extended.
        Validate();
        var byId = Entries.ToDictionary(e => e.Id);
        var tokens = Entries.Select(e => e.Token).ToHashSet(StringComparer.Ordinal);
        var context = (sourceTexts ?? []).ToArray();
        foreach (var request in requests)
        {
            if (byId.TryGetValue(request.Id, out var existing))
            {
                // A repeated id must carry the same kind and original, or the whole call throws.
                if (existing.Kind != request.Kind || existing.Original != request.Original)
                    throw new InvalidDataException("人物身分與原文不符，請明確設定別名。");
                continue;
            }
            // A throw here leaves requests earlier in the batch already added.
            if (string.IsNullOrEmpty(request.Id) || Entries.Count >= 100_000)
                throw new InvalidDataException("可讀對照資料超過限制。");
            var assigned = new ReadableIdentity(request.Id, request.Kind, request.Original, ReadableIdentities.Allocate(request.Kind, request.Original, tokens, context, retainLast));
            Entries.Add(assigned);
            byId[request.Id] = assigned;
            // The new token joins the set so later requests in the same batch avoid it.
            tokens.Add(assigned.Token);
        }
    }

    public void SetRole(string id, string? role)
    {
        var i = Entries.FindIndex(e => e.Id == id);
        // The 80-character limit is measured before trimming; a null role clears it.
        if (i < 0 || (role?.Length ?? 0) > 80) throw new InvalidDataException("角色設定無效。");
        Entries[i] = Entries[i] with { Role = role?.Trim() };
    }

    public void Validate()
    {
        // Ids and tokens must each be unique, and every token must match Pattern in full.
        if (Version != 1 || string.IsNullOrEmpty(Scope) || Entries.Count > 100_000
            || Entries.Select(e => e.Id).Distinct().Count() != Entries.Count
            || Entries.Select(e => e.Token).Distinct().Count() != Entries.Count
            || Entries.Any(e => string.IsNullOrEmpty(e.Id) || string.IsNullOrEmpty(e.Original) ||
                !Regex.IsMatch(e.Token, "^" + ReadableIdentities.Pattern + "$")))
            throw new InvalidDataException("可讀對照資料無效。");
    }

    public string Restore(string text, string confirmedScope)
    {
        Validate();
        if (confirmedScope != Scope)
            throw new InvalidDataException("請明確選擇此文件所屬案件，不能跨案猜測還原。");
        var lookup = Entries.ToDictionary(e => e.Token, e => e.Original, StringComparer.Ordinal);
        var replaced = 0;
        // Well-formed tokens are removed first so only malformed leftovers reach the damage check.
        var withoutCurrentTokens = Regex.Replace(text, ReadableIdentities.Pattern, "");
        if (ReadableIdentities.HasDamagedToken(withoutCurrentTokens, lookup.Keys))
            throw new InvalidDataException("代號已被修改或截斷，請核對 AI 文件；不會猜測還原。");
        var restored = Regex.Replace(text, ReadableIdentities.Pattern, m =>
        {
            // A well-formed token missing from this scope aborts the whole restore rather than
            // being left in place.
            if (!lookup.TryGetValue(m.Value, out var original))
                throw new InvalidDataException("含有本案件未登錄的代號。");
            replaced++;
            return original;
        }, RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
        // Text with no tokens at all is refused.
        if (replaced == 0) throw new InvalidDataException("沒有完整可還原的代號。");
        return restored;
    }
}

public sealed class ReadableLedger
{
    public ReadableCodebook? Book { get; set; }
}
