/*
 * Checks native PDF table extraction results against the caller's table selection. Run sends a
 * pdf-native-table request to a worker, and Execute is the worker-side handler that calls the OCR
 * extractor. Both hash the source PDF before and after extraction and then pass the result through
 * Validate. A file changed mid-run, or a result for another page, table or fingerprint, is
 * rejected.
 */
using JalriZa.Core;

namespace JalriZa.Engine;

public static class NativePdfTableProcess
{
    /// <summary>
    /// The length is checked before reading, so files over 128 MiB are refused without loading
    /// them. Otherwise the whole file is hashed and compared with the selection's fingerprint.
    /// </summary>
    private static void Unchanged(string source, NativePdfTableSelection selection,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested(); selection.Validate();
        var file = new FileInfo(source);
        if (!file.Exists || file.Length > 128L * 1024 * 1024 ||
            Recovery.Hash(File.ReadAllBytes(source)) != selection.Fingerprint)
            throw new InvalidDataException("PDF來源已變更或過大，請重新選取表格。");
    }

    public static void Validate(NativePdfTableSelection selection,
        PdfTableGridResult result, CancellationToken token = default)
    {
        selection.Validate();
        result.Table.Validate(token);
        // The result must name exactly the selected page and table, and Sources must hold one
        // entry per cell so the Zip below pairs them one to one.
        if (result.SourcePageCount is not (>= 1 and <= 5000) || selection.Page >= result.SourcePageCount ||
            result.Table.Format != "pdf" ||
            result.Table.SourceFingerprint != selection.Fingerprint ||
            result.Table.Part != $"pages/{selection.Page}" ||
            !result.Table.Pages.SequenceEqual([selection.Page]) ||
            result.Table.SourceIndex != selection.Page ||
            result.Table.TableIndex != selection.TableIndex ||
            result.Sources.Length != result.Table.Cells.Length ||
            !result.Table.Notes.Contains("visual-occlusion-not-verified"))
            throw new InvalidDataException("PDF表格回應與來源不符，未採用結果。");
        // The provenance check decides whether the cells came from OCR, which sets the fragment
        // prefix required below.
        var producedByOcr = PdfTableProvenance.Validate(result.Table, result.Sources);
        foreach (var (cell, source) in result.Table.Cells.Zip(result.Sources))
            if (source.Glyphs != null)
                PdfTableTextGeometry.Validate(source.Glyphs, cell.Text, source.Bounds, token);
        var fragments = new HashSet<string>(StringComparer.Ordinal);
        // Bounds are normalized x, y, width, height, and a missing region means the whole page.
        // The 0.0005 tolerance absorbs rounding: with region x 0.2, a cell at x 0.1996 passes and
        // one at 0.1994 fails.
        var region = selection.Region ?? [0, 0, 1, 1];
        foreach (var source in result.Sources)
        {
            token.ThrowIfCancellationRequested();
            var b = source.Bounds;
            if (b.Length != 4 || b.Any(x => !double.IsFinite(x) || x < 0 || x > 1) ||
                b[2] <= 0 || b[3] <= 0 || b[0] + b[2] > 1.0005 || b[1] + b[3] > 1.0005 ||
                b[0] < region[0] - 0.0005 || b[1] < region[1] - 0.0005 ||
                b[0] + b[2] > region[0] + region[2] + 0.0005 ||
                b[1] + b[3] > region[1] + region[3] + 0.0005)
                throw new InvalidDataException("PDF表格來源座標不符。");
            // Fragment ids must be unique across all sources, not only within one cell, and at
            // most 128 UTF-8 bytes long.
            foreach (var id in source.FragmentIDs)
                if (!id.StartsWith(producedByOcr ? "ocr:" : "pdfium:",
                    StringComparison.Ordinal) ||
                    System.Text.Encoding.UTF8.GetByteCount(id) > 128 ||
                    !fragments.Add(id))
                    throw new InvalidDataException("PDF表格來源片段不符。");
        }
    }

    public static async Task<PdfTableGridResult> Run(WorkerClient worker, string source,
        NativePdfTableSelection selection, CancellationToken token = default,
        TimeSpan? timeout = null, TimeSpan? inactivityTimeout = null,
        Action<WorkerProgress>? progress = null, Settings? settings = null)
    {
        Unchanged(source, selection, token);
        // Timeouts default to three minutes overall and two minutes without activity.
        var result = await worker.Request<PdfTableGridResult>(new WorkerRequest(
            "pdf-native-table", source, selection.Page, settings, null, null, 1600,
            null, null, null, null, null, null, null, null, null,
            false, null, null, null, null, null, null, null, null, null, false,
            null, null, null, null, null, null, null, null, null, null,
            null, null, null, null, null, null, null, null, null,
            false, null, null, null, null, null, null, null, null, null, true,
            null, null, null, null, null, NativeTable: selection,
            null, null, null, null, null, null, false),
            token, progress, timeout ?? TimeSpan.FromMinutes(3),
            inactivityTimeout ?? TimeSpan.FromMinutes(2));
        // Rehashing after the worker returns catches a source edited while extraction ran.
        Unchanged(source, selection, token);
        Validate(selection, result, token);
        return result;
    }

    public static async Task<PdfTableGridResult> Execute(WorkerRequest request,
        CancellationToken token)
    {
        var selection = request.NativeTable ?? throw new InvalidDataException("缺少PDF表格範圍。");
        if (request.Page != selection.Page)
            throw new InvalidDataException("PDF表格頁面不符。");
        Unchanged(request.Source, selection, token);
        // Progress is written as 0 of 1 before extraction, and as 1 of 1 only after validation
        // succeeds.
        if (request.ProgressFile != null)
            LocalStore.Write(request.ProgressFile,
                new WorkerProgress("正在讀取PDF表格…", 0, 1, 0));
        var result = await PdfTableOcrWorker.Extract(request, selection, token);
        Unchanged(request.Source, selection, token);
        Validate(selection, result, token);
        if (request.ProgressFile != null)
            LocalStore.Write(request.ProgressFile,
                new WorkerProgress("PDF表格讀取完成，請檢查結構。", 1, 1, 0));
        return result;
    }
}
