using System.IO.Compression;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using JalriZa.Core;

namespace JalriZa.Engine;

/// <summary>
/// A plain-text or Office document read as numbered text units. Write applies span edits to the
/// same bytes and returns the edited document in its own format; units are read again from the
/// bytes each time, so a document can be written more than once.
/// </summary>
public sealed partial class TextDocument
{
    readonly byte[] source;
    readonly bool recovery;
    public List<TextUnit> Units { get; }
    /// <summary>The extension in lower case without its dot, such as "docx".</summary>
    public string Extension { get; }
    public TextExtractionVersion ExtractionVersion { get; }
    public DocumentInfo Info { get; }
    internal WordPageMargins PageMargins { get; }
    /// <summary>Repeated table header text of body paragraphs in a Word table, by unit id.</summary>
    public Dictionary<int, string[]> TableHeaders { get; }

    public TextDocument(byte[] bytes, string extension, TextExtractionVersion version = TextExtractionVersion.Legacy)
        : this(bytes, extension, version, false) { }

    TextDocument(byte[] bytes, string extension, TextExtractionVersion version, bool recovery)
    {
        // The bytes are copied, so a caller changing its array cannot make Write edit other text
        // than was read.
        source = (byte[])bytes.Clone();
        this.recovery = recovery;
        Extension = extension.TrimStart('.').ToLowerInvariant();
        ExtractionVersion = version;
        var model = Open();
        Units = model.Units;
        PageMargins = model.Margins;
        TableHeaders = model.Headers;
        // Presentations are licensed by slides, every other text document by characters.
        Info = new DocumentInfo(Units.Count, 0, 0, "text", Units.Sum(u => u.Text.Length), model.Slides);
    }

    public static bool Supports(string path) => FolderDiscovery.SupportsText(path);

    public static TextDocument LoadOdtForReview(byte[] bytes) => new(bytes, "odt");

    /// <summary>
    /// Reads the document as it is, for restoring aliases: an ODT is not prepared for review, and
    /// Write changes only the edited text, without fixing fields, formulas, links or metadata.
    /// </summary>
    public TextDocument ForRecovery() => recovery ? this : new(source, Extension, ExtractionVersion, true);

    /// <summary>
    /// Edits are keyed by unit id. A revision copy also fits the new text into its layout: merged
    /// spreadsheet rows grow and overflowing slide text continues on new slides.
    /// </summary>
    public byte[] Write(Dictionary<int, List<SpanEdit>> edits, bool revision = false)
    {
        var model = Open();
        foreach (var (id, spans) in edits.Where(e => e.Value.Count > 0).OrderBy(e => e.Key))
        {
            if (id < 0 || id >= model.Units.Count) throw new InvalidDataException("文字範圍與保存的工作不符。");
            var (pieces, before, after) = model.Bindings[id];
            before?.Invoke();
            var text = Apply(pieces, model.Units[id].Text, spans);
            if (revision) after?.Invoke(text);
        }
        return model.Save(revision);
    }

    Model Open() => Extension switch
    {
        "docx" => Word(),
        "xlsx" => Sheet(),
        "pptx" => Slides(),
        "odt" => Odt(),
        _ => Plain()
    };

    /// <summary>A stretch of a unit's text and how to write a new value for it.</summary>
    sealed record Piece(string Text, Action<string> Set);

    sealed class Model
    {
        internal readonly List<TextUnit> Units = [];
        internal readonly List<(Piece[] Pieces, Action? Before, Action<string>? After)> Bindings = [];
        internal readonly Dictionary<int, string[]> Headers = [];
        internal WordPageMargins Margins = new();
        internal int Slides;
        internal Func<bool, byte[]> Save = _ => [];

        /// <summary>
        /// Before runs once ahead of a unit's edits, After with the edited text of a revision.
        /// A unit without text is not added; the new unit's id is returned, otherwise -1.
        /// </summary>
        internal int Add(string location, IEnumerable<Piece> pieces, string? part, string? hint = null, string? key = null,
            bool sheet = false, Action? before = null, Action<string>? after = null)
        {
            Piece[] list = [.. pieces];
            string text = string.Concat(list.Select(p => p.Text));
            if (text.Length == 0) return -1;
            Units.Add(new(Units.Count, location, text, sheet, part, hint, key));
            Bindings.Add((list, before, after));
            return Units.Count - 1;
        }
    }

    /// <summary>
    /// Writes edits into the pieces of one unit and returns the edited text. A replacement goes
    /// into the piece holding the first replaced character, so it keeps that run's formatting, and
    /// the rest of the replaced range is cut from the pieces after it.
    /// </summary>
    static string Apply(Piece[] pieces, string text, List<SpanEdit> spans)
    {
        var values = pieces.Select(p => p.Text).ToArray();
        var starts = new int[pieces.Length];
        for (int i = 1; i < pieces.Length; i++) starts[i] = starts[i - 1] + pieces[i - 1].Text.Length;
        // Edits run from the end, so the offsets of the edits before them stay valid.
        foreach (var edit in Documents.Coalesce(spans).OrderByDescending(e => e.Start))
        {
            if (edit.Start < 0 || edit.Length < 0 || edit.Start > text.Length - edit.Length || text.Substring(edit.Start, edit.Length) != edit.Original)
                throw new InvalidDataException("文字標記與原文不符。");
            int first = Array.FindLastIndex(starts, s => s <= edit.Start);
            for (int i = first, remaining = edit.Length; i < pieces.Length && (i == first || remaining > 0); i++)
            {
                int local = Math.Max(0, edit.Start - starts[i]), take = Math.Min(remaining, pieces[i].Text.Length - local);
                values[i] = values[i].Remove(local, take);
                if (i == first) values[i] = values[i].Insert(local, edit.Replacement);
                remaining -= take;
            }
            text = text.Remove(edit.Start, edit.Length).Insert(edit.Start, edit.Replacement);
        }
        for (int i = 0; i < pieces.Length; i++)
            if (values[i] != pieces[i].Text) pieces[i].Set(values[i]);
        return text;
    }

    /// <summary>
    /// UTF-8 text, one unit per line. Lines keep their own break characters and a byte-order mark
    /// is kept, so text outside the edits is written back byte for byte.
    /// </summary>
    Model Plain()
    {
        var model = new Model();
        bool mark = source.AsSpan().StartsWith("\uFEFF"u8);
        string text;
        try { text = new UTF8Encoding(false, true).GetString(source, mark ? 3 : 0, source.Length - (mark ? 3 : 0)); }
        catch (DecoderFallbackException) { throw new InvalidDataException("文字文件須為 UTF-8 編碼。"); }
        var lines = new List<string>();
        var breaks = new List<string>();
        for (int start = 0; ;)
        {
            int at = text.IndexOfAny(['\r', '\n'], start);
            if (at < 0) { lines.Add(text[start..]); breaks.Add(""); break; }
            int width = text[at] == '\r' && at + 1 < text.Length && text[at + 1] == '\n' ? 2 : 1;
            lines.Add(text[start..at]); breaks.Add(text.Substring(at, width));
            start = at + width;
        }
        for (int n = 0; n < lines.Count; n++)
        {
            int line = n;
            model.Add($"第 {n + 1} 行", [new Piece(lines[n], v => lines[line] = v)], null);
        }
        model.Save = _ => [.. mark ? "\uFEFF"u8.ToArray() : Array.Empty<byte>(), .. Encoding.UTF8.GetBytes(string.Concat(lines.Zip(breaks, (l, b) => l + b)))];
        return model;
    }

    /// <summary>"表格 t 列 r 欄 c · " for a paragraph in a table cell, counted in the part; otherwise "".</summary>
    static string Cell(XElement paragraph, XName cell, XName row, Dictionary<XElement, int> tables)
    {
        var c = paragraph.Ancestors(cell).FirstOrDefault();
        var r = c?.Ancestors(row).FirstOrDefault();
        var t = r?.Ancestors().FirstOrDefault(tables.ContainsKey);
        return t is null ? "" : $"表格 {tables[t]} 列 {r!.ElementsBeforeSelf(row).Count() + 1} 欄 {c!.ElementsBeforeSelf(cell).Count() + 1} · ";
    }

    /// <summary>Word and spreadsheet text keeps leading and trailing spaces only with xml:space="preserve".</summary>
    static void SetText(XElement element, string value)
    {
        element.Value = value;
        if (value.Length > 0 && (char.IsWhiteSpace(value[0]) || char.IsWhiteSpace(value[^1])))
            element.SetAttributeValue(XNamespace.Xml + "space", "preserve");
    }

    /// <summary>An OPC package whose XML parts are parsed on first use and written back in entry order.</summary>
    sealed class Package(byte[] bytes, string primary)
    {
        internal readonly Dictionary<string, byte[]> Parts = OfficeTablePackage.Read(bytes, primary, default);
        internal readonly Dictionary<string, XDocument> Xml = new(StringComparer.Ordinal);
        internal readonly HashSet<string> Removed = new(StringComparer.Ordinal);

        internal XDocument Doc(string part) => Xml.TryGetValue(part, out var document) ? document : Xml[part] = OfficeTablePackage.Xml(Parts, part);
        internal XDocument? Find(string part) => Parts.ContainsKey(part) || Xml.ContainsKey(part) ? Doc(part) : null;

        static string Rels(string part) => part[..(part.LastIndexOf('/') + 1)] + "_rels/" + part[(part.LastIndexOf('/') + 1)..] + ".rels";

        /// <summary>
        /// Resolves a target against the folder of part; a leading '/' is package-absolute, and ".."
        /// never climbs above the root.
        /// </summary>
        static string Resolve(string part, string target)
        {
            var segments = target.StartsWith('/') ? new List<string>() : [.. part.Split('/')[..^1]];
            foreach (var segment in Uri.UnescapeDataString(target).Split('/'))
                if (segment == "..") { if (segments.Count > 0) segments.RemoveAt(segments.Count - 1); }
                else if (segment is not ("" or ".")) segments.Add(segment);
            return string.Join('/', segments);
        }

        /// <summary>The existing parts that part relates to internally with the given kind.</summary>
        internal string[] Related(string part, string kind) =>
            [.. Find(Rels(part))?.Root?.Elements()
                .Where(r => ((string?)r.Attribute("Type"))?.EndsWith("/" + kind, StringComparison.Ordinal) == true && (string?)r.Attribute("TargetMode") != "External")
                .Select(r => Resolve(part, (string?)r.Attribute("Target") ?? "")).Where(Parts.ContainsKey).Distinct() ?? []];

        /// <summary>
        /// A copy for sharing loses the saved thumbnail (a picture of the unredacted first page),
        /// the author, title and other core properties, and the targets of external links.
        /// </summary>
        internal void Clean()
        {
            Find("docProps/core.xml")?.Root?.Elements().Where(e => e.Name.LocalName is not ("created" or "modified")).Remove();
            foreach (var thumbnail in Find("_rels/.rels")?.Root?.Elements().Where(r => ((string?)r.Attribute("Type"))?.EndsWith("/thumbnail", StringComparison.Ordinal) == true).ToArray() ?? [])
            {
                Removed.Add(Resolve("", (string?)thumbnail.Attribute("Target") ?? ""));
                thumbnail.Remove();
            }
            foreach (var rels in Parts.Keys.Where(n => n.EndsWith(".rels", StringComparison.Ordinal)).ToArray())
                foreach (var link in Doc(rels).Root?.Elements().Where(r => (string?)r.Attribute("TargetMode") == "External"
                    && ((string?)r.Attribute("Type"))?.EndsWith("/hyperlink", StringComparison.Ordinal) == true) ?? [])
                    link.SetAttributeValue("Target", "about:blank");
        }

        internal byte[] Save()
        {
            Find("[Content_Types].xml")?.Root?.Elements().Where(e => Removed.Contains(((string?)e.Attribute("PartName"))?.TrimStart('/') ?? "")).Remove();
            using var output = new MemoryStream();
            using (var archive = new ZipArchive(output, ZipArchiveMode.Create, true))
                foreach (var name in Parts.Keys.Concat(Xml.Keys.Where(n => !Parts.ContainsKey(n))).Where(n => !Removed.Contains(n)))
                {
                    using var stream = archive.CreateEntry(name, CompressionLevel.Optimal).Open();
                    if (Xml.TryGetValue(name, out var document))
                    {
                        using var writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new UTF8Encoding(false) });
                        document.Save(writer);
                    }
                    else stream.Write(Parts[name]);
                }
            return output.ToArray();
        }
    }
}
