/*
 * Turns ODF text:meta-field elements into fixed text, using prefix and suffix values taken from
 * the package's RDF metadata, and removes the RDF metadata files from the archive. Prepare reads
 * the archive and parses manifest.rdf and each metadata file it declares through Statements. It
 * collects odf:prefix and odf:suffix literals for each field subject, then rewrites content.xml
 * and styles.xml so each field becomes a text:span with string variable-set elements carrying
 * those values. Resolve and NodeBase turn relative references and xml:base chains into absolute
 * URIs under Base, so metadata subjects and content xml:id values can be compared as plain
 * strings. Input that is ambiguous or outside the accepted RDF/XML subset throws the exception
 * built by Invalid.
 */
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;

namespace JalriZa.Engine;

internal static class OdtMetaFields
{
    static readonly XNamespace
        Rdf = "http://www.w3.org/1999/02/22-rdf-syntax-ns#",
        Text = "urn:oasis:names:tc:opendocument:xmlns:text:1.0",
        Xhtml = "http://www.w3.org/1999/xhtml";
    const string Odf = "http://docs.oasis-open.org/ns/office/1.2/meta/odf#";
    const string Pkg = "http://docs.oasis-open.org/ns/office/1.2/meta/pkg#";
    static readonly Uri Base = new("https://jalriza.invalid/odt/");
    /// <summary>
    /// One RDF triple. Literal is true when Object is text, and false when Object is an absolute
    /// IRI or a "_:" blank-node label.
    /// </summary>
    sealed record Statement(string Subject, string Predicate, string Object, bool Literal);

    internal static byte[] Prepare(byte[] bytes)
    {
        var zip = OdtArchive.Read(bytes);
        var documents = new Dictionary<string, XDocument>();
        foreach (var part in new[] { "content.xml", "styles.xml" })
            if (zip.TryGetValue(part, out var data)) documents[part] = OdtArchive.Xml(data);
        XNamespace manifest = "urn:oasis:names:tc:opendocument:xmlns:manifest:1.0";
        var directive = documents.Values.Any(d => d.Descendants(Text + "meta-field").Any());
        // With no field to expand, the input bytes come back unchanged if there is no manifest.rdf
        // or every part passes SupportedPart. Otherwise processing continues only to strip the
        // metadata files.
        if (!directive && (!zip.ContainsKey("manifest.rdf") || zip.Keys.All(OdtMetadataCleanup.SupportedPart))) return bytes;
        var manifestDoc = OdtArchive.Xml(zip["META-INF/manifest.xml"]);
        var entries = manifestDoc.Root!.Elements(manifest + "file-entry").ToArray();
        // Paths that the manifest declares as RDF/XML. When no field exists, a metadata file is
        // removed only if it appears in this set.
        var metadataEntries = entries.Where(e => (string?)e.Attribute(manifest + "media-type") == "application/rdf+xml").Select(e => (string?)e.Attribute(manifest + "full-path")).ToHashSet(StringComparer.Ordinal);
        var statements = new List<Statement>();
        var removedMetadata = new HashSet<string>();
        if (zip.TryGetValue("manifest.rdf", out var manifestRdf))
        {
            var rootStatements = Statements(manifestRdf, Base);
            // Parts the package root lists through pkg:hasPart. Every metadata file must be among
            // them.
            var declaredParts = rootStatements.Where(s => s.Subject == Base.AbsoluteUri && s.Predicate == Pkg + "hasPart" && !s.Literal).Select(s => s.Object).ToHashSet();
            foreach (var fileStatement in rootStatements.Where(s => s.Predicate == Rdf.NamespaceName + "type" && s.Object == Pkg + "MetadataFile" && !s.Literal))
            {
                // The subject must lie under Base, because the path is recovered by cutting Base
                // off the front.
                if (!declaredParts.Contains(fileStatement.Subject) || !fileStatement.Subject.StartsWith(Base.AbsoluteUri, StringComparison.Ordinal)) throw Invalid();
                var path = Uri.UnescapeDataString(fileStatement.Subject[Base.AbsoluteUri.Length..]);
                // Core part names are refused and the file must exist, so the later removal can
                // only delete a real, non-core part.
                if (!OdtArchive.SafeName(path) || new[] { "content.xml", "styles.xml", "manifest.rdf", "mimetype" }.Contains(path) || !zip.TryGetValue(path, out _)) throw Invalid();
                if (!directive && !metadataEntries.Contains(path)) throw Invalid();
                // Duplicate type statements for one file are parsed once. Parsing runs even when
                // no field exists, so malformed metadata throws before anything is removed.
                if (removedMetadata.Add(path))
                {
                    var partStatements = Statements(zip[path], new Uri(Base, path));
                    if (directive) statements.AddRange(partStatements);
                }
            }
            if (directive) statements.AddRange(rootStatements);
        }
        // Keyed by (subject IRI, predicate). Distinct lets identical repeated values pass, while
        // differing values for one key are rejected in Value.
        var decorations = statements.Where(s => s.Literal && s.Predicate is Odf + "prefix" or Odf + "suffix")
            .GroupBy(s => (s.Subject, s.Predicate)).ToDictionary(g => g.Key, g => g.Select(s => s.Object).Distinct().ToArray());
        var seen = new HashSet<string>();
        // Declared outside the part loop, so the 2 MiB cap covers content.xml and styles.xml
        // together.
        long decorationBytes = 0;
        foreach (var part in new[] { "content.xml", "styles.xml" })
        {
            if (!directive || !documents.TryGetValue(part, out var document)) continue;
            var baseUri = new Uri(Base, part);
            var nodes = document.Descendants().ToArray();
            // An xhtml:property attribute would add statements that are never read here, so the
            // whole document is rejected.
            if (nodes.Any(e => e.Attribute(Xhtml + "property") != null)) throw Invalid();
            foreach (var node in nodes.Where(e => e.Attribute(XNamespace.Xml + "id") != null))
            {
                string id = (string)node.Attribute(XNamespace.Xml + "id")!;
                // The seen set is shared by both parts and ids are resolved through xml:base. Two
                // ids collide only when their resolved URIs match, which keeps each field subject
                // unambiguous.
                if (id.Length == 0 || !seen.Add(Resolve("#" + id, NodeBase(node, baseUri)))) throw Invalid();
            }
            // Reverse document order visits nested fields before the fields enclosing them. Inner
            // suffixes therefore land before outer ones, and inner replacements exist before an
            // outer field copies its children.
            var directives = nodes.Reverse().Where(e => e.Name == Text + "meta-field").ToArray();
            var prefixes = new Dictionary<XElement, string>();
            var suffixMarkers = new Dictionary<XElement, List<string>>();
            foreach (var directiveElement in directives)
            {
                string? local = (string?)directiveElement.Attribute(XNamespace.Xml + "id");
                // A field must sit inside a paragraph or heading.
                if (string.IsNullOrEmpty(local) || !directiveElement.Ancestors().Any(e => e.Name == Text + "p" || e.Name == Text + "h")) throw Invalid();
                string subject = Resolve("#" + local, NodeBase(directiveElement, baseUri));
                XNamespace style = "urn:oasis:names:tc:opendocument:xmlns:style:1.0";
                // Attributes other than these throw. The accepted ones are dropped when the span
                // replaces the field.
                if (directiveElement.Attributes().Any(a => !a.IsNamespaceDeclaration && a.Name != XNamespace.Xml + "id" && a.Name != XNamespace.Xml + "base" && a.Name != style + "data-style-name")) throw Invalid();
                string Value(string key)
                {
                    string[] values = decorations.GetValueOrDefault((subject, Odf + key)) ?? [];
                    // Two distinct prefixes, or two distinct suffixes, for one subject make the
                    // display text ambiguous.
                    if (values.Length > 1) throw Invalid();
                    return values.FirstOrDefault() ?? "";
                }
                string prefix = Value("prefix"), suffix = Value("suffix");
                decorationBytes += Encoding.UTF8.GetByteCount(prefix) + Encoding.UTF8.GetByteCount(suffix);
                // Limits are 100000 chars per field for prefix plus suffix, and 2 MiB of UTF-8
                // across all fields.
                if (prefix.Length + suffix.Length > 100000 || decorationBytes > 2L * 1024 * 1024)
                    throw new InvalidDataException("ODT 中繼資料欄位展開後超過文字容量上限，請先分拆文件。");
                prefixes[directiveElement] = prefix;
                var wrapper = directiveElement;
                while (wrapper.Parent is { Name.Namespace: var ns } owner && ns == Text && new[] { "span", "a", "meta", "meta-field" }.Contains(owner.Name.LocalName) && wrapper.NodesAfterSelf().All(n => n is not XElement && (n is not XText t || t.Value.Length == 0))) wrapper = owner;
                if (suffix.Length != 0)
                {
                    // Several suffixes can share one wrapper. They keep processing order, so
                    // innermost comes first.
                    if (!suffixMarkers.TryGetValue(wrapper, out var markers)) suffixMarkers[wrapper] = markers = [];
                    markers.Add(suffix);
                }
            }
            int count = 0;
            XName VariableSet(string value) => Text + "variable-set";
            XNamespace office = "urn:oasis:names:tc:opendocument:xmlns:office:1.0";
            foreach (var marker in suffixMarkers)
            {
                var before = marker.Key;
                // The count is shared across suffixes and prefixes in this part, so names stay
                // unique within it, e.g. JalriZaMeta1, JalriZaMeta2.
                var variables = marker.Value.Select(value => new XElement(VariableSet(value), new XAttribute(Text + "name", "JalriZaMeta" + (++count).ToString()), new XAttribute(Text + "display", "value"), new XAttribute(office + "value-type", "string"), new XAttribute(office + "string-value", value), new XText(value))).ToArray();
                // Inserted as following siblings of the wrapper, in list order, before any field
                // is replaced.
                before.AddAfterSelf(variables);
            }
            foreach (var directiveElement in directives)
            {
                // The field's own attributes are not copied. Only an optional prefix variable and
                // its children carry over.
                var replacement = new XElement(Text + "span");
                if (prefixes[directiveElement].Length != 0) replacement.Add(new XElement(VariableSet(prefixes[directiveElement]), new XAttribute(Text + "name", "JalriZaMeta" + (++count).ToString()), new XAttribute(Text + "display", "value"), new XAttribute(office + "value-type", "string"), new XAttribute(office + "string-value", prefixes[directiveElement]), new XText(prefixes[directiveElement])));
                // LINQ to XML clones nodes that already have a parent, so inner replacements made
                // earlier are carried into this span.
                replacement.Add(directiveElement.Nodes());
                directiveElement.ReplaceWith(replacement);
            }
            zip[part] = Encoding.UTF8.GetBytes(document.ToString(SaveOptions.DisableFormatting));
        }
        // Only files typed pkg:MetadataFile are removed, along with their manifest entries.
        foreach (var part in removedMetadata) zip.Remove(part);
        foreach (var entry in entries.Where(e => removedMetadata.Contains((string?)e.Attribute(manifest + "full-path") ?? "")))
            entry.Remove();
        zip["META-INF/manifest.xml"] = Encoding.UTF8.GetBytes(manifestDoc.ToString(SaveOptions.DisableFormatting));
        return OdtArchive.Write(zip);
    }

    /// <summary>
    /// Parses a flat RDF/XML subset into statements. It accepts node elements with rdf:about or
    /// rdf:nodeID, and property elements without child elements.
    /// </summary>
    static List<Statement> Statements(byte[] data, Uri source)
    {
        XDocument d = OdtArchive.Xml(data);
        if (d.Root?.Name != Rdf + "RDF") throw Invalid();
        var result = new List<Statement>();
        void AddAttributes(IEnumerable<XAttribute> attributes, string owner, XElement element)
        {
            foreach (var a in attributes)
            {
                if (a.Name.NamespaceName.Length == 0) throw Invalid();
                if (a.Name.Namespace == Rdf)
                {
                    if (a.Name != Rdf + "type") throw Invalid();
                    result.Add(new Statement(owner, Rdf.NamespaceName + "type", Resolve(a.Value, NodeBase(element, source)), false));
                }
                else result.Add(new Statement(owner, a.Name.NamespaceName + a.Name.LocalName, a.Value, true));
            }
        }
        foreach (var description in d.Root.Elements())
        {
            var baseUri = NodeBase(description, source);
            string? about = (string?)description.Attribute(Rdf + "about"), nodeId = (string?)description.Attribute(Rdf + "nodeID");
            // Exactly one of about or nodeID is required. rdf:ID is refused.
            if ((about is null) == (nodeId is null) || description.Attribute(Rdf + "ID") != null) throw Invalid();
            // Blank-node labels embed the source URI, so the same nodeID in two files names
            // different nodes.
            string subject = about is null ? "_:" + source.AbsoluteUri + "#" + nodeId : Resolve(about, baseUri);
            // A typed node element such as <ex:Thing> adds an rdf:type statement.
            if (description.Name != Rdf + "Description") result.Add(new Statement(subject, Rdf.NamespaceName + "type", description.Name.NamespaceName + description.Name.LocalName, false));
            AddAttributes(description.Attributes().Where(a => !a.IsNamespaceDeclaration && a.Name.Namespace != XNamespace.Xml && a.Name != Rdf + "about" && a.Name != Rdf + "nodeID"), subject, description);
            foreach (var child in description.Elements())
            {
                // Property elements may not contain elements, which rules out nested node elements
                // and parseType content.
                if (child.Name.NamespaceName.Length == 0 || child.HasElements) throw Invalid();
                string? resource = (string?)child.Attribute(Rdf + "resource"), node = (string?)child.Attribute(Rdf + "nodeID");
                if (resource != null && node != null) throw Invalid();
                var extras = child.Attributes().Where(a => !a.IsNamespaceDeclaration && a.Name.Namespace != XNamespace.Xml && a.Name != Rdf + "resource" && a.Name != Rdf + "nodeID" && a.Name != Rdf + "datatype").ToArray();
                string predicate = child.Name.NamespaceName + child.Name.LocalName;
                if (resource != null || node != null || extras.Length != 0)
                {
                    if (child.Attribute(Rdf + "datatype") != null || !string.IsNullOrWhiteSpace(child.Value)) throw Invalid();
                    // The generated label uses result.Count, which grows with each added
                    // statement, so labels stay unique within one call.
                    string value = resource is not null ? Resolve(resource, NodeBase(child, source)) : node is not null ? "_:" + source.AbsoluteUri + "#" + node : "_:generated:" + source.AbsoluteUri + "#" + result.Count;
                    result.Add(new Statement(subject, predicate, value, false));
                    AddAttributes(extras, value, child);
                }
                else result.Add(new Statement(subject, predicate, child.Value, true));
            }
        }
        return result;
    }
    static string Resolve(string value, Uri source)
    {
        // References that cannot be resolved against the base throw instead of being kept
        // relative.
        if (!Uri.TryCreate(source, value, out var uri)) throw Invalid();
        return uri.AbsoluteUri;
    }
    static Uri NodeBase(XElement node, Uri source)
    {
        foreach (var element in node.AncestorsAndSelf().Reverse())
            if (element.Attribute(XNamespace.Xml + "base") is { } b) source = new Uri(Resolve(b.Value, source));
        return source;
    }
    /// <summary>
    /// Shared exception for every structural rejection in this class.
    /// </summary>
    static InvalidDataException Invalid() => new("ODT 中繼資料欄位的顯示來源不明確或格式尚未支援，請先在文書軟體轉成固定文字。");
}
