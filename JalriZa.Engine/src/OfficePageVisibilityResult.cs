namespace JalriZa.Engine;

/// <summary>
/// UI-neutral result for visual page visibility.
/// </summary>
public sealed record OfficePageVisibilityResult(
    int Version,
    string SourceFingerprint,
    int Pages,
    int Page,
    byte[] Data,
    OfficePreviewTextInventory Inventory,
    OfficePreviewVisibility Visibility);
