/*
 * Keeps a disk cache of rendered office previews. Each generation sits in a folder named from a
 * source hash, an extension and a lowercase GUID. RegisterGeneration seals a folder with an owner
 * file that records every file's path, length and SHA-256. Under the cache lock, Recover walks
 * generation folders in ordinal order, reads each key's current pointer, checks the active and the
 * stale generation against their owner files, and deletes only the stale one. Readers hold a
 * shared handle on a readers file through Retain, and Recover needs an exclusive handle on that
 * file, so nothing is removed while any reader is active.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace JalriZa.Core;

public static class OfficePreviewCache
{
    private sealed record FileProof(string Path, long Length, string Hash);
    private sealed record Owner(int Version, string Purpose, string Source, string Extension, string Id, FileProof[] Files);
    private const string GateName = ".office-preview-cache.lock";
    private const string ReadersName = ".office-preview-readers-v1.json";
    private sealed record ReaderOwner(int Version, string Purpose);
    private const string OwnerName = ".office-preview-owner-v1.json";
    private const string Purpose = "JalriZa.OfficePreview";
    private sealed record ScanCursor(int Version, string Purpose, string After);
    public const int CurrentLayoutVersion = 2;
    /// <summary>
    /// Schema 1 pointers must carry no layout version, and schema 2 needs one from 1 to
    /// CurrentLayoutVersion. So (2, null) and (2, 3) are rejected, as is any other schema.
    /// </summary>
    public static bool KnownGeneration(int schema, int? layout) => schema switch { 1 => layout is null, 2 => layout is >= 1 and <= CurrentLayoutVersion, _ => false };
    private sealed record Pointer(int Version, string Source, string Extension, string Id, string Fingerprint, int Pages, int? LayoutVersion = null);
    /// <summary>
    /// Matches only "&lt;hash&gt;-office-document-v1" and "&lt;hash&gt;-office-document-v2".
    /// </summary>
    private static bool DocumentFolder(string name, string hash) => Enumerable.Range(1, 2).Any(v => name == hash + "-office-document-v" + v);
    private static IOException Invalid() => new("Office 預覽暫存身分或使用鎖無效；未移除檔案。");
    /// <summary>
    /// Accepts exactly 64 lowercase hex digits, the form Convert.ToHexStringLower gives for a
    /// SHA-256.
    /// </summary>
    private static bool Hash(string? s) => s is { Length: 64 } && s.All("0123456789abcdef".Contains);
    /// <summary>
    /// Requires the 32-digit GUID form without hyphens, in lowercase. An uppercase id parses but is
    /// still rejected.
    /// </summary>
    private static bool Id(string? s) => Guid.TryParseExact(s, "N", out _) && s == s.ToLowerInvariant();
    private static bool Ext(string? s) => s is "docx" or "pptx" or "xlsx" or "odt";
    /// <summary>
    /// Walks from the path up through every parent and throws if any level is a link. The Exists
    /// check stops a missing leaf, such as a file about to be created, from failing.
    /// </summary>
    private static void NoLink(string path)
    {
        for (DirectoryInfo? d = new(path); d is not null; d = d.Parent)
            if (d.LinkTarget is not null || (d.Exists && d.Attributes.HasFlag(FileAttributes.ReparsePoint))) throw Invalid();
    }
    /// <summary>
    /// Requires an absolute, link-free root and creates it if it is absent. The lock file itself is
    /// also checked for links before it is opened.
    /// </summary>
    private static FileStream Gate(string root, bool wait)
    {
        if (!Path.IsPathFullyQualified(root)) throw Invalid();
        NoLink(root);
        Directory.CreateDirectory(root);
        string file = Path.Combine(root, GateName);
        NoLink(file);
        if (!wait) return new FileStream(file, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        return LocalStore.ShortLock(file);
    }
    /// <summary>
    /// Callers hold the gate while this runs. The file is created once, with owner-only permissions
    /// off Windows, and holds the marker that ValidateReader checks. CreateNew makes a concurrent
    /// creator fail instead of overwriting it.
    /// </summary>
    private static string ReaderFile(string root)
    {
        string file = Path.Combine(root, ReadersName);
        NoLink(file);
        if (!File.Exists(file))
        {
            using FileStream creating = new(file, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            creating.Write(Encoding.UTF8.GetBytes(Json.Encode(new ReaderOwner(1, Purpose))));
            creating.Flush(true);
        }
        return file;
    }
    private static void ValidateReader(FileStream file)
    {
        if (file.Length is < 1 or > 1024) throw Invalid();
        file.Position = 0;
        using StreamReader reader = new(file, new UTF8Encoding(false, true), false, 1024, true);
        ReaderOwner? owner = Json.Decode<ReaderOwner>(reader.ReadToEnd());
        if (owner is null || owner.Version != 1 || owner.Purpose != Purpose) throw Invalid();
    }
    /// <summary>
    /// Holds the gate only while opening and validating. The returned handle allows shared reads,
    /// and while it stays undisposed Recover's FileShare.None open of the same file fails.
    /// </summary>
    public static IDisposable Retain(string root)
    {
        using (Gate(root, true))
        {
            FileStream owner = new(ReaderFile(root), FileMode.Open, FileAccess.Read, FileShare.Read);
            try
            {
                ValidateReader(owner);
                return owner;
            }
            catch
            {
                // The handle is released on a failed validation so it does not block Recover.
                owner.Dispose();
                throw;
            }
        }
    }
    public static IDisposable? RetainRequest(WorkerRequest request, LocalStore store)
    {
        string layouts = Path.Combine(store.Root, "office-layouts");
        store.Workspace?.RequirePath(layouts, false);
        // A handle is retained when the operation starts with "office-" or when the source
        // resolves inside store.Root/office-layouts. Other requests get null. The path comparison
        // ignores case only on Windows.
        if (!request.Operation.StartsWith("office-", StringComparison.Ordinal) &&
            (!Path.IsPathFullyQualified(request.Source) || !Path.GetFullPath(request.Source).StartsWith(layouts + Path.DirectorySeparatorChar, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)))
            return null;
        return Retain(layouts);
    }
    /// <summary>
    /// Accepts four shapes of '/'-separated relative path: a top-level "&lt;key&gt;…pdf",
    /// "&lt;hash&gt;-office-document-vN/preview.pdf" or ".../proof.json", the font-cache tag file,
    /// or an entry such as "font-cache/&lt;32 hex&gt;-le64.cache-7".
    /// </summary>
    private static bool Allowed(string? relative, string key, string hash)
    {
        if (relative is null || relative.Contains('\\') || relative.Contains("..", StringComparison.Ordinal)) return false;
        bool pdf = relative.StartsWith(key, StringComparison.Ordinal) && !relative.Contains('/') &&
            relative.EndsWith(".pdf", StringComparison.Ordinal);
        bool document = relative.Split('/') is [string folder, string leaf] && DocumentFolder(folder, hash) &&
            leaf is "preview.pdf" or "proof.json";
        return pdf || document || relative == "font-cache/CACHEDIR.TAG" ||
            Regex.IsMatch(relative, @"^font-cache/[a-f0-9]{32}-(le|be)(32|64)\.cache-[0-9]+$", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
    }
    private static List<string> Inventory(string folder, string key, string hash, bool allowEmpty = false)
    {
        List<string> executable = [];
        NoLink(folder);
        foreach (var child in Directory.EnumerateFileSystemEntries(folder))
        {
            NoLink(child);
            string leaf = Path.GetFileName(child);
            if (Directory.Exists(child))
            {
                if (leaf is not "font-cache" && !DocumentFolder(leaf, hash)) throw Invalid();
                foreach (var nested in Directory.EnumerateFileSystemEntries(child))
                {
                    NoLink(nested);
                    string relative = leaf + "/" + Path.GetFileName(nested);
                    // Subfolders may appear only at the top level. The cap of 64 counts files at
                    // both levels together.
                    if (Directory.Exists(nested) || !Allowed(relative, key, hash) || executable.Count >= 64) throw Invalid();
                    executable.Add(relative);
                }
            }
            else
            {
                // The owner file is left out so that it never appears in its own proof list.
                if (leaf == OwnerName) continue;
                if (!Allowed(leaf, key, hash) || executable.Count >= 64) throw Invalid();
                executable.Add(leaf);
            }
        }
        if (executable.Count == 0 && !allowEmpty) throw Invalid();
        // VerifyFiles compares this list to the stored one as a sequence. That works because
        // RegisterGeneration stores the list in this same ordinal order.
        return executable.Order(StringComparer.Ordinal).ToList();
    }
    public static void RegisterGeneration(string root, string folder, string source, string extension, string id)
    {
        string key = source + "-" + extension;
        if (!Hash(source) || !Ext(extension) || !Id(id) ||
            Path.GetFullPath(folder) != Path.Combine(Path.GetFullPath(root), key + "-generation-" + id)) throw Invalid();
        NoLink(root);
        var files = Inventory(folder, key, source, false).Select(relative =>
        {
            using FileStream file = new(Path.Combine(folder, relative), FileMode.Open, FileAccess.Read, FileShare.Read);
            // Each file is capped at 128 MiB before hashing, and the encoded owner file is capped
            // at 32 KiB.
            if (file.Length > 128L * 1024 * 1024) throw Invalid();
            return new FileProof(relative, file.Length, Convert.ToHexStringLower(SHA256.HashData(file)));
        }).ToArray();
        byte[] owner = Encoding.UTF8.GetBytes(Json.Encode(new Owner(1, Purpose, source, extension, id, files)));
        if (owner.Length > 32 * 1024) throw Invalid();
        using FileStream creating = new(
            Path.Combine(folder, OwnerName), FileMode.CreateNew, FileAccess.Write, FileShare.None);
        creating.Write(owner);
        creating.Flush(true);
    }
    private static T? Read<T>(string path, int maximum)
    {
        NoLink(path);
        using FileStream file = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Sizes are bounded before decoding, and the decoder throws on invalid UTF-8.
        if (file.Length < 1 || file.Length > maximum) throw Invalid();
        using StreamReader reader = new(file, new UTF8Encoding(false, true));
        return Json.Decode<T>(reader.ReadToEnd());
    }

    private static Owner OwnerAt(string folder)
    {
        NoLink(folder);
        Owner? owner = Read<Owner>(Path.Combine(folder, OwnerName), 32 * 1024);
        if (owner is null || owner.Version != 1 || owner.Purpose != Purpose ||
            !Hash(owner.Source) || !Ext(owner.Extension) || !Id(owner.Id) ||
            owner.Files is not { Length: > 0 and <= 64 } || owner.Files.Any(file => file is null)) throw Invalid();
        return owner;
    }
    /// <summary>
    /// With allowMissing, the files present need only be a subset of those listed. For example, an
    /// owner listing a.pdf and x/proof.json passes a folder that holds only x/proof.json. Otherwise
    /// the lists must match exactly, and every file present must match its recorded length and
    /// hash.
    /// </summary>
    private static List<string> VerifyFiles(string folder, Owner owner, bool allowMissing = false)
    {
        var present = Inventory(folder, owner.Source + "-" + owner.Extension, owner.Source, allowMissing);
        if (owner.Files.Select(f => f.Path).Distinct(StringComparer.Ordinal).Count() != owner.Files.Length ||
            owner.Files.Any(f => !Allowed(f.Path, owner.Source + "-" + owner.Extension, owner.Source)))
            throw Invalid();
        if (allowMissing ? !present.All(p => owner.Files.Any(f => f.Path == p)) :
            !present.SequenceEqual(owner.Files.Select(f => f.Path))) throw Invalid();
        foreach (var promised in owner.Files)
        {
            if (promised.Length is < 0 or > 128L * 1024 * 1024 || !Hash(promised.Hash)) throw Invalid();
            if (!present.Contains(promised.Path)) continue;
            using FileStream file = new(Path.Combine(folder, promised.Path), FileMode.Open, FileAccess.Read, FileShare.Read);
            if (file.Length != promised.Length || Convert.ToHexStringLower(SHA256.HashData(file)) != promised.Hash) throw Invalid();
        }
        return present;
    }
    /// <summary>
    /// Removes superseded preview generations under root, at most limit folders per pass; a limited
    /// pass records where it stopped so the next one continues after it. Nothing is removed while a
    /// reader holds the cache, and a folder that fails verification is kept and counted as retained.
    /// </summary>
    public static OfficePreviewRecovery Recover(string root, int limit)
    {
        if (limit < 1 || !Directory.Exists(root)) return new(0, 0, 0);
        using (Gate(root, true))
        {
            string cursorPath = Path.Combine(root, CursorName);
            // A cursor with the wrong version or purpose falls back to "", which every non-empty
            // name sorts after, so the scan restarts from the first folder.
            string after = File.Exists(cursorPath) && Read<ScanCursor>(cursorPath, 4096) is { Version: 1, Purpose: Purpose } cursor ? cursor.After : "";
            // "-generation-" also matches ".office-preview-trash-" folders, so a removal that
            // stopped partway is picked up again.
            var pending = Directory.EnumerateDirectories(root).Select(Path.GetFileName).OfType<string>()
                .Where(name => name.Contains("-generation-", StringComparison.Ordinal) && string.CompareOrdinal(name, after) > 0)
                .Order(StringComparer.Ordinal).ToList();
            var batch = pending.Take(limit).ToList();
            // For example, with limit 2 and pending [a, b, c], the batch is [a, b] and the cursor
            // becomes "b". The next pass sees only [c] and resets the cursor.
            bool limited = pending.Count > limit;
            FileStream exclusive;
            // Readers keep a shared handle on the readers file, so an exclusive open fails while any is active.
            try { exclusive = new(ReaderFile(root), FileMode.Open, FileAccess.Read, FileShare.None); }
            catch (IOException) { return new(0, batch.Count, 0, limited); }
            using (exclusive)
            {
                int removed = 0, retained = 0;
                HashSet<string> verified = [];
                foreach (string name in batch)
                {
                    // Any failure marks the folder as retained and the loop moves on. An active
                    // generation returns false and counts as neither removed nor retained.
                    try { if (RemoveObsolete(root, Path.Combine(root, name), verified)) removed++; }
                    catch (Exception) { retained++; }
                }
                // A pass that was not limited writes "", so the next scan starts from the
                // beginning.
                LocalStore.Write(cursorPath, new ScanCursor(1, Purpose, limited ? batch[^1] : ""));
                return new(removed, 0, retained, limited);
            }
        }
    }
    private const string CursorName = ".office-preview-scan-v1.json";
    private static bool RemoveObsolete(string root, string folder,
        HashSet<string> verifiedCurrent)
    {
        Owner current = OwnerAt(folder);
        string key = current.Source + "-" + current.Extension;
        string physical = key + "-generation-" + current.Id;
        bool preserved = Path.GetFileName(folder) == ".office-preview-trash-" + physical;
        // The folder name must match its owner file, either in its plain form or in its trash
        // form.
        if (!preserved && Path.GetFileName(folder) != physical) throw Invalid();
        Pointer? active = Read<Pointer>(Path.Combine(root, key + "-current.json"), 4096);
        if (active is null || !KnownGeneration(active.Version, active.LayoutVersion) ||
            active.Source != current.Source ||
            active.Extension != current.Extension || !Id(active.Id) ||
            !Hash(active.Fingerprint) || active.Pages is < 1 or > 2000) throw Invalid();
        if (active.Id == current.Id) return false;
        string activePath = Path.Combine(root, key + "-generation-" + active.Id);
        // The set caches verification for one pass, so an active generation shared by many stale
        // folders is checked only once.
        if (!verifiedCurrent.Contains(activePath))
        {
            Owner activeOwner = OwnerAt(activePath);
            VerifyFiles(activePath, activeOwner);
            if (activeOwner.Source != current.Source || activeOwner.Extension != current.Extension ||
                activeOwner.Id != active.Id || !activeOwner.Files.Any(file =>
                    file.Path.EndsWith(".pdf", StringComparison.Ordinal) && file.Hash == active.Fingerprint)) throw Invalid();
            verifiedCurrent.Add(activePath);
        }
        // A trash folder may already have lost files in an earlier pass, so missing files are
        // tolerated only there.
        List<string> present = VerifyFiles(folder, current, preserved);
        if (!preserved)
        {
            string preserveRoot = Path.Combine(root, ".office-preview-trash-" + physical);
            NoLink(preserveRoot);
            // The rename happens before any deletion, so a pass that stops midway leaves a folder
            // whose trash name lets the next pass resume on it.
            Directory.Move(folder, preserveRoot);
            folder = preserveRoot;
        }
        foreach (string relative in present)
        {
            string path = Path.Combine(folder, relative);
            NoLink(path);
            File.Delete(path);
        }
        foreach (var nested in Directory.EnumerateDirectories(folder))
        {
            NoLink(nested);
            // This non-recursive delete succeeds only on emptied subfolders. Any unexpected
            // leftover throws, and the folder is kept.
            Directory.Delete(nested);
        }
        string owner = Path.Combine(folder, OwnerName);
        NoLink(owner);
        // The owner file goes last, so until the final step the folder can still be verified
        // against it.
        File.Delete(owner);
        Directory.Delete(folder);
        return true;
    }
}
