/*
 * Splits a slide shape whose text or table content overflows into a series of shape clones, one
 * per page, and also handles text boxes that sit in rotated or flipped frames. ShapePages drives
 * Flow objects to pour paragraphs into a text body, or cell by cell into the rows of a table
 * without merged cells. Tables with merged cells are handed to MergedTablePages. OrientedTextPages
 * checks a rotated text box and its group chain, gets its rendered frame from RenderedTextFrame,
 * pages the text unrotated through ShapePages in a box of the same size, then restores the
 * original transform on each page. NextTextFrame composes group levels into an affine matrix that
 * maps the unit square onto the slide.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using PdfSharp.Pdf.IO;
using JalriZa.Core;
using SkiaSharp;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace JalriZa.Engine;

internal sealed partial class PowerPointTextFlow
{
  /// <summary>
  /// Produces one clone of the shape per page. The first clone keeps the caller's box position;
  /// later ones move to y 36 and get at most slideHeight minus 72 of height, which leaves 36 above
  /// and below. A text body is paged as one flow, while a table is paged row by row, splitting all
  /// of a row's cells together when the row overflows.
  /// </summary>
  private List<System.Xml.Linq.XElement> ShapePages(System.Xml.Linq.XElement shape, string part, Box box, double firstHeight, double slideHeight)
  {
    Validate(shape);
    // Each run whose text holds CR or LF becomes one run per line with a:br elements between them.
    // ToArray snapshots the matches because ReplaceWith changes the tree during the loop.
    foreach (var run in shape.Descendants(A + "r").Where(r => r.Element(A + "t")?.Value.IndexOfAny(['\r', '\n']) >= 0).ToArray())
    {
      // CRLF is normalised first so that it yields one break rather than two; "a\r\nb" gives the
      // pieces "a" and "b".
      var pieces = run.Element(A + "t")!.Value.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
      var replacement = new List<object>();
      for (var index = 0; index < pieces.Length; index++)
      {
        // The break carries a copy of the run's rPr so the new line keeps the run's formatting;
        // the copy is left out when the run has none.
        if (index > 0) replacement.Add(new System.Xml.Linq.XElement(A + "br", (object?)(run.Element(A + "rPr") is { } properties ? new System.Xml.Linq.XElement(properties) : null)));
        var clone = new System.Xml.Linq.XElement(run);
        clone.Element(A + "t")!.Value = pieces[index];
        replacement.Add(clone);
      }
      run.ReplaceWith(replacement);
    }
    var result = new List<System.Xml.Linq.XElement>();
    if (shape.Element(P + "txBody") is { } txBody)
    {
      using var flow = new Flow(txBody, part, shape, this);
      var insets = Insets(txBody);
      var page = 0;
      do
      {
        var heightLimit = page == 0 ? firstHeight : slideHeight - 72;
        var chunk = flow.Take(box.W - insets.Left - insets.Right, heightLimit - insets.Top - insets.Bottom);
        // An empty chunk while text remains means one unbreakable unit cannot fit the page, so
        // further loops would never make progress.
        if (chunk.Paragraphs.Count == 0 && !flow.Done) throw Unsupported("一個完整文字／代號放不進投影片");
        var copy = new System.Xml.Linq.XElement(shape);
        Put(copy.Element(P + "txBody")!, chunk.Paragraphs);
        // The first page keeps at least its original height, while continuation pages are sized to
        // their content plus the top and bottom insets.
        Geometry(copy, new Box(box.X, page == 0 ? box.Y : 36, box.W, Math.Max(page == 0 ? box.H : 0, chunk.Height + insets.Top + insets.Bottom)));
        result.Add(copy);
        // The counter is checked after a page is added, so adding a 129th page throws and at most
        // 128 pages are returned.
        if (++page > 128) throw Unsupported("單一物件續頁超過 128 張");
      } while (!flow.Done);
      return result;
    }
    var table = shape.Descendants(A + "tbl").SingleOrDefault() ?? throw Unsupported("不是一般文字框或表格");
    var widths = (table.Element(A + "tblGrid") is { } grid ? grid.Elements(A + "gridCol").Select(c => Points(c, "w")).ToArray() : null) ?? [];
    // Column widths must be positive and must sum to the frame width within 1, because each cell's
    // text width is taken from its grid column.
    if (widths.Length == 0 || widths.Any(w => w <= 0) || Math.Abs(widths.Sum() - box.W) > 1) throw Unsupported("表格欄寬與外框不符");
    var anchors = TableAnchors([.. table.Elements(A + "tr")], widths.Length);
    // Any anchor spanning more than one row or column sends the whole table to MergedTablePages,
    // since the row loop below assumes one cell per grid column.
    if (anchors.Any(a => a.Rows > 1 || a.Columns > 1)) return MergedTablePages(shape, table, anchors, widths, part, box, firstHeight, slideHeight);
    var pageRows = new List<System.Xml.Linq.XElement>();
    double usedRows = 0;
    var pageIndex = 0;
    // A firstRow value of 1 or true makes row 0 a header that is repeated at the top of every
    // continuation page.
    var repeatHeader = Attr(table.Element(A + "tblPr"), "firstRow") is "1" or "true";
    System.Xml.Linq.XElement? header = null;
    double headerHeight = 0;
    var rowIndex = 0;
    foreach (var row in table.Elements(A + "tr"))
    {
      var cells = row.Elements(A + "tc").ToArray();
      if (cells.Length != widths.Length) throw Unsupported("表格欄數不符");
      var flows = new List<Flow>();
      try
      {
        foreach (var cell in cells) flows.Add(new Flow(cell.Element(A + "txBody") ?? throw Unsupported("表格沒有文字內容"), part, shape, this));
        var firstChunk = true;
        do
        {
          // A fresh continuation page starts with a copy of the header row, and the header's
          // height is counted as already used.
          if (pageIndex > 0 && pageRows.Count == 0 && header != null) { pageRows.Add(new System.Xml.Linq.XElement(header)); usedRows = headerHeight; }
          var available = (pageIndex == 0 ? firstHeight : slideHeight - 72) - usedRows;
          // Only a row's first chunk must honour the row's authored h; later chunks of a split row
          // need only enough height for their content.
          var minimum = firstChunk ? Points(row, "h") : 0;
          for (var i = 0; i < cells.Length; i++)
          {
            var insets = Insets(cells[i].Element(A + "txBody")!, cells[i]);
            minimum = Math.Max(minimum, flows[i].MinimumHeight(widths[i] - insets.Left - insets.Right) + insets.Top + insets.Bottom);
          }
          // The .001 tolerance absorbs rounding. If the row's smallest unit cannot fit, the rows
          // already on the page (beyond a repeated header) are flushed and the row is retried. On
          // an otherwise empty page no new page can help, so it throws.
          if (minimum > available + .001)
          {
            if (pageRows.Count > (pageIndex > 0 && header != null ? 1 : 0)) Flush(); else throw Unsupported("表格一個完整文字／代號或列高放不進投影片");
            // In a do-while, continue jumps to the condition; either firstChunk is still true or
            // cells still hold text, so the row is retried on the new page.
            continue;
          }
          var chunks = new List<(List<System.Xml.Linq.XElement> Paragraphs, double Height)>();
          var height = firstChunk ? Points(row, "h") : 0;
          for (var i = 0; i < cells.Length; i++)
          {
            var insets = Insets(cells[i].Element(A + "txBody")!, cells[i]);
            // Every cell gets the same available height, and the row's height becomes the tallest
            // cell plus that cell's insets.
            var chunk = flows[i].Take(widths[i] - insets.Left - insets.Right, available - insets.Top - insets.Bottom);
            if (chunk.Paragraphs.Count == 0 && !flows[i].Done) throw Unsupported("表格一個完整文字／代號放不進投影片");
            chunks.Add(chunk);
            height = Math.Max(height, chunk.Height + insets.Top + insets.Bottom);
          }
          if (height > available + .01) throw Unsupported("原表格列高超出可用範圍");
          var copy = new System.Xml.Linq.XElement(row);
          var outputCells = copy.Elements(A + "tc").ToArray();
          for (var i = 0; i < outputCells.Length; i++) Put(outputCells[i].Element(A + "txBody")!, chunks[i].Paragraphs);
          // The height is multiplied by Emu and rounded up, so the stored integer never falls
          // below the measured height.
          copy.SetAttributeValue("h", Math.Ceiling(height * Emu));
          if (rowIndex == 0 && repeatHeader)
          {
            // A header must fit in one chunk, because a split header could not be repeated as a
            // single row.
            if (!firstChunk || flows.Any(f => !f.Done)) throw Unsupported("表格標題列太長，無法在續頁重複標題");
            header = new System.Xml.Linq.XElement(copy);
            headerHeight = height;
          }
          pageRows.Add(copy);
          usedRows += height;
          firstChunk = false;
          // If any cell still holds text, the row was cut at the bottom of the page, so the page
          // is closed and the rest of the row continues on the next one.
          if (flows.Any(f => !f.Done)) Flush();
        } while (firstChunk || flows.Any(f => !f.Done));
      }
      finally { foreach (var flow in flows) flow.Dispose(); }
      rowIndex++;
    }
    // This final flush emits the rows still collected for the last page.
    Flush();
    return result;
    // Clones the shape, replaces its table rows with the collected ones and sizes the frame to the
    // summed row heights. It then resets the page state, and does nothing when no rows are
    // pending.
    void Flush()
    {
      if (pageRows.Count == 0) return;
      var copy = new System.Xml.Linq.XElement(shape);
      var output = copy.Descendants(A + "tbl").Single();
      output.Elements(A + "tr").Remove();
      output.Add(pageRows);
      Geometry(copy, new Box(box.X, pageIndex == 0 ? box.Y : 36, box.W, usedRows));
      result.Add(copy);
      pageRows = [];
      usedRows = 0;
      if (++pageIndex > 128) throw Unsupported("單一表格續頁超過 128 張");
    }
  }

  /// <summary>
  /// Returns true when the group's xfrm has a nonzero or unparseable rot, or has flipH or flipV set
  /// to 1 or true.
  /// </summary>
  private static bool OrientedGroup(System.Xml.Linq.XElement group)
  {
    var transform = Transform(group);
    return !int.TryParse(Attr(transform, "rot") ?? "0", System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var rotate) || rotate != 0 ||
      Attr(transform, "flipH") is "1" or "true" || Attr(transform, "flipV") is "1" or "true";
  }

  /// <summary>
  /// Accepts the slide's root group transform only as an identity mapping: it may have no rotation
  /// or flip. Each coordinate present on either off/chOff or ext/chExt must be finite, equal on
  /// both sides and within a fixed bound, and extents must not be negative. A missing transform
  /// passes.
  /// </summary>
  private static void ValidateRootTransform(System.Xml.Linq.XElement shape)
  {
    var transform = shape.Ancestors(P + "spTree").Single().Element(P + "grpSpPr")?.Element(A + "xfrm");
    if (transform is null) return;
    if (!int.TryParse(Attr(transform, "rot") ?? "0", out var rotate) || rotate != 0 || Attr(transform, "flipH") is not (null or "0" or "false") || Attr(transform, "flipV") is not (null or "0" or "false")) throw Unsupported("投影片根座標變換尚未支援續頁");
    foreach (var (o, c, names) in new[] { ("off", "chOff", new[] { "x", "y" }), ("ext", "chExt", new[] { "cx", "cy" }) })
      foreach (var name in names)
        if (transform.Element(A + o)?.Attribute(name) is not null || transform.Element(A + c)?.Attribute(name) is not null)
        {
          var n = N(transform.Element(A + o), name, double.NaN); var other = N(transform.Element(A + c), name, double.NaN);
          if (!double.IsFinite(n) || n != other || Math.Abs(n) > 27273042316900 || o == "ext" && n < 0) throw Unsupported("投影片根座標變換尚未支援續頁");
        }
  }

  /// <summary>
  /// Pages a rotated or flipped text box by laying its text out unrotated in a box the size of its
  /// rendered frame, then putting the original xfrm back on every page so each page sits where the
  /// original did.
  /// </summary>
  private List<System.Xml.Linq.XElement> OrientedTextPages(System.Xml.Linq.XElement shape, System.Xml.Linq.XElement[] groups, string part, double slideWidth, double slideHeight)
  {
    ValidateRootTransform(shape);
    var rootTransform = Transform(shape);
    var bounds = Bounds(shape);
    if (rootTransform is null || bounds == default || !int.TryParse(Attr(rootTransform, "rot") ?? "0", System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var rotate) || Attr(rootTransform, "flipH") is not (null or "0" or "1" or "false" or "true") || Attr(rootTransform, "flipV") is not (null or "0" or "1" or "false" or "true") || new[] { bounds.X, bounds.Y, bounds.W, bounds.H }.Any(n => !double.IsFinite(n) || Math.Abs(n) > 2147483647.0) || bounds.W <= 0 || bounds.H <= 0) throw Unsupported("旋轉文字框座標或方向無效");
    // Missing off or ext values default to NaN and fail the finiteness test. Any attribute in the
    // R namespace anywhere in the shape is rejected.
    if (new[] { N(rootTransform.Element(A + "off"), "x", double.NaN), N(rootTransform.Element(A + "off"), "y", double.NaN), N(rootTransform.Element(A + "ext"), "cx", double.NaN), N(rootTransform.Element(A + "ext"), "cy", double.NaN) }.Any(n => !double.IsFinite(n) || Math.Abs(n) > 27273042316900) || shape.Descendants().Attributes().Any(a => a.Name.Namespace == R)) throw Unsupported("旋轉文字框座標不完整或包含未支援的關聯");
    var properties = shape.Element(P + "spPr");
    // Only a plain rectangle with no adjustments, 3-D properties, effect DAG or non-empty effect
    // list is accepted.
    if (properties?.Element(A + "custGeom") is not null || Attr(properties?.Element(A + "prstGeom"), "prst") is not (null or "rect") || properties?.Descendants(A + "gd").Any() == true || properties?.Element(A + "scene3d") is not null || properties?.Element(A + "sp3d") is not null || properties?.Element(A + "effectDag") is not null || properties?.Element(A + "effectLst")?.HasElements == true) throw Unsupported("旋轉文字框的特殊形狀或效果尚未通過續頁驗證");
    var containingGroup = groups.FirstOrDefault();
    // Tables inside the first group are checked by OrientedTableSlot; the ancestor list is
    // reversed so the outermost group comes first.
    if (containingGroup is not null) foreach (var frame in containingGroup.Descendants(P + "graphicFrame").Where(t => t.Descendants(A + "tbl").Any())) OrientedTableSlot(frame, frame.Ancestors(P + "grpSp").Reverse().ToArray(), slideWidth, slideHeight);
    var textFrame = RenderedTextFrame(shape, groups, slideHeight);
    // The four corners of the unit square are mapped through the frame matrix, and each must land
    // on the slide within .01.
    foreach (var (x, y) in new[] { (0.0, 0.0), (1, 0), (0, 1), (1, 1) })
    {
      var matrix = textFrame.Matrix;
      var ox = matrix[0] * x + matrix[2] * y + matrix[4];
      var oy = matrix[1] * x + matrix[3] * y + matrix[5];
      if (!double.IsFinite(ox + oy) || ox < -.01 || oy < -.01 || ox > slideWidth + .01 || oy > slideHeight + .01) throw Unsupported("旋轉文字框的原有範圍超出投影片");
    }
    var localShape = new System.Xml.Linq.XElement(shape);
    // Wrapping the clone in a detached spTree gives ancestor lookups such as ValidateRootTransform
    // exactly one tree, and that tree has no root transform.
    new System.Xml.Linq.XElement(P + "spTree", localShape);
    foreach (var name in new[] { "rot", "flipH", "flipV" }) Transform(localShape)!.Attribute(name)?.Remove();
    var localBox = new Box(0, 0, textFrame.W, textFrame.H);
    Geometry(localShape, localBox);
    // Passing localBox.H plus 72 as the slide height makes every page limit equal the frame
    // height, so no page outgrows the original frame.
    var pages = ShapePages(localShape, part, localBox, localBox.H, localBox.H + 72);
    foreach (var page in pages)
    {
      var pageBounds = Bounds(page);
      if (pageBounds == default || pageBounds.H > localBox.H + .01 || Transform(page) is not { } pageTransform) throw Unsupported("旋轉文字框續頁超出原有範圍");
      pageTransform.ReplaceWith(new System.Xml.Linq.XElement(rootTransform));
    }
    return pages;
  }

  /// <summary>
  /// Composes the frames of the nested groups from first to last, then the shape's own frame. Each
  /// group is first validated by OrientedGroupTransform, whose result is discarded, and more than
  /// 32 levels throw.
  /// </summary>
  internal static TextFrame RenderedTextFrame(System.Xml.Linq.XElement shape, System.Xml.Linq.XElement[] groups, double slideHeight, bool nonText = false)
  {
    if (groups.Length > 32) throw Unsupported("群組巢狀層級超過上限");
    TextFrame? parent = null; System.Xml.Linq.XElement? parentGroup = null;
    foreach (var group in groups)
    {
      _ = OrientedGroupTransform([group], slideHeight);
      parent = NextTextFrame(group, parent, parentGroup, true);
      parentGroup = group;
    }
    return NextTextFrame(shape, parent, parentGroup, nonText);
  }

  /// <summary>
  /// Reads the node's bounds and xfrm, plus the parent group's chOff and chExt divided by Emu as
  /// the child coordinate space. int.Parse throws on a non-integer rot.
  /// </summary>
  private static TextFrame NextTextFrame(System.Xml.Linq.XElement node, TextFrame? parent, System.Xml.Linq.XElement? parentGroup, bool group)
  {
    var rect = Bounds(node) ?? throw Unsupported("文字框缺少座標");
    var transform = Transform(node); var rotation = int.Parse(Attr(transform, "rot") ?? "0", System.Globalization.CultureInfo.InvariantCulture);
    var parentTransform = parentGroup is null ? null : Transform(parentGroup);
    var ch = parentTransform?.Element(A + "chOff"); var ext = parentTransform?.Element(A + "chExt");
    OfficeAuthoredBox? children = parentTransform is null ? null : new(N(ch, "x") / Emu, N(ch, "y") / Emu, N(ext, "cx") / Emu, N(ext, "cy") / Emu);
    var oldBox = new OfficeAuthoredBox(rect.X, rect.Y, rect.W, rect.H);
    var rotationStart = rotation;
    var flipH = Attr(transform, "flipH") is "1" or "true";
    var flipV = Attr(transform, "flipV") is "1" or "true";
    return NextTextFrame(oldBox, rotationStart, flipH, flipV, parent, children, group);
  }

  /// <summary>
  /// Returns the frame size and a six-value affine matrix. Values 0 and 1 are the width edge,
  /// values 2 and 3 the height edge, and values 4 and 5 the image of the unit square's corner (0,
  /// 0).
  /// </summary>
  internal static TextFrame NextTextFrame(OfficeAuthoredBox box, int rotation, bool flipH, bool flipV, TextFrame? parent, OfficeAuthoredBox? children, bool group)
  {
    var w = box.Width; var h = box.Height;
    var cx = box.X + w / 2; var cy = box.Y + h / 2;
    // rot counts 60000ths of a degree, so 5400000 gives π/2; the remainder by 21600000 drops whole
    // turns.
    var radians = (rotation % 21600000) / 60000.0 * Math.PI / 180;
    // Flip signs apply only when group is true. For text they stay 1 and the widths below are
    // absolute, so the final matrix keeps a positive determinant and the text is never mirrored.
    var GroupBody = group && flipH ? -1.0 : 1.0; var vs = group && flipV ? -1.0 : 1.0;
    if (parent is not null)
    {
      var b = parent.Matrix;
      // The parent's width is the length of its first column, and its signed height is the
      // determinant divided by that width, which is negative for a mirrored parent. angle is the
      // direction of the width edge.
      var scale = Math.Sqrt(b[0] * b[0] + b[1] * b[1]);
      var parentVerticalScale = (b[0] * b[3] - b[1] * b[2]) / scale;
      var angle = Math.Atan2(b[1], b[0]);
      if (children is null) throw Unsupported("群組缺少子座標");
      // Child units are scaled by parent size over chExt. The child's center, measured from chOff,
      // is rotated by the parent angle and offset from the parent's mapped corner.
      var sx = scale / children.Width; var sy = parentVerticalScale / children.Height;
      var childX = sx * (cx - children.X); var childY = sy * (cy - children.Y);
      cx = Math.Cos(angle) * childX - Math.Sin(angle) * childY + b[4];
      cy = Math.Sin(angle) * childX + Math.Cos(angle) * childY + b[5];
      var degrees = rotation / 60000;
      // Near a quarter turn the child's width lies along the parent's height axis, so the scale
      // factors are swapped. The test uses whole degrees from 45 up to 135 and from 225 up to 315.
      var right = degrees is >= 45 and < 135 or >= 225 and < 315;
      w *= Math.Abs(right ? sy : sx); h *= Math.Abs(right ? sx : sy);
      // A mirrored parent reverses the sense of rotation, so the child's own angle is negated
      // before the parent's angle is added.
      var mirrored = sx * sy < 0;
      radians = angle + (mirrored ? -radians : radians);
      if (group)
      {
        GroupBody *= (right ? sy : sx) < 0 ? -1 : 1; vs *= (right ? sx : sy) < 0 ? -1 : 1;
        if (right && mirrored) radians += Math.PI;
      }
    }
    var a = Math.Cos(radians) * w * GroupBody; var d = Math.Sin(radians) * w * GroupBody; var b2 = -Math.Sin(radians) * h * vs; var c2 = Math.Cos(radians) * h * vs;
    // The offset puts the square's center (0.5, 0.5) at the frame center. For example, box (10,
    // 20, 100, 50) with no rotation and no parent gives center (60, 45) and matrix [100, 0, 0, 50,
    // 10, 20], which maps (1, 1) to (110, 70).
    var matrix = new[] { a, d, b2, c2, cx - (a + b2) / 2, cy - (d + c2) / 2 };
    if (w <= 0 || h <= 0 || new[] { w, h }.Concat(matrix).Any(v => !double.IsFinite(v) || Math.Abs(v) > 2147483647.0)) throw Unsupported("群組文字框尺寸無效");
    return new(w, h, matrix);
  }

  /// <summary>
  /// Validates each group in the chain and builds two matrices per level with
  /// PowerPointTableGeometry.Matrix: one with the group's rotation and flips, and one without them.
  /// Returns the product of the matrices without rotation, together with what
  /// OfficeMeasuredTablePreview.Orientation derives from both lists.
  /// </summary>
  private static (double[] Structural, double[] Preview) OrientedGroupTransform(System.Xml.Linq.XElement[] groups, double slideHeight)
  {
    if (groups.Length > 32) throw Unsupported("群組巢狀層級超過上限");
    var structural = new List<OfficeGroupGeometry>();
    var previews = new List<OfficeGroupGeometry>();
    double[] cumulative = [1, 0, 0, 1, 0, 0];
    foreach (var group in groups)
    {
      var transform = Transform(group);
      var bounds = Bounds(group);
      var ch = transform?.Element(A + "chOff");
      var ext = transform?.Element(A + "chExt");
      if (transform is null || bounds == default || ch is null || ext is null || !int.TryParse(Attr(transform, "rot") ?? "0", System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var rotation) || Attr(transform, "flipH") is not (null or "0" or "1" or "false" or "true") || Attr(transform, "flipV") is not (null or "0" or "1" or "false" or "true")) throw Unsupported("群組座標或方向無效");
      // grpSpPr may hold only xfrm and an effectLst with no children or attributes. Neither
      // grpSpPr nor nvGrpSpPr may carry attributes in the R namespace.
      if (group.Element(P + "grpSpPr")!.Elements().Any(n => n.Name != A + "xfrm" && (n.Name != A + "effectLst" || n.HasElements || n.HasAttributes)) || group.Elements().Where(n => n.Name == P + "grpSpPr" || n.Name == P + "nvGrpSpPr").DescendantsAndSelf().Attributes().Any(a => a.Name.Namespace == R)) throw Unsupported("群組外觀效果尚未通過續頁驗證");
      var outer = new OfficeAuthoredBox(N(transform.Element(A + "off"), "x", double.NaN) / Emu, N(transform.Element(A + "off"), "y", double.NaN) / Emu, N(transform.Element(A + "ext"), "cx", double.NaN) / Emu, N(transform.Element(A + "ext"), "cy", double.NaN) / Emu);
      var inner = new OfficeAuthoredBox(N(ch, "x", double.NaN) / Emu, N(ch, "y", double.NaN) / Emu, N(ext, "cx", double.NaN) / Emu, N(ext, "cy", double.NaN) / Emu);
      var flipH = Attr(transform, "flipH") is "1" or "true";
      var flipV = Attr(transform, "flipV") is "1" or "true";
      var matrix = PowerPointTableGeometry.Matrix(outer, inner, rotation, flipH, flipV);
      var preview = PowerPointTableGeometry.Matrix(outer, inner, 0, false, false);
      structural.Add(new(0, outer, inner, rotation, flipH, flipV, matrix));
      previews.Add(new(0, outer, inner, 0, false, false, preview));
      // The product starts from the identity matrix and multiplies in each level's matrix without
      // rotation, outermost level first.
      cumulative = OfficeMeasuredTablePreview.Multiply(cumulative, preview);
    }
    var orientation = OfficeMeasuredTablePreview.Orientation(structural.ToArray(), previews.ToArray(), slideHeight);
    return (cumulative, orientation);
  }

}
