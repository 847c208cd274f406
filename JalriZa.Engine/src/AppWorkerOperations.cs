using JalriZa.Core;
using PdfSharp.Drawing;
using PdfSharp.Pdf.IO;

namespace JalriZa.Engine;

/// <summary>
/// Worker operations the desktop App sends that had no implementing method: job records and the
/// state of an output file, page image sets, annotation highlights, page arrangement steps,
/// comparison context, form, design and signature saves, and interrupted new work.
/// </summary>
public static class AppWorkerOperations
{
    /// <summary>The stored record of the request's job (or of its source), read again from the store.</summary>
    public static async Task<Job> StoredJob(LocalStore store, WorkerRequest request, CancellationToken token)
    {
        var job = store.Load(request.Job?.Fingerprint ?? await LocalStore.Fingerprint(request.Source, token))
            ?? throw new InvalidDataException("找不到處理紀錄，請重新開啟文件。");
        job.Source = request.Source;
        return job;
    }

    /// <summary>Clears every page's masks and starts the record over, then answers the fresh record.</summary>
    public static async Task<Job> ResetRedactions(LocalStore store, WorkerRequest request, CancellationToken token)
    {
        store.Restart(await StoredJob(store, request, token));
        return await StoredJob(store, request, token);
    }

    /// <summary>
    /// The request's job with the file's info and fingerprint. "save" stores the job first;
    /// "progress-load" adds how many of its pages are analysed.
    /// </summary>
    public static async Task<JobResult> Describe(LocalStore store, WorkerRequest request, CancellationToken token)
    {
        var job = request.Job;
        if (request.Operation == "save") store.Save(job ?? throw new InvalidDataException("缺少工作紀錄。"));
        WorkerProgress? progress = request.Operation == "progress-load" && job is not null
            ? new("已辨識頁面", job.Pages.Count(p => p.Analyzed), job.Pages.Count) : null;
        return new(job, Documents.Info(request.Source), await LocalStore.Fingerprint(request.Source, token), progress);
    }

    /// <summary>
    /// Renders the requested pages to PNG files in the store's Previews folder, named by the source
    /// fingerprint, page and size, so the App can show them after the worker has exited.
    /// </summary>
    public static async Task<RenderedPageResult> RenderSet(LocalStore store, WorkerRequest request, CancellationToken token)
    {
        var fingerprint = await LocalStore.Fingerprint(request.Source, token);
        var folder = Path.Combine(store.Root, "Previews", fingerprint);
        Directory.CreateDirectory(folder);
        List<RenderedPage> pages = [];
        foreach (var page in request.Pages ?? [])
        {
            token.ThrowIfCancellationRequested();
            var file = Path.Combine(folder, $"{page}-{request.MaxEdge}.png");
            if (!File.Exists(file))
            {
                File.WriteAllBytes(file + ".tmp", Imaging.Encode(Documents.Render(request.Source, page, request.MaxEdge), ".png"));
                File.Move(file + ".tmp", file, true);
            }
            pages.Add(new(page, file));
        }
        if (await LocalStore.Fingerprint(request.Source, token) != fingerprint) throw new IOException("文件已變更，請重試。");
        return new(fingerprint, [.. pages]);
    }

    public static Task<CompressionPreview> CompressionPreview(Job job, PdfCompression options, int page, CancellationToken token)
        => PdfCompressionRenderer.Preview(job, options, page, token);

    public static byte[] SignatureArt(string source, SignatureInput input) => SignatureArtwork.Create(source, input);

    /// <summary>Runs a check or step that answers nothing, then answers true.</summary>
    public static async Task<bool> Done(Task step) { await step; return true; }
    public static bool Done(Action step) { step(); return true; }

    /// <summary>Whether the job's enabled masks change any text of its text or Office document.</summary>
    public static OoxmlChangeSummaryResult OfficeChanges(Job job) => new(TextDocument.Supports(job.Source)
        && OutputPreview.OfficeChanges(Documents.LoadTextForReview(job), job, new ReplacementPlan(job, new LocalStore(null))).Values.Any(e => e.Count > 0));

    /// <summary>Saves the outline draft as a portable JSON file next to the document; nothing is applied to it.</summary>
    public static async Task<OutlineReply> OutlineExchange(string source, DocumentOutline outline, CancellationToken token)
    {
        outline.Validate();
        if (outline.Fingerprint != await LocalStore.Fingerprint(source, token)) throw new IOException("文件已變更，請重新開啟目錄。");
        var path = Documents.OutputName(source, "_目錄草稿", ".json");
        LocalStore.Write(path, outline);
        return new(path);
    }

    /// <summary>
    /// Restore candidates for the document, best first. Archives named in Sources are indexed
    /// first and the list keeps only them, so the caller can read an archive it picked itself.
    /// </summary>
    public static List<RecoveryCandidate> RecoveryList(RecoveryIndex index, WorkerRequest request)
    {
        var archives = (request.Sources ?? []).Select(Path.GetFullPath).ToArray();
        foreach (var archive in archives) index.Register(archive);
        return [.. index.Candidates(request.Source).Where(c => archives.Length == 0 || archives.Contains(c.Record.Archive))];
    }

    /// <summary>
    /// The unfinished creation or split of new work; with none, an empty record whose error says so
    /// (a worker result cannot be null).
    /// </summary>
    public static InterruptedWork Interrupted(LocalStore store)
    {
        var status = DocumentInitialization.Inspect(store);
        return new(0, status.Files.Length, false, status.CanRetry ? null : status.Message, status.CanRetry, status.Files.Length > 1);
    }

    /// <summary>Writes the chosen arranged pages into a new folder; a split also writes the remaining pages.</summary>
    public static async Task<PDFWorkspaceExportResult> ExportPages(WorkerRequest request, int revision, string folder, bool split,
        CancellationToken token, Action<int, int> progress)
        => await PDFWorkspaceExport.Run(request.Source, new(await LocalStore.Fingerprint(request.Source, token), revision, request.Pages ?? []),
            split, folder, token, pageProgress: progress);

    /// <summary>The stored arrangement a paste continues from, provided it is still the revision the caller holds.</summary>
    public static async Task<PageArrangementState> ResumeArrangement(WorkerRequest request, int revision, CancellationToken token)
    {
        request.TransferBundle?.Validate();
        var state = (PageArrangementState)await PageArrangementSession.Run(request.Source, "show", token: token);
        return state.Revision == revision ? state : throw new IOException("頁面安排已變更，請重新載入。");
    }

    /// <summary>Pastes the bundle and answers the ids of the pages it inserted, in plan order.</summary>
    public static async Task<int[]> Paste(WorkerRequest request, int revision, PageTransferStore assets, CancellationToken token)
    {
        var before = ((PageArrangementState)await PageArrangementSession.Run(request.Source, "show", token: token)).Plan.Pages.Select(p => p.SourcePage).ToHashSet();
        var state = await PDFPageTransfer.PasteBundle(request.Source, request.TransferBundle ?? throw new InvalidDataException("剪貼簿沒有頁面。"),
            request.ArrangementBefore, revision, assets, token, request.Arrangement?.Fingerprint);
        return [.. state.Plan.Pages.Select(p => p.SourcePage).Where(p => !before.Contains(p))];
    }

    public static Task<ComparisonPageGeometry> Geometry(WorkerRequest request, CancellationToken token)
        => request.ComparisonInputs is [var side, ..] ? PdfComparison.Geometry(side.Pdf, side.PdfFingerprint, request.Page, token)
            : throw new InvalidDataException("缺少比較來源。");

    /// <summary>
    /// Checks two prepared sides against each other on this machine: identical snapshots, and a
    /// text comparison that finds no difference.
    /// </summary>
    public static async Task<PdfIdentityCertificate> IdentityContext(ComparisonSource[] inputs, CancellationToken token)
    {
        var result = await PdfComparison.Compare(inputs[0].Pdf, inputs[1].Pdf, token);
        return new(inputs[0].PdfFingerprint == inputs[1].PdfFingerprint, result.Differences.Length == 0, true,
            $"比較前 {result.BeforePages} 頁、比較後 {result.AfterPages} 頁，文字差異 {result.Differences.Length} 處。");
    }

    /// <summary>The text coordinate context of a text or Office source; a PDF has none.</summary>
    public static async Task<TextCoordinateContext?> TextContext(LocalStore store, string source, CancellationToken token)
    {
        var hash = await LocalStore.Fingerprint(source, token);
        return TextCoordinateContext.ForSource(store, source, hash, store.Load(hash));
    }

    /// <summary>
    /// The PDF's native tables on every page, each with its cells; regions are page fractions, so a
    /// pick can be built from them directly.
    /// </summary>
    public static PdfTableCandidateResult ToolboxCandidates(string source, CancellationToken token)
    {
        List<PdfTableInspection> found = [];
        for (var page = 0; page < Pdfium.Info(source).Pages; page++)
        {
            PdfTableCandidate[] candidates;
            try { candidates = Pdfium.NativeTableCandidates(source, page, token).Candidates; } catch (InvalidDataException) { continue; }
            foreach (var (candidate, index) in candidates.Select((c, i) => (c, i)))
            {
                if (candidate.Region is not [var x, var y, var w, var h]) continue;
                var grid = Pdfium.NativeTable(source, page, token, candidate.Region, index);
                var rows = grid.Table.Cells.GroupBy(c => c.Row).OrderBy(g => g.Key)
                    .Select(g => g.OrderBy(c => c.Column).Select(c => new PdfTableInspectionCell(c.Row, c.Column, c.RowSpan, c.ColumnSpan, c.Text)).ToArray());
                found.Add(new(page, x, y, x + w, y + h, new([.. rows], 1),
                    [.. grid.Sources.Select(s => s.Bounds[1]).Append(y + h).Distinct().Order()]));
            }
        }
        return new([.. found]);
    }

    /// <summary>A page of the form design as a PNG, with the pending design changes drawn when there are any.</summary>
    public static async Task<PdfDesignRender> DesignRender(string source, PdfDesignChanges? changes, int page, int maxEdge, CancellationToken token)
        => new(Convert.ToBase64String(Imaging.Encode(changes is null ? Documents.Render(source, page, maxEdge)
            : await PdfTextDesign.Preview(source, changes, page, maxEdge, token), ".png")));

    /// <summary>The form's fields and values for filling; a form is editable when any field is.</summary>
    public static async Task<PdfFormState> FormState(string source, CancellationToken token)
    {
        var form = await Pdfium.InspectForm(source, token);
        return new(form.Fields.Any(f => f.Editable), [.. form.Fields.Select(f => new FormFieldSetting(f.Name, f.Page, f.Value))]);
    }

    public static Task<PdfFlattenResult> Flatten(string source, PdfFlattenOptions options, string? output, CancellationToken token)
        => PdfFlatten.Run(source, options, output ?? Documents.OutputName(source, "_固定版面", ".pdf", Path.GetDirectoryName(Path.GetFullPath(source))), token);

    /// <summary>
    /// Draws the signature image on its page of a copy in the store's SignedOriginals folder and
    /// answers the copy's path. Bounds are fractions of the page from its top-left corner, as the
    /// App places them; XGraphics has its origin at the top-left too.
    /// </summary>
    public static async Task<string> SaveSignature(LocalStore store, string source, SignaturePlacement placement, CancellationToken token)
    {
        if (await LocalStore.Fingerprint(source, token) != placement.Fingerprint) throw new IOException("文件已變更，請重新放置簽名。");
        var folder = Path.Combine(store.Root, "SignedOriginals");
        var output = Documents.OutputName(source, "_已簽名", ".pdf", folder);
        using (var document = PdfReader.Open(source, PdfDocumentOpenMode.Modify))
        {
            if (placement.Page < 0 || placement.Page >= document.PageCount) throw new InvalidDataException("簽名頁碼無效。");
            var page = document.Pages[placement.Page];
            using var image = XImage.FromStream(new MemoryStream(placement.Png));
            using (var graphics = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append))
                graphics.DrawImage(image, placement.Bounds.X * page.Width.Point, placement.Bounds.Y * page.Height.Point,
                    placement.Bounds.Width * page.Width.Point, placement.Bounds.Height * page.Height.Point);
            document.Save(output);
        }
        if (await LocalStore.Fingerprint(source, token) != placement.Fingerprint) { File.Delete(output); throw new IOException("簽名期間文件已變更，未保存。"); }
        return output;
    }

    /// <summary>Marks or unmarks one of the original's annotations as important, at the stored revision.</summary>
    public static async Task<PdfAnnotationHighlights> Highlight(LocalStore store, string source, string id, bool important, CancellationToken token)
    {
        var index = await WorkerOperations.Annotations(source, token);
        var highlights = new PdfAnnotationHighlightStore(store);
        return highlights.Set(id, important, index, highlights.Load(index).Revision);
    }

    /// <summary>The highlight record as it stands for the file's current annotations, checked against them.</summary>
    public static async Task<PdfAnnotationHighlights> Highlights(LocalStore store, string source, CancellationToken token)
        => new PdfAnnotationHighlightStore(store).Load(await WorkerOperations.Annotations(source, token));

    /// <summary>Takes an annotation's mark off the current draft and answers the job with the file's state.</summary>
    public static async Task<JobResult> UnmarkDraft(LocalStore store, WorkerRequest request, CancellationToken token)
    {
        await Highlight(store, request.Source, request.Query ?? "", false, token);
        return await Describe(store, request, token);
    }

    /// <summary>Writes the HTML report of the marked annotations beside the document.</summary>
    public static async Task<PdfOriginalFiles> HighlightReport(LocalStore store, string source, CancellationToken token)
    {
        var index = await WorkerOperations.Annotations(source, token);
        var highlights = new PdfAnnotationHighlightStore(store).Load(index);
        return new(new(await PdfAnnotationHighlightReport.Save(source, index, highlights, token), highlights.IDs.Length));
    }

    /// <summary>The page an annotation sits on, as a PNG.</summary>
    public static async Task<byte[]> AnnotationPreview(string source, string id, int maxEdge, CancellationToken token)
    {
        var item = (await WorkerOperations.Annotations(source, token)).Items.SingleOrDefault(i => i.Id == id)
            ?? throw new InvalidDataException("找不到此批註，請重新讀取。");
        return Imaging.Encode(Documents.Render(source, item.Page, maxEdge), ".png");
    }
}
