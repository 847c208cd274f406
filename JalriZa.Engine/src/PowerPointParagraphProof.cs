/*
 * Builds a recolored copy of an isolated PowerPoint preview package so that each listed paragraph
 * carries its own text color. Prepare hash-checks a copy of the layer bytes, reads the package
 * parts and maps paragraph keys to XML nodes. It then checks each listed paragraph's text and
 * passes its default run properties, runs, fields and end marker to Paint. Any mismatch, or any
 * non-empty paragraph left unlisted, throws Invalid. The edited part is saved again and all parts
 * are zipped in ordinal name order with a fixed timestamp, returned with the new hash and the
 * paragraph-to-color list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace JalriZa.Engine;

internal sealed record PowerPointProofParagraph(PowerPointPreviewParagraph Origin, uint Color);

internal sealed record PowerPointParagraphProofData(byte[] Data, string LayerFingerprint, string Fingerprint, PowerPointProofParagraph[] Paragraphs);

internal static class PowerPointParagraphProof
{
    private static readonly XNamespace A = "http://schemas.openxmlformats.org/drawingml/2006/main";
    internal static InvalidDataException Invalid() => new("簡報預覽的段落位置無法唯一核對，未套用不可靠對應。");
    internal static PowerPointParagraphProofData Prepare(PowerPointIsolatedPreview layer, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        // The hash is checked on this copy, so the bytes parsed below are exactly the ones that
        // passed the check.
        var data = (byte[])layer.Data.Clone();
        if (Core.Recovery.Hash(data) != layer.LayerFingerprint) throw Invalid();
        var parts = OfficeTablePackage.Read(data, "ppt/presentation.xml", token);
        var document = OfficeTablePackage.Xml(parts, layer.Part);
        var keys = PowerPointPreviewParagraphs.Keys(layer.Part, document).ToDictionary(v => v.Key, v => v.Node, StringComparer.Ordinal);
        // Rejecting duplicate source keys and more than 20000 paragraphs keeps one color per
        // paragraph within six hex digits.
        if (layer.Paragraphs.Length > 20000 || layer.Paragraphs.Select(v => v.SourceKey).Distinct(StringComparer.Ordinal).Count() != layer.Paragraphs.Length) throw Invalid();
        var added = new List<PowerPointProofParagraph>(); var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var paragraph in layer.Paragraphs)
        {
            token.ThrowIfCancellationRequested();
            // A preview key must be present, not used before, point to an a:p element, and have
            // text equal to the added prefix followed by the source text.
            if (paragraph.PreviewKey is null || !seen.Add(paragraph.PreviewKey) || !keys.TryGetValue(paragraph.PreviewKey, out var element) || element.Name != A + "p" || PowerPointPreviewParagraphs.Text(element) != paragraph.AddedPrefix + paragraph.SourceText) throw Invalid();
            // Colors rise by 0x61 from 0x310000: the first paragraph gets 310061 and the second
            // 3100C2. At the 20000 cap the value is 0x4E9A20, so it never wraps.
            var color = unchecked((uint)(0x310000 + (added.Count + 1) * 0x61));
            added.Add(new(paragraph, color));
            var paragraphProps = element.Element(A + "pPr");
            if (paragraphProps is null) { paragraphProps = new XElement(A + "pPr"); element.AddFirst(paragraphProps); }
            var paragraphRun = paragraphProps.Element(A + "defRPr");
            if (paragraphRun is null)
            {
                paragraphRun = new XElement(A + "defRPr");
                // Placing defRPr before extLst keeps extLst as the last child of pPr, as the
                // DrawingML schema orders it.
                var extension = paragraphProps.Element(A + "extLst");
                if (extension is not null) extension.AddBeforeSelf(paragraphRun);
                else paragraphProps.Add(paragraphRun);
            }
            Paint(paragraphRun, color);
            foreach (var run in element.Elements().Where(v => v.Name == A + "r" || v.Name == A + "fld"))
            {
                var runProps = run.Element(A + "rPr");
                if (runProps is null) { runProps = new XElement(A + "rPr"); run.AddFirst(runProps); }
                Paint(runProps, color);
            }
            var end = element.Element(A + "endParaRPr");
            if (end is null) { end = new XElement(A + "endParaRPr"); element.Add(end); }
            Paint(end, color);
        }
        // Each non-empty paragraph in the part must have been listed, so no visible text keeps an
        // unproven color.
        foreach (var (key, element) in keys) if (PowerPointPreviewParagraphs.Text(element).Length > 0 && !seen.Contains(key)) throw Invalid();
        using (var stream = new MemoryStream())
        {
            // Writing UTF-8 without a byte order mark and without indentation adds no whitespace
            // to the text nodes.
            var settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = false };
            using (var writer = XmlWriter.Create(stream, settings)) document.Save(writer);
            parts[layer.Part] = stream.ToArray();
        }
        using var output = new MemoryStream();
        using (var archive = new ZipArchive(output, ZipArchiveMode.Create, true))
            foreach (var (name, bytes) in parts.OrderBy(v => v.Key, StringComparer.Ordinal))
            {
                var entry = archive.CreateEntry(name, CompressionLevel.Optimal);
                // A fixed 1980 date, the earliest a ZIP entry can hold, keeps the entry times the
                // same between runs.
                entry.LastWriteTime = new DateTimeOffset(1980, 1, 1, 0, 0, 0, TimeSpan.Zero);
                using var target = entry.Open();
                target.Write(bytes);
            }
        var result = output.ToArray();
        return new(result, layer.LayerFingerprint, Core.Recovery.Hash(result), added.ToArray());
    }
    private static void Paint(XElement rp, uint color)
    {
        // Run properties hold at most one fill, so any existing fill is removed before the new
        // solid color is added.
        rp.Elements().Where(n => n.Name.Namespace == A && n.Name.LocalName is "noFill" or "solidFill" or "gradFill" or "blipFill" or "pattFill" or "grpFill").Remove();
        var fill = new XElement(A + "solidFill", new XElement(A + "srgbClr", new XAttribute("val", color.ToString("X6"))));
        // The fill goes before the first child that is not ln, which keeps any ln outline ahead of
        // it in schema order.
        var before = rp.Elements().FirstOrDefault(n => n.Name != A + "ln");
        if (before is not null) before.AddBeforeSelf(fill); else rp.Add(fill);
    }
}

internal sealed record PowerPointPreviewParagraph(string SourceKey, string? PreviewKey, string SourceText, string AddedPrefix)
{
    /// <summary>
    /// Gives the prefix length and the source text length. For prefix "• " and text "Hi" it yields
    /// (2, 2). It is null when there is no preview key.
    /// </summary>
    internal (int, int)? PreviewBodyRange => PreviewKey is null ? null : (AddedPrefix.Length, SourceText.Length);
}
internal sealed record PowerPointPreparedPreview(byte[] Data, string SourceFingerprint, string PreparedFingerprint, PowerPointPreviewParagraph[] Paragraphs);
