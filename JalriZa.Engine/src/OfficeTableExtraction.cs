/*
 * Dispatches structured table extraction by format and supplies the shared OOXML package layer.
 * Read unpacks a zip into a size-bounded dictionary of part bytes. Xml parses one part as strict
 * UTF-8 XML with DTDs refused, and OrderedParts resolves relationship ids on given nodes into
 * existing part names. Xml and OrderedParts both work on the dictionary Read returns, and every
 * structural failure surfaces as the same Invalid() exception.
 */
namespace JalriZa.Engine;

using System.IO.Compression;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using JalriZa.Core;

public static class OfficeTableExtraction
{
    /// <summary>
    /// Formats are lowercase extensions without the dot, matched exactly, so "DOCX" is unsupported.
    /// </summary>
    public static bool Supports(string format) =>
        format is "docx" or "xlsx" or "pptx" or "odt";

    public static ExtractedTable[] Extract(
        byte[] bytes, string format, CancellationToken token = default) => format switch
    {
        "docx" => WordTableExtraction.Extract(bytes, token),
        "xlsx" => SpreadsheetTableExtraction.Extract(bytes, token),
        "pptx" => PresentationTableExtraction.Extract(bytes, token),
        "odt" => OdtTableExtraction.Extract(bytes, token),
        _ => throw new InvalidDataException("此格式尚未支援結構化表格萃取。")
    };

    /// <summary>
    /// ODT uses a review-specific loader; every other format uses the general constructor.
    /// </summary>
    internal static TextDocument ReadDocument(byte[] bytes, string format) =>
        format == "odt"
            ? TextDocument.LoadOdtForReview(bytes)
            : new TextDocument(bytes, format);
}

internal static class OfficeTablePackage
{
    public static readonly string RelationNS =
        "http://schemas.openxmlformats.org/package/2006/relationships";
    /// <summary>
    /// Transitional and Strict relationship namespaces, used both for node id attributes and as
    /// relationship Type prefixes.
    /// </summary>
    public static readonly string[] ReferenceNS =
    {
        "http://schemas.openxmlformats.org/officeDocument/2006/relationships",
        "http://purl.oclc.org/ooxml/officeDocument/relationships",
    };

    internal static InvalidDataException Invalid() =>
        new("Office 表格來源關聯或封裝結構無效。");

    public static Dictionary<string, byte[]> Read(
        byte[] data, string primary, CancellationToken token)
    {
        // Limits: 32 MB input, 32 MB per entry, 64 MB total declared size and 2,000 file entries.
        if (data.Length > 32 * 1024 * 1024)
            throw new InvalidDataException("Office 表格萃取上限為 32 MB。");
        using var stream = new MemoryStream(data);
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
        const long maxTotal = 64L * 1024 * 1024;
        var parts = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        int count = 0;
        foreach (var entry in archive.Entries)
        {
            token.ThrowIfCancellationRequested();
            var name = entry.FullName;
            // Directory entries are skipped and do not count toward the 2,000.
            if (name.EndsWith('/')) continue;
            // Besides unsafe names, this rejects case-insensitive duplicates, so "word/a.xml" and
            // "Word/A.xml" collide. The total grows only when every earlier test passed.
            if (++count > 2000 || name.StartsWith('/') || name.StartsWith('-') ||
                name.Contains('\\') || name.Contains(':') ||
                name.Any(char.IsControl) ||
                name.Split('/').Any(s => s is "" or "." or "..") ||
                name.IndexOfAny(new[] { '*', '?' }) >= 0 ||
                (name != "[Content_Types].xml" &&
                    name.IndexOfAny(new[] { '[', ']' }) >= 0) ||
                !seen.Add(name) ||
                entry.Length > 32L * 1024 * 1024 ||
                (total += entry.Length) > maxTotal)
                throw Invalid();
            using var source = entry.Open();
            using var bounded = new MemoryStream();
            byte[] buffer = new byte[64 * 1024];
            int read;
            // The declared length is not trusted: reading beyond it or ending short both throw, so
            // each stored part is exactly entry.Length bytes.
            while ((read = source.Read(buffer)) != 0)
            {
                token.ThrowIfCancellationRequested();
                if (bounded.Length + read > entry.Length) throw Invalid();
                bounded.Write(buffer, 0, read);
            }
            if (bounded.Length != entry.Length) throw Invalid();
            parts[name] = bounded.ToArray();
        }
        // Dictionary keys are case-sensitive, so the primary part must match its archive name
        // exactly.
        if (!parts.ContainsKey(primary) || !parts.ContainsKey("[Content_Types].xml"))
            throw Invalid();
        return parts;
    }

    public static XDocument Xml(
        IReadOnlyDictionary<string, byte[]> entries, string part)
    {
        if (!entries.TryGetValue(part, out var raw)) throw Invalid();
        string text;
        try
        {
            // throwOnInvalidBytes turns malformed UTF-8 into Invalid(). A decoded leading U+FEFF
            // is stripped next.
            text = new UTF8Encoding(false, true).GetString(raw);
        }
        catch (DecoderFallbackException) { throw Invalid(); }
        if (text.StartsWith('\uFEFF')) text = text[1..];
        // The text scan backs up DtdProcessing.Prohibit and the null resolver; parsing is also
        // capped at 32M characters.
        if (text.Contains("<!DOCTYPE", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("<!ENTITY", StringComparison.OrdinalIgnoreCase))
            throw Invalid();
        try
        {
            using var strict = new StringReader(text);
            using var reader = XmlReader.Create(strict, new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = 32L * 1024 * 1024,
            });
            return XDocument.Load(reader, LoadOptions.PreserveWhitespace);
        }
        catch (XmlException) { throw Invalid(); }
    }

    /// <summary>
    /// Resolves a relationship target against the directory of the given part. A bad escape such as
    /// "%2" throws before decoding, while "%41" decodes to "A".
    /// </summary>
    static string Target(string value, string part)
    {
        for (int i = 0; i < value.Length; i++)
        {
            if (value[i] == '%' && (i + 2 >= value.Length ||
                !Uri.IsHexDigit(value[i + 1]) || !Uri.IsHexDigit(value[i + 2])))
                throw Invalid();
        }
        var decoded = Uri.UnescapeDataString(value);
        if (decoded.Length == 0 || decoded.StartsWith("//") ||
            decoded.IndexOfAny(new[] { '\\', ':', '?', '#' }) >= 0 ||
            decoded.Any(char.IsControl)) throw Invalid();
        // Absolute targets start at the package root; relative ones start from the part's
        // directory. For manifest "word/document.xml", "media/../tables/t.xml" becomes
        // "word/tables/t.xml", and "../../x" throws on the second "..".
        var segments = decoded.StartsWith('/')
            ? new List<string>() : [.. part.Split('/')[..^1]];
        foreach (var segment in decoded.Split('/'))
        {
            if (segment is "" or ".") continue;
            if (segment == "..")
            {
                if (segments.Count == 0) throw Invalid();
                segments.RemoveAt(segments.Count - 1);
            }
            else segments.Add(segment);
        }
        // A target resolving to the root itself is rejected.
        if (segments.Count == 0) throw Invalid();
        return string.Join('/', segments);
    }

    /// <summary>
    /// Returns part names in the same order as nodes. Each node's id must name a relationship of
    /// type namespace + "/" + kind that points to an existing part not already listed.
    /// </summary>
    public static string[] OrderedParts(
        IReadOnlyDictionary<string, byte[]> entries, XElement[] nodes,
        string manifest, string relations, string kind)
    {
        var relationships = Xml(entries, relations).Root;
        if (relationships is null ||
            relationships.Name != XName.Get("Relationships", RelationNS) ||
            nodes.Length > 1000) throw Invalid();
        var byID = new Dictionary<string, XElement>(StringComparer.Ordinal);
        foreach (var relationship in relationships.Elements())
        {
            // Relationship ids must be present, non-empty and unique under ordinal comparison.
            var id = (string?)relationship.Attribute("Id");
            if (relationship.Name != XName.Get("Relationship", RelationNS) ||
                string.IsNullOrEmpty(id) || !byID.TryAdd(id, relationship)) throw Invalid();
        }
        var ordered = new List<string>();
        foreach (var node in nodes)
        {
            // OPC v1 and Strict OOXML use the same .rels node but different
            // officeDocument namespaces; either one is accepted.
            var referenceID = node.Attributes()
                .FirstOrDefault(a => a.Name.LocalName == "id" &&
                    ReferenceNS.Contains(a.Name.NamespaceName))?.Value;
            if (referenceID == null || !byID.TryGetValue(referenceID, out var relationship))
                throw Invalid();
            var type = (string?)relationship.Attribute("Type");
            var target = (string?)relationship.Attribute("Target");
            // && binds tighter than ||, so TargetMode fails only when present and not "Internal";
            // an absent TargetMode is accepted.
            if (type == null || !ReferenceNS.Any(ns => type == ns + "/" + kind) ||
                (string?)relationship.Attribute("TargetMode") is { } mode &&
                mode != "Internal" || target is null) throw Invalid();
            var name = Target(target, manifest);
            // Two nodes resolving to the same part are rejected.
            if (!entries.ContainsKey(name) ||
                ordered.Contains(name, StringComparer.Ordinal)) throw Invalid();
            ordered.Add(name);
        }
        return ordered.ToArray();
    }
}
