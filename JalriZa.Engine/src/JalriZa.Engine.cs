/*
 * Loads, checks and saves OpenDocument text packages held as a map from entry path to bytes, and
 * edits a few kinds of content inside their parsed XML. Read checks that the ZIP starts with a
 * stored mimetype entry, unpacks each non-directory entry within name and size limits, and passes
 * the map to Validate. Write validates the map, packs it with mimetype first and uncompressed,
 * then runs Read over its own output, so bytes that fail Read are never returned. Xml is the
 * single parse path for every XML part. The remaining classes work on parsed elements: one
 * switches list levels between bullet and prefix-only numbering, one strips database and
 * page-variable control fields after checking where they sit, and one works out the text a
 * conditional, hidden or drop-down field shows.
 */
using System.Linq;
using System.Text.Json.Serialization;
using JalriZa.Core;
namespace JalriZa.Engine;

public static class OdtArchive {
    /// <summary>
    /// Used both as the exact bytes of the mimetype entry and as the media type required on the
    /// manifest's "/" entry.
    /// </summary>
    public const string Mime = "application/vnd.oasis.opendocument.text";

    /// <summary>
    /// Splitting on '/' and rejecting empty, "." or ".." segments also rejects "a//b", "./x" and
    /// any trailing slash. For that reason Validate strips the slash from directory paths before
    /// calling this.
    /// </summary>
    public static bool SafeName(string name) =>
        !string.IsNullOrEmpty(name) && System.Text.Encoding.UTF8.GetByteCount(name) <= 1024 && !name.StartsWith('/') && !name.StartsWith('-') &&
        !name.Any(static c => "\\:*?[]".Contains(c) || char.IsControl(c)) && name.Split('/').All(static s => s is not ("" or "." or ".."));

    public static System.Xml.Linq.XDocument Xml(byte[] bytes) {
        // The size is checked on the raw bytes before decoding. MaxCharactersInDocument below
        // limits the decoded text again.
        if (bytes.Length > 32 * 1024 * 1024) throw new System.IO.InvalidDataException("ODT XML 過大。");
        string text;
        // The second constructor argument makes the decoder throw on invalid byte sequences
        // instead of substituting characters, so malformed UTF-8 is rejected rather than silently
        // altered.
        try { text = new System.Text.UTF8Encoding(false, true).GetString(bytes); } catch (System.Text.DecoderFallbackException) { throw new System.IO.InvalidDataException("ODT XML 編碼不支援。"); }
        // This plain text search runs before parsing, so a declaration is rejected even if it
        // appears inside a comment or CDATA. The reader settings below also prohibit DTDs.
        if (text.Contains("<!DOCTYPE", System.StringComparison.OrdinalIgnoreCase) || text.Contains("<!ENTITY", System.StringComparison.OrdinalIgnoreCase)) throw new System.IO.InvalidDataException("ODT 不支援 XML 實體宣告。");
        using var reader = System.Xml.XmlReader.Create(new System.IO.StringReader(text), new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 32 * 1024 * 1024 });
        try {
            // PreserveWhitespace keeps whitespace-only text nodes, so later text comparisons see
            // the exact spacing stored in the file.
            var document = System.Xml.Linq.XDocument.Load(reader, System.Xml.Linq.LoadOptions.PreserveWhitespace);
            if (document.Root == null) throw new System.IO.InvalidDataException("ODT XML 結構不完整。");
            return document;
        } catch (System.Xml.XmlException) { throw new System.IO.InvalidDataException("ODT XML 結構或屬性值無效。"); }
    }

    /// <summary>
    /// Throws InvalidDataException on the first rule that fails and returns nothing on success. It
    /// is called by both Read and Write, so the same rules apply on load and save.
    /// </summary>
    public static void Validate(System.Collections.Generic.IReadOnlyDictionary<string, byte[]> entries) {
        System.Xml.Linq.XNamespace manifest = "urn:oasis:names:tc:opendocument:xmlns:manifest:1.0";
        System.Xml.Linq.XNamespace office = "urn:oasis:names:tc:opendocument:xmlns:office:1.0";
        // Cheap checks on counts, sizes, names and required entries run before any XML is parsed.
        // The case-insensitive Distinct rejects "Content.xml" beside "content.xml", even though
        // the map itself may be ordinal.
        if (entries.Count > 2000 || entries.Any(p => p.Value.Length > 32 * 1024 * 1024 || !SafeName(p.Key)) ||
            entries.Sum(p => (long)p.Value.Length) > 64 * 1024 * 1024 || entries.Keys.Distinct(System.StringComparer.OrdinalIgnoreCase).Count() != entries.Count ||
            !entries.TryGetValue("mimetype", out var mime) || !mime.SequenceEqual(System.Text.Encoding.ASCII.GetBytes(Mime)) ||
            !entries.TryGetValue("META-INF/manifest.xml", out var manifestBytes) || !entries.TryGetValue("content.xml", out var contentBytes))
            throw new System.IO.InvalidDataException("ODT 封裝格式、容量或必要檔案無效。");
        var manifestDocument = Xml(manifestBytes);
        if (manifestDocument.Root.Name != manifest + "manifest") throw new System.IO.InvalidDataException("ODT 檔案清單格式無效。");
        // Any encryption element anywhere in the manifest rejects the package, because encrypted
        // entries could not be parsed as XML.
        if (manifestDocument.Descendants().Any(e => e.Name == manifest + "encryption-data" || e.Name == manifest + "encrypted-key"))
            throw new System.IO.InvalidDataException("此 ODT 已加密，請先另存未加密副本。");
        // Case-insensitive, matching the duplicate rule applied to entry names.
        var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var file in manifestDocument.Descendants(manifest + "file-entry")) {
            string path = (string)file.Attribute(manifest + "full-path"), media = (string)file.Attribute(manifest + "media-type");
            // A file-entry nested deeper than the root's direct children is treated as malformed,
            // not skipped.
            if (!ReferenceEquals(file.Parent, manifestDocument.Root) || path == null || media == null || !seen.Add(path)) throw new System.IO.InvalidDataException("ODT 檔案清單缺欄位或有重複路徑。");
            // A path ending in '/' is a directory. It only needs a safe name, because Read drops
            // directory entries from the map. Other paths must exist in entries, and the manifest
            // may not list mimetype or itself.
            if (path == "/") {
                if (media != Mime) throw new System.IO.InvalidDataException("ODT 文件類型不符。");
            } else if (path is not ("mimetype" or "META-INF/manifest.xml") && (path.EndsWith('/') ? SafeName(path[..^1]) : SafeName(path)) && (path.EndsWith('/') || entries.ContainsKey(path))) {
            } else throw new System.IO.InvalidDataException("ODT 檔案清單指向無效或遺失項目。");
        }
        // Every entry outside mimetype and META-INF/ must be listed in the manifest, so an
        // unlisted content file fails here.
        if (!seen.Contains("/") || entries.Keys.Any(n => n != "mimetype" && !n.StartsWith("META-INF/", System.StringComparison.Ordinal) && !seen.Contains(n)))
            throw new System.IO.InvalidDataException("ODT 檔案清單未完整列出內容。");
        var contentDocument = Xml(contentBytes);
        // Requires exactly one office:body, and exactly one office:text directly under it.
        if (contentDocument.Root.Name != office + "document-content" || contentDocument.Root.Elements(office + "body").Count() != 1 || contentDocument.Root.Element(office + "body").Elements(office + "text").Count() != 1)
            throw new System.IO.InvalidDataException("此 ODT 不含文字文件本文。");
        // Parses every ".xml" entry, including the two already checked, so each XML part gets the
        // same size, encoding and DTD checks. The match is ordinal, so ".XML" names are not
        // parsed.
        foreach (var item in entries.Where(p => p.Key.EndsWith(".xml", System.StringComparison.Ordinal))) Xml(item.Value);
    }

    public static System.Collections.Generic.Dictionary<string, byte[]> Read(byte[] bytes) {
        // Reads the first ZIP local file header directly. It checks the signature at offset 0,
        // compression method 0 (stored) at 8, a name length of 8 at 26 and no extra field at 28.
        // It then checks that the name at 30 is "mimetype" and that the Mime text follows at 38.
        if (bytes.Length < 38 + Mime.Length || bytes.Length > 32 * 1024 * 1024 || !bytes.AsSpan(0, 4).SequenceEqual(new byte[] { 0x50, 0x4b, 0x03, 0x04 }) || bytes[8] != 0 || bytes[9] != 0 || bytes[26] != 8 || bytes[27] != 0 || bytes[28] != 0 || bytes[29] != 0 || System.Text.Encoding.ASCII.GetString(bytes, 30, 8) != "mimetype" || System.Text.Encoding.ASCII.GetString(bytes, 38, Mime.Length) != Mime)
            throw new System.IO.InvalidDataException("ODT mimetype 必須是首個未壓縮項目。");
        using var memory = new System.IO.MemoryStream(bytes); using var archive = new System.IO.Compression.ZipArchive(memory, System.IO.Compression.ZipArchiveMode.Read);
        if (archive.Entries.Count > 2000) throw new System.IO.InvalidDataException("ODT 封裝項目過多。");
        var result = new System.Collections.Generic.Dictionary<string, byte[]>(System.StringComparer.Ordinal); var names = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase); long total = 0;
        foreach (var entry in archive.Entries) {
            // Directory entries are skipped, so the map holds files only.
            if (entry.FullName.EndsWith('/')) continue;
            // The running total is only increased once the earlier checks pass. For example, two
            // 40 MiB entries already fail the 32 MiB per-entry limit, while three 30 MiB entries
            // fail on the third, when the total reaches 90 MiB.
            if (!SafeName(entry.FullName) || !names.Add(entry.FullName) || entry.Length > 32 * 1024 * 1024 || (total += entry.Length) > 64 * 1024 * 1024) throw new System.IO.InvalidDataException("ODT 封裝過大、路徑無效或重複。");
            using var input = entry.Open(); using var output = new System.IO.MemoryStream(); var buffer = new byte[65536]; int n;
            // The declared length from the archive is checked while copying, so a stream that
            // inflates past it is stopped after at most one extra 64 KiB buffer.
            while ((n = input.Read(buffer)) > 0) { if (output.Length + n > entry.Length) throw new System.IO.InvalidDataException("ODT 解壓縮大小不符。"); output.Write(buffer, 0, n); }
            if (output.Length != entry.Length) throw new System.IO.InvalidDataException("ODT 解壓縮大小不符。");
            result.Add(entry.FullName, output.ToArray());
        }
        Validate(result); return result;
    }

    /// <summary>
    /// Throws if the map fails Validate or if the produced archive fails Read.
    /// </summary>
    public static byte[] Write(System.Collections.Generic.IReadOnlyDictionary<string, byte[]> entries) {
        Validate(entries);
        using var memory = new System.IO.MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the archive is disposed. Disposal writes
        // the central directory that ToArray below must include.
        using (var archive = new System.IO.Compression.ZipArchive(memory, System.IO.Compression.ZipArchiveMode.Create, true))
            foreach (string name in new[] { "mimetype" }.Concat(entries.Keys.Where(n => n != "mimetype").Order(System.StringComparer.Ordinal))) {
                // The mimetype entry is stored uncompressed, so its bytes can sit where Read's
                // header check expects them. All other entries follow in ordinal name order.
                using var output = archive.CreateEntry(name, name == "mimetype" ? System.IO.Compression.CompressionLevel.NoCompression : System.IO.Compression.CompressionLevel.Optimal).Open();
                output.Write(entries[name]);
            }
        // The result of reading the output back is discarded. Only Read's exceptions matter here.
        var data = memory.ToArray(); Read(data); return data;
    }
}
internal static class OdtBulletStyle {
    internal static readonly System.Xml.Linq.XNamespace PatternNS = "urn:org:documentfoundation:names:experimental:office:xmlns:loext:1.0";
    /// <summary>
    /// Does nothing for elements outside the text namespace.
    /// </summary>
    internal static void Prepare(System.Xml.Linq.XElement level) {
        if (level.Name.Namespace != OdtTextPackage.Text) return;
        var format = level.Attribute(PatternNS + "num-list-format");
        if (level.Name == OdtTextPackage.Text + "list-level-style-bullet") {
            var ch = level.Attribute(OdtTextPackage.Text + "bullet-char");
            // Counts Unicode scalar values, not UTF-16 units, so one emoji made of a surrogate
            // pair passes, while an empty value or two characters throw.
            if (ch != null && ch.Value.EnumerateRunes().Count() != 1) throw new System.IO.InvalidDataException("ODT 的項目符號缺少字元或含有多個字元，請先在原軟體確認清單。");
            // A bullet level keeps no numbering attributes, so leftover prefix, suffix or format
            // values are dropped.
            foreach (string property in new[] { "num-prefix", "num-suffix", "num-format" }) level.Attribute(OdtTextPackage.Style + property)?.Remove();
            if (format != null) format.Remove();
        } else if (level.Name == OdtTextPackage.Text + "list-level-style-number" && format != null && (string)level.Attribute(OdtTextPackage.Style + "num-format") == "" && level.Attribute(OdtTextPackage.Style + "num-suffix") == null) {
            // Reached only for a number level with a loext format, an empty num-format and no
            // suffix, which is the shape Write produces. With prefix "*-" and text:level "2", a
            // format of "*-%2%" is removed. Any other format is kept.
            var prefix = level.Attribute(OdtTextPackage.Style + "num-prefix");
            if (prefix != null) {
                var levelAttribute = level.Attribute(OdtTextPackage.Text + "level");
                if (levelAttribute != null && format.Value == prefix.Value + "%" + levelAttribute.Value + "%") format.Remove();
            }
        }
    }

    /// <summary>
    /// The marker's parent must still be a bullet level, so a marker already converted by an
    /// earlier call throws.
    /// </summary>
    internal static void Write(System.Xml.Linq.XAttribute marker, string value) {
        var level = marker.Parent;
        if (level == null || level.Name != OdtTextPackage.Text + "list-level-style-bullet") throw new System.IO.InvalidDataException("ODT 項目符號位置不符。");
        if (value == marker.Value) return;
        // Text like "%2%" has the same form as the level placeholders that Prepare compares
        // against, so it is refused.
        if (System.Text.RegularExpressions.Regex.IsMatch(value, "%[0-9]+%") || value.Any(char.IsControl)) throw new System.IO.InvalidDataException("ODT 清單代號不能包含層級標記或控制字元。");
        // A single scalar value stays a bullet character.
        if (value.EnumerateRunes().Count() == 1) { marker.Value = value; return; }
        // Anything else, including an empty string, turns the level into a number level with empty
        // num-format and the value as its only prefix. The marker attribute is removed and the
        // bullet size no longer applies.
        marker.Remove(); level.Name = OdtTextPackage.Text + "list-level-style-number";
        level.Attribute(OdtTextPackage.Text + "bullet-relative-size")?.Remove();
        level.SetAttributeValue(OdtTextPackage.Style + "num-format", "");
        level.SetAttributeValue(OdtTextPackage.Style + "num-prefix", value);
    }
}
internal static class OdtDatabaseFields {
    private static readonly System.Xml.Linq.XNamespace Text = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
    private static readonly System.Xml.Linq.XNamespace Form = "urn:oasis:names:tc:opendocument:xmlns:form:1.0";
    /// <summary>
    /// Display fields stay in the document after Freeze. Control fields are removed.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> Displays = new() { "database-display", "database-row-number", "database-name" };
    private static readonly System.Collections.Generic.HashSet<string> Controls = new() { "database-next", "database-row-select", "page-variable-set" };
    /// <summary>
    /// The allowed local names, in the text namespace, for the direct parent of any display or
    /// control field.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> Parents = new() { "p", "h", "span", "a", "meta", "meta-field", "ruby-base" };
    internal static bool AllowsEmptyDisplay(string name) => Displays.Contains(name) || name == "page-variable-get";
    private static System.IO.InvalidDataException Invalid() => new("ODT 資料庫或頁碼控制欄位結構不符，請先在文書軟體另存為固定內容。");
    /// <summary>
    /// True only with no child elements and whitespace-only text.
    /// </summary>
    private static bool Empty(System.Xml.Linq.XElement e) => !e.Elements().Any() && string.IsNullOrWhiteSpace(e.Value);
    internal static void Freeze(System.Xml.Linq.XDocument doc) {
        // Checks every field's placement and children before anything is removed, so a failure
        // leaves the document unchanged.
        foreach (var e in doc.Descendants().ToArray()) {
            string n = e.Name.LocalName;
            if (e.Name.Namespace == Text && (Displays.Contains(n) || Controls.Contains(n))) {
                // The field's parent must be an allowed text element, and the field must also lie
                // inside some paragraph or heading.
                if (e.Parent?.Name.Namespace != Text || !Parents.Contains(e.Parent.Name.LocalName) || !e.Ancestors().Any(p => p.Name == Text + "p" || p.Name == Text + "h")) throw Invalid();
                var children = e.Elements().ToArray();
                // page-variable-set may not have even a connection-resource child. Its text is not
                // checked, and it is removed whole later.
                if (n == "page-variable-set") { if (children.Length != 0) throw Invalid(); continue; }
                // Other fields may hold at most one child element, which must be an empty
                // form:connection-resource.
                if (children.Length > 1 || children.Any(c => c.Name != Form + "connection-resource" || !Empty(c))) throw Invalid();
                // Control fields may not carry visible text, since removing them would lose it.
                if (Controls.Contains(n) && e.Nodes().OfType<System.Xml.Linq.XText>().Any(t => !string.IsNullOrWhiteSpace(t.Value))) throw Invalid();
            } else if (e.Name == Form + "connection-resource" && (e.Parent?.Name.Namespace != Text || !(Displays.Contains(e.Parent.Name.LocalName) || (Controls.Contains(e.Parent.Name.LocalName) && e.Parent.Name.LocalName != "page-variable-set")) || !Empty(e))) throw Invalid();
        }
        // Reverse buffers the whole sequence, so removals do not disturb enumeration. It also
        // visits children before their parents. Display fields remain but lose their
        // connection-resource child.
        foreach (var e in doc.Descendants().Reverse().Where(e => e.Parent != null)) if (e.Name == Form + "connection-resource" || (e.Name.Namespace == Text && Controls.Contains(e.Name.LocalName))) e.Remove();
    }
}
internal static class OdtFieldChoice {
    internal static readonly System.Xml.Linq.XNamespace Text = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
    internal static readonly System.Collections.Generic.HashSet<string> Names = new() { "conditional-text", "hidden-text", "drop-down" };
    internal static System.IO.InvalidDataException Invalid() => new System.IO.InvalidDataException("ODT 欄位的顯示記錄缺少或不一致，請先在文書軟體更新欄位後另存。");
    private static string? Attribute(System.Xml.Linq.XElement node, string key) => (string?)node.Attribute(Text + key);
    internal static bool? Boolean(System.Xml.Linq.XElement node, string key) {
        // Surrounding whitespace is trimmed. A missing attribute gives null, and any other text
        // throws rather than being read as false.
        return Attribute(node, key)?.Trim() switch { "true" or "1" => true, "false" or "0" => false, null => null, _ => throw Invalid() };
    }
    internal static bool Hidden(System.Xml.Linq.XElement node) => Boolean(node, "is-hidden") ?? false;
    /// <summary>
    /// Returns null for anything that is not one of the three field kinds, so callers can pass any
    /// element. For a known kind, it either returns the shown text or throws.
    /// </summary>
    internal static Selection? Resolve(System.Xml.Linq.XElement node) {
        string name = node.Name.LocalName;
        if (node.Name.Namespace != Text || !Names.Contains(name)) return null;
        var children = node.Elements().ToArray();
        // Only direct text children are joined. Text inside child elements is ignored.
        string display = string.Concat(node.Nodes().OfType<System.Xml.Linq.XText>().Select(t => t.Value));
        // For drop-down, an empty value with blank display keeps the display: value "" with
        // display "  " gives "  ". Otherwise an empty display takes the value, and a display that
        // differs from the value throws: value "A" with display "B".
        string Checked(string value) => name == "drop-down" && value.Length == 0 && display.All(m => m == ' ') ? display : (display.Length == 0 || display == value) ? value : throw Invalid();
        if (name != "drop-down" && children.Length != 0) throw Invalid();
        if (name == "conditional-text") {
            string? whenTrue = Attribute(node, "string-value-if-true");
            string? whenFalse = Attribute(node, "string-value-if-false");
            // When current-value is set, the matching string-value attribute must exist.
            if (Boolean(node, "current-value") is bool current) return new(Checked((current ? whenTrue : whenFalse) ?? throw Invalid()), null);
            // Without current-value, the display must equal one of the two strings. An empty
            // display is allowed only when the false string is empty.
            return new((display.Length > 0 && (display == whenTrue || display == whenFalse)) || (display.Length == 0 && whenFalse == "") ? display : throw Invalid(), null);
        }
        if (name == "hidden-text") {
            // string-value wins. Without it, a non-empty display is used as the value.
            string value = Attribute(node, "string-value") ?? (display.Length > 0 ? display : throw Invalid());
            return new(Checked(value), Hidden(node));
        }
        var values = new System.Collections.Generic.List<string>();
        var selected = new System.Collections.Generic.List<string>();
        foreach (var child in children) {
            // Each child must be a text:label with a value attribute and no content other than
            // whitespace.
            if (child.Name != Text + "label" || child.Elements().Any() || !string.IsNullOrWhiteSpace(child.Value) || Attribute(child, "value") is not string value) throw Invalid();
            values.Add(value);
            // An invalid current-selected value throws through Boolean.
            if (Boolean(child, "current-selected") == true) selected.Add(value);
        }
        if (selected.Count > 1) throw Invalid();
        if (selected.Count == 1) return new(Checked(selected[0]), null);
        // With no label selected, the display passes if there are no labels, if it is a non-empty
        // label value, or if every label value is empty.
        if (values.Count > 0 && !(display.Length > 0 && values.Contains(display)) && !values.All(string.IsNullOrEmpty)) throw Invalid();
        return new(display, null);
    }
    /// <summary>
    /// Hidden is set only for hidden-text results and is null for the other kinds.
    /// </summary>
    internal sealed record Selection(string Value, bool? Hidden);
}
