/*
 * Produces previews and side outputs for a masking job: redacted text for text-based documents,
 * rendered page images, a watermarked draft PDF, a two-way PDF page split, and a plain-text or
 * Markdown conversion of a PDF. Several paths fingerprint the source before work and again before
 * returning, and throw if it changed. The text preview and OfficeChanges share SheetReplacement
 * and the same mask-to-SpanEdit construction, with ReplacementPlan supplying each replacement.
 * Files are created new, and partial outputs are deleted when a later step throws.
 */
using System.Text;
using JalriZa.Core;

namespace JalriZa.Engine;

public static class OutputPreview
{
    public static Task<string> BundleFolder(string project, string output, CancellationToken token) =>
        Documents.CreateBundle(project, output, true, token);

    /// <summary>
    /// Writes the zero-based pages to output and every other page to a second file with the
    /// "_其餘原始頁面" suffix, both carrying the source outline. For example, 5 pages with pages [1,3]
    /// gives remaining [0,2,4]. The fingerprint is checked again after both writes, and any
    /// failure, including cancellation, deletes both files.
    /// </summary>
    public static async Task<ExportResult> SplitPair(string source, int[] pages, string output, CancellationToken token, string? expectedFingerprint = null)
    {
        var fingerprint = await LocalStore.Fingerprint(source, token);
        var count = Documents.Info(source).Pages;
        if (expectedFingerprint != null && expectedFingerprint != fingerprint) throw new IOException("來源已變更，未拆分。");
        var outline = await PdfBookmarks.ForAssembly(source, fingerprint, count, token);
        var remaining = Enumerable.Range(0, count).Except(pages).ToArray();
        var first = await Documents.Split(source, pages, output, token, outline);
        string? second = null;
        try
        {
            // When pages covers the whole document, no second file is written and the returned
            // list is empty.
            if (remaining.Length > 0)
                second = await Documents.Split(source, remaining, Documents.OutputName(source, "_其餘原始頁面"), token, outline);
            token.ThrowIfCancellationRequested();
            if (await LocalStore.Fingerprint(source, token) != fingerprint) throw new IOException("來源 PDF 已變更，未輸出。");
            return new(first, null, second == null ? Array.Empty<string>() : [second]);
        }
        catch { File.Delete(first); if (second != null) File.Delete(second); throw; }
    }

    /// <summary>
    /// A pending identity blocks reversible output. A reversible job with no detached mask gets a
    /// plan code for a synthetic mask spanning the whole sheet name. Otherwise the name becomes a
    /// numbered label, so Id 2 gives "工作表-3".
    /// </summary>
    static string SheetReplacement(TextUnit unit, Mask[] masks, Job job, ReplacementPlan plan)
    {
        if (job.UsesReversible && masks.Any(m => m.IdentityState == "pending"))
            throw new InvalidOperationException("工作表姓名尚未指定人物，請指定後再產生可還原文件，或改用永久遮蔽。");
        return job.UsesReversible && !masks.Any(m => m.IdentityState == "detached")
            ? plan.For(new("sheet", new(0, .1, 1, .1), "sheet", unit.Text, "automatic", true, 0), true)
            : "工作表-" + (unit.Id + 1);
    }

    /// <summary>
    /// Returns edits keyed by unit id. The extraction version must match so that mask offsets still
    /// point at the same text. A reversible job refuses sources that already hold reserved-prefix
    /// or readable-identity text, and the error message points to the restore flow instead.
    /// </summary>
    public static Dictionary<int, List<SpanEdit>> OfficeChanges(TextDocument doc, Job job, ReplacementPlan plan)
    {
        if (doc.ExtractionVersion != job.ExtractionVersion) throw new InvalidDataException("預覽與工作文字座標不符，未套用舊遮蔽。");
        if (job.UsesReversible && doc.Units.Any(u => RecoveryTokens.ContainsReservedPrefix(u.Text) || ReadableIdentities.Contains(u.Text)))
            throw new InvalidOperationException("原文已有去識別化代號，請使用還原流程。");
        var result = new Dictionary<int, List<SpanEdit>>();
        foreach (var ps in job.Pages)
        {
            // Removal applies only to printed pages. A unit here cannot be dropped.
            if (ps.Removed) throw new InvalidOperationException("Office 文字不能當印刷頁刪除。");
            var unit = doc.Units[ps.Number];
            var masks = ps.Masks.Where(m => m.Enabled).ToArray();
            List<SpanEdit> edits;
            // A sheet name with any enabled mask is replaced as a whole rather than span by span.
            if (unit.SheetName && masks.Length > 0)
                edits = [new SpanEdit(0, unit.Text.Length, unit.Text, SheetReplacement(unit, masks, job, plan))];
            else
                edits = Documents.Coalesce(masks.Select(m => m.Start is { } start && m.Text.Length > 0
                    ? new SpanEdit(start, m.Text.Length, m.Text, plan.For(m, true) ?? "〔已遮蔽〕")
                    : throw new InvalidDataException("文字標記缺少原文位置。")));
            // Refuses the export if any replacement already occurs anywhere in the original text,
            // because that occurrence could not be told apart from an inserted code.
            if (job.UsesReversible && edits.Any(e => doc.Units.Any(u => u.Text.Contains(e.Replacement, StringComparison.Ordinal))))
                throw new InvalidDataException("原文已存在所配置的代號，請核對文件來源；未匯出。");
            result[unit.Id] = edits;
        }
        return result;
    }

    /// <summary>
    /// Builds a fresh ReplacementPlan over a LocalStore(null). Texts loads the document and plan
    /// once and reuses them for every requested page.
    /// </summary>
    public static TextPageView Text(Job job, int page) => Text(Documents.LoadTextForReview(job), job, page, new ReplacementPlan(job, new LocalStore(null)));
    public static TextPageView[] Texts(Job job, int[] pages)
    {
        var doc = Documents.LoadTextForReview(job); var plan = new ReplacementPlan(job, new LocalStore(null));
        return pages.Select(page => Text(doc, job, page, plan)).ToArray();
    }
    /// <summary>
    /// Because Select is deferred, the missing-offset check runs only when edits is enumerated. The
    /// sheet-name branch returns before that, so its masks are not checked there.
    /// </summary>
    static TextPageView Text(TextDocument doc, Job job, int page, ReplacementPlan plan)
    {
        var unit = doc.Units[page]; var input = unit.Text;
        var edits = job.Pages[page].Masks.Where(m => m.Enabled).Select(m => m.Start is { } start && m.Text.Length > 0
            ? new SpanEdit(start, m.Text.Length, m.Text, plan.For(m, true) ?? "〔已遮蔽〕")
            : throw new InvalidDataException("文字標記缺少位置。"));
        if (unit.SheetName && job.Pages[page].Masks.Any(m => m.Enabled))
            return new(unit.Location, SheetReplacement(unit, job.Pages[page].Masks.Where(m => m.Enabled).ToArray(), job, plan));
        // Edits are applied from the highest start offset down, so lower offsets stay valid. With
        // edits at 2 and 10, replacing at 10 first leaves position 2 unshifted. Each span must
        // still match its recorded original text.
        foreach (var e in Documents.Coalesce(edits).OrderByDescending(e => e.Start))
        {
            if (e.Start < 0 || e.Start + e.Length > input.Length || input.Substring(e.Start, e.Length) != e.Original)
                throw new InvalidDataException("文字標記與原文不符。");
            input = input.Remove(e.Start, e.Length).Insert(e.Start, e.Replacement);
        }
        return new(unit.Location, input);
    }
    /// <summary>
    /// Pages marked removed come back rendered but unpainted.
    /// </summary>
    public static Raster Image(Job job, int page, int maxEdge)
    {
        var image = Documents.Render(job.Source, page, maxEdge);
        var plan = new ReplacementPlan(job, new LocalStore(null));
        if (!job.Pages[page].Removed) Imaging.Paint(image, job.Pages[page], m => plan.For(m, false), null);
        return image;
    }

    /// <summary>
    /// Draws a near-opaque white band over the bottom 8% of the image and red text at 97% height,
    /// sized width/38, so a 1900-pixel-wide image gets 50-pixel text. The drawn pixels are copied
    /// back into image.Bgra, so the passed Raster itself changes.
    /// </summary>
    public static void Watermark(Raster image)
    {
        using var bitmap = Imaging.Bitmap(image); using var canvas = new SkiaSharp.SKCanvas(bitmap);
        using var paint = new SkiaSharp.SKPaint { Color = new SkiaSharp.SKColor(255, 255, 255, 235) };
        canvas.DrawRect(0, image.Height * .92F, image.Width, image.Height * .08F, paint);
        using var typeface = SkiaSharp.SKTypeface.FromFamilyName(OperatingSystem.IsWindows() ? "Microsoft JhengHei" : "PingFang TC");
        using var font = new SkiaSharp.SKFont(typeface, image.Width / 38F);
        paint.Color = SkiaSharp.SKColors.DarkRed; paint.IsAntialias = true;
        canvas.DrawText("待檢查草稿 · 請勿對外提供 / NOT REVIEWED", image.Width * .025F, image.Height * .97F, SkiaSharp.SKTextAlign.Left, font, paint);
        System.Runtime.InteropServices.Marshal.Copy(bitmap.GetPixels(), image.Bgra, 0, image.Bgra.Length);
    }

    /// <summary>
    /// Accepts PDFs and images only. A PDF follows its RedactedPageArrangement, while other sources
    /// use the non-removed pages in order.
    /// </summary>
    public static async Task<string> Draft(Job job, string? output, CancellationToken token)
    {
        if (TextDocument.Supports(job.Source)) throw new InvalidOperationException("文字文件請使用輸出預覽；待檢查草稿適用 PDF／圖片。");
        job.ValidateExport(false); new Licensing(new LocalStore(null)).Require(Documents.Info(job.Source));
        await LocalStore.ValidateSource(job, token);
        var arrangement = Path.GetExtension(job.Source).Equals(".pdf", StringComparison.OrdinalIgnoreCase) ? new RedactedPageArrangement(job) : null;
        var arrangementPages = arrangement?.Pages ?? job.Pages.Where(p => !p.Removed)
            .Select(p => new PdfPageArrangementItem(p.Number)).ToArray();
        output ??= Documents.OutputName(job.Source, "_待檢查草稿");
        var temporaryRoot = Environment.GetEnvironmentVariable("JALRIZA_JOB_TEMP");
        // Pages go to a uniquely named .partial file in JALRIZA_JOB_TEMP or the output folder. It
        // is moved to output only after the source and arrangement revalidate, and the finally
        // block removes any leftover temporary file.
        var tmp = Path.Combine(temporaryRoot ?? Path.GetDirectoryName(output)!, Guid.NewGuid() + ".partial");
        try
        {
            using (var stream = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write))
            using (var pdf = new RasterPdf(stream, false))
            {
                foreach (var item in arrangementPages)
                {
                    token.ThrowIfCancellationRequested();
                    // An item is a copied page, a blank page or a masked source page, checked in
                    // that order.
                    var image = item.Copied is { } copied ? arrangement!.Copies.Render(copied, 1800, true, token)
                        : item.Blank is { } blank ? Imaging.Blank(blank, 1600)
                        : Image(job, item.SourcePage, 1800);
                    Watermark(image);
                    pdf.Add(image, null, item.ClockwiseDegrees, null);
                }
                pdf.Finish(); stream.Flush(true);
            }
            await LocalStore.ValidateSource(job, token); arrangement?.ValidateCurrent(); token.ThrowIfCancellationRequested();
            File.Move(tmp, output);
            return output;
        }
        finally { if (File.Exists(tmp)) File.Delete(tmp); }
    }

    /// <summary>
    /// Optional pages are zero-based, deduplicated and sorted, and must be non-empty and within the
    /// page count. The fingerprint is compared at the start and the end, so edits made during the
    /// conversion abort it.
    /// </summary>
    public static async Task<string> Markdown(string source, string? output, Settings settings, CancellationToken token, bool nativeOnly = false, string? expectedFingerprint = null, int[]? pages = null)
    {
        var info = Documents.Info(source); if (info.Kind != "pdf") throw new InvalidOperationException("請選擇 PDF。");
        new Licensing(new LocalStore(null)).Require(info);
        var hash = await LocalStore.Fingerprint(source, token);
        if (expectedFingerprint != null && expectedFingerprint != hash) throw new InvalidDataException("來源已變更，未轉換文字。");
        var builder = new StringBuilder(); builder.AppendLine("<!-- 原始文件轉換，尚未去識別化 -->");
        if (pages != null && (pages.Length == 0 || pages.Any(p => p < 0 || p >= info.Pages))) throw new InvalidDataException("選取範圍超出 PDF 頁數。");
        PaddleOcr? ocr = null;
        try
        {
            foreach (var p in pages == null ? Enumerable.Range(0, info.Pages) : pages.Distinct().Order())
            {
                token.ThrowIfCancellationRequested();
                var lines = Pdfium.Text(source, p);
                // In nativeOnly mode every page needs a non-blank text layer, and no OCR is
                // attempted.
                if (nativeOnly && !lines.Any(line => !string.IsNullOrWhiteSpace(line.Text))) throw new InvalidOperationException($"第 {p + 1} 頁沒有文字層；掃描 PDF 請使用永久遮蔽。");
                // OCR runs when enabled and the mode is not "text", except in "auto" mode where 20
                // or more text-layer characters keep the native text. A 12-character page is
                // recognized, while a 25-character page is not.
                if (!nativeOnly && settings.UseOcr && settings.OcrMode != "text" && !(settings.OcrMode == "auto" && lines.Sum(l => l.Text.Length) >= 20))
                {
                    if (string.IsNullOrEmpty(settings.ModelDirectory)) throw new InvalidOperationException("掃描頁需要 OCR 模型。");
                    // The OCR engine is created once on first need and disposed after the loop.
                    ocr ??= new PaddleOcr(settings); lines = ocr.Recognize(Documents.Render(source, p, 2000), p);
                }
                builder.AppendLine($"\n<!-- 第 {p + 1} 頁 -->");
                if (lines.Count == 0) builder.AppendLine("[本頁未取得文字，請核對原始 PDF]");
                foreach (var l in lines) builder.AppendLine(l.Text);
            }
        }
        finally { ocr?.Dispose(); }
        if (await LocalStore.Fingerprint(source, token) != hash) throw new InvalidDataException("轉換時原檔已變更。");
        token.ThrowIfCancellationRequested();
        // The nativeOnly output is a .txt with "_待編碼原文", and other output is a .md with "_原文轉換".
        output ??= Documents.OutputName(source, nativeOnly ? "_待編碼原文" : "_原文轉換", nativeOnly ? ".txt" : ".md");
        Documents.WriteNew(output, Encoding.UTF8.GetBytes(builder.ToString())); return output;
    }
}
