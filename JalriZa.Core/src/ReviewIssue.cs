using System.Text.Json.Serialization;
namespace JalriZa.Core;

/// One leftover term found by the review step: a word or short phrase that survived redaction unmasked.
/// `Kind` is the sensitive category when known; when it is null it is left out of the JSON.
public record ReviewIssue(
    string Id, Box Bounds, string Text, string Reason, string Resolution = "pending",
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Kind = null);

/// One place a grouped leftover term appears in the document.
public record ReviewOccurrence(int Page, Mask Mask);

/// A leftover concept grouped across every place it appears,
/// presented as a single decision.
public record ReviewGroup(string Key, string Kind, string Canonical, List<ReviewOccurrence> Occurrences)
{
    /// Distinct non-empty variant texts in this group.
    public string[] Values => Occurrences.Select(o => o.Mask.Text).Where(t => t.Length > 0).Distinct().ToArray();

    /// The case person the group is bound to, or null while it is bound to none.
    public string? OwnerEntityId => Occurrences.Select(o => o.Mask.Identity).FirstOrDefault(id => id is not null);

    /// A manual mask has no kind of identity yet; every detected kind counts as assigned.
    public IdentityCategory Category => Kind == "manual" ? IdentityCategory.Unknown : IdentityCategory.Assigned;

    /// For a bound group: the canonical name first, then every written form.
    public string[]? EntityForms => OwnerEntityId is null ? null : [Canonical, .. Values];
}
