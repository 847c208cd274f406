/*
 * Finds screen boxes for marked text across a sequence of lines. Each line is followed by a
 * newline, and every character maps to its row and to the box of the first glyph covering it. Add
 * turns a raw range into one union box per row. Marks accepted by ReadableIdentities.Contains are
 * found by a regex on the raw text, and the others by ordinal search on a whitespace-free copy.
 */
using System.Text.RegularExpressions;

namespace JalriZa.Core;

public static class OfficeTextMatches
{
    /// <summary>Locates marked text in line order; every match yields one box per line it spans.
    /// CJK position marks are matched against the raw text, other marks ignore whitespace.</summary>
    public static Box[] Locate(IEnumerable<TextLine> lines, IEnumerable<string> marks)
    {
        var text = new System.Text.StringBuilder();
        var mapping = new List<(int Row, Box? Bounds)>();
        int row = 0;
        foreach (var line in lines)
        {
            for (int i = 0; i < line.Text.Length; i++) { text.Append(line.Text[i]); mapping.Add((row, line.Glyphs.FirstOrDefault(g => i >= g.Start && i < g.Start + g.Length)?.Bounds)); }
            // The newline entry has no box, so a range that crosses a line break adds nothing for
            // the break itself.
            text.Append('\n'); mapping.Add((row, null)); row++;
        }
        var value = text.ToString();
        var found = new List<Box>();
        void Add(int start, int length)
        {
            foreach (var grouped in mapping.Skip(start).Take(length).Where(m => m.Bounds?.Valid == true).GroupBy(m => m.Row)) found.Add(Box.Union(grouped.Select(m => m.Bounds!)));
        }
        var nonspace = new System.Text.StringBuilder();
        var positionOffsets = new List<int>();
        // positionOffsets maps each index in noSpace back to its raw index, so a
        // whitespace-insensitive hit can be widened to a raw range.
        for (int i = 0; i < value.Length; i++) if (!char.IsWhiteSpace(value[i])) { nonspace.Append(value[i]); positionOffsets.Add(i); }
        var noSpace = nonspace.ToString();
        var markPattern = new Regex(@"([\u3400-\u4DBF\u4E00-\u9FFF\uF900-\uFAFF]\s*○\s*(?:[\u3400-\u4DBF\u4E00-\u9FFF\uF900-\uFAFF](?:[1-9][0-9]*)?|[1-9][0-9]*))(?![A-Za-z0-9])(?:\s+([1-9][0-9]*)(?![A-Za-z0-9]))?", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
        var normalizedMarks = marks.Select(mark => new string(mark.Where(c => !char.IsWhiteSpace(c)).ToArray())).Where(mark => mark.Length > 0).ToHashSet(StringComparer.Ordinal);
        var positionMarks = normalizedMarks.Where(ReadableIdentities.Contains).ToHashSet(StringComparer.Ordinal);
        if (positionMarks.Count > 0) foreach (Match match in markPattern.Matches(value))
        {
            var baseSurnameGroup = match.Groups[1]; var positionSuffixGroup = match.Groups[2];
            var baseGlyphIndex = baseSurnameGroup.Index + baseSurnameGroup.Length - 1;
            Group markGroup = baseSurnameGroup;
            // A trailing number joins the mark only when the base ends in a non-digit glyph and
            // the number sits beside it. That means vertical overlap of at least 70% of the
            // smaller height and a gap between -10% and 75% of the base width. For base X=0, W=10,
            // Y=0, H=10 and number X=14, Y=1, H=10, overlap is 9 ≥ 7 and gap is 4 ≤ 7.5, so the
            // whole match is used.
            if (positionSuffixGroup.Success && !char.IsAsciiDigit(value[baseGlyphIndex]))
            {
                var baseBounds = mapping[baseGlyphIndex].Bounds;
                var suffixBounds = mapping[positionSuffixGroup.Index].Bounds;
                if (baseBounds is not null && suffixBounds is not null)
                {
                    var overlap = Math.Min(baseBounds.Y + baseBounds.Height, suffixBounds.Y + suffixBounds.Height) - Math.Max(baseBounds.Y, suffixBounds.Y);
                    var gap = suffixBounds.X - (baseBounds.X + baseBounds.Width);
                    if (overlap >= Math.Min(baseBounds.Height, suffixBounds.Height) * .7 && gap >= -baseBounds.Width * .1 && gap <= baseBounds.Width * .75) markGroup = match;
                }
            }
            if (positionMarks.Contains(new(markGroup.Value.Where(c => !char.IsWhiteSpace(c)).ToArray()))) Add(markGroup.Index, markGroup.Length);
        }
        foreach (var mark in normalizedMarks.Except(positionMarks))
            for (int i = 0; i < noSpace.Length;)
            {
                var at = noSpace.IndexOf(mark, i, StringComparison.Ordinal); if (at < 0) break;
                // The raw range runs from the first to the last matched character, including any
                // whitespace between them. The search resumes after the hit, so hits never
                // overlap.
                Add(positionOffsets[at], positionOffsets[at + mark.Length - 1] - positionOffsets[at] + 1); i = at + mark.Length;
            }
        return found.Distinct().ToArray();
    }
}
