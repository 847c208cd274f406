namespace JalriZa.Core;

/// <summary>One edited field: its stable identity + new state, for the overlay.</summary>
public sealed record PdfDesignField(
    string Key, string Type, string? Label = null, string? Value = null,
    bool? Checked = null, string[]? Options = null, int? Selected = null,
    Box? Bounds = null, int Page = 0, bool? ReadOnly = null, bool? Required = null);

/// <summary>A radio option's placement during a kid-list rebuild.</summary>
public record PdfRadioPlacement(
    string Label, int Page, Box Bounds, string? OriginalKey = null, bool? Hidden = null);

/// <summary>
/// A radio group rebuilt from scratch during design: the ordered placements to write and which one is
/// Selected.
/// </summary>
public record PdfNewRadioGroup(
    string Name, PdfRadioPlacement[] Options, int? Selected, int? DefaultSelected, string? Original = null);

/// <summary>Design-mode changes shipped with the document fingerprint.</summary>
public record PdfDesignChanges(
    string Fingerprint, PdfDesignField[] Edits, PdfNewRadioGroup? NewRadio = null);
