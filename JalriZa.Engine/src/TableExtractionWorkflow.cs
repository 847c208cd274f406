/*
 * Inspects Office and PDF documents for tables and exports a chosen subset as a new XLSX workbook.
 * Inspect checks every path for links, reads and SHA-256-fingerprints each file, rejects
 * duplicates and oversize batches, checks license capacity, and extracts tables, in-process for
 * Office formats and through the worker process once per pick for PDFs. The resulting batch
 * carries a signature that ExportOriginal requires back. Export inspects again, compares
 * signatures, and then ExportOriginalSnapshot verifies fingerprints, writes the workbook in a
 * staging folder beside the output, moves it into place and records an archive receipt. Dispatch
 * maps a worker request onto one of these operations.
 */
using JalriZa.Core;
namespace JalriZa.Engine
{
    public sealed class TableExtractionWorkflow
    {
        /// <summary>
        /// The store supplies the root, the shared root, settings and the optional workspace;
        /// stagingRoot, when set, must sit directly inside the output's directory; pdfWorker is
        /// required only for PDF inputs.
        /// </summary>
        private LocalStore store; private string stagingRoot; private WorkerClient pdfWorker;
        public TableExtractionWorkflow(LocalStore store, string? stagingRoot = null, WorkerClient? pdfWorker = null) { this.store = store; this.stagingRoot = stagingRoot; this.pdfWorker = pdfWorker; }
        /// <summary>
        /// Document paths get the link checks plus the workspace check, unlike the shared license
        /// root.
        /// </summary>
        public void ValidatePath(string path) => ValidateLocation(path, true);
        /// <summary>
        /// Walks from the full path up through every ancestor to the filesystem root, failing on
        /// any link or reparse point, so /Users/a/doc.docx checks /Users/a/doc.docx, /Users/a,
        /// /Users and /. Only the macOS /tmp and /var links to their /private targets are let
        /// through.
        /// </summary>
        private void ValidateLocation(string path, bool document)
        {
            if (!Path.IsPathFullyQualified(path)) throw new IOException("表格工作路徑無效。");
            // Path.GetDirectoryName returns null once the root has been checked, which ends the
            // loop.
            for (string? current = Path.GetFullPath(path); current != null; current = Path.GetDirectoryName(current))
            {
                var node = new FileInfo(current);
                string? link = node.LinkTarget;
                if (link is not null)
                {
                    // Apple CoreFoundation exposes /tmp and /var to normal
                    // apps as compatibility links. These exact framework links
                    // are safe holders; any redirected ancestor still fails.
                    if (!(OperatingSystem.IsMacOS() && ((current == "/tmp" && (link == "/private/tmp" || link == "private/tmp")) || (current == "/var" && (link == "/private/var" || link == "private/var")))))
                        throw new IOException("表格工作不可使用連結。");
                }
                else if (node.Exists && node.Attributes.HasFlag(FileAttributes.ReparsePoint))
                    throw new IOException("表格工作不可使用連結。");
            }
            // The workspace check runs only when the document flag is set, after the whole
            // ancestor walk has passed.
            if (document) store.Workspace?.RequirePath(path, false);
        }
        /// <summary>
        /// The store root must pass the link checks and already exist; it is never created here.
        /// </summary>
        private void CheckRoot() { ValidatePath(store.Root); if (!Directory.Exists(store.Root)) throw new IOException("表格工作目錄不可用，未建立替代位置。"); }
        /// <summary>
        /// The shared root is checked without the workspace rule and must already exist before
        /// Licensing reads the status.
        /// </summary>
        internal LicenseStatus LicenseStatus()
        {
            ValidateLocation(store.SharedRoot, false);
            if (!Directory.Exists(store.SharedRoot)) throw new IOException("共用授權目錄不可用，未建立新的試用狀態。");
            return new Licensing(store).Status();
        }
        /// <summary>
        /// PDFs are measured only by their full page count. Office documents are parsed for their
        /// size info only when the license is not full.
        /// </summary>
        private static void RequireCapacity(byte[] bytes, string format, LicenseStatus status, int? pdfPageCount = null)
        {
            if (format == "pdf")
            {
                // The pattern rejects null, 0 and anything above 5000, so a count of 5001 throws
                // before the license is consulted.
                if (pdfPageCount is not >= 1 or > 5000) throw new InvalidDataException("PDF工作缺少完整來源頁數，請重新建立表格工作。");
                status.Require(new DocumentInfo(pdfPageCount.Value, 0d, 0d, "pdf", 0, 0)); return;
            }
            if (!status.Full) status.Require(OfficeTableExtraction.ReadDocument(bytes, format).Info);
        }
        /// <summary>
        /// Rejects by the reported length first, then counts bytes while reading, so a file that
        /// grows after opening still stops at the limit.
        /// </summary>
        private static async Task<byte[]> Read(string path, CancellationToken token, int limit = 32 * 1024 * 1024)
        {
            await using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, useAsync: true);
            if (input.Length > limit) throw new InvalidDataException("原件超過此格式的讀取上限。");
            using var result = new MemoryStream(); var buffer = new byte[64 * 1024]; int count;
            while ((count = await input.ReadAsync(buffer, token)) > 0) { if (result.Length + count > limit) throw new InvalidDataException("原件超過此格式的讀取上限。"); result.Write(buffer, 0, count); }
            return result.ToArray();
        }
        /// <summary>
        /// The lowercase hex digest is the fingerprint used for duplicate detection, pick lookup,
        /// signature matching and change detection.
        /// </summary>
        private static string Hash(byte[] data) => Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(data));
        public async Task<TableExtractionBatch> Inspect(string[] sources, CancellationToken token = default, Action<WorkerProgress>? progress = null, IReadOnlyDictionary<string, PdfTablePick[]>? pdfPicks = null)
        {
            // Cancellation and the root are checked before any source is touched.
            token.ThrowIfCancellationRequested(); CheckRoot();
            if (sources.Length is < 1 or > 100) throw new InvalidDataException("一次請選擇1至100份Office或PDF文件。");
            // Every path and extension is checked in a first pass, so one bad entry fails the
            // batch before the license is read or any file is loaded.
            foreach (var source in sources) { ValidatePath(source); if (!OfficeTableExtraction.Supports(Path.GetExtension(source).TrimStart('.').ToLowerInvariant()) && !Path.GetExtension(source).Equals(".pdf", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("表格萃取支援DOCX、XLSX、PPTX、ODT及已選範圍的PDF。"); }
            var status = LicenseStatus();
            var inputs = new List<TableExtractionInput>(); var seen = new HashSet<string>(); int bytesTotal = 0, cells = 0, text = 0, tables = 0, origins = 0;
            for (int index = 0; index < sources.Length; index++)
            {
                // The path is checked again just before reading, since the first pass and this
                // read are separated by awaits.
                token.ThrowIfCancellationRequested(); var source = sources[index]; ValidatePath(source); string format = Path.GetExtension(source).TrimStart('.').ToLowerInvariant();
                // PDFs may be up to 128 MiB each, other formats 32 MiB.
                var bytes = await Read(source, token, format == "pdf" ? 128 * 1024 * 1024 : 32 * 1024 * 1024); string fingerprint = Hash(bytes);
                // Duplicates are detected by content, so two paths holding identical bytes are
                // rejected.
                if (!seen.Add(fingerprint)) throw new InvalidDataException("清單有內容相同的文件，請移除重複項目。");
                // The 128 MiB cap applies to the whole batch: a 100 MiB PDF plus a 30 MiB DOCX
                // gives 130 MiB and throws.
                bytesTotal += bytes.Length; if (bytesTotal > 128 * 1024 * 1024) throw new InvalidDataException("此批原件超過128MB，請分批處理。");
                // Picks are keyed by content fingerprint, not by path.
                var picks = pdfPicks?.GetValueOrDefault(fingerprint);
                ExtractedTable[] suppliedTables;
                PdfTableCellSource[][]? suppliedLocations = null;
                int? pdfPageCount = null;
                if (format == "pdf")
                {
                    // A PDF needs both a pick list for its fingerprint and a worker; neither is
                    // optional.
                    if (picks is null || pdfWorker is null) throw new InvalidDataException("請指定PDF表格範圍與可用的本機CLI工作程序。");
                    PdfTablePick.Validate(picks);
                    var extractedTables = new List<ExtractedTable>(); var locations = new List<PdfTableCellSource[]>(); int serializedBytes = 0;
                    foreach (var selection in picks)
                    {
                        // Each pick is a separate worker run, and each run loads the settings
                        // again.
                        var extracted = await NativePdfTableProcess.Run(pdfWorker, source, new NativePdfTableSelection(fingerprint, selection.Page, selection.TableIndex, selection.Region), token, null, null, progress, store.LoadSettings());
                        // Every pick of one PDF must report the same total page count, and that
                        // count is checked against the license on each pass.
                        if (pdfPageCount is not null && pdfPageCount != extracted.SourcePageCount) throw new InvalidDataException("PDF完整來源頁數不一致。");
                        pdfPageCount = extracted.SourcePageCount;
                        RequireCapacity(bytes, format, status, pdfPageCount);
                        // The serialized size of each worker result is summed per PDF and capped
                        // at 32 MiB.
                        serializedBytes += System.Text.Encoding.UTF8.GetByteCount(Json.Encode(extracted));
                        if (serializedBytes > 32 * 1024 * 1024) throw new InvalidDataException("PDF表格預覽資料過大，請分批處理。");
                        extractedTables.Add(extracted.Table);
                        locations.Add(extracted.Sources);
                        // The per-PDF totals are recomputed over all tables so far after each
                        // pick: at most 100,000 cells and 4,000,000 text characters.
                        if (extractedTables.Sum(t => t.Cells.Length) > 100000 || extractedTables.Sum(t => t.Cells.Sum(c => c.Text.Length)) > 4_000_000) throw new InvalidDataException("此批表格資料過多，請分批處理。");
                    }
                    suppliedTables = [.. extractedTables]; suppliedLocations = [.. locations];
                }
                else
                {
                    // Picks are meaningful only for PDFs, so an Office file that has picks is
                    // rejected rather than ignored.
                    if (picks is not null) throw new InvalidDataException("Office工作不可混用PDF表格範圍。");
                    RequireCapacity(bytes, format, status);
                    suppliedTables = OfficeTableExtraction.Extract(bytes, format, token);
                }
                // Running batch totals are checked after each document: 200,000 origins, 1000
                // tables, 100,000 cells and 4,000,000 characters.
                origins += suppliedTables.Sum(t => t.Cells.Sum(c => c.Origins.Length));
                tables += suppliedTables.Length; cells += suppliedTables.Sum(t => t.Cells.Length); text += suppliedTables.Sum(t => t.Cells.Sum(c => c.Text.Length));
                if (origins > 200_000 || tables > 1000 || cells > 100_000 || text > 4_000_000) throw new InvalidDataException("此批表格資料過多，請分批處理。");
                // Office inputs are stored with null picks, locations and page count.
                inputs.Add(new(Path.GetFullPath(source), fingerprint, format, suppliedTables, picks, suppliedLocations, pdfPageCount));
                progress?.Invoke(new WorkerProgress("檢查表格", index + 1, sources.Length, 0));
            }
            // Pick entries whose fingerprint matches no loaded source are rejected only after all
            // files have been read.
            if (pdfPicks != null && pdfPicks.Keys.Any(k => !seen.Contains(k))) throw new InvalidDataException("PDF選取清單包含未提供的原件。");
            var batch = TableExtractionBatch.Create([.. inputs]);
            if (System.Text.Encoding.UTF8.GetByteCount(Json.Encode(batch)) > 32 * 1024 * 1024) throw new InvalidDataException("表格預覽資料過大，請分批處理。");
            // Verify without a license status re-reads each source to confirm it has not changed
            // since extraction.
            await Verify(batch, token); return batch;
        }
        /// <summary>
        /// Re-reads each source and compares its hash with the stored fingerprint; when a status is
        /// passed, capacity is checked again from the fresh bytes and the recorded page count.
        /// </summary>
        private async Task Verify(TableExtractionBatch batch, CancellationToken token, LicenseStatus? status = null)
        {
            CheckRoot();
            foreach (var item in batch.Sources)
            {
                token.ThrowIfCancellationRequested(); ValidatePath(item.Path);
                item.ValidatePdfMetadata(true);
                var bytes = await Read(item.Path, token, item.Format == "pdf" ? 128 * 1024 * 1024 : 32 * 1024 * 1024);
                if (Hash(bytes) != item.Fingerprint) throw new IOException("原件已變更，請重新檢查表格後再匯出。");
                if (status is not null) RequireCapacity(bytes, item.Format, status, item.PdfPageCount);
            }
        }
        /// <summary>
        /// Runs a full inspection again and requires the caller's signature to match it, so any
        /// change in content or source order fails before anything is written.
        /// </summary>
        public async Task<TableExtractionCompletion> ExportOriginal(string[] sources, string signature, int[]? selected, string output, CancellationToken token = default, Action<string>? beforePublish = null, Action<WorkerProgress>? progress = null, IReadOnlyDictionary<string, PdfTablePick[]>? pdfPicks = null)
        {
            token.ThrowIfCancellationRequested(); CheckRoot(); ValidatePath(output);
            // These output and signature checks run before the costly inspection.
            if (!Path.GetExtension(output).Equals(".xlsx", StringComparison.OrdinalIgnoreCase) || Path.Exists(output) || new FileInfo(output).LinkTarget != null || !PageTransferSnapshot.HashValid(signature))
                throw new InvalidDataException("請選擇尚未存在的XLSX檔名，並使用最新表格檢查識別。");
            var current = await Inspect(sources, token, progress, pdfPicks); if (current.Signature != signature) throw new IOException("來源或清單順序已變更，請重新檢查表格。");
            return await ExportOriginalSnapshot(current, selected, output, token, beforePublish);
        }
        internal async Task<TableExtractionCompletion> ExportOriginalSnapshot(TableExtractionBatch batch, int[]? selected, string output, CancellationToken token = default, Action<string>? beforePublish = null)
        {
            token.ThrowIfCancellationRequested(); CheckRoot(); ValidatePath(output);
            // A fresh license status is read here, so capacity is enforced against the current
            // license, not the one seen at inspection.
            await Verify(batch, token, LicenseStatus());
            // The output checks are repeated because Verify awaited file reads and the target may
            // have appeared meanwhile.
            if (!Path.GetExtension(output).Equals(".xlsx", StringComparison.OrdinalIgnoreCase) || Path.Exists(output) || new FileInfo(output).LinkTarget != null) throw new InvalidDataException("請選擇尚未存在的XLSX檔名。");
            // Archiving defaults to on when the setting is unset.
            bool archiveEnabled = store.LoadSettings().ArchiveExports ?? true; string signature = batch.Signature;
            // Tables are numbered from 1 across the whole batch in source order: with two sources
            // of 2 and 3 tables, number 4 is the second table of the second source. A null
            // selection means every table.
            var all = batch.Sources.SelectMany(s => s.Tables).ToArray(); int[] selection = selected ?? Enumerable.Range(1, all.Length).ToArray();
            // The selection must be non-empty, free of repeats and inside 1..count, and the batch
            // must contain at least one table.
            if (all.Length == 0 || selection.Length == 0 || selection.Distinct().Count() != selection.Length || selection.Any(n => n < 1 || n > all.Length)) throw new InvalidDataException("請選擇有效且不重複的表格編號（由1起算）。");
            var directory = Path.GetDirectoryName(output)!;
            if (stagingRoot != null)
            {
                ValidatePath(stagingRoot);
                // The staging root must exist and its parent must equal the output directory,
                // compared case-insensitively on Windows.
                if (!Directory.Exists(stagingRoot) || !string.Equals(Path.GetDirectoryName(stagingRoot), directory, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)) throw new IOException("表格暫存必須在輸出目錄同一層，未改用其他位置。");
            }
            // Each export gets its own uniquely named staging folder, which on non-Windows systems
            // is limited to the owner.
            string stage = Path.Combine((stagingRoot ?? directory), ".jalriza-table-" + Guid.NewGuid().ToString("N")); ValidatePath(stage); Directory.CreateDirectory(stage);
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(stage, UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead);
            try
            {
                // The workbook holds the tables in the order of the selection, not in batch order.
                string temp = Path.Combine(stage, "tables.xlsx"); var data = ExtractedTableWorkbook.OriginalData([.. selection.Select(n => all[n - 1])], token);
                // CreateNew fails if the file exists, and Flush(true) forces the bytes to disk
                // before the file is later re-hashed and moved.
                token.ThrowIfCancellationRequested(); await using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true)) { await stream.WriteAsync(data, token); stream.Flush(true); }
                string hash = Hash(data);
                var archiveInputs = new List<ExportArchiveInput>();
                var origins = new List<ExportTableOrigin>();
                // Each exported table is linked to an archive input, one per distinct source,
                // added in order of first appearance.
                foreach (var table in selection.Select(n => all[n - 1]))
                {
                    // Single depends on fingerprints being unique in the batch, which Inspect's
                    // duplicate check enforces.
                    var source = batch.Sources.Single(candidate => candidate.Fingerprint == table.SourceFingerprint);
                    int inputIndex = archiveInputs.FindIndex(candidate => candidate.SourceHash == source.Fingerprint);
                    if (inputIndex < 0)
                    {
                        inputIndex = archiveInputs.Count;
                        // Office sources are archived with a page count of 0.
                        archiveInputs.Add(new ExportArchiveInput(source.Path, source.Fingerprint, source.PdfPageCount ?? 0));
                    }
                    origins.Add(new ExportTableOrigin(inputIndex, table.Part, table.TableIndex, table.SourceIndex));
                }
                var preparedReceipt = new ExportArchiveRecord(
                    4,
                    Guid.NewGuid().ToString("D"),
                    DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture),
                    archiveInputs[0].Source,
                    archiveInputs[0].SourceHash,
                    null,
                    null,
                    output,
                    hash,
                    data.LongLength,
                    "original",
                    "notApplicable",
                    null,
                    [.. archiveInputs],
                    null,
                    [.. origins]
                );
                // The receipt is validated before publishing, so an invalid record stops the
                // export before the output exists.
                preparedReceipt.Validate();
                // The callback receives the staged path; afterwards sources are verified again and
                // both paths rechecked for links.
                beforePublish?.Invoke(temp); token.ThrowIfCancellationRequested(); await Verify(batch, token); ValidatePath(output); ValidatePath(temp);
                // The staged file is re-read and hashed so a change during the callback aborts the
                // export, and File.Move without overwrite fails if the output now exists.
                if (Hash(await Read(temp, token, 32 * 1024 * 1024)) != hash) throw new IOException("表格暫存內容已變更，未匯出。"); token.ThrowIfCancellationRequested(); File.Move(temp, output, false);
                // The archive step runs only after the workbook has been moved into place.
                var archive = await new ExportArchiver(store.Root).Finish(archiveEnabled, () => Task.FromResult(preparedReceipt));
                return new(output, signature, hash, selection.Length, false, false, archive);
            }
            finally { try { Directory.Delete(stage, true); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
        }
        /// <summary>
        /// Builds a workflow on a default LocalStore; the staging root comes from the
        /// JALRIZA_JOB_TEMP environment variable for exports only.
        /// </summary>
        public static async Task<object> Dispatch(WorkerRequest request, CancellationToken token, WorkerClient? pdfWorker = null)
        {
            string[] sources = request.Sources ?? [request.Source];
            // The list must be non-empty and its first entry must name the same full path as
            // Source.
            if (sources.Length == 0 || !string.Equals(Path.GetFullPath(request.Source), Path.GetFullPath(sources[0]), OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)) throw new InvalidDataException("表格來源清單不符。");
            var workflow = new TableExtractionWorkflow(new LocalStore(null), request.Operation == "tables-export-original" ? Environment.GetEnvironmentVariable("JALRIZA_JOB_TEMP") : null, pdfWorker);
            Action<WorkerProgress> progress = p => { if (request.ProgressFile != null) LocalStore.Write(request.ProgressFile, p); };
            // Any operation other than tables-inspect is run as an export, which requires both a
            // signature and an output path.
            return request.Operation == "tables-inspect" ? await workflow.Inspect(sources, token, progress, request.PdfPicks) : await workflow.ExportOriginal(sources, request.TableSignature ?? throw new InvalidDataException("缺少表格檢查識別。"), request.TableSelection, request.Output ?? throw new InvalidDataException("請指定輸出XLSX。"), token, null, progress, request.PdfPicks);
        }
    }
}
