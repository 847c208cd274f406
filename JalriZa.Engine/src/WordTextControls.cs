/*
 * Recognises Word run-level control elements (tab, line or page or column break, carriage return),
 * checks that their markup is one the engine can handle, and maps each one to a single control
 * character. Replace uses that character to turn a control into literal text. The character is
 * either kept as the element or split out into w:t siblings.
 */
using System.Collections;
using System.Xml.Linq;

namespace JalriZa.Engine;

internal static class WordTextControls
{
    internal static readonly XNamespace Namespace = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

    /// <summary>
    /// Only w:tab, w:br and w:cr whose direct parent is a w:r run count as controls; the same names
    /// anywhere else are ignored.
    /// </summary>
    internal static bool IsRunControl(XElement e)
    {
        return e.Name.Namespace == Namespace &&
            e.Name.LocalName is "tab" or "br" or "cr" &&
            e.Parent?.Name == Namespace + "r";
    }

    /// <summary>
    /// One control with child nodes, or a w:br whose w:type is not absent, textWrapping, page or
    /// column, rejects the whole set before anything is changed.
    /// </summary>
    internal static void Validate(IEnumerable<XObject> nodes)
    {
        foreach (var element in nodes.OfType<XElement>().Where(IsRunControl))
        {
            if (element.Nodes().Any() || (element.Name.LocalName == "br" &&
                ((string?)element.Attribute(Namespace + "type")) is not (null or "textWrapping" or "page" or "column")))
                throw new InvalidDataException("Word 換行或定位字元格式無效，未變更文件。");
        }
    }

    internal static IEnumerable<XObject> Replace(XObject node, string value)
    {
        if (node is not XElement element || Value(element) is not string current)
            return [node];
        if (current == value)
            return [node];
        // Value always yields one character, so index + 1 skips exactly the control. For a w:br
        // and value "a\nb", index is 1, giving w:t "a", the original br, then w:t "b". Only the
        // first occurrence is kept as the element.
        int index = value.IndexOf(current, StringComparison.Ordinal);
        if (index < 0)
        {
            element.Name = Namespace + "t";
            element.RemoveAttributes();
            element.SetAttributeValue(XNamespace.Xml + "space", "preserve");
            element.Value = value;
            return [element];
        }

        var output = new List<XObject>();
        if (index > 0)
        {
            var before = new XElement(Namespace + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), value[..index]);
            element.AddBeforeSelf(before);
            output.Add(before);
        }

        output.Add(element);
        if (index + 1 < value.Length)
        {
            var after = new XElement(Namespace + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), value[(index + 1)..]);
            element.AddAfterSelf(after);
            output.Add(after);
        }
        return output;
    }

    internal static string? Value(XElement e)
    {
        if (!IsRunControl(e))
            return null;
        if (e.Name.LocalName == "tab")
            return "\t";
        if (e.Name.LocalName == "cr")
            return "\r";
        // An absent type and textWrapping both map to a line feed.
        return (string?)e.Attribute(Namespace + "type") switch
        {
            "page" => "\f",
            "column" => "\v",
            _ => "\n"
        };
    }
}
