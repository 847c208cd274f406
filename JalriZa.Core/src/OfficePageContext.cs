/*
 * Finds the one slide or worksheet section whose non-empty compacted unit texts exactly tile the
 * compacted text of the requested page, and returns that section's unit IDs. It returns null for
 * other extensions and when size limits or duplicate IDs are hit. It also returns null when a
 * matching section would equally cover another page, or when a second section also matches.
 */
namespace JalriZa.Core;

/// <summary>
/// Maps a whole preview page to its OOXML units when those units form an
/// unambiguous order-preserving cover of the page text.
/// </summary>
public static class OfficePageContext
{
    public static HashSet<int>? Units(IReadOnlyList<(int ID, string Kind, string Text)> units,
        string extension, IReadOnlyList<string> pages, int page, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        if (extension is not (".pptx" or ".xlsx")) return null;
        // Check the combined whole-call limits before indexing the
        // caller-controlled page.
        if (page < 0 || page >= pages.Count || pages.Count > 2000 || units.Count > 20000 ||
            pages.Sum(s => (long)s.Length) > 2000000 || units.Sum(u => (long)u.Text.Length) > 2000000 || units.Select(u => u.ID).Distinct().Count() != units.Count) return null;
        var text = OfficePageText.Compact(pages[page]); if (text.Length == 0) return null;
        var byID = units.ToDictionary(u => u.ID, u => u.Text);
        HashSet<int>? chosen = null;
        foreach (var section in ReaderSection.Build(units.Select(u => (u.ID, u.Kind)), extension))
        {
            token.ThrowIfCancellationRequested();
            // Only sections whose titles carry the slide or worksheet prefix are considered. Other
            // sections never qualify.
            if (!section.Title.StartsWith(extension == ".pptx" ? "投影片 " : "工作表「", StringComparison.Ordinal)) continue;
            var pieces = section.Units.Select(id => OfficePageText.Compact(byID[id])).Where(s => s.Length > 0).ToArray();
            if (!Covers(pieces, text, token)) continue;
            // A coincidental fragment, including duplicate identical slides,
            // must be ambiguous rather than silently selecting one of them.
            for (var i = 0; i < pages.Count; i++)
            {
                token.ThrowIfCancellationRequested();
                if (i != page && Covers(pieces, OfficePageText.Compact(pages[i]), token)) return null;
            }
            // A second qualifying section makes the result ambiguous, so null is returned instead
            // of either set.
            if (chosen != null) return null;
            chosen = section.Units.ToHashSet();
        }
        return chosen;
    }

    /// <summary>
    /// Tiles text with the pieces in any order, each piece used as many times as it occurs. With
    /// pieces ["ab", "c"] and text "abc", only "ab" matches at 0, then "c" at 2, and all counts
    /// reach zero. If two distinct pieces both match at one position (such as "a" and "ab"), the
    /// method returns false instead of trying alternatives. The length-sum check up front rejects
    /// any tiling that could not use every piece exactly.
    /// </summary>
    private static bool Covers(string[] pieces, string text, CancellationToken token)
    {
        if (pieces.Length is 0 or > 256 || text.Length > 32768 ||
            pieces.Sum(s => (long)s.Length) != text.Length) return false;
        var remaining = pieces.GroupBy(s => s, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);
        var position = 0;
        while (position < text.Length)
        {
            token.ThrowIfCancellationRequested();
            string? match = null;
            foreach (var (piece, count) in remaining)
            {
                if (count <= 0 || !text.AsSpan(position).StartsWith(piece, StringComparison.Ordinal)) continue;
                if (match != null) return false;
                match = piece;
            }
            if (match == null) return false;
            remaining[match]--; position += match.Length;
        }
        return remaining.Values.All(c => c == 0);
    }
}
