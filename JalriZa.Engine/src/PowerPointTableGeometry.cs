/*
 * Reads one isolated PowerPoint slide layer and derives geometry for each DrawingML table reached
 * through groups and graphic frames: the table frame, column widths, row heights, enclosing group
 * transforms and per-cell boxes, all in points. Read checks the layer bytes against their
 * fingerprint, indexes the supplied preview paragraphs, and requires the slide tree's own
 * transform to be an identity. It then hands one shared State to Walk, which recurses through
 * groups and tables. Each cell is tied back to the source keys of its paragraphs, and any
 * mismatch, duplicate id or out-of-range value throws Invalid instead of returning partial
 * geometry.
 */
using System.Globalization;
using System.IO.Compression;
using System.Xml.Linq;
using JalriZa.Core;

namespace JalriZa.Engine;

/// <summary>Invariant DrawingML table pixel geometry for the closed native unit.</summary>
internal static class PowerPointTableGeometry
{
    private static readonly XNamespace A = "http://schemas.openxmlformats.org/drawingml/2006/main";
    private static readonly XNamespace P = "http://schemas.openxmlformats.org/presentationml/2006/main";
    /// <summary>
    /// EMUs per point; every coordinate read here is divided by it.
    /// </summary>
    private const double Emu = 12700;
    /// <summary>
    /// Equals int.MaxValue times Emu, so any accepted coordinate converts to at most int.MaxValue
    /// points.
    /// </summary>
    private const long MaximumCoordinate = 27273042316900;
    /// <summary>
    /// Shared by every check in this class, so a rejection carries one fixed message rather than
    /// the detail of which check failed.
    /// </summary>
    internal static InvalidDataException Invalid() => new("簡報表格來源或版面資料無法核對，未套用推測的位置。");
    private static long Integer(XElement? node, string name, long min, long max)
    {
        var raw = (string?)node?.Attribute(name);
        // A missing node or attribute, text beyond an optional leading sign and digits, or a value
        // outside [min, max] all throw; "+5" passes but " 5" or "5.0" does not.
        if (raw is null || !long.TryParse(raw, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var value) || value < min || value > max) throw Invalid();
        return value;
    }
    /// <summary>
    /// Only "1" or "true" count as set, and only a missing attribute, "0" or "false" count as
    /// clear; any other text, such as "True", throws.
    /// </summary>
    private static bool Flag(XElement node, string name) =>
        (string?)node.Attribute(name) is "1" or "true" ? true : (string?)node.Attribute(name) is null or "0" or "false" ? false : throw Invalid();
    /// <summary>
    /// Builds a box from an offset child's x/y and an extent child's cx/cy; a missing child or
    /// attribute throws through Integer, extents must be at least 1 EMU, and duplicate children
    /// make SingleOrDefault throw.
    /// </summary>
    private static OfficeAuthoredBox Box(XElement? transform, string offset = "off", string extent = "ext")
    {
        var p = transform?.Elements(A + offset).SingleOrDefault();
        var s = transform?.Elements(A + extent).SingleOrDefault();
        return new(Integer(p, "x", -MaximumCoordinate, MaximumCoordinate) / Emu, Integer(p, "y", -MaximumCoordinate, MaximumCoordinate) / Emu, Integer(s, "cx", 1, MaximumCoordinate) / Emu, Integer(s, "cy", 1, MaximumCoordinate) / Emu);
    }
    /// <summary>
    /// Returns [m0..m5] mapping a child-space point (x, y) to (m0*x + m2*y + m4, m1*x + m3*y + m5).
    /// It scales the child box onto the frame, then flips and rotates, and pins the child centre
    /// onto the frame centre. For example, frame (0,0,200,100) with children (0,0,100,50), no
    /// rotation and no flip, gives [2,0,0,2,0,0].
    /// </summary>
    internal static double[] Matrix(OfficeAuthoredBox frame, OfficeAuthoredBox children, int rotation, bool flipH, bool flipV)
    {
        if (new[] { frame.X, frame.Y, frame.Width, frame.Height, children.X, children.Y, children.Width, children.Height }.Any(v => !double.IsFinite(v) || Math.Abs(v) > int.MaxValue) || frame.Width <= 0 || frame.Height <= 0 || children.Width <= 0 || children.Height <= 0) throw Invalid();
        double scaleX = frame.Width / children.Width * (flipH ? -1 : 1), scaleY = frame.Height / children.Height * (flipV ? -1 : 1);
        // Scale ratios outside 0.0001 to 10000 on either axis are rejected even when both boxes
        // are valid.
        if (Math.Abs(scaleX) is < 0.0001d or > 10000d || Math.Abs(scaleY) is < 0.0001d or > 10000d) throw Invalid();
        // rot is in 60000ths of a degree, so the modulo by 21,600,000 drops whole turns; the sign
        // survives, so -5,400,000 stays -90 degrees.
        double angle = ((rotation % 21_600_000) / 60_000d) * Math.PI / 180, UseSelected = Math.Cos(angle), sin = Math.Sin(angle);
        double a = UseSelected * scaleX, b = sin * scaleX, c = UseSelected * scaleY, d = -sin * scaleY;
        double tx = children.X + children.Width / 2, ty = children.Y + children.Height / 2;
        return [a, b, d, c, frame.X + frame.Width / 2 - a * tx - d * ty, frame.Y + frame.Height / 2 - b * tx - c * ty];
    }
    /// <summary>
    /// Walk and NvProperties take this by ref so that totalCells and the other running state
    /// changed inside recursive calls reach back to the caller.
    /// </summary>
    private struct State
    {
        /// <summary>
        /// Every non-visual id seen anywhere in the slide tree, so duplicates are caught regardless
        /// of nesting.
        /// </summary>
        public HashSet<uint> ids;
        public CancellationToken token;
        public int totalCells;
        /// <summary>
        /// Maps a slide paragraph element to its preview key; origins then resolves that key to the
        /// supplied paragraph.
        /// </summary>
        public Dictionary<XElement, string> nodeKeys;
        public Dictionary<string, PowerPointPreviewParagraph> origins;
        public List<OfficeTableGeometry> tables;
    }
    internal static OfficeTableGeometryResult Read(PowerPointIsolatedPreview layer, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        // Hashing and parsing work on one private copy, so the bytes checked are exactly the bytes
        // read.
        var bytes = (byte[])layer.Data.Clone();
        if (Recovery.Hash(bytes) != layer.LayerFingerprint) throw Invalid();
        var root = OfficeTablePackage.Xml(OfficeTablePackage.Read(bytes, "ppt/presentation.xml", token), layer.Part);
        var tree = root.Root?.Element(P + "cSld")?.Element(P + "spTree");
        if (root.Root?.Name != P + "sld" || tree is null) throw Invalid();
        var keys = PowerPointPreviewParagraphs.Keys(layer.Part, root).ToDictionary(v => v.Node, v => v.Key);
        var origins = new Dictionary<string, PowerPointPreviewParagraph>(StringComparer.Ordinal);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Each supplied paragraph must carry a preview key, and both its source key and its
        // preview key must be unique, or the whole read fails.
        if (layer.Paragraphs.Length > 20_000) throw Invalid();
        foreach (var paragraph in layer.Paragraphs)
        {
            if (paragraph.PreviewKey is null || !seen.Add(paragraph.SourceKey) || !origins.TryAdd(paragraph.PreviewKey, paragraph)) throw Invalid();
        }
        var tables = new List<OfficeTableGeometry>();
        var state = new State { ids = [], token = token, totalCells = 0, nodeKeys = keys, origins = origins, tables = tables };
        // When present, the root transform must be an identity: rot absent or exactly "0", no
        // flip, off equal to chOff and ext equal to chExt, checked attribute by attribute.
        var transform = tree.Element(P + "grpSpPr")?.Element(A + "xfrm");
        if (transform is not null)
        {
            var rotation = transform.Attribute("rot");
            if ((rotation is not null && rotation.Value != "0") || Flag(transform, "flipH") || Flag(transform, "flipV")) throw Invalid();
            foreach (var (offset, extent, names) in new[] { ("off", "chOff", new[] { "x", "y" }), ("ext", "chExt", new[] { "cx", "cy" }) })
            {
                foreach (var name in names)
                {
                    var value = transform.Element(A + offset);
                    var alias = transform.Element(A + extent);
                    // An attribute absent from both elements is skipped; if it is present on only
                    // one, Integer throws on the other.
                    if (value?.Attribute(name) is null && alias?.Attribute(name) is null) continue;
                    // Extents may be 0 here, unlike in Box, which needs at least 1.
                    var min = offset == "ext" ? 0 : -MaximumCoordinate;
                    if (Integer(value, name, min, MaximumCoordinate) != Integer(alias, name, min, MaximumCoordinate)) throw Invalid();
                }
            }
        }
        Walk(tree, [], ref state);
        return new(1, layer.LayerFingerprint, tables.ToArray());
    }
    private static uint NvProperties(XElement node, string properties, ref State state)
    {
        // Ids span the full uint range; a repeat across groups, frames, shapes, pictures or
        // connectors throws through the shared set.
        var value = (uint)Integer(node.Element(P + properties)?.Element(P + "cNvPr"), "id", 0, uint.MaxValue);
        if (!state.ids.Add(value)) throw Invalid();
        return value;
    }
    private static void Walk(XElement parent, OfficeGroupGeometry[] groups, ref State state)
    {
        // Nesting deeper than 32 groups is rejected before any child is read.
        if (groups.Length > 32) throw Invalid();
        foreach (var node in parent.Elements())
        {
            state.token.ThrowIfCancellationRequested();
            if (node.Name == P + "grpSp")
            {
                var id = NvProperties(node, "nvGrpSpPr", ref state);
                var transform = node.Element(P + "grpSpPr")?.Element(A + "xfrm") ?? throw Invalid();
                var frame = Box(transform); var children = Box(transform, "chOff", "chExt");
                // A missing rot means 0; a present rot must parse as an int.
                var rotation = transform.Attribute("rot") is null ? 0 : (int)Integer(transform, "rot", int.MinValue, int.MaxValue);
                bool flipH = Flag(transform, "flipH"), flipV = Flag(transform, "flipV");
                // Each child level gets a new array with this group appended, so the chain runs
                // outermost first and sibling subtrees never see each other's groups.
                Walk(node, [.. groups, new(id, frame, children, rotation, flipH, flipV, Matrix(frame, children, rotation, flipH, flipV))], ref state);
            }
            else if (node.Name == P + "graphicFrame")
            {
                var id = NvProperties(node, "nvGraphicFramePr", ref state);
                var data = node.Element(A + "graphic")?.Element(A + "graphicData");
                var table = data?.Element(A + "tbl");
                // Graphic frames without a table are skipped, but their id has already been
                // claimed.
                if (table is null) continue;
                if (data!.Elements(A + "tbl").Count() != 1) throw Invalid();
                var transform = node.Element(P + "xfrm") ?? throw Invalid();
                // Table frames reject rot, flipH and flipV outright, even when the value is 0.
                if (transform.Attributes().Any(v => v.Name.LocalName is "rot" or "flipH" or "flipV")) throw Invalid();
                var frame = Box(transform);
                var grid = table.Element(A + "tblGrid")?.Elements(A + "gridCol").ToArray() ?? [];
                var rows = table.Elements(A + "tr").ToArray();
                // Computed as a long so that rows times columns cannot overflow before the 20,000
                // per-table and per-slide caps; a table with no columns or no rows is rejected.
                var cellCount = (long)grid.Length * rows.Length;
                if (cellCount == 0 || cellCount > 20_000 || state.totalCells + cellCount > 20_000) throw Invalid();
                state.totalCells += (int)cellCount;
                var xs = grid.Select(c => Integer(c, "w", 1, MaximumCoordinate) / Emu).ToArray();
                var ys = rows.Select(r => Integer(r, "h", 1, MaximumCoordinate) / Emu).ToArray();
                if (xs.Sum() > int.MaxValue || ys.Sum() > int.MaxValue) throw Invalid();
                var anchors = PowerPointTextFlow.TableAnchors(rows, grid.Length);
                var cells = new List<OfficeTableCellGeometry>();
                // Prefix sums turn sizes into edges: widths 10, 20, 30 give [0, 10, 30, 60], so a
                // cell at column 1 spanning 2 columns starts at 10 with width 60 - 10 = 50.
                var boundariesX = Enumerable.Concat([0.0], xs).ToArray();
                var boundariesY = Enumerable.Concat([0.0], ys).ToArray();
                for (var scan = 1; scan < boundariesX.Length; scan++) boundariesX[scan] += boundariesX[scan - 1];
                for (var scan = 1; scan < boundariesY.Length; scan++) boundariesY[scan] += boundariesY[scan - 1];
                foreach (var anchor in anchors)
                {
                    state.token.ThrowIfCancellationRequested();
                    // Takes the tc at the anchor's column index within its row.
                    var cell = rows[anchor.Row].Elements(A + "tc").ElementAt(anchor.Column);
                    var keys = new List<string>();
                    foreach (var paragraph in cell.Element(A + "txBody")!.Elements(A + "p"))
                    {
                        // Each paragraph must resolve to a supplied paragraph whose added prefix
                        // plus source text equals the slide text exactly; the cell then records
                        // source keys, not preview keys.
                        if (!state.nodeKeys.TryGetValue(paragraph, out var key) || !state.origins.TryGetValue(key, out var origin) || PowerPointPreviewParagraphs.Text(paragraph) != origin.AddedPrefix + origin.SourceText) throw Invalid();
                        keys.Add(origin.SourceKey);
                    }
                    // A cell with no paragraphs has no source to tie to and is rejected.
                    if (keys.Count == 0) throw Invalid();
                    cells.Add(new(anchor.Row, anchor.Column, anchor.Rows, anchor.Columns, new(boundariesX[anchor.Column], boundariesY[anchor.Row], boundariesX[anchor.Column + anchor.Columns] - boundariesX[anchor.Column], boundariesY[anchor.Row + anchor.Rows] - boundariesY[anchor.Row]), keys.ToArray()));
                }
                state.tables.Add(new(id, frame, xs, ys, groups, cells.ToArray()));
            }
            else if (node.Name == P + "sp") NvProperties(node, "nvSpPr", ref state);
            else if (node.Name == P + "pic") NvProperties(node, "nvPicPr", ref state);
            else if (node.Name == P + "cxnSp") NvProperties(node, "nvCxnSpPr", ref state);
        }
    }
}
