/*
 * Keeps one JSON record per workspace export under the local store, named by the lowercased record
 * id. Candidates fingerprints an output file and returns the records listing that hash, newest
 * first. Resolve picks one of those records by id and loads the original job by the record's
 * source hash. It then looks for a PDF on disk with that same hash, optionally pointing at the
 * source page behind one output page.
 */
using JalriZa.Core;

namespace JalriZa.Engine;

public sealed class WorkspaceExportStore
{
    LocalStore local;
    public WorkspaceExportStore(LocalStore local) => this.local = local;
    /// <summary>
    /// Each call creates the folder if needed and, outside Windows, restricts it to owner read,
    /// write and traverse.
    /// </summary>
    string Folder()
    {
        string folder = Path.Combine(local.Root, "WorkspaceExports");
        PageTransferStore.CheckAncestors(folder);
        Directory.CreateDirectory(folder);
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(folder, UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead);
        return folder;
    }
    internal void Save(WorkspaceExportRecord record, bool create = false)
    {
        record.Validate();
        string path = Path.Combine(Folder(), record.Id.ToLowerInvariant() + ".json");
        // A record path that is a link is refused rather than written through.
        if (new FileInfo(path).LinkTarget is not null)
            throw new IOException("文件來源紀錄不可使用連結。");
        if (create)
        {
            // CreateNew makes the save fail if a record with this id already exists, and
            // Flush(true) forces the bytes to disk before permissions are narrowed.
            using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            stream.Write(System.Text.Encoding.UTF8.GetBytes(Json.Encode(record)));
            stream.Flush(true);
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(path, UnixFileMode.UserWrite | UnixFileMode.UserRead);
            return;
        }
        LocalStore.Write(path, record);
    }
    internal void Discard(WorkspaceExportRecord record)
    {
        File.Delete(Path.Combine(Folder(), record.Id.ToLowerInvariant() + ".json"));
    }
    public async Task<WorkspaceOrigin?> Resolve(string output, string recordID, string? locatedSource = null, CancellationToken token = default, int? outputPage = null)
    {
        var candidates = await Candidates(output, token);
        WorkspaceExportRecord record = candidates.FirstOrDefault(r => r.Id == recordID) ??
            throw new InvalidDataException("拆分檔或來源紀錄已變更，請重新查找。");
        Job job = local.Load(record.SourceHash) ?? throw new InvalidDataException("原工作紀錄已清除，無法接續；可另行開啟原檔重新辨識。");
        WorkspacePageTarget? target = null;
        // The output's fingerprint must match exactly one output of the record, since identical
        // outputs would make the page index ambiguous.
        if (outputPage is int pageIndex)
        {
            string hash = await LocalStore.Fingerprint(output, token);
            var match = record.Outputs.Where(o => o.Hash == hash).ToArray();
            if (match.Length != 1 || pageIndex < 0 || pageIndex >= match[0].Pages.Length)
                throw new InvalidDataException("輸出頁碼無效或相同內容對應多份拆分結果，請改用「開啟原工作」。");
            WorkspaceExportPage item = match[0].Pages[pageIndex];
            target = new WorkspacePageTarget(record.SourceHash, item.SourcePage, record.Revision, item.Occurrence);
            // The target is placed against the saved page arrangement for the job's page count.
            target.Position(new PageArrangementStore(local).Load(record.SourceHash, job.Pages.Count));
        }
        // A user-located file is the only path tried when given. Otherwise the job's source and
        // then the record's source are tried, once if they are equal.
        string[] paths = locatedSource != null ? new[] { locatedSource } : new[] { job.Source, record.Source };
        foreach (string path in paths.Distinct(StringComparer.Ordinal))
        {
            token.ThrowIfCancellationRequested();
            if (!Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase) || !File.Exists(path))
                continue;
            // A path whose fingerprint cannot be read is skipped rather than ending the search.
            try { if (await LocalStore.Fingerprint(path, token) == record.SourceHash) return new WorkspaceOrigin(path, record.SourceHash, target); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        // Null means no stored path still holds the original PDF. A located file that does not
        // match is an error instead.
        if (locatedSource != null)
            throw new InvalidDataException("這份檔案與原工作內容不同，未套用舊紀錄。請選擇同一份原始 PDF。");
        return null;
    }
    public async Task<WorkspaceExportRecord[]> Candidates(string output, CancellationToken token = default)
    {
        string hash = await LocalStore.Fingerprint(output, token);
        var results = new List<WorkspaceExportRecord>();
        foreach (string file in Directory.EnumerateFiles(Folder(), "*.json"))
        {
            token.ThrowIfCancellationRequested();
            FileInfo info = new(file);
            // One linked, reparse-point or over-32 MiB record aborts the whole scan rather than
            // being skipped.
            if (info.LinkTarget != null || (info.Attributes & FileAttributes.ReparsePoint) != 0 || info.Length > 32 * 1024 * 1024)
                throw new IOException("文件來源紀錄無效。");
            WorkspaceExportRecord record = Json.Decode<WorkspaceExportRecord>(await File.ReadAllTextAsync(file, token));
            record.Validate();
            if (!record.Outputs.Any(o => o.Hash == hash))
                continue;
            // Unpublished records count only while every listed output in the record's folder
            // still exists with its stored hash.
            if (!record.Published)
            {
                bool valid = true;
                foreach (WorkspaceExportOutput item in record.Outputs)
                {
                    string path = Path.Combine(record.Folder, item.Name);
                    if (!File.Exists(path) || await LocalStore.Fingerprint(path, token) != item.Hash)
                    {
                        valid = false;
                        break;
                    }
                }
                if (!valid)
                    continue;
            }
            results.Add(record);
        }
        // CreatedAt is compared as ordinal strings, descending.
        return [.. results.OrderByDescending(r => r.CreatedAt, StringComparer.Ordinal)];
    }
}
