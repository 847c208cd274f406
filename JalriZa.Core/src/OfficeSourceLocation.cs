/*
 * Maps a character range of an extracted text unit onto highlight boxes on rendered pages. Find
 * flattens every page's lines into one whitespace-free string, keeping an anchor per kept
 * character with its page, row, page offset and glyph box. It then searches that string for the
 * whole unit and projects the requested range onto each hit. Each hit becomes a candidate holding
 * one union box per line, grouped by page.
 */
namespace JalriZa.Core;

public static class OfficeSourceLocation
{
    public static (OfficeFocusCandidate[] Candidates, bool Truncated) Find(
        string unit, int offset, int length, IEnumerable<(int Page, IReadOnlyList<TextLine> Lines)> pages,
        CancellationToken token = default, int limit = 32,
        IReadOnlyList<string>? pageHeaders = null, IReadOnlyList<string>? pageFooters = null,
        Func<int, IReadOnlyList<TextLine>, (IReadOnlyList<string> Headers, IReadOnlyList<string> Footers)>? pageMargins = null,
        IReadOnlyList<string>? tableHeaders = null, Func<int, int, bool>? isVisible = null)
    {
        if (offset < 0 || length < 1 || offset > unit.Length - length || limit is < 1 or > 32)
            throw new InvalidDataException("搜尋原文範圍無效。");
        var wanted = new string(unit.Where(c => !char.IsWhiteSpace(c)).ToArray());
        // prefix and expected count only non-whitespace characters, so a hit on the whole unit
        // maps back to the requested range. For unit "甲 乙丙" with offset 2 and length 2, prefix is
        // 1 and expected is 2, so anchors at+1 and at+2 are used.
        var prefix = unit[..offset].Count(c => !char.IsWhiteSpace(c));
        var expected = unit.Substring(offset, length).Count(c => !char.IsWhiteSpace(c));
        if (expected == 0 || wanted.Length == 0) throw new InvalidDataException("搜尋範圍沒有可定位文字。");
        var seen = new System.Text.StringBuilder();
        var anchors = new List<Anchor>();
        long docChars = 0; const long maxDocChars = 2_000_000;
        foreach (var (page, lines) in pages)
        {
            token.ThrowIfCancellationRequested();
            // The budget counts each page's line text plus one separator between lines, before any
            // margin text is removed; seen is capped separately inside the loop.
            int textRow = 0, column = 0; docChars += lines.Sum(l => (long)l.Text.Length) + Math.Max(0, lines.Count - 1);
            if (docChars > maxDocChars) throw new InvalidDataException("文件文字量超過定位上限，請從原文清單核對。");
            var (headers, footers) = pageMargins?.Invoke(page, lines) ?? (pageHeaders ?? [], pageFooters ?? []);
            var searchable = OfficePageText.BodyLines(lines, headers, footers, token);
            if (tableHeaders is { Count: > 0 }) searchable = OfficePageText.BodyLines(searchable, tableHeaders, [], token);
            foreach (var line in lines)
            {
                token.ThrowIfCancellationRequested();
                if (seen.Length + line.Text.Length > maxDocChars) throw new InvalidDataException("文件文字量超過定位上限，請從原文清單核對。");
                var boxes = new Box?[line.Text.Length];
                foreach (var glyph in line.Glyphs.Where(g => g.Bounds.Valid && g.Start >= 0 && g.Length > 0 && g.Start <= line.Text.Length - g.Length))
                    for (int i = glyph.Start; i < glyph.Start + glyph.Length; i++) boxes[i] = glyph.Bounds;
                // A character is kept only where the same row and column of searchable hold
                // non-whitespace, so searchable must have a row for every line that is at least as
                // long. column adds one per line, which makes Offset a page-level position.
                for (int i = 0; i < line.Text.Length; i++)
                    if (!char.IsWhiteSpace(searchable[textRow].Text[i]))
                    {
                        seen.Append(line.Text[i]);
                        anchors.Add(new(page, textRow, column + i, boxes[i]));
                    }
                column += line.Text.Length + 1; textRow++;
            }
        }
        var text = seen.ToString();
        var spans = new List<OfficeFocusCandidate>();
        int start = 0, matches = 0; bool hiddenMatch = false;
        while (start <= text.Length - wanted.Length)
        {
            token.ThrowIfCancellationRequested();
            var at = text.IndexOf(wanted, start, StringComparison.Ordinal);
            if (at < 0) break;
            // Every hit, shown or skipped, counts toward limit and toward the candidate index. The
            // hit after the limit ends the search with the flag set.
            if (++matches > limit) return ([.. spans], true);
            var matched = anchors.Skip(at + prefix).Take(expected).ToArray();
            // A hit is skipped and the flag set when the range runs past the anchors, a character
            // has no glyph box, or isVisible rejects it.
            if (matched.Length != expected || matched.Any(a => a.Bounds is null || (isVisible is not null && !isVisible(a.Page, a.Offset)))) { hiddenMatch = true; start = at + 1; continue; }
            var pageSpans = matched.GroupBy(a => a.Page).Select(page => new OfficeFocusSpan(page.Key, page.GroupBy(a => a.Line).Select(row => Box.Union(row.Select(a => a.Bounds!))).ToArray())).ToArray();
            spans.Add(new(matches - 1, pageSpans));
            start = at + 1;
        }
        return ([.. spans], hiddenMatch);
    }
    private record Anchor(int Page, int Line, int Offset, Box? Bounds);
}
