/*
 * Turns page-range text such as "1-3,5" into sorted, distinct, zero-based page indices. It also
 * accepts full-width commas and tildes as separators. With count 5, that input gives [0, 1, 2, 4].
 */
namespace JalriZa.Core;

public static class PdfSourcePages
{
    public static int[] Parse(string text, int count)
    {
        if (text.Length > 20_000 || count < 1) throw new ArgumentException("頁碼格式無效。");
        var result = new SortedSet<int>();
        foreach (var token in text.Replace('，', ',').Replace('～', '-').Replace('~', '-').Split(','))
        {
            var ends = token.Split('-');
            // A single number yields from == to, because ends[^1] is also ends[0]. An empty token
            // fails to parse and throws.
            if (ends.Length > 2 || !int.TryParse(ends[0], out var from)
                || !int.TryParse(ends[^1], out var to) || from < 1 || to < from || to > count)
                throw new ArgumentException($"請輸入 1～{count} 內的頁碼，例如 1-3,5。");
            for (var page = from - 1; page < to; page++) result.Add(page);
        }
        return result.ToArray();
    }
}
