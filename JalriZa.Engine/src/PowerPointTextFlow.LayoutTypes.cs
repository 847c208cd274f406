/*
 * Holds the layout helpers used when reflowing overflowing PowerPoint text. NumberSequence keeps
 * auto-numbered list counters per indent level across consecutive paragraphs. Box and Placement
 * map a shape's box between group-local and slide coordinates and rebuild a standalone copy inside
 * its ancestor groups. Face measures strings with SkiaSharp fonts picked from run properties.
 * Paragraph carries a paragraph's text, runs and numbering. Unsupported formatting or out-of-range
 * values throw through Unsupported rather than guessing a layout, and Face and Paragraph own
 * native font objects that must be disposed.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO.Compression;
using System.Xml;
using System.Xml.Linq;
using SkiaSharp;

namespace JalriZa.Engine;

/// <summary>
/// 若脫敏替代文字造成文字框溢出，將新增的行與段落接續到原本幾何空間沒有
/// 圖形阻擋的縱向區間。若會覆蓋圖片、群組或其他形狀則拒絕執行。
/// </summary>
internal sealed partial class PowerPointTextFlow
{
    sealed partial class NumberSequence
    {
        /// <summary>
        /// Keyed by list level 0–8; each entry keeps the numbering type, start value, last emitted
        /// value and serial id, so a later paragraph continues the count only when type and startAt
        /// both match.
        /// </summary>
        readonly Dictionary<int, (string Type, int StartAt, int Value, int SerialId)> levels = [];

        internal (XElement Style, int Value, int SerialId)? Next(XElement paragraph, IEnumerable<XElement> styles)
        {
            // A missing lvl counts as level 0; anything outside 0..8 is rejected.
            if (!int.TryParse(Attr(paragraph.Element(A + "pPr"), "lvl") ?? "0", out var level)
                || level is < 0 or > 8) throw Unsupported("清單層級無效");
            var style = StyleChoice(styles, "buNone", "buChar", "buBlip", "buAutoNum");
            // A paragraph that is not auto-numbered clears its own level and every deeper one, so
            // a later numbered list at that level restarts at startAt.
            if (style?.Name != A + "buAutoNum") { foreach (var k in levels.Keys.Where(k => k >= level).ToArray()) levels.Remove(k); return null; }
            var type = Attr(style, "type"); int first;
            if (string.IsNullOrEmpty(type) || !int.TryParse(Attr(style, "startAt") ?? "1", out first) || first is < 1 or > 32767) throw Unsupported("清單起始編號無效");
            // Only deeper levels are cleared here, so nested lists restart while the current level
            // can keep counting.
            foreach (var k in levels.Keys.Where(k => k > level).ToArray()) levels.Remove(k);
            // Example: two consecutive paragraphs of the same type with startAt 1 yield 1 then 2;
            // changing the type or startAt restarts at first.
            var value = levels.TryGetValue(level, out var prior) && prior.Type == type && prior.StartAt == first
                ? prior.Value + 1 : first;
            if (value > 32767) throw Unsupported("清單編號超出可用範圍");
            // With no prior entry, prior is default with a null Type, which never equals the
            // non-empty type, so a fresh id is drawn from serial.
            var id = prior.Type == type && prior.StartAt == first ? prior.SerialId : ++serial;
            levels[level] = (type, first, value, id);
            return (style, value, id);
        }
    }

    record Box(double X, double Y, double W, double H);

    sealed record Placement(XElement Shape, XElement[] Groups, double SX, double SY, double TX, double TY)
    {
        /// <summary>
        /// Math.Min picks the leading edge under a negative scale: X=10, W=5, SX=-2 gives
        /// TX+min(-20,-30) = TX-30 and width 10.
        /// </summary>
        internal Box Global(Box b) => new(TX + Math.Min(b.X * SX, (b.X + b.W) * SX), TY + Math.Min(b.Y * SY, (b.Y + b.H) * SY),
            b.W * Math.Abs(SX), b.H * Math.Abs(SY));
        internal XElement ForLayout(Box box)
        {
            var output = new XElement(Shape);
            _ = new XElement(P + "spTree", output);
            Geometry(output, box);
            var cells = output.Descendants(A + "gridCol").ToArray();
            var width = cells.Sum(c => N(c, "w", 0));
            // Inside groups, each column width becomes w * box.W * Emu / total, keeping the
            // columns' proportions while they sum to the new box width.
            if (Groups.Length != 0 && cells.Length != 0)
            {
                // The total must be finite and positive, and each column must parse as a positive
                // integer no larger than the given bound.
                if (!double.IsFinite(width) || width <= 0 || cells.Any(c => !long.TryParse(Attr(c, "w"), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out var n) || n <= 0 || n > 27273042316900L))
                    throw Unsupported("群組表格欄寬無效");
                foreach (var c in cells) c.SetAttributeValue("w", Math.Round(N(c, "w", 0) * box.W * Emu / width));
            }
            return output;
        }
        internal void Localize(XElement output)
        {
            var r = Bounds(output);
            // Inverts Global: the slide-space bounds are mapped back into group-local coordinates,
            // taking the opposite edge when a scale is negative.
            Geometry(output, new((r.X + (SX < 0 ? r.W : 0) - TX) / SX, (r.Y + (SY < 0 ? r.H : 0) - TY) / SY, r.W / Math.Abs(SX), r.H / Math.Abs(SY)));
        }
        internal XElement Wrap(XElement output)
        {
            // Walking Groups backwards makes the last group the innermost wrapper and Groups[0]
            // the outermost.
            foreach (var g in Groups.Reverse())
            {
                var wrapper = new XElement(g);
                // Each wrapper keeps only the group's non-visual and shape properties, dropping
                // its other children before the output is added.
                wrapper.Elements().Where(n => n.Name != P + "nvGrpSpPr" && n.Name != P + "grpSpPr").Remove();
                wrapper.Add(output);
                output = wrapper;
            }
            return output;
        }
    }

    sealed class Face : IDisposable
    {
        readonly SKTypeface[] faces;
        readonly SKFont[] fonts;
        readonly SKTypeface fallback;
        readonly SKFont other;
        internal readonly double Size;
        internal Face(IEnumerable<XElement> styles, string part, PowerPointTextFlow owner)
        {
            var nodes = styles.ToArray();
            // Returns the first non-null attribute in style order, so earlier styles override
            // later ones.
            string? K(string key) => nodes.Select(n => Attr(n, key)).FirstOrDefault(x => x != null);
            // sz is in hundredths of a point: 1800 gives Size 18; the accepted range is 1 to 400
            // points.
            if (!double.TryParse(K("sz"), NumberStyles.Float, CultureInfo.InvariantCulture, out var size) || size is < 100 or > 40000)
                throw Unsupported("無法取得原文字級");
            Size = size / 100;
            var ea = nodes.Select(n => Attr(n.Element(A + "ea"), "typeface")).FirstOrDefault(x => !string.IsNullOrEmpty(x));
            var latin = nodes.Select(n => Attr(n.Element(A + "latin"), "typeface")).FirstOrDefault(x => !string.IsNullOrEmpty(x));
            // East Asian family first, then Latin; unresolved names are dropped and duplicates
            // removed.
            var families = new[] { ea == null ? null : owner.Typeface(part, ea), owner.Typeface(part, latin) }.OfType<string>().Distinct().ToArray();
            if (families.Length == 0) throw Unsupported("無法取得原文字型或主題字型");
            if (nodes.Any(n => N(n, "spc", 0) != 0 || N(n, "baseline", 0) != 0 || Attr(n, "cap") is "all" or "small"))
                throw Unsupported("特殊字距、基線或大寫格式尚未支援自動續頁");
            var bold = K("b"); var italic = K("i");
            var style = new SKFontStyle(bold is "1" or "true" ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal,
                SKFontStyleWidth.Normal, italic is "1" or "true" ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright);
            faces = families.Select(f => SKTypeface.FromFamilyName(f, style)).ToArray();
            fonts = faces.Select(f => new SKFont(f, (float)Size)).ToArray();
            fallback = SKTypeface.FromFamilyName(OperatingSystem.IsWindows() ? "Microsoft JhengHei" : "PingFang TC", style);
            other = new(fallback, (float)Size);
        }
        internal double Width(string s)
        {
            // A tab is measured as four spaces.
            if (s == "\t") return Width("    ");
            // Uses the widest measurement among fonts that have every glyph of s, then the
            // fallback font, and throws if neither covers it.
            var w = fonts.Where(f => f.ContainsGlyphs(s)).Select(f => (double)f.MeasureText(s)).ToArray();
            return w.Length > 0 ? w.Max() : other.ContainsGlyphs(s) ? other.MeasureText(s) : throw Unsupported("目前字型缺少所需字元");
        }
        /// <summary>
        /// Line height is a fixed 1.35 times the font size.
        /// </summary>
        internal double Height => Size * 1.35;
        /// <summary>
        /// How far the tallest ascent-to-descent span of any font exceeds Height, never negative.
        /// </summary>
        internal double InkExtra => Math.Max(0, Math.Max(fonts.Max(f => f.Metrics.Descent - f.Metrics.Ascent),
            other.Metrics.Descent - other.Metrics.Ascent) - Height);
        public void Dispose()
        {
            // Fonts are disposed before the typefaces they were built from.
            foreach (var f in fonts) f.Dispose();
            other.Dispose();
            foreach (var f in faces) f.Dispose();
            fallback.Dispose();
        }
    }

    sealed partial class Paragraph : IDisposable
    {
        internal readonly XElement Xml;
        internal readonly string Text;
        internal readonly List<(int Start, int End, string Value)> Atoms = [];
        private readonly Face[] fonts;
        /// <summary>
        /// Character ranges of Text, each paired with the Face used to measure it.
        /// </summary>
        private readonly List<(int Start, int End, Face Font)> runs = [];
        internal readonly XElement[] Styles;
        private readonly Face markerFont;
        /// <summary>
        /// Same shape as NumberSequence.Next's result.
        /// </summary>
        internal (XElement Style, int Value, int SerialId)? Numbering;
    }
}
