/*
 * Drops linked-content sources so that sections and tables keep only their saved content, and sets
 * each section's display to a plain shown or hidden value. RemoveEvents separately removes event
 * listener groups. Freeze checks every source before removing any, so a failed check throws with
 * all sources still in place.
 */
#nullable disable

using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace JalriZa.Engine;

// 連結引用會讓文書軟體依引用位置重新載入內容。已儲存的引用位置
// 不能作為後備內容；移除後只保留文件內已儲存的正文。
internal static class OdtLinkedContent
{
    private static readonly XNamespace Text = OdtFieldChoice.Text;
    private static readonly XNamespace Table =
        "urn:oasis:names:tc:opendocument:xmlns:table:1.0";
    private static readonly XNamespace Office =
        "urn:oasis:names:tc:opendocument:xmlns:office:1.0";
    private static readonly XNamespace Script =
        "urn:oasis:names:tc:opendocument:xmlns:script:1.0";
    private static InvalidDataException Invalid() =>
        new("ODT 連結內容缺少已儲存正文或結構不符，請先在文書軟體更新並另存。");
    private static bool Empty(XElement e) =>
        !e.Elements().Any() && string.IsNullOrWhiteSpace(e.Value);
    private static bool Source(XElement e) =>
        e.Name == Text + "section-source" || e.Name == Table + "table-source" ||
        e.Name == Office + "dde-source";
    internal static void Freeze(XDocument doc)
    {
        var sources = doc.Descendants().Where(Source).ToArray();
        foreach (var source in sources)
        {
            var parent = source.Parent;
            // A source must be empty and sit under its matching owner: a text source under a
            // section, a table source under a table, or a DDE source under either. It must be that
            // owner's only source, and the owner must hold saved text or a cell with an
            // office:string-value.
            if (parent == null || !Empty(source) || !(
                source.Name.Namespace == Text && parent.Name == Text + "section" ||
                source.Name.Namespace == Table && parent.Name == Table + "table" ||
                source.Name.Namespace == Office && (parent.Name == Text + "section" ||
                    parent.Name == Table + "table")) ||
                parent.Elements().Count(Source) != 1 || !parent.Descendants().Any(e =>
                    (e.Name.Namespace == Text && e.Name.LocalName is "p" or "h"
                        or "note-citation" or "ruby-text") ||
                    (e.Name.Namespace == Table && e.Name.LocalName is "table-cell"
                        or "covered-table-cell" &&
                        e.Attribute(Office + "string-value") != null)))
                throw Invalid();
        }
        foreach (var source in sources) source.Remove();
        foreach (var section in doc.Descendants(Text + "section"))
        {
            // A missing display attribute counts as true. The local named condition means the
            // section is hidden.
            string display = (string)section.Attribute(Text + "display") ?? "true";
            bool? hidden = OdtFieldChoice.Boolean(section, "is-hidden");
            // For example, display condition with is-hidden true becomes none, while is-hidden
            // false or absent becomes true; any other display value throws.
            bool condition = display switch
            {
                "none" => true,
                "true" => false,
                "condition" => hidden == true,
                _ => throw Invalid()
            };
            // The condition expression and is-hidden are dropped so the section no longer depends
            // on them.
            foreach (string name in new[] { "condition", "display", "is-hidden" })
                section.Attribute(Text + name)?.Remove();
            section.SetAttributeValue(Text + "display",
                condition ? "none" : "true");
        }
    }
    internal static void RemoveEvents(XDocument doc)
    {
        foreach (var listener in doc.Descendants(Script + "event-listener"))
        {
            // Every listener must be an empty child of an event-listeners group.
            if (listener.Parent?.Name != Office + "event-listeners" ||
                !Empty(listener)) throw Invalid();
        }
        // ToArray lets groups be removed while looping. A group may hold only empty listeners and
        // whitespace, and an empty group is removed as well.
        foreach (var group in doc.Descendants(Office + "event-listeners").ToArray())
        {
            if (group.Elements().Any(e =>
                    e.Name != Script + "event-listener" || !Empty(e)) ||
                group.Nodes().OfType<XText>().Any(t =>
                    !string.IsNullOrWhiteSpace(t.Value)))
                throw Invalid();
            group.Remove();
        }
    }
}
