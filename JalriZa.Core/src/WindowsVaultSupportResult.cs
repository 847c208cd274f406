namespace JalriZa.Core;

/// <summary>
/// The read-only vault check's verdict. VaultAvailable stays false in every state today; general
/// redaction is available in all of them.
/// </summary>
public sealed record WindowsVaultSupportResult(
    string State, string Message, string Requirements, bool VaultAvailable, bool RedactionAvailable,
    string? Version, int? Sku, bool? Elevated, string[]? Missing);
