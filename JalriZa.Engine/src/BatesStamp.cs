/*
 * Renders a Bates label as black anti-aliased text on white at three times the requested size,
 * then reports its display size at one third along with its left offset and band height. The
 * numbering overload turns the position string into an alignment and a top or bottom flag, then
 * calls the main Create. FontFor supplies the font and throws when no candidate can draw every
 * character.
 */
using JalriZa.Core;
using SkiaSharp;
namespace JalriZa.Engine;
/// <summary>Preflighted, anti-aliased Bates ink. Failure throws instead of yielding no stamp.</summary>
public sealed record BatesStamp(Raster Ink, double Left, double BandHeight, bool Bottom)
{
    /// <summary>
    /// Ordinal, case-sensitive checks: "bottomRight" gives right alignment at the bottom, and a
    /// position ending in neither "Left" nor "Right" is centred.
    /// </summary>
    internal static BatesStamp Create(BatesNumbering numbering, string label, double pageWidth) =>
        Create(label, pageWidth, numbering.Font, numbering.Size,
            numbering.Position.EndsWith("Left", StringComparison.Ordinal) ? "left"
            : numbering.Position.EndsWith("Right", StringComparison.Ordinal) ? "right" : "center",
            numbering.Position.StartsWith("bottom", StringComparison.Ordinal));
    /// <summary>
    /// Tries the family for the kind, then the default sans family, and throws if neither has every
    /// glyph of the label; the caller disposes the returned font.
    /// </summary>
    internal static SKFont FontFor(string kind, int size, string label)
    {
        var name = kind switch
        {
            "mono" => OperatingSystem.IsWindows() ? "Consolas" : "Menlo",
            "serif" => OperatingSystem.IsWindows() ? "PMingLiU" : "Songti TC",
            _ => OperatingSystem.IsWindows() ? "Microsoft JhengHei" : "PingFang TC"
        };
        using var typeface = SKTypeface.FromFamilyName(name);
        using var fallback = SKTypeface.FromFamilyName(OperatingSystem.IsWindows() ? "Microsoft JhengHei" : "PingFang TC");
        var font = new SKFont(typeface, size); if (!font.ContainsGlyphs(label)) font.Typeface = fallback;
        if (!font.ContainsGlyphs(label)) { font.Dispose(); throw new InvalidDataException("目前字型無法顯示標示中的字元。"); } return font;
    }
    internal static BatesStamp Create(string label, double pageWidth, string family, int size, string align, bool bottom)
    {
        // Rendering at triple size keeps the scaled-down ink sharp, which is why the stroke sizes
        // below divide by 3.
        using var font = FontFor(family, size * 3, label);
        font.MeasureText(label, out var bounds);
        // Adds a 6-pixel margin on each side, so bounds 100.2 wide give width 113 and strokeWidth
        // about 37.67.
        var width = (int)Math.Ceiling(bounds.Width) + 12; var height = (int)Math.Ceiling(bounds.Height) + 12;
        var strokeWidth = width / 3d; var strokeHeight = height / 3d;
        // Leaves 8 units of page margin on each side.
        if (bounds.IsEmpty || strokeWidth + 16d > pageWidth) throw new InvalidDataException("標示文字超過頁寬，請縮短文字或減小字級。");
        using var bitmap = new SKBitmap(width, height, SKColorType.Rgba8888, SKAlphaType.Premul);
        using var canvas = new SKCanvas(bitmap); canvas.Clear(SKColors.White);
        using var ink = new SKPaint { Color = SKColors.Black, IsAntialias = true };
        // Shifting by the bounds origin puts the glyph box at the 6-pixel margin.
        canvas.DrawText(label, 6 - bounds.Left, 6 - bounds.Top, font, ink);
        var pixels = new byte[checked(width * height * 4)]; System.Runtime.InteropServices.Marshal.Copy(bitmap.GetPixels(), pixels, 0, pixels.Length);
        // With pageWidth 600 and strokeWidth 40, right alignment gives 552 and centre gives 280.
        var left = align == "left" ? 8d : align == "right" ? pageWidth - 8d - strokeWidth : (pageWidth - strokeWidth) / 2;
        // The band is at least twice the font size tall, plus 16 units of padding.
        return new BatesStamp(new Raster(width, height, pixels, strokeWidth, strokeHeight), left, Math.Max(size * 2, strokeHeight) + 16, bottom);
    }
}
