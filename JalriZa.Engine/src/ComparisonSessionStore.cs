/*
 * Keeps comparison work records on disk under the store root's Comparisons folder, one folder per
 * id holding session.json, summary.json and before/after PDF snapshots. Each path is checked for
 * links and, when a workspace is set, against it before use. Create, Save and Relocate hold a
 * per-id DocumentWorkLease while they read, check and write. Save and Relocate compare the stored
 * revision with the caller's and then write through WriteNext. Resume reads a record and
 * re-verifies both stored snapshots.
 */
using JalriZa.Core;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using System.Text;
using System.Text.Json;

namespace JalriZa.Engine;

public sealed partial class ComparisonSessionStore
{
    private readonly LocalStore local;
    private const int JsonLimit = 128 * 1024 * 1024;
    public ComparisonSessionStore(LocalStore store) { this.local = store; }
    /// <summary>
    /// Walks from the full path up to the root and throws if any component is a link or reparse
    /// point. The only exceptions are the macOS /tmp and /var aliases into /private. For example,
    /// /tmp/job passes on macOS because only /tmp is a link and its target is allowed.
    /// </summary>
    private static void NoLinks(string path)
    {
        // Relative paths are refused before GetFullPath could resolve them against the current
        // directory.
        if (!Path.IsPathFullyQualified(path)) throw new InvalidDataException("比較工作路徑無效。");
        for (string? current = Path.GetFullPath(path); current is not null; current = Path.GetDirectoryName(current))
        {
            FileSystemInfo item = new FileInfo(current);
            string? target = item.LinkTarget;
            if (target is not null)
            {
                // Accept only the canonical macOS aliases of system temp folders.
                bool requiredPlatformAlias = OperatingSystem.IsMacOS() && ((current == "/tmp" && (target == "/private/tmp" || target == "private/tmp")) || (current == "/var" && (target == "/private/var" || target == "private/var")));
                if (!requiredPlatformAlias) throw new IOException("比較工作不可使用連結。");
            }
            else if (item.Exists && item.Attributes.HasFlag(FileAttributes.ReparsePoint)) throw new IOException("比較工作不可使用連結。");
        }
    }
    /// <summary>
    /// The workspace rule is skipped when no workspace is set, so the link check is then the only
    /// guard.
    /// </summary>
    private void Safe(string path) { NoLinks(path); local.Workspace?.RequirePath(path); }
    /// <summary>
    /// The round-trip check accepts only the lowercase hyphenated form. An uppercase GUID parses
    /// but formats back in lowercase, so it is refused and each record has exactly one folder name.
    /// </summary>
    private string Folder(string id) { if (!Guid.TryParseExact(id, "D", out Guid parsed) || parsed.ToString("D") != id) throw new InvalidDataException("比較工作識別無效。"); Safe(local.Root); string value = Path.Combine(local.Root, "Comparisons", id); Safe(value); return value; }
    /// <summary>
    /// Callers use this only as a size check against the 128 MiB limit and discard the bytes.
    /// </summary>
    private static byte[] Encode<T>(T value) { byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(value, Json.Options); if (bytes.Length > JsonLimit) throw new InvalidDataException("比較工作紀錄超過大小上限。"); return bytes; }
    private DocumentWorkLease Lease(string id) => new(local.Root, Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes("comparison-" + id)))); // Stable, path-sanitized lock key for comparison work.
    /// <summary>
    /// The length is checked up front and again while reading in 64 KiB blocks, in case the file
    /// grows during the read. The stored Id must equal the requested id, so a record copied into
    /// another folder is refused.
    /// </summary>
    public async Task<ComparisonSession> Read(string id, CancellationToken token = default)
    { token.ThrowIfCancellationRequested(); string path = Path.Combine(Folder(id), "session.json"); Safe(path); await using FileStream input = new(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 65536, FileOptions.Asynchronous); if (input.Length > JsonLimit) throw new InvalidDataException("比較工作紀錄超過大小上限。"); using MemoryStream buffer = new(); byte[] block = new byte[65536]; int bytes; while ((bytes = await input.ReadAsync(block, token)) > 0) { if (buffer.Length + bytes > JsonLimit) throw new InvalidDataException("比較工作紀錄超過大小上限。"); buffer.Write(block, 0, bytes); } ComparisonSession value = JsonSerializer.Deserialize<ComparisonSession>(buffer.ToArray(), Json.Options) ?? throw new InvalidDataException("缺少比較工作紀錄。"); value.Validate(token); if (value.Id != id) throw new InvalidDataException("比較工作識別不符。"); return value; }
    /// <summary>
    /// The extension must match Format after the dot is removed and it is lowercased, so
    /// "Report.DOCX" gives "docx". A path from another platform fails the fully qualified check.
    /// </summary>
    private void Sources(ComparisonSession value) { foreach (ComparisonSessionSource source in new[] { value.Before, value.After }) { if (!Path.IsPathFullyQualified(source.OriginalPath) || Path.GetExtension(source.OriginalPath).TrimStart('.').ToLowerInvariant() != source.Format) throw new InvalidDataException("請重新指定此平台的原始文件位置。"); Safe(source.OriginalPath); } }
    /// <summary>
    /// The PDF must open unencrypted, allow content extraction and have exactly Pages pages.
    /// </summary>
    private async Task Verify(ComparisonSource value, CancellationToken token) { Safe(value.Original); Safe(value.Pdf); await value.Verify(token); using PdfDocument document = PdfReader.Open(value.Pdf, PdfDocumentOpenMode.Import); if (document.SecuritySettings.IsEncrypted || !document.SecuritySettings.PermitExtractContent || document.PageCount != value.Pages) throw new InvalidDataException("比較排版快照的頁數不符。"); }
    /// <summary>
    /// The snapshots stored in the session folder replace the PDFs the record was prepared from.
    /// </summary>
    public async Task<ResumedComparison> Resume(string id, CancellationToken token = default)
    { ComparisonSession value = await Read(id, token); Sources(value); string folder = Folder(id); ComparisonSource before = value.Before.Prepared(Path.Combine(folder, "before.pdf")); ComparisonSource after = value.After.Prepared(Path.Combine(folder, "after.pdf")); await Verify(before, token); await Verify(after, token); return new ResumedComparison(value, before, after); }
    /// <summary>
    /// On Unix-like systems the folder is limited to owner read, write and execute.
    /// </summary>
    private static void PrivateDirectory(string path) { Directory.CreateDirectory(path); if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute); }
    /// <summary>
    /// CreateNew makes the copy fail rather than overwrite an existing file. Flush(true) pushes the
    /// data to disk before the stage folder is moved into place.
    /// </summary>
    private async Task Copy(string source, string target, CancellationToken token) { Safe(source); Safe(target); await using FileStream input = new(source, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.Asynchronous); await using FileStream output = new(target, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20, FileOptions.Asynchronous); if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(target, UnixFileMode.UserRead | UnixFileMode.UserWrite); await input.CopyToAsync(output, 1 << 20, token); await output.FlushAsync(token); output.Flush(true); }
    public async Task<ComparisonSession> Create(ComparisonSession value, ComparisonSource before, ComparisonSource after, CancellationToken token = default)
    {
        // A new record must be at revision 0 and describe exactly the given inputs. The lease is
        // taken before the existence check so two creates of the same id cannot both pass it.
        // Folder runs again after the parent folder is created, so components it just created are
        // link-checked too. Each copy is verified again inside the stage.
        token.ThrowIfCancellationRequested(); value.Validate(token); Sources(value); if (value.Revision != 0 || value.Before != ComparisonSessionSource.From(before) || value.After != ComparisonSessionSource.From(after)) throw new InvalidDataException("比較來源與工作紀錄不符。"); string destination = Folder(value.Id); using DocumentWorkLease lease = Lease(value.Id); if (Directory.Exists(destination) || File.Exists(destination)) throw new IOException("此比較工作已存在，未覆寫。"); await Verify(before, token); await Verify(after, token); string parent = Path.GetDirectoryName(destination)!; PrivateDirectory(parent); Folder(value.Id); string stage = Path.Combine(parent, ".stage-" + Guid.NewGuid()); PrivateDirectory(stage); try { await Copy(before.Pdf, Path.Combine(stage, "before.pdf"), token); await Copy(after.Pdf, Path.Combine(stage, "after.pdf"), token); await Verify(value.Before.Prepared(Path.Combine(stage, "before.pdf")), token); await Verify(value.After.Prepared(Path.Combine(stage, "after.pdf")), token); Encode(value); // Verify the final JSON shape before it becomes authoritative.
            LocalStore.Write(Path.Combine(stage, "session.json"), value); LocalStore.Write(Path.Combine(stage, "summary.json"), ComparisonHistoryEntry.From(value));
            // The links are checked once more just before the single move that publishes the
            // folder. The finally block deletes the stage folder whenever the method fails before
            // that move.
            token.ThrowIfCancellationRequested(); Folder(value.Id); Directory.Move(stage, destination); return value; } finally { if (Directory.Exists(stage)) Directory.Delete(stage, true); }
    }
    /// <summary>
    /// These fields must never change after creation. Revision, UpdatedAt and any other fields are
    /// left out so that saves may change them.
    /// </summary>
    private static string Baseline(ComparisonSession value) => JsonSerializer.Serialize(new { value.Version, value.Id, value.CreatedAt, value.Mode, value.Before, value.After, value.Text, value.Visual }, Json.Options);
    /// <summary>
    /// Both revisions must equal expectedRevision. For example, with expected 3 and stored 4,
    /// another window has saved in between and the save is refused.
    /// </summary>
    public async Task<ComparisonSession> Save(ComparisonSession value, int expectedRevision, CancellationToken token = default)
    { token.ThrowIfCancellationRequested(); value.Validate(token); Folder(value.Id); using DocumentWorkLease lease = Lease(value.Id); ComparisonSession current = await Read(value.Id, token); if (current.Revision != expectedRevision || value.Revision != expectedRevision) throw new IOException("比較工作已由其他視窗更新，請重新開啟。"); if (Baseline(value) != Baseline(current)) throw new InvalidDataException("不可用新的比較來源覆寫既有工作。"); return WriteNext(value, token); }
    /// <summary>
    /// The new path is accepted only if its extension and content fingerprint match the recorded
    /// original. Only OriginalPath changes.
    /// </summary>
    public async Task<ComparisonSession> Relocate(string id, bool before, string source, int expectedRevision, CancellationToken token = default)
    { token.ThrowIfCancellationRequested(); Folder(id); using DocumentWorkLease lease = Lease(id); ComparisonSession value = await Read(id, token); if (value.Revision != expectedRevision) throw new IOException("比較工作已更新，請重新開啟。"); ComparisonSessionSource expected = before ? value.Before : value.After; Safe(source); if (Path.GetExtension(source).TrimStart('.').ToLowerInvariant() != expected.Format || await LocalStore.Fingerprint(source, token) != expected.OriginalFingerprint) throw new InvalidDataException("所選文件內容不同，不能沿用原比較位置。"); value = before ? value with { Before = value.Before with { OriginalPath = source } } : value with { After = value.After with { OriginalPath = source } }; return WriteNext(value, token); }
    /// <summary>
    /// Raises Revision by one and sets UpdatedAt to UTC to whole seconds with a Z suffix. The
    /// record is validated and size-checked before it is written. Callers already hold the lease.
    /// </summary>
    private ComparisonSession WriteNext(ComparisonSession value, CancellationToken token)
    { ComparisonSession next = value with { Revision = value.Revision + 1, UpdatedAt = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture) }; next.Validate(token); Encode(next); string path = Path.Combine(Folder(value.Id), "session.json"); Safe(path); token.ThrowIfCancellationRequested(); LocalStore.Write(path, next); return next; }
}
