/*
 * Keeps a local pointer to where an archived export's output copy now lives, as a small JSON file
 * named by record id under an ExportArchiveLocations folder beneath root. PathFor reads that
 * pointer and falls back to the record's Output when no pointer file exists. Inspect pairs the
 * resolved path with the store's availability verdict. Relocate writes a new pointer only when the
 * record is still listed unchanged in the archive or pending store and the chosen file is reported
 * "available".
 */
namespace JalriZa.Core;

using System.Security.Cryptography;

/// <summary>本機專用匯出副本位置提示，不寫入歸檔紀錄，也不改變 PDF。</summary>
public sealed class ExportArchiveLocations
{
    /// <summary>
    /// Kept so Relocate can open an ExportArchiver over the same root and check the record is still
    /// listed.
    /// </summary>
    readonly string root;
    readonly ExportArchiveStore storage;
    public ExportArchiveLocations(string root) { this.root = root; storage = new(Path.Combine(root, "ExportArchiveLocations")); }
    /// <summary>
    /// record.Validate runs before Id is used to build the file name.
    /// </summary>
    string FilePath(ExportArchiveRecord record) { record.Validate(); return Path.Combine(storage.Folder(), record.Id + ".json"); }
    /// <summary>
    /// Returns false only when the file or its folder is absent; a directory or reparse point
    /// throws instead, so such an entry is never read or overwritten.
    /// </summary>
    static bool ExistsRegular(string path)
    {
        try
        {
            if ((File.GetAttributes(path) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                throw new IOException("副本位置紀錄不可使用連結或資料夾。");
            return true;
        }
        catch (FileNotFoundException) { return false; }
        catch (DirectoryNotFoundException) { return false; }
    }
    /// <summary>位置紀錄不存在時回到歸檔輸出；紀錄超過上限或損毀時擲出例外。</summary>
    public string PathFor(ExportArchiveRecord record)
    {
        var path = FilePath(record);
        if (!ExistsRegular(path)) return record.Output;
        // The 64 KiB cap is checked before the whole file is read into memory.
        if (new FileInfo(path).Length > 65_536) throw new InvalidDataException("副本位置紀錄超過上限。");
        ExportArchiveLocation location = Json.Decode<ExportArchiveLocation>(File.ReadAllText(path));
        location.Validate(record); return location.Path;
    }
    /// <summary>逐個歸檔列讀一次；位置紀錄不存在時回到歸檔輸出。</summary>
    public async Task<(string Path, string Availability)> Inspect(ExportArchiveRecord record, CancellationToken token = default)
    {
        var path = PathFor(record);
        return (path, await storage.Availability(record, path, token));
    }
    public async Task Relocate(ExportArchiveRecord record, string output, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        var current = new ExportArchiver(root);
        // Archive is searched before Pending, and the match must equal the caller's record,
        // otherwise the caller is holding stale data.
        ExportArchiveRecord? known = current.Archive.List(null,null).Records.FirstOrDefault(r=>r.Id==record.Id) ?? current.Pending.List(null,null).Records.FirstOrDefault(r=>r.Id==record.Id);
        if (known != record) throw new InvalidOperationException("歸檔紀錄已改變，請重新整理後再指定位置。");
        if (!Path.IsPathFullyQualified(output) || await storage.Availability(record, output, token) != "available") throw new IOException("所選檔案與匯出副本內容不符，未變更位置。");
        // Called only for its exception: a pointer slot that is a directory or link stops the
        // write, and the returned bool is ignored.
        var path = FilePath(record); ExistsRegular(path);
        var location = new ExportArchiveLocation(1, record.Id, record.OutputHash, record.Bytes, Path.GetFullPath(output)); location.Validate(record);
        // Last cancellation check before writing, so a cancelled call leaves any earlier pointer
        // in place.
        token.ThrowIfCancellationRequested();
        LocalStore.Write(path, location);
    }
}
