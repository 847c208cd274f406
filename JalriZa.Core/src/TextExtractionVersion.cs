namespace JalriZa.Core;

/// <summary>
/// Identifies which text extraction rules produced stored text.
/// </summary>
public enum TextExtractionVersion
{
    Legacy,
    WordControlsV1,
    PowerPointFieldsV1,
    // No saved text coordinates: a draft made before coordinates were recorded.
    Unknown
}
