/*
 * Classifies PDF text fragments for personal-data handling without using layout. Form labels map
 * to field kinds, and a label merged with its value is split off. Candidate values are checked
 * against per-kind rules that reject labels and organizations. ProjectValueKey strips short
 * whitespace runs from birth dates and single-line addresses so that differently spaced copies
 * yield one key.
 */
namespace JalriZa.Core;

using System.Text.RegularExpressions;

/// <summary>Layout-free semantics for low-confidence harmful identifiers.</summary>
public static class EntitySemantics
{
    /// <summary>
    /// Several labels share one kind. Lookups trim a trailing ASCII or full-width colon, and
    /// case-insensitivity only affects the Latin email labels.
    /// </summary>
    private static readonly Dictionary<string, string> Fields = new(StringComparer.OrdinalIgnoreCase)
    {
        ["姓名"] = "name", ["當事人"] = "name", ["聯絡人"] = "name", ["申請人"] = "name",
        ["負責人"] = "name", ["委託人"] = "name", ["受訪人"] = "name", ["受訪者"] = "name",
        ["身分證字號"] = "nationalID", ["身份證字號"] = "nationalID", ["身分證"] = "nationalID",
        ["生日"] = "birthDate", ["出生日期"] = "birthDate", ["出生年月日"] = "birthDate",
        ["電話"] = "phone", ["行動電話"] = "phone", ["手機"] = "phone", ["聯絡電話"] = "phone",
        ["電子郵件"] = "email", ["email"] = "email", ["e-mail"] = "email",
        ["住址"] = "address", ["地址"] = "address", ["通訊地址"] = "address", ["戶籍地址"] = "address",
        ["帳號"] = "account", ["收款帳號"] = "account", ["銀行帳號"] = "account", ["帳戶"] = "account"
    };
    private static readonly string[] Labels = ["資料", "名冊", "當事人資料", "聯絡人資料", "承辦事項", "案件摘要", "案件編號", "會議時間", "爭議金額", "被告", "原告", "法官", "書記官", "檢察官", "審判長", "代理人", "案號"];
    /// <summary>
    /// Optional era prefix, then a 2–4 digit year, month and day joined by 年/月 or / . -. Each gap
    /// allows up to three space-like characters, and the lookahead stops the day from being cut out
    /// of a longer number.
    /// </summary>
    internal const string BirthDatePattern = @"(?:民國[ \t\u00A0\u3000]{0,3})?\d{2,4}[ \t\u00A0\u3000]{0,3}[年/.-][ \t\u00A0\u3000]{0,3}\d{1,2}[ \t\u00A0\u3000]{0,3}[月/.-][ \t\u00A0\u3000]{0,3}\d{1,2}(?!\d)(?:[ \t\u00A0\u3000]{0,3}日)?";

    internal static string ProjectValueKey(string text, string kind)
    {
        // Only a whole-string date is compacted, so '85 年 3 月 2 日' becomes '85年3月2日'.
        if (kind == "birthDate" && Regex.IsMatch(text, $@"\A{BirthDatePattern}\z"))
            return Regex.Replace(text, @"[ \t\u00A0\u3000]{1,3}", "");
        // Multi-line text is left as is. Otherwise spaces are dropped only between a digit and a
        // unit character such as 號, in either order, so '12 號' becomes '12號'.
        if (kind == "address" && !text.Any(c => c is '\n' or '\v' or '\f' or '\r' or '\u0085' or '\u2028' or '\u2029'))
            return Regex.Replace(text,
                @"(?<=[0-9])[ \t\u00A0\u3000]{1,3}(?=[段巷弄號樓之])|(?<=[段巷弄號樓之])[ \t\u00A0\u3000]{1,3}(?=[0-9])", "");
        return text;
    }

    /// <summary>The unique field kind (for example name for 姓名), if text is a form label.</summary>
    public static string? FieldKind(string? text)
        => text is null ? null : Fields.GetValueOrDefault(text.Trim().TrimEnd(':', '：'));

    /// <summary>Extract the value from a line whose label and text were merged by PDF text order.</summary>
    public static string ExactValue(string text, string kind)
    {
        // Longer labels are tried first so that 身分證字號 is stripped whole, not as 身分證. The first
        // plausible remainder wins; otherwise the text comes back unchanged.
        foreach (var field in Fields.OrderByDescending(f => f.Key.Length).Where(f => f.Value == kind && text.StartsWith(f.Key, StringComparison.Ordinal)))
        {
            var value = text[field.Key.Length..].Trim().TrimStart(':', '：').Trim();
            if (Plausible(value, kind)) return value;
        }
        return text;
    }

    /// <summary>A form/header label, not a substantive element to hide.</summary>
    public static bool IsLabel(string text)
        => FieldKind(text) is not null || ((ReadOnlySpan<string>)Labels).Contains(text.Trim().TrimEnd(':', '：'));

    /// <summary>Organization names are not treated as private people or addresses.</summary>
    public static bool IsOrganization(string text)
        => Regex.IsMatch(text, "(?:法院|檢察署|政府|警察局|分局|派出所|公所|公會|委員會|有限公司|股份有限公司|事務所|醫院|學校|大學)$");

    /// <summary>Conservative semantic plausibility used before suppressing the required local validator.</summary>
    public static bool Plausible(string text, string kind)
    {
        if (IsLabel(text)) return false;
        if (kind == "name")
        {
            if (IsOrganization(text) || text.Contains("資料") || text.Contains("名冊")) return false;
            // All-ideograph strings longer than five characters are rejected. Accepted names are
            // 2–61 characters and start with a letter.
            if (Regex.IsMatch(text, @"^[\u3400-\u9fff\s]+$") && text.Count(c => !char.IsWhiteSpace(c)) > 5) return false;
            return Regex.IsMatch(text, @"^[\p{L}][\p{L} .·．'’-]{1,60}$");
        }
        var expected = kind switch
        {
            "nationalID" => @"(?i)^[A-Z][12ABCD89][0-9]{8}$",
            "phone" => @"^\+?[0-9][0-9 ()-]{5,22}[0-9]$",
            "account" => @"^[0-9][0-9 -]{6,23}[0-9]$",
            "birthDate" => $@"^{BirthDatePattern}$",
            "email" => @"^[^@\s]+[ \t\u00A0\u3000]{0,3}@[ \t\u00A0\u3000]{0,3}[^@\s]+\.[^@\s]+$",
            _ => null
        };
        // Addresses skip the pattern table and need at least five characters plus one
        // administrative or street character.
        if (kind == "address") return text.Length >= 5 && !IsOrganization(text) && Regex.IsMatch(text, "[縣市區鄉鎮路街巷弄號樓]");
        // Unknown kinds count as plausible once they are not labels.
        return expected is null || Regex.IsMatch(text, expected);
    }
}
