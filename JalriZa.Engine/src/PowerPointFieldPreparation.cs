/*
 * Builds a new PowerPoint package in which each a:fld element under ppt/ becomes a plain a:r text
 * run holding the display text the snapshot computed. When a page's layout or master holds a
 * slide-number field, the page's layout and master are first cloned under fresh names and rewired
 * so that only that slide uses the copies, which then receive that slide's number. All edits go
 * through one lazily filled cache of parsed XML parts. The cache is then serialized over a copy of
 * the file map and zipped. The result is checked against part and size limits, validated and read
 * again before it is returned with the snapshot and the page-to-part map.
 */
using System.IO.Compression;
using System.Xml.Linq;

namespace JalriZa.Engine;

/// <summary>Layout-defined slide-number fields require a minimal new layout copy; no source bytes are changed.</summary>
internal static class PowerPointFieldPreparation
{
    static readonly XNamespace A = "http://schemas.openxmlformats.org/drawingml/2006/main", P = "http://schemas.openxmlformats.org/presentationml/2006/main", R = OfficeTablePackage.ReferenceNS[0], Rel = OfficeTablePackage.RelationNS, CT = "http://schemas.openxmlformats.org/package/2006/content-types";
    /// <summary>
    /// Maps a part to its relationships part, e.g. "ppt/slides/slide1.xml" becomes
    /// "ppt/slides/_rels/slide1.xml.rels".
    /// </summary>
    static string Relations(string part) => part[..(part.LastIndexOf('/') + 1)] + "_rels/" + Path.GetFileName(part) + ".rels";
    /// <summary>
    /// True when the relationship's Type equals any accepted reference namespace followed by "/"
    /// and the kind, so more than one namespace spelling of a relationship type matches.
    /// </summary>
    static bool Kind(XElement node, string kind) => OfficeTablePackage.ReferenceNS.Any(ns => (string?)node.Attribute("Type") == ns + "/" + kind);

    internal static PowerPointFieldPrepared Create(byte[] source, CancellationToken token = default)
    {
        PowerPointFieldSnapshot first = PowerPointFieldSnapshot.Create(source, token);
        var original = OfficeTablePackage.Read(source, "ppt/presentation.xml", token);
        // Copy of the source entries; at the end, each cached document overwrites its entry here,
        // and untouched parts keep their original bytes.
        var files = original.ToDictionary(v => v.Key, v => v.Value);
        Dictionary<string, XDocument> docs = [];
        // Parses each part once, so later steps see edits made by earlier ones through the same
        // XDocument.
        XDocument Doc(string part) => docs.TryGetValue(part, out XDocument? doc) ? doc : docs[part] = OfficeTablePackage.Xml(original, part);
        XDocument types = Doc("[Content_Types].xml");
        if (types.Root?.Name != CT + "Types") throw PowerPointFieldSnapshot.Invalid();
        XDocument presentation = Doc("ppt/presentation.xml");
        XDocument presentationRels = Doc("ppt/_rels/presentation.xml.rels");
        // Running totals that Clone checks against the 2000-part and 67108864-byte (64 MiB)
        // ceilings before adding copies.
        long projectedBytes = files.Values.Sum(b => (long)b.Length);
        int projectedParts = files.Count;
        var parts = new List<PowerPointFieldPart>();
        // Resolves the single relationship of the given kind from the source package rather than
        // the edit cache: null when there is no rels part or no such relationship, and invalid
        // when there is more than one.
        string? Owned(string part, string kind)
        {
            string relations = Relations(part);
            if (!original.ContainsKey(relations)) return null;
            var owned = OfficeTablePackage.Xml(original, relations).Root!.Elements().Where(n => Kind(n, kind)).ToArray();
            if (owned.Length == 0) return null;
            if (owned.Length != 1) throw PowerPointFieldSnapshot.Invalid();
            // Wraps the relationship id in a synthetic element carrying r:id so the shared
            // resolver can turn it into a part path.
            return OfficeTablePackage.OrderedParts(original, [new XElement("reference", new XAttribute(R + "id", (string?)owned[0].Attribute("Id") ?? ""))], part, relations, kind)[0];
        }
        var usedNames = files.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);
        string Name(string folder, string stem)
        {
            // Takes the first ordinal whose part and rels names are both free, compared without
            // case. For example, with slideLayout1 to slideLayout3 taken, the result is
            // slideLayout4. Both names are reserved at once so later calls cannot reuse them.
            for (int ordinal = 1; ordinal <= 10000; ordinal++)
            {
                string part = $"ppt/{folder}/{stem}{ordinal}.xml", relations = Relations(part);
                if (usedNames.Contains(part) || usedNames.Contains(relations)) continue;
                usedNames.Add(part); usedNames.Add(relations);
                return part;
            }
            throw PowerPointFieldSnapshot.Invalid();
        }
        string Clone(string part, string folder, string stem)
        {
            // A part with a rels file costs two package entries, and its copied size includes both
            // files.
            int packageParts = original.ContainsKey(Relations(part)) ? 2 : 1;
            long copiedBytes = original[part].Length + ((long?)original.GetValueOrDefault(Relations(part))?.Length ?? 0);
            if (projectedParts + packageParts > 2000 || projectedBytes + copiedBytes > 67108864L) throw PowerPointFieldSnapshot.Invalid();
            projectedParts += packageParts; projectedBytes += copiedBytes;
            string copy = Name(folder, stem);
            // Copies come from the source parse, not from the cache, so earlier edits to the
            // original are not carried into the clone.
            docs[copy] = new XDocument(OfficeTablePackage.Xml(original, part));
            if (original.ContainsKey(Relations(part))) docs[Relations(copy)] = new XDocument(OfficeTablePackage.Xml(original, Relations(part)));
            var overrides = types.Root!.Elements(CT + "Override").Where(n => (string?)n.Attribute("PartName") == "/" + part).ToArray();
            // The clone needs exactly one Override with a non-empty ContentType for the source
            // part; that entry is duplicated with the new PartName.
            if (overrides.Length != 1 || string.IsNullOrEmpty((string?)overrides[0].Attribute("ContentType"))) throw PowerPointFieldSnapshot.Invalid();
            var contentType = new XElement(overrides[0]);
            contentType.SetAttributeValue("PartName", "/" + copy);
            types.Root.Add(contentType);
            return copy;
        }
        void Point(string owner, string kind, string target)
        {
            // Edits the cached rels document, so clones made just before are retargeted. The
            // target becomes package-absolute, and TargetMode is dropped so the target is not read
            // as external.
            var relationships = Doc(Relations(owner)).Root!.Elements().Where(n => Kind(n, kind)).ToArray();
            if (relationships.Length != 1) throw PowerPointFieldSnapshot.Invalid();
            relationships[0].SetAttributeValue("Target", "/" + target);
            relationships[0].Attribute("TargetMode")?.Remove();
        }
        void Master(string master)
        {
            XElement masters = presentation.Root!.Element(P + "sldMasterIdLst") ?? throw PowerPointFieldSnapshot.Invalid();
            var seen = new HashSet<uint>();
            foreach (XElement master2 in masters.Elements())
                if (master2.Name != P + "sldMasterId" || !uint.TryParse((string?)master2.Attribute("id"), out uint id) || !seen.Add(id)) throw PowerPointFieldSnapshot.Invalid();
            // Layout ids of the source masters share the id space with master ids, so they are
            // also excluded.
            foreach (string sourceMaster in OfficeTablePackage.OrderedParts(original, (OfficeTablePackage.Xml(original, "ppt/presentation.xml").Root!.Element(P + "sldMasterIdLst") ?? throw PowerPointFieldSnapshot.Invalid()).Elements(P + "sldMasterId").ToArray(), "ppt/presentation.xml", "ppt/_rels/presentation.xml.rels", "slideMaster"))
                foreach (XElement layoutId in Doc(sourceMaster).Root!.Element(P + "sldLayoutIdLst")?.Elements(P + "sldLayoutId") ?? Enumerable.Empty<XElement>())
                    if (uint.TryParse((string?)layoutId.Attribute("id"), out uint usedId)) seen.Add(usedId);
            // New master ids are taken from 2147483648 upward and skip master and layout ids
            // already in use; reaching uint.MaxValue without a free id aborts.
            uint unusedId = 2147483648u;
            while (seen.Contains(unusedId))
                if (unusedId == uint.MaxValue) throw PowerPointFieldSnapshot.Invalid();
                else unusedId++;
            var ids = presentationRels.Root!.Elements().Select(n => (string?)n.Attribute("Id")).ToHashSet();
            string id2 = "";
            // Relationship ids try jalriZaFieldMaster1 through 10000 and take the first one not in
            // use.
            for (int ordinal = 1; ordinal <= 10000; ordinal++) { id2 = "jalriZaFieldMaster" + ordinal; if (!ids.Contains(id2)) break; if (ordinal == 10000) throw PowerPointFieldSnapshot.Invalid(); }
            presentationRels.Root.Add(new XElement(Rel + "Relationship", new XAttribute("Id", id2), new XAttribute("Type", R.NamespaceName + "/slideMaster"), new XAttribute("Target", "/" + master)));
            masters.Add(new XElement(P + "sldMasterId", new XAttribute("id", unusedId), new XAttribute(R + "id", id2)));
        }
        foreach (PowerPointFieldPage page in first.Pages)
        {
            token.ThrowIfCancellationRequested();
            parts.Add(new(page.Index, "slide", page.Part, page.Part));
            // Layout and master are resolved from the source relationships; a slide without a
            // layout also has no master recorded.
            string? layout = Owned(page.Part, "slideLayout"), master2 = layout is null ? null : Owned(layout, "slideMaster");
            // Pages with no slide-number field outside slide scope keep their shared layout and
            // master, recorded as mapping to themselves.
            if (!first.Paragraphs.Any(row => row.Page == page.Index && row.Scope != "slide" && row.Fields.Any(f => f.Type == "slidenum")))
            {
                if (layout is not null) parts.Add(new(page.Index, "layout", layout, layout));
                if (master2 is not null) parts.Add(new(page.Index, "master", master2, master2));
                continue;
            }
            // A slide-number field outside the slide needs a layout to clone, so a missing layout
            // is invalid.
            if (layout is null) throw PowerPointFieldSnapshot.Invalid();
            string layoutTarget = Clone(layout, "slideLayouts", "slideLayout");
            Point(page.Part, "slideLayout", layoutTarget);
            parts.Add(new(page.Index, "layout", layout, layoutTarget));
            if (master2 is null) continue;
            int chosen;
            string id;
            string masterTarget = Clone(master2, "slideMasters", "slideMaster");
            Point(layoutTarget, "slideMaster", masterTarget);
            Master(masterTarget);
            parts.Add(new(page.Index, "master", master2, masterTarget));
            // The cloned master's layout list is matched position by position with the source
            // master's resolved layouts to find the one this slide uses.
            var layoutIds = (Doc(masterTarget).Root!.Element(P + "sldLayoutIdLst") ?? throw PowerPointFieldSnapshot.Invalid()).Elements(P + "sldLayoutId").ToArray();
            var orderedLayouts = OfficeTablePackage.OrderedParts(original, layoutIds, master2, Relations(master2), "slideLayout");
            chosen = Array.IndexOf(orderedLayouts, layout);
            if (chosen < 0) throw PowerPointFieldSnapshot.Invalid();
            // Takes the relationship id attribute of the chosen layout entry. Other entries and
            // their relationships are then removed, so the cloned master lists only the cloned
            // layout.
            id = layoutIds[chosen].Attributes().Single(n => n.Name.LocalName == "id" && OfficeTablePackage.ReferenceNS.Contains(n.Name.NamespaceName)).Value;
            foreach (XElement extra in layoutIds.Where((_, i) => i != chosen)) extra.Remove();
            foreach (XElement extra in Doc(Relations(masterTarget)).Root!.Elements().Where(n => Kind(n, "slideLayout") && (string?)n.Attribute("Id") != id).ToArray()) extra.Remove();
            Point(masterTarget, "slideLayout", layoutTarget);
        }
        var done = new HashSet<(string, string)>();
        foreach (PowerPointFieldParagraph row in first.Paragraphs)
        {
            token.ThrowIfCancellationRequested();
            // Exactly one part record must match page, scope and source part; Single throws
            // otherwise.
            var layout = parts.Single(v => v.Page == row.Page && v.Scope == row.Scope && v.SourcePart == row.Part);
            // Keeps the remainder of the source key and swaps its leading source part name for the
            // prepared part's name, so the key locates the same paragraph in a clone.
            string key = layout.PreparedPart + row.SourceKey[row.Part.Length..];
            // Pages that share an unchanged layout or master produce the same key, and only the
            // first such paragraph is written.
            if (!done.Add((layout.PreparedPart, key))) continue;
            var paragraph = PowerPointPreviewParagraphs.Keys(layout.PreparedPart, Doc(layout.PreparedPart)).Single(v => v.Item2 == key).Item1;
            // The paragraph text must still equal the snapshot's source text, and the field count
            // must match, before field texts are written by position.
            if (PowerPointPreviewParagraphs.Text(paragraph) != row.SourceText) throw PowerPointFieldSnapshot.Invalid();
            var fields = paragraph.Elements(A + "fld").ToArray();
            if (fields.Length != row.Fields.Length) throw PowerPointFieldSnapshot.Invalid();
            for (int ordinal = 0; ordinal < fields.Length; ordinal++)
            {
                var text = fields[ordinal].Element(A + "t") ?? new XElement(A + "t"); if (!fields[ordinal].Elements(A + "t").Any()) fields[ordinal].Add(text);
                text.Value = row.Fields[ordinal].DisplayText;
            }
            // After the writes, the paragraph must read exactly as the snapshot's display text.
            if (PowerPointPreviewParagraphs.Text(paragraph) != row.DisplayText) throw PowerPointFieldSnapshot.Invalid();
        }
        // Covers every ppt/ XML part, parsed or not, so every such part passes through the cache
        // and is reserialized.
        foreach (string path in files.Keys.Concat(docs.Keys).Distinct().Where(n => n.StartsWith("ppt/") && n.EndsWith(".xml")).ToArray())
        {
            token.ThrowIfCancellationRequested();
            foreach (XElement field in Doc(path).Descendants().Where(n => n.Name.LocalName == "fld").ToArray())
            {
                // Accepts only an a:fld directly inside a:p. Its children may only be rPr, pPr or
                // t, with at most one of each. The t must hold no child elements, and the other
                // children must not nest t or p.
                if (field.Name != A + "fld" || field.Parent?.Name != A + "p" || field.Elements().Where(n => n.Name != A + "t").Any(n => n.Descendants().Any(t => t.Name == A + "t" || t.Name == A + "p")) || field.Elements().Any(n => n.Name != A + "rPr" && n.Name != A + "pPr" && n.Name != A + "t") || field.Elements(A + "t").Count() > 1 || field.Elements(A + "rPr").Count() > 1 || field.Elements(A + "pPr").Count() > 1 || field.Element(A + "t")?.HasElements == true) throw PowerPointFieldSnapshot.Invalid();
                // Renaming to a:r keeps rPr and the text. Field attributes and pPr are removed.
                field.Name = A + "r"; field.RemoveAttributes(); field.Elements(A + "pPr").Remove();
                if (field.Element(A + "t") is null) field.Add(new XElement(A + "t", ""));
            }
        }
        foreach (var (part, document) in docs)
            files[part] = System.Text.Encoding.UTF8.GetBytes(document.ToString(SaveOptions.DisableFormatting));
        // Checks the limits again on the final byte counts, since serialized XML can differ in
        // size from the source.
        if (files.Count > 2000 || files.Values.Sum(static b => (long)b.Length) > 67108864L) throw PowerPointFieldSnapshot.Invalid();
        using var output = new MemoryStream();
        // leaveOpen keeps the stream usable after the archive is disposed, which writes the ZIP
        // directory before ToArray.
        using (var archive = new ZipArchive(output, ZipArchiveMode.Create, true))
            foreach ((string path, byte[] bytes) in files.OrderBy(v => v.Key, StringComparer.Ordinal))
            {
                token.ThrowIfCancellationRequested();
                // Ordinal entry order and a fixed timestamp, the earliest date the ZIP DOS time
                // format can hold, make identical inputs produce identical bytes.
                ZipArchiveEntry entry = archive.CreateEntry(path); entry.LastWriteTime = new(1980, 1, 1, 0, 0, 0, TimeSpan.Zero);
                using Stream stream = entry.Open(); stream.Write(bytes);
            }
        byte[] prepared = output.ToArray();
        // The result must pass package validation and be readable again; any failure escapes as an
        // exception instead of returning the package.
        OfficeRenderer.ValidatePackage(prepared);
        OfficeTablePackage.Read(prepared, "ppt/presentation.xml", token);
        return new(prepared, first, [.. parts]);
    }
}
