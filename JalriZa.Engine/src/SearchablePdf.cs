/*
 * Builds a new text-searchable PDF from page images rather than from the source PDF's content.
 * Every entry point funnels into Write, and they differ only in where text comes from and whether
 * a Job is snapshotted and validated first. Write renders each arranged page at 2400 DPI, gets
 * text lines, drops lines that touch enabled masks, and writes the image and remaining text to a
 * hidden staging file. It then reads the file back with PDFium and compares page count and
 * per-page characters, rechecks the source fingerprint and arrangement, and only then moves the
 * file to its destination; a finally block deletes anything left behind.
 */
using System.Security.Cryptography;
using System.Text;
using JalriZa.Core;

namespace JalriZa.Engine;

/// <summary>
/// 產生以去識別化點陣影像為視覺來源的文字可搜尋 PDF。
///
/// 本類別刻意不複製原 PDF 的內容串流或物件，而是自像素輸出建立新的可搜尋 PDF，
/// 以 OCR 取得的詞跨度保留文字；與遮蔽範圍重疊的文字一律略去。
///
/// 任一步驟失敗都會刪除未完成檔案；完整驗證後才將全新檔案移至使用者選擇的目的地。
/// 視覺列使用固定的 2400 DPI。
/// </summary>
public static class SearchablePdf
{
    /// <summary>封存前端直接執行本機 OCR。</summary>
    public static Task<SearchablePdfResult> Archive(string source, string fingerprint,
        Func<Raster, int, List<TextLine>> recognize, string? destination = null,
        Action<int, int>? progress = null, CancellationToken token = default) => Write(source, fingerprint, null,
        (r, p) => Task.FromResult(recognize(r, p)), destination, progress, null, token, null);

    /// <summary>讀取傳入工作檔中的每頁遮蔽狀態，不接受另一個檔案用以交換範圍。</summary>
    public static Task<SearchablePdfResult> ExportRedacted(Job job,
        Func<Raster, int, List<TextLine>> recognize, string? destination = null,
        Action<int, int>? progress = null, CancellationToken token = default,
        PDFWorkspaceSelection? selection = null)
    {
        // 由 API/工作階段管理呼叫時重新套用遮蔽契約；即使上層已驗證，也不以傳入物件為可信快照。
        Job snapshot = Json.Decode<Job>(Json.Encode(job));
        // Validation runs on the JSON round-trip copy, so Write uses exactly the state that passed
        // ValidateExport even if the caller's Job changes during the export.
        snapshot.ValidateExport();
        return Write(snapshot.Source, snapshot.Fingerprint, snapshot,
            (r, p) => Task.FromResult(recognize(r, p)), destination, progress, null, token, selection);
    }

    /// <summary>
    /// 以指定的辨識函式建立可搜尋 PDF。傳入工作紀錄時先複製並驗證，
    /// 且其來源與指紋必須與本次輸入相符。
    /// </summary>
    public static Task<SearchablePdfResult> Convert(string source, string fingerprint, Job? job,
        Func<Raster, int, Task<List<TextLine>>> recognize, string destination, Action<int, int>? progress,
        Action<int, int>? verification, CancellationToken token,
        PDFWorkspaceSelection? selection = null)
    {
        // A null job means a plain conversion with no masks and no page arrangement beyond the
        // source order.
        Job? snapshot = job == null ? null : Json.Decode<Job>(Json.Encode(job));
        snapshot?.ValidateExport();
        // Refuses a job whose masks belong to another file or another version of this file.
        if (snapshot != null && (snapshot.Fingerprint != fingerprint || snapshot.Source != source))
            throw new InvalidDataException("工作紀錄與 PDF 不符。");
        return Write(source, fingerprint, snapshot, recognize,
            destination, progress, verification, token, selection);
    }

    /// <summary>
    /// 由已清理的 Office 版面 PDF 建立可搜尋 PDF；文字取自版面本身，
    /// 授權則以傳入的原始輸入資訊檢查。
    /// </summary>
    internal static async Task<SearchablePdfResult> FromSanitizedOffice(string layout,
        DocumentInfo licensedInput, string destination, Func<Task>? beforePublish,
        CancellationToken token)
    {
        string source = layout;
        // The expected fingerprint is taken from the layout file itself, so the checks in Write
        // only detect the layout changing while the export runs.
        string fingerprint = await LocalStore.Fingerprint(layout, token);
        return await Write(source, fingerprint, null,
            (r, p) => Task.FromResult(OfficePdfExport.Words(layout, p, r)), destination,
            null, null, token, null, licensedInput, beforePublish);
    }

    /// <summary>
    /// Shared pipeline. It takes text from recognize, gets pages from the job's arrangement or the
    /// source order, and publishes only after read-back verification succeeds.
    /// </summary>
    private static async Task<SearchablePdfResult> Write(string source, string fingerprint,
        Job? job, Func<Raster, int, Task<List<TextLine>>> recognize, string? destination,
        Action<int, int>? progress, Action<int, int>? verification, CancellationToken token,
        PDFWorkspaceSelection? selection, DocumentInfo? officeInput = null,
        Func<Task>? beforePublish = null)
    {
        token.ThrowIfCancellationRequested();
        // Only .pdf sources are checked here; every source is checked again just before
        // publishing.
        if (Path.GetExtension(source).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            if (await LocalStore.Fingerprint(source, token) != fingerprint)
                throw new InvalidDataException("請重新開啟未變動的 PDF 原檔。");
        DocumentInfo info = Pdfium.Info(source);
        Licensing verified = new(new LocalStore());
        // Licensing uses the original Office input when given, otherwise the rendered PDF's own
        // info.
        verified.Require(officeInput ?? info);
        // Job page numbers must be exactly 0..n-1 in order; a 3-page PDF needs [0,1,2].
        if (job != null && (job.Pages.Count != info.Pages || !job.Pages.Select(p => p.Number)
            .SequenceEqual(Enumerable.Range(0, info.Pages))))
        {
            throw new InvalidDataException("工作頁碼與 PDF 不符。");
        }
        if (selection != null && job == null)
        {
            throw new InvalidDataException("選頁匯出需有遮蔽工作紀錄。");
        }

        // 未載入文件者保留連續來源；已載入文件的頁碼集合在呼叫執行緒先驗證和展開。
        RedactedPageArrangement? proof = job == null ? null : new(job, selection);
        // Without a job each source page maps to one output page with no rotation, copy or blank.
        PdfPageArrangementItem[] pages = proof?.Pages ?? Enumerable.Range(0, info.Pages)
            .Select(p => new PdfPageArrangementItem(p, 0, null, null)).ToArray();
        string output = Path.GetFullPath(destination ?? Documents.OutputName(source,
            job == null ? "_原文_可搜尋" : "_去識別化_可搜尋",
            ".pdf"));
        // Path.GetFullPath normalises both paths before comparing, and existing files or folders
        // are rejected.
        if (output.Equals(Path.GetFullPath(source), StringComparison.OrdinalIgnoreCase) ||
            File.Exists(output) || Directory.Exists(output))
            throw new IOException("請選擇新檔名，不覆寫原檔或既有檔案。");
        // 一般輸出的暫存檔與目的地同資料夾，最後只需同一檔案系統內的搬移；
        // Office 轉檔的暫存檔則放在版面來源旁。
        string staging = Path.Combine(officeInput == null
            ? Path.GetDirectoryName(output)! : Path.GetDirectoryName(source)!,
            $".searchable-{Guid.NewGuid():N}.pdf");
        // Lists pages that ended with no text: 1-based source numbers, or the negative value
        // unchanged for pages without a source page.
        List<int> failed = [];
        int omitted = 0;
        long text = 0;
        // One character histogram per output page, in output order. Verification compares the
        // read-back text against these.
        List<Dictionary<int, int>> expected = [];
        try
        {
            // CreateNew fails rather than reusing an existing staging name. On Unix only the owner
            // can read or write the file.
            await using (FileStream draft = new(staging, new FileStreamOptions
            {
                Mode = FileMode.CreateNew,
                Access = FileAccess.Write,
                Share = FileShare.None,
                UnixCreateMode = OperatingSystem.IsWindows()
                    ? null : UnixFileMode.UserRead | UnixFileMode.UserWrite
            }))
            using (RasterPdf output_pdf = new(draft, true))
            {
                foreach (PdfPageArrangementItem item in pages)
                {
                    int source_page = item.SourcePage;
                    token.ThrowIfCancellationRequested();
                    progress?.Invoke(expected.Count, pages.Length);
                    if (item.Blank is not BlankPageSize blank)
                    {
                        // Copied pages render from the arrangement's copies. Otherwise the job's
                        // redacted preview is used, or the plain PDFium render when there is no
                        // job.
                        Raster raster = item.Copied is not null ? proof!.Copies.Render(
                            item.Copied, 2400, true, token)
                            : (job == null ? Pdfium.Render(source, source_page, 2400, null)
                                : OutputPreview.Image(job, source_page, 2400));
                        // 只採用啟用中的遮蔽。
                        IEnumerable<Mask> masks = item.Copied is null
                            ? job?.Pages[source_page].Masks
                                .Where(m => m.Enabled).ToArray() ?? []
                            : CopiedPageAssets.Masks(item.Copied).Where(m => m.Enabled).ToArray();
                        // Only copied pages carry per-mask padding. It replaces RasterPdf.Margin
                        // for that mask in Intersects.
                        Dictionary<string, double>? margins = item.Copied?.Masks
                            .ToDictionary(m => m.Id, m => m.Padding);
                        bool Intersects(TextLine line) => masks.Any(mask =>
                            SearchablePdf.Intersects(line.Bounds, mask, raster,
                            margins?.GetValueOrDefault(mask.Id)));

                        // Pages with no source number are recognised under their output index
                        // instead.
                        List<TextLine> cleared = [.. await recognize(raster,
                            source_page < 0 ? expected.Count : source_page)];
                        List<TextLine> kept = [];
                        foreach (TextLine line in cleared)
                        {
                            token.ThrowIfCancellationRequested();
                            // The strict UTF-8 encoder throws on unpaired surrogates, so malformed
                            // OCR text also aborts the export.
                            text += new UTF8Encoding(false, true).GetByteCount(line.Text);
                            // 全部頁面的文字總量以 UTF-8 位元組計算上限。
                            if (text > 64 * 1024 * 1024 || line.Text.Length > 100_000 ||
                                !line.Bounds.Valid || line.Text.Any(c =>
                                char.IsControl(c) && !char.IsWhiteSpace(c)))
                                throw new InvalidDataException("OCR 文字或座標無效，未儲存可搜尋 PDF。");
                            // 與遮蔽區重疊的文字不寫入。
                            if (Intersects(line)) omitted++;
                            else if (!string.IsNullOrWhiteSpace(line.Text)) kept.Add(line);
                        }
                        // This includes pages where every line was masked, not only pages where
                        // OCR found nothing.
                        if (kept.Count == 0) failed.Add(source_page < 0 ? source_page : source_page + 1);
                        output_pdf.Add(raster, kept, item.ClockwiseDegrees);
                        expected.Add(Characters(string.Concat(kept.Select(l => l.Text))));
                        progress?.Invoke(expected.Count, pages.Length);
                    }
                    else
                    {
                        // Blank pages add an empty histogram, so verification expects no text on
                        // them.
                        output_pdf.Add(Imaging.Blank(blank, 1600), [], item.ClockwiseDegrees);
                        expected.Add([]);
                        progress?.Invoke(expected.Count, pages.Length);
                    }
                }
                output_pdf.Finish();
                // Flushing to disk before PDFium reopens the file means verification reads what is
                // actually stored.
                draft.Flush(true);
            }

            // 只有寫入、PDFium 讀回、逐頁驗證全部通過才發布；
            // 失敗情況下外部目的地從來沒有可供誤用的 PDF。
            if (Pdfium.Info(staging).Pages != pages.Length)
                throw new InvalidDataException("可搜尋 PDF 頁數驗證失敗。");
            for (int page = 0; page < pages.Length; page++)
            {
                token.ThrowIfCancellationRequested();
                verification?.Invoke(page, pages.Length);
                Dictionary<int, int> observed = Characters(string.Concat(
                    Pdfium.Text(staging, page).Select(l => l.Text)));
                // Compares character multisets, ignoring whitespace and order; "ab c" written and
                // "cab" read back still match.
                if (observed.Count != expected[page].Count || observed.Any(pair =>
                    !expected[page].TryGetValue(pair.Key, out int count) || pair.Value != count))
                    throw new InvalidDataException("可搜尋 PDF 文字讀回不一致，未儲存結果。");
            }
            verification?.Invoke(pages.Length, pages.Length);
            // Catches the source changing while rendering and OCR were running.
            if (await LocalStore.Fingerprint(source, token) != fingerprint)
                throw new IOException("原始文件已變動，輸出已取消。");
            proof?.ValidateCurrent();
            if (beforePublish != null) await beforePublish();
            token.ThrowIfCancellationRequested();
            // File.Move without overwrite fails if something appeared at the destination
            // meanwhile; the staging file is then deleted.
            File.Move(staging, output);
            // A proof is returned only for a full job export without page selection.
            return new SearchablePdfResult(output, pages.Length, failed.ToArray(), omitted,
                job == null || selection != null ? null : proof!.Proof);
        }
        finally
        {
            // After a successful move the staging path no longer exists, so this deletes only
            // abandoned output.
            if (File.Exists(staging)) File.Delete(staging);
        }
    }

    private static bool Intersects(Box text, Mask mask, Raster image, double? padding = null)
    {
        // Converts the pixel margin plus 2 pixels into the box's normalised units; a margin of 10
        // on a 1200-pixel-wide image gives padX = 12/1200 = 0.01.
        double padX = ((padding ?? RasterPdf.Margin(mask)) + 2) / image.Width;
        double padY = ((padding ?? RasterPdf.Margin(mask)) + 2) / image.Height;
        var m = mask.Bounds;
        // Strict comparisons mean boxes that only touch the padded mask edge are not counted as
        // overlapping.
        return text.X < m.X + m.Width + padX && text.X + text.Width > m.X - padX &&
            text.Y < m.Y + m.Height + padY && text.Y + text.Height > m.Y - padY;
    }
    private static Dictionary<int, int> Characters(string text)
    {
        Dictionary<int, int> result = [];
        // Normalize() uses NFC, so composed and decomposed forms of a character count the same.
        // Keys are Unicode scalar values, so characters outside the Basic Multilingual Plane count
        // once.
        foreach (System.Text.Rune rune in text.Normalize().EnumerateRunes()
            .Where(r => !System.Text.Rune.IsWhiteSpace(r)))
            result[rune.Value] = result.GetValueOrDefault(rune.Value) + 1;
        return result;
    }
}
