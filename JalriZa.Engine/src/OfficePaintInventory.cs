using JalriZa.Core;
using SkiaSharp;

namespace JalriZa.Engine;

/// <summary>A point on an OOXML custom geometry path.</summary>
/// <param name="X">The X coordinate.</param>
/// <param name="Y">The Y coordinate.</param>
internal sealed record OfficePaintPoint(double X, double Y);

/// <summary>A solid quadrilateral already projected into its canonical cell.</summary>
/// <param name="Color">The opaque 24-bit surface RGB.</param>
/// <param name="Points">The quadrilateral's points.</param>
internal sealed record OfficePaintQuad(uint Color, OfficePaintPoint[] Points);

/// <summary>Solid shape surfaces scoped to one cell identity.</summary>
/// <param name="Fingerprint">The source-sheet cell identity.</param>
/// <param name="Width">The fixed cell width in CSS pixels.</param>
/// <param name="Height">The fixed cell height in CSS pixels.</param>
/// <param name="Quads">The paint surfaces.</param>
internal sealed record OfficeCellPaintInventory(
	string Fingerprint, double Width, double Height, OfficePaintQuad[] Quads);

/// <summary>
/// One cell's live shaped text. Glyph IDs and offsets are dependency-owned and
/// remain identity-scoped; the optional colors are resolved Open XML RGB surfaces
/// in drawn-glyph order.
/// </summary>
/// <param name="ID">The source cell's preview-block identity.</param>
/// <param name="Text">The UTF-16 text represented by the shaped glyphs.</param>
/// <param name="Glyphs">Shaped clusters in Unicode source order.</param>
/// <param name="PaintColors">Optional resolved surfaces for non-blank glyphs.</param>
public sealed record OfficePreviewTextBlock(
	int ID, string Text, Glyph[] Glyphs, uint?[]? PaintColors = null);

/// <summary>A version-scoped text inventory with a source content identity.</summary>
/// <param name="Version">The version of the source that produced these text semantics.</param>
/// <param name="Fingerprint">The extracted byte identity.</param>
/// <param name="Width">The rendered sheet width in CSS pixels.</param>
/// <param name="Height">The rendered sheet height in CSS pixels.</param>
/// <param name="Blocks">Cell-local text blocks in source-cell order.</param>
public sealed record OfficePreviewTextInventory(
	int Version, string Fingerprint, double Width, double Height,
	OfficePreviewTextBlock[] Blocks);
