/*
 * Maps character ranges over the concatenated text of comparison units onto highlight rectangles
 * for one page. Each unit occupies its text plus one separator position, ranges are validated
 * against that concatenation, and each unit on the page has the ranges that overlap it clipped to
 * unit-local slices. Those slices are matched against the glyphs of the unit's layout line. The
 * glyph rectangles are emitted, or the unit's own rectangle when matching is only approximate. Any
 * disagreement between layout and inputs throws the same invalid-data exception.
 */
using System.Text.Json;

namespace JalriZa.Core;

public record ComparisonLineGeometry(int Line, string Text, ComparisonGlyph[] Glyphs, bool Estimated = false);

public record ComparisonPageGeometry(string Fingerprint, int Page, ComparisonLineGeometry[] Lines);

public record ComparisonHighlights(double[][] Rects, bool Approximate, int Unlocated);

public static class ComparisonGeometry
{
    public static ComparisonHighlights Project(ComparisonPageGeometry layout, string fingerprint, int page, ComparisonUnit[] units, ComparisonInlineRange[] ranges, bool coarse = false, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        if (layout.Fingerprint != fingerprint || layout.Page != page || page < 0 || units.Length > 100_000 || layout.Lines.Length > 100_000 || layout.Lines.Sum(l => (long)l.Glyphs.Length) > 500_000) throw Invalid();
        // Each unit adds one separator, so units "ab" and "c" give total 5, with "ab" at 0–1 and
        // "c" at 3.
        long total = units.Sum(u => (long)u.Text.Length + 1);
        if (total > 20_100_000L || ranges.Length > 100_000) throw Invalid();
        int next = 0;
        foreach (var r in ranges)
        {
            // Ranges must be non-empty, ascending and non-overlapping, though touching is allowed,
            // and must end by total−1: with total 5, a range may end at 4 but not 5.
            if (r.Location < next || r.Length <= 0 || r.Location >= total || r.Length > total - 1 - r.Location) throw Invalid();
            next = r.Location + r.Length;
        }
        var lines = new Dictionary<int, ComparisonLineGeometry>();
        // A negative or repeated line number throws instead of silently replacing an entry.
        foreach (var line in layout.Lines) if (line.Line < 0 || !lines.TryAdd(line.Line, line)) throw Invalid();

        var output = new List<double[]>();
        bool approximate = false;
        int unlocated = 0;
        int offset = 0, rangeIndex = 0, unitIndex = 0;
        foreach (var unit in units)
        {
            token.ThrowIfCancellationRequested();
            // The offset advances for units on every page, so positions stay aligned with the
            // whole concatenation.
            int start = offset;
            offset += unit.Text.Length + 1;
            if (unit.Page != page) continue;
            string text = unit.Text; int len = text.Length;
            while (rangeIndex < ranges.Length && ranges[rangeIndex].Location + ranges[rangeIndex].Length <= start) rangeIndex++;
            var slices = new List<(int Start, int End)>();
            // Units and ranges both ascend, so rangeIndex only moves forward; a unit at start 3
            // with length 4 and range 5..9 yields slice (2,4).
            for (int i = rangeIndex; i < ranges.Length && ranges[i].Location < start + len; i++)
            {
                var r = ranges[i]; int s = Math.Max(start, r.Location), e = Math.Min(start + len, r.Location + r.Length);
                if (e > s) slices.Add((s - start, e - start));
            }
            // Units without any highlighted slice skip the geometry checks below.
            if (slices.Count == 0) continue;
            // The layout line must carry exactly the unit's text, or glyph offsets would point at
            // other characters.
            if (!lines.TryGetValue(unit.Line, out var geometry) || geometry.Text != text) throw Invalid();
            int prevEnd = 0;
            foreach (var g in geometry.Glyphs)
            {
                // Glyphs must be ascending, non-overlapping and inside the text, each with a valid
                // four-value rectangle.
                if (g.Start < prevEnd || g.Length <= 0 || g.Start >= len || g.Length > len - g.Start || g.Rect.Length != 4 || !new Box(g.Rect[0], g.Rect[1], g.Rect[2], g.Rect[3]).Valid) throw Invalid();
                prevEnd = g.Start + g.Length;
            }
            var local = new List<double[]>();
            bool unmatched = false;
            int glyphIndex = 0;
            foreach (var slice in slices)
            {
                token.ThrowIfCancellationRequested();
                int cursor = slice.Start;
                while (glyphIndex < geometry.Glyphs.Length && geometry.Glyphs[glyphIndex].Start + geometry.Glyphs[glyphIndex].Length <= slice.Start) glyphIndex++;
                // glyphIndex persists across slices because slices ascend.
                int i = glyphIndex;
                while (i < geometry.Glyphs.Length && geometry.Glyphs[i].Start < slice.End)
                {
                    var g = geometry.Glyphs[i++]; int segS = Math.Max(slice.Start, g.Start), segE = Math.Min(slice.End, g.Start + g.Length);
                    // Uncovered characters before a glyph mark the unit unmatched, unless they are
                    // whitespace.
                    if (segS > cursor && !string.IsNullOrWhiteSpace(text[cursor..segS])) unmatched = true;
                    // A glyph spanning two slices contributes its rectangle once per slice.
                    cursor = Math.Max(cursor, segE); local.Add(g.Rect);
                }
                if (cursor < slice.End && !string.IsNullOrWhiteSpace(text[cursor..slice.End])) unmatched = true;
            }
            // Coarse or estimated input, unmatched text, or exceeding 4096 rectangles falls back
            // to the unit's whole rectangle.
            if (coarse || unit.Estimated || geometry.Estimated || unmatched || output.Count + local.Count > 4096)
            {
                approximate = true; var r = unit.Rect;
                // The fallback rectangle is used only if valid and under the cap; otherwise the
                // unit counts as unlocated.
                if (r != null && r.Length == 4 && new Box(r[0], r[1], r[2], r[3]).Valid && output.Count < 4096) output.Add(r); else unlocated++;
            }
            else if (local.Count == 0) unlocated++;
            else output.AddRange(local);
        }
        return new ComparisonHighlights(output.ToArray(), approximate, unlocated);
    }
    internal static InvalidDataException Invalid() => new("比較字詞位置與原文不符，請重新比較。");
    internal static bool ValidRect(double[] r) => r.Length == 4 && new Box(r[0], r[1], r[2], r[3]).Valid;
}
