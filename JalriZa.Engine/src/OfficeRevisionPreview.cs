namespace JalriZa.Engine;

/// <summary>Paint instruction attached to one generated table character.</summary>
internal sealed record OfficeTableTextPlacement(
    int Row,
    int Column,
    string[] SourceKeys,
    int[] BlockIDs,
    OfficePaintPoint Center,
    double[] Matrix);

/// <summary>Measured table-preview artifacts plus the composited preview.</summary>
internal sealed record OfficeMeasuredTablePreviewResult(
    int Version,
    string SourceFingerprint,
    string LayerFingerprint,
    string BaselineFingerprint,
    byte[] BaselineData,
    double Width,
    double Height,
    double[] DecorationMatrix,
    OfficeTableTextPlacement[] TextPlacements,
    OfficePreviewCompositionResult Preview,
    OfficeParagraphBindingResult? ParagraphBinding = null,
    byte[]? MarkedData = null);
