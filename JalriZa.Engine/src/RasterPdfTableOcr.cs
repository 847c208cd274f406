/*
 * Extracts one table from a scanned page raster by finding ruling lines in the pixels, cropping
 * each resulting cell and passing each crop to the caller's recognizer. Rules are detected and
 * narrowed to the optional region. PdfTableGrid.Extract then runs twice on the same rules: first
 * with no text to get cell bounds, then with the recognized lines mapped back to page coordinates.
 * One stopwatch and the token are checked between steps, so an overrun or cancel throws rather
 * than returning part of a table.
 */
using System.Diagnostics;
using JalriZa.Core;

namespace JalriZa.Engine;

/// <summary>Explicit OCR extraction for opaque scanned PDFs.</summary>
public static class RasterPdfTableOcr
{
    /// <summary>Recognizes a supplied page raster with ruling-constrained cells. Invalid/late OCR output fails closed.</summary>
    public static PdfTableGridResult Extract(Raster image, string fingerprint, int page, int pageCount,
        Func<Raster, int, IReadOnlyList<TextLine>> recognize, int tableIndex = 0,
        double[]? region = null, double budgetSeconds = 120, CancellationToken token = default,
        Action<int, int>? progress = null)
    {
        token.ThrowIfCancellationRequested();
        // Rejects bad input before any work: pageCount 1–5000, page inside it, tableIndex 0–999, a
        // 64-character lowercase hexadecimal fingerprint, and a finite budget above 0 and at most
        // 180 seconds.
        if (pageCount is < 1 or > 5000 || page < 0 || page >= pageCount || tableIndex is < 0 or >= 1000 ||
            fingerprint == null || fingerprint.Length != 64 || fingerprint.Any(c => c is (< '0' or > '9') and (< 'a' or > 'f')) ||
            recognize == null || !double.IsFinite(budgetSeconds) || budgetSeconds <= 0 || budgetSeconds > 180)
            throw new InvalidDataException("掃描表格來源或處理時間設定無效。");
        var clock = Stopwatch.StartNew();
        // Time is measured from the start of the call, so a slow recognizer is caught only after
        // it returns.
        void Check()
        {
            token.ThrowIfCancellationRequested();
            if (clock.Elapsed.TotalSeconds >= budgetSeconds) throw new TimeoutException("掃描表格OCR超過處理時間，請縮小範圍後重試；未採用不完整結果。");
        }
        var (verticals, horizontals) = RasterPdfTableRules.Detect(image, token);
        (PdfTableRule[] verticals, PdfTableRule[] horizontals) rules = PdfTableGrid.SelectRules(verticals, horizontals, region, token);
        // This pass supplies cell geometry only; its Sources bounds are fractions of the page,
        // which the loop scales by the raster size.
        var geometry = PdfTableGrid.Extract(fingerprint, page, rules.verticals, rules.horizontals, Array.Empty<PdfTableFragment>(),
            tableIndex, .0005, token);
        if (geometry.Sources.Length > 1000) throw new InvalidDataException("掃描表格超過1000個儲存格，請縮小範圍分批處理。");
        var fragments = new List<PdfTableFragment>();
        var textUnits = 0;
        const int maxTextUnits = 4_000_000, maxFragments = 100_000;
        for (var cell = 0; cell < geometry.Sources.Length; cell++)
        {
            Check();
            progress?.Invoke(cell, geometry.Sources.Length);
            var b = geometry.Sources[cell].Bounds;
            // Left and top round up while right and bottom round down, so the crop stays inside
            // the cell: with Width 1000 and bounds 0.1 and 0.25, x=100, right=350 and w=250.
            var x = (int)Math.Ceiling(b[0] * image.Width);
            var y = (int)Math.Ceiling(b[1] * image.Height);
            var right = (int)Math.Floor((b[0] + b[2]) * image.Width);
            var bottom = (int)Math.Floor((b[1] + b[3]) * image.Height);
            var w = right - x;
            var h = bottom - y;
            if (w < 2 || h < 2) throw new InvalidDataException("掃描表格儲存格太小，請提高掃描解析度。");
            var bgra = new byte[w * h * 4];
            for (var row = 0; row < h; row++)
            {
                Check();
                Buffer.BlockCopy(image.Bgra, ((y + row) * image.Width + x) * 4, bgra, row * w * 4, w * 4);
            }
            var crop = new Raster(w, h, bgra, image.PageWidth * w / image.Width, image.PageHeight * h / image.Height);
            var lines = recognize(crop, page);
            Check();
            if (lines == null || lines.Count > 1000) throw new InvalidDataException("掃描儲存格OCR回應過多，未採用結果。");
            for (var i = 0; i < lines.Count; i++)
            {
                var line = lines[i];
                // Line bounds must be fractions of the crop, reaching at most 1 plus a small
                // tolerance; a missing confidence is accepted, but a present one must lie in 0–1.
                if (line == null || line.Text == null || line.Bounds == null || !line.Bounds.Valid ||
                    line.Bounds.X + line.Bounds.Width > 1.000001 || line.Bounds.Y + line.Bounds.Height > 1.000001 ||
                    line.Confidence is { } confidence && (!double.IsFinite(confidence) ||
                        confidence is < 0 or > 1) || line.Text.Length > 32767)
                    throw new InvalidDataException("掃描表格OCR文字或座標無效，未猜測儲存格。");
                // Blank lines are skipped but still use up an index, so fragment ids within a cell
                // can have gaps.
                if (string.IsNullOrWhiteSpace(line.Text)) continue;
                textUnits += line.Text.Length;
                if (textUnits > maxTextUnits || fragments.Count >= maxFragments)
                    throw new InvalidDataException("掃描表格OCR回應超過處理上限。");
                // Maps crop fractions back to page fractions: with x=100, w=250 and Width 1000, a
                // line at X=0.5 starts at (100+125)/1000=0.225.
                fragments.Add(new PdfTableFragment($"ocr:{cell}:{i}", line.Text,
                    new[]
                    {
                        (x + line.Bounds.X * w) / image.Width, (y + line.Bounds.Y * h) / image.Height,
                        line.Bounds.Width * w / image.Width, line.Bounds.Height * h / image.Height
                    }));
            }
        }
        Check();
        // Assignment uses only already-detected cell geometry and recognized fragments. Synthetic
        // text glyphs are deliberately withheld: an OCR rectangle never proves a selectable glyph.
        var result = PdfTableGrid.Extract(fingerprint, page, rules.verticals, rules.horizontals, fragments.ToArray(),
            tableIndex, .0005, token);
        var notes = result.Table.Notes.Concat(new[] {
            "raster-rules", "ocr-text-unverified", "estimated-source-geometry", "visual-occlusion-not-verified" }).ToArray();
        var table = result.Table with { Notes = notes };
        var sources = result.Sources.Select(s => s with { Glyphs = null }).ToArray();
        // The loop reports only the index before each cell, so completion is reported here as
        // count of count.
        progress?.Invoke(geometry.Sources.Length, geometry.Sources.Length);
        Check();
        return new PdfTableGridResult(table, sources, pageCount);
    }
}
