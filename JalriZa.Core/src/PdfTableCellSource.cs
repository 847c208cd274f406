using System.Text.Json.Serialization;

namespace JalriZa.Core;

// Per-cell source geometry: the crop bounds and fragment identities a cell
// was rendered from and, when known, its glyphs.
public sealed record PdfTableCellSource(
    double[] Bounds,
    string[] FragmentIDs,
    PdfTableTextGlyph[]? Glyphs = null)
{
    // Omitted when null, so existing two-element source JSON stays valid.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PdfTableTextGlyph[]? Glyphs { get; init; } = Glyphs;
}
