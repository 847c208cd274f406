/*
 * Finds case-insensitive matches of a query in a page's text and maps them onto page boxes.
 * Located joins the page's lines with newlines and passes that string to Matches, which records
 * each hit's offset and a context snippet. Locate then walks the same lines again, adding one
 * character per line for the separator, to turn each hit's offset range into one box per touched
 * line. Next steps through a hit list and wraps at both ends.
 */
namespace JalriZa.Core;

public record DocumentSearchReply(DocumentSearchHit[] Hits, int[] UnsearchablePages, bool Truncated);

public static class DocumentTextSearch
{
    /// <summary>
    /// The selection is found by page and offset. A null or absent selection gives the last hit for
    /// a negative delta and the first hit otherwise. With 5 hits, index 0 and delta -1, the result
    /// is (0 + -1 + 5) % 5 = 4.
    /// </summary>
    public static DocumentSearchHit Next(IReadOnlyList<DocumentSearchHit> hits, DocumentSearchHit selected, int delta)
    { if (hits.Count == 0) return null; var i = Enumerable.Range(0, hits.Count).FirstOrDefault(i => hits[i].Page == selected?.Page && hits[i].Offset == selected?.Offset, -1); return hits[i < 0 ? delta < 0 ? hits.Count - 1 : 0 : (i + delta % hits.Count + hits.Count) % hits.Count]; }

    public static DocumentSearchHit[] Located(IReadOnlyList<TextLine> lines, string query, int page, int limit = 1000)
        => [.. Matches(string.Join('\n', lines.Select(l => l.Text)), query, page, limit).Select(hit => Locate(lines, hit))];

    public static DocumentSearchHit Locate(IReadOnlyList<TextLine> lines, DocumentSearchHit hit)
    {
        var offset = 0; var boxes = new List<Box>(); var estimated = false;
        foreach (var line in lines)
        {
            // Overlap of the hit with this line, in joined-text offsets. For lines "ab" and "cd",
            // a hit at offset 1 of length 3 covers [1,2) of the first line and [3,4) of the
            // second.
            var start = Math.Max(offset, hit.Offset); var end = Math.Min(offset + line.Text.Length, hit.Offset + hit.Length);
            if (end > start)
            {
                var glyphs = line.Glyphs.Where(g => g.Start < end - offset && g.Start + g.Length > start - offset && g.Bounds.Valid).ToArray();
                if (glyphs.Length != 0)
                {
                    boxes.Add(Box.Union(glyphs.Select(g => g.Bounds))); estimated |= line.Estimated;
                }
                else if (line.Bounds.Valid)
                {
                    // No glyph with usable bounds overlaps the hit, so the whole line box is used
                    // and the hit is marked estimated.
                    boxes.Add(line.Bounds); estimated = true;
                }
            }
            offset += line.Text.Length + 1;
        }
        return hit with { Bounds = boxes.ToArray(), Estimated = estimated };
    }

    public static DocumentSearchHit[] Matches(string text, string query, int page, int limit = 1000)
    {
        query = query.Trim(); if (query.Length is 0 or > 200 || limit < 1) return [];
        var found = new List<DocumentSearchHit>();
        for (var index = 0; index < text.Length && found.Count < limit;)
        {
            var hit = text.IndexOf(query, index, StringComparison.OrdinalIgnoreCase); if (hit < 0) break;
            var start = Math.Max(0, hit - 40); var end = Math.Min(text.Length, hit + query.Length + 60);
            // Widens the snippet so neither edge splits a surrogate pair.
            if (start > 0 && char.IsLowSurrogate(text[start])) start--;
            if (end < text.Length && char.IsLowSurrogate(text[end])) end++;
            // Each newline becomes one space, so the length is unchanged and hit - start is still
            // the match position inside the snippet.
            found.Add(new(page, hit, text[start..end].Replace('\n', ' '), query.Length, null, false, hit - start));
            // Searching resumes after the match, so matches never overlap.
            index = hit + query.Length;
        }
        return [.. found];
    }
}
