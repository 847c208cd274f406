/*
 * Puts OCR text lines into reading order: lines sorted by vertical center are grouped into rows,
 * and each row is read left to right. A known field label followed closely on the same row by a
 * non-label value is merged with that value into one line.
 */
namespace JalriZa.Core;

public static class OcrReadingOrder
{
    private static readonly HashSet<string> Labels = new(StringComparer.Ordinal)
    {
        "姓名", "申請人", "當事人", "被告", "原告", "受任人", "委任人", "聯絡人",
        "負責人", "被害人", "告訴人", "法官", "審判長", "檢察官", "書記官", "代理人",
        "帳號", "帳戶", "電話", "手機", "身分證字號", "身份證字號", "地址", "住址"
    };

    public static List<TextLine> Arrange(IEnumerable<TextLine> input)
    {
        var rows = new List<List<TextLine>>();
        foreach (var line in input.OrderBy(l => l.Bounds.Y + l.Bounds.Height / 2))
        {
            var row = rows.LastOrDefault();
            // A line joins the latest row only if it lines up with every line already in it;
            // otherwise it starts a new row.
            if (row is null || !row.All(l => SameRow(l.Bounds, line.Bounds)))
                rows.Add([line]);
            else row.Add(line);
        }

        var result = new List<TextLine>();
        foreach (var row in rows)
        {
            var cells = row.OrderBy(l => l.Bounds.X).ToArray();
            for (var i = 0; i < cells.Length; i++)
            {
                var label = cells[i];
                if (i + 1 < cells.Length && Labels.Contains(label.Text.Trim().TrimEnd('：', ':')))
                {
                    var value = cells[i + 1];
                    var gap = value.Bounds.X - label.Bounds.X - label.Bounds.Width;
                    // The gap must be at least 0 and at most the smaller of 0.08 and twice the
                    // shorter height, so heights 0.02 and 0.03 allow up to 0.04.
                    if (gap >= 0 && gap <= Math.Min(0.08, 2 * Math.Min(label.Bounds.Height, value.Bounds.Height))
                        && !Labels.Contains(value.Text.Trim().TrimEnd('：', ':')))
                    {
                        // Value glyph Start positions shift by the label length plus the inserted
                        // space, so they index into the joined Text.
                        var offset = label.Text.Length + 1;
                        result.Add(label with
                        {
                            Id = $"{label.Id}+{value.Id}",
                            Text = $"{label.Text} {value.Text}",
                            Bounds = Box.Union([label.Bounds, value.Bounds]),
                            Glyphs = [.. label.Glyphs, .. value.Glyphs.Select(g => g with { Start = g.Start + offset })],
                            Estimated = label.Estimated || value.Estimated
                        });
                        i++;
                        continue;
                    }
                }
                result.Add(label);
            }
        }
        return result;
    }

    private static bool SameRow(Box a, Box b)
    {
        var am = a.Y + a.Height / 2;
        var bm = b.Y + b.Height / 2;
        // Rows match when the vertical centers differ by at most 0.45 of the smaller height, so
        // heights 0.02 and 0.04 allow 0.009.
        return Math.Abs(am - bm) <= 0.45 * Math.Min(a.Height, b.Height);
    }
}
