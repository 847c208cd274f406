using System.Text;
using System.Xml.Linq;
using JalriZa.Core;

namespace JalriZa.Engine;

/// <summary>
/// An ODT package opened for text work: content.xml and styles.xml are parsed once, text is read
/// by the ODF white-space rules, and the package is written back through OdtArchive.
/// </summary>
public sealed class OdtTextPackage
{
    public static readonly XNamespace Office = "urn:oasis:names:tc:opendocument:xmlns:office:1.0",
        Style = "urn:oasis:names:tc:opendocument:xmlns:style:1.0",
        Table = "urn:oasis:names:tc:opendocument:xmlns:table:1.0",
        Text = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
    readonly Dictionary<string, byte[]> parts;
    internal readonly Dictionary<string, XDocument> Documents = new(StringComparer.Ordinal);

    /// <summary>
    /// A package opened for review must have every element of content.xml and styles.xml pass
    /// OdtTextPolicy; callers prepare the bytes with OdtSavedFields first.
    /// </summary>
    public OdtTextPackage(byte[] bytes, bool review)
    {
        parts = OdtArchive.Read(bytes);
        foreach (var part in new[] { "content.xml", "styles.xml" })
            if (parts.TryGetValue(part, out var data)) Documents[part] = OdtArchive.Xml(data);
        if (review)
            foreach (var element in Documents.Values.SelectMany(d => d.Root!.DescendantsAndSelf())) OdtTextPolicy.Validate(element);
    }

    private static InvalidDataException Invalid() => new("ODT 表格結構不完整，未猜測儲存格位置。");

    /// <summary>Paragraphs, headings, note citations and ruby text are the units of ODT text.</summary>
    internal static bool IsUnit(XElement node) => OdtSavedFields.IsUnit(node);

    /// <summary>A field whose shown value is fixed: marked text:fixed, or holding a string value of its own.</summary>
    public static bool IsConstantField(XElement node) =>
        (string?)node.Attribute(Text + "fixed") == "true" || (string?)node.Attribute(Office + "value-type") == "string";

    public static string ParagraphText(XElement paragraph) => string.Concat(Segments(paragraph).Select(s => s.Text));

    /// <summary>
    /// The text nodes and space, tab and line-break elements of one unit with the text each shows.
    /// Runs of white space in text collapse to one space and leading white space is dropped, so
    /// " a \n b" shows "a b". Nested units, notes and other namespaces (frames, annotations) are
    /// skipped; they are units of their own.
    /// </summary>
    internal static List<(XNode Node, string Text)> Segments(XElement unit)
    {
        var result = new List<(XNode, string)>();
        bool space = true;
        void Walk(XElement element)
        {
            foreach (var node in element.Nodes())
            {
                if (node is XText text)
                {
                    var shown = new StringBuilder();
                    foreach (char c in text.Value)
                        if (c is ' ' or '\t' or '\n' or '\r') { if (!space) shown.Append(' '); space = true; }
                        else { shown.Append(c); space = false; }
                    result.Add((text, shown.ToString()));
                }
                else if (node is XElement child && child.Name.Namespace == Text && !IsUnit(child) && child.Name.LocalName is not ("note" or "note-body"))
                {
                    string? value = child.Name.LocalName switch
                    {
                        "s" => new string(' ', int.TryParse((string?)child.Attribute(Text + "c"), out var count) && count > 0 ? count : 1),
                        "tab" => "\t",
                        "line-break" => "\n",
                        _ => null
                    };
                    if (value is null) Walk(child);
                    else { result.Add((child, value)); space = false; }
                }
            }
        }
        Walk(unit);
        return result;
    }

    /// <summary>
    /// Text as ODT nodes that show it unchanged: tabs and line breaks become elements, and any
    /// space not standing alone between two other characters becomes text:s, so nothing collapses.
    /// </summary>
    public static XNode[] Encode(string text)
    {
        var nodes = new List<XNode>();
        var run = new StringBuilder();
        void Flush() { if (run.Length > 0) nodes.Add(new XText(run.ToString())); run.Clear(); }
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c is '\t') { Flush(); nodes.Add(new XElement(Text + "tab")); }
            else if (c is '\n' or '\r')
            {
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                Flush(); nodes.Add(new XElement(Text + "line-break"));
            }
            else if (c == ' ')
            {
                int count = 1;
                while (i + count < text.Length && text[i + count] == ' ') count++;
                bool single = count == 1 && run.Length > 0 && i + 1 < text.Length && text[i + 1] is not ('\t' or '\n' or '\r');
                if (single) run.Append(' ');
                else { Flush(); nodes.Add(count == 1 ? new XElement(Text + "s") : new XElement(Text + "s", new XAttribute(Text + "c", count))); }
                i += count - 1;
            }
            else run.Append(c);
        }
        Flush();
        return [.. nodes];
    }

    static XElement? Owner(XElement node, XName name) => node.Ancestors(name).FirstOrDefault();

    /// <summary>
    /// Tables of the document body with their merges. Covered cells only hold the place of a
    /// neighbour's span, and text in a nested table belongs to that table.
    /// </summary>
    public ExtractedTable[] ExtractTables(string fingerprint, CancellationToken token)
    {
        var all = Documents["content.xml"].Root!.Elements(Office + "body").Descendants(Table + "table").ToArray();
        if (all.Length > 1000) throw Invalid();
        var tables = new List<ExtractedTable>();
        int cells = 0, chars = 0;
        for (int index = 0; index < all.Length; index++)
        {
            token.ThrowIfCancellationRequested();
            var table = all[index];
            var rows = table.Descendants(Table + "table-row").Where(r => Owner(r, Table + "table") == table).ToArray();
            if (rows.Length is 0 or > 10000) throw Invalid();
            var result = new List<ExtractedTableCell>();
            var notes = new SortedSet<string>(StringComparer.Ordinal) { "pagination-unresolved" };
            int columns = 0;
            for (int r = 0; r < rows.Length; r++)
            {
                var own = rows[r].Elements().Where(e => e.Name == Table + "table-cell" || e.Name == Table + "covered-table-cell").ToArray();
                columns = Math.Max(columns, own.Length);
                for (int c = 0; c < own.Length; c++)
                {
                    if (own[c].Name == Table + "covered-table-cell") continue;
                    int[] nested = [.. all.Select((t, i) => (t, i)).Where(x => Owner(x.t, Table + "table-cell") == own[c]).Select(x => x.i)];
                    if (nested.Length > 0) notes.Add("nested-tables-linked");
                    string text = string.Join("\n", own[c].Descendants().Where(e => e.Name == Text + "p" || e.Name == Text + "h")
                        .Where(e => Owner(e, Table + "table-cell") == own[c]).Select(ParagraphText));
                    result.Add(new(r, c, Span(own[c], "rows"), Span(own[c], "columns"), text, [new(r, c)], nested));
                    cells++; chars += text.Length;
                }
            }
            if (cells > 100_000 || chars > 4_000_000) throw Invalid();
            var extracted = new ExtractedTable(1, fingerprint, "odt", "content.xml", index, rows.Length, Math.Max(1, columns), [.. result], [], [.. notes]);
            extracted.Validate(token);
            tables.Add(extracted);
        }
        return [.. tables];
    }

    static int Span(XElement cell, string kind) =>
        int.TryParse((string?)cell.Attribute(Table + $"number-{kind}-spanned"), out var span) && span > 0 ? span : 1;

    internal byte[] Save()
    {
        foreach (var (name, document) in Documents) parts[name] = Encoding.UTF8.GetBytes(document.ToString(SaveOptions.DisableFormatting));
        return OdtArchive.Write(parts);
    }
}
