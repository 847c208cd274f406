namespace JalriZa.Core;

/// <summary>
/// Identifies which text extraction rules produced stored text.
/// </summary>
public enum TextExtractionVersion
{
    Legacy,
    WordControlsV1,
    PowerPointFieldsV1
}
