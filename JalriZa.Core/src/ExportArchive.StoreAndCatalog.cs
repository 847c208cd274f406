/*
 * Keeps export archive records as one JSON file per record id in a private folder, and builds a
 * browsable catalog from them. Save first checks with Availability that the exported file still
 * matches the record's size and fingerprint, then Publish writes the record through a temporary
 * file. List reads every record file and sets aside unreadable ones by name. ExportArchiveCatalog
 * merges the archived and pending stores, with archived records taking precedence on the same id.
 * It also attaches relocated output and source paths, turning failures there into per-entry
 * warnings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace JalriZa.Core
{
    public sealed class ExportArchiveStore
    {
        public ExportArchiveStore(string directory)
        {
            DirectoryPath = Path.GetFullPath(directory);
        }

        public string DirectoryPath { get; }

        /// <summary>
        /// Every caller that touches record files goes through here, so each access recreates the
        /// folder if needed. It rejects the folder if it or any ancestor up to the root is a
        /// reparse point. On non-Windows systems it resets the mode to owner-only.
        /// </summary>
        internal string Folder()
        {
            Directory.CreateDirectory(DirectoryPath);
            for (var folder = new DirectoryInfo(DirectoryPath); folder != null; folder = folder.Parent)
                if ((folder.Attributes & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("歸檔紀錄資料夾不可使用連結。");
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(DirectoryPath, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            return DirectoryPath;
        }

        /// <summary>
        /// A record is accepted only if it is not a link, is at most 64 MiB, passes Validate, and
        /// is stored under the name "&lt;Id&gt;.json". A file copied or renamed to another id's
        /// name is rejected as invalid data.
        /// </summary>
        private static ExportArchiveRecord Read(string file)
        {
            var info = new FileInfo(file);
            if ((info.Attributes & FileAttributes.ReparsePoint) != 0 || info.Length > 64L * 1024 * 1024)
                throw new InvalidDataException("歸檔紀錄格式無效。");
            var record = Json.Decode<ExportArchiveRecord>(File.ReadAllText(file));
            record.Validate();
            if (Path.GetFileName(file) != record.Id + ".json")
                throw new InvalidDataException("歸檔識別碼不符。");
            return record;
        }

        public async Task Save(ExportArchiveRecord record, CancellationToken token = default, string? locatedAt = null)
        {
            record.Validate();
            token.ThrowIfCancellationRequested();
            // Any result other than "available" ("changed", "missing", "unavailable") refuses
            // registration.
            if (await Availability(record, locatedAt, token) != "available")
                throw new IOException("匯出檔已變動或無法讀取，未登記歸檔。");
            await Publish(record, token);
        }

        /// <summary>
        /// Unlike Save, this does not check the exported file, so callers must already trust the
        /// record.
        /// </summary>
        internal async Task Publish(ExportArchiveRecord record, CancellationToken token = default)
        {
            record.Validate();
            var folder = Folder();
            var destination = Path.Combine(folder, record.Id + ".json");
            var temp = Path.Combine(folder, ".pending-" + Guid.NewGuid());
            var bytes = System.Text.Encoding.UTF8.GetBytes(Json.Encode(record));
            // Uses the same 64 MiB limit as Read, so anything published here stays readable later.
            if (bytes.Length > 64 * 1024 * 1024)
                throw new InvalidDataException("歸檔紀錄超過大小上限。");
            try
            {
                // CreateNew on a fresh GUID name means two concurrent publishers never share a
                // temp file. The dot prefix keeps it out of List's "*.json" scan.
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    if (!OperatingSystem.IsWindows())
                        File.SetUnixFileMode(temp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                    await stream.WriteAsync(bytes, token);
                    // Flushing to disk before the move ensures the destination name never points
                    // at a partly written record.
                    stream.Flush(true);
                }
                token.ThrowIfCancellationRequested();
                try
                {
                    // The move never overwrites. If the id already exists, it succeeds quietly
                    // only when the stored record equals this one, so repeating the same publish
                    // is harmless.
                    File.Move(temp, destination, false);
                }
                catch (IOException) when (File.Exists(destination))
                {
                    if (Read(destination) != record)
                        throw new IOException("歸檔紀錄已存在，未覆寫。");
                }
            }
            finally
            {
                // Removes the temp file on every failure path, including cancellation after the
                // write.
                if (File.Exists(temp)) File.Delete(temp);
            }
        }

        /// <summary>
        /// The file is deleted only when its current content still equals the given record, so a
        /// record changed in between is kept.
        /// </summary>
        internal void RemovePending(ExportArchiveRecord record)
        {
            var file = Path.Combine(Folder(), record.Id + ".json");
            if (Read(file) != record)
                throw new IOException("待補登紀錄已變更。");
            File.Delete(file);
        }

        public ExportArchiveListing List(string? projectId = null, string? status = null)
        {
            System.Collections.Generic.List<ExportArchiveRecord> records = new List<ExportArchiveRecord>();
            var invalid = new List<string>();
            // One bad file does not abort the listing: read, format, JSON and access errors put
            // its name in the invalid list instead.
            foreach (var file in Directory.EnumerateFiles(Folder(), "*.json"))
            {
                try
                {
                    var record = Read(file);
                    if (projectId == null || record.ProjectId == projectId)
                        if (status == null || record.ReviewStatus == status) records.Add(record);
                }
                catch (Exception error) when (error is InvalidDataException || error is IOException ||
                                              error is JsonException || error is UnauthorizedAccessException)
                { invalid.Add(Path.GetFileName(file)); }
            }
            // CreatedAt is compared as an ordinal string, newest first, and Id breaks ties so the
            // order is stable.
            return new ExportArchiveListing(
                records.OrderByDescending(static r => r.CreatedAt, StringComparer.Ordinal)
                    .ThenBy(static r => r.Id, StringComparer.Ordinal).ToArray(),
                invalid.Order(StringComparer.Ordinal).ToArray());
        }

        /// <summary>
        /// Reports the file's state as one of four strings. "missing" means the path or file is
        /// gone. "unavailable" means the path is not fully qualified, is a directory or link, or
        /// cannot be read. "changed" means the size or fingerprint differs. "available" means both
        /// match. Expected failures become results rather than exceptions.
        /// </summary>
        public async Task<string> Availability(ExportArchiveRecord record, string? locatedAt = null,
            CancellationToken token = default)
        {
            try
            {
                record.Validate();
                var path = locatedAt ?? record.Output;
                if (!Path.IsPathFullyQualified(path)) return "unavailable";
                var file = new FileInfo(path);
                if ((File.GetAttributes(path) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0) return "unavailable";
                // The cheap length check runs first, so a file of the wrong size is never hashed.
                if (file.Length != record.Bytes) return "changed";
                return await LocalStore.Fingerprint(path, token) == record.OutputHash ? "available" : "changed";
            }
            catch (FileNotFoundException) { return "missing"; }
            catch (DirectoryNotFoundException) { return "missing"; }
            catch (Exception error) when (error is InvalidDataException || error is IOException ||
                                          error is UnauthorizedAccessException || error is ArgumentException)
            { return "unavailable"; }
        }

        /// <summary>
        /// Finds archived records that describe the file at output. It matches on fingerprint
        /// first, then re-checks each match through Availability with output as the located path.
        /// </summary>
        public async Task<ExportArchiveRecord[]> Candidates(string output, CancellationToken token = default)
        {
            var hash = await LocalStore.Fingerprint(output, token);
            var found = new List<ExportArchiveRecord>();
            foreach (var record in List().Records.Where(r => r.OutputHash == hash))
                if (await Availability(record, output, token) == "available") found.Add(record);
            return found.ToArray();
        }
    }

    public sealed record ExportArchiveEntry(ExportArchiveRecord Record, bool Pending,
        string? LocatedOutput = null, string? LocationWarning = null)
    {
        public string Id => Record.Id;
        public string[]? LocatedSources { get; init; }
        public string[] Sources => LocatedSources ?? Record.Origins.Select(static i => i.Source).ToArray();
        public string? SourceWarning { get; init; }
        /// <summary>
        /// Throws when Sources is empty.
        /// </summary>
        public string Source => Sources[0];
        public string Output => LocatedOutput ?? Record.Output;
    }

    public sealed class ExportArchiveCatalog
    {
        public ExportArchiveEntry[] Entries { get; }
        public int InvalidCount { get; }

        public ExportArchiveCatalog(string root)
        {
            var archiver = new ExportArchiver(root);
            var archive = archiver.Archive.List();
            var pending = archiver.Pending.List();
            // A pending record whose id is already archived is dropped, so each id appears once
            // and the archived version wins.
            var known = archive.Records.Select(static r => r.Id).ToHashSet();
            var locations = new ExportArchiveLocations(root);
            Entries = archive.Records.Select(static r => new ExportArchiveEntry(r, false))
                .Concat(pending.Records.Where(r => !known.Contains(r.Id)).Select(static r => new ExportArchiveEntry(r, true)))
                .OrderByDescending(static e => e.Record.CreatedAt, StringComparer.Ordinal)
                .ThenBy(static e => e.Id, StringComparer.Ordinal)
                .Select(e =>
                {
                    // An unreadable location record does not fail the catalog. The entry keeps its
                    // recorded output and gets a warning.
                    try { e = e with { LocatedOutput = locations.PathFor(e.Record) }; }
                    catch (Exception error) when (error is IOException || error is JsonException ||
                        error is UnauthorizedAccessException || error is ArgumentException)
                    { e = e with { LocationWarning = "副本位置紀錄無法讀取，請重新指定位置。" }; }
                    try { e = e with { LocatedSources = e.Record.Origins.Select((_, i) =>
                        new ExportArchiveSources(root).PathFor(e.Record, i)).ToArray() }; }
                    catch (Exception error) when (error is IOException || error is JsonException ||
                        error is UnauthorizedAccessException || error is ArgumentException)
                    { e = e with { SourceWarning = "原文件位置紀錄無法讀取，請重新指定原檔。" }; }
                    return e;
                })
                .ToArray();
            // Counts invalid files from both stores plus entries carrying a location or source
            // warning. One entry with both warnings counts once.
            InvalidCount = archive.InvalidRecords.Length + pending.InvalidRecords.Length +
                Entries.Count(static e => e.LocationWarning != null || e.SourceWarning != null);
        }

        public ExportArchiveEntry[] Filtered(string query = "", string project = "", string status = "")
        {
            return Entries.Where(e =>
            {
                // An empty filter matches everything. Project "none" matches only records without
                // a project id.
                if (project != "" && (project == "none" ? e.Record.ProjectId != null : e.Record.ProjectId != project)) return false;
                // Status "unregistered" selects pending entries rather than a ReviewStatus value.
                if (status != "" && (status == "unregistered" ? !e.Pending : e.Record.ReviewStatus != status)) return false;
                // The query is a case-insensitive substring match over recorded and relocated
                // paths, project name, origin sources and page lineage source names.
                return query == "" || new[]
                {
                    e.Record.Source, e.Record.Output, e.Output, e.Record.ProjectName ?? ""
                }.Concat(e.Sources).Concat(e.Record.Origins.Select(static i => i.Source))
                 .Concat(e.Record.PageLineage?.Sources.Select(static s => s.Name) ?? Array.Empty<string>())
                 .Any(v => v.Contains(query, StringComparison.OrdinalIgnoreCase));
            }).ToArray();
        }

        /// <summary>
        /// Maps a kind code to its display label. Unknown codes are returned unchanged.
        /// </summary>
        public static string KindTitle(string value) => value switch
        { "permanent" => "永久遮蔽", "reversible" => "可還原編碼", "searchable" => "可搜尋文件",
          "original" => "含原文", "restored" => "已還原個資", _ => value };

        /// <summary>
        /// Maps a review status code to its display label, including the catalog-only
        /// "unregistered". Unknown codes are returned unchanged.
        /// </summary>
        public static string StatusTitle(string value) => value switch
        { "pending" => "匯出時尚待檢查", "reviewed" => "匯出時已檢查",
          "notApplicable" => "含原文／還原結果", "unregistered" => "歸檔待補登", _ => value };
    }

    public sealed record ExportArchiveLocation(int Version, string RecordId, string OutputHash, long Bytes, string Path)
    {
        /// <summary>
        /// A location must be version 1 and agree with the record on id, hash and byte count. Its
        /// path must have no NUL, be at most 32768 UTF-8 bytes, and be absolute, starting with "/"
        /// or a drive prefix such as "C:\" or "d:/".
        /// </summary>
        public void Validate(ExportArchiveRecord record)
        {
            record.Validate();
            if (Version != 1 || RecordId != record.Id || OutputHash != record.OutputHash || Bytes != record.Bytes ||
                Path == null || Path.Contains('\0') || System.Text.Encoding.UTF8.GetByteCount(Path) > 32768 ||
                (!Path.StartsWith('/') && !System.Text.RegularExpressions.Regex.IsMatch(Path, @"^[A-Za-z]:[\\/]")))
                throw new InvalidDataException("副本位置紀錄損毀或與歸檔不符，請重新指定位置。");
        }
    }
}
