using JalriZa.Core;

namespace JalriZa.Engine;

public static class PdfTableOcrWorker
{
    public static async Task<PdfTableGridResult> Extract(
        WorkerRequest request,
        NativePdfTableSelection selection,
        CancellationToken token)
    {
        // When the request carries no settings, the stored settings are loaded instead, and they
        // are validated before any PDF work starts.
        var settings = request.Settings ?? new LocalStore().LoadSettings();
        settings.Validate();
        token.ThrowIfCancellationRequested();
        // The native, text-based table extraction is tried first. Its InvalidDataException is
        // swallowed only when OCR is enabled and the OCR mode is not "text", so control falls
        // through to the scanned-image path; in every other case the exception propagates.
        try { return Pdfium.NativeTable(request.Source, selection.Page, token, selection.Region, selection.TableIndex); }
        catch (InvalidDataException) when (settings.UseOcr && settings.OcrMode != "text") { }
        // Maps a 0–1 fraction onto a 0–1000 scale, so .15 is written as 150 of 1000. Nothing is
        // written when the request has no progress file.
        void progress(string message, double value)
        {
            if (request.ProgressFile != null)
                LocalStore.Write(request.ProgressFile,
                    new WorkerProgress(message, (long)Math.Round(value * 1000), 1000, 0));
        }
        progress("準備掃描表格影像…", .05);
        var (image, dpi) = Pdfium.ScannedTablePage(request.Source, selection.Page, token);
        (PdfTableRule[] Rows, PdfTableRule[] Columns) rules = RasterPdfTableRules.Detect(image, token);
        (PdfTableRule[] Rows, PdfTableRule[] Columns) selected = PdfTableGrid.SelectRules(rules.Rows, rules.Columns, selection.Region, token);
        // The grid is built only from the detected rules, with no text fragments. This gives the
        // cell count, and the 1000-cell limit is checked before any OCR model is prepared.
        var limited = PdfTableGrid.Extract(
            selection.Fingerprint, selection.Page, selected.Rows, selected.Columns,
            Array.Empty<PdfTableFragment>(), selection.TableIndex, .0005, token);
        if (limited.Sources.Length > 1_000)
            throw new InvalidDataException("掃描表格超過1000個儲存格，請縮小範圍分批處理。");
        // Model preparation progress fills the range .05 to .15; for example, 3 of 6 steps gives
        // .05 + .10 × .5 = .10. A total of zero stays at .05. The settings passed in force OCR on,
        // turn Qwen off and set audit mode to "rules".
        settings = await new Models(new LocalStore()).Prepare((message, current, total) =>
            progress("準備本機OCR模型：" + message, .05 + (total > 0 ? .10 * Math.Clamp(current / (double)total, 0, 1) : 0)),
            token, settings with { UseOcr = true, UseQwen = false, AuditMode = "rules" });
        token.ThrowIfCancellationRequested();
        using var engine = new PaddleOcr(settings);
        progress("辨識掃描表格儲存格…", .15);
        // The timeout is capped at 120 seconds. Cell progress spans .15 to .95; for example, 50 of
        // 100 cells gives .15 + .80 × .5 = .55.
        var result = RasterPdfTableOcr.Extract(
            image, selection.Fingerprint, selection.Page, dpi,
            (crop, page) => engine.Recognize(crop, page), selection.TableIndex,
            selection.Region, Math.Min(120, settings.PageTimeoutSeconds), token,
            (done, total) => progress($"辨識儲存格 {done}／{total}", .15 + .80 * done / total));
        // The OCR engine, the language ("multilingual" when unset) and the model family are
        // appended to the table's existing notes.
        return result with
        {
            Table = result.Table with
            {
                Notes =
                [
                    ..result.Table.Notes,
                    "ocr-engine:paddle",
                    "ocr-language:" + (settings.OcrLanguage ?? "multilingual"),
                    "ocr-model-family:" + Models.RecognizerFamily(
                        settings.OcrFamily, settings.OcrLanguage)
                ]
            }
        };
    }
}
