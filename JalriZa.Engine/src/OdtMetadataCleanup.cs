using System.Text;
using System.Xml.Linq;

namespace JalriZa.Engine;

/// <summary>
/// Package metadata an ODT review copy must not carry: RDF metadata, the saved thumbnail, personal
/// document properties and printer settings.
/// </summary>
internal static class OdtMetadataCleanup
{
    static readonly XNamespace Manifest = "urn:oasis:names:tc:opendocument:xmlns:manifest:1.0",
        Meta = "urn:oasis:names:tc:opendocument:xmlns:meta:1.0",
        Config = "urn:oasis:names:tc:opendocument:xmlns:config:1.0";

    /// <summary>
    /// Parts this cleanup understands. Macros, embedded objects and other additions are not listed.
    /// </summary>
    internal static bool SupportedPart(string name) =>
        name is "mimetype" or "META-INF/manifest.xml" or "content.xml" or "styles.xml" or "meta.xml" or "settings.xml" or "manifest.rdf"
        || name.StartsWith("Pictures/", StringComparison.Ordinal) || name.StartsWith("Thumbnails/", StringComparison.Ordinal)
        || name.StartsWith("Configurations2/", StringComparison.Ordinal);

    /// <summary>
    /// Runs before fields are fixed. Unsupported parts are refused; manifest.rdf is dropped because
    /// its statements point at the xml:id values of fields that are about to become plain text.
    /// </summary>
    internal static byte[] PrepareForBinding(byte[] bytes)
    {
        var parts = OdtArchive.Read(bytes);
        if (!parts.Keys.All(SupportedPart))
            throw new InvalidDataException("ODT 含巨集、內嵌物件或其他尚未支援的附加內容，請先另存為一般文字文件。");
        return Remove(parts, name => name == "manifest.rdf");
    }

    /// <summary>
    /// Keeps only the generator and statistics in meta.xml, drops printer settings, and removes the
    /// thumbnail, which is a picture of the unredacted first page.
    /// </summary>
    internal static byte[] Prepare(byte[] bytes)
    {
        var parts = OdtArchive.Read(bytes);
        if (parts.TryGetValue("meta.xml", out var meta))
        {
            var document = OdtArchive.Xml(meta);
            document.Root!.Elements().Elements().Where(e => e.Name != Meta + "generator" && e.Name != Meta + "document-statistic").Remove();
            parts["meta.xml"] = Encoding.UTF8.GetBytes(document.ToString(SaveOptions.DisableFormatting));
        }
        if (parts.TryGetValue("settings.xml", out var settings))
        {
            var document = OdtArchive.Xml(settings);
            document.Descendants(Config + "config-item").Where(e => (string?)e.Attribute(Config + "name") is "PrinterName" or "PrinterSetup").Remove();
            parts["settings.xml"] = Encoding.UTF8.GetBytes(document.ToString(SaveOptions.DisableFormatting));
        }
        return Remove(parts, name => name.StartsWith("Thumbnails/", StringComparison.Ordinal));
    }

    static byte[] Remove(Dictionary<string, byte[]> parts, Func<string, bool> drop)
    {
        foreach (var name in parts.Keys.Where(drop).ToArray()) parts.Remove(name);
        var manifest = OdtArchive.Xml(parts["META-INF/manifest.xml"]);
        manifest.Root!.Elements(Manifest + "file-entry").Where(e => drop((string?)e.Attribute(Manifest + "full-path") ?? "")).Remove();
        parts["META-INF/manifest.xml"] = Encoding.UTF8.GetBytes(manifest.ToString(SaveOptions.DisableFormatting));
        return OdtArchive.Write(parts);
    }
}
