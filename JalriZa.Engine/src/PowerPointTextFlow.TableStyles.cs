/*
 * Bakes banded-row and banded-column table style formatting into explicit cell properties of
 * PresentationML tables held in the shared documents dictionary, which is keyed by part path.
 * PreserveTableBands resolves the table style from the inline tableStyle, the presentation's table
 * styles part or an embedded built-in resource. It picks band1 or band2 for each single-span
 * anchor and hands that section to ApplyTableSection. ApplyTableSection merges fills, borders and
 * default run properties into the cell through TableStyleOverlay and InsertCellProperty, which
 * keep children in schema order. RebindTableImages gives a copied fill valid image relationships
 * in the target part. Any case the code cannot reproduce throws Unsupported instead of emitting
 * partial output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace JalriZa.Engine;

internal sealed partial class PowerPointTextFlow
{
    /// <summary>
    /// Copies one style section's cell style and text style into the cell; the cell's own
    /// properties always win over the style's. With wholeTable set, an edge that has an inside
    /// border uses only that inside border, not the outer side border.
    /// </summary>
    void ApplyTableSection(XElement section, XElement
        cell, TableAnchor a, int rowCount, int columnCount,
        string part, bool wholeTable = false)
    {
        // The fill choices a tcPr can hold; the cell already has a fill if any of these is a
        // child.
        string[] fills = ["noFill", "solidFill", "gradFill",
            "blipFill", "pattFill", "grpFill"];
        XElement? style = section.Element(A + "tcStyle"),
            text = section.Element(A + "tcTxStyle");
        // Only borders, a fill and a fill reference are reproduced; any other tcStyle child, such
        // as a 3-D cell setting, throws.
        if (style != null && style.Elements().Any(
            n => n.Name.LocalName
            is not ("tcBdr" or "fill" or "fillRef")))
            throw Unsupported(
                "交錯欄的立體樣式尚未支援完整預覽");
        // tcPr is created and attached when missing so later inserts always have a parent.
        XElement properties = cell.Element(A + "tcPr")
            ?? new XElement(A + "tcPr");
        if (cell.Element(A + "tcPr") == null) cell.Add(
            properties);
        // The style fill is added only when the cell has no fill of its own.
        if (!properties.Elements().Any(n => fills.Contains(
            n.Name.LocalName)))
        {
            XElement? paint = TableStylePaint(style?
                .Element(A + "fill")?.Elements().FirstOrDefault(),
                style?.Element(A + "fillRef"), part, false);
            if (paint != null) InsertCellProperty(properties,
                paint);
        }
        // Each edge maps a style border name to a tcPr line element; an inside key is set only
        // when the anchor is not on that table edge. For example, an anchor at Column 0 spanning 2
        // of 4 columns gets no inside key on its left and insideV on its right.
        XElement? borders = style?.Element(A + "tcBdr");
        (string side, string line, string inside)[] edges =
        [
            ("left", "lnL", a.Column > 0 ? "insideV" : ""),
            ("right", "lnR", a.Column + a.Columns < columnCount
                ? "insideV" : ""),
            ("top", "lnT", a.Row > 0 ? "insideH" : ""),
            ("bottom", "lnB", a.Row + a.Rows < rowCount
                ? "insideH" : ""),
            ("tl2br", "lnTlToBr", ""),
            ("tr2bl", "lnBlToTr", "")
        ];
        foreach ((string side, string line, string inside) in
            edges)
        {
            XElement? paint = null;
            // The inside key is visited before the side key, so the side border overlays the
            // inside one; empty keys are skipped.
            foreach (string key in new[] { inside, side }
                .Where(k => k.Length > 0
                    && (!wholeTable || inside.Length == 0
                        || k != side)))
            {
                XElement? border = borders?.Element(A + key);
                XElement? value = TableStylePaint(
                    border?.Element(A + "ln"),
                    border?.Element(A + "lnRef"), part, true);
                if (value != null) paint = TableStyleOverlay(
                    paint, value);
            }
            // The cell's existing line is overlaid onto the style paint so explicit cell values
            // win; the result is renamed because the overlay keeps the basis's name or a:ln.
            if (paint != null)
            {
                XElement merged = TableStyleOverlay(paint,
                    properties.Element(A + line));
                merged.Name = A + line;
                properties.Element(A + line)?.Remove();
                InsertCellProperty(properties, merged);
            }
        }
        // Text styling needs both a tcTxStyle and a text body; without either, only fills and
        // borders change.
        if (text == null) return;
        XElement? body = cell.Element(A + "txBody");
        if (body == null) return;
        // basis collects the style's run defaults once; it is then trimmed per paragraph against
        // what each paragraph already defines.
        XElement basis = new(A + "defRPr");
        foreach (string key in new[] { "b", "i" })
        {
            string? value = Attr(text, key);
            // "def" means inherit, so it is skipped; "on" and "off" become "1" and "0", and any
            // other value throws.
            if (value != null && value != "def")
            {
                if (value is not ("on" or "off"))
                    throw Unsupported("交錯欄文字樣式無效");
                basis.SetAttributeValue((XName)key,
                    value == "on" ? "1" : "0");
            }
        }
        // A direct color child of tcTxStyle takes precedence over a color inside fontRef; either
        // one is wrapped in solidFill.
        string[] colors = ["srgbClr", "scrgbClr", "hslClr", "sysClr",
            "schemeClr", "prstClr"];
        XElement? paintedText = text
            .Elements().FirstOrDefault(
            n => colors.Contains(n.Name.LocalName))
            ?? text.Element(A + "fontRef")?.Elements().FirstOrDefault(
            n => colors.Contains(n.Name.LocalName));
        if (paintedText != null)
            basis.Add(new XElement(A + "solidFill",
                new XElement(paintedText)));
        XElement? font = text.Element(A + "font");
        if (font != null) foreach (XElement fontChild in font.Elements()
            .Where(n => n.Name.LocalName is "latin" or "ea"
                or "cs" or "sym"))
            basis.Add(new XElement(fontChild));
        // A major or minor font reference becomes theme typefaces such as "+mj-lt" or "+mn-ea",
        // added only for script slots the explicit font did not set.
        string? fontReference = Attr(text.Element(A + "fontRef"),
            "idx");
        if (fontReference is "major" or "minor")
            foreach ((string name, string suffix) in new[] {
                ("latin", "lt"), ("ea", "ea"), ("cs", "cs") })
            {
                if (basis.Element(A + name) == null)
                    basis.Add(new XElement(A + name,
                        new XAttribute("typeface", "+"
                            + (fontReference == "major" ? "mj"
                                : "mn") + "-" + suffix)));
            }
        // Each paragraph gets a pPr, added as its first child, so its defRPr can hold the style's
        // run defaults.
        foreach (XElement paragraph in body.Elements(A + "p"))
        {
            XElement? paragraphProperties = paragraph.Element(A + "pPr");
            if (paragraphProperties == null)
            {
                paragraphProperties = new XElement(A + "pPr");
                paragraph.AddFirst(paragraphProperties);
            }
            // A missing or unparsable lvl counts as level 0, which reads lvl1pPr; lvl="2" reads
            // lvl3pPr.
            int level = int.TryParse(Attr(paragraphProperties, "lvl"),
                out int value) ? value : 0;
            // Defaults already in force for this paragraph come from its own defRPr, the body's
            // level-specific list style and the body's default paragraph style; missing ones are
            // dropped.
            XElement[] defaults = new[] { paragraphProperties.Element(A + "defRPr"),
                body.Element(A + "lstStyle")?.Element(A
                    + ("lvl" + (level + 1)
                    + "pPr"))?.Element(A + "defRPr"),
                body.Element(A + "lstStyle")?.Element(A + "defPPr")
                    ?.Element(A + "defRPr") }
                .OfType<XElement>().ToArray();
            // Style values are removed where any existing default sets the same attribute or
            // child, so text formatting already in the body is never overridden.
            XElement merged = new(basis);
            foreach (string key in new[] { "b", "i" })
                if (defaults.Any(n => n.Attribute((XName)key)
                    != null))
                    merged.SetAttributeValue((XName)key, null);
            // Any existing fill blocks every style fill, because fill kinds are alternatives;
            // other children are blocked only by a child of the same name.
            foreach (XElement child in merged.Elements().ToArray())
                if ((fills.Contains(child.Name.LocalName) && defaults.Any(
                    e => e.Elements().Any(
                        c => fills.Contains(c.Name.LocalName))))
                    || defaults.Any(e => e.Element(child.Name) != null))
                    child.Remove();
            // The paragraph's own defRPr overlays the trimmed style values, then replaces the old
            // one ahead of extLst so the schema order holds.
            XElement overlaid = TableStyleOverlay(merged,
                paragraphProperties.Element(A + "defRPr"));
            overlaid.Name = A + "defRPr";
            paragraphProperties.Element(A + "defRPr")?.Remove();
            XElement? extension = paragraphProperties.Element(A + "extLst");
            if (extension != null) extension.AddBeforeSelf(overlaid);
            else paragraphProperties.Add(overlaid);
        }
    }

    /// <summary>
    /// Flattens banding only for anchors that span one row (row bands) or one column that is in
    /// kept (column bands), then turns the table's band flag off since the bands now live in the
    /// cells.
    /// </summary>
    void PreserveTableBands(XElement table, List<TableAnchor> anchors,
        int[] kept, int rowCount, int columnCount, string part,
        bool rowBands = false, bool force = false)
    {
        XElement? properties = table.Element(A + "tblPr");
        if (properties == null || Attr(properties,
            rowBands ? "bandRow" : "bandCol") is not
            ("1" or "true")) return;
        // The conditional binds looser than &&, so the kept test applies only to the column case.
        TableAnchor[] covered = anchors.Where(a => rowBands ? a.Rows == 1
            : a.Columns == 1
            && kept.Contains(a.Column)).ToArray();
        // Without force, nothing is done unless some covered anchor lies off the kept position: a
        // row other than kept[0], or a column differing from some kept column.
        if (!force && !covered.Any(a => rowBands ? a.Row != kept[0]
            : kept.Any(c => c != a.Column)))
            return;
        // Before flattening row bands, column bands are flattened across every column with force,
        // so both band kinds end up in cell properties.
        if (rowBands) PreserveTableBands(table, anchors,
            Enumerable.Range(0, columnCount).ToArray(), rowCount,
            columnCount, part, force: true);
        string styles = Related("ppt/presentation.xml",
            "tableStyles") ?? "ppt/tableStyles.xml";
        XElement? styleList = documents.GetValueOrDefault(styles)?.Root;
        // A missing tableStyleId falls back to the style list's def attribute.
        string id = properties.Element(A + "tableStyleId")?.Value
            ?? Attr(styleList, "def");
        // An inline style wins, then the presentation's style list, then the embedded built-in
        // styles; finding none throws.
        XElement? style = properties.Element(A + "tableStyle")
            ?? styleList?.Elements(A + "tblStyle").FirstOrDefault(
                s => Attr(s, "styleId") == id)
            ?? BuiltinTableBands(id);
        if (style == null) throw Unsupported($"此合併表格的{(rowBands ? "交錯列" : "交錯欄")}樣式未內嵌，完整預覽仍需 Office 核對");
        XElement[] rows = table.Elements(A + "tr").ToArray();
        foreach (TableAnchor a in covered)
        {
            // Band parity shifts by one when the header row or column is on. With firstRow on, row
            // 1 gives (1+1)%2 = 0, band1H, and row 2 gives band2H.
            string key = ((rowBands ? a.Row : a.Column)
                + (Attr(properties, rowBands ? "firstRow" : "firstCol")
                is "1" or "true" ? 1 : 0)) % 2 == 0
                ? "band1" + (rowBands ? "H" : "V")
                : "band2" + (rowBands ? "H" : "V");
            XElement? section = style.Element(A + key);
            if (section == null) continue;
            ApplyTableSection(section, rows[a.Row].Elements(A + "tc")
                .ElementAt(a.Column), a, rowCount, columnCount,
                part);
        }
        // Cleared so that band formatting is not applied again on top of the cell values just
        // written.
        properties.SetAttributeValue(rowBands ? "bandRow" : "bandCol",
            "0");
    }

    /// <summary>
    /// Rewrites a style id that matches no style in the presentation but names a built-in style, so
    /// it carries the built-in's exact casing; returns true only when the table changed.
    /// </summary>
    bool NormalizeBuiltinStyleReference(XElement table)
    {
        XElement? properties = table.Element(A + "tblPr");
        if (properties == null || properties.Element(A
            + "tableStyle") != null) return false;
        string styles = Related("ppt/presentation.xml", "tableStyles")
            ?? "ppt/tableStyles.xml";
        XElement? list = documents.GetValueOrDefault(styles)?.Root;
        XElement? reference = properties.Element(A + "tableStyleId");
        // Style ids in the list are compared ignoring case; a match there needs no rewrite.
        string id = reference?.Value ?? Attr(list, "def");
        if (list != null && list.Elements(A + "tblStyle")
            .Any(s => string.Equals(Attr(s, "styleId"), id,
                StringComparison.OrdinalIgnoreCase))) return false;
        // Returns false when no built-in style matches or the reference already has the exact
        // spelling.
        string? exact = Attr(BuiltinTableBands(id), "styleId");
        if (exact == null || reference?.Value == exact) return false;
        // A missing tableStyleId is created ahead of extLst, keeping tblPr's child order.
        if (reference == null)
        {
            reference = new XElement(A + "tableStyleId");
            XElement? extension = properties.Element(A + "extLst");
            if (extension != null) extension.AddBeforeSelf(reference);
            else properties.Add(reference);
        }
        reference.Value = exact;
        return true;
    }

    /// <summary>
    /// Reads the embedded built-in style resource on every call and returns the tblStyle whose
    /// styleId matches, ignoring case; a null id gives null and a missing resource throws.
    /// </summary>
    static XElement? BuiltinTableBands(string? id)
    {
        if (id == null) return null;
        using Stream stream = typeof(PowerPointTextFlow).Assembly
            .GetManifestResourceStream(
            "JalriZa.pptx-builtin-table-bands.xml")
            ?? throw Unsupported("內建表格樣式資料未安裝");
        using XmlReader reader = XmlReader.Create(stream,
            new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null });
        // DTD processing is prohibited and no resolver is set, so the resource cannot pull in
        // external entities.
        XElement? root = XDocument.Load(reader).Root;
        return root?.Elements(A + "tblStyle").FirstOrDefault(
            s => string.Equals(Attr(s, "styleId"), id,
                StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns a new element copying basis with specific's attributes and children laid over it;
    /// neither input is changed.
    /// </summary>
    static XElement TableStyleOverlay(XElement? basis, XElement?
        specific)
    {
        // A null basis starts from an empty a:ln, so border paints from the style come out as line
        // elements.
        XElement result = basis == null ? new(A + "ln")
            : new(basis);
        if (specific == null) return result;
        foreach (XAttribute attribute in specific.Attributes())
            result.SetAttributeValue(attribute.Name, attribute.Value);
        string[][] alternatives =
        [
            ["noFill", "solidFill", "gradFill",
                "blipFill", "pattFill", "grpFill"],
            ["prstDash", "custDash"],
            ["round", "bevel", "miter"]
        ];
        // A child replaces every basis child in its group of alternatives (fill kinds, dash kinds,
        // join kinds) or, outside a group, any child of the same name.
        foreach (XElement child in specific.Elements())
        {
            string[] names = alternatives.FirstOrDefault(
                v => v.Contains(child.Name.LocalName))
                ?? [child.Name.LocalName];
            result.Elements().Where(
                e => names.Contains(e.Name.LocalName)).Remove();
            result.Add(new XElement(child));
        }
        string[] lineOrder =
        [
            "noFill", "solidFill", "gradFill", "pattFill",
            "prstDash", "custDash", "round", "bevel", "miter",
            "headEnd", "tailEnd", "extLst"
        ];
        string[] textOrder =
        [
            "ln", "noFill", "solidFill", "gradFill", "blipFill",
            "pattFill", "grpFill", "effectLst", "effectDag",
            "highlight", "uLnTx", "uLn", "uFillTx", "uFill",
            "latin", "ea", "cs", "sym", "hlinkClick", "hlinkMouseOver",
            "rtl", "extLst"
        ];
        // Run defaults and lines have different schema child orders; the text order is used when
        // either input is a defRPr.
        string[] tags = specific.Name.LocalName == "defRPr"
            || basis?.Name.LocalName == "defRPr"
            ? textOrder : lineOrder;
        // Children are sorted by schema rank; unknown names rank 999 and go last, and OrderBy is
        // stable, so ties keep their order.
        XElement[] children = result.Elements()
            .OrderBy(n => { int index = Array.IndexOf(tags, n.Name.LocalName);
                return index < 0 ? 999 : index; })
            .ToArray();
        result.Elements().Remove();
        result.Add(children);
        return result;
    }

    /// <summary>
    /// Inserts value before the first existing child ranked later in the tcPr schema order, else
    /// appends. Inserting lnT into [lnL, solidFill] places it before solidFill; an equal rank is
    /// not later, so it lands after an existing match.
    /// </summary>
    internal static void InsertCellProperty(XElement properties,
        XElement value)
    {
        string[] order =
        [
            "lnL", "lnR", "lnT", "lnB", "lnTlToBr", "lnBlToTr",
            "cell3D", "noFill", "solidFill", "gradFill", "blipFill",
            "pattFill", "grpFill", "headers", "extLst"
        ];
        XElement? after = properties.Elements().FirstOrDefault(n
            => Array.IndexOf(order, n.Name.LocalName)
                > Array.IndexOf(order, value.Name.LocalName));
        if (after != null) after.AddBeforeSelf(value);
        else properties.Add(value);
    }

    /// <summary>
    /// Makes image references in copy, a fill taken from original's part, valid inside part by
    /// reusing or adding image relationships in part's relationship part.
    /// </summary>
    void RebindTableImages(XElement copy, XElement original, string part)
    {
        if (copy.Name.LocalName == "grpFill")
            throw Unsupported("交錯表格群組填色尚未支援完整預覽");
        // Every attribute in the relationships namespace is collected, at any depth, including the
        // copy's own.
        XElement[] all = copy.DescendantsAndSelf().ToArray();
        XAttribute[] references = all.Attributes()
            .Where(a => a.Name.Namespace == R).ToArray();
        // A blip with no embed reference cannot be rebound and throws.
        if (all.Any(n => n.Name == A + "blip"
            && n.Attribute(R + "embed") == null))
            throw Unsupported("表格圖片缺少內嵌參照");
        if (references.Length == 0) return;
        // The source part is found by matching the original's document object against the loaded
        // documents.
        string? source = documents.FirstOrDefault(p => p.Value == original.Document).Key;
        if (source == null)
            throw Unsupported("表格圖片來源不明");
        XElement[] old = documents.GetValueOrDefault(RelPath(source))?.Root
            ?.Elements(Rel + "Relationship").ToArray()
            ?? Array.Empty<XElement>();
        foreach (XAttribute reference in references)
        {
            if (reference.Name != R + "embed" || reference.Value.Length == 0)
                throw Unsupported("表格圖片不可連結外部資料");
            // Each reference must match exactly one internal image relationship in the source
            // part.
            XElement[] matching = old.Where(n => Attr(n, "Id")
                == reference.Value).ToArray();
            if (matching.Length != 1
                || Attr(matching[0], "Type") != R.NamespaceName + "/image"
                || Attr(matching[0], "TargetMode") is not (null or "Internal"))
                throw Unsupported("表格圖片關聯無效或連結外部資料");
            string? relTarget = Attr(matching[0], "Target");
            // Targets containing a scheme colon, backslash, query or fragment are refused; the
            // rest resolve relative to the source part.
            if (string.IsNullOrEmpty(relTarget) || relTarget.IndexOfAny(
                new[] { ':', '\\', '?', '#' }) >= 0)
                throw Unsupported("表格圖片關聯無效或連結外部資料");
            // The resolved image must be among previewPartNames, or it throws.
            string image = Target(source, relTarget);
            if (!previewPartNames.Contains(image))
                throw Unsupported("表格內嵌圖片遺失");
            string rels = RelPath(part);
            if (!documents.ContainsKey(rels)) documents[rels] = new(
                new XElement(Rel + "Relationships"));
            XElement root = documents[rels].Root!;
            XElement[] existing = root.Elements(Rel
                + "Relationship").ToArray();
            // An existing internal image relationship in part that has a unique Id and resolves to
            // the same image is reused instead of adding another.
            string? existingIdentifier = existing.Where(
                n => Attr(n, "Type") == R.NamespaceName + "/image"
                && Attr(n, "TargetMode") is null or "Internal"
                && Attr(n, "Id") is { } id
                && existing.Count(r => Attr(r, "Id") == id) == 1
                && Attr(n, "Target") is { Length: > 0 } target
                && target.IndexOfAny(new[] { ':', '\\', '?', '#' }) < 0
                && Target(part, target) == image)
                .Select(n => Attr(n, "Id")).FirstOrDefault();
            if (existingIdentifier != null)
            {
                reference.Value = existingIdentifier;
                continue;
            }
            // A new id takes the smallest free numeric suffix: with rIdJalriZaTableImage1 taken, 2
            // is used.
            int index = 1;
            while (existing.Any(n => Attr(n, "Id")
                == "rIdJalriZaTableImage" + index)) index++;
            string identifier = "rIdJalriZaTableImage" + index;
            root.Add(new XElement(Rel + "Relationship",
                new XAttribute("Id", identifier),
                new XAttribute("Type", R.NamespaceName + "/image"),
                new XAttribute("Target", "/" + image)));
            // The relationship part is recorded in previewRelationships after the new
            // relationship, with its absolute target, is added.
            previewRelationships.Add(rels);
            reference.Value = identifier;
        }
    }
}
