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
}
