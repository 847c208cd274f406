using System.Xml.Linq;

namespace JalriZa.Engine;

/// <summary>
/// Word sections in document order, and the bookmark names that mark each section's first page
/// in a rendered layout.
/// </summary>
internal static class WordLayoutAnchors
{
    internal sealed record Section(XElement Properties);

    /// <summary>
    /// A section ends at a sectPr in a body paragraph's properties, and the last one is the body's
    /// own sectPr; sectPr kept inside a tracked property change is an old value and not a section.
    /// </summary>
    internal static Section[] Sections(XDocument document) =>
        [.. document.Root?.Elements().Where(e => e.Name.LocalName == "body").Descendants()
            .Where(e => e.Name.LocalName == "sectPr" && (e.Parent?.Name.LocalName == "body"
                || e.Parent?.Name.LocalName == "pPr" && e.Parent.Parent?.Name.LocalName == "p"))
            .Select(e => new Section(e)) ?? []];

    /// <summary>
    /// Names are tied to the source fingerprint, so a layout rendered from other bytes has none of
    /// them. They stay within Word's 40-character bookmark limit.
    /// </summary>
    internal static IReadOnlyList<string> Names(string fingerprint, int sectionCount) =>
        [.. Enumerable.Range(1, sectionCount).Select(i => $"JalriZaSection{fingerprint[..Math.Min(12, fingerprint.Length)]}_{i}")];
}
