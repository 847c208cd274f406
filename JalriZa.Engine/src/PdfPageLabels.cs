/*
 * Reads, writes and checks PDF page labels in the catalog's /PageLabels number tree using
 * PdfSharp. Read walks the tree into a per-page array, giving each page the range entry that
 * starts nearest before it. Apply compresses a per-page list back into range entries. Verify reads
 * a document back and compares it with the expected list. Validate bounds the style, prefix and
 * number, and runs on every label that is read or applied.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace JalriZa.Engine;

public sealed record PdfPageLabel(string? Style, string Prefix, int Number)
{
    public void Validate()
    {
        // The allowed styles are the five PDF numbering names plus null for a prefix-only label;
        // roman numbers are capped at one million and letter numbers at 26000, while decimal
        // numbers are bounded only by int.
        var styles = new[] { null, "/D", "/r", "/R", "/a", "/A" };
        if (!styles.Contains(Style) || Prefix is null || Prefix.Length > 512 || Prefix.Any(char.IsControl) ||
            Number < 1 || (Style is "/r" or "/R" && Number > 1_000_000) ||
            (Style is "/a" or "/A" && Number > 26 * 1000))
            throw new InvalidDataException("PDF 頁碼標籤格式或長度超過支援範圍。");
    }
}

public static class PdfPageLabels
{
    /// <summary>
    /// Resolves an indirect reference to its object; any other item, including null, is returned
    /// unchanged.
    /// </summary>
    private static PdfItem Value(PdfItem? item) => item is PdfReference reference ? reference.Value : item!;
    private static int Integer(PdfItem? item) => Value(item) switch
    {
        PdfInteger i => i.Value, PdfIntegerObject i => i.Value, _ => throw new InvalidDataException("PDF 頁碼標籤數字無效。")
    };
    public static PdfPageLabel[] Read(string source, CancellationToken token = default)
    {
        using var document = PdfReader.Open(source, PdfDocumentOpenMode.Import);
        return Read(document, token);
    }
    public static PdfPageLabel[] Read(PdfDocument document, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        var count = document.PageCount;
        if (count is < 1 or > 100_000) throw new InvalidDataException("PDF 頁碼標籤頁數無效。");
        var empty = new PdfPageLabel[count];
        // A missing or explicit-null /PageLabels entry yields an all-null array, meaning no
        // labels; any other non-dictionary value is rejected.
        if (Value(document.Internals.Catalog.Elements["/PageLabels"]) is not PdfDictionary root)
        {
            if (Value(document.Internals.Catalog.Elements["/PageLabels"]) is null or PdfNull) return empty;
            throw new InvalidDataException("PDF 頁碼標籤目錄無效。");
        }
        var labels = new SortedDictionary<int, PdfPageLabel>();
        var seen = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        // This is a depth-first walk with an explicit stack. The reference-equality seen set
        // rejects cycles and shared nodes, and the depth and node limits bound the work.
        var stack = new Stack<(PdfDictionary Node, int Depth)>([(root, 0)]);
        while (stack.TryPop(out var item))
        {
            token.ThrowIfCancellationRequested();
            var (node, depth) = item;
            if (depth > 64 || !seen.Add(node) || seen.Count > 100_000)
                throw new InvalidDataException("PDF 頁碼標籤樹過大或循環。");
            var kids = Value(node.Elements["/Kids"]);
            var nums = Value(node.Elements["/Nums"]);
            // A node is either an intermediate node with /Kids or a leaf with /Nums, never both; a
            // node with neither contributes nothing.
            if (kids is not null && nums is not null) throw new InvalidDataException("PDF 頁碼標籤樹結構無效。");
            if (kids is not null)
            {
                if (kids is not PdfArray array || array.Elements.Count > 100_000 - stack.Count)
                    throw new InvalidDataException("PDF 頁碼標籤樹過大。");
                foreach (var child in array.Elements)
                    stack.Push((Value(child) as PdfDictionary ?? throw new InvalidDataException("PDF 頁碼標籤子節點無效。"), depth + 1));
                continue;
            }
            if (nums is not null)
            {
                if (nums is not PdfArray pairs || pairs.Elements.Count % 2 != 0 || pairs.Elements.Count > 200_000)
                    throw new InvalidDataException("PDF 頁碼標籤配對無效。");
                for (var i = 0; i < pairs.Elements.Count; i += 2)
                {
                    var index = Integer(pairs.Elements[i]);
                    // Each key must be a page index inside the document and must appear only once
                    // across the whole tree.
                    if (index is < 0 || index >= count || labels.ContainsKey(index) ||
                        Value(pairs.Elements[i + 1]) is not PdfDictionary dictionary)
                        throw new InvalidDataException("PDF 頁碼標籤頁面無效或重複。");
                    var style = Value(dictionary.Elements["/S"]) switch
                    {
                        PdfName n => n.Value, PdfNameObject n => n.Value, null => null,
                        _ => throw new InvalidDataException("PDF 頁碼標籤樣式無效。")
                    };
                    var prefix = Value(dictionary.Elements["/P"]) switch
                    {
                        PdfString s => s.Value, PdfStringObject s => s.Value, null => "",
                        _ => throw new InvalidDataException("PDF 頁碼標籤前綴無效。")
                    };
                    var start = dictionary.Elements["/St"] is null ? 1 : Integer(dictionary.Elements["/St"]);
                    var label = new PdfPageLabel(style, prefix, start);
                    label.Validate();
                    labels.Add(index, label);
                }
            }
        }
        // Spreads the sorted range starts over the pages: pages before the first start stay null,
        // and each later page takes the last start at or before it.
        var segmentIndex = 0;
        var ordered = labels.ToArray();
        long total = 0;
        for (var page = 0; page < count; page++)
        {
            token.ThrowIfCancellationRequested();
            if (ordered.Length != 0 && page >= ordered[0].Key)
            {
                while (segmentIndex + 1 < ordered.Length && ordered[segmentIndex + 1].Key <= page) segmentIndex++;
                var segment = ordered[segmentIndex];
                // The number advances by the page's distance from the range start; for example,
                // start 5 at index 3 gives index 7 the number 9. A style-less label stays at 1.
                var value = segment.Value.Style is null ? 1L : (long)segment.Value.Number + page - segment.Key;
                if (value > int.MaxValue) throw new InvalidDataException("PDF 頁碼標籤流水號超過支援範圍。");
                var label = segment.Value with { Number = (int)value };
                label.Validate();
                // Each page repeats its range's prefix, so the total prefix bytes across all pages
                // are capped at 8 MiB.
                total += System.Text.Encoding.UTF8.GetByteCount(label.Prefix);
                if (total > 8L * 1024 * 1024) throw new InvalidDataException("PDF 頁碼標籤總量過大。");
                empty[page] = label;
            }
        }
        return empty;
    }
    public static void Apply(PdfDocument document, IReadOnlyList<PdfPageLabel?> labels, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        if (labels.Count != document.PageCount || labels.Count is < 1 or > 100_000)
            throw new InvalidDataException("PDF 頁碼標籤與頁數不符。");
        foreach (var label in labels)
        {
            token.ThrowIfCancellationRequested();
            label?.Validate();
        }
        // With no labels at all, the catalog entry is removed rather than written empty.
        if (labels.All(l => l is null)) { document.Internals.Catalog.Elements.Remove("/PageLabels"); return; }
        if (labels.Sum(l => (long)System.Text.Encoding.UTF8.GetByteCount(l?.Prefix ?? "")) > 8L * 1024 * 1024)
            throw new InvalidDataException("PDF 頁碼標籤總量過大。");
        var array = new PdfArray(document);
        PdfPageLabel? previous = null;
        for (var page = 0; page < labels.Count; page++)
        {
            token.ThrowIfCancellationRequested();
            // A null entry becomes a decimal label equal to its one-based page number.
            var label = labels[page] ?? new PdfPageLabel("/D", "", page + 1);
            // A new range starts only when the style or prefix changes, or when a styled number
            // does not follow the previous one by one; for example, decimal 1,2,3,7 yields ranges
            // at indices 0 and 3.
            if (previous is null || previous.Style != label.Style || previous.Prefix != label.Prefix ||
                (label.Style is not null && previous.Number + 1L != label.Number))
            {
                var dictionary = new PdfDictionary(document);
                // A style-less label writes only /P, because Read gives such labels the number 1
                // regardless.
                if (label.Style is not null)
                {
                    dictionary.Elements["/S"] = new PdfName(label.Style);
                    dictionary.Elements["/St"] = new PdfInteger(label.Number);
                }
                dictionary.Elements["/P"] = new PdfString(label.Prefix, PdfStringEncoding.Unicode);
                array.Elements.Add(new PdfInteger(page));
                array.Elements.Add(dictionary);
            }
            previous = label;
        }
        var root = new PdfDictionary(document);
        root.Elements["/Nums"] = array;
        document.Internals.Catalog.Elements["/PageLabels"] = root;
    }
    public static void Verify(PdfDocument document, IReadOnlyList<PdfPageLabel?> expected, CancellationToken token = default)
    {
        var actual = Read(document, token);
        // When any label is expected, null expectations are compared with the decimal default that
        // Apply writes for them; when none is expected, every page must read back as null.
        var any = expected.Any(l => l is not null);
        if (actual.Length != expected.Count ||
            !actual.Select((label, i) => label == (expected[i] ?? (any ? new PdfPageLabel("/D", "", i + 1) : null))).All(x => x))
            throw new InvalidDataException("PDF 頁碼標籤讀回驗證失敗。");
    }
}
