/*
 * Expands every slide whose changed text or table content overflows into the original slide plus
 * continuation slides placed directly after it. Apply walks slides in sldIdLst order and handles
 * three cases in turn: tables in oriented groups, text shapes that are oriented or sit in oriented
 * groups, and then other text and table shapes located through placements, whose group scale,
 * offset and flip CollectPlacements composes into slide coordinates. Each shape handled is removed
 * from the shared remaining set, so later passes skip it. Anything still left at the end causes a
 * rejection. Each continuation page becomes a new slide part with its own relationships file,
 * presentation relationship, sldId entry and content type override.
 */
using System.Globalization;
using System.Xml.Linq;

namespace JalriZa.Engine;

sealed partial class PowerPointTextFlow
{
    static readonly XNamespace A = "http://schemas.openxmlformats.org/drawingml/2006/main";
    static readonly XNamespace P = "http://schemas.openxmlformats.org/presentationml/2006/main";
    static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    /// <summary>
    /// Package-level relationships namespace, distinct from R, which holds officeDocument
    /// relationship attributes such as r:id.
    /// </summary>
    static readonly XNamespace Rel = "http://schemas.openxmlformats.org/package/2006/relationships";
    static readonly XNamespace Ct = "http://schemas.openxmlformats.org/package/2006/content-types";

    sealed partial class NumberSequence { int serial; }

    // Returns the table's full range in its local slide coordinate system, not
    // merely the placeholder's bounding box.
    static Box OrientedTableSlot(XElement shape, XElement[] groups, double slideWidth, double slideHeight)
    {
        // At least one enclosing group is required, and nesting deeper than 32 is refused.
        if (groups.Length is > 32 or 0)
            throw Unsupported("群組巢狀層級超過上限");
        ValidateRootTransform(shape);
        // Exactly one table must be present; SingleOrDefault also throws if there are several.
        var table = shape.Descendants(A + "tb" + "l").SingleOrDefault() ?? throw Unsupported("不是一般表格");
        double[] columns = table.Element(A + "tblGrid")?.Elements(A + "gridCol")
            .Select(n => N(n, "w") / Emu).ToArray() ?? [];
        double[] rows = table.Elements(A + "tr").Select(n => N(n, "h") / Emu).ToArray();
        if (columns.Length == 0 || rows.Length == 0 || columns.Concat(rows).Any(n => !double.IsFinite(n) || n <= 0))
            throw Unsupported("表格欄寬或列高無效");
        double width = columns.Sum(), height = rows.Sum();
        var frame = shape.Element(P + "xfrm") ?? throw Unsupported("表格沒有位置");
        // Rotation and flip may come only from groups; the frame itself must be upright so the
        // table's local box equals its grid size.
        if (frame.Attributes().Any(a => a.Name.LocalName is "rot" or "flipH" or "flipV"))
            throw Unsupported("表格本體方向設定無效");
        var raw = new Box(N(frame.Element(A + "off"), "x") / Emu, N(frame.Element(A + "off"), "y") / Emu,
            N(frame.Element(A + "ext"), "cx") / Emu, N(frame.Element(A + "ext"), "cy") / Emu);
        if (!double.IsFinite(raw.X + raw.Y + raw.W + raw.H + width + height) || raw.W <= 0 || raw.H <= 0)
            throw Unsupported("表格尺寸無效");
        // The matrix is an affine map of the rendered W by H frame into slide space, so grid
        // coordinates are divided by rendered.W and rendered.H before applying it.
        var rendered = RenderedTextFrame(shape, groups, slideHeight, true);
        var m = rendered.Matrix;
        // The corners of the full grid, not of the frame, are projected; e.g. a 300 by 200 grid
        // checks (0,0), (300,0), (0,200) and (300,200), each allowed 0.01 outside the slide.
        foreach (var (x, y) in new[] { (0.0, 0.0), (width, 0), (0, height), (width, height) })
        {
            double ax = m[0] / rendered.W * x + m[2] / rendered.H * y + m[4];
            double ay = m[1] / rendered.W * x + m[3] / rendered.H * y + m[5];
            if (!double.IsFinite(ax + ay) || ax < -.01 || ay < -.01 || ax > slideWidth + .01 || ay > slideHeight + .01)
                throw Unsupported("旋轉表格的原有範圍超出投影片，請先調整位置");
        }
        // The origin is zero because continuation pages are laid out in the table's own unrotated
        // space.
        return new Box(0, 0, width, height);
    }

    // Repeating native rows preserves the table structure. This is deliberately
    // limited to oriented tables; normal tables keep the already verified path.
    List<XElement> OrientedTablePages(XElement shape, XElement[] groups, string part, double slideWidth, double slideHeight)
    {
        Validate(shape);
        // Kept so each page can be moved back to the frame's original position after paging in
        // local space.
        var originalCoordinates = Bounds(shape);
        var slot = OrientedTableSlot(shape, groups, slideWidth, slideHeight);
        // Paging works on a copy, placed under a detached spTree so it has the same kind of parent
        // as the slide shape.
        var clone = new XElement(shape);
        _ = new XElement(P + "spTree", clone);
        Geometry(clone, slot);
        var pages = ShapePages(clone, part, slot, slot.H, slot.H + 72);
        foreach (var page in pages)
        {
            // Each page's row heights must fit within the grid height checked against the slide
            // above, with 0.01 tolerance.
            if (page.Descendants(A + "tr").Sum(n => Points(n, "h")) > slot.H + .01) throw Unsupported("旋轉表格續頁超出原有範圍");
            Geometry(page, originalCoordinates);
        }
        return pages;
    }

    /// <summary>
    /// Changes documents in place; changedBodies is copied, so the caller's set is not modified.
    /// </summary>
    internal void Apply(HashSet<XElement> changedBodies)
    {
        if (changedBodies.Count == 0) return;
        var presentation = documents.GetValueOrDefault("ppt/presentation.xml")?.Root ?? throw Unsupported("缺少簡報資料");
        var size = presentation.Element(P + "sldSz");
        double height = Points(size, "cy"), width = Points(size, "cx");
        if (height <= 72 || width <= 0) throw Unsupported("缺少投影片尺寸");
        var ids = presentation.Element(P + "sldIdLst") ?? throw Unsupported("缺少投影片順序");
        var relations = documents.GetValueOrDefault("ppt/_rels/presentation.xml.rels")?.Root ?? throw Unsupported("缺少簡報關聯");
        var types = documents.GetValueOrDefault("[Content_Types].xml")?.Root ?? throw Unsupported("缺少檔案類型");
        var remaining = new HashSet<XElement>(changedBodies);
        // New slide ids continue from the largest existing one; unparseable ids count as 0, and an
        // empty list starts from 255, so the first new id is 256.
        uint id = ids.Elements(P + "sldId").Select(n => uint.TryParse(Attr(n, "id"), out var v) ? v : 0).DefaultIfEmpty(255u).Max();
        int serial = 0;

        // Counts continuation slides over the whole presentation, not per slide, so the cap of 512
        // is global.
        int continuations = 0;
        // ToArray takes a snapshot because continuation entries are inserted into this list while
        // iterating.
        foreach (var item in ids.Elements(P + "sldId").ToArray())
        {
            string rid = (string?)item.Attribute(R + "id") ?? "";
            var relation = relations.Elements(Rel + "Relationship").SingleOrDefault(r => Attr(r, "Id") == rid) ?? throw Unsupported("投影片關聯不存在");
            string part = Target("ppt/presentation.xml", Attr(relation, "Target") ?? "");
            var slide = documents.GetValueOrDefault(part)?.Root ?? throw Unsupported("投影片不存在");
            var tree = slide.Element(P + "cSld")?.Element(P + "spTree") ?? throw Unsupported("缺少投影片物件");
            var extra = new List<XElement>();
            // Only frames holding a table and a still-pending changed element are considered;
            // frames outside oriented groups are left for the placement pass.
            foreach (var shape in tree.Descendants(P + "graphicFrame").Where(s => s.Descendants(A + "tbl").Any() && s.Descendants().Any(remaining.Contains)).ToArray())
            {
                var groups = shape.Ancestors(P + "grpSp").Reverse().ToArray();
                if (groups.Any(OrientedGroup))
                {
                    var pages = OrientedTablePages(shape, groups, part, width, height);
                    // Removing every descendant marks the whole shape as handled, so neither later
                    // passes nor the final check see it again.
                    foreach (var n in shape.Descendants()) remaining.Remove(n);
                    // Unit scale and zero offset, since OrientedTablePages already returns pages
                    // in the shape's original coordinates.
                    var oriented = new Placement(shape, groups, 1, 1, 0, 0);
                    shape.ReplaceWith(pages[0]);
                    extra.AddRange(pages.Skip(1).Select(oriented.Wrap));
                }
            }
            foreach (var shape in tree.Descendants(P + "sp").Where(s => s.Descendants().Any(remaining.Contains)).ToArray())
            {
                var groups = shape.Ancestors(P + "grpSp").Reverse().ToArray();
                // Shapes with no orientation on themselves or their groups fall through to the
                // placement pass.
                if (!OrientedGroup(shape) && !groups.Any(OrientedGroup)) continue;
                var pages = OrientedTextPages(shape, groups, part, width, height);
                foreach (var n in shape.Descendants()) remaining.Remove(n);
                var p = new Placement(shape, groups, 1, 1, 0, 0);
                shape.ReplaceWith(pages[0]);
                extra.AddRange(pages.Skip(1).Select(p.Wrap));
            }

            var placements = Placements(tree, remaining);
            foreach (var p in placements.Where(o => (o.Shape.Name == P + "sp" || o.Shape.Name == P + "graphicFrame") && o.Shape.Descendants().Any(remaining.Contains)).ToArray())
            {
                var shape = p.Shape;
                foreach (var n in shape.Descendants()) remaining.Remove(n);
                var local = Bounds(shape) ?? throw Unsupported("物件沒有明確尺寸");
                var slide1 = p.Global(local);
                if (slide1.W <= 0 || slide1.H <= 0 || slide1.X < 0 || slide1.Y < 0 || slide1.X + slide1.W > width + 1 || slide1.Y + slide1.H > height + 1)
                    throw Unsupported("物件在投影片外或沒有有效尺寸");
                // By default the first page may extend to 18 units above the slide's bottom edge.
                var maximum = height - 18;
                // Text is never moved to another coordinate. Its reserved page
                // area is truncated only where it would touch an unrelated body.
                foreach (var other in placements.Where(o => !ReferenceEquals(o.Shape, shape) && !p.Groups.Contains(o.Shape)))
                {
                    var rect = ObstacleBounds(other.Shape);
                    if (rect is null) continue;
                    var r = other.Global(rect);
                    // Only bodies that overlap horizontally and start below the shape's top
                    // shorten it, leaving a gap of 6; e.g. a shape at Y 100 with an obstacle at Y
                    // 300 gives maximum 294.
                    if (r.X < slide1.X + slide1.W && r.X + r.W > slide1.X && r.Y > slide1.Y)
                        maximum = Math.Min(maximum, r.Y - 6);
                }
                // The first page is never shorter than the shape's current height, so an obstacle
                // cannot shrink it; continuation pages may use the full slide height.
                var pages = ShapePages(p.ForLayout(slide1), part, slide1, Math.Max(slide1.H, maximum - slide1.Y), height);
                // Pages are laid out in slide coordinates and converted back to the shape's
                // group-local coordinates before insertion.
                foreach (var page in pages) p.Localize(page);
                shape.ReplaceWith(pages[0]);
                extra.AddRange(pages.Skip(1).Select(p.Wrap));
            }
            // Each new entry is inserted after the previous one, so continuations stay in order
            // directly behind their source slide.
            var after = item;
            foreach (var clone in extra)
            {
                // The id check keeps ++id within the range of a signed int.
                if (++continuations > 512 || id >= int.MaxValue) throw Unsupported("簡報續頁數量超過上限");
                string next;
                // serial persists across slides, so each search starts past names already used.
                do next = "ppt/slides/slide" + (++serial) + ".xml"; while (documents.ContainsKey(next));
                var copy = new XElement(slide);
                copy.Element(P + "cSld")?.Attribute("name")?.Remove();
                var copyTree = copy.Element(P + "cSld")!.Element(P + "spTree")!;
                // The copy keeps the slide's own properties but only the root group properties of
                // its shape tree, then receives the single page.
                copyTree.Elements().Where(n => n.Name != P + "nvGrpSpPr" && n.Name != P + "grpSpPr").Remove();
                copyTree.Add(clone);
                copy.Element(P + "transition")?.Remove();
                copy.Element(P + "timing")?.Remove();
                documents[next] = new(copy);
                // Only the source slide's layout and theme override relationships are copied into
                // the new part's relationships.
                var originalRelations = documents.GetValueOrDefault(RelPath(part))?.Root;
                var layoutAndTheme = originalRelations?.Elements(Rel + "Relationship")
                    .Where(r => Attr(r, "Type") is { } type && (type == R.NamespaceName + "/slideLayout" || type == R.NamespaceName + "/themeOverride"))
                    .Select(r => new XElement(r)).ToArray() ?? [];
                documents[RelPath(next)] = new(new XElement(Rel + "Relationships", layoutAndTheme));
                string relationId = "jalrizaFlow" + serial;
                while (relations.Elements().Any(r => Attr(r, "Id") == relationId)) relationId += "x";
                relations.Add(new XElement(Rel + "Relationship", new XAttribute("Id", relationId),
                    new XAttribute("Type", R.NamespaceName + "/slide"), new XAttribute("Target", next[4..])));
                var newItem = new XElement(P + "sldId", new XAttribute("id", ++id), new XAttribute(R + "id", relationId));
                after.AddAfterSelf(newItem);
                after = newItem;
                types.Add(new XElement(Ct + "Override", new XAttribute("PartName", "/" + next),
                    new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.presentationml.slide+xml")));
            }
        }
        // Any changed element not inside a processed slide shape means unsupported content.
        if (remaining.Count > 0) throw Unsupported("變更內容位於母片、備忘稿或未支援物件");
    }

    /// <summary>
    /// Walks a shape tree depth first, recording a Placement for each shape with the accumulated
    /// scale sx, sy and offset tx, ty that map its coordinates to the slide. The result list in
    /// state is shared by all recursion levels. The changed set is only read, to decide whether
    /// broken group geometry is fatal or merely skipped.
    /// </summary>
    static void CollectPlacements(XElement parent, XElement[] ancestors,
        double sx, double sy, double tx, double ty, ref (List<Placement> result, HashSet<XElement> changed) state)
    {
        if (ancestors.Length > 32) throw Unsupported("群組巢狀層級超過上限");
        foreach (var child in parent.Elements().Where(n => n.Name.Namespace == P && n.Name.LocalName is "sp" or "graphicFrame" or "pic" or "cxnSp" or "grpSp"))
        {
            // Every group is recorded before its children, even when its children are skipped
            // below.
            state.result.Add(new(child, ancestors, sx, sy, tx, ty));
            if (child.Name != P + "grpSp") continue;
            var transform = Transform(child);
            var off = transform?.Element(A + "off"); var ext = transform?.Element(A + "ext");
            var choff = transform?.Element(A + "chOff"); var chex = transform?.Element(A + "chExt");
            bool affectsText = child.Descendants().Any(state.changed.Contains);
            // Rotated or damaged group geometry cannot be transformed safely.
            // Separate full-width text must not block placement requests for
            // unrelated visual objects elsewhere in the same slide.
            if (transform is null || off is null || ext is null || choff is null || chex is null ||
                !int.TryParse(Attr(transform, "rot") ?? "0", NumberStyles.Integer, CultureInfo.InvariantCulture, out var rot) ||
                rot != 0 || Attr(transform, "flipH") is not (null or "0" or "1" or "false" or "true") ||
                Attr(transform, "flipV") is not (null or "0" or "1" or "false" or "true"))
            {
                if (affectsText) throw Unsupported("群組缺少完整座標，或包含旋轉／無效翻轉設定");
                continue;
            }

            // Raw values are only validated here; the scale uses their ratio, which is the same in
            // any unit.
            var o = new[] { N(off, "x"), N(off, "y"), N(choff, "x"), N(choff, "y") };
            var e = new[] { N(ext, "cx"), N(ext, "cy"), N(chex, "cx"), N(chex, "cy") };
            if (o.Any(v => !double.IsFinite(v)) || e.Any(v => !double.IsFinite(v) || v <= 0))
            {
                if (affectsText) throw Unsupported("群組缺少有效座標或尺寸");
                continue;
            }

            // A flipped group needs a separate mirror transform. Native simple
            // tables cannot be mirrored safely, whereas ordinary flipped text has
            // a deterministic local frame and can be laid out independently.
            bool flipH = Attr(transform, "flipH") is "1" or "true";
            bool flipV = Attr(transform, "flipV") is "1" or "true";
            if (affectsText && (flipH || flipV) && child.Descendants(A + "tb" + "l").Any())
                throw Unsupported("翻轉群組內的表格尚未通過排版驗證，請先取消該群組翻轉");
            // The child-to-parent scale is ext over chExt, negated on a flipped axis.
            double rx = e[0] / e[2] * (flipH ? -1 : 1);
            double ry = e[1] / e[3] * (flipV ? -1 : 1);
            // E.g. with sx 1 and tx 0, off.x 100, ext.cx 200, chOff.x 0 and chExt.cx 400 give rx
            // 0.5 and nx 100, so child x 40 lands at 120; with flipH, rx is -0.5 and nx 300, so
            // child x 0 lands on the right edge at 300 and x 400 on the left at 100.
            double nx = tx + (Points(off, "x") + (flipH ? Points(ext, "cx") : 0) - Points(choff, "x") * rx) * sx;
            double ny = ty + (Points(off, "y") + (flipV ? Points(ext, "cy") : 0) - Points(choff, "y") * ry) * sy;
            // The composed scale must stay between 0.01 and 100 in magnitude on each axis.
            if (!double.IsFinite(rx) || !double.IsFinite(ry) || !double.IsFinite(nx) || !double.IsFinite(ny) ||
                Math.Abs(sx * rx) is < .01 or > 100 || Math.Abs(sy * ry) is < .01 or > 100)
            {
                if (affectsText) throw Unsupported("群組縮放或座標無效");
                continue;
            }

            if (affectsText)
            {
                // A separately named style may be inherited from a group; unknown
                // presentation relationship IDs inside such a style are not safe.
                var appearance = child.Elements().Where(n => n.Name == P + "grpSpPr" || n.Name == P + "nvGrpSpPr")
                    .SelectMany(n => n.DescendantsAndSelf()).SelectMany(n => n.Attributes())
                    .Where(at => at.Name.Namespace == R).ToArray();
                if (appearance.Length > 0) throw Unsupported("群組外觀含未支援的外部關聯");
            }
            // Children receive the composed scale and offset, with this group appended to their
            // ancestor list.
            CollectPlacements(child, [.. ancestors, child], sx * rx, sy * ry, nx, ny, ref state);
        }

    }
}
