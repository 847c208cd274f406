/*
 * Proposes local-model revisions for text batches, reports and advances resumable batch status,
 * and turns accepted draft results into byte edits and saved copies. RevisionBatchWorker.Read and
 * Run first prepare the session only to compare the source fingerprint. They then derive a runtime
 * identity from the model and engine file fingerprints plus fixed generation settings, and prepare
 * again under that identity. Run passes each batch to Propose, which revises proofread items one
 * by one or sends one batch prompt with a single retry. RevisionDraftSession.Run loads the draft
 * under a work lease, applies one command, rebuilds edits through Edits, rechecks the source hash,
 * and only then saves the draft and any exported copy.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using JalriZa.Core;
namespace JalriZa.Engine;

/// <summary>Runs the same schema-validated local revision for independent text batches.</summary>
public static class RevisionBatchWorker
{
    /// <summary>
    /// JSON schema for non-proofread batch replies: an object whose only property is a required
    /// items array, and each entry has exactly the string fields id, replacement and reason.
    /// </summary>
    const string Schema = "{\"type\":\"object\",\"properties\":{\"items\":{\"type\":\"array\",\"items\":{\"type\":\"object\",\"properties\":{\"id\":{\"type\":\"string\"},\"replacement\":{\"type\":\"string\"},\"reason\":{\"type\":\"string\"}},\"required\":[\"id\",\"replacement\",\"reason\"],\"additionalProperties\":false}}},\"required\":[\"items\"],\"additionalProperties\":false}";
    /// <summary>
    /// In proofread mode each item goes through DocumentRevision.Propose separately, and the
    /// results are packed into the same items JSON shape. Other modes send one prompt and return
    /// the reply only after RevisionBatches.Validate accepts it. Cancellation is checked before and
    /// after each completion, so a reply that arrives after cancellation is never returned.
    /// </summary>
    public static async Task<string> Propose(RevisionBatch batch, Func<string, CancellationToken, Task<string>> complete, CancellationToken token = default)
    {
        batch.Validate();
        if (batch.Mode == "proofread")
        {
            var items = new List<object>();
            foreach (var item in batch.Items)
            {
                token.ThrowIfCancellationRequested();
                var proposal = await DocumentRevision.Propose(batch.Request(item), complete, token);
                items.Add(new { id = item.Id, replacement = proposal.Replacement, reason = proposal.Reason });
            }
            return Json.Encode(new { items });
        }
        var prompt = RevisionBatches.Prompt(batch);
        // At most two completions are made. If attempt 0 fails validation, a corrective note is
        // appended to the prompt. If attempt 1 fails, the exception filter no longer matches and
        // the InvalidDataException propagates to the caller.
        for (var attempt = 0; ; attempt++)
        {
            token.ThrowIfCancellationRequested();
            var reply = await complete(prompt, token);
            token.ThrowIfCancellationRequested();
            try { RevisionBatches.Validate(reply, batch); return reply; }
            catch (InvalidDataException) when (attempt == 0) { prompt += "\n前次未通過核對。只輸出items JSON，每個原id一次，保留完整正文與全部代號，不交換項目。"; }
        }
    }
    /// <summary>
    /// Requires both configured paths to be non-blank, fingerprints the model and executable files,
    /// and digests them together with a protocol label and fixed token and reasoning settings.
    /// </summary>
    static async Task<string> Identity(Settings settings, CancellationToken token)
    {
        if (string.IsNullOrWhiteSpace(settings.QwenModel) || string.IsNullOrWhiteSpace(settings.LlamaExecutable)) throw new InvalidDataException("本機模型尚未準備完成。");
        var model = await LocalStore.Fingerprint(settings.QwenModel, token);
        var engine = await LocalStore.Fingerprint(settings.LlamaExecutable, token);
        // The prompt and reply formatting are included so an old resumable batch cannot continue with changed
        // proposal instructions or a different audit-thought limit.
        return DocumentAssistanceProtocol.Digest(Json.Encode(new { protocol = "llama-writing-batch-v2", model, engine, model_tokens = 4096, maxTokens = 8192, reasoningBudget = 0, reasoningFormat = false }));
    }
    /// <summary>Returns the non-secret item counts and Qwen identity before one batch is generated.</summary>
    public static async Task<RevisionBatchOutput> Read(WorkerRequest request, CancellationToken token)
    {
        var work = request.WritingBatch ?? throw new InvalidDataException("缺少全文改稿要求。");
        new RevisionRequest("檢查參數", work.Mode, work.Language).Validate();
        if (!RevisionDraft.ValidHash(work.Fingerprint)) throw new InvalidDataException("文件識別無效。");
        var store = new LocalStore();
        var session = new RevisionBatchSession(store);
        // The result of this preparation is used only for its Fingerprint. A mismatch with the
        // caller's fingerprint means the source changed after the caller read it.
        if ((await session.Prepare(request.Source, work.Mode, work.Language, new('0', 64), token)).Fingerprint != work.Fingerprint) throw new IOException("來源文件已變更，請重新載入。");
        // The equality of each file's length and modification time is checked around the hashed executable/model
        // before trusting its cryptographic identity; a concurrent update is rejected before this value is used.
        string runtime;
        // A supplied identity is only checked for hash format and is then used as given. Nothing
        // on disk is hashed in this branch.
        if (work.ModelIdentity is { } supplied)
        {
            if (!RevisionDraft.ValidHash(supplied)) throw new InvalidDataException("模型識別無效。");
            runtime = supplied;
        }
        else
        {
            var settings = request.Settings ?? store.LoadSettings();
            settings.Validate(); settings = new Models(store).ReadExistingQwen(settings);
            var model = new FileInfo(settings.QwenModel);
            var engine = new FileInfo(settings.LlamaExecutable);
            var stamp = (model.Length, model.LastWriteTimeUtc, engine.Length, engine.LastWriteTimeUtc);
            runtime = await Identity(settings, token);
            // FileInfo caches length and timestamp when first read, so Refresh is needed. Without
            // it the comparison below would compare the cached values with themselves and could
            // never detect a change.
            model.Refresh(); engine.Refresh();
            if (stamp.Item1 != model.Length || stamp.Item2 != model.LastWriteTimeUtc || stamp.Item3 != engine.Length || stamp.Item4 != engine.LastWriteTimeUtc)
                throw new IOException("模型或推論引擎在讀取期間變更，請重新載入。");
        }
        // The second preparation uses the real runtime identity. The fingerprint is compared again
        // because the source can change between the two preparations.
        var prepared = await session.Prepare(request.Source, work.Mode, work.Language, runtime, token);
        if (prepared.Fingerprint != work.Fingerprint) throw new IOException("來源文件已變更，請重新載入。");
        var status = await session.Status(prepared, token);
        // The output carries the total batch count, the number of completed batches and the
        // changed value from the session status.
        return new(prepared.Fingerprint, prepared.Identity, status.Total, status.Completed.Length, status.Changed);
    }

    /// <summary>Generates and durably validates one next remaining text batch in a child process.</summary>
    public static async Task<RevisionBatchReceipt> Run(WorkerRequest request, CancellationToken token)
    {
        var work = request.WritingBatch ?? throw new InvalidDataException("缺少全文改稿要求。");
        new RevisionRequest("檢查參數", work.Mode, work.Language).Validate();
        if (!RevisionDraft.ValidHash(work.Fingerprint)) throw new InvalidDataException("文件識別無效。");
        var store = new LocalStore();
        var session = new RevisionBatchSession(store);
        long sequence = 0;
        // Writes a progress record only when a progress file was requested. Each write increments
        // sequence first, so the records carry increasing numbers starting at 1.
        void Progress(string stage, long done, long total)
        {
            if (request.ProgressFile is not null) LocalStore.Write(request.ProgressFile, new WorkerProgress(stage, done, total, ++sequence));
        }
        Progress("", 0, 1);
        // Preparing under the same bytes catches edits between the UI's preview and this child-process run.
        if ((await session.Prepare(request.Source, work.Mode, work.Language, new('0', 64), token)).Fingerprint != work.Fingerprint)
            throw new IOException("來源文件已變更，未繼續改稿。");
        // The setup and prompt format are part of the resumable batch identity. A missing/changed selected model or
        // executable therefore fails before this child can load the document or create a draft row.
        var settings = request.Settings ?? store.LoadSettings();
        settings.Validate();
        // Model preparation runs with Qwen forced on, OCR off, standard audit mode and a
        // 180-second page timeout. A missing total from the preparation callback is reported as 0.
        settings = await new Models(store).Prepare((stage, done, total) => Progress(stage, done, total ?? 0), token, settings with { UseQwen = true, UseOcr = false, AuditMode = "standard", PageTimeoutSeconds = 180 }, false);
        Progress("", 0, 1);
        // Stamps are taken after preparation and before hashing, so EnsureUnchanged can detect any
        // length or modification-time change from this point onward.
        var modelStamp = Stamp(settings.QwenModel); var engineStamp = Stamp(settings.LlamaExecutable);
        var identity = await Identity(settings, token);
        void EnsureUnchanged()
        {
            var current = Stamp(settings.QwenModel);
            if (current != modelStamp || Stamp(settings.LlamaExecutable) != engineStamp)
                throw new IOException("模型或推論引擎在改稿期間變更，未保存本批；請重新執行。");
        }
        // Checking right after hashing ties the computed identity to the files that were stamped.
        EnsureUnchanged();
        var prepared = await session.Prepare(request.Source, work.Mode, work.Language, identity, token);
        if (prepared.Fingerprint != work.Fingerprint) throw new IOException("來源文件已變更，未繼續改稿。");
        // The session calls this delegate for each batch. Stamps are checked before and after
        // Propose, so a reply produced while the model or engine changed throws instead of being
        // returned. Proofread batches use a single replacement-and-reason schema. Other modes use
        // the items Schema.
        var status = await session.Run(prepared,
            async (batch, ct) => { Progress("", 0, 1); EnsureUnchanged(); var reply = await Propose(batch, (prompt, cancellation) =>
            {
                Progress("", 0, 1);
                return Analysis.CompleteQwen(settings,
                    "Rewrite each local text item independently. Preserve every reversible alias exactly and follow the required JSON schema.",
                    prompt, batch.Mode == "proofread" ? "{\"type\":\"object\",\"properties\":{\"replacement\":{\"type\":\"string\"},\"reason\":{\"type\":\"string\"}},\"required\":[\"replacement\",\"reason\"],\"additionalProperties\":false}" : Schema,
                    4096, cancellation); }, ct); EnsureUnchanged(); return reply; },
            (done, total) => Progress($"已保存第 {done}／{total} 批改稿建議；尚未自動採用。", done, total), token);
        return new(prepared.Fingerprint, prepared.Identity, identity, status.Total, status.Completed.Length, status.Changed.Length);
    }
    /// <summary>
    /// Returns the file's length and UTC last-write time. Used as a cheap change stamp around the
    /// slower fingerprinting.
    /// </summary>
    internal static (long Length, DateTime Modified) Stamp(string path) { var file = new FileInfo(path); return (file.Length, file.LastWriteTimeUtc); }
}

/// <summary>Progress-free source/store operations shared by the native workspace and durable queue worker.</summary>
public static class RevisionDraftSession
{
    /// <summary>
    /// Rejects bytes whose hash differs from the expected one, then loads the job (possibly null)
    /// and the draft for the resolved coordinate version. Without a job, the text is built straight
    /// from the bytes using the draft's extraction version. With a job, it is read through the
    /// job's coordinate context.
    /// </summary>
    internal static (TextDocument Document, RevisionDraft State) Read(LocalStore store, string source, byte[] bytes, string hash)
    {
        if (Recovery.Hash(bytes) != hash) throw new IOException("來源文件已變更，未更新草稿。");
        var job = store.Load(hash);
        var version = TextCoordinateOwnership.Resolve(store, source, hash, job);
        var state = new RevisionDraftStore(store).Load(hash, version);
        if ((job is not null && job.ExtractionVersion != state.ExtractionVersion) || !TextExtractionVersions.Supports(state.ExtractionVersion, Path.GetExtension(source)))
            throw new IOException("草稿與文件工作的文字版本不符，既有改稿及復原紀錄均保留。");
        return (job is null ? new TextDocument(bytes, Path.GetExtension(source), state.ExtractionVersion) : Documents.ReadText(bytes, source, TextCoordinateContext.For(job)), state);
    }

    /// <summary>Turns accepted reply-only results into validated byte edits for a durable copy.</summary>
    public static Dictionary<int, List<SpanEdit>> Edits(RevisionDraft state, TextDocument document, byte[] original)
    {
        // The original bytes must hash to the draft's fingerprint, and the document must use the
        // draft's extraction version, so edits are never built on different text.
        state.Validate();
        if (Convert.ToHexStringLower(SHA256.HashData(original)) != state.Fingerprint || document.ExtractionVersion != state.ExtractionVersion)
            throw new IOException("來源文件已變更，未套用舊草稿。");
        var edits = new Dictionary<int, List<SpanEdit>>();
        foreach (var accepted in state.Accepted)
        {
            var source = accepted.Source;
            var unit = document.Units.FirstOrDefault(u => u.Id == source.Position) ?? throw new InvalidDataException("找不到草稿的來源文字。");
            // Because && binds tighter than ||, the kind fails only when it is neither text nor
            // the document's extension. The length check subtracts instead of adding, which avoids
            // overflow. For example, text length 10, offset 8 and length 3 gives 3 > 2, so it is
            // rejected. The unit text digest must also still match.
            if (source.Kind != "text" && source.Kind != document.Extension || source.Offset > unit.Text.Length || source.Length > unit.Text.Length - source.Offset || source.PageTextDigest != DocumentAssistanceProtocol.Digest(unit.Text))
                throw new InvalidDataException("原文位置已變更，未套用舊草稿。");
            var boundaries = StringInfo.ParseCombiningCharacters(unit.Text).Append(unit.Text.Length).ToHashSet();
            if (!boundaries.Contains(source.Offset) || !boundaries.Contains(source.Offset + source.Length))
                throw new InvalidDataException("改稿範圍不可切開組合字。");
            // Replacing only part of a reversible alias could alter or leak it.
            foreach (Match match in Regex.Matches(unit.Text, "(?:〔(?:LR-[A-Fa-f0-9]{8}-[0-9]+|R[A-Za-z0-9]{8})〕|[\\u3400-\\u4DBF\\u4E00-\\u9FFF\\uF900-\\uFAFF]○(?:[\\u3400-\\u4DBF\\u4E00-\\u9FFF\\uF900-\\uFAFF](?:[1-9][0-9]*)?|[1-9][0-9]*)(?![A-Za-z0-9]))", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1)))
                if (match.Index < source.Offset + source.Length && match.Index + match.Length > source.Offset &&
                    (match.Index < source.Offset || match.Index + match.Length > source.Offset + source.Length)) throw new InvalidDataException("改稿範圍不可切開可逆代號。");
            var before = unit.Text[source.Offset..(source.Offset + source.Length)];
            var replacement = accepted.Proposal.Accepting(before);
            // Edits are grouped by unit id, so several accepted spans in one unit end up in one
            // list.
            if (!edits.TryGetValue(unit.Id, out var span)) edits[unit.Id] = span = [];
            // Each slice came from one validated single-unit substring.
            span.Add(new(source.Offset, source.Length, before, replacement));
        }
        // With no accepted results the dictionary is empty, which the export path treats as
        // nothing to save.
        return edits;
    }
    public static async Task<RevisionDraftReply> Run(LocalStore store, string source, int position, RevisionDraftCommand command, CancellationToken token = default)
    {
        if (store.IsIsolated)
            throw new InvalidOperationException("保管庫改稿尚未開放，請先以一般文件工作使用。");
        if (!TextDocument.Supports(source))
            throw new InvalidDataException("改稿草稿另存目前支援文字與 Office 文件；PDF／圖片尚未接入。");
        if (command.Action is not ("show" or "accept" or "accept-many" or "remove" or "undo" or "redo" or "export"))
            throw new InvalidDataException("不支援的改稿草稿操作。");
        // The command's fingerprint, when present, must equal the current file hash before any
        // lease is taken.
        var hash = await LocalStore.Fingerprint(source, token);
        if (command.Fingerprint is not null && hash != command.Fingerprint)
            throw new IOException("原檔已變更，請重新載入。");
        // The work lease stays held until the method returns, and the draft is saved with it.
        using var work = store.BeginWork(hash);
        var bytes = Documents.ReadTextBytes(source);
        // Hashing the bytes actually read makes sure they are the same content that was
        // fingerprinted a moment earlier.
        if (Convert.ToHexStringLower(SHA256.HashData(bytes)) != hash)
            throw new IOException("原檔在讀取時已變更。");
        var (document, state) = Read(work.Store, source, bytes, hash);
        var draftStore = new RevisionDraftStore(work.Store);
        var next = state;
        var unit = document.Units.FirstOrDefault(u => u.Id == position) ?? throw new InvalidDataException("請先在文件中選取要改稿的文字。");
        // Every action except show needs a fingerprint and the draft revision the caller last saw.
        // A stale ExpectedRevision means another window saved in between.
        if (command.Action != "show" && (command.Fingerprint is null || command.ExpectedRevision != state.Revision))
            throw new IOException("草稿已由另一個視窗修改，請重新載入。");
        // Show and export fall through to the default arm and leave the state unchanged.
        next = command.Action switch
        {
            "accept-many" => state.AcceptMany(command.Results ?? throw new InvalidDataException("缺少改稿建議。")),
            "accept" => state.Accept(command.Result ?? throw new InvalidDataException("缺少改稿建議。")),
            "remove" => state.Remove(command.Key ?? throw new InvalidDataException("缺少要移除的改稿位置。")),
            "undo" => state.Step(false), "redo" => state.Step(true), _ => state
        };
        // Edits are rebuilt for every action, including show, so a draft that no longer fits the
        // document fails here before anything is written.
        var edits = Edits(next, document, bytes);
        string? draftPath = null; byte[]? copyBytes = null;
        if (command.Action == "export")
        {
            if (edits.Count == 0) throw new InvalidDataException("尚未採用建議，沒有可另存的改稿。");
            copyBytes = document.Write(edits, true);
        }
        token.ThrowIfCancellationRequested();
        // Re-checking the file identity here prevents receipts from a changed copy.
        if (await LocalStore.Fingerprint(source, token) != hash)
            throw new IOException("來源文件已變更，未寫入本次結果。");
        // The draft is saved only when the action produced a new revision, passing the prior
        // revision and the lease.
        if (next.Revision != state.Revision) draftStore.Save(next, state.Revision, work.Lease);
        if (copyBytes is not null)
        {
            // The copy gets a new output name in the source file's own directory. The original
            // file is not overwritten.
            draftPath = Documents.OutputName(source, "_改稿原文", null, Path.GetDirectoryName(Path.GetFullPath(source)));
            Documents.WriteNew(draftPath, copyBytes);
        }
        // Office-format exports carry a notice about what the text writer may drop, and pptx adds
        // a second notice about layout changes.
        string[] warnings = document.Extension is "docx" or "xlsx" or "pptx" or "odt"
            ? ["此副本沿用文字文件寫入器：保留支援的正文與格式，可能清理中繼資料、連結、固定公式快取或動態欄位。含不支援物件的文件會報錯，請保留原件並核對另存排版。"]
            : [];
        if (document.Extension == "pptx") warnings = [.. warnings, "簡報改稿會依原字級檢查文字空間，必要時擴大文字框或新增延續投影片；表格標題會在續頁重複。請核對另存副本的頁數與排版。原檔及既有審核紀錄不變。"];
        return new RevisionDraftReply(next, position, unit.Text, unit.Location, warnings, draftPath);
    }
}
