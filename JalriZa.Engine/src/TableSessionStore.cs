/*
 * Keeps table-extraction sessions on disk, one folder per session id under the local store root,
 * holding session.json, the extracted table batch as snapshot.json, and later content-addressed
 * snapshots under snapshots/. Open hashes the chosen sources, and that batch signature becomes the
 * session id; it then reuses the existing folder or extracts and moves a fully staged folder into
 * place. Most public entry points check the id through Folder, hold a per-session lease, and
 * compare an expected revision before acting; WriteNext advances the revision on every write.
 * Snapshots are checked against the fingerprint and cell counts recorded in the session before
 * use, and sources are re-hashed around long steps so changed originals are rejected rather than
 * mixed in.
 */
using System.Text.Json;
using JalriZa.Core;

namespace JalriZa.Engine;

/// <summary>
/// The shared workflow uses the same store and PDF worker with a null second argument;
/// ExportOriginal builds its own workflow with the caller's staging root instead.
/// </summary>
public sealed class TableSessionStore(LocalStore local, WorkerClient? pdfWorker = null) {
    private LocalStore store = local;
    private WorkerClient? pdfClient = pdfWorker;
    private readonly TableExtractionWorkflow workflow = new(local, null, pdfWorker);
    /// <summary>
    /// session.json may be at most 4 MiB. Snapshots and non-PDF sources may be at most 32 MiB.
    /// Identify raises the per-file cap for PDFs separately.
    /// </summary>
    private const int StateLimit = 4 * 1024 * 1024, SnapshotLimit = 32 * 1024 * 1024;
    /// <summary>
    /// The selected table index counts across all sources flattened in order. The reference is
    /// resolved at once through ReferenceSource, so a reference is only returned if it can already
    /// be resolved.
    /// </summary>
    public async Task<PdfTableReferenceSource> CapturePdfReference(string id, int expectedRevision, CancellationToken token = default) {
        Folder(id);
        // The lease stays held across Resume and resolution, so no other call on this session can
        // write in between.
        using var held = Lease(id);
        var opened = await Resume(id, token); var state = opened.Session;
        var selectedTables = opened.Batch.Sources.SelectMany(s => s.Tables).ToArray();
        // Example: sources with 3 and 2 tables give flattened indices 0 to 4, so a selection of 3
        // is the second source's first table; 5 or a changed revision rejects the capture.
        if (state.Revision != expectedRevision || state.SelectedTable is not { } selected || selected < 0 || selected >= selectedTables.Length) throw new IOException("表格選取已變更，請重新選取引用。");
        var reference = new PdfTableReference(id, state.SnapshotFingerprint, selectedTables[selected].SourceFingerprint, selected, state.SelectedCell);
        return await ReferenceSource(reference, state, null, token);
    }
    /// <summary>
    /// There is no revision check here: the reference is pinned by snapshot and source
    /// fingerprints. A non-null source path replaces the stored path as the file to navigate.
    /// </summary>
    public async Task<PdfTableReferenceSource> ResolvePdfReference(PdfTableReference reference, string? source = null, CancellationToken token = default) {
        reference.Validate(); Folder(reference.Session); using var held = Lease(reference.Session);
        var state = await Read(reference.Session, token);
        return await ReferenceSource(reference, state, source, token);
    }
    /// <summary>
    /// The batch is chosen by snapshot fingerprint. It is the current state when the fingerprints
    /// match, otherwise the history entry with that fingerprint applied to the state. With neither,
    /// this throws rather than falling back to current results.
    /// </summary>
    private async Task<PdfTableReferenceSource> ReferenceSource(PdfTableReference reference, TableSession state, string? source, CancellationToken token) {
        reference.Validate(); token.ThrowIfCancellationRequested();
        var batch = state.SnapshotFingerprint == reference.SnapshotFingerprint ? state
            : state.ExtractionHistory?.FirstOrDefault(h => h.SnapshotFingerprint == reference.SnapshotFingerprint)?.Applying(state)
                is { } historical ? historical
                : throw new InvalidDataException("找不到引用時的表格辨識版本，未改用目前結果。");
        // Snapshot reads the file that SnapshotPath picks for the chosen state and verifies its
        // hash. An older reference therefore loads its archived snapshot.
        var current = await Snapshot(batch, token);
        // Each entry pairs a source with the table's index inside that source, which navigation
        // and PdfSources need instead of the flattened index.
        var tables = current.Sources.SelectMany(input => input.Tables.Select((_, index) => (input, index))).ToArray();
        if (reference.Table >= tables.Length) throw new InvalidDataException("引用的表格已失效。");
        var (input, sourceIndex) = tables[reference.Table];
        // Only PDF sources with the referenced content hash and a known page count pass; the page
        // count sizes the page policy read below.
        if (input.Format != "pdf" || input.Fingerprint != reference.Fingerprint || input.PdfPageCount is not { } pageCount)
            throw new InvalidDataException("引用的PDF來源或完整頁數無效。");
        var path = source ?? input.Path; Safe(path);
        if (!Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("引用來源不是PDF。");
        // The override path is applied to the input so navigation and provenance read the file
        // actually being viewed.
        var referenced = input with { Path = path };
        // The hit is taken before validation and the page-policy check, both of which need its
        // position.
        var hit = PdfTableNavigation.Hit(referenced, sourceIndex, reference.Cell, token);
        await CaseSearchIndex.ValidateLocation(hit, token);
        var policies = new PdfTablePagePolicyStore(store);
        var policy = policies.Read(reference.Fingerprint, pageCount);
        // A page marked as removed in the policy blocks resolution; the reference itself is left
        // as is.
        if (!policy.Retains(hit.Position)) throw new InvalidDataException("引用所在頁已標記移除；取消移除後可再次查看，未改變引用。");
        var table = referenced.Tables[sourceIndex];
        var cells = reference.Cell is { } cell ? new[] { table.Cells[cell] } : table.Cells;
        // Cells are grouped by Row, rows sorted ascending, cells within a row sorted by Column;
        // cells join with tabs and rows with newlines. Example: (0,0,"A"), (1,0,"C"), (0,1,"B")
        // give "A\tB\nC".
        var preview = string.Join('\n', cells.GroupBy(c => c.Row).OrderBy(r => r.Key).Select(row => string.Join('\t', row.OrderBy(c => c.Column).Select(c => c.Text))));
        var validated = PdfTableProvenance.Validate(table, referenced.PdfSources![sourceIndex]);
        // The location is validated again and the policy must still be current after the slower
        // steps, so a change during them fails the call instead of returning mixed data.
        await CaseSearchIndex.ValidateLocation(hit, token);
        policies.RequireCurrent(policy);
        return new(reference, hit, preview, validated);
    }
    /// <summary>1-based numbers of the included tables, in the session's table order.</summary>
    internal static int[] Selection(TableSession state) => [.. state.Order.Where(state.Included.Contains).Select(i => i + 1)];
    /// <summary>
    /// Lowercase hex SHA-256. It serves as source fingerprint, snapshot fingerprint and the lease
    /// key input.
    /// </summary>
    private static string Hash(byte[] data) => Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(data));
    /// <summary>
    /// The root is validated and must exist before the path itself is validated; no substitute
    /// location is created.
    /// </summary>
    private void Safe(string path) { workflow.ValidatePath(store.Root); if (!Directory.Exists(store.Root)) throw new IOException("表格工作目錄不可用，未建立替代位置。"); workflow.ValidatePath(path); }
    /// <summary>
    /// The id format is checked before any path is built from it. Public methods call this first
    /// even when they ignore the result.
    /// </summary>
    private string Folder(string id) { if (!PageTransferSnapshot.HashValid(id)) throw new InvalidDataException("表格工作識別無效。"); var path = Path.Combine(store.Root, "TableExtractions", id); Safe(path); return path; }
    /// <summary>
    /// The same id always maps to the same lease name, so concurrent calls on one session
    /// serialize.
    /// </summary>
    private DocumentWorkLease Lease(string id) => new(store.Root, Hash(System.Text.Encoding.UTF8.GetBytes("table-" + id)));
    /// <summary>
    /// Serialization uses the shared options and rejects output over the limit; WriteNext calls
    /// this only for that size check.
    /// </summary>
    private static byte[] Encode<T>(T value, int limit) { var bytes = JsonSerializer.SerializeToUtf8Bytes(value, Json.Options); if (bytes.Length > limit) throw new InvalidDataException("表格工作紀錄過大。"); return bytes; }
    /// <summary>
    /// The length is checked once on open and again while streaming, so a file that grows after
    /// opening still cannot exceed the limit.
    /// </summary>
    private async Task<byte[]> ReadBytes(string path, int limit, CancellationToken token) {
        Safe(path); token.ThrowIfCancellationRequested();
        await using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 64 * 1024, true);
        if (input.Length > limit) throw new InvalidDataException("表格工作資料超過大小上限。");
        using var output = new MemoryStream(); var buffer = new byte[64 * 1024]; int count;
        while ((count = await input.ReadAsync(buffer, token)) > 0) { if (output.Length + count > limit) throw new InvalidDataException("表格工作資料超過大小上限。"); output.Write(buffer, 0, count); }
        return output.ToArray();
    }
    public async Task<TableSession> Read(string id, CancellationToken token = default) {
        // A missing file, oversize content or a JSON null all fail here rather than producing an
        // empty session.
        var value = JsonSerializer.Deserialize<TableSession>(await ReadBytes(Path.Combine(Folder(id), "session.json"), StateLimit, token), Json.Options) ?? throw new InvalidDataException("缺少表格工作。");
        // The stored id must equal the folder's id, so a session file copied into another
        // session's folder is rejected.
        value.Validate(token); if (value.Id != id) throw new InvalidDataException("表格工作識別不符。"); return value;
    }
    /// <summary>
    /// Each source is hashed and the batch is built with no tables; its Signature is what the rest
    /// of this class uses as the session id. Open, Resume and PublishExtraction call this to detect
    /// changed originals.
    /// </summary>
    private async Task<TableExtractionBatch> Identify(string[] paths, CancellationToken token, IReadOnlyDictionary<string, PdfTablePick[]>? pdfPicks = null) {
        if (paths.Length is < 1 or > 100) throw new InvalidDataException("一次請選擇1至100份Office或PDF文件。");
        var inputs = new List<TableExtractionInput>(); var seen = new HashSet<string>(); long total = 0;
        foreach (var path in paths) {
            Safe(path); token.ThrowIfCancellationRequested(); var format = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
            if (!OfficeTableExtraction.Supports(format) && format != "pdf") throw new InvalidDataException("目前表格工作支援DOCX、XLSX、PPTX、ODT及已選範圍的文字PDF。");
            // A PDF may be up to 128 MiB and other formats up to 32 MiB, and the running total
            // across all sources is capped at 128 MiB.
            var bytes = await ReadBytes(path, format == "pdf" ? 128 * 1024 * 1024 : SnapshotLimit, token); var digest = Hash(bytes); total += bytes.LongLength;
            // Duplicates are detected by content hash, so the same bytes under two paths are
            // rejected.
            if (total > 128L * 1024 * 1024 || !seen.Add(digest)) throw new InvalidDataException("來源清單重複或超過128MB。");
            // PDF picks are keyed by content digest, not path.
            var input = new TableExtractionInput(Path.GetFullPath(path), digest, format, Array.Empty<ExtractedTable>(), pdfPicks?.GetValueOrDefault(digest)); input.ValidatePdfMetadata(false); inputs.Add(input);
        }
        // Every pick key must match a supplied source; picks for documents not in the list are
        // rejected.
        if (pdfPicks is not null && pdfPicks.Keys.Any(k => !seen.Contains(k))) throw new InvalidDataException("PDF選取清單包含未提供的原件。");
        return TableExtractionBatch.Create(inputs.ToArray());
    }
    /// <summary>
    /// This checks the stored hash, then the format version (2 if any source is PDF, else 1), the
    /// signature against the session id, and source count. The flattened per-table cell counts must
    /// equal state.CellCounts. Per-source fingerprint, format and picks must match, and batch-wide
    /// totals stay at or under 100,000 cells, 4,000,000 characters and 200,000 origins.
    /// </summary>
    private async Task<TableExtractionBatch> Snapshot(TableSession state, CancellationToken token) {
        var bytes = await ReadBytes(SnapshotPath(state), SnapshotLimit, token);
        if (Hash(bytes) != state.SnapshotFingerprint) throw new InvalidDataException("保存的表格快照已變更，未套用舊選取。");
        var batch = JsonSerializer.Deserialize<TableExtractionBatch>(bytes, Json.Options) ?? throw new InvalidDataException("缺少表格快照。");
        if (batch.Version != (state.Sources.Any(s => s.Format == "pdf") ? 2 : 1) || batch.Signature != state.Id || batch.Sources is null || batch.Sources.Length != state.Sources.Length ||
            batch.Sources.Any(s => s is null || s.Tables is null || s.Tables.Any(t => t is null || t.Cells is null)) ||
            !batch.Sources.SelectMany(s => s.Tables).Select(t => t.Cells.Length).SequenceEqual(state.CellCounts)) throw new InvalidDataException("保存的表格快照已變更，未套用舊選取。");
        int cells = 0; long characters = 0; long provenance = 0;
        for (int index = 0; index < batch.Sources.Length; index++) {
            var input = batch.Sources[index];
            if (input.Fingerprint != state.Sources[index].Fingerprint || input.Format != state.Sources[index].Format || !PdfTablePick.Same(input.PdfPicks, state.Sources[index].PdfPicks)) throw new InvalidDataException("表格快照的來源不符。");
            input.ValidatePdfMetadata(true);
            foreach (var table in input.Tables) {
                table.Validate(token); if (table.SourceFingerprint != input.Fingerprint || table.Format != input.Format) throw new InvalidDataException("表格快照的來源不符。");
                cells += table.Cells.Length; characters += table.Cells.Sum(c => c.Text.Length); provenance += table.Cells.Sum(c => c.Origins.Length);
                if (cells > 100_000 || characters > 4_000_000 || provenance > 200_000) throw new InvalidDataException("表格快照過大。");
            }
        }
        // Paths come from the session rather than the snapshot, so sources moved and re-recorded
        // by Open resolve at their new location.
        return TableExtractionBatch.Create(batch.Sources.Select((s, i) => s with { Path = state.Sources[i].Path }).ToArray());
    }
    private static string[] SourcePaths(TableSession state) {
        // A stored path must be fully qualified and its extension must equal the recorded format,
        // otherwise the user has to re-select the originals.
        foreach (var source in state.Sources) if (!Path.IsPathFullyQualified(source.Path) || Path.GetExtension(source.Path).TrimStart('.').ToLowerInvariant() != source.Format)
            throw new InvalidDataException("請重新選擇此電腦上的原件位置。");
        return state.Sources.Select(s => s.Path).ToArray();
    }
    /// <summary>
    /// The snapshot is checked and the sources are re-hashed with their stored PDF picks; the
    /// signature must equal the id, meaning the originals are byte-for-byte unchanged. The returned
    /// flag is true, as for a reused session in Open.
    /// </summary>
    public async Task<ResumedTableSession> Resume(string id, CancellationToken token = default) {
        var state = await Read(id, token); var batch = await Snapshot(state, token);
        var identity = await Identify(SourcePaths(state), token, state.Sources.Where(s => s.PdfPicks is not null).ToDictionary(s => s.Fingerprint, s => s.PdfPicks!));
        if (identity.Signature != id) throw new IOException("原件已變更，請另開新的表格工作；既有選取保留。");
        return new(state, batch, true);
    }
    /// <summary>
    /// CreateDirectory succeeds when the folder exists; on non-Windows systems the owner-only mode
    /// is applied either way.
    /// </summary>
    private static void PrivateDirectory(string path) {
        Directory.CreateDirectory(path);
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path,
            UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }
    /// <summary>
    /// CreateNew throws if the file exists, so no file is overwritten. The mode is set before any
    /// data is written, and Flush(true) forces the data to disk before returning.
    /// </summary>
    private static async Task WriteNew(string path, byte[] data, CancellationToken token) {
        await using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, true);
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path,
            UnixFileMode.UserRead | UnixFileMode.UserWrite);
        await stream.WriteAsync(data, token); stream.Flush(true);
    }
    public async Task<ResumedTableSession> Open(string[] paths, CancellationToken token = default, Action? onExtract = null, Action<WorkerProgress>? progress = null, IReadOnlyDictionary<string, PdfTablePick[]>? pdfPicks = null) {
        var identity = await Identify(paths, token, pdfPicks); var destination = Folder(identity.Signature); using var lease = Lease(identity.Signature);
        // An existing folder is reused without extracting again. Its snapshot must verify and the
        // sources must hash the same as when the call began.
        if (Path.Exists(destination)) {
            var state = await Read(identity.Signature, token); var cached = await Snapshot(state, token); if ((await Identify(paths, token, pdfPicks)).Signature != state.Id) throw new IOException("讀取期間原件已變更，未更新既有工作。");
            var currentSources = identity.Sources.Select(TableSessionSource.From).ToArray();
            // When sources moved, a new revision records the new paths; the cached tables are
            // returned with those paths.
            if (!TableSessionSource.Same(state.Sources, currentSources)) state = WriteNext(state with { Sources = currentSources }, token);
            return new(state, TableExtractionBatch.Create(cached.Sources.Select((s, index) => s with { Path = state.Sources[index].Path }).ToArray()), true);
        }
        // Only a new session extracts; onExtract fires before any worker progress.
        onExtract?.Invoke(); progress?.Invoke(new("檢查表格", 0, paths.Length, 0)); var batch = await workflow.Inspect(paths, token, progress, pdfPicks);
        if (batch.Signature != identity.Signature) throw new IOException("讀取期間原件已變更，請重新開啟。");
        // The session's snapshot fingerprint is the hash of the exact bytes written below, which
        // Snapshot later verifies.
        var bytes = Encode(batch, SnapshotLimit); var value = TableSession.Create(batch, Hash(bytes)); value.Validate(token);
        // Safe runs before and after creating the parent so the created directory is validated as
        // well as the planned one.
        var parent = Path.GetDirectoryName(destination)!; Safe(parent); PrivateDirectory(parent); Safe(parent);
        var stage = Path.Combine(parent, $".stage-{Guid.NewGuid()}"); Safe(stage); PrivateDirectory(stage);
        // Both files go into a uniquely named staging folder beside the destination, which the
        // finally block removes whenever the move did not happen.
        try {
            await WriteNew(Path.Combine(stage, "snapshot.json"), bytes, token);
            await WriteNew(Path.Combine(stage, "session.json"), Encode(value, StateLimit), token);
            // The sources are hashed a third time after writing; a change since extraction
            // discards the staged work.
            if ((await Identify(paths, token, pdfPicks)).Signature != value.Id) throw new IOException("保存前原件已變更，未建立工作。");
            // Directory.Move publishes the whole folder in one step; it throws if the destination
            // was created meanwhile, and the stage is then deleted.
            token.ThrowIfCancellationRequested(); Safe(destination); Directory.Move(stage, destination);
            return new(value, batch, false);
        } finally { if (Directory.Exists(stage)) Directory.Delete(stage, true); }
    }
    /// <summary>
    /// Both the caller's copy and the stored copy must carry the expected revision, and from
    /// version 2 on the versions must match. A second window editing from the same revision
    /// therefore fails once the first has written.
    /// </summary>
    public async Task<TableSession> Save(TableSession value, int expectedRevision, CancellationToken token = default) {
        value.Validate(token); Folder(value.Id); using var lease = Lease(value.Id); var latest = await Read(value.Id, token);
        if (value.Revision != expectedRevision || latest.Revision != expectedRevision || latest.Version >= 2 && value.Version != latest.Version)
            throw new IOException("表格工作已由另一個視窗更新，請重新開啟；未覆寫其選取。");
        // Fields tied to sources and extraction results cannot change through Save; arrays are
        // compared by their JSON encoding. Only changes to other fields get past this and are
        // written by WriteNext.
        if (value.CreatedAt != latest.CreatedAt || value.SnapshotFingerprint != latest.SnapshotFingerprint || !value.CellCounts.SequenceEqual(latest.CellCounts) ||
            !TableSessionSource.Same(value.Sources, latest.Sources) || value.SnapshotArchived != latest.SnapshotArchived ||
            Json.Encode(value.ExtractionHistory) != Json.Encode(latest.ExtractionHistory) || Json.Encode(value.ChangedTables) != Json.Encode(latest.ChangedTables) || value.UnmatchedIncluded != latest.UnmatchedIncluded)
            throw new InvalidDataException("不可用新的來源覆寫既有表格工作。");
        return WriteNext(value, token);
    }
    public async Task<TableExtractionCompletion> ExportOriginal(string id, int expectedRevision, string output, CancellationToken token = default, string? stagingRoot = null) {
        // Resume re-hashes every source before the revision is compared.
        Folder(id); using var held = Lease(id); var resumed = await Resume(id, token); var state = resumed.Session;
        if (state.Revision != expectedRevision) throw new IOException("表格工作已更新，請重新開啟。");
        // Exports the included tables, in the session's order, from the saved snapshot of every
        // source; the workflow re-hashes each source before publishing.
        return await new TableExtractionWorkflow(store, stagingRoot, pdfClient).ExportOriginalSnapshot(resumed.Batch, Selection(state), output, token);
    }
    /// <summary>
    /// PDF sources return one navigation hit. Other formats return one hit per non-blank text unit
    /// of the selected table or cell, read through the reviewed document's store.
    /// </summary>
    public async Task<CaseSearchHit[]> SourceLocations(string id, int revision, CancellationToken token = default) {
        Folder(id); using var held = Lease(id); var resumed = await Resume(id, token); var session = resumed.Session;
        if (session.Revision != revision || session.SelectedTable is not { } selected) throw new IOException("請重新選取表格；保存的閱讀位置已更新。");
        var pairs = resumed.Batch.Sources.SelectMany(input => input.Tables.Select((table, index) => (input, sourceIndex: index, table))).ToArray();
        if (selected < 0 || selected >= pairs.Length) throw new InvalidDataException("表格位置已失效。");
        var (input, sourceIndex, table) = pairs[selected];
        // The work handle on the source fingerprint stays open until the hits are built.
        using var work = store.BeginWork(input.Fingerprint);
        if (input.Format == "pdf") {
            var pdfHit = PdfTableNavigation.Hit(input, sourceIndex, session.SelectedCell, token);
            await CaseSearchIndex.ValidateLocation(pdfHit, token);
            return [pdfHit];
        }
        var bytes = await ReadBytes(input.Path, SnapshotLimit, token);
        var reviewed = work.Store.Load(input.Fingerprint);
        if (reviewed is not null) _ = Documents.ReadText(bytes, input.Path, TextCoordinateContext.For(reviewed));
        // The text extraction version is resolved from the store and the reviewed job, which may
        // be null; it is passed to unit lookup and every hit.
        TextExtractionVersion version = TextCoordinateOwnership.Resolve(work.Store, input.Path, input.Fingerprint, reviewed);
        var units = TableSourceSelection.Units(bytes, table, session.SelectedCell, token, version).Where(u => !string.IsNullOrWhiteSpace(u.Text)).ToArray();
        // More than 1000 non-blank units is rejected; the user is asked to pick one cell instead.
        if (units.Length > 1000) throw new InvalidDataException("此表格段落很多，請先點選一個儲存格再前往原文。");
        // The file is read and hashed again; a mismatch with the recorded fingerprint discards the
        // units.
        if (Hash(await ReadBytes(input.Path, SnapshotLimit, token)) != input.Fingerprint) throw new IOException("原文件已變更，請重新開啟表格。");
        // Each hit spans its whole unit text, from offset 0 to the text's length, with a digest of
        // that text.
        return [.. units.Select(u => new CaseSearchHit(input.Fingerprint, input.Path, input.Format, u.Location, u.Text, u.Id, 0, u.Text.Length, DocumentAssistanceProtocol.Digest(u.Text), 0, null, null, version))];
    }
    /// <summary>
    /// Only single-source sessions are handled. The reviewed job must exist in the document store,
    /// and its Source is set to the session's path. The action runs while the session lease and the
    /// document work handle are both held.
    /// </summary>
    private async Task<T> WithReviewed<T>(string id, int revision, Func<ResumedTableSession, Job, LocalStore, Task<T>> action, CancellationToken token) {
        Folder(id); using var held = Lease(id); var resumed = await Resume(id, token); var state = resumed.Session;
        if (state.Revision != revision) throw new IOException("表格工作已更新，請重新開啟。");
        if (state.Sources.Length != 1) throw new InvalidDataException("遮蔽表格目前請一次選擇一份已辨識文件；多文件原文萃取仍可使用。");
        var source = state.Sources[0]; using var work = store.BeginWork(source.Fingerprint);
        var job = work.Store.Load(source.Fingerprint) ?? throw new InvalidDataException("請先在主視窗完成文件辨識。"); job.Source = source.Path;
        return await action(resumed, job, work.Store);
    }
    public async Task<ReviewedTablePreview> PreviewReviewed(string id, int revision, bool reversible, CancellationToken token = default) {
        // This read only routes: multi-source or PDF sessions go to the batch transaction, which
        // gets the revision and reversible flag.
        var state = await Read(id, token); if (state.Sources.Length > 1 || state.Sources.Any(s => s.Format == "pdf")) return await ReviewedTableBatchTransaction.Preview(store, id, revision, reversible, token, pdfClient);
        return await WithReviewed(id, revision, async (resumed, job, documentStore) => {
            // The requested mode must equal the mode saved in the session.
            if (resumed.Session.EffectiveOutputMode != (reversible ? "reversible" : "permanent"))
                throw new IOException("輸出模式與保存的工作不符，請重新載入。");
            job.ValidateExport(false, documentStore); var bytes = Documents.ReadTextBytes(job.Source);
            var format = Path.GetExtension(job.Source).TrimStart('.').ToLowerInvariant();
            if (resumed.Batch.Sources.Sum(s => s.Tables.Length) == 0) throw new InvalidDataException("沒有可預覽的表格。");
            // Every table is numbered 1 to N, so the preview covers all tables.
            var reviewed = ReviewedTableWorkbook.Prepare(bytes, format, job, documentStore, reversible, Enumerable.Range(1, resumed.Batch.Sources.Sum(s => s.Tables.Length)).ToArray(), token);
            // The prepared origins must equal the saved tables by JSON, so a source that now
            // parses differently does not receive the old selection.
            if (Json.Encode(reviewed.Origins) != Json.Encode(resumed.Batch.Sources.SelectMany(s => s.Tables).ToArray())) throw new IOException("目前解析結果與保存的表格位置不同，未套用舊選取。");
            await LocalStore.ValidateSource(job, token); documentStore.RequireCurrent(job);
            // The proof starts with the mode, so a proof made for one mode carries that mode into
            // ExportReviewed.
            var proof = (reversible ? "reversible:" : "permanent:") + ExportProof.Capture(job, documentStore);
            return new ReviewedTablePreview(reviewed.Tables, proof);
        }, token);
    }
    public async Task<ReviewedTableExportCompletion> ExportReviewed(string id, int revision, bool reversible, string proof, string output, CancellationToken token = default) {
        // Routing matches PreviewReviewed, so a proof goes back to the same path that produced it.
        var state = await Read(id, token); if (state.Sources.Length > 1 || state.Sources.Any(s => s.Format == "pdf")) return await ReviewedTableBatchTransaction.Export(store, id, revision, reversible, proof, output, token, null, pdfClient);
        return await WithReviewed(id, revision, async (resumed, job, documentStore) => {
            if (resumed.Session.EffectiveOutputMode != (reversible ? "reversible" : "permanent"))
                throw new IOException("輸出模式與保存的工作不符，請重新載入。");
            // The preview proof carries the output mode prefix; the export re-checks it, the source
            // and the store before publishing.
            return await ReviewedTableExport.Run(job, documentStore, reversible, Selection(resumed.Session), output, token, null, proof);
        }, token);
    }
    /// <summary>
    /// Once a session is archived, only snapshots/&lt;fingerprint&gt;.json is read and
    /// snapshot.json is ignored.
    /// </summary>
    private string SnapshotPath(TableSession state) => state.SnapshotArchived == true
        ? Path.Combine(Folder(state.Id), "snapshots", $"{state.SnapshotFingerprint}.json")
        : Path.Combine(Folder(state.Id), "snapshot.json");
    /// <summary>
    /// Snapshots are stored by content hash. An existing file must be byte-identical and is then
    /// left alone; otherwise the bytes are staged and moved in, and File.Move fails rather than
    /// overwrite a file created meanwhile.
    /// </summary>
    private async Task Archive(byte[] bytes, string id, string digest, CancellationToken token) {
        if (bytes.Length > SnapshotLimit || digest != Hash(bytes)) throw new InvalidDataException("表格版本內容不符，未切換結果。");
        var directory = Path.Combine(Folder(id), "snapshots"); Safe(directory); PrivateDirectory(directory); Safe(directory);
        var file = Path.Combine(directory, digest + ".json"); Safe(file);
        if (File.Exists(file)) {
            if (!(await ReadBytes(file, SnapshotLimit, token)).AsSpan().SequenceEqual(bytes)) throw new InvalidDataException("舊表格版本已損壞，未覆寫或切換結果。");
            return;
        }
        var stage = Path.Combine(directory, $".stage-{Guid.NewGuid()}"); Safe(stage);
        try { await WriteNew(stage, bytes, token); token.ThrowIfCancellationRequested(); Safe(file); File.Move(stage, file); }
        finally { if (File.Exists(stage)) File.Delete(stage); }
    }
    private async Task<ResumedTableSession> PublishExtraction(TableSession candidate, TableExtractionBatch batch, ResumedTableSession prior, CancellationToken token) {
        // Up to 100 history entries are kept; nothing is deleted to make room.
        if ((prior.Session.ExtractionHistory?.Length ?? 0) >= 100) throw new InvalidDataException("此表格已保留100個萃取版本，請先備份並另建工作；未刪除舊版本。");
        var previous = await ReadBytes(SnapshotPath(prior.Session), SnapshotLimit, token);
        var text = Encode(batch, SnapshotLimit);
        // Versions 5 (with PDF) and 4 mark archived sessions. The prior state is appended to
        // history so its snapshot fingerprint stays resolvable.
        var next = candidate with {
            Version = candidate.Sources.Any(s => s.Format == "pdf") ? 5 : 4, SnapshotArchived = true,
            SnapshotFingerprint = Hash(text), ExtractionHistory = [.. prior.Session.ExtractionHistory ?? [], TableSessionExtraction.Capture(prior.Session)]
        };
        // Both the old and new snapshots are archived, and the new one is read back through
        // Snapshot, before the session points at it.
        next.Validate(token); await Archive(previous, prior.Session.Id, prior.Session.SnapshotFingerprint, token);
        await Archive(text, prior.Session.Id, next.SnapshotFingerprint, token); await Snapshot(next, token);
        var identity = await Identify(SourcePaths(prior.Session), token, prior.Session.Sources.Where(s => s.PdfPicks is not null).ToDictionary(s => s.Fingerprint, s => s.PdfPicks!));
        // The sources must hash the same and the stored session must still equal the one this call
        // started from, so a write made meanwhile cancels the switch.
        if (identity.Signature != prior.Session.Id || Json.Encode(await Read(prior.Session.Id, token)) != Json.Encode(prior.Session)) throw new IOException("重新辨識期間來源或工作已變更，未切換結果。");
        token.ThrowIfCancellationRequested(); return new(WriteNext(next, token), batch, false);
    }
    /// <summary>
    /// The history cap is checked before the costly extraction as well as in PublishExtraction.
    /// Migrate builds the new state from the prior session, its batch and the fresh extraction.
    /// </summary>
    public async Task<ResumedTableSession> Reextract(string id, int expectedRevision, CancellationToken token = default, Action<WorkerProgress>? progress = null) {
        Folder(id); using var held = Lease(id); var prior = await Resume(id, token);
        if (prior.Session.Revision != expectedRevision) throw new IOException("表格工作已更新，未使用過期選取重新辨識。");
        if ((prior.Session.ExtractionHistory?.Length ?? 0) >= 100) throw new InvalidDataException("已保留100個萃取版本，請先備份並另建工作。");
        var current = await workflow.Inspect(SourcePaths(prior.Session), token, progress, prior.Session.Sources.Where(s => s.PdfPicks is not null).ToDictionary(s => s.Fingerprint, s => s.PdfPicks!));
        if (current.Signature != id) throw new IOException("來源已變更，原表格結果保留。");
        return await PublishExtraction(TableSessionReextraction.Migrate(prior.Session, prior.Batch, current), current, prior, token);
    }
    public async Task<ResumedTableSession> RestoreExtraction(string id, int expectedRevision, string extractionId, CancellationToken token = default) {
        Folder(id); using var held = Lease(id); var prior = await Resume(id, token);
        var history = prior.Session.ExtractionHistory?.FirstOrDefault(e => e.Id == extractionId);
        if (prior.Session.Revision != expectedRevision || history is null) throw new IOException("表格版本已變更或不存在，請重新載入。");
        // The restored state keeps the current output mode instead of the one saved with the
        // history entry.
        var restored = history.Applying(prior.Session) with { OutputMode = prior.Session.EffectiveOutputMode };
        var current = await Snapshot(restored, token);
        // Changed tables are recomputed against the batch being replaced and the unmatched count
        // is reset. Because publishing appends the prior state, the restore itself becomes
        // undoable.
        restored = restored with { ChangedTables = TableSessionReextraction.Migrate(prior.Session, prior.Batch, current).ChangedTables, UnmatchedIncluded = 0 };
        return await PublishExtraction(restored, current, prior, token);
    }
    /// <summary>
    /// The revision is incremented, and the storage version and effective output mode are written
    /// as explicit values. UpdatedAt only moves forward: the fixed-width UTC stamps sort ordinally,
    /// so if the clock now reads earlier than the stored stamp, the stored stamp is kept.
    /// </summary>
    private TableSession WriteNext(TableSession value, CancellationToken token) {
        var now = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
        var next = value with { Version = value.StorageVersion, OutputMode = value.EffectiveOutputMode, Revision = value.Revision + 1, UpdatedAt = string.CompareOrdinal(now, value.UpdatedAt) > 0 ? now : value.UpdatedAt }; next.Validate(token); Encode(next, StateLimit);
        var path = Path.Combine(Folder(value.Id), "session.json"); Safe(path); token.ThrowIfCancellationRequested(); LocalStore.Write(path, next); return next;
    }
}
