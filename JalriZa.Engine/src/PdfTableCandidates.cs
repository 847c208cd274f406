/*
 * Finds candidate table regions on one PDF page from ruling lines. Rules are grouped into
 * connected components, and each component's bounding box goes through grid selection and
 * extraction; the components that survive become candidates. Raster candidates are then merged
 * with native ones. Execute checks the request against its stored selection and verifies the file
 * hash both before and after discovery.
 */
using JalriZa.Core;
using SkiaSharp;

namespace JalriZa.Engine;

public static class PdfTableCandidates
{
    /// <summary>
    /// Union-find over horizontal rules followed by vertical ones, so an index below h means
    /// horizontal. Parallel rules join when their positions lie within .0005 and their spans
    /// overlap. A horizontal and a vertical rule join when each one's position falls inside the
    /// other's span, so they touch or cross. The root is always the smaller index. Either side of a
    /// returned pair may be empty.
    /// </summary>
    internal static (PdfTableRule[] H, PdfTableRule[] V)[] ConnectedRules(PdfTableRule[] horizontal, PdfTableRule[] vertical, CancellationToken token = default)
    {
        // More than 4096 rules in total are rejected, which keeps the pairwise loop under about
        // 8.4 million comparisons. Every coordinate must be finite and within 0..1, and each rule
        // must be longer than .0005.
        if (horizontal == null || vertical == null || horizontal.Length + vertical.Length > 4096) throw new InvalidDataException("本頁格線過多或無效，請手動畫框。"); var rules = horizontal.Concat(vertical).ToArray(); int n = rules.Length, h = horizontal.Length; foreach (var rule in rules) if (rule == null || new[] { rule.Position, rule.Start, rule.End }.Any(v => !double.IsFinite(v) || v < 0 || v > 1) || rule.End - rule.Start <= .0005) throw new InvalidDataException("本頁格線無效。");
        int[] parent = Enumerable.Range(0, n).ToArray(); int find(int v) { for (; parent[v] != v; v = parent[v]) ; return v; } for (int i = 0; i < n; i++) { token.ThrowIfCancellationRequested(); for (int j = i + 1; j < n; j++) { var a = rules[i]; var b = rules[j]; bool connected = i < h == j < h ? Math.Abs(a.Position - b.Position) <= .0005 && Math.Min(a.End, b.End) >= Math.Max(a.Start, b.Start) - .0005 : b.Position >= a.Start - .0005 && b.Position <= a.End + .0005 && a.Position >= b.Start - .0005 && a.Position <= b.End + .0005; if (connected) { int ra = find(i), rb = find(j); parent[Math.Max(ra, rb)] = Math.Min(ra, rb); } } }
        return Enumerable.Range(0, n).GroupBy(find).Select(group => (group.Where(i => i < h).Select(i => rules[i]).ToArray(), group.Where(i => i >= h).Select(i => rules[i]).ToArray())).ToArray();
    }

    public static PdfTableCandidate[] Regions(PdfTableRule[] horizontal, PdfTableRule[] vertical, CancellationToken token = default)
    {
        var all = new List<PdfTableCandidate>();
        foreach (var component in ConnectedRules(horizontal, vertical, token))
        {
            token.ThrowIfCancellationRequested();
            var rowRules = component.H;
            var columnRules = component.V;
            if (rowRules.Length < 2 || columnRules.Length < 2) continue;
            // The region is the union of both sets' extents: horizontal rules give x from their
            // spans and y from their positions, and vertical rules the reverse. For example, rows
            // at y 0.2 and 0.6 spanning 0.1–0.9 give region [0.1, 0.2, 0.8, 0.4].
            double x0 = Math.Min(rowRules.Min(r => r.Start), columnRules.Min(r => r.Position)), y0 = Math.Min(columnRules.Min(r => r.Start), rowRules.Min(r => r.Position));
            double x1 = Math.Max(rowRules.Max(r => r.End), columnRules.Max(r => r.Position)), y1 = Math.Max(columnRules.Max(r => r.End), rowRules.Max(r => r.Position));
            var region = new[] { x0, y0, x1 - x0, y1 - y0 };
            try {
                // Rules are selected from the full lists within the region. Extraction uses no
                // text, so it only yields the row and column layout. An invalid grid, or one with
                // fewer than two cells, skips the component.
                var grid = PdfTableGrid.SelectRules(horizontal, vertical, region, token);
                var selectedRows = grid.Horizontal;
                var selectedColumns = grid.Vertical;
                var tableEngine = PdfTableGrid.Extract(new string('0', 64), 0, selectedRows, selectedColumns, Array.Empty<PdfTableFragment>(), 0, .0005, token);
                if (tableEngine.Table.Cells.Length < 2) continue;
                var candidate = new PdfTableCandidate(region, tableEngine.Table.Rows, tableEngine.Table.Columns);
                candidate.Validate(); all.Add(candidate);
            } catch (OperationCanceledException) { throw; } catch (InvalidDataException) { continue; }
        }
        if (all.Count > 64) throw new InvalidDataException("本頁表格建議過多，請手動畫框。");
        return all.OrderBy(c => c.Region[1]).ThenBy(c => c.Region[0]).ToArray();
    }

    public static PdfTableCandidate[] Merging(PdfTableCandidate[] native, PdfTableCandidate[] raster, CancellationToken token = default)
    {
        foreach (var c in native.Concat(raster)) c.Validate();
        var all = native.ToList();
        // A raster candidate is added only if it overlaps no listed candidate by more than .0005
        // on both axes. Raster candidates already accepted count too.
        foreach (var c in raster) { token.ThrowIfCancellationRequested(); if (!all.Any(a => Math.Min(a.Region[0]+a.Region[2],c.Region[0]+c.Region[2])-Math.Max(a.Region[0],c.Region[0])>.0005 && Math.Min(a.Region[1]+a.Region[3],c.Region[1]+c.Region[3])-Math.Max(a.Region[1],c.Region[1])>.0005)) all.Add(c with { Method="raster-rules" }); }
        if (all.Count > 64) throw new InvalidDataException("本頁表格建議過多，請手動畫框。");
        return all.OrderBy(c=>c.Region[1]).ThenBy(c=>c.Region[0]).ToArray();
    }

    public static PdfTableCandidatePage Discover(string source, int page, CancellationToken token = default)
    {
        var native = Array.Empty<PdfTableCandidate>();
        // Invalid native data leaves only the raster candidates.
        try { native = Pdfium.NativeTableCandidates(source, page, token).Candidates; } catch (InvalidDataException) { }
        var (image, count) = Pdfium.ScannedTablePage(source, page, token);
        (PdfTableRule[] Horizontal, PdfTableRule[] Vertical) rule = RasterPdfTableRules.Detect(image, token); var candidates = Merging(native, Regions(rule.Horizontal, rule.Vertical, token), token);
        var output = new PdfTableCandidatePage(Recovery.Hash(File.ReadAllBytes(source)), page, count, candidates);
        output.Validate(new NativePdfTableSelection(output.Fingerprint, page));
        return output;
    }

    public static PdfTableCandidatePage Execute(WorkerRequest request, CancellationToken token)
    {
        var pick = request.NativeTable ?? throw new InvalidDataException("缺少PDF表格建議來源。");
        // Called before and after discovery, so a file that changes mid-run is rejected.
        void Unchanged()
        {
            token.ThrowIfCancellationRequested(); var info = new FileInfo(request.Source);
            if (!info.Exists || info.Length > 128L * 1024 * 1024 || Recovery.Hash(File.ReadAllBytes(request.Source)) != pick.Fingerprint) throw new InvalidDataException("PDF來源已變更或過大。");
        }
        pick.Validate();
        if (request.Page != pick.Page || !Path.GetExtension(request.Source).Equals(".pdf", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("PDF表格建議頁碼無效。");
        Unchanged();
        var candidates = Discover(request.Source, pick.Page, token);
        Unchanged();
        candidates.Validate(pick);
        return candidates;
    }
}
