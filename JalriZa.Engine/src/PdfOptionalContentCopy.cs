/*
 * Stamps every optional-content group (OCG) in the source PDFs with a numbered hidden key, hands
 * out the stamped copies as inputs, and then rebuilds the layer settings in the document produced
 * from them. Prepare opens each source, numbers its groups and keeps both the open document and
 * its saved bytes. PreparedInput serves those bytes to the caller. Complete then reads the
 * combined result and collapses duplicated groups onto one instance per number. It copies each
 * source's /OCProperties in, strips the stamps, and writes the output. Dispose must follow, since
 * the source documents stay open until then.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
namespace JalriZa.Engine;

internal sealed class PdfOptionalContentCopy : IDisposable {
    /// <summary>
    /// The marker key carries a fresh GUID per instance, so it cannot clash with keys already in a
    /// PDF. Paths are case-insensitive on Windows and ordinal elsewhere.
    /// </summary>
    private readonly string marker = "/JalriZaCopyGroup_" + Guid.NewGuid().ToString("N"); private readonly CancellationToken token; private readonly HashSet<string> sources = new(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
    private readonly List<LayerSource> layers = new(); private int groups; public bool HasLayers => this.layers.Count != 0;
    /// <summary>
    /// These fields are assigned only inside Complete and are null before it runs.
    /// </summary>
    private HashSet<PdfObject> visited = null!; private Dictionary<int, PdfDictionary> canonical = null!; private Dictionary<PdfObject, PdfItem> cloned = null!; private int nodes; private PdfDocument? document;
    private PdfOptionalContentCopy(CancellationToken token) => this.token = token;
    public static PdfOptionalContentCopy Prepare(IEnumerable<string> sources, CancellationToken token) {
        // Paths are made absolute and deduplicated first, so one file named two ways is opened and
        // stamped once.
        var result = new PdfOptionalContentCopy(token); try { var comparer = OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal; long copiedBytes = 0; foreach (var source in sources.Select(Path.GetFullPath).Distinct(comparer)) {
            token.ThrowIfCancellationRequested(); result.sources.Add(source); var document = PdfReader.Open(source, PdfDocumentOpenMode.Modify); var owned = false;
            // A source without /OCProperties, or with a null value, is skipped and disposed.
            // Malformed settings, more than 10000 groups in total or a 129th layered source throw
            // instead.
            try { if (Value(document.Internals.Catalog.Elements["/OCProperties"]) is not { } optional || optional is PdfNull) continue; if (optional is not PdfDictionary optional0 || Value(optional0.Elements["/OCGs"]) is not PdfArray groups0 || groups0.Elements.Count + result.groups > 10000 || result.layers.Count >= 128) throw Invalid(); var seen = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
                // Ids run on across sources, so with groups of 3 and 2 the second file's groups
                // get 4 and 5. The same dictionary listed twice is rejected.
                foreach (PdfItem element in groups0.Elements) { token.ThrowIfCancellationRequested(); if (Value(element) is not PdfDictionary group0 || group0.Elements.GetName("/Type") != "/OCG" || !seen.Add(group0)) throw Invalid(); group0.Elements.SetInteger(result.marker, ++result.groups); }
                // The stamped document is saved to memory. The running byte total across sources
                // is capped at 512 MB, apart from the cap on each stream.
                var stream = new BoundedStream(); try { document.Save(stream, false); copiedBytes += stream.Length; if (copiedBytes > 512L * 1024L * 1024L) throw new InvalidDataException("圖層 PDF 工作副本合計超過 512 MB，請先拆分來源文件。"); result.layers.Add(new(source, document, optional0, stream.ToArray())); owned = true; } finally { stream.Dispose(); }
            } finally { if (!owned) document.Dispose(); } }
        // Cross-source validation is only needed when at least two sources carry layers.
        if (result.layers.Count > 1) PdfOptionalContentMerge.Validate(result.layers.Select(x => x.Properties).ToArray(), token); return result; }
        catch { result.Dispose(); throw; } }
    /// <summary>
    /// A path that was never passed to Prepare throws. A prepared source with no layers yields
    /// null, and a layered one yields a read-only stream over its stamped bytes.
    /// </summary>
    public Stream? PreparedInput(string path) { var full = Path.GetFullPath(path); if (!this.sources.Contains(full)) throw Invalid(); var item = this.layers.Find(x => string.Equals(full, x.Path, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)); return item is null ? null : new MemoryStream(item.Bytes, false); }
    public void Complete(Stream imported, Stream output) { this.token.ThrowIfCancellationRequested(); if (!this.HasLayers) throw Invalid();
        // The imported stream is rewound because the caller may leave it at its end.
        imported.Position = 0; using var document = PdfReader.Open(imported, PdfDocumentOpenMode.Modify); this.document = document;
        this.canonical = new Dictionary<int, PdfDictionary>();
        // The first object found carrying each id becomes the canonical group for that id, and
        // later copies are dropped by TryAdd.
        foreach (PdfObject object0 in document.Internals.GetAllObjects()) { token.ThrowIfCancellationRequested(); var id = this.Map(object0); if (id is { } value) this.canonical.TryAdd(value, (PdfDictionary)object0); }
        this.visited = new HashSet<PdfObject>(ReferenceEqualityComparer.Instance);
        // Each indirect object is walked so nested entries pointing at any stamped copy are
        // redirected to the canonical group.
        foreach (PdfObject object1 in document.Internals.GetAllObjects()) this.Bind(object1, 0);
        // Marked groups inside each source's properties resolve to canonical groups, and
        // everything else is deep-copied. A single source is linked directly, several are
        // combined. Marker keys are then removed from every dictionary.
        this.cloned = new(ReferenceEqualityComparer.Instance); this.nodes = 0; var copies = this.layers.Select(x => (PdfDictionary)Value(this.Clone(x.Properties, 0))!).ToArray(); document.Internals.Catalog.Elements["/OCProperties"] = copies.Length == 1 ? copies[0].Reference : PdfOptionalContentMerge.Combine(document, copies, this.token); foreach (var dictionary in document.Internals.GetAllObjects().OfType<PdfDictionary>()) dictionary.Elements.Remove(this.marker);
        // The whole save completes in a bounded buffer before anything is written to output.
        using var saved = new BoundedStream(); document.Save(saved, false); this.token.ThrowIfCancellationRequested(); saved.Position = 0; saved.CopyTo(output); }
    public void Dispose() { foreach (var layer in this.layers) layer.Document.Dispose(); this.layers.Clear(); }
    /// <summary>
    /// Returns the stamped id, or null for unstamped items. A stamped non-OCG or an id outside
    /// 1..groups throws.
    /// </summary>
    private int? Map(PdfItem item) { if (Value(item) is not PdfDictionary dictionary || dictionary.Elements[this.marker] is null) return null; if (dictionary.Elements.GetName("/Type") != "/OCG") throw Invalid(); int value = dictionary.Elements.GetInteger(this.marker); if (value < 1 || value > this.groups) throw Invalid(); return value; }
    private void Bind(PdfItem item, int depth) { this.token.ThrowIfCancellationRequested(); if (depth > 128 || this.visited.Count > 1000000) throw Invalid();
        // References are not followed here; indirect objects are reached by the outer loop, while
        // direct dictionaries and arrays are rewritten entry by entry and recursed into.
        if (item is PdfReference || Value(item) is not PdfObject value || !this.visited.Add(value)) return; if (value is PdfDictionary dictionary) { foreach (string key in dictionary.Elements.Keys.ToArray()) { var entry = this.Bound(dictionary.Elements[key]); dictionary.Elements[key] = entry; this.Bind(entry, depth + 1); } return; }
        if (value is PdfArray array) for (int index = 0; index < array.Elements.Count; index++) { array.Elements[index] = this.Bound(array.Elements[index]); this.Bind(array.Elements[index], depth + 1); }
    }
    private PdfItem Bound(PdfItem entry) { return this.Map(entry) is { } id ? this.canonical[id].Reference : entry; }
    /// <summary>
    /// A stamped group with no canonical counterpart falls through and is copied like an ordinary
    /// dictionary.
    /// </summary>
    private PdfItem Clone(PdfItem input, int depth) { token.ThrowIfCancellationRequested(); if (depth > 64 || ++this.nodes > 100000) throw Invalid(); var value = Value(input) ?? throw Invalid(); if (this.Map(value) is { } id && this.canonical.TryGetValue(id, out var group)) return group.Reference;
        if (value is PdfObject original && this.cloned.TryGetValue(original, out var done)) return done;
        // The copy is registered before its children are cloned, so cycles and shared objects
        // resolve to the same new reference. Streams are refused.
        if (value is PdfDictionary dictionary) { if (dictionary.Stream is not null) throw Invalid(); var copy = new PdfDictionary(this.document!); var item = this.Register(dictionary, copy); foreach (string key in dictionary.Elements.Keys) if (key != this.marker) copy.Elements[key] = this.Clone(dictionary.Elements[key], depth + 1); return item; }
        if (value is PdfArray array) { var copy = new PdfArray(this.document!); var item = this.Register(array, copy); foreach (var element in array.Elements) copy.Elements.Add(this.Clone(element, depth + 1)); return item; }
        PdfItem result;
        // Indirect scalar objects become direct values. Any other kind of item aborts the copy.
        if (value is PdfStringObject text) result = new PdfString(text.Value, text.Encoding); else if (value is PdfNameObject name) result = new PdfName(name.Value); else if (value is PdfIntegerObject integer) result = new PdfInteger(integer.Value); else if (value is PdfRealObject real) result = new PdfReal(real.Value); else if (value is PdfBooleanObject boolean) result = new PdfBoolean(boolean.Value); else if (value is PdfString or PdfName or PdfInteger or PdfReal or PdfBoolean or PdfNull) result = value.Clone(); else throw Invalid(); return result; }
    /// <summary>
    /// Records the reference, not the object, so repeat visits reuse it.
    /// </summary>
    private PdfItem Register(PdfObject original, PdfObject copy) { this.document!.Internals.AddObject(copy); this.cloned.Add(original, copy.Reference); return copy.Reference; }
    private sealed record LayerSource(string Path, PdfDocument Document, PdfDictionary Properties, byte[] Bytes);
    private static PdfItem? Value(PdfItem? item) => item is PdfReference reference ? reference.Value : item;
    private static InvalidDataException Invalid() => new("無法保留 PDF 圖層設定；原檔未變更。");
    /// <summary>
    /// Write attempts that would end beyond 512 MB throw before any bytes are written.
    /// </summary>
    internal sealed class BoundedStream : MemoryStream { private const long Limit = 512L * 1024L * 1024L; private void Check(int count) { if (Math.Max(Length, Position + count) > Limit) throw new InvalidDataException("圖層 PDF 工作副本超過 512 MB，請先拆分來源文件。"); } public override void Write(byte[] buffer, int offset, int count) { Check(count); base.Write(buffer, offset, count); } public override void Write(ReadOnlySpan<byte> buffer) { Check(buffer.Length); base.Write(buffer); } public override void WriteByte(byte value) { Check(1); base.WriteByte(value); } }
}
