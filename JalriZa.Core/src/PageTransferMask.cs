namespace JalriZa.Core;

/// <summary>
/// A mask carried with a copied page: the page's own Mask in the transfer's bounds, with the
/// padding, original text and identity links it needs to be applied again in another document.
/// </summary>
public record PageTransferMask(
    string Id, PageTransferBounds Bounds, string Kind, string Reason, bool Enabled, double Padding,
    string? Replacement = null, string? OriginalText = null, string? Context = null,
    string? Role = null, string? EntityId = null, string? ProjectPersonId = null);

/// <summary>A review issue carried with a copied page; see ReviewIssue.</summary>
public record PageTransferIssue(
    string Id, PageTransferBounds Bounds, string Text, string Reason, string Resolution = "pending",
    string? Kind = null);
