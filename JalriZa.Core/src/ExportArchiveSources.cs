/*
 * Keeps local pointers to where each archived export's original source file can be found: one JSON
 * file per record, or one per input index when the record has Inputs. PathFor falls back to the
 * origin's Source when no pointer exists. Inspect and Relocate first require the record to still
 * be listed unchanged. Availability is decided by fingerprinting the file and comparing the result
 * with the origin's SourceHash. ExportPageSource is a separate small record of hash, name and page
 * count.
 */
namespace JalriZa.Core;

using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>Stored location of an original source file for an archived export.</summary>
public sealed record ExportArchiveSource(int Version, string RecordId, string SourceHash, string Path, int? SourceIndex = null)
{
    /// <summary>
    /// A pointer is accepted only if it is version 1, carries the same record id and source hash,
    /// and has a SourceIndex equal to index for multi-input records or null otherwise. Its path
    /// must also contain no NUL, fit in 32,768 UTF-8 bytes, and be absolute, either "/…" or a drive
    /// form such as "C:\" or "C:/".
    /// </summary>
    public void Validate(ExportArchiveRecord record, int? index = null)
    {
        var origin = record.Origin(index);
        if (Version != 1 || RecordId != record.Id || SourceHash != origin.SourceHash
            || SourceIndex != (record.Inputs != null ? index : null)
            || Path == null || Path.Contains('\0') || Encoding.UTF8.GetByteCount(Path) > 32_768
            || !(Path.StartsWith('/') || Regex.IsMatch(Path, @"^[A-Za-z]:[\\/]")))
            throw new InvalidDataException("原文件位置紀錄損毀或與歸檔不符，請重新指定原檔。");
    }
}

/// <summary>Local-only pointer to a present original.  A missing pointer file reverts to the
/// source recorded in the archive; verification always reopens the selected file separately.</summary>
public sealed class ExportArchiveSources
{
    readonly string root;
    readonly ExportArchiveStore storage;
    public ExportArchiveSources(string root) { this.root = root; storage = new(Path.Combine(root, "ExportArchiveSources")); }

    string FilePath(ExportArchiveRecord record, int? index = null) {
        // Origin(index) is called first for its checks; id "abc" gives "abc-2.json" with Inputs
        // and index 2, or "abc.json" without Inputs, where index is ignored.
        record.Origin(index); return Path.Combine(storage.Folder(), record.Id + (record.Inputs != null ? "-" + index : "") + ".json"); }
    static bool ExistsRegular(string path)
    {
        try
        {
            if ((File.GetAttributes(path) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                throw new IOException("原文件位置紀錄不可使用連結或資料夾。");
            return true;
        }
        catch (FileNotFoundException) { return false; }
        catch (DirectoryNotFoundException) { return false; }
    }
    public string PathFor(ExportArchiveRecord record, int? index = null)
    {
        var origin = record.Origin(index);
        var path = FilePath(record, index);
        // With no pointer file, the path recorded in the archive origin is used unchanged.
        if (!ExistsRegular(path)) return origin.Source;
        // Size cap is checked before reading the file, matching the location pointers.
        if (new FileInfo(path).Length > 65_536) throw new InvalidDataException("原文件位置紀錄超過上限。");
        ExportArchiveSource source = Json.Decode<ExportArchiveSource>(File.ReadAllText(path));
        source.Validate(record, index); return source.Path;
    }
    /// <summary>Relocation is limited to visible records so it cannot create an arbitrary identity pointer.</summary>
    void Known(ExportArchiveRecord record)
    {
        var current = new ExportArchiver(root);
        // Archive is searched before Pending; a missing or differing record throws, so pointers
        // are only made for records that are listed as-is.
        if ((current.Archive.List(null, null).Records.FirstOrDefault(r => r.Id == record.Id) ?? current.Pending.List(null, null).Records.FirstOrDefault(r => r.Id == record.Id)) != record)
            throw new InvalidOperationException("歸檔紀錄已改變，請重新整理後再指定原檔。");
    }
    /// <summary>
    /// Yields "unavailable" for a path that is not fully qualified or an I/O or access error,
    /// including the link or directory exception from ExistsRegular. Otherwise it yields "missing",
    /// or "available" or "changed" depending on whether the fingerprint equals SourceHash.
    /// </summary>
    static async Task<string> Availability(ExportArchiveInput origin, string? path, CancellationToken token)
    {
        if (!Path.IsPathFullyQualified(path!)) return "unavailable";
        try
        {
            if (!ExistsRegular(path!)) return "missing";
            return await LocalStore.Fingerprint(path!, token) == origin.SourceHash ? "available" : "changed";
        }
        catch (Exception error) when (error is IOException || error is UnauthorizedAccessException) { return "unavailable"; }
    }
    public async Task<(string Path, string Availability)> Inspect(ExportArchiveRecord record, CancellationToken token = default, int? index = null)
    {
        // Known runs before PathFor, so an unlisted or altered record throws rather than reporting
        // a path.
        token.ThrowIfCancellationRequested(); Known(record); var origin = record.Origin(index); var path = PathFor(record, index);
        return (path, await Availability(origin, path, token));
    }
    public async Task Relocate(ExportArchiveRecord record, string source, CancellationToken token = default, int? index = null)
    {
        token.ThrowIfCancellationRequested(); Known(record); var origin = record.Origin(index);
        if (await Availability(origin, source, token) != "available") throw new IOException("所選原檔與歸檔來源內容不符，未變更位置。");
        // Called only so that a directory or link at the pointer slot throws before anything is
        // written.
        var file = FilePath(record, index); ExistsRegular(file);
        // The full path is stored; the index is kept only for multi-input records, matching what
        // Validate demands.
        var item = new ExportArchiveSource(1, record.Id, origin.SourceHash, Path.GetFullPath(source), record.Inputs != null ? index : null); item.Validate(record, index);
        token.ThrowIfCancellationRequested(); LocalStore.Write(file, item);
    }
}
/// <summary>A file only, no original absolute path.</summary>
public sealed record ExportPageSource(string Hash,string Name,int PageCount);
