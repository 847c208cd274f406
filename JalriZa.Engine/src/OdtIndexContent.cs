/*
 * Turns tables of contents and other indexes into plain text sections that hold their last saved
 * body, and strips index marks and bibliography settings. Freeze first checks every text-namespace
 * element against the shapes it can convert and throws before any change if one fails. A second
 * pass then removes and replaces elements from the same captured list.
 */
#nullable disable

using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace JalriZa.Engine;

// 目錄／索引在文書軟體中可由引用來源、模板、標記或載入資料重算。為保留
// 最近一次儲存的結果，移除標記與書目設定，並把索引正文轉為一般節。
internal static class OdtIndexContent
{
    private static readonly XNamespace Text = OdtFieldChoice.Text;
    /// <summary>
    /// Names of the index elements; each one may own a child whose name adds a -source suffix.
    /// </summary>
    internal static readonly string[] Kinds =
        { "table-of-content", "illustration-index", "table-index", "object-index",
          "user-index", "alphabetical-index", "bibliography" };
    /// <summary>
    /// Each mark name expands to its plain, -start and -end forms, so three names give nine, plus
    /// the auto-mark-file element.
    /// </summary>
    private static readonly HashSet<string> Marks = new(
        new[] { "table-of-content-mark", "user-index-mark",
            "alphabetical-index-mark" }.SelectMany(
            s => new[] { s, s + "-start", s + "-end" })
        .Append("alphabetical-index-auto-mark-file"));
    private static readonly HashSet<string> Templates = new(
        Kinds.Select(s => s + "-entry-template").Concat(new[] {
            "index-title-template", "index-source-styles", "index-source-style",
            "index-entry-chapter", "index-entry-text", "index-entry-tab-stop",
            "index-entry-page-number", "index-entry-span", "index-entry-link-start",
            "index-entry-link-end", "index-entry-bibliography" }));
    private static InvalidDataException Invalid() =>
        new("ODT 目錄或索引缺少已儲存內容，或包含未支援的結構，請先在文書軟體更新並另存。");
    private static bool Empty(XElement e) =>
        !e.Elements().Any() && string.IsNullOrWhiteSpace(e.Value);
    /// <summary>
    /// Only direct text nodes are checked, so child elements may hold any text.
    /// </summary>
    private static bool Whitespace(XElement e) =>
        e.Nodes().OfType<XText>().All(t => string.IsNullOrWhiteSpace(t.Value));
    internal static void Freeze(XDocument doc)
    {
        // The list is captured once so that both passes see the elements that existed before any
        // removal or replacement.
        var all = doc.Descendants().ToArray();
        foreach (var e in all.Where(e => e.Name.Namespace == Text))
        {
            string k = e.Name.LocalName;
            if (Kinds.Contains(k))
            {
                // An index must hold exactly one index-body and at most one source, with nothing
                // else but whitespace. Its body must also contain saved paragraphs, headings, note
                // citations or ruby text.
                if (e.Elements().Any(e => e.Name != Text + k + "-source" &&
                        e.Name != Text + "index-body") ||
                    e.Elements(Text + "index-body").Count() != 1 ||
                    e.Elements(Text + k + "-source").Count() > 1 || !Whitespace(e) ||
                    !e.Element(Text + "index-body").Descendants().Any(e =>
                        e.Name.Namespace == Text && e.Name.LocalName is "p" or "h"
                            or "note-citation" or "ruby-text"))
                    throw Invalid();
            }
            else if (Kinds.Any(k => k + "-source" == e.Name.LocalName))
            {
                // Cutting the seven characters of -source gives the owning index name, so a
                // table-index-source must sit directly under a table-index.
                if (e.Parent?.Name != Text + e.Name.LocalName[..^7] ||
                    e.Descendants().Any(e => e.Name.Namespace != Text ||
                        !Templates.Contains(e.Name.LocalName)))
                    throw Invalid();
            }
            else if (k == "index-body")
            {
                if (e.Parent?.Name.Namespace != Text ||
                    !Kinds.Contains(e.Parent.Name.LocalName))
                    throw Invalid();
            }
            else if (Marks.Contains(k))
            {
                if (!Empty(e)) throw Invalid();
            }
            else if (k == "bibliography-configuration" &&
                (!Whitespace(e) || e.Elements().Any(e =>
                    e.Name != Text + "sort-key" || !Empty(e)))) throw Invalid();
        }
        int n = 0;
        // Reverse document order handles an index-title inside a body before its index, so the
        // copied body already holds the converted title section. Because of this order, generated
        // numbers start from the last unnamed element in the document.
        foreach (var e in all.Reverse().Where(e => e.Name.Namespace == Text &&
            e.Parent != null))
        {
            string k = e.Name.LocalName;
            if (Marks.Contains(k) || k == "bibliography-configuration")
            { e.Remove(); continue; }
            if (Kinds.Contains(k) || k == "index-title")
            {
                var source = k == "index-title" ? e :
                    e.Element(Text + "index-body");
                // Only the name and style-name attributes survive. The source child is dropped
                // because only the body's nodes are copied.
                var section = new XElement(Text + "section", e.Attributes().Where(
                        a => a.Name == Text + "name" || a.Name == Text + "style-name"),
                        source.Nodes());
                // n counts only generated names. For example, the third unnamed index becomes
                // JalriZaIndex3.
                if (section.Attribute(Text + "name") == null)
                    section.SetAttributeValue(Text + "name", $"JalriZaIndex{++n}");
                e.ReplaceWith(section);
            }
        }
    }
}
