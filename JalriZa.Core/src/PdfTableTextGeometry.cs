/*
 * Checks that per-glyph coordinates for a PDF table cell line up with the cell's text, then uses
 * them to test a text range against an expected string and to turn a mask rectangle into text
 * ranges. Validate is the shared gate that MatchesIdentity and Ranges both call before they use
 * any glyph offset or bounds. Coordinates are normalized x, y, width and height in [0, 1], with a
 * 0.0005 allowance at the far edges. Glyphs must come in ascending, non-overlapping text order,
 * which Ranges relies on when it merges neighbouring hits.
 */
using System.Globalization;

namespace JalriZa.Core;

public static class PdfTableTextGeometry
{
    /// <summary>
    /// Throws InvalidDataException unless each glyph is non-null, lies inside the text on
    /// surrogate-pair boundaries, follows the previous glyph without overlap and sits inside the
    /// cell rectangle. Empty text with no glyphs passes.
    /// </summary>
    public static void Validate(
        PdfTableTextGlyph[] glyphs,
        string text,
        double[] cellBounds,
        CancellationToken token = default)
    {
        static InvalidDataException Invalid() => new("PDF表格逐字座標與原文不符，請重新讀取表格。");
        if (text is null || text.Length > 32_767 || glyphs is null || glyphs.Length > 32_767 ||
            cellBounds is not { Length: 4 } || cellBounds.Any(x => !double.IsFinite(x) || x is < 0 or > 1) ||
            cellBounds[2] <= 0 || cellBounds[3] <= 0 ||
            cellBounds[0] + cellBounds[2] > 1.0005 || cellBounds[1] + cellBounds[3] > 1.0005) throw Invalid();
        // An index is a legal glyph edge unless it falls between a high and a low surrogate; for a
        // string holding one astral character, index 1 is rejected.
        bool Boundary(int n) => n == 0 || n == text.Length ||
            !char.IsHighSurrogate(text[n - 1]) || !char.IsLowSurrogate(text[n]);
        var covered = new bool[text.Length];
        int previous = 0;
        foreach (var glyph in glyphs)
        {
            token.ThrowIfCancellationRequested();
            var bounds = glyph?.Bounds;
            // Offset is compared with the end of the previous glyph, so a glyph may start exactly
            // where the last one ended but never inside or before it.
            if (glyph is null || glyph.Offset < previous || glyph.Offset > text.Length ||
                glyph.Length <= 0 || glyph.Length > text.Length - glyph.Offset ||
                !Boundary(glyph.Offset) || !Boundary(glyph.Offset + glyph.Length) ||
                bounds is not { Length: 4 } || bounds.Any(x => !double.IsFinite(x) || x is < 0 or > 1) ||
                bounds[2] <= 0 || bounds[3] <= 0 ||
                bounds[0] + bounds[2] > 1.0005 || bounds[1] + bounds[3] > 1.0005 ||
                bounds[0] < cellBounds[0] - .0005 || bounds[1] < cellBounds[1] - .0005 ||
                bounds[0] + bounds[2] > cellBounds[0] + cellBounds[2] + .0005 ||
                bounds[1] + bounds[3] > cellBounds[1] + cellBounds[3] + .0005) throw Invalid();
            previous = glyph.Offset + glyph.Length;
            for (int n = glyph.Offset; n < previous; n++) covered[n] = true;
        }
        // Characters that no glyph covers are allowed only when they are whitespace, such as line
        // breaks or spaces between glyphs.
        for (int n = 0; n < text.Length; n++) if (!covered[n] && !char.IsWhiteSpace(text[n])) throw Invalid();
    }

    /// <summary>
    /// Returns true when the range spells original directly, or when it does so after dropping
    /// uncovered CR or LF characters. For text "王小\n明" with glyphs on offsets 0–1 and 3, range 0..4
    /// rebuilds to "王小明". An empty original or missing glyphs return false before validation, and a
    /// bad range throws.
    /// </summary>
    public static bool MatchesIdentity(
        string text,
        PdfTableCellSource source,
        PdfTableTextRange range,
        string original,
        CancellationToken token = default)
    {
        if (string.IsNullOrEmpty(original) || source.Glyphs is null) return false;
        Validate(source.Glyphs, text, source.Bounds, token);
        if (range.Offset < 0 || range.Offset > text.Length || range.Length <= 0 ||
            range.Length > text.Length - range.Offset) throw new InvalidDataException("PDF人物對應範圍無效。");
        if (text[range.Offset..(range.Offset + range.Length)] == original) return true;
        var owned = new bool[text.Length];
        foreach (var glyph in source.Glyphs)
            for (int n = glyph.Offset; n < glyph.Offset + glyph.Length; n++) owned[n] = true;
        var reconstructed = new System.Text.StringBuilder();
        bool hasWrappedBoundary = false;
        for (int n = range.Offset; n < range.Offset + range.Length; n++)
        {
            token.ThrowIfCancellationRequested();
            if (owned[n])
            {
                reconstructed.Append(text[n]);
                continue;
            }
            // Only uncovered line breaks are dropped; other uncovered whitespace stays in the
            // rebuilt string, and the match needs at least one dropped break.
            if (text[n] is '\n' or '\r')
            {
                hasWrappedBoundary = true;
                continue;
            }
            reconstructed.Append(text[n]);
        }
        return hasWrappedBoundary && reconstructed.ToString() == original;
    }

    /// <summary>
    /// Returns ascending text ranges for glyphs whose boxes overlap the mask with positive area;
    /// touching edges do not count. Each range is widened to whole text elements and merged with
    /// the previous one when they touch, overlap or are separated only by whitespace. A missing
    /// mask or glyph list throws instead of returning nothing.
    /// </summary>
    public static PdfTableTextRange[] Ranges(
        string text,
        PdfTableCellSource source,
        Box mask,
        CancellationToken token = default)
    {
        if (mask is null || !mask.Valid || source.Glyphs is null)
            throw new InvalidDataException("PDF表格缺少逐字座標，請重新建立工作；未猜測遮蔽位置。");
        Validate(source.Glyphs, text, source.Bounds, token);
        var ranges = new List<PdfTableTextRange>();
        var combining = StringInfo.ParseCombiningCharacters(text);
        foreach (var glyph in source.Glyphs)
        {
            token.ThrowIfCancellationRequested();
            var p = glyph.Bounds;
            if (Math.Min(p[0] + p[2], mask.X + mask.Width) > Math.Max(p[0], mask.X) &&
                Math.Min(p[1] + p[3], mask.Y + mask.Height) > Math.Max(p[1], mask.Y))
            {
                int start = Array.BinarySearch(combining, glyph.Offset);
                if (start < 0) start = ~start - 1;
                int end = Array.BinarySearch(combining, glyph.Offset + glyph.Length - 1);
                if (end < 0) end = ~end - 1;
                int after = end + 1 < combining.Length ? combining[end + 1] : text.Length;
                var range = new PdfTableTextRange(combining[start], after - combining[start]);
                if (ranges.Count > 0)
                {
                    var previous = ranges[^1];
                    // Math.Max keeps the merged end from shrinking when two glyphs fall in the
                    // same text element.
                    if (range.Offset <= previous.Offset + previous.Length)
                    {
                        ranges[^1] = new(
                            previous.Offset,
                            Math.Max(previous.Offset + previous.Length, range.Offset + range.Length) - previous.Offset);
                        continue;
                    }
                    // Whitespace-only gaps such as wrap breaks belong to the same visible run.
                    if (string.IsNullOrWhiteSpace(text[(previous.Offset + previous.Length)..range.Offset]))
                    {
                        ranges[^1] = new(previous.Offset, range.Offset + range.Length - previous.Offset);
                        continue;
                    }
                }
                ranges.Add(range);
            }
        }
        return [.. ranges];
    }
}
