/*
 * Lists a PDF's annotations page by page, applies text edits and deletions to them, and computes a
 * SHA-256 fingerprint of the annotation graph. Inventory gives each annotation an id of the form
 * page:index from its place in that page's /Annots array, and both Apply and Proof start from that
 * list. Apply checks every edit and every /IRT, /Parent and /Popup link before it writes anything,
 * then rewrites dictionaries and rebuilds the /Annots arrays of pages that lost entries. Deletions
 * shift later indices, so ids taken before Apply no longer match afterwards. Any inconsistency
 * throws the InvalidDataException built by Invalid.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using JalriZa.Core;

namespace JalriZa.Engine;

internal static class PdfSourceAnnotationWriter
{
    /// <summary>
    /// Follows an indirect reference one step, so later checks and identity comparisons see the
    /// object itself.
    /// </summary>
    private static PdfItem? Resolve(PdfItem? value) =>
        value is PdfReference reference ? reference.Value : value;

    /// <summary>
    /// A missing key and an explicit PDF null count the same.
    /// </summary>
    private static bool Empty(PdfItem? value)
    {
        var resolved = Resolve(value);
        return resolved is null or PdfNull;
    }

    private static InvalidDataException Invalid() => new("原有批註或回覆／彈出視窗關係無法安全修改，未輸出副本。");

    internal sealed record Entry(int Page, int Index, PdfDictionary Item)
    {
        /// <summary>
        /// Both parts are zero-based; the sixth entry on the third page is "2:5".
        /// </summary>
        public string Id => $"{Page}:{Index}";
    }

    internal static List<Entry> Inventory(PdfDocument doc, CancellationToken token)
    {
        var entries = new List<Entry>();
        for (var page = 0; page < doc.PageCount; page++)
        {
            token.ThrowIfCancellationRequested();
            var pageDictionary = (PdfDictionary)doc.Pages[page];
            var annots = pageDictionary.Elements.GetArray("/Annots");
            if (annots is null)
            {
                // An /Annots value that exists but is not an array is rejected rather than treated
                // as having no annotations.
                if (!Empty(pageDictionary.Elements["/Annots"])) throw Invalid();
                continue;
            }
            if (annots.Elements.Count is < 0 or > 100_000) throw Invalid();
            for (var index = 0; index < annots.Elements.Count; index++)
            {
                // This cap counts annotations across all pages, not per page.
                if (entries.Count >= 20_000) throw Invalid();
                entries.Add(new Entry(page, index, annots.Elements.GetDictionary(index) ?? throw Invalid()));
            }
        }
        return entries;
    }

    public static (int Modified, int Deleted) Apply(
        PdfDocument doc,
        PdfSourceAnnotationEdit[] edits,
        CancellationToken token)
    {
        if (edits.Length == 0) return (0, 0);
        var entries = Inventory(doc, token);
        var byId = entries.ToDictionary(e => e.Id, StringComparer.Ordinal);
        // The map is keyed on object identity; a dictionary listed twice, on two pages or twice in
        // one array, goes into ambiguous.
        var byItem = new Dictionary<PdfDictionary, Entry>(ReferenceEqualityComparer.Instance);
        var ambiguous = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        foreach (var entry in entries)
        {
            if (!byItem.TryAdd(entry.Item, entry)) ambiguous.Add(entry.Item);
        }

        var removed = new HashSet<string>(StringComparer.Ordinal);
        foreach (var edit in edits)
        {
            edit.Validate();
            // An edit must name an existing id, the item must be listed only once, and Kind must
            // match /Subtype; Kind "Text" requires /Text.
            if (!byId.TryGetValue(edit.Id, out var entry) ||
                ambiguous.Contains(entry.Item) ||
                entry.Item.Elements.GetName("/Subtype") != "/" + edit.Kind) throw Invalid();
            if (edit.Deleted)
            {
                removed.Add(entry.Id);
                // A popup is deleted along with its parent only if it is itself listed,
                // unambiguous, typed /Popup and its /Parent points back to this annotation.
                if (!Empty(entry.Item.Elements["/Popup"]))
                {
                    if (Resolve(entry.Item.Elements["/Popup"]) is not PdfDictionary popup ||
                        !byItem.TryGetValue(popup, out var popupEntry) ||
                        ambiguous.Contains(popup) ||
                        popup.Elements.GetName("/Subtype") != "/Popup" ||
                        !ReferenceEquals(Resolve(popup.Elements["/Parent"]), entry.Item)) throw Invalid();
                    removed.Add(popupEntry.Id);
                }
            }
        }

        // Checks integrity after removal: any surviving entry whose /IRT, /Parent or /Popup points
        // at a removed entry aborts, and so does a removed entry whose popup is not a listed
        // annotation.
        foreach (var entry in entries)
        {
            token.ThrowIfCancellationRequested();
            foreach (var key in new[] { "/IRT", "/Parent", "/Popup" })
            {
                if (Empty(entry.Item.Elements[key])) continue;
                var target = Resolve(entry.Item.Elements[key]) as PdfDictionary;
                if (target is not null && byItem.TryGetValue(target, out var targetEntry) &&
                    removed.Contains(targetEntry.Id) && !removed.Contains(entry.Id)) throw Invalid();
                if (removed.Contains(entry.Id) && key == "/Popup" &&
                    (target is null || !byItem.ContainsKey(target))) throw Invalid();
            }
        }
        foreach (var edit in edits.Where(e => !e.Deleted))
        {
            // A text edit aimed at an id that is being removed aborts, including a popup that is
            // removed through its parent.
            if (removed.Contains(edit.Id)) throw Invalid();
            var dictionary = byId[edit.Id].Item;
            foreach (var (key, value) in new (string Key, string? Value)[]
            {
                ("/Contents", edit.Contents), ("/T", edit.Author), ("/Subj", edit.Subject)
            })
            {
                // A null field keeps the existing value; only supplied fields are written, as
                // Unicode strings.
                if (value is not null) dictionary.Elements[key] = new PdfString(value, PdfStringEncoding.Unicode);
            }
            // New contents drop /RC, so the rich-text form cannot disagree with the new plain
            // text.
            if (edit.Contents is not null) dictionary.Elements.Remove("/RC");
        }

        foreach (var group in entries.GroupBy(e => e.Page))
        {
            // Pages with no removals keep their original array object.
            if (!group.Any(e => removed.Contains(e.Id))) continue;
            var array = new PdfArray(doc);
            foreach (var entry in group.Where(e => !removed.Contains(e.Id)))
                array.Elements.Add(entry.Item.Reference ?? (PdfItem)entry.Item);
            ((PdfDictionary)doc.Pages[group.Key]).Elements["/Annots"] = array;
        }
        // Deleted counts popups removed with their parents, so it can exceed the number of
        // deleting edits.
        return (edits.Count(e => !e.Deleted), removed.Count);
    }

    public static string Proof(PdfDocument doc, CancellationToken token)
    {
        var entries = Inventory(doc, token);
        // Pages and listed annotations become anchors. A link to one of them is hashed as its
        // label instead of being traversed, so a /P page link does not pull in page contents.
        // TryAdd keeps the first label for a repeated object.
        var anchors = new Dictionary<PdfObject, string>(ReferenceEqualityComparer.Instance);
        for (var i = 0; i < doc.PageCount; i++) anchors.TryAdd((PdfObject)doc.Pages[i], "page:" + i);
        foreach (var entry in entries) anchors.TryAdd(entry.Item, "annot:" + entry.Id);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long size = 0;
        void Append(byte[] bytes)
        {
            size += bytes.Length;
            // Stops the work once more than 64 MiB has been hashed in total.
            if (size > 64L * 1024 * 1024) throw Invalid();
            hash.AppendData(bytes);
        }
        void Field(string value)
        {
            // The length prefix counts UTF-8 bytes and keeps fields apart: "ab","c" hashes as
            // 2:ab1:c, while "a","bc" hashes as 1:a2:bc.
            var bytes = Encoding.UTF8.GetBytes(value);
            Append(Encoding.ASCII.GetBytes(bytes.Length.ToString(CultureInfo.InvariantCulture) + ":"));
            Append(bytes);
        }
        var nodes = 0;
        // seen is new for each annotation and maps each object to its visit order, so a repeat or
        // a cycle within one annotation is hashed as ref plus that number.
        void Visit(PdfItem? raw, int depth, Dictionary<PdfObject, int> seen, bool root = false)
        {
            token.ThrowIfCancellationRequested();
            // The node count is shared by all annotations, while depth restarts at each root.
            if (depth > 64 || ++nodes > 500_000) throw Invalid();
            var value = Resolve(raw);
            if (value is PdfObject obj)
            {
                // The root skips the anchor check so the annotation itself is expanded rather than
                // hashed as its own label.
                if (!root && anchors.TryGetValue(obj, out var anchor)) { Field("anchor"); Field(anchor); return; }
                if (seen.TryGetValue(obj, out var existing)) { Field("ref"); Field(existing.ToString(CultureInfo.InvariantCulture)); return; }
                seen.Add(obj, seen.Count);
            }
            switch (value)
            {
                case null or PdfNull:
                    Field("null");
                    break;
                case PdfDictionary dictionary:
                    Field("dictionary");
                    // Ordinal key order makes the hash independent of the dictionary's stored key
                    // order.
                    foreach (var key in dictionary.Elements.Keys.OrderBy(k => k, StringComparer.Ordinal))
                    {
                        // Encoding keys are skipped for streams and the unfiltered bytes are
                        // hashed instead, so re-encoding a stream leaves the proof unchanged.
                        if (dictionary.Stream is not null && key is "/Length" or "/Filter" or "/DecodeParms") continue;
                        Field(key);
                        Visit(dictionary.Elements[key], depth + 1, seen);
                    }
                    Field("end");
                    if (dictionary.Stream is not null)
                    {
                        var bytes = dictionary.Stream.UnfilteredValue;
                        Field("stream");
                        Field(bytes.Length.ToString(CultureInfo.InvariantCulture));
                        Append(bytes);
                        Field("endstream");
                    }
                    break;
                case PdfArray array:
                    Field("array");
                    foreach (var element in array.Elements) Visit(element, depth + 1, seen);
                    Field("end");
                    break;
                // Direct and object forms of each scalar hash the same, so turning a direct value
                // into an indirect one does not change the result.
                case PdfString text: Field("string"); Field(text.Value); break;
                case PdfStringObject text: Field("string"); Field(text.Value); break;
                case PdfName name: Field("name"); Field(name.Value); break;
                case PdfNameObject name: Field("name"); Field(name.Value); break;
                case PdfInteger number: Field("number"); Field(number.Value.ToString(CultureInfo.InvariantCulture)); break;
                case PdfIntegerObject number: Field("number"); Field(number.Value.ToString(CultureInfo.InvariantCulture)); break;
                // The "R" format round-trips the double, so distinct values produce distinct text.
                case PdfReal number: Field("number"); Field(number.Value.ToString("R", CultureInfo.InvariantCulture)); break;
                case PdfRealObject number: Field("number"); Field(number.Value.ToString("R", CultureInfo.InvariantCulture)); break;
                case PdfBoolean flag: Field(flag.Value ? "true" : "false"); break;
                case PdfBooleanObject flag: Field(flag.Value ? "true" : "false"); break;
                // Any value kind not listed above aborts the proof.
                default: throw Invalid();
            }
        }
        // Page count first, then each annotation id followed by its tree, in inventory order.
        Field(doc.PageCount.ToString(CultureInfo.InvariantCulture));
        foreach (var entry in entries) { Field(entry.Id); Visit(entry.Item, 0, new(ReferenceEqualityComparer.Instance), true); }
        return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
    }
}
