/*
 * Models one row of an identity mapping list: an original value, its replacement token, role, kind
 * and enabled/total counts, from which display labels are derived. Matches filters rows by a
 * case-insensitive substring over several fields. SelectedKeys keeps only the selected keys that
 * are still visible.
 */
namespace JalriZa.Core;
public record IdentityListRow(string Key, string Original, string Token, string Role, string Kind, int Enabled, int Total, IdentityLocation[] Locations, string? Problem = null, string? ProjectPersonId = null, bool NeedsPersonAssignment = false, string? IdentityReviewReason = null) {
    public string TypeLabel => Kind switch { "name" => "姓名", "phone" => "電話", "nationalID" => "證號", "account" => "帳戶", "email" => "電子郵件", "address" => "地址", "birthDate" => "生日", "organization" => "機構", "passport" => "護照", "businessID" => "統編", "licensePlate" => "車牌", "location" => "地名", _ => "補標" };
    [System.Text.Json.Serialization.JsonIgnore] public string MappingLabel => Original + " → " + Token;
    /// <summary>
    /// Null or blank parts are dropped, so a row without a review reason shows only type, role and
    /// count.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public string ReviewLabel => string.Join(" · ", new[] { TypeLabel, Role, IdentityReviewReason, "遮蔽／總數 " + CountLabel }.Where(label => !string.IsNullOrWhiteSpace(label)));
    public bool Matches(string term, string kindLabel) => term.Length is 0 || new[] { Original, Token, Role, TypeLabel, kindLabel }.Any(value => value.Contains(term, StringComparison.OrdinalIgnoreCase));
    public static HashSet<string> SelectedKeys(IEnumerable<IdentityListRow> visible, IEnumerable<IdentityListRow> selected) => visible.Select(row=>row.Key).Intersect(selected.Select(row=>row.Key)).ToHashSet();

    public string CountLabel => $"{Enabled}/{Total}";
}
