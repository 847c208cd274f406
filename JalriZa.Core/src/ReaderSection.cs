/*
 * Groups located text units into titled reader sections and returns each section's unit positions
 * in display order. How the units are grouped depends on the file extension. Cell also parses
 * table-cell locations.
 */
using System.Text.RegularExpressions;

namespace JalriZa.Core;

public record ReaderSection(string Title, int[] Units)
{
    /// <summary>
    /// Passes a null capability for every unit, so none of them is moved into the hidden-text
    /// section.
    /// </summary>
    public static ReaderSection[] Build(IEnumerable<(int Position, string Unit)> units, string extension) =>
        Build(units.Select(u => (u.Position, u.Unit, (string?)null)), extension);

    public static ReaderSection[] Build(IEnumerable<(int Position, string Unit, string? Capability)> units, string extension)
    {
        // For .odt the title is the location text before the first " · ". Body units that carry a
        // capability go to a separate hidden-and-revision section. The body section sorts first,
        // and the other sections keep the order in which they first appeared.
        if (extension == ".odt") return units.GroupBy(u =>
            {
                var separator = u.Unit.IndexOf(" · ", StringComparison.Ordinal);
                var title = separator < 0 ? u.Unit : u.Unit[..separator];
                return title == "文件正文" && u.Capability is not null ? "隱藏與修訂文字" : title;
            })
            .OrderBy(g => g.Key == "文件正文" ? 0 : 1)
            .Select(g => new ReaderSection(g.Key, g.Select(u => u.Position).ToArray())).ToArray();
        // Any other extension yields no sections.
        if (extension is not (".docx" or ".pptx" or ".xlsx")) return [];
        var groups = new Dictionary<string, List<int>>();
        var order = new Dictionary<string, int>();
        foreach (var unit in units)
        {
            var title = extension == ".docx" ? "其他文字（頁首頁尾及註解）" : "其他簡報文字（母片及版面）";
            // A unit not matched below sorts after numbered sections, and ties are broken by
            // title.
            var value = int.MaxValue;
            if (extension == ".docx" && (unit.Unit.StartsWith("文件正文") || unit.Unit.StartsWith("word/document.xml"))) { title = "文件正文"; value = 0; }
            var slide = Regex.Match(unit.Unit, @"^投影片 ([0-9]+)");
            // Slides sort by number, so slide 12 gets order 12 and comes after slide 3, which
            // plain string order would not give.
            if (extension == ".pptx" && slide.Success) { value = int.Parse(slide.Groups[1].Value); title = "投影片 " + value; }
            if (extension == ".xlsx")
            {
                title = "工作簿附屬文字";
                var cell = Regex.Match(unit.Unit, @"^(工作表「.+」(?:（隱藏）)?) · [A-Z]{1,3}[1-9][0-9]*$");
                // A sheet keeps the order it was first given, which is the number of groups
                // present when it first appeared. For example, the third distinct title gets 2.
                if (cell.Success) { title = cell.Groups[1].Value; value = order.GetValueOrDefault(title, groups.Count); }
            }
            if (!groups.TryGetValue(title, out var list)) groups[title] = list = [];
            list.Add(unit.Position); order[title] = value;
        }
        return groups.OrderBy(g => order[g.Key]).ThenBy(g => g.Key, StringComparer.Ordinal).Select(g => new ReaderSection(g.Key, [.. g.Value])).ToArray();
    }

    public static (string Part, int Row, int Column)? Cell(string location)
    {
        // Part joins the prefix and the table number with a colon. For example, "X · 表格 2 列 3 欄 4"
        // gives ("X:2", 3, 4). Text that does not match gives null.
        var match = Regex.Match(location, @"^(.*?) · 表格 ([0-9]+) 列 ([0-9]+) 欄 ([0-9]+)");
        return match.Success ? (match.Groups[1].Value + ":" + match.Groups[2].Value,
            int.Parse(match.Groups[3].Value), int.Parse(match.Groups[4].Value)) : null;
    }
}
