/*
 * Estimates whether text written into a worksheet cell, alone or as the top-left cell of a merged
 * range, fits the rows it covers, and can raise those rows' heights until it does. NeedsFitting
 * and Fit both run Evaluate, which reads the merge range, the column widths scaled by the normal
 * style's digit width, and the cell's format, font and alignment from the styles document. Measure
 * counts lines with SkiaSharp measurements taken through Face, which turns to a second typeface
 * when the first lacks glyphs. In fit mode the missing height is handed out from the bottom row
 * upward, capped at 409 points, and row elements are created where absent. Text that cannot be
 * placed raises InvalidDataException.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;
using SkiaSharp;
namespace JalriZa.Engine;

internal static class ExcelMergedTextLayout
{
    /// <summary>
    /// Every element lookup is qualified with this namespace, so elements in other namespaces are
    /// never matched.
    /// </summary>
    static readonly XNamespace Ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    static string? Attr(XElement? node, string name) => (string?)node?.Attribute(name);
    /// <summary>
    /// Falls back when the attribute is missing, unparsable, infinite, NaN or negative, so "-1"
    /// yields the fallback; parsing uses the invariant culture, so "1.5" reads the same under every
    /// current culture.
    /// </summary>
    static double Number(XElement? node, string name, double fallback)
    {
        return (double.TryParse(Attr(node, name), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) &&
                double.IsFinite(v) && v >= 0) ? v : fallback;
    }

    /// <summary>
    /// Only the exact strings "1" and "true" count; "True", "on" or a missing attribute all give
    /// false.
    /// </summary>
    static bool Flag(XElement? node, string name)
    {
        var value = Attr(node, name);
        return value is "1" or "true";
    }

    /// <summary>
    /// Walks up from any node, itself included, to the nearest enclosing c element, or null when
    /// there is none.
    /// </summary>
    internal static XElement? Cell(XElement? node) =>
        node?.AncestorsAndSelf().FirstOrDefault(n => n.Name == Ns + "c");

    /// <summary>
    /// Turns an A1-style reference into 1-based column and row, reading the letters as base 26 with
    /// no zero digit: "AB12" gives A=1, then 1*26+2=28, so (28, 12). Lowercase letters, "$"
    /// markers, a missing letter part, columns past 16384 or rows outside 1..1048576 all give null.
    /// </summary>
    static (int Column, int Row)? Address(string text)
    {
        var column = 0;
        var count = 0;
        foreach (var c in text.TakeWhile(c => c is >= 'A' and <= 'Z'))
        {
            // A fourth letter is rejected before it is added in, which keeps the column from
            // growing unbounded.
            if (++count > 3) return null;
            column = column * 26 + c - 'A' + 1;
        }
        return count > 0 && column <= 16_384 && int.TryParse(text[count..], out var row) &&
               row is >= 1 and <= 1_048_576 ? (column, row) : null;
    }

    /// <summary>
    /// Probe mode only reports whether the text overflows; it changes nothing.
    /// </summary>
    internal static bool NeedsFitting(XElement? cell, string text, XDocument? styles) =>
        Evaluate(cell, text, styles, probe: true);

    /// <summary>
    /// Changes row elements of the sheet in place; failures surface only as exceptions.
    /// </summary>
    internal static void Fit(XElement? cell, string text, XDocument? styles) =>
        Evaluate(cell, text, styles, probe: false);

    static bool Evaluate(XElement? cell, string text, XDocument? styles, bool probe)
    {
        // Assumes the cell sits in a row, inside sheetData, inside the worksheet root.
        var sheet = cell!.Parent?.Parent?.Parent;
        var location = Attr(cell, "r") ?? "";
        if (sheet is null || Address(location) is not { } a) return false;
        var merges = sheet.Element(Ns + "mergeCells")?.Elements(Ns + "mergeCell").ToArray() ?? [];
        // Only a merge whose ref starts at this cell counts; a cell inside a merge but not at its
        // top-left is measured as a single cell.
        var match = merges.FirstOrDefault(m => Attr(m, "ref")?.Split(':')[0] == location);
        var end = a;
        if (match is not null)
        {
            if (Address(Attr(match, "ref")!.Split(':')[^1]) is not { } endAddress) return false;
            end = endAddress;
        }
        var (last, endRow) = end;
        // Inverted ranges are rejected, and fit mode leaves a range of a single row untouched.
        if (endRow < a.Row || last < a.Column || (!probe && endRow == a.Row))
            return false;
        if (endRow - a.Row >= 4096)
            throw new InvalidDataException("垂直合併範圍超過 4,096 列，請先拆分合併範圍後再匯出。");
        var formats = styles?.Root?.Element(Ns + "cellXfs")?.Elements(Ns + "xf").ToArray() ?? [];
        var fonts = styles?.Root?.Element(Ns + "fonts")?.Elements(Ns + "font").ToArray() ?? [];
        var bases = styles?.Root?.Element(Ns + "cellStyleXfs")?.Elements(Ns + "xf").ToArray() ?? [];
        var properties = sheet.Element(Ns + "sheetFormatPr");
        var columns = sheet.Element(Ns + "cols")?.Elements(Ns + "col").ToArray() ?? [];
        var normalStyle = styles?.Root?.Element(Ns + "cellStyles")?.Elements(Ns + "cellStyle")
            .FirstOrDefault(s => Attr(s, "builtinId") == "0");
        // The default font comes from the cellStyle with builtinId 0, through its xfId in
        // cellStyleXfs to its fontId; a broken link resolves to index 0 or to a null element,
        // which Face fills with defaults.
        using var normal = new Face(ItemAt(fonts, Index(Attr(ItemAt(bases, Index(Attr(normalStyle, "xfId"))), "fontId"))));
        // Widest digit 0–9 in pixels: point width scaled by 96/72, rounded away from zero, at
        // least 1.
        var digit = Math.Max(1, Enumerable.Range(0, 10).Max(n =>
            Math.Round(normal.Width(n.ToString(CultureInfo.InvariantCulture)) * 96 / 72, MidpointRounding.AwayFromZero)));
        // When several col ranges cover the column, the last one listed wins.
        XElement? ColumnNode(int n) => columns.LastOrDefault(c => Number(c, "min", 0) <= n && Number(c, "max", 0) >= n);
        double ColumnWidth(int n)
        {
            var c = ColumnNode(n);
            if (Flag(c, "hidden")) return 0;
            // With no defaultColWidth the default is baseColWidth (8 when absent) plus 5/digit.
            // Worked example, digit 7, width 8.43: (2158.08 + floor(128/7)=18) / 256 * 7 = 59.50,
            // floored to 59 pixels, that is 44.25 points.
            var baseWidth = Number(properties, "defaultColWidth", Number(properties, "baseColWidth", 8) + 5.0 / digit);
            return Math.Floor((256 * Number(c, "width", baseWidth) + Math.Floor(128 / digit)) / 256 * digit) * 72 / 96;
        }
        // The style index comes from the cell's s, else from the row's s when the row has
        // customFormat, else from the column's style; a missing index falls to entry 0 of cellXfs.
        XElement? Format(XElement c)
        {
            var attribute = c.Parent;
            var column = ColumnNode(Address(Attr(c, "r") ?? "") is { } address ? address.Column : 0);
            var style = Attr(c, "s") ?? (Flag(attribute, "customFormat") ? Attr(attribute, "s") : null) ??
                        Attr(column, "style");
            return ItemAt(formats, Index(style));
        }
        (double Height, double Normal, bool Wrap) Measure(XElement c, string value, double width, bool forceWrap)
        {
            // Measure returns Height with one spare line of slack, Normal with exactly the counted
            // lines, and Wrap, which flags a non-wrapping paragraph wider than the space.
            var format = Format(c);
            var style = ItemAt(bases, Index(Attr(format, "xfId")));
            // applyFont "0" or "false" forces the base style's font; otherwise the format's own
            // fontId is used, then the base style's.
            var fontID = Index(Attr(format, "applyFont") is "0" or "false"
                ? Attr(style, "fontId")
                : Attr(format, "fontId") ?? Attr(style, "fontId"));
            using var normal = new Face(ItemAt(fonts, fontID));
            // Each inline rich-text run gets a Face that inherits missing properties from the cell
            // font; every width and height below takes the maximum over all faces, so mixed runs
            // are measured at their widest.
            var extra = (c.Element(Ns + "is")?.Elements(Ns + "r") ?? [])
                .Select(r => r.Element(Ns + "rPr")).OfType<XElement>()
                .Select(r => new Face(r, ItemAt(fonts, fontID))).ToArray();
            try
            {
                var faces = new[] { normal }.Concat(extra).ToArray();
                var alignment = Attr(format, "applyAlignment") is "0" or "false"
                    ? style?.Element(Ns + "alignment")
                    : format?.Element(Ns + "alignment") ?? style?.Element(Ns + "alignment");
                // Rotated or shrink-to-fit text reports zero height and no wrap, so the probe says
                // no fitting is needed; in fit mode rotation throws instead.
                if (probe)
                {
                    if (Number(alignment, "textRotation", 0) > 0 || Flag(alignment, "shrinkToFit"))
                        return (0, 0, false);
                }
                if (Number(alignment, "textRotation", 0) > 0)
                    throw new InvalidDataException("垂直合併儲存格含旋轉文字，請先在 Excel 調整排版後再匯出。");
                var maximum = faces.Max(f => f.Height);
                // Space left after 5 points of padding and three space widths per indent level,
                // never below 1.
                var available = Math.Max(1, width - 5 - Number(alignment, "indent", 0) * 3 * normal.Width(" "));
                var lines = 0;
                var longFragment = false;
                // Line endings are normalised first; each paragraph, even an empty one, adds at
                // least one line.
                foreach (var paragraph in value.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
                {
                    // Tabs count as four spaces in this check.
                    if (!Flag(alignment, "wrapText") && faces.Max(f => f.Width(paragraph.Replace("\t", "    "))) > available)
                        longFragment = true;
                    var currentWidth = 0.0;
                    lines++;
                    foreach (var token in Tokens(paragraph))
                    {
                        var tokenWidth = faces.Max(f => f.Width(token));
                        // Without wrapping only explicit breaks add lines; fit mode passes
                        // forceWrap, so wrapping is counted whatever the alignment says.
                        if (forceWrap || Flag(alignment, "wrapText"))
                        {
                            // Greedy fill: a token that does not fit on a line already holding
                            // text starts a new line.
                            if (currentWidth > 0 && currentWidth + tokenWidth > available)
                            {
                                lines++;
                                currentWidth = 0;
                            }
                            // A token wider than a whole line is split into text elements, each
                            // placed the same greedy way.
                            if (tokenWidth > available)
                            {
                                var chars = StringInfo.GetTextElementEnumerator(token);
                                while (chars.MoveNext())
                                {
                                    var characterWidth = faces.Max(f => f.Width(chars.GetTextElement()));
                                    if (currentWidth > 0 && currentWidth + characterWidth > available)
                                    {
                                        lines++;
                                        currentWidth = 0;
                                    }
                                    currentWidth += characterWidth;
                                }
                            }
                            else currentWidth += tokenWidth;
                        }
                    }
                }
                // Worked example, 3 lines, tallest face 18, size 11: Height = ceil(4*18+3) = 75,
                // Normal = ceil(2*18+11+3) = 50.
                return (Math.Ceiling((lines + 1) * maximum + 3), Math.Ceiling(Math.Max(0, lines - 1) * maximum +
                    faces.Max(f => f.Size) + 3), longFragment);
            }
            finally
            {
                foreach (var face in extra) face.Dispose();
            }
        }
        // Hidden columns add nothing; a range that is entirely hidden needs no fitting.
        var mergedWidth = Enumerable.Range(a.Column, last - a.Column + 1).Sum(ColumnWidth);
        if (mergedWidth <= 0) return false;
        // For a single row, height overflow matters only when the row is custom-height (its own
        // customHeight, else the sheet default); otherwise only Wrap triggers fitting.
        if (probe && endRow == a.Row)
        {
            var candidate = cell.Parent!;
            var currentHeight = Number(candidate, "ht",
                Number(properties, "defaultRowHeight", 15));
            if (Flag(candidate, "hidden") || currentHeight <= 0) return false;
            var current = Measure(cell, text, mergedWidth, false);
            var custom = candidate.Attribute("customHeight") is not null
                ? Flag(candidate, "customHeight")
                : Flag(properties, "customHeight");
            return current.Wrap || custom && current.Normal > currentHeight;
        }
        var data = sheet.Element(Ns + "sheetData");
        if (data is null) return false;
        var rows = new Dictionary<int, XElement>();
        // Rows are keyed by r; a later duplicate replaces an earlier one and unparsable numbers
        // are skipped.
        foreach (var element in data.Elements(Ns + "row"))
            if (int.TryParse(Attr(element, "r"), out var n)) rows[n] = element;
        var defaultHeight = Number(properties, "defaultRowHeight", 15);
        // A row is usable when it is not hidden and its height is positive; rows absent from
        // sheetData are excluded when the sheet defaults to zeroHeight.
        bool Available(int n) => !Flag(rows.GetValueOrDefault(n), "hidden") &&
                                 Number(rows.GetValueOrDefault(n), "ht", defaultHeight) > 0 &&
                                 (rows.GetValueOrDefault(n) is not null || !Flag(properties, "zeroHeight"));
        bool Custom(int n) => rows.GetValueOrDefault(n)?.Attribute("customHeight") is not null
            ? Flag(rows.GetValueOrDefault(n), "customHeight")
            : Flag(properties, "customHeight");
        double Height(int n) => Number(rows.GetValueOrDefault(n), "ht", defaultHeight);
        var rowsToTest = Enumerable.Range(a.Row, endRow - a.Row + 1)
            .Where(Available).ToArray();
        if (rowsToTest.Length == 0) return false;
        var measurement = Measure(cell, text, mergedWidth, !probe);
        if (probe)
        {
            // Multi-row ranges, or any custom-height row, compare Normal against the total height
            // of the usable rows.
            return measurement.Wrap ||
                   ((rowsToTest.Any(Custom) || endRow > a.Row) &&
                    measurement.Normal > rowsToTest.Sum(Height));
        }
        // The current heights of custom-height rows are credited first; if they already cover
        // Height, nothing changes.
        var required = measurement.Height;
        foreach (var n in rowsToTest)
        {
            var item = rows.GetValueOrDefault(n);
            if (Flag(item, "customHeight") || item is null && Flag(properties, "customHeight"))
                required -= Number(item, "ht", defaultHeight);
        }
        if (required <= 0) return true;
        // Worked example, 40 points still required: an automatic row of 15 becomes max(15,
        // min(409, max(15, 40))) = 40 and required drops to 0; a custom row of 20 with 30 required
        // becomes 50 and required drops by 30.
        foreach (var n in Enumerable.Reverse(rowsToTest))
        {
            var item = rows.GetValueOrDefault(n);
            var original = Number(item, "ht", defaultHeight);
            var custom = Flag(item, "customHeight") || item is null && Flag(properties, "customHeight");
            var minimum = original;
            // For automatic rows, every other cell in the row is measured so the row keeps room
            // for its tallest neighbour; a neighbour that starts a merge reaching lower rows is
            // skipped, and one that starts a horizontal merge is measured across its full width.
            if (!custom && item is not null)
            {
                foreach (var other in item.Elements(Ns + "c"))
                {
                    if (Address(Attr(other, "r") ?? "") is not { } o) continue;
                    var remaining = ColumnWidth(o.Column);
                    var owner = merges.FirstOrDefault(m => Attr(m, "ref")?.Split(':')[0] == Attr(other, "r"));
                    if (owner is not null &&
                        Attr(owner, "ref")!.Split(':')[^1] is var ownerEnd &&
                        Address(ownerEnd) is { } ownerAddress)
                    {
                        if (ownerAddress.Row > o.Row) continue;
                        if (ownerAddress.Column >= o.Column)
                            remaining = Enumerable.Range(o.Column, ownerAddress.Column - o.Column + 1)
                                .Sum(ColumnWidth);
                    }
                    if (remaining <= 0) continue;
                    var content = string.Concat(other.Descendants()
                        .Where(node => node.Name == Ns + "t" || node.Name == Ns + "v").Select(node => node.Value));
                    minimum = Math.Max(minimum, Measure(other, content, remaining, false).Height);
                }
            }
            // Throws when a neighbour alone needs more than the 409-point cap and more than the
            // row has now.
            if (minimum > 409 && minimum > original)
                throw new InvalidDataException("合併列的鄰格文字超過單列可容納高度，請先拆分內容後再匯出。");
            var next = Math.Max(original, Math.Min(409, Math.Max(minimum, (custom ? original : 0) + required)));
            // A missing row is created and inserted before the first row with a larger r, so
            // sheetData stays in row order.
            if (item is null)
            {
                item = new XElement(Ns + "row", new XAttribute("r", n));
                var after = data.Elements(Ns + "row").FirstOrDefault(r => Number(r, "r", 0) > n);
                if (after is null) data.Add(item);
                else after.AddBeforeSelf(item);
                rows[n] = item;
            }
            item.SetAttributeValue("ht", next);
            // Marking the row customHeight records the new ht as an explicit height.
            item.SetAttributeValue("customHeight", "1");
            required -= next - (custom ? original : 0);
            if (required <= 0) return true;
        }
        // Reached only when every usable row hit the cap; rows raised in earlier passes keep their
        // new heights.
        throw new InvalidDataException("改稿文字超過合併儲存格可容納的列高，請先增加合併列或拆分內容；尚未輸出文件。");
    }

    /// <summary>
    /// Holds a typeface built from the font's family, bold and italic settings, plus a
    /// platform-dependent fallback family in the same style, each with an SKFont at the clamped
    /// size; Dispose releases all four.
    /// </summary>
    sealed class Face : IDisposable
    {
        readonly SKTypeface face;
        readonly SKTypeface fallback;
        readonly SKFont font;
        readonly SKFont fallbackFont;
        internal readonly double Size;

        internal Face(XElement? node, XElement? inherited = null)
        {
            XElement? Value(string name) => node?.Element(Ns + name) ?? inherited?.Element(Ns + name);
            bool On(string name)
            {
                var v = Value(name);
                // A b or i element counts as on unless its val is "0" or "false".
                return v is not null && Attr(v, "val") is not ("0" or "false");
            }
            // Size defaults to 11 points and is clamped to 1..409.
            Size = Math.Clamp(Number(Value("sz"), "val", 11), 1, 409);
            // Family name is taken from name, then rFont, on the run before the inherited font;
            // with none, a fixed default family is used.
            var font = (node?.Element(Ns + "name")) ??
                       node?.Element(Ns + "rFont") ??
                       inherited?.Element(Ns + "name") ??
                       inherited?.Element(Ns + "rFont");
            var name = Attr(font, "val") ?? "Calibri";
            var style = new SKFontStyle(On("b") ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal,
                SKFontStyleWidth.Normal, On("i") ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright);
            face = SKTypeface.FromFamilyName(name, style);
            this.font = new SKFont(face, (float)Size);
            fallback = SKTypeface.FromFamilyName(OperatingSystem.IsWindows() ? "Microsoft JhengHei" : "PingFang TC",
                style);
            fallbackFont = new SKFont(fallback, (float)Size);
        }

        /// <summary>
        /// A string is measured with one font, so it must be covered entirely by the primary or
        /// entirely by the fallback, or this throws.
        /// </summary>
        internal double Width(string text) => font.ContainsGlyphs(text) ? font.MeasureText(text)
            : fallbackFont.ContainsGlyphs(text) ? fallbackFont.MeasureText(text)
            : throw new InvalidDataException("目前字型無法核對合併儲存格文字寬度，請安裝原文件字型後重試。");

        /// <summary>
        /// Line height is the largest of 1.2 times the size and each font's descent minus ascent
        /// plus leading.
        /// </summary>
        internal double Height => Math.Max(Size * 1.2,
            Math.Max(font.Metrics.Descent - font.Metrics.Ascent + font.Metrics.Leading,
                fallbackFont.Metrics.Descent - fallbackFont.Metrics.Ascent + fallbackFont.Metrics.Leading));

        public void Dispose()
        {
            font.Dispose();
            fallbackFont.Dispose();
            face.Dispose();
            fallback.Dispose();
        }
    }

    internal static XElement? ItemAt(XElement[] values, int index)
    {
        // Out-of-range indexes, negative ones included, give null rather than throwing.
        return index >= 0 && index < values.Length ? values[index] : null;
    }

    internal static int Index(string? text)
    {
        // Null or unparsable text maps to index 0.
        return int.TryParse(text, out var number) ? number : 0;
    }

    /// <summary>
    /// Runs of ASCII letters and digits stay together as one word; every other text element is its
    /// own token, with a tab becoming four spaces. For example "ab c1" yields "ab", " ", "c1".
    /// </summary>
    static IEnumerable<string> Tokens(string text)
    {
        var latin = new StringBuilder();
        var chars = StringInfo.GetTextElementEnumerator(text);
        while (chars.MoveNext())
        {
            var ch = chars.GetTextElement();
            if (ch.All(char.IsAsciiLetterOrDigit))
                latin.Append(ch);
            else
            {
                if (latin.Length > 0)
                {
                    yield return latin.ToString();
                    latin.Clear();
                }
                yield return ch == "\t" ? "    " : ch;
            }
        }
        if (latin.Length > 0) yield return latin.ToString();
    }
}
