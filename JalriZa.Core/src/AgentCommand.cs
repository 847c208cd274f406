
/*
 * Immutable records that carry PDF content-editing data: a compression preview, a font style, one
 * content change, and a command that wraps an action with an optional change and fingerprint or
 * revision values.
 */
namespace JalriZa.Core;

/// <summary>
/// Record equality compares Jpeg by array reference, not by its bytes.
/// </summary>
public sealed record CompressionPreview(byte[] Jpeg, int Width, int Height, double EffectiveDpi, int Page, int Total, int SampleCount, long EstimatedBytes, long OriginalBytes, string Proof);

/// <summary>
/// With no arguments this gives 18-point black text (red, green and blue all 0) with a line spacing
/// of 1.25.
/// </summary>
public sealed record PdfContentFontStyle(float Size = 18, byte Red = 0, byte Green = 0, byte Blue = 0, float LineSpacing = 1.25f);

public sealed record PdfContentChange(string Kind, int Page = 0, string? Text = null, Box? Bounds = null, string? ImagePath = null, string? FontPath = null, PdfContentFontStyle? Style = null, int[]? TextObjects = null, int? ImageObject = null);

public sealed record PdfContentCommand(string Action, string? Fingerprint = null, int? Revision = null, string? CurrentFingerprint = null, int Page = 0, PdfContentChange? Change = null);
