/*
 * Builds a per-slide plan of render layers from a PowerPoint package and renders its ordinary
 * layers. Prepare copies and validates the bytes, reads the slide XML and captures paragraphs,
 * then plans the slide twice: first to find the slide part, then again with table shapes excluded.
 * Layers that hold a single table shape are expanded by Visit into object layers, and table groups
 * are walked into their children. OrdinaryLayer renders one non-table layer and maps its paragraph
 * keys back to the keys of the source slide.
 */
using System.Collections.Immutable;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using JalriZa.Core;
namespace JalriZa.Engine;
/// <summary>
/// The selected blocks are rejected when any of them is among the unmapped block IDs, so a
/// selection never includes text without a glyph mapping.
/// </summary>
sealed record OfficeHybridSlidePreviewResult(int Version, string SourceFingerprint, int SlideIndex, string Part, double Width, double Height, byte[] Data, string PreviewFingerprint, OfficeBoundParagraph[] Paragraphs, int UnmappedGlyphs, int[] UnmappedBlockIDs, OfficeHybridLayerTrace[] Layers) { internal int[] SelectBlocks(string[] sourceKeys) { int[] b = new OfficeParagraphBindingResult(SourceFingerprint, PreviewFingerprint, "", Paragraphs).SelectBlocks(sourceKeys); return b.Intersect(UnmappedBlockIDs).Any() ? throw PowerPointParagraphProof.Invalid() : b; } }
sealed record PowerPointHybridSelection(PowerPointLayerSelection? Selection, uint? ObjectID, uint? TableID);
sealed class PowerPointHybridSlidePlan
{
    internal PowerPointPreparedPreview Source { get; }
    internal int SlideIndex { get; }
    internal string Part { get; }
    internal double Width { get; }
    internal double Height { get; }
    internal IReadOnlyList<PowerPointHybridSelection> Layers { get; }
    internal PowerPointPreviewParagraph[] Paragraphs { get; }
    static readonly XNamespace P = "http://schemas.openxmlformats.org/presentationml/2006/main";
    static readonly XNamespace A = "http://schemas.openxmlformats.org/drawingml/2006/main";
    private PowerPointHybridSlidePlan(PowerPointPreparedPreview source, int index, PowerPointSlideLayers page, IEnumerable<PowerPointHybridSelection> layers)
    {
        Source = source;
        SlideIndex = index;
        Part = page.Part;
        Width = page.Width;
        Height = page.Height;
        Layers = Array.AsReadOnly(layers.ToArray());
        // The '#' keeps slides apart: for part "ppt/slides/slide1.xml", a key starting
        // "ppt/slides/slide10.xml#" does not match.
        Paragraphs = source.Paragraphs.Where(p => p.SourceKey.StartsWith(page.Part + "#", StringComparison.Ordinal)).ToArray();
    }
    internal static PowerPointHybridSlidePlan Prepare(byte[] bytes, int slideIndex, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        // Rejects empty input and input over 16777216 bytes (16 MiB).
        if (bytes.Length is > 16777216 or 0) throw PowerPointTableGeometry.Invalid();
        // The copy is what gets hashed and stored, so later changes to the caller's array cannot
        // change it.
        bytes = (byte[])bytes.Clone(); OfficeRenderer.ValidatePackage(bytes);
        var entries = OfficeTablePackage.Read(bytes, "ppt/presentation.xml", token);
        var slides = entries.Keys.Where(n => n.StartsWith("ppt/slides/", StringComparison.Ordinal) && n.EndsWith(".xml", StringComparison.Ordinal)).ToDictionary(n => n, n => OfficeTablePackage.Xml(entries, n));
        var paragraphs = new PowerPointPreviewParagraphs(); paragraphs.Capture(slides, token);
        string packageHash = Recovery.Hash(bytes); var source = new PowerPointPreparedPreview(bytes, packageHash, packageHash, paragraphs.Finish(slides, token));
        var page = PowerPointIsolatedLayer.Plan(source, slideIndex, token, new HashSet<uint>());
        // Only top-level drawable children are taken; ToDictionary throws on duplicate native IDs.
        var root = slides[page.Part].Root!.Element(P + "cSld")!.Element(P + "spTree")!; var original = root.Elements().Where(n => n.Name.Namespace == P && n.Name.LocalName is "sp" or "pic" or "cxnSp" or "graphicFrame" or "grpSp").ToArray(); var groupIds = original.ToDictionary(Native);
        var tables = original.Where(HasTable).Select(Native).ToHashSet();
        var all = PowerPointIsolatedLayer.Plan(source, slideIndex, token, tables);
        // The list always begins with an empty selection flagged true, ahead of every object
        // layer.
        var result = new List<PowerPointHybridSelection> { new PowerPointHybridSelection(new PowerPointLayerSelection([], true), null, null) };
        foreach (var layer in all.Selections)
        {
            if (layer.ObjectIDs.Count == 0) continue;
            // A layer made of exactly one table shape is split by Visit instead of being added
            // whole.
            if (layer.ObjectIDs.Count == 1 && tables.Contains(layer.ObjectIDs[0])) Visit(groupIds[layer.ObjectIDs[0]], 0);
            else result.Add(new PowerPointHybridSelection(new PowerPointLayerSelection(layer.ObjectIDs, false), null, null));
        }
        if (result.Count > 10000) throw PowerPointTableGeometry.Invalid();
        // The plan from the second call (tables excluded) supplies Part, Width and Height.
        return new(source, slideIndex, all, result);
        void Visit(XElement node, int depth)
        {
            token.ThrowIfCancellationRequested();
            // Caps group nesting at 32 levels so that deep input cannot recurse without limit.
            if (depth > 32) throw PowerPointTableGeometry.Invalid();
            if (node.Name == P + "grpSp" && HasTable(node))
            {
                var properties = node.Element(P + "grpSpPr") ?? throw PowerPointTableGeometry.Invalid();
                // Group properties may hold only xfrm and an effectLst with no children or
                // attributes; anything else throws.
                if (properties.Elements().Any(n => n.Name != A + "xfrm" && (n.Name != A + "effectLst" || n.HasElements || n.HasAttributes))) throw new InvalidDataException("表格群組含整組外觀效果，尚未完成整頁預覽校對。");
                foreach (var child in node.Elements())
                {
                    if (child.Name == P + "nvGrpSpPr" || child.Name == P + "grpSpPr") continue;
                    if (child.Name.Namespace != P || child.Name.LocalName is not ("sp" or "pic" or "cxnSp" or "graphicFrame" or "grpSp")) throw PowerPointTableGeometry.Invalid();
                    Visit(child, depth + 1);
                }
            }
            else result.Add(new PowerPointHybridSelection(null, Native(node), HasTable(node) ? Native(node) : null));
        }
    }
    /// <summary>
    /// Reads the id attribute of cNvPr under the first child whose local name starts with "nv",
    /// such as nvSpPr; a missing or non-numeric id throws.
    /// </summary>
    internal static uint Native(XElement n) { return uint.TryParse((string?)n.Elements().FirstOrDefault(c => c.Name.LocalName.StartsWith("nv", StringComparison.Ordinal))?.Element(P + "cNvPr")?.Attribute("id"), out uint i) ? i : throw PowerPointTableGeometry.Invalid(); }
    internal static bool HasTable(XElement n) { return n.Descendants(A + "tbl").Any(); }
    internal PowerPointIsolatedPreview OrdinaryLayer(int index, CancellationToken token = default)
    {
        // Table layers are rejected here, so this method renders only ordinary layers.
        if (index < 0 || index >= Layers.Count || Layers[index].TableID is not null) throw PowerPointTableGeometry.Invalid();
        var selection = Layers[index]; var preview = selection.Selection is { } s ? PowerPointIsolatedLayer.PrepareSelection(Source, SlideIndex, s, token) : PowerPointIsolatedLayer.Prepare(Source, SlideIndex, selection.ObjectID, token);
        var prepared = PowerPointTextFlow.PrepareIndexedPreview(preview.Data, token);
        var original = preview.Paragraphs.ToDictionary(p => p.PreviewKey ?? throw PowerPointTableGeometry.Invalid(), StringComparer.Ordinal);
        // The re-prepared preview must have exactly as many paragraphs as the isolated preview.
        if (prepared.Paragraphs.Length != original.Count) throw PowerPointTableGeometry.Invalid();
        // Each paragraph must match an original by preview key and text, with no added prefix; it
        // takes back its source key, and paragraphs without a preview key are dropped.
        var mapped = prepared.Paragraphs.Select(p => !original.TryGetValue(p.SourceKey, out var old) || p.SourceText != old.SourceText || old.AddedPrefix.Length != 0 ? throw PowerPointTableGeometry.Invalid() : p with { SourceKey = old.SourceKey }).Where(p => p.PreviewKey is not null).ToArray();
        // Both fingerprints are set to the prepared fingerprint, because the returned data is the
        // prepared output.
        return preview with { Data = prepared.Data, LayerFingerprint = prepared.PreparedFingerprint, PreparedFingerprint = prepared.PreparedFingerprint, Paragraphs = mapped };
    }
}
