using System.Xml.Linq;

namespace JalriZa.Engine;

internal static class PptTable
{
    /// <summary>An xsd:boolean table flag: "1" or "true" is set, anything else unset.</summary>
    internal static bool BooleanAttribute(XElement node, string name) => (string?)node.Attribute(name) is "1" or "true";
}
