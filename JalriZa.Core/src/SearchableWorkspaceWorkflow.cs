/*
 * Exports a workspace page selection as one or two searchable PDFs through the worker, then checks
 * the worker's reply before returning it. Run normalizes paths, applies an optional page-timeout
 * override, and requires OCR to be enabled. It also checks that the source file's fingerprint
 * matches the selection. Inside a store work scope it loads the job, page arrangement and
 * selection partition and checks the license for the job's pages. Outside the scope it checks the
 * license again for the exported page count, sends the request, and compares the folder, output
 * names and per-output reports with what it expected.
 */
namespace JalriZa.Core;

using System.Diagnostics;

public sealed record SearchableWorkspaceCompletion
{
    public string Folder { get; init; }
    public string[] Outputs { get; init; }
    public string RecordID { get; init; }
    public bool AgentVerified { get; init; }
    public SearchablePdfResult[] SearchableReports { get; init; }
    public double ElapsedSeconds { get; init; }
    public ExportArchiveCompletion[] Archives { get; init; }

    /// <summary>
    /// Archives may be omitted and then stays null.
    /// </summary>
    public SearchableWorkspaceCompletion(string Folder, string[] Outputs, string RecordID, bool AgentVerified,
        SearchablePdfResult[] SearchableReports, double ElapsedSeconds, ExportArchiveCompletion[] Archives = null)
    {
        this.Folder = Folder;
        this.Outputs = Outputs;
        this.RecordID = RecordID;
        this.AgentVerified = AgentVerified;
        this.SearchableReports = SearchableReports;
        this.ElapsedSeconds = ElapsedSeconds;
        this.Archives = Archives;
    }

    public void Deconstruct(out string Folder, out string[] Outputs, out string RecordID, out bool AgentVerified,
        out SearchablePdfResult[] SearchableReports, out double ElapsedSeconds, out ExportArchiveCompletion[] Archives)
    {
        Folder = this.Folder;
        Outputs = this.Outputs;
        RecordID = this.RecordID;
        AgentVerified = this.AgentVerified;
        SearchableReports = this.SearchableReports;
        ElapsedSeconds = this.ElapsedSeconds;
        Archives = this.Archives;
    }
}

/// <summary>Creates a whole searchable part, or both searchable parts, with worker-inspected success per output.</summary>
public sealed class SearchableWorkspaceWorkflow(LocalStore store, WorkerClient worker)
{
    public async Task<SearchableWorkspaceCompletion> Run(string source, PDFWorkspaceSelection selection, bool split,
        string destination, int? pageTimeout = null, Action<WorkerProgress> progress = null,
        CancellationToken token = default)
    {
        var watch = Stopwatch.StartNew();
        // Both paths are made absolute here because the reply's folder and output paths are later
        // compared with these exact strings.
        source = Path.GetFullPath(source);
        destination = Path.GetFullPath(destination);
        if (!Path.GetExtension(source).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("請選擇 PDF 文件。");
        // The worker has to create the destination itself, so any existing file or folder at that
        // path is rejected.
        if (File.Exists(destination) || Directory.Exists(destination)) throw new IOException("請指定尚未存在的輸出資料夾。");
        var settings = store.LoadSettings();
        // The with-expression only changes the local copy of the settings, and Validate then
        // checks that overridden value.
        if (pageTimeout is not null) settings = settings with { PageTimeoutSeconds = pageTimeout.Value };
        settings.Validate();
        // A searchable export needs OCR on and an OCR mode other than "text".
        if (!settings.UseOcr || settings.OcrMode == "text")
            throw new InvalidOperationException("可搜尋 PDF 需要 OCR；請先在共用設定啟用文字辨識。");
        if (await LocalStore.Fingerprint(source, token) != selection.Fingerprint)
            throw new InvalidDataException("來源與選取頁面不符。");
        Job job;
        PageArrangementState arrangement;
        PDFWorkspaceSelection.PartitionResult parts;
        int count;
        using (var scope = store.BeginWork(selection.Fingerprint)) {
            // Job, arrangement and partition are read while the work scope is held and are reused
            // after it closes.
            job = scope.Store.Load(selection.Fingerprint) ?? throw new InvalidOperationException("尚無 PDF 處理紀錄，請先辨識或補框。");
            if (job.Pages.Count == 0 || !Path.GetExtension(job.Source).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("請選擇 PDF 工作紀錄。");
            job.ValidateExport(false, scope.Store);
            arrangement = new PageArrangementStore(scope.Store).Load(selection.Fingerprint, job.Pages.Count);
            // Pages marked Removed in the job are passed to the partition as excluded page
            // numbers.
            parts = selection.Partition(arrangement, job.Pages.Where(p => p.Removed).Select(p => p.Number).ToHashSet());
            // This license check covers every page in the job; the check after the scope covers
            // only the pages being exported.
            new Licensing(scope.Store).Require(new(job.Pages.Count, 0, 0, "pdf"));
        }
        List<PdfPageArrangementItem[]> outputs = [parts.Selected];
        // The remaining pages become a second output only when split is set and there is at least
        // one of them.
        if (split && parts.Remaining.Length > 0) outputs.Add(parts.Remaining);
        count = outputs.Sum(p => p.Length);
        new Licensing(store).Require(new(count, 0, 0, "pdf"));
        // The overall timeout grows with page count, and the second timeout is at least 120 s; for
        // example, 10 pages with PageTimeoutSeconds 60 give 3600 + 10 × 90 = 4500 s and max(120,
        // 90) = 120 s.
        var response = await worker.Request<PDFWorkspaceExportResult>(new(split
            ? "workspace-searchable-split" : "workspace-searchable-extract", source, Settings: settings,
            Output: destination, Job: job, MaxEdge: 1600, Pages: [.. selection.PageIDs],
            Arrangement: arrangement.Plan, ArrangementRevision: selection.Revision), token, progress,
            TimeSpan.FromSeconds(3600.0 + (double)count * (settings.PageTimeoutSeconds + 30)),
            TimeSpan.FromSeconds((long)Math.Max(120, settings.PageTimeoutSeconds + 30)));
        // The expected output paths follow the order of the outputs list, so expected[i] pairs
        // with outputs[i] and SearchableReports[i].
        var expected = (split && parts.Remaining.Length > 0 ? new[] { "選取頁面.pdf", "其餘頁面.pdf" } : ["選取頁面.pdf"])
            .Select(n => Path.Combine(destination, n)).ToArray();
        // The reply must show AgentVerified as false, carry a GUID record ID, and have one report
        // per output.
        if (response.Folder != destination || response.AgentVerified ||
            !Guid.TryParse(response.RecordID, out _) || !response.Outputs.SequenceEqual(expected) ||
            response.SearchableReports?.Length != outputs.Count)
            throw new InvalidDataException("可搜尋拆分回覆不符，請檢查輸出資料夾。");
        for (int i = 0; i < outputs.Count; i++) {
            var report = response.SearchableReports[i];
            // Blank pages are left out, and non-negative source pages are shifted to 1-based
            // numbers, so SourcePage 0 becomes 1 while negative values stay as they are.
            var allowed = outputs[i].Where(p => p.Blank is null).Select(p => p.SourcePage < 0 ? p.SourcePage : p.SourcePage + 1).ToHashSet();
            // Pages listed as without text must be distinct and must belong to that output's
            // allowed set; Proof must be null.
            if (report.Output != expected[i] || report.PageCount != outputs[i].Length || report.Proof is not null ||
                report.OmittedRegions < 0 || !File.Exists(expected[i]) || report.PagesWithoutText is null ||
                report.PagesWithoutText.Distinct().Count() != report.PagesWithoutText.Length ||
                report.PagesWithoutText.Any(p => !allowed.Contains(p)))
                throw new InvalidDataException("可搜尋拆分報告不符，請檢查輸出資料夾。");
        }
        // AgentVerified is set to false rather than copied from the reply.
        return new(response.Folder, response.Outputs, response.RecordID, false,
            response.SearchableReports, watch.Elapsed.TotalSeconds, response.Archives);
    }
}
