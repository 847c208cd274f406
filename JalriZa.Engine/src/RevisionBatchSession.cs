/*
 * Runs a document rewrite as numbered batches whose accepted responses persist on disk, so a later
 * call resumes instead of resending finished batches. Prepare hashes the source bytes, plans
 * batches from the extracted units, and digests the fingerprint, model and every batch prompt into
 * the prepared object. Status and Run reload saved records from a folder keyed by the fingerprint
 * and the prepared identity, validating each again. Run sends only missing batches to the caller's
 * completion function and writes one record per batch. Unchanged rechecks the source hash and
 * extraction version around every step, so records from a changed source are never mixed in.
 */
using JalriZa.Core;

namespace JalriZa.Engine;

/// <summary>
/// 依序處理與文件改稿 evidence 同一批來源單位；每批驗證成功前不產生任何部分結果。
/// </summary>
public sealed class RevisionBatchSession
{
    private readonly LocalStore store;

    public RevisionBatchSession(LocalStore store)
    {
        this.store = store;
    }

    public async Task<RevisionBatchPrepared> Prepare(
        string source,
        string mode,
        string? language,
        string modelIdentity,
        CancellationToken token = default)
    {
        if (store.IsIsolated)
            throw new InvalidOperationException("保管庫改稿尚未開放，請先以一般文件工作使用。");
        if (!RevisionDraft.ValidHash(modelIdentity))
            throw new InvalidDataException("全文改稿需要有效的模型與設定識別碼。");
        if (!TextDocument.Supports(source))
            throw new InvalidDataException("全文改稿目前支援文字與 Office 文件；PDF／圖片請先轉成文字文件。");
        // A full path lets every later recheck in Unchanged read the same file.
        source = Path.GetFullPath(source);
        token.ThrowIfCancellationRequested();
        byte[] bytes = Documents.ReadTextBytes(source);
        // The lowercase hex SHA-256 keys the work scope and the record folder, and Unchanged
        // compares it with LocalStore.Fingerprint.
        string fingerprint = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(bytes));
        using DocumentWorkScope work = store.BeginWork(fingerprint);
        var (document, _) = RevisionDraftSession.Read(work.Store, source, bytes, fingerprint);
        var plan = RevisionBatches.Plan(
            fingerprint, source,
            [.. document.Units.Select(u => new RevisionSourceUnit(u.Id, u.Location, u.Text))],
            mode, language, token, document.ExtractionVersion);
        // The digest covers the fingerprint, the model and all batch prompts; legacy extraction
        // encodes a fixed documentVersion of 1 without the extraction field, while other versions
        // include both the manifest version and the extraction version.
        string fingerprintDigest = DocumentAssistanceProtocol.Digest(document.ExtractionVersion == TextExtractionVersion.Legacy
            ? Json.Encode(new { documentVersion = 1, fingerprint, model = modelIdentity,
                batches = plan.Batches.Select(RevisionBatches.Prompt).ToArray() })
            : Json.Encode(new {
                documentVersion = TextExtractionVersions.BatchManifestVersion(document.ExtractionVersion),
                fingerprint, model = modelIdentity,
                extraction = document.ExtractionVersion,
                batches = plan.Batches.Select(RevisionBatches.Prompt).ToArray() }));
        var prepared = new RevisionBatchPrepared(source, plan, fingerprintDigest, modelIdentity);
        // Confirms the source did not change while it was being planned before the prepared object
        // is returned.
        await Unchanged(prepared, token);
        return prepared;
    }

    /// <summary>載入既有進度；若文件或模型已改變即拒絕沿用舊建議。</summary>
    public async Task<RevisionBatchStatus> Status(RevisionBatchPrepared prepared, CancellationToken token = default)
    {
        using var work = store.BeginWork(prepared.Fingerprint);
        // Passing false means a missing manifest is not created here.
        return await Load(prepared, false, token);
    }

    /// <summary>執行尚未完成的批次；每批先查驗再原子記錄，不重送已完成批。</summary>
    public async Task<RevisionBatchStatus> Run(RevisionBatchPrepared prepared,
        Func<RevisionBatch, CancellationToken, Task<string>> complete,
        Action<int, int>? progress = null, CancellationToken token = default)
    {
        using var work = store.BeginWork(prepared.Fingerprint);
        // Passing true creates the manifest if none exists, after any existing records have been
        // read.
        var status = await Load(prepared, true, token);
        // Saved indexes are skipped in the loop, and results starts from them, so progress counts
        // include earlier work.
        var done = status.Completed.Select(static x => x.Index).ToHashSet();
        var results = status.Completed.ToList();
        progress?.Invoke(results.Count, status.Total);
        for (int index = 0; index < prepared.Total; index++)
        {
            if (done.Contains(index)) continue;
            // Checking before the call avoids sending a request for a changed source, and the
            // check after validation keeps a response from being recorded if the source changed
            // during the call.
            await Unchanged(prepared, token);
            RevisionBatch batch = prepared.Plan.Batches[index];
            string response = await complete(batch, token);
            RevisionResult[] validated = RevisionBatches.Validate(response, batch);
            await Unchanged(prepared, token);
            string file = $"batch-{index}.json";
            // A record appearing since Load is left untouched and stops the run.
            if (File.Exists(FilePath(prepared, file)))
                throw new IOException("此批建議已存在，未覆寫。");
            token.ThrowIfCancellationRequested();
            // The raw response is stored, not the validated results, and Load validates it again;
            // version 1 must match the check in Load.
            Write(prepared, file, new Record(1, prepared.Identity, index, response));
            results.Add(new RevisionBatchCompleted(index, validated));
            progress?.Invoke(results.Count, status.Total);
        }
        await Unchanged(prepared, token);
        // Loaded and new results are merged, then sorted by index.
        return new RevisionBatchStatus(status.Total, [.. results.OrderBy(static x => x.Index)]);
    }

    /// <summary>
    /// Load compares a stored manifest with this value, so a change in version, identity,
    /// fingerprint, model or batch count rejects the folder.
    /// </summary>
    private static RevisionBatchManifest Header(RevisionBatchPrepared prepared) =>
        new(TextExtractionVersions.BatchManifestVersion(prepared.Plan.ExtractionVersion), prepared.Identity, prepared.Fingerprint,
            prepared.ModelIdentity, prepared.Total);

    /// <summary>
    /// Rejects symbolic links and reparse points on either a file or a directory path; paths that
    /// do not exist pass.
    /// </summary>
    private static void NoLink(string path)
    {
        if (new FileInfo(path).LinkTarget is not null || new DirectoryInfo(path).LinkTarget is not null ||
            ((File.Exists(path) || Directory.Exists(path)) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0))
            throw new IOException("分批改稿紀錄不可使用連結。");
    }

    /// <summary>
    /// The result is Root/WritingBatches/fingerprint/identity/name, and each folder level and the
    /// final path go through NoLink.
    /// </summary>
    private string FilePath(RevisionBatchPrepared prepared, string name)
    {
        string folder = store.Root;
        foreach (string segment in new[] { "WritingBatches", prepared.Fingerprint, prepared.Identity })
        {
            folder = Path.Combine(folder, segment);
            NoLink(folder);
        }
        string path = Path.Combine(folder, name);
        NoLink(path);
        return path;
    }

    private async Task Unchanged(RevisionBatchPrepared prepared, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // A different hash or a different extraction version from a fresh read stops the work and
        // leaves saved batch records in place.
        if (await LocalStore.Fingerprint(prepared.Source, token) != prepared.Fingerprint ||
            RevisionDraftSession.Read(store, prepared.Source, Documents.ReadTextBytes(prepared.Source), prepared.Fingerprint).Document.ExtractionVersion != prepared.Plan.ExtractionVersion)
            throw new IOException("來源文件已變更，保留已完成建議，未繼續改稿。");
    }

    private static T Read<T>(string path, int limit)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The length is checked against the limit before allocation, so the cast to int cannot
        // overflow.
        if (stream.Length > limit) throw new InvalidDataException("分批改稿紀錄超過容量。");
        byte[] bytes = new byte[(int)stream.Length];
        stream.ReadExactly(bytes);
        // Any byte beyond the measured length means the file grew while it was being read.
        if (stream.ReadByte() != -1) throw new IOException("改稿紀錄已變更。");
        // The strict UTF-8 decoder throws on invalid bytes instead of substituting them.
        return Json.Decode<T>(new System.Text.UTF8Encoding(false, true).GetString(bytes));
    }

    private void Write<T>(RevisionBatchPrepared prepared, string name, T value)
    {
        string path = FilePath(prepared, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        if (!OperatingSystem.IsWindows())
        {
            string? parent = Path.GetDirectoryName(path);
            // Three levels are the identity, fingerprint and WritingBatches folders, each set to
            // owner-only access.
            for (int level = 0; level < 3; level++)
            {
                File.SetUnixFileMode(parent!, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
                parent = Path.GetDirectoryName(parent);
            }
        }
        // This is the same 1 MiB limit Read applies to batch records, so anything written can be
        // read back.
        if (System.Text.Encoding.UTF8.GetByteCount(Json.Encode(value)) > 1_048_576)
            throw new InvalidDataException("分批改稿紀錄超過容量。");
        LocalStore.Write(path, value);
    }

    private async Task<RevisionBatchStatus> Load(RevisionBatchPrepared prepared, bool create, CancellationToken token)
    {
        // Checking at the start and the end ensures the records read in between belong to the same
        // source.
        await Unchanged(prepared, token);
        string path = FilePath(prepared, "manifest.json");
        bool manifestExists = File.Exists(path);
        if (manifestExists && Read<RevisionBatchManifest>(path, 16 * 1024) != Header(prepared))
            throw new InvalidDataException("分批改稿紀錄與目前文件或模型不符，未清空舊紀錄。");
        var completed = new List<RevisionBatchCompleted>();
        for (int i = 0; i < prepared.Total; i++)
        {
            token.ThrowIfCancellationRequested();
            string batchPath = FilePath(prepared, $"batch-{i}.json");
            if (!File.Exists(batchPath)) continue;
            // A batch record with no manifest is treated as an error rather than being adopted.
            if (!manifestExists) throw new InvalidDataException("分批改稿清單遺失，未覆寫已有建議。");
            var item = Read<Record>(batchPath, 1_048_576);
            if (item.Version != 1 || item.Identity != prepared.Identity || item.Index != i || item.Response is null)
                throw new InvalidDataException("分批改稿紀錄位置無效。");
            completed.Add(new RevisionBatchCompleted(i, RevisionBatches.Validate(item.Response, prepared.Plan.Batches[i])));
        }
        await Unchanged(prepared, token);
        if (create && !manifestExists)
            Write(prepared, "manifest.json", Header(prepared));
        return new RevisionBatchStatus(prepared.Total, [.. completed]);
    }

    /// <summary>已通過驗證的整批 response。</summary>
    private record Record(int Version, string Identity, int Index, string Response);
}
