/*
 * Builds a one-slide PowerPoint package from a prepared preview that shows only chosen objects
 * from one slide, with or without the slide background. ReadSource checks the prepared data's
 * fingerprints, unpacks the package and finds the requested slide's spTree. Plan and PrepareCore
 * both start from it. Plan splits the top-level objects into background runs and isolated layers.
 * PrepareCore cuts the XML down to one selection, checks every kept paragraph against the prepared
 * text model, drops the other slides and their relationships, and zips the edited entries into a
 * new package with its own hash. Every structural mismatch throws the same exception from Invalid.
 */
using System.IO.Compression;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using JalriZa.Core;

namespace JalriZa.Engine;

internal static class PowerPointIsolatedLayer
{
    /// <summary>
    /// A is the DrawingML main namespace and P the PresentationML namespace; element names below
    /// are built from these two.
    /// </summary>
    private static readonly XNamespace A = "http://schemas.openxmlformats.org/drawingml/2006/main", P = "http://schemas.openxmlformats.org/presentationml/2006/main";
    /// <summary>
    /// Maps each accepted shape-tree child kind to the non-visual properties element that holds its
    /// cNvPr. Plan and Walk reject any child kind missing here.
    /// </summary>
    private static readonly Dictionary<string, string> Nv = new(StringComparer.Ordinal)
    {
        ["sp"] = "nvSpPr", ["pic"] = "nvPicPr", ["graphicFrame"] = "nvGraphicFramePr", ["cxnSp"] = "nvCxnSpPr", ["grpSp"] = "nvGrpSpPr"
    };
    /// <summary>
    /// Every failed check throws this one exception type and message, so callers cannot tell which
    /// check failed.
    /// </summary>
    private static InvalidDataException Invalid() => new("簡報圖層來源無法核對，未建立不可靠預覽。");
    /// <summary>
    /// Accepts only plain ASCII digits that fit a uint. Values such as "", "+5", " 5" or
    /// "4294967296" all throw rather than being coerced.
    /// </summary>
    private static uint ID(XElement node)
    {
        var text = (string?)node.Attribute("id");
        if (string.IsNullOrEmpty(text) || text.Any(c => c is < '0' or > '9') || !uint.TryParse(text, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var id))
            throw Invalid();
        return id;
    }
    private static Source ReadSource(PowerPointPreparedPreview prepared, int slideIndex, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // The fingerprint checks run before any parsing. PreparedFingerprint must equal the hash
        // of Data, and SourceFingerprint must be exactly 64 lowercase hex characters, so uppercase
        // hex is rejected.
        if (prepared.PreparedFingerprint != Recovery.Hash(prepared.Data) || prepared.SourceFingerprint.Length != 64 || prepared.SourceFingerprint.Any(c => c is not ((>= '0' and <= '9') or (>= 'a' and <= 'f'))))
            throw Invalid();
        OfficeRenderer.ValidatePackage(prepared.Data);
        var entries = OfficeTablePackage.Read(prepared.Data, "ppt/presentation.xml", token);
        var presentation = OfficeTablePackage.Xml(entries, "ppt/presentation.xml");
        // The sldId elements are kept in presentation order because slideIndex indexes the ordered
        // part list built from them and from the presentation relationships. A missing list yields
        // no slides, so every index throws.
        var ids = presentation.Root?.Element(P + "sldIdLst")?.Elements(P + "sldId").ToArray() ?? Array.Empty<XElement>();
        var parts = OfficeTablePackage.OrderedParts(entries, ids, "ppt/presentation.xml", "ppt/_rels/presentation.xml.rels", "slide");
        if (slideIndex < 0 || slideIndex >= parts.Length) throw Invalid();
        var part = parts[slideIndex];
        var xml = OfficeTablePackage.Xml(entries, part);
        var root = xml.Root;
        var tree = root?.Element(P + "cSld")?.Element(P + "spTree");
        // Both the p:sld root and a cSld/spTree are required; every later step edits the tree.
        if (root?.Name != P + "sld" || tree is null) throw Invalid();
        return new(entries, presentation, ids, part, xml, root, tree);
    }
    /// <summary>
    /// With isolating null, every top-level object becomes its own layer. Otherwise the ids in
    /// isolating get their own layers, and the ids between them are grouped into runs.
    /// </summary>
    internal static PowerPointSlideLayers Plan(PowerPointPreparedPreview prepared, int slideIndex, CancellationToken token = default, IReadOnlySet<uint>? isolating = null)
    {
        var source = ReadSource(prepared, slideIndex, token);
        var size = source.Presentation.Root?.Element(P + "sldSz");
        if (!long.TryParse((string?)size?.Attribute("cx"), System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture, out var cx)
            || !long.TryParse((string?)size?.Attribute("cy"), System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture, out var cy))
            throw Invalid();
        // Slide size is in EMU, at 12700 EMU per point. For example, cx 12192000 gives 960 points.
        var width = cx / 12700d;
        var height = cy / 12700d;
        // The size must lie between 16×10 and 14400×14400 points. Negative or zero sizes fail the
        // lower bound.
        if (!double.IsFinite(width) || !double.IsFinite(height) || width < 16 || height < 10 || width > 14400 || height > 14400) throw Invalid();
        var ids = new List<uint>();
        foreach (var child in source.Tree.Elements())
        {
            token.ThrowIfCancellationRequested();
            // Group-level property elements are not objects, so they are skipped rather than
            // rejected.
            if (child.Name.Namespace == P && child.Name.LocalName is "nvGrpSpPr" or "grpSpPr" or "extLst") continue;
            XElement? metadata;
            if (child.Name.Namespace != P || !Nv.TryGetValue(child.Name.LocalName, out var container)
                || (metadata = child.Element(P + container)?.Element(P + "cNvPr")) is null) throw Invalid();
            ids.Add(ID(metadata));
        }
        // Top-level ids must be unique, because layers name objects only by id.
        if (ids.Distinct().Count() != ids.Count) throw Invalid();
        var isolated = isolating?.ToHashSet() ?? ids.ToHashSet();
        // isolating may only name ids that exist at the top level of this slide.
        if (!isolated.IsSubsetOf(ids)) throw Invalid();
        var layers = new List<PowerPointLayerSelection>();
        var pending = new List<uint>();
        // background stays true only until the first Flush. So the first layer emitted is always
        // flagged as background, even when no objects precede the first isolated one.
        var background = true;
        void Flush()
        {
            if (background || pending.Count > 0) layers.Add(new(pending, background));
            pending.Clear();
            background = false;
        }
        // Example: ids [4,7,9] with isolated {7}. At 7, Flush emits the background layer for the
        // run before 7, then layer [7] is added. The last Flush emits the run after 7 as a
        // non-background layer.
        foreach (var id in ids)
            if (isolated.Contains(id)) { Flush(); layers.Add(new([id], false)); }
            else pending.Add(id);
        Flush();
        return new(prepared, slideIndex, source.Part, width, height, ids.ToArray(), layers);
    }
    internal static PowerPointIsolatedPreview Prepare(PowerPointPreparedPreview prepared, int slideIndex, uint? objectID, CancellationToken token = default)
        => PrepareCore(prepared, slideIndex, objectID, null, token);
    internal static PowerPointIsolatedPreview PrepareSelection(PowerPointPreparedPreview prepared, int slideIndex, PowerPointLayerSelection selection, CancellationToken token = default)
        => PrepareCore(prepared, slideIndex, null, selection, token);
    /// <summary>
    /// An objectID may name an object at any depth, which is kept with its ancestor groups. A
    /// selection names a contiguous run of top-level objects.
    /// </summary>
    private static PowerPointIsolatedPreview PrepareCore(PowerPointPreparedPreview prepared, int slideIndex, uint? objectID, PowerPointLayerSelection? selection, CancellationToken token)
    {
        // The background is included when the selection asks for it, or when no selection and no
        // objectID are given.
        var includesBackground = selection?.IncludesBackground ?? objectID is null;
        var source = ReadSource(prepared, slideIndex, token);
        var entries = source.Entries; var presentation = source.Presentation; var slideIDs = source.SlideIDs; var part = source.Part; var xml = source.Xml;
        var root = source.Root; var tree = source.Tree;
        var firstText = (string?)presentation.Root!.Attribute("firstSlideNum");
        var firstNumber = 1;
        if (firstText is not null && !int.TryParse(firstText, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out firstNumber)) throw Invalid();
        // This is the page number the slide had in the full deck. It is computed in long so that,
        // for example, firstSlideNum int.MaxValue with slideIndex 1 is rejected instead of
        // overflowing.
        var presentationPage = (long)firstNumber + slideIndex;
        if (presentationPage is > int.MaxValue or < int.MinValue) throw Invalid();
        // Only this slide will remain, and it becomes the first slide. So firstSlideNum is moved
        // to its old number; for example, firstSlideNum 1 with slideIndex 3 gives 4.
        if (slideIndex > 0)
            presentation.Root.SetAttributeValue("firstSlideNum", presentationPage.ToString(System.Globalization.CultureInfo.InvariantCulture));
        // The spTree's own transform must be an identity mapping: no rotation or flip, and off
        // equal to chOff and ext equal to chExt. An attribute present on only one side fails,
        // because TryParse rejects null.
        var mapping = tree.Element(P + "grpSpPr")?.Element(A + "xfrm");
        if (mapping is not null)
        {
            foreach (var name in new[] { "rot", "flipH", "flipV" })
            {
                var value = (string?)mapping.Attribute(name);
                if (value is not null && value is not ("0" or "false")) throw Invalid();
            }
            foreach (var (published, child, attributes) in new[]
                         { ("off", "chOff", new[] { "x", "y" }), ("ext", "chExt", new[] { "cx", "cy" }) })
                foreach (var attribute in attributes)
                {
                    var publisher = (string?)mapping.Element(A + published)?.Attribute(attribute);
                    var childBox = (string?)mapping.Element(A + child)?.Attribute(attribute);
                    if (publisher is not null || childBox is not null)
                    {
                        if (!long.TryParse(publisher, System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture, out var coordinate)
                            || !long.TryParse(childBox, System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture, out var expected)
                            || coordinate != expected) throw Invalid();
                    }
                }
        }
        // All cNvPr ids at every depth go into used. This set also seeds NextFreeUnusedID, so new
        // shapes never reuse an existing id.
        var used = new HashSet<uint>();
        foreach (var metadata in tree.Descendants(P + "cNvPr"))
            if (!used.Add(ID(metadata))) throw Invalid(); // Invalid OOXML can otherwise select two targets whose explicit IDs collide.
        var topLevel = new List<(uint ID, XElement Root)>();
        XElement? selected = null;
        XElement[] ancestors = Array.Empty<XElement>();
        uint[] groupIDs = Array.Empty<uint>();
        int[] objectPath = Array.Empty<int>();
        // Walks objects recursively. It records the top-level objects in order and finds the
        // single target together with its ancestor groups, their ids, and its path of object
        // ordinals (property elements are not counted).
        void Walk(XElement container, XElement[] groups, uint[] ids, int[] path)
        {
            // Production OOXML depth is single digits. Reject implausibly deep untrusted trees
            // before using recursion as an unbounded stack/performance resource.
            if (groups.Length > 32) throw Invalid();
            var ordinal = 0;
            foreach (var child in container.Elements())
            {
                token.ThrowIfCancellationRequested();
                if (child.Name.Namespace == P && child.Name.LocalName is "nvGrpSpPr" or "grpSpPr" or "extLst") continue;
                if (child.Name.Namespace != P || !Nv.TryGetValue(child.Name.LocalName, out var propertiesName) || child.Element(P + propertiesName)?.Element(P + "cNvPr") is not { } metadata) throw Invalid();
                var id = ID(metadata);
                var currentPath = path.Concat(new[] { ordinal++ }).ToArray();
                if (groups.Length == 0) topLevel.Add((id, child));
                // A one-id selection matches only at the top level, while objectID matches at any
                // depth. Either way, a second match throws at the next check.
                if (id == objectID || (selection?.ObjectIDs.Count == 1 && selection.ObjectIDs[0] == id && groups.Length == 0))
                {
                    if (selected is not null) throw Invalid();
                    selected = child; ancestors = groups; groupIDs = ids; objectPath = currentPath;
                }
                // Only grpSp children are descended into, and each level extends the ancestor
                // arrays by copying them.
                if (child.Name == P + "grpSp") Walk(child, groups.Concat(new[] { child }).ToArray(), ids.Concat(new[] { id }).ToArray(), currentPath);
            }
        }
        Walk(tree, Array.Empty<XElement>(), Array.Empty<uint>(), Array.Empty<int>());
        if (objectID is not null && selected is null) throw Invalid();
        XElement[] selectedNodes;
        if (selection is null)
            selectedNodes = selected is null ? Array.Empty<XElement>() : new[] { selected };
        else
        {
            // Accept the explicit published order only when the same id sequence is an
            // unbroken run of top-level objects: never merely a subset.
            var requested = selection.ObjectIDs.ToArray();
            var order = topLevel.Select(value => value.ID).ToArray();
            // An empty selection is valid only as a background-only layer.
            if (requested.Length == 0 && !includesBackground) throw Invalid();
            if (requested.Length != 0)
            {
                var start = Array.IndexOf(order, requested[0]);
                // With the background included, the run must start at the first top-level object.
                // Example: order [3,5,8]. Requesting [5,8] passes without the background but fails
                // with it, and [3,8] always fails because it is not contiguous.
                if (start < 0 || includesBackground && start != 0 || start + requested.Length > order.Length
                    || !order.Skip(start).Take(requested.Length).SequenceEqual(requested)) throw Invalid();
            }
            // The nodes are taken in document order, not in requested order; the check above has
            // already made the two the same.
            selectedNodes = topLevel.Where(value => requested.Contains(value.ID)).Select(value => value.Root).ToArray();
        }
        var selectedSet = selectedNodes.ToHashSet();
        var matches = new Dictionary<string, PowerPointPreviewParagraph>(StringComparer.Ordinal);
        var sourceKeys = new HashSet<string>(StringComparer.Ordinal);
        // SourceKey must be unique across the prepared paragraphs, and so must PreviewKey where
        // one is present.
        foreach (var paragraph in prepared.Paragraphs)
        {
            if (!sourceKeys.Add(paragraph.SourceKey)) throw Invalid();
            var pairedKey = paragraph.PreviewKey;
            if (pairedKey is not null && !matches.TryAdd(pairedKey, paragraph)) throw Invalid(); // never let a duplicate key redefine identity
        }
        // Preview text is read-only. Nothing is published unless every selected
        // paragraph (dynamic slide-number fields are a separate identity-bearing class)
        // matches the
        // authenticated, previously prepared model.
        var retained = new List<(XElement Node, PowerPointPreviewParagraph Paragraph)>();
        foreach (var (node, key) in PowerPointPreviewParagraphs.Keys(source.Part, source.Xml))
        {
            // Only a:p elements directly under a txBody inside a selected object are checked.
            // Paragraphs under extLst, timing or custDataLst are ignored.
            if (!node.AncestorsAndSelf().Any(selectedSet.Contains)) continue;
            if (node.Ancestors().Any(n => n.Name.LocalName is "extLst" or "timing" or "custDataLst")) continue;
            if (node.Name != A + "p") continue;
            if (node.Parent?.Name.LocalName != "txBody") continue;
            if (matches.TryGetValue(key, out var paragraph))
            {
                if (PowerPointPreviewParagraphs.Text(node) != paragraph.AddedPrefix + paragraph.SourceText) throw Invalid();
                // Slide-number fields store only a cached value; publishing the cached text
                // would freeze page data.
                if (node.Descendants(A + "fld").Any(f => (string?)f.Attribute("type") == "slidenum")) throw new System.IO.InvalidDataException("投影片正文含動態頁碼，尚未完成原文字元對應；未套用不可靠預覽。");
                retained.Add((node, paragraph));
            }
            else if (PowerPointPreviewParagraphs.Text(node).Length != 0)
                // Exact line/paragraph identity. Prefix matching or deleting a sibling line
                // can erase unknown visible text, which the safe preview cannot prove it owns.
                throw Invalid();
        }
        // For an objectID, each level keeps only the next ancestor group, and the innermost level
        // keeps the target. For a selection, only the spTree is filtered. With neither, every
        // object is removed.
        XElement[] retainPath = selection is null
            ? new[] { tree }.Concat(ancestors).ToArray()
            : new[] { tree };
        foreach (var node in retainPath)
        {
            var expected = (selection is null && Array.IndexOf(retainPath, node) < ancestors.Length
                ? new[] { ancestors[Array.IndexOf(retainPath, node)] }
                : selectedNodes).ToHashSet();
            // Group property elements are always kept, so the tree and the groups keep their
            // transforms.
            foreach (var child in node.Elements().ToArray())
                if (!expected.Contains(child) && (child.Name.Namespace != P || child.Name.LocalName is not ("nvGrpSpPr" or "grpSpPr")))
                    child.Remove();
        }
        // Timing, transitions and extensions are dropped from the slide root, and show="1" makes a
        // hidden slide render.
        foreach (var node in root.Elements().Where(n => n.Name.LocalName is "timing" or "transition" or "extLst").ToArray()) node.Remove();
        root.SetAttributeValue("show", "1");
        if (!includesBackground) root.SetAttributeValue("showMasterSp", "0");
        // A selected object can carry inherited placeholder geometry from its layout.
        // Without the background, blank the backgrounds of the selected slide and of every
        // layout/master, and hide the master shapes of each layout.
        foreach (var layoutPart in entries.Keys.Where(n => !includesBackground && n.EndsWith(".xml", StringComparison.Ordinal)
            && (n == part || n.StartsWith("ppt/slideLayouts/", StringComparison.Ordinal) || n.StartsWith("ppt/slideMasters/", StringComparison.Ordinal)))
            .Order(StringComparer.Ordinal).ToArray())
        {
            // The slide itself uses the already-edited xml, so its pruned tree is kept. Its bytes
            // written here are replaced again after the boundary shapes are added.
            var document = layoutPart == part ? xml : OfficeTablePackage.Xml(entries, layoutPart);
            var layoutRoot = document.Root;
            // A plain bg with noFill is inserted as the first child of cSld, replacing any
            // existing bg. This matches the schema order, where bg comes before spTree.
            var spTree = layoutRoot?.Element(P + "cSld");
            if (spTree is null) throw Invalid();
            if (layoutRoot!.Name == P + "sldLayout") layoutRoot.SetAttributeValue("showMasterSp", "0");
            spTree.Elements(P + "bg").Remove();
            spTree.AddFirst(new XElement(P + "bg", new XElement(P + "bgPr", new XElement(A + "noFill"), new XElement(A + "effectLst"))));
            entries[layoutPart] = Bytes(document);
        }
        // Returns the smallest id not yet in used and claims it. For example, with used {1,2,4},
        // calls return 3 and then 5.
        uint NextFreeUnusedID()
        {
            uint id = 1;
            for (; used.Contains(id); id++)
                if (id == uint.MaxValue) throw Invalid();
            used.Add(id);
            return id;
        }
        if (!includesBackground)
        {
            // Mark the isolated layer with two fixed boundary swatches placed before it.
            var published = ancestors.FirstOrDefault() ?? selectedNodes.FirstOrDefault() ?? throw Invalid();
            // Positions and sizes are in points, converted to EMU. For example, (2,2,3,5) gives
            // off 25400,25400 and ext 38100,63500.
            foreach (var (x, y, w, h, hex) in new[] {
                (2, 2, 3, 5, "0C57A3"), (8, 3, 7, 4, "C9255B") })
            {
                var boundary = new XElement(P + "sp",
                    new XElement(P + "nvSpPr",
                        new XElement(P + "cNvPr", new XAttribute("id", NextFreeUnusedID()), new XAttribute("name", "JalriZa private layer boundary v1")),
                        new XElement(P + "cNvSpPr"), new XElement(P + "nvPr")),
                    new XElement(P + "spPr",
                        new XElement(A + "xfrm", new XElement(A + "off", new XAttribute("x", x * 12700), new XAttribute("y", y * 12700)),
                            new XElement(A + "ext", new XAttribute("cx", w * 12700), new XAttribute("cy", h * 12700))),
                        new XElement(A + "prstGeom", new XAttribute("prst", "rect"), new XElement(A + "avLst")),
                        new XElement(A + "solidFill", new XElement(A + "srgbClr", new XAttribute("val", hex))), new XElement(A + "ln", new XElement(A + "noFill"))));
                published.AddBeforeSelf(boundary);
            }
        }
        // Paragraph keys are recomputed on the edited slide. Each retained paragraph gets the key
        // its node has now, and a node that lost its key or changed its text throws.
        var currentByNode = PowerPointPreviewParagraphs.Keys(source.Part, source.Xml).ToDictionary(v => v.Item1, v => v.Item2);
        var rebased = retained.Select(v => currentByNode.TryGetValue(v.Node, out var key) && PowerPointPreviewParagraphs.Text(v.Node) == v.Paragraph.AddedPrefix + v.Paragraph.SourceText
            ? v.Paragraph with { PreviewKey = key } : throw Invalid()).ToArray();
        // The slide is written only now, so the stored bytes include the pruning and the boundary
        // shapes.
        entries[part] = Bytes(xml);
        // Freeze slide-number fields inherited from layouts and masters to the original page number.
        foreach (var docPart in entries.Keys.Where(n => n.EndsWith(".xml", StringComparison.Ordinal)
            && (n.StartsWith("ppt/slideLayouts/", StringComparison.Ordinal) || n.StartsWith("ppt/slideMasters/", StringComparison.Ordinal))).ToArray())
        {
            var document = OfficeTablePackage.Xml(entries, docPart);
            var changedDocument = false;
            foreach (var field in document.Descendants(A + "fld").Where(f => (string?)f.Attribute("type") == "slidenum").ToArray())
                {
                    if (field.Elements().Any(n => n.Name != A + "rPr" && n.Name != A + "t")) throw Invalid();
                    field.ReplaceWith(new XElement(A + "r", field.Element(A + "rPr") is { } props ? new XElement(props) : null, new XElement(A + "t", presentationPage.ToString(System.Globalization.CultureInfo.InvariantCulture))));
                    changedDocument = true;
                }
            if (changedDocument) entries[docPart] = Bytes(document);
        }
        // Removes every sldId except the kept one, and drops custom shows and extensions from the
        // presentation.
        foreach (var removedID in slideIDs.Where((_, i) => i != slideIndex)) removedID.Remove();
        foreach (var child in presentation.Root.Elements().Where(n => n.Name.LocalName is "custShowLst" or "extLst").ToArray()) child.Remove();
        entries["ppt/presentation.xml"] = Bytes(presentation);
        var relationDocument = OfficeTablePackage.Xml(entries, "ppt/_rels/presentation.xml.rels");
        // The kept slide's relationship id is read from its id attribute in a namespace listed in
        // OfficeTablePackage.ReferenceNS.
        var accepted = slideIDs[slideIndex].Attributes().FirstOrDefault(a => a.Name.LocalName == "id" && OfficeTablePackage.ReferenceNS.Contains(a.Name.NamespaceName))?.Value;
        // Removes every slide relationship except that one; relationships of other types stay.
        foreach (var relation in relationDocument.Root!.Elements().ToArray())
            if (((string?)relation.Attribute("Type"))?.EndsWith("/slide", StringComparison.Ordinal) == true && (string?)relation.Attribute("Id") != accepted) relation.Remove();
        entries["ppt/_rels/presentation.xml.rels"] = Bytes(relationDocument);
        // For example, "ppt/slides/slide3.xml" gives "ppt/slides/_rels/slide3.xml.rels".
        var rel = Path.GetDirectoryName(part)!.Replace('\\', '/') + "/_rels/" + Path.GetFileName(part) + ".rels";
        // Every other entry under ppt/slides/ is dropped, including the other slides' relationship
        // files.
        var pruned = entries.Keys.Where(name => name.StartsWith("ppt/slides/", StringComparison.Ordinal) && name != part && name != rel).ToHashSet(StringComparer.Ordinal);
        foreach (var name in pruned) entries.Remove(name);
        var content = OfficeTablePackage.Xml(entries, "[Content_Types].xml");
        // Content-type entries for the dropped parts are removed. The leading slash of PartName is
        // trimmed so it matches the entry keys.
        foreach (var node in content.Root!.Elements().ToArray()) if ((string?)node.Attribute("PartName") is { } partName && pruned.Contains(partName.TrimStart('/'))) node.Remove();
        entries["[Content_Types].xml"] = Bytes(content);
        // Entries are written in ordinal name order with a fixed timestamp, so the package bytes
        // do not depend on when this runs.
        using var stream = new MemoryStream();
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
            foreach (var (name, data) in entries.OrderBy(v => v.Key, StringComparer.Ordinal))
            {
                var entry = zip.CreateEntry(name, CompressionLevel.Optimal);
                entry.LastWriteTime = new(1980, 1, 1, 0, 0, 0, TimeSpan.Zero);
                using var target = entry.Open();
                target.Write(data);
            }
        var package = stream.ToArray();
        // The reported single id is objectID or a one-id selection's id. The reported id list is
        // the selection's ids, or just objectID.
        return new(package, prepared.SourceFingerprint, prepared.PreparedFingerprint, Recovery.Hash(package), part, slideIndex,
            objectID ?? (selection?.ObjectIDs.Count == 1 ? selection.ObjectIDs[0] : default(uint?)), groupIDs, objectPath, rebased,
            selection?.ObjectIDs.ToArray() ?? (objectID is null ? Array.Empty<uint>() : new[] { objectID.Value }), includesBackground);
    }
    /// <summary>
    /// Writes UTF-8 without a byte order mark and without indentation.
    /// </summary>
    private static byte[] Bytes(XDocument document)
    {
        using var stream = new MemoryStream();
        using (var writer = XmlWriter.Create(stream, new() { Encoding = new UTF8Encoding(false), Indent = false })) document.Save(writer);
        return stream.ToArray();
    }

    /// <summary>
    /// Root and Tree are elements inside Xml, so editing them changes the document that PrepareCore
    /// later serialises.
    /// </summary>
    private sealed record Source(
        Dictionary<string, byte[]> Entries,
        XDocument Presentation,
        XElement[] SlideIDs,
        string Part,
        XDocument Xml,
        XElement Root,
        XElement Tree);
}
