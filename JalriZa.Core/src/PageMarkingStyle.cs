namespace JalriZa.Core;

/// <summary>
/// How one page marking is set: a header or footer by its alignment (left, center, right), a
/// watermark by its placement (diagonal, center, upper, lower) and opacity in percent.
/// </summary>
public sealed record PageMarkingStyle(string Position, decimal Size, decimal? Opacity, string Font)
{
    public static PageMarkingStyle Horizontal(string align, decimal size, string font) => new(align, size, null, font);

    public static PageMarkingStyle Watermark(string placement, decimal size, decimal opacity, string font) => new(placement, size, opacity, font);
}

/// <summary>The font families page markings can use, in the order the font picker lists them.</summary>
public static class PageMarkingFonts
{
    public static readonly string[] Families = ["sans", "serif", "mono"];
}
