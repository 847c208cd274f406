/*
 * Suppresses Word header and footer text that repeats on laid-out pages. Decorations collects
 * header and footer paragraph texts from a .docx unit list. BodyLines sorts positioned lines into
 * reading order, joins them and passes them to Body. Body blanks matching runs at the page's top
 * and bottom with spaces, keeping every offset, and BodyLines then cuts the result back into the
 * original lines.
 */
using System.Text.RegularExpressions;

namespace JalriZa.Core;

public static class OfficePageText
{
    /// <summary>Word 的 header/footer 可安全排序；其他 OOXML 結構不猜測為重複裝飾。</summary>
    public static (string[] Headers, string[] Footers) Decorations(IEnumerable<(string Unit, string Text, string? Error)> units, string extension)
    {
        // Only docx is handled, case-insensitive and with or without a leading dot; any other
        // extension yields two empty arrays.
        if (extension.TrimStart('.').ToLowerInvariant() != "docx") return ([], []);
        (string Unit, string Text, string? Error)[] all = units.ToArray();
        // Keeps error-free units named as a numbered header or footer part plus a paragraph
        // number, in input order.
        string[] Values(string part) => all.Where(u => u.Error == null && Regex.IsMatch(u.Unit,
            "^word/" + part + "[0-9]+\\.xml · 段落 [0-9]+$", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1))).Select(u => u.Text).ToArray();
        return (Values("header"), Values("footer"));
    }

    /// <summary>以座標重建閱讀順序，再只抑制與 Word 頁首/頁尾一致的週期文字。Layout 未知或單段解析錯誤時保留原文。</summary>
    public static IReadOnlyList<TextLine> BodyLines(IReadOnlyList<TextLine> lines, IReadOnlyList<string> headers, IReadOnlyList<string> footers, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        // With nothing to suppress, or any line lacking reliable coordinates, the input list is
        // returned unchanged.
        if (headers.Count + footers.Count == 0 || lines.Any(l => !l.Bounds.Valid || l.Estimated)) return lines;
        int[] order = Enumerable.Range(0, lines.Count).OrderBy(i => lines[i].Bounds.Y).ThenBy(i => lines[i].Bounds.X).ToArray();
        string joined = Body(string.Join("\n", order.Select(i => lines[i].Text)), headers, footers, token);
        TextLine[] result = lines.ToArray();
        int index = 0;
        foreach (int line in order)
        {
            // Body replaces characters one for one, so each line's slice stays at the same offset;
            // the +1 skips the joining newline, which may itself have been blanked.
            result[line] = lines[line] with { Text = joined.Substring(index, lines[line].Text.Length) };
            index += lines[line].Text.Length + 1;
        }
        return result;
    }

    /// <summary>頂端/底部閱讀順序的文字前綴，上限不掃描無限長頁面。</summary>
    public static (string[] Top, string[] Bottom) EdgeCandidates(IReadOnlyList<TextLine> lines, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        if (lines.Count > 20_000 || lines.Any(l => !l.Bounds.Valid || l.Estimated)) return ([], []);
        string[] ordered = lines.Where(l => !string.IsNullOrWhiteSpace(l.Text)).OrderBy(l => l.Bounds.Y).ThenBy(l => l.Bounds.X).Select(l => l.Text).ToArray();
        string[] Prefixes(IEnumerable<string> source, bool reverse)
        {
            var output = new List<string>();
            string text = "";
            foreach (string line in source.Take(16))
            {
                token.ThrowIfCancellationRequested();
                // Example: lines A, B, C give top prefixes A, AB, ABC and bottom prefixes C, BC,
                // ABC, using at most 16 lines and stopping once text exceeds 4096 characters.
                text = reverse ? line + text : text + line;
                if (text.Length > 4096) break;
                output.Add(text);
            }
            return output.ToArray();
        }
        return (Prefixes(ordered, false), Prefixes(ordered.Reverse(), true));
    }

    public static string Compact(string text) => new(text.Where(c => !char.IsWhiteSpace(c)).ToArray());

    public static string Body(string page, IReadOnlyList<string> headers, IReadOnlyList<string> footers, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        // Too many or too long decorations leave the page unchanged.
        if (headers.Count + footers.Count > 512 || headers.Concat(footers).Sum(s => (long)s.Length) > 128_000) return page;
        var headerText = headers.Select(Compact).Where(static s => s.Length is > 0 and <= 4096).ToHashSet(StringComparer.Ordinal);
        var footerText = footers.Select(Compact).Where(static s => s.Length is > 0 and <= 4096).ToHashSet(StringComparer.Ordinal);
        if (headerText.Count == 0 && footerText.Count == 0) return page;
        var lines = new List<(int Start, int End)>();
        int start = 0;
        for (int i = 0; i < page.Length; i++)
            if (page[i] is '\n' or '\r') { if (!string.IsNullOrWhiteSpace(page[start..i])) lines.Add((start, i)); start = i + 1; }
        if (start < page.Length && !string.IsNullOrWhiteSpace(page[start..])) lines.Add((start, page.Length));
        char[] chars = page.ToCharArray();
        int from = 0;
        for (; from < lines.Count && headerText.Count > 0; )
        {
            token.ThrowIfCancellationRequested();
            int? match = null;
            // Tries windows of up to 16 lines from the current start, and a later match overwrites
            // an earlier one, so the longest wins. Example: header "Page Title" matches lines
            // "Page" and "Title" together once whitespace is removed.
            for (int to = from; to < Math.Min(lines.Count, from + 16); to++)
            {
                if (lines[to].End - lines[from].Start > 4096) break;
                if (headerText.Contains(Compact(page[lines[from].Start..lines[to].End]))) match = to + 1;
            }
            if (match is null) break;
            int count = match.Value;
            // Spaces also overwrite newlines inside the block, keeping length fixed; the loop then
            // continues after it to strip stacked headers.
            Array.Fill(chars, ' ', lines[from].Start, lines[count - 1].End - lines[from].Start); from = count;
        }
        for (int to = lines.Count; to > from && footerText.Count > 0; )
        {
            token.ThrowIfCancellationRequested();
            int? match = null;
            // Mirrors the header pass from the bottom and never reaches lines already removed as
            // headers.
            for (int at = to - 1; at >= Math.Max(from, to - 16); at--)
            {
                if (lines[to - 1].End - lines[at].Start > 4096) break;
                if (footerText.Contains(Compact(page[lines[at].Start..lines[to - 1].End]))) match = at;
            }
            if (match is null) break;
            int first = match.Value;
            Array.Fill(chars, ' ', lines[first].Start, lines[to - 1].End - lines[first].Start); to = first;
        }
        return new string(chars);
    }
}
