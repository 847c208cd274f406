/*
 * Maps each transcript format to its title, worker operation, extension, file-name suffix and copy
 * kind, and runs a PDF export in that format through the worker. Run checks the job, licensing and
 * case membership, then has the worker write into a scratch folder inside the output directory.
 * Afterwards it checks again that the source, pages, masks and case are unchanged before it moves
 * the file into place and records the export. A proof string captured before the worker call ties
 * the worker's reply, that second check and the recorded export together.
 */
namespace JalriZa.Core;

public static class TranscriptFormats
{
    /// <summary>
    /// A format without a case here throws ArgumentOutOfRangeException, which also makes
    /// FromOperation throw when it enumerates that format.
    /// </summary>
    public static (string Title, string Operation, string Extension, string Suffix, ExportCopyKind Kind) Output(this TranscriptFormat format) => format switch
    {
        TranscriptFormat.Word => ("Word 文字稿", "pdf-to-word", ".docx", "_去識別化文字稿", ExportCopyKind.WordTranscript),
        TranscriptFormat.Excel => ("Excel 表格", "pdf-to-excel", ".xlsx", "_去識別化表格", ExportCopyKind.ExcelTranscript),
        TranscriptFormat.SlidePages => ("PowerPoint 原版面投影片", "pdf-to-pptx", ".pptx", "_去識別化投影片", ExportCopyKind.SlideDeck),
        TranscriptFormat.SlideText => ("PowerPoint 可編輯投影片", "pdf-to-pptx-text", ".pptx", "_去識別化文字投影片", ExportCopyKind.SlideDeck),
        TranscriptFormat.Html => ("HTML 網頁", "pdf-to-html", ".html", "_去識別化閱讀版", ExportCopyKind.ReadingCopy),
        TranscriptFormat.Epub => ("EPUB 電子書", "pdf-to-epub", ".epub", "_去識別化閱讀版", ExportCopyKind.ReadingCopy),
        _ => throw new ArgumentOutOfRangeException(nameof(format))
    };

    public static string Title(this TranscriptFormat format) => Output(format).Title;

    /// <summary>
    /// Single throws InvalidOperationException when no format, or more than one, uses the given
    /// operation name.
    /// </summary>
    public static TranscriptFormat FromOperation(string operation) =>
        Enum.GetValues<TranscriptFormat>().Single(format => Output(format).Operation == operation);
}

public sealed record TranscriptResult(string Output, int Pages, string Proof);

public sealed record TranscriptCompletion(string Output, int Pages, ExportArchiveCompletion Archive, bool Redacted = true, bool VerifiedForAI = false);

public sealed class PdfTranscriptWorkflow(LocalStore store, WorkerClient worker)
{
    public async Task<TranscriptCompletion> Run(
        Job job,
        CancellationToken token,
        Action<WorkerProgress>? progress = null,
        TranscriptFormat format = TranscriptFormat.Word,
        Action? beforePublish = null)
    {
        if (!Path.GetExtension(job.Source).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("請開啟已辨識的 PDF，再另存 " + format.Title() + "。");
        using var work = store.BeginWork(job.Fingerprint);
        work.Store.RequireCurrent(job);
        await LocalStore.ValidateSource(job, token);
        job.ValidateExport(false, store);
        if (!OutputPageSelection.CanExportLocally(job, store)) throw new InvalidOperationException("請先辨識文件，再另存 " + format.Title() + "。");
        int pages = OutputPageSelection.Resolve(job, store).Length;
        var licensing = new Licensing(store);
        licensing.Require(new(job.Pages.Count, 0, 0, "pdf"));
        licensing.Require(new(pages, 0, 0, "pdf"));
        var proof = ExportProof.Capture(job, store);
        // Throws when the project holding this document is not the job's project. Returns null
        // when the document belongs to no project; SingleOrDefault throws if several projects hold
        // it.
        string? CaseSignature()
        {
            var project = new Projects(store).Snapshot().SingleOrDefault(p => p.Documents.Contains(job.Fingerprint));
            if (project?.Id != job.ProjectId) throw new IOException("文件所屬案件已變更。");
            return project is null ? null : Projects.BundleSignature(project);
        }
        var signature = CaseSignature();
        Settings settings = store.LoadSettings();
        // Page-image slides skip model preparation; the other formats use settings forced to
        // Paddle OCR with Qwen turned off.
        if (format != TranscriptFormat.SlidePages)
            settings = await new Models(store).Prepare((item, done, total) =>
                progress?.Invoke(new("準備 OCR 模型", done, total ?? 0, 0)),
                token, settings with { UseQwen = false, UseOcr = true, OcrMode = "paddle" });
        string parent = settings.OutputDirectory ?? Path.GetDirectoryName(Path.GetFullPath(job.Source))!;
        (string title, string operation, string extension, string suffix, var kind) = format.Output();
        // The folder name is random, the folder is limited to its owner on non-Windows systems,
        // and the finally block deletes it with whatever remains inside.
        string scratch = Path.Combine(parent, ".jalriza-transcript-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(scratch);
        if (!OperatingSystem.IsWindows()) System.IO.File.SetUnixFileMode(scratch,
            System.IO.UnixFileMode.UserExecute | System.IO.UnixFileMode.UserWrite | System.IO.UnixFileMode.UserRead);
        try
        {
            string temporary = Path.Combine(scratch, "transcript" + extension);
            // Both timeouts grow with the per-page limit: with PageTimeoutSeconds 60 and 5 pages
            // they are (60+30)*5+120 = 570 s and max(120, 90) = 120 s.
            var result = await worker.Request<TranscriptResult>(new(operation, job.Source, 0, settings, temporary, job),
                token, progress, TimeSpan.FromSeconds((settings.PageTimeoutSeconds + 30d) * pages + 120),
                TimeSpan.FromSeconds(Math.Max(120, settings.PageTimeoutSeconds + 30)));
            // The reply must name the temporary path, the resolved page count and the same proof,
            // or the output is refused.
            if (result.Output != temporary || result.Pages != pages || result.Proof != proof) throw new InvalidDataException(format.Title() + "與工作紀錄不符。");
            await LocalStore.ValidateSource(job, token);
            work.Store.RequireCurrent(job);
            // Captured again after the worker finishes, so changes to pages, masks or the case
            // made during the run abort the export.
            if (CaseSignature() != signature || ExportProof.Capture(job, store) != proof) throw new IOException("頁面或遮蔽已變更，請重新匯出。");
            string stem = Path.GetFileNameWithoutExtension(job.Source) + suffix;
            token.ThrowIfCancellationRequested();
            beforePublish?.Invoke();
            int duplicate = 1;
            while (true)
            {
                token.ThrowIfCancellationRequested();
                // Name collisions move on to stem_2, stem_3 and so on; only an IOException with an
                // existing destination counts as a collision, and any other error propagates.
                string destination = Path.Combine(parent, stem + (duplicate == 1 ? "" : "_" + duplicate) + extension);
                try { File.Move(temporary, destination); }
                catch (IOException) when (Path.Exists(destination)) { duplicate++; continue; }
                try
                {
                    // If recording fails, the published copy is deleted and the error is rethrown.
                    ExportArchiveCompletion archive = await new Workflow(store, worker).RecordExport(
                        job, destination, token, work.Lease, proof, copyKind: kind);
                    return new(destination, pages, archive);
                }
                catch { File.Delete(destination); throw; }
            }
        }
        finally { Directory.Delete(scratch, true); }
    }
}
