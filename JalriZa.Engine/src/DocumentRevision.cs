/*
 * Prepares a replacement draft for one selected span of a local document and confirms that the
 * source and the request stayed the same from the first read until the model returns. Read
 * fingerprints the file, takes its units from the text document or from a built search index, and
 * checks the span against grapheme and alias boundaries. It then fingerprints the file again. Run
 * chains validation, Read, RequireSame, model preparation and Propose, then reads a second time so
 * that a change made during model use aborts the result. Propose allows one retry, with a stricter
 * prompt.
 */
using System.Text.RegularExpressions;
using JalriZa.Core;

namespace JalriZa.Engine;

// Only prepares a local replacement draft. The selected source and
// revision request must remain unchanged through validation and model use.
public static class DocumentRevision
{
    /// <summary>
    /// JSON schema given to the model call: an object with exactly the two string fields
    /// replacement and reason, both required.
    /// </summary>
    internal const string Schema = "{\"type\":\"object\",\"properties\":{\"replacement\":{\"type\":\"string\"},\"reason\":{\"type\":\"string\"}},\"required\":[\"replacement\",\"reason\"],\"additionalProperties\":false}";

    public static async Task<RevisionSelection> Read(LocalStore store, string source, int position, int offset, int? length, string mode, string language, CancellationToken token = default)
    {
        string hash = await LocalStore.Fingerprint(source, token);
        using DocumentWorkScope work = store.BeginWork(hash);
        // May be null; the index build then falls back to an empty page collection.
        Job? current = work.Store.Load(hash);
        TextDocument? document = TextDocument.Supports(source)
            ? RevisionDraftSession.Read(work.Store, source, Documents.ReadTextBytes(source), hash).Document
            : null;
        // Supported text files supply their units directly, wrapped in a cache with empty extra
        // collections; any other file builds a search index from the stored pages.
        var input = document == null
            ? CaseSearchIndex.Build(source, hash, "", current?.Pages ?? new(), token, current)
            : new CaseSearchIndex.Cache(
                1,
                hash,
                "",
                document.Extension,
                document.Units.Select(u => new CaseSearchIndex.Unit(u.Id, u.Location, u.Text, u.SourceKey)).ToArray(),
                [],
                []);
        // Units are matched by Position, not by array index.
        CaseSearchIndex.Unit unit = input.Units.FirstOrDefault(u => u.Position == position) ?? throw new InvalidDataException("找不到指定的可讀文字，或該頁已移除。");
        if (offset < 0 || offset >= unit.Text.Length) throw new InvalidDataException("選取文字的起點無效。");
        // A null length runs to the end of the text: with a length of 10 and an offset of 3, count
        // is 7.
        int count = length ?? unit.Text.Length - offset;
        if (count <= 0 || count > unit.Text.Length - offset) throw new InvalidDataException("選取文字的長度無效。");
        // Grapheme start indexes plus the text length, so a span ending at the end of the text is
        // accepted.
        HashSet<int> boundaries = [.. System.Globalization.StringInfo.ParseCombiningCharacters(unit.Text), unit.Text.Length];
        if (!boundaries.Contains(offset) || !boundaries.Contains(offset + count)) throw new InvalidDataException("選取範圍不可切開組合字。");
        // Rejects only matches that the span partly overlaps; a match wholly inside or wholly
        // outside passes. The one-second timeout throws RegexMatchTimeoutException instead of
        // hanging.
        foreach (Match match in Regex.Matches(unit.Text, "(?:〔(?:LR-[A-Fa-f0-9]{8}-[0-9]+|R[A-Za-z0-9]{8})〕|[\\u3400-\\u4DBF\\u4E00-\\u9FFF\\uF900-\\uFAFF]○(?:[\\u3400-\\u4DBF\\u4E00-\\u9FFF\\uF900-\\uFAFF](?:[1-9][0-9]*)?|[1-9][0-9]*)(?![A-Za-z0-9]))", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1)))
            if (match.Index < offset + count && match.Index + match.Length > offset && (match.Index < offset || match.Index + match.Length > offset + count))
                throw new InvalidDataException("選取範圍不可切開可逆代號，請選取完整代號。");
        RevisionRequest request = new(unit.Text.Substring(offset, count), mode, language);
        request.Validate();
        // A second fingerprint detects writes that happened while the units were read.
        if (await LocalStore.Fingerprint(source, token) != hash) throw new IOException("文件在讀取時已變更。");
        return new RevisionSelection(new CaseSearchHit(hash, source, input.Kind, unit.Location, request.Original, position, offset, count, DocumentAssistanceProtocol.Digest(unit.Text), 0, null, null, document?.ExtractionVersion ?? 0), request);
    }

    public static void RequireSame(RevisionSelection original, RevisionSelection current)
    {
        // Compares both parts with their equality operators; any difference counts as a change.
        if (original.Source != current.Source || original.Request != current.Request) throw new IOException("文件或保存文字在改稿期間已變更，請重新執行。");
    }

    public static async Task<RevisionProposal> Propose(RevisionRequest request, Func<string, CancellationToken, Task<string>> complete, CancellationToken token = default)
    {
        string prompt = JalriZa.Core.DocumentRevisionProtocol.ModelPrompt(request);
        // At most two attempts. A first failed validation appends a correction to the prompt; a
        // second failure is rethrown. Other exceptions propagate at once.
        for (int attempt = 0; ; attempt++)
        {
            token.ThrowIfCancellationRequested();
            string raw = await complete(prompt, token);
            token.ThrowIfCancellationRequested();
            try { return JalriZa.Core.DocumentRevisionProtocol.ValidateModel(raw, request); }
            catch (InvalidDataException)
            {
                if (attempt > 0) throw;
                prompt += "\n前次輸出未通過核對。只輸出 replacement、reason JSON，逐字保留所有代號及出現次數。";
            }
        }
    }

    public static async Task<RevisionResult> Run(WorkerRequest work, CancellationToken token)
    {
        RevisionRequest request = work.Revision ?? throw new InvalidDataException("缺少改稿要求。");
        request.Validate();
        CaseSearchHit expected = work.CaseHit ?? throw new InvalidDataException("缺少來源位置。");
        LocalStore store = new();
        if (store.IsIsolated) throw new InvalidOperationException("保管庫改稿尚未開放，請先以一般文件工作使用。");
        RevisionSelection original = new(expected, request);
        RevisionSelection selection = await Read(store, work.Source, expected.Position, expected.Offset, expected.Length, request.Mode, request.TargetLanguage, token);
        RequireSame(original, selection);
        long sequence = 0;
        // The sequence number rises with each write so readers can order progress entries; nothing
        // is written without a progress file.
        void Report(string stage, long done, long total) { if (work.ProgressFile != null) LocalStore.Write(work.ProgressFile, new WorkerProgress(stage, done, total, ++sequence)); }
        Settings settings = work.Settings ?? store.LoadSettings();
        settings.Validate();
        // Forces these options over the loaded settings before the models are prepared.
        settings = await new Models(store).Prepare((s, d, t) => Report(s, d, t ?? 0), token, settings with { UseQwen = true, UseOcr = false, AuditMode = "standard", PageTimeoutSeconds = 180 });
        Report("", 0, 1);
        RevisionProposal proposal = await Propose(request, (prompt, ct) => Analysis.CompleteQwen(settings, "Rewrite local text only. Preserve every reversible alias exactly and follow the required JSON schema.", prompt, Schema, 4096, ct), token);
        RevisionSelection beforeSave = selection;
        // Rereads after the model returns, so an edit made during generation is rejected instead
        // of saved.
        RevisionSelection latest = await Read(store, work.Source, expected.Position, expected.Offset, expected.Length, request.Mode, request.TargetLanguage, token);
        RequireSame(beforeSave, latest);
        Report("", 1, 1);
        return new RevisionResult(selection.Source, proposal);
    }
}
