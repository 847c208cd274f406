/*
 * Decides which text extraction versions apply to a file extension, maps each version to a batch
 * manifest number, and converts text coordinate values to and from JSON. Legacy values are stored
 * as a bare JSON string, while the other two versions wrap the value in an object with format 1
 * and the version name. Decode accepts only those shapes, so Encode followed by Decode returns the
 * same value and version.
 */
using System.Text.Json;

namespace JalriZa.Core;

public static class TextExtractionVersions
{
    /// <summary>
    /// Leading dots are trimmed and case is ignored, so ".DOCX" and "docx" both match
    /// WordControlsV1; Legacy accepts any extension and an unlisted version accepts none.
    /// </summary>
    public static bool Supports(this TextExtractionVersion version, string extension) =>
        version switch
        {
            TextExtractionVersion.Legacy => true,
            TextExtractionVersion.WordControlsV1 => extension.TrimStart('.')
                .Equals("docx", StringComparison.OrdinalIgnoreCase),
            TextExtractionVersion.PowerPointFieldsV1 => extension.TrimStart('.')
                .Equals("pptx", StringComparison.OrdinalIgnoreCase),
            _ => false,
        };
    /// <summary>
    /// Each known version gets its own manifest number; an unlisted enum value throws instead of
    /// falling back to a default.
    /// </summary>
    public static int BatchManifestVersion(
        this TextExtractionVersion version
    ) =>
        version switch
        {
            TextExtractionVersion.Legacy => 1,
            TextExtractionVersion.WordControlsV1 => 2,
            TextExtractionVersion.PowerPointFieldsV1 => 3,
            _ => throw new InvalidDataException("不支援的文字座標格式。"),
        };
}

/// <summary>
/// The legacy representation remains the exact JSON string; explicit formats are wrapped
/// in an object carrying the format and version.
/// </summary>
internal static class TextCoordinateConfiguration
{
    internal static JsonElement Encode(string value, TextExtractionVersion version) =>
        version switch
        {
            TextExtractionVersion.Legacy => JsonSerializer.SerializeToElement(value),
            TextExtractionVersion.WordControlsV1 => JsonSerializer.SerializeToElement(
                new { format = 1, version = "wordControlsV1", value }
            ),
            TextExtractionVersion.PowerPointFieldsV1 => JsonSerializer.SerializeToElement(
                new { format = 1, version = "powerPointFieldsV1", value }
            ),
            _ => throw new JsonException("不支援的文字座標格式。"),
        };
    /// <summary>
    /// For example, {"format":1,"version":"wordControlsV1","value":"abc"} yields ("abc",
    /// WordControlsV1), while format 2, another version name or a non-string value falls through to
    /// the exception.
    /// </summary>
    internal static (string Kind, TextExtractionVersion Version) Decode(JsonElement item)
    {
        if (item.ValueKind == JsonValueKind.String)
            return (item.GetString() ?? "", TextExtractionVersion.Legacy);
        if (
            item.ValueKind == JsonValueKind.Object
            && item.TryGetProperty("format", out var format)
            && format.ValueKind == JsonValueKind.Number
            && format.TryGetInt32(out var version)
            && version == 1
            && item.TryGetProperty("version", out var schema)
            && schema.ValueKind == JsonValueKind.String
            && (schema.GetString() is "wordControlsV1" or "powerPointFieldsV1")
            && item.TryGetProperty("value", out var text)
            && text.ValueKind == JsonValueKind.String
        )
            return (text.GetString() ?? "", schema.GetString() == "wordControlsV1"
                ? TextExtractionVersion.WordControlsV1
                : TextExtractionVersion.PowerPointFieldsV1);
        throw new JsonException("不支援的文字座標格式，請使用相容版本開啟，既有紀錄未變更。");
    }
}
