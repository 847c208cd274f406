namespace JalriZa.Core;

/// <summary>A radio option's placement during a kid-list rebuild; Field names the group while the designer lists options of several groups together.</summary>
public record PdfRadioPlacement(
    string Label, int Page, Box Bounds, string? OriginalKey = null, bool? Hidden = null,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] string? Field = null);

/// <summary>
/// A radio group rebuilt from scratch during design: the ordered placements to write and which one is
/// Selected.
/// </summary>
public record PdfNewRadioGroup(
    string Name, PdfRadioPlacement[] Options, int? Selected, int? DefaultSelected, string? Original = null);

/// <summary>Design-mode changes shipped with the document fingerprint.</summary>
public record PdfDesignChanges(
    string Fingerprint, PdfDesignField[] Edits, PdfNewRadioGroup? NewRadio = null);
