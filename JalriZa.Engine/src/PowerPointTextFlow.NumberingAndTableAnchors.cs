/*
 * Builds list-number label text, inserts a numbering preview run into a paragraph, replaces a text
 * body's paragraphs, checks shapes and table merges, and copies table-style sections into
 * individual cells. MarkerText asks LocalizedNumberLabel for East Asian and fullwidth schemes
 * first and formats the remaining autonumber families itself. TableAnchors turns a table's merge
 * attributes into one anchor per merged region, and MaterializeIntersectingTableStyles walks those
 * anchors to pick the style sections each one gets. Any unsupported input throws the exception
 * built by Unsupported rather than returning a partial result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace JalriZa.Engine;

internal sealed partial class PowerPointTextFlow
{
    /// <summary>
    /// Returns null for any scheme it does not handle, so callers can fall back to other
    /// formatting; handled schemes always get a non-null label.
    /// </summary>
    internal static string LocalizedNumberLabel(string scheme, int value)
    {
        // This range check repeats MarkerText's, so direct callers are bounded too and the
        // digit-to-character arithmetic below never sees zero or a negative value.
        if (value < 1 || value > 32767) throw Unsupported("清單編號超出可用範圍");
        // Circled digits run from U+2460 for 1 to U+2469 for 10, so 3 gives U+2462; values from 11
        // up fall back to plain digits.
        if (scheme == "circleNumDbPlain") return value <= 10 ? char.ConvertFromUtf32(0x2460 + value - 1) : value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (scheme is "arabicDbPeriod" or "arabicDbPlain")
        {
            // Adding U+FEE0 to an ASCII digit gives its fullwidth form, so 12 with arabicDbPeriod
            // becomes the fullwidth digits one and two followed by a fullwidth full stop.
            return string.Concat(value.ToString(System.Globalization.CultureInfo.InvariantCulture).Select(c => (char)(c + '\uFEE0'))) + (scheme == "arabicDbPeriod" ? "．" : "");
        }
        var zh = "〇一二三四五六七八九";
        bool ideographic = scheme is "ea1ChtPeriod" or "ea1ChsPeriod" or "ea1ChtPlain" or "ea1ChsPlain" or "ea1JpnKorPlain" or "ea1JpnKorPeriod" or "ea1JpnChsDbPeriod";
        // Unrecognised schemes return null here, which is the signal MarkerText checks.
        if (!ideographic) return null;
        // The limit is the largest value written with the ten character; ea1Cht stops at 19,
        // ea1Chs at 99, and the Jpn schemes use 0, so they always spell digit by digit.
        int limit = scheme.StartsWith("ea1Cht", StringComparison.Ordinal) ? 19 : scheme.StartsWith("ea1Chs", StringComparison.Ordinal) ? 99 : 0;
        string body;
        // Above the limit each decimal digit maps to its own character, so 25 under an ea1Cht
        // scheme gives two-five, while under ea1Chs it goes to the next branch and gives
        // two-ten-five; 10 gives just ten and 12 gives ten-two.
        if (value > limit) body = value.ToString(System.Globalization.CultureInfo.InvariantCulture).Select(c => zh[c - '0']).Aggregate("", (a, b) => a + b);
        else if (value >= 10) body = (value / 10 == 1 ? "" : zh[value / 10].ToString()) + "十" + (value % 10 == 0 ? "" : zh[value % 10].ToString());
        else body = zh[value].ToString();
        // ea1JpnChsDbPeriod takes a fullwidth stop, other Period schemes an ASCII period, and
        // Plain schemes nothing.
        return body + (scheme == "ea1JpnChsDbPeriod" ? "．" : scheme.EndsWith("Period", StringComparison.Ordinal) ? "." : "");
    }

    // Insert the label like PowerPoint: before the first TEXT run, not before an
    // empty direct-formatting run that PowerPoint rendering also ignores.
    private static void InsertPreviewLabel(string label, XElement paragraph, XElement pp, XElement[] styles)
    {
        // Only a:r or a:fld children whose a:t has text count; a paragraph with none of them gets
        // no label at all.
        var run = paragraph.Elements().FirstOrDefault(n => n.Name.Namespace == A && (n.Name.LocalName is "r" or "fld") && !string.IsNullOrEmpty(n.Element(A + "t")?.Value));
        if (run == null) return;
        // The label copies that run's properties, without hyperlinks or extensions, so the label
        // does not become clickable.
        var rp = new XElement(run.Element(A + "rPr") ?? new XElement(A + "rPr"));
        rp.Elements().Where(n => n.Name.Namespace == A && n.Name.LocalName is "hlinkClick" or "hlinkMouseOver" or "extLst").Remove();
        var styleRuns = styles.Select(n => n.Element(A + "defRPr")).OfType<XElement>();
        var size = StyleChoice(styles, "buSzTx", "buSzPct", "buSzPts");
        if (size?.Name == A + "buSzPts") rp.SetAttributeValue("sz", Attr(size, "val") ?? "");
        else if (size?.Name == A + "buSzPct" && N(size, "val", 0) != 100000)
        {
            // The base size comes from the run's own sz, or else from the first style level's
            // defRPr that has one; a buSzPct of 75000 on a base of 1800 gives sz 1350.
            if (!double.TryParse(new[] { rp }.Concat(styleRuns).Select(n => Attr(n, "sz")).FirstOrDefault(n => n != null), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var basePt) || !double.IsFinite(basePt) || basePt <= 0) throw Unsupported("無法取得編號相對字級");
            rp.SetAttributeValue("sz", Math.Round(basePt * N(size, "val", 0) / 100000));
        }
        var font = StyleChoice(styles, "buFont", "buFontTx");
        if (font != null && font.Name == A + "buFont")
        {
            foreach (var typeface in new[] { "latin", "ea", "cs", "sym" }) rp.Element(A + typeface)?.Remove();
            // A chosen buFont becomes the latin, ea and cs typefaces, while buFontTx leaves the
            // text run's fonts in place.
            foreach (var typeface in new[] { "latin", "ea", "cs" }) rp.Add(new XElement(font) { Name = A + typeface });
        }
        var color = StyleChoice(styles, "buClr", "buClrTx");
        if (color != null && color.Name == A + "buClr")
        {
            rp.Elements().Where(n => n.Name.Namespace == A && n.Name.LocalName is "noFill" or "solidFill" or "gradFill" or "blipFill" or "pattFill" or "grpFill").Remove();
            var fill = new XElement(A + "solidFill", color.Elements().Select(n => new XElement(n)));
            // The new fill goes before the first child that is not a:ln, so an outline that leads
            // the properties stays ahead of it.
            var before = rp.Elements().FirstOrDefault(n => n.Name != A + "ln");
            if (before != null) before.AddBeforeSelf(fill); else rp.Add(fill);
        }
        // A tab at the first marL found in the style levels lets the tab after the label land on
        // the paragraph's text indent.
        if (double.TryParse(styles.Select(n => Attr(n, "marL")).FirstOrDefault(n => n != null), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var m) && double.IsFinite(m) && m > 0)
        {
            var tabs = pp.Element(A + "tabLst");
            if (tabs == null)
            {
                // A missing tab list is seeded from the style levels' own, so inherited stops are
                // not lost once the paragraph has its own list.
                tabs = new XElement(styles.Select(n => n.Element(A + "tabLst")).FirstOrDefault(n => n != null) ?? new XElement(A + "tabLst"));
                var at = pp.Elements().FirstOrDefault(n => n.Name == A + "defRPr" || n.Name == A + "extLst");
                if (at != null) at.AddBeforeSelf(tabs); else pp.Add(tabs);
            }
            // Tabs stay sorted by pos: with stops at 0 and 914400 and a margin of 457200, the new
            // stop goes between them; an equal stop is left as is.
            if (!tabs.Elements(A + "tab").Any(n => N(n, "pos", 0) == m))
            {
                var tabNode = new XElement(A + "tab", new XAttribute("pos", (long)m), new XAttribute("algn", "l"));
                var before = tabs.Elements(A + "tab").FirstOrDefault(n => N(n, "pos", 0) > m);
                if (before != null) before.AddBeforeSelf(tabNode); else tabs.Add(tabNode);
            }
        }
        // The label run is placed directly after the paragraph properties, ahead of every existing
        // run, and its text ends with a tab.
        pp.AddAfterSelf(new XElement(A + "r", rp, new XElement(A + "t", label + "\t")));
    }

    private static string MarkerText(string scheme, int value)
    {
        if (value < 1 || value > 32767) throw Unsupported("清單編號超出可用範圍");
        var localized = LocalizedNumberLabel(scheme, value);
        if (localized != null) return localized;
        // The scheme must end in one of these suffixes, and the rest of the name is the numbering
        // family.
        var suffix = new[] { "ParenBoth", "ParenR", "Period", "Plain" }.FirstOrDefault(s => scheme.EndsWith(s, StringComparison.Ordinal)) ?? throw Unsupported("此清單編號樣式尚未支援續頁");
        var family = scheme[..^suffix.Length];
        string body;
        if (family == "arabic") body = value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        else if (family is "alphaLc" or "alphaUc")
        {
            if (suffix == "Plain") throw Unsupported("此清單編號樣式尚未支援續頁");
            // Letters repeat once the alphabet runs out: 1 is a, 26 is z, 27 is aa and 28 is bb.
            body = new string((char)((family == "alphaUc" ? 'A' : 'a') + (value - 1) % 26), ((value - 1) / 26) + 1);
        }
        else if (family is "romanLc" or "romanUc")
        {
            if (suffix == "Plain") throw Unsupported("此清單編號樣式尚未支援續頁");
            var n = value; var b = new StringBuilder();
            // Greedy subtraction over the value table: 1994 gives M, CM, XC, IV, and values above
            // 3999 just add more M.
            foreach (var (amount, digits) in new[] { (1000, "M"), (900, "CM"), (500, "D"), (400, "CD"), (100, "C"), (90, "XC"), (50, "L"), (40, "XL"), (10, "X"), (9, "IX"), (5, "V"), (4, "IV"), (1, "I") }) while (n >= amount) { b.Append(digits); n -= amount; }
            body = family == "romanLc" ? b.ToString().ToLowerInvariant() : b.ToString();
        }
        else throw Unsupported("此清單編號樣式尚未支援續頁");
        return suffix switch { "ParenBoth" => "(" + body + ")", "ParenR" => body + ")", "Period" => body + ".", _ => body };
    }

    /// <summary>
    /// Table cells read their margins from tcPr and shapes from bodyPr, with defaults of 7.2 on the
    /// sides and 3.6 above and below.
    /// </summary>
    private static (double Left, double Right, double Top, double Bottom) Insets(XElement body, XElement cell = null)
    {
        var b = body.Element(A + "bodyPr"); var tc = cell?.Element(A + "tcPr");
        return cell == null
            ? (Points(b, "lIns", 7.2), Points(b, "rIns", 7.2), Points(b, "tIns", 3.6), Points(b, "bIns", 3.6))
            : (Points(tc, "marL", 7.2), Points(tc, "marR", 7.2), Points(tc, "marT", 3.6), Points(tc, "marB", 3.6));
    }
    private static void Put(XElement body, List<XElement> paragraphs)
    {
        var p = new XElement(A + "p");
        // The first existing paragraph's properties and end-run properties are copied before the
        // old paragraphs are removed below; afterwards they would be gone.
        var pp = body.Elements(A + "p").FirstOrDefault()?.Element(A + "pPr");
        if (pp != null) p.Add(new XElement(pp));
        var end = body.Elements(A + "p").FirstOrDefault()?.Element(A + "endParaRPr");
        if (end != null) p.Add(new XElement(end));
        // An empty result still needs one paragraph, and buNone keeps that blank paragraph from
        // showing a bullet or number.
        if (paragraphs.Count == 0)
        {
            var props = p.Element(A + "pPr");
            if (props == null) { props = new XElement(A + "pPr"); p.AddFirst(props); }
            props.Elements().Where(e => e.Name.Namespace == A && e.Name.LocalName is "buNone" or "buChar" or "buBlip" or "buAutoNum").Remove();
            var none = new XElement(A + "buNone");
            var before = props.Elements().FirstOrDefault(e => e.Name.LocalName is "tabLst" or "defRPr" or "extLst");
            if (before != null) before.AddBeforeSelf(none); else props.Add(none);
        }
        // The fallback paragraph is built in every case but is only added when the list is empty.
        body.Elements(A + "p").Remove(); body.Add(paragraphs.Count > 0 ? paragraphs : new List<XElement> { p });
        var bodyPr = body.Element(A + "bodyPr");
        if (bodyPr == null) { bodyPr = new XElement(A + "bodyPr"); body.AddFirst(bodyPr); }
        // Any autofit choice is replaced by noAutofit, so the placed text keeps its stored size
        // and the shape is not resized.
        bodyPr.Elements().Where(n => n.Name.LocalName is "normAutofit" or "spAutoFit" or "noAutofit").Remove();
        var no = new XElement(A + "noAutofit");
        var anchor = bodyPr.Elements().FirstOrDefault(n => n.Name.LocalName is "scene3d" or "sp3d" or "flatTx" or "extLst");
        if (anchor != null) anchor.AddBeforeSelf(no); else bodyPr.Add(no);
    }
    internal static List<TableAnchor> TableAnchors(XElement[] rows, int columnCount)
    {
        var cells = rows.Select(r => r.Elements(A + "tc").ToArray()).ToArray();
        // Every row must have exactly columnCount cells; an empty row list is rejected.
        if (rows.Length == 0 || cells.Any(r => r.Length != columnCount)) throw Unsupported("表格欄數不符");
        int Span(XElement cell, string name, int limit)
        {
            var raw = Attr(cell, name);
            if (raw == null) return 1;
            // A span must be a positive integer that fits in the remaining rows or columns, so a
            // gridSpan of 3 in the last column of a four-column table throws.
            if (!int.TryParse(raw, out var value) || value <= 0 || value > limit) throw Unsupported("表格合併範圍無效");
            return value;
        }
        bool Flag(XElement cell, string name)
        {
            var raw = Attr(cell, name);
            if (raw == null) return false;
            if (raw != "0" && raw != "1" && raw != "true" && raw != "false") throw Unsupported("表格合併旗標無效");
            return raw is "1" or "true";
        }
        var owner = new TableAnchor[rows.Length, columnCount]; var anchors = new List<TableAnchor>();
        for (var r = 0; r < rows.Length; r++)
            for (var c = 0; c < columnCount; c++)
            {
                var cell = cells[r][c];
                if (cell.Element(A + "txBody") == null) throw Unsupported("表格沒有文字內容");
                if (owner[r, c] != null) continue;
                // A cell not yet covered by an earlier anchor must start a region, so a merge flag
                // here means a continuation with no start cell.
                if (Flag(cell, "hMerge") || Flag(cell, "vMerge")) throw Unsupported("表格合併延續格沒有起始儲存格");
                var anchor = new TableAnchor(r, c, Span(cell, "rowSpan", rows.Length - r), Span(cell, "gridSpan", columnCount - c));
                anchors.Add(anchor);
                // Anchors are found in row-major order, and marking every covered slot lets later
                // overlapping spans be detected.
                for (var i = r; i < r + anchor.Rows; i++) for (var j = c; j < c + anchor.Columns; j++)
                {
                    if (owner[i, j] != null) throw Unsupported("表格合併範圍重疊");
                    owner[i, j] = anchor;
                }
            }
        for (var r = 0; r < rows.Length; r++) for (var c = 0; c < columnCount; c++)
        {
            var cell = cells[r][c]; var anchor = owner[r, c];
            // Each cell's flags must match its place in its region: in a 2 by 2 anchor at the
            // origin, cell (0,1) needs hMerge only and cell (1,1) needs both flags.
            var continuesRight = c > anchor.Column; var continuesDown = r > anchor.Row;
            if (Flag(cell, "hMerge") != continuesRight || Flag(cell, "vMerge") != continuesDown) throw Unsupported("表格合併範圍與延續旗標不符");
            var gridSpan = Span(cell, "gridSpan", columnCount - c); var rowSpan = Span(cell, "rowSpan", rows.Length - r);
            // Continuation cells may carry a span only if it repeats the anchor's span along the
            // axis they do not continue on; any other span value throws.
            if ((gridSpan != 1 && (continuesRight || gridSpan != anchor.Columns)) ||
                (rowSpan != 1 && (continuesDown || rowSpan != anchor.Rows))) throw Unsupported("表格合併延續範圍不符");
            // Text, breaks or fields in a covered cell would not be shown in a merged cell, so
            // such tables are refused.
            if ((continuesRight || continuesDown) && (cell.Descendants(A + "t").Any(t => t.Value.Length > 0) || cell.Descendants(A + "br").Any() || cell.Descendants(A + "fld").Any())) throw Unsupported("合併延續格含有隱藏文字，請先在 Office 整理表格");
        }
        return anchors;
    }
    private static void Validate(XElement shape)
    {
        // The shape must sit in a shape tree or group shape, with no rotation and no horizontal or
        // vertical flip.
        if (shape.Parent?.Name != P + "spTree" && shape.Parent?.Name != P + "grpSp" || N(Transform(shape), "rot", 0) != 0 || Attr(Transform(shape), "flipH") is "1" or "true" || Attr(Transform(shape), "flipV") is "1" or "true") throw Unsupported("群組、旋轉或翻轉物件尚未支援自動續頁");
        foreach (var body in shape.Descendants().Where(n => n.Name.LocalName == "txBody"))
        {
            var pr = body.Element(A + "bodyPr"); var warp = pr?.Element(A + "prstTxWarp");
            if (warp != null && Attr(warp, "prst") != "textNoShape") throw Unsupported("藝術字變形尚未支援自動續頁");
            // Each text body found in any namespace must have unrotated, single-column,
            // horizontal, wrapping text, and only the textNoShape warp is allowed.
            if (N(pr, "rot", 0) != 0 || N(pr, "numCol", 1) != 1 || Attr(pr, "vert") is not (null or "horz") || Attr(pr, "wrap") == "none") throw Unsupported("直排、多欄或不換行文字尚未支援自動續頁");
        }
    }
    // A present but unknown tableStyleId is PowerPoint's default style by design;
    // continuation must not impose the bundled default's banding as a fallback.
    private bool MaterializeIntersectingTableStyles(XElement table, string part, System.Threading.CancellationToken token)
    {
        var tblPr = table.Element(A + "tblPr");
        if (tblPr == null) return false;
        var firstRow = PptTable.BooleanAttribute(tblPr, "firstRow");
        var lastRow = PptTable.BooleanAttribute(tblPr, "lastRow");
        var firstColumn = PptTable.BooleanAttribute(tblPr, "firstCol");
        var lastColumn = PptTable.BooleanAttribute(tblPr, "lastCol");
        // Work is done only when some row-edge flag and some column-edge flag are both on;
        // otherwise false is returned and the table is untouched.
        if (!(firstRow || lastRow) || !(firstColumn || lastColumn)) return false;
        var tableStylesPart = Related("ppt/presentation.xml", "tableStyles") ?? "ppt/tableStyles.xml";
        var tableStyles = documents.GetValueOrDefault(tableStylesPart)?.Root;
        // An inline tableStyle wins over any id, and without a tableStyleId the id comes from the
        // def attribute of the table styles part.
        var id = tblPr.Element(A + "tableStyleId")?.Value ?? Attr(tableStyles, "def");
        var match = tblPr.Element(A + "tableStyle") ?? tableStyles?.Elements(A + "tblStyle").FirstOrDefault(n => Attr(n, "styleId") == id);
        if (match == null) return false;
        var rows = table.Elements(A + "tr").ToArray();
        var columnCount = table.Element(A + "tblGrid")?.Elements(A + "gridCol").Count() ?? 0;
        foreach (var anchor in TableAnchors(rows, columnCount))
        {
            token.ThrowIfCancellationRequested();
            // Edge tests use the whole anchor, so a merged cell that reaches the last row counts
            // as last even if it starts higher.
            var first = firstRow && anchor.Row == 0; var last = lastRow && anchor.Row + anchor.Rows == rows.Length;
            var leftmost = firstColumn && anchor.Column == 0; var rightmost = lastColumn && anchor.Column + anchor.Columns == columnCount;
            var names = new List<string> { "wholeTbl" };
            if (!first && !last && !leftmost && !rightmost)
            {
                // Bands apply only to anchors on no enabled edge; with firstRow on, row 1 gives
                // (1+1)%2 = 0 and is band1H.
                if (PptTable.BooleanAttribute(tblPr, "bandRow")) names.Add(((anchor.Row + (firstRow ? 1 : 0)) % 2 == 0) ? "band1H" : "band2H");
                if (PptTable.BooleanAttribute(tblPr, "bandCol")) names.Add(((anchor.Column + (firstColumn ? 1 : 0)) % 2 == 0) ? "band1V" : "band2V");
            }
            if (rightmost) names.Add("lastCol");
            if (leftmost) names.Add("firstCol");
            if (last) { names.Add("lastRow"); if (rightmost) names.Add("seCell"); if (leftmost) names.Add("swCell"); }
            if (first) { names.Add("firstRow"); if (rightmost) names.Add("neCell"); if (leftmost) names.Add("nwCell"); }
            var cell = rows[anchor.Row].Elements(A + "tc").ElementAt(anchor.Column);
            // Sections are applied in reverse order of addition, corner and header sections first
            // and wholeTbl last, with the final argument marking wholeTbl.
            foreach (var name in names.AsEnumerable().Reverse())
            {
                var source = match.Element(A + name);
                if (source != null) ApplyTableSection(source, cell, anchor, rows.Length, columnCount, part, name == "wholeTbl");
            }
        }
        // Flags already present are switched off after the sections are copied into the cells, so
        // the same conditional formatting is not applied a second time on top of them.
        foreach (var attrName in new[] { "firstRow", "lastRow", "firstCol", "lastCol", "bandRow", "bandCol" })
            if (tblPr.Attribute(attrName) != null) tblPr.SetAttributeValue(attrName, "0");
        return true;
    }
}
