/*
 * Builds a measured preview for one slide table. Compose prepares the table's authored and
 * normalized geometry, derives an affine page matrix through TableOrientation and TableFrame,
 * binds the original, cell and paragraph PDFs, and stacks per-cell layers into composed PDFs.
 * Multiply and Inverse do the six-element affine arithmetic. Failed checks throw, and a
 * 16,777,216-byte ceiling bounds inputs, layer stacks and outputs.
 */
using JalriZa.Core;

namespace JalriZa.Engine;

internal static class OfficeMeasuredTablePreview
{
    /// <summary>
    /// Affine order a, b, c, d, e, f maps (x, y) to (a*x + c*y + e, b*x + d*y + f), and these
    /// values are the identity.
    /// </summary>
    static readonly double[] Identity = new[] { 1d, 0d, 0d, 1d, 0d, 0d };
    /// <summary>
    /// The result applies r first, then l.
    /// </summary>
    internal static double[] Multiply(double[] l, double[] r) => new[] {
        l[0]*r[0]+l[2]*r[1], l[1]*r[0]+l[3]*r[1], l[0]*r[2]+l[2]*r[3], l[1]*r[2]+l[3]*r[3],
        l[0]*r[4]+l[2]*r[5]+l[4], l[1]*r[4]+l[3]*r[5]+l[5] };
    /// <summary>
    /// A determinant that is non-finite or under 1e-12 in magnitude throws rather than yield huge
    /// entries.
    /// </summary>
    static double[] Inverse(double[] m) {
        var d = m[0]*m[3]-m[1]*m[2];
        if (!double.IsFinite(d) || Math.Abs(d) < 1e-12) throw PowerPointTableGeometry.Invalid();
        return new[] { m[3]/d, -m[1]/d, -m[2]/d, m[0]/d, (m[2]*m[5]-m[3]*m[4])/d, (m[1]*m[4]-m[0]*m[5])/d };
    }
    /// <summary>
    /// Normalized groups must match authored ones by ID, frame and children, with no rotation or
    /// flip. The result is authored times inverse-normalized, conjugated by a y flip about height.
    /// Its columns must be unit length and orthogonal within 1e-7, so any scale or shear throws.
    /// </summary>
    internal static double[] Orientation(OfficeGroupGeometry[] authored, OfficeGroupGeometry[] normalized, double height)
    {
        if (authored.Length != normalized.Length || !double.IsFinite(height) || height is < 1 or > 14400)
            throw PowerPointTableGeometry.Invalid();
        var a = Identity; var n = Identity;
        foreach (var (av, nv) in authored.Zip(normalized))
        {
            if (av.ObjectID != nv.ObjectID || av.Frame != nv.Frame || av.Children != nv.Children || nv.Rotation != 0 ||
                nv.FlipH || nv.FlipV) throw PowerPointTableGeometry.Invalid();
            a = Multiply(a, PowerPointTableGeometry.Matrix(av.Frame, av.Children, av.Rotation, av.FlipH, av.FlipV));
            n = Multiply(n, PowerPointTableGeometry.Matrix(nv.Frame, nv.Children, 0, false, false));
        }
        var flip = new[] { 1d, 0, 0, -1, 0, height };
        var d = Multiply(flip, Multiply(Multiply(a, Inverse(n)), flip));
        if (d.Any(v => !double.IsFinite(v) || Math.Abs(v) > 1_000_000))
            throw PowerPointTableGeometry.Invalid();
        var x1=d[0]*d[0]+d[1]*d[1]; var y1=d[2]*d[2]+d[3]*d[3]; var dot=d[0]*d[2]+d[1]*d[3];
        if (Math.Abs(x1-1)>1e-7 || Math.Abs(y1-1)>1e-7 || Math.Abs(dot)>1e-7)
            throw new InvalidDataException("巢狀表格含非等比例旋轉或斜切，尚未完成原字型版面校對。");
        return d;
    }

    /// <summary>
    /// Chains text frames inward, with each group's children box serving as the next group's space,
    /// and ends with the unrotated table frame. More than 32 groups throws.
    /// </summary>
    internal static PowerPointTextFlow.TextFrame TableFrame(OfficeTableGeometry table) {
        if (table.Groups.Length > 32) throw PowerPointTableGeometry.Invalid();
        PowerPointTextFlow.TextFrame? parent = null; OfficeAuthoredBox? after = null;
        foreach (var g in table.Groups) {
             PowerPointTableGeometry.Matrix(g.Frame,g.Children,g.Rotation,g.FlipH,g.FlipV);
             parent = PowerPointTextFlow.NextTextFrame(g.Frame,g.Rotation,g.FlipH,g.FlipV,parent,after,true);
             after = g.Children;
        }
        return PowerPointTextFlow.NextTextFrame(table.Frame,0,false,false,parent,after,true);
    }
    /// <summary>
    /// Scales the authored frame matrix's columns by 1/W and 1/H, then picks the translation that
    /// sends the normalized origin (nm[4], nm[5]) to the authored origin. Example: am =
    /// [100,0,0,50,10,20] with W=100, H=50 and origin (5,5) gives [1,0,0,1,5,15], and with height
    /// 100 the flip yields [1,0,0,1,5,-15].
    /// </summary>
    internal static double[] TableOrientation(OfficeTableGeometry authored, OfficeTableGeometry normalized, double height) {
        if (authored.ObjectID != normalized.ObjectID || authored.Frame != normalized.Frame ||
            authored.Groups.Length != normalized.Groups.Length || !double.IsFinite(height) || height is < 1 or > 14400)
            throw PowerPointTableGeometry.Invalid();
        foreach (var (av, nv) in authored.Groups.Zip(normalized.Groups))
            if (av.ObjectID != nv.ObjectID || av.Frame != nv.Frame || av.Children != nv.Children ||
                nv.Rotation != 0 || nv.FlipH || nv.FlipV) throw PowerPointTableGeometry.Invalid();
        var authoredFrame = TableFrame(authored); var normalizedFrame = TableFrame(normalized);
        var am = authoredFrame.Matrix; var nm = normalizedFrame.Matrix;
        double sx=am[0]/authoredFrame.W, kx=am[1]/authoredFrame.W, ky=am[2]/authoredFrame.H, sy=am[3]/authoredFrame.H;
        var visual = new[] { sx, kx, ky, sy, am[4]-sx*nm[4]-ky*nm[5], am[5]-kx*nm[4]-sy*nm[5] };
        var flip = new[] { 1d,0,0,-1,0,height };
        var frame = Multiply(flip, Multiply(visual, flip));
        if (frame.Any(v => !double.IsFinite(v) || Math.Abs(v) > 1_000_000)) throw PowerPointTableGeometry.Invalid();
        return frame;
    }

    internal static OfficeMeasuredTablePreviewResult Compose(byte[] source, int slideIndex, uint objectID,
        byte[] originalPDF, byte[] cellPDF, byte[] paragraphPDF, CancellationToken token = default, bool bindFinal = false)
    {
        token.ThrowIfCancellationRequested();
        // The long cast keeps the sum of the four lengths from overflowing int.
        if ((long)source.Length + originalPDF.Length + cellPDF.Length + paragraphPDF.Length >
            16_777_216L) throw OfficePreviewComposition.Invalid();
        // Working on copies keeps later steps away from the caller's arrays.
        source = (byte[])source.Clone(); originalPDF = (byte[])originalPDF.Clone();
        cellPDF = (byte[])cellPDF.Clone(); paragraphPDF = (byte[])paragraphPDF.Clone();
        var baseline = PowerPointTableBaseline.Prepare(source, slideIndex, objectID, token);
        var layer = baseline.Layer;
        var geometry = PowerPointTableGeometry.Read(layer, token);
        var authored = baseline.AuthoredGeometry.Tables.Single();
        var normalized = geometry.Tables.Single();
        var plan = PowerPointIsolatedLayer.Plan(new PowerPointPreparedPreview(layer.Data,layer.SourceFingerprint,layer.PreparedFingerprint,layer.Paragraphs),0,token,new HashSet<uint>());
        var width = plan.Width; var height = plan.Height;
        var matrix = TableOrientation(authored, normalized, height);
        // Re-composes each PDF as one identity layer at the plan's width and height, so all
        // bindings read PDFs composed the same way.
        byte[] Eligible(byte[] data) => Pdfium.ComposeOfficePreview(new OfficePreviewComposition(2, width, height,
            [new OfficePreviewLayer(data, JalriZa.Core.Recovery.Hash(data), Identity, 1, 0, null)]), token).Data;
        originalPDF = Eligible(originalPDF); cellPDF=Eligible(cellPDF); paragraphPDF=Eligible(paragraphPDF);
        var sourceFingerprint = JalriZa.Core.Recovery.Hash(originalPDF);
        var binding = OfficeCellBinding.Bind(layer,PowerPointCellProof.Prepare(layer,token),originalPDF,cellPDF,token);
        var paragraphProof = PowerPointParagraphProof.Prepare(layer,token);
        var paragraphBinding = OfficeParagraphBinding.Bind(paragraphProof,layer.LayerFingerprint,originalPDF,paragraphPDF,token);
        var inventory = Pdfium.ReadOfficePreviewTextBlocks(originalPDF, sourceFingerprint, token, false);
        var used = new HashSet<int>(); var placements = new List<OfficeTableTextPlacement>();
        double mirror = matrix[0]*matrix[3]-matrix[1]*matrix[2] < 0 ? -1 : 1;
        foreach (var cell in binding.Cells) {
            token.ThrowIfCancellationRequested();
            // All is true on an empty sequence, so a cell with no matching paragraph is skipped,
            // just like a cell whose paragraphs touched no block.
            if (paragraphBinding.Paragraphs.Where(p => cell.SourceKeys.Contains(p.SourceKey)).All(p => p.TouchedBlockIDs.Length == 0)) continue;
            var ids = geometry.SelectCellBlocks(paragraphBinding, objectID, cell.Row, cell.Column);
            // A block claimed by two cells throws.
            if (ids.Any(id => !used.Add(id))) throw PowerPointTableGeometry.Invalid();
            var centerX = cell.Points.Average(p => p.X); var centerY = cell.Points.Average(p => p.Y);
            var visualA=matrix[0]*mirror; var visualB=matrix[1]*mirror;
            // When matrix reflects, negating its first column gives a positive determinant, and
            // the translation keeps the cell center where matrix sends it. Example: matrix
            // [-1,0,0,1,200,0] with center (50,10) gives [1,0,0,1,100,0], and both send (50,10) to
            // (150,10).
            var centered = new[] { visualA, visualB, matrix[2], matrix[3],
                matrix[0]*centerX+matrix[2]*centerY+matrix[4]-visualA*centerX-matrix[2]*centerY,
                matrix[1]*centerX+matrix[3]*centerY+matrix[5]-visualB*centerX-matrix[3]*centerY };
            placements.Add(new OfficeTableTextPlacement(cell.Row,cell.Column,cell.SourceKeys,ids,new OfficePaintPoint(centerX,centerY),centered));
        }
        // The claimed IDs must equal the original's glyph-bearing block IDs, so each such block
        // lands in exactly one cell.
        if (!used.SetEquals(inventory.Blocks.Where(b=>b.Glyphs.Length!=0).Select(b=>b.ID)))
            throw PowerPointTableGeometry.Invalid();
        OfficePreviewCompositionResult ComposePart(byte[] donor, Func<OfficeTableTextPlacement,int[]> select) {
            var donorFingerprint = JalriZa.Core.Recovery.Hash(donor);
            var layers = new List<OfficePreviewLayer>{new(donor,donorFingerprint,matrix,0,1,null)};
            long total = donor.Length;
            foreach (var p in placements) {
                token.ThrowIfCancellationRequested();
                // At 32 layers, or when another donor copy would pass the cap, the stack is
                // flattened into one identity-matrix layer and the byte count restarts from that
                // layer's size.
                if (layers.Count == 32 || total+donor.Length > 16_777_216L) {
                    var composed = Pdfium.ComposeOfficePreview(new OfficePreviewComposition(OfficePreviewComposition.VersionFor(layers),width,height,layers.ToArray()),token);
                    layers=new List<OfficePreviewLayer>{new(composed.Data,composed.Fingerprint,Identity,0,0,null)}; total=composed.Data.Length;
                }
                if (total+donor.Length > 16_777_216L) throw OfficePreviewComposition.Invalid();
                layers.Add(new(donor,donorFingerprint,p.Matrix,0,2,select(p))); total+=donor.Length;
            }
            return Pdfium.ComposeOfficePreview(new OfficePreviewComposition(OfficePreviewComposition.VersionFor(layers),width,height,layers.ToArray()),token);
        }
        var compositionResult = ComposePart(originalPDF,p=>p.BlockIDs);
        byte[]? markedPaint = null; OfficeParagraphBindingResult? markedParagraphBinding = null;
        // Binds the paragraph PDF against itself, composes it with per-cell blocks chosen from
        // that binding, then binds the main composition against that marked paint.
        if (bindFinal) {
            var markedBinding = OfficeParagraphBinding.Bind(paragraphProof,layer.LayerFingerprint,paragraphPDF,paragraphPDF,token);
            markedPaint = ComposePart(paragraphPDF,p=>geometry.SelectCellBlocks(markedBinding,objectID,p.Row,p.Column)).Data;
            markedParagraphBinding = OfficeParagraphBinding.Bind(paragraphProof,layer.LayerFingerprint,compositionResult.Data,markedPaint,token);
        }
        if ((long)originalPDF.Length+compositionResult.Data.Length+(markedPaint?.Length??0) > 16_777_216L)
            throw OfficePreviewComposition.Invalid();
        // Version 2 marks a result that carries the final binding.
        return new OfficeMeasuredTablePreviewResult(bindFinal ? 2 : 1,baseline.SourceFingerprint,layer.LayerFingerprint,sourceFingerprint,originalPDF,width,height,matrix,placements.ToArray(),
            compositionResult,markedParagraphBinding,markedPaint);
    }
}
