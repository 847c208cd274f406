/*
 * Keeps a versioned list of stamp presets in a JSON file under the local store and changes it
 * under a revision check. PdfStampLibrary holds the list and its rules. Decode checks the raw JSON
 * shape before the typed decode. Changing applies upserts and removals to a new list and raises
 * Revision only when the presets differ. PdfStampLibraryStore finds the file and refuses links on
 * its path; Change takes a lock, reloads, compares the caller's revision and writes only a changed
 * library. Save turns a whole edited library into such a change.
 */
using System.Numerics;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace JalriZa.Core;

public sealed record PdfStampLibrary(
    int Version,
    int Revision,
    PdfStampPreset[] Items)
{
    public static PdfStampLibrary Empty() => new(1, 0, []);

    /// <summary>The most presets Validate accepts.</summary>
    public const int MaximumEntries = 200;

    /// <summary>The presets as listed: id, name and preset.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public IReadOnlyList<PdfStampLibraryEntry> Entries => [.. Items.Select(i => new PdfStampLibraryEntry(i.Id, i.Name, i))];

    /// <summary>Set when the stored file could not be read and an empty library stands in for it.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool Recovered { get; init; }

    public void Validate()
    {
        // Ids must be unique by ordinal comparison, which matches the == lookups in Changing.
        // Revision stays below int.MaxValue so that one more increment cannot overflow.
        if (Version != 1 || Revision is < 0 or >= int.MaxValue ||
            Items is null || Items.Length > MaximumEntries ||
            Items.Any(i => i is null) ||
            Items.Select(i => i.Id).Distinct(StringComparer.Ordinal).Count() != Items.Length)
            throw PdfStampPreset.Invalid();
        foreach (var item in Items) item.Validate();
    }

    public static PdfStampLibrary Decode(string text)
    {
        // The cap counts UTF-8 bytes and is the same 1 MiB limit that Load applies to the file
        // length.
        if (Encoding.UTF8.GetByteCount(text) > 1024 * 1024) throw PdfStampPreset.Invalid();
        using var document = System.Text.Json.JsonDocument.Parse(text);
        var top = document.RootElement;
        // The root must have exactly these three keys, so an extra or missing property is refused
        // before deserializing.
        if (top.ValueKind != System.Text.Json.JsonValueKind.Object ||
            top.EnumerateObject().Count() != 3 ||
            new[] { "version", "revision", "items" }.Any(k => !top.TryGetProperty(k, out _)) ||
            top.GetProperty("items").ValueKind != System.Text.Json.JsonValueKind.Array)
            throw PdfStampPreset.Invalid();
        foreach (var item in top.GetProperty("items").EnumerateArray())
            PdfStampPreset.CheckObject(item, false);
        var decoded = Json.Decode<PdfStampLibrary>(text);
        decoded.Validate();
        return decoded;
    }

    public PdfStampLibrary Changing(PdfStampPreset[] upserts, string[] removing)
    {
        Validate();
        if (upserts is null || removing is null ||
            upserts.Any(i => i is null) ||
            upserts.Length + removing.Length > 400) throw PdfStampPreset.Invalid();
        // Upsert ids and removal ids share one set, so an id that is both upserted and removed, or
        // listed twice, throws.
        var ids = upserts.Select(i => i.Id).Concat(removing).ToArray();
        if (ids.Distinct(StringComparer.Ordinal).Count() != ids.Length) throw PdfStampPreset.Invalid();
        var next = Items.Select(i => i.Copy()).ToList();
        foreach (var item in upserts)
        {
            item.Validate();
            // An upsert with a known id replaces that preset in place and keeps its position; a
            // new id is appended at the end.
            var existing = next.FindIndex(i => i.Id == item.Id);
            if (existing >= 0) next[existing] = item.Copy();
            else next.Add(item.Copy());
        }
        foreach (var id in removing)
        {
            var index = next.FindIndex(i => i.Id == id);
            // Removing an id that is not present fails the whole change.
            if (index < 0) throw PdfStampPreset.Invalid();
            next.RemoveAt(index);
        }
        // Example: at revision 3 with [A, B], upserting a B that Same reports equal leaves the
        // lists pairwise equal, so Revision stays 3. Upserting a changed B and removing A gives
        // [B'] and Revision 4.
        bool unchanged = Items.Length == next.Count &&
            Items.Zip(next).All(p => p.First.Same(p.Second));
        if (!unchanged && Revision >= int.MaxValue - 1) throw PdfStampPreset.Invalid();
        var result = new PdfStampLibrary(Version, Revision + (unchanged ? 0 : 1), next.ToArray());
        // Validating the result catches a change that pushes the list past MaximumEntries.
        result.Validate();
        return result;
    }
}

public sealed class PdfStampLibraryStore(LocalStore store) : IDisposable
{
    private string Location()
    {
        var directory = Path.Combine(store.Root, "StampLibrary");
        var path = Path.Combine(directory, "presets.json");
        store.Workspace?.RequirePath(path, false);
        // Root, directory and file are each checked for a link target. A path that does not exist
        // yet has none, which is why Change repeats this check after it creates the directory.
        foreach (var item in new[] { store.Root, directory, path })
            if (new FileInfo(item).LinkTarget is not null ||
                new DirectoryInfo(item).LinkTarget is not null)
                throw new IOException("印章收藏不可使用連結。");
        return path;
    }

    public PdfStampLibrary Load()
    {
        var path = Location();
        // A missing file counts as an empty library at revision 0, so the first Change must pass
        // 0.
        if (!File.Exists(path)) return PdfStampLibrary.Empty();
        if (new FileInfo(path).Length > 1024 * 1024) throw PdfStampPreset.Invalid();
        return PdfStampLibrary.Decode(File.ReadAllText(path));
    }

    /// <summary>
    /// Loads off the calling thread. A stored file that cannot be read is copied aside as
    /// presets.json.bad-TIME and an empty library marked Recovered stands in; the file itself stays.
    /// </summary>
    public Task<PdfStampLibrary> Load(CancellationToken token) => Task.Run(() =>
    {
        try { return Load(); }
        catch (Exception error) when (error is InvalidDataException or System.Text.Json.JsonException)
        {
            var path = Location();
            // The copy does not overwrite, so a second failure within the same second throws
            // instead of replacing the earlier copy.
            File.Copy(path, path + ".bad-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss"), false);
            return PdfStampLibrary.Empty() with { Recovered = true };
        }
    }, token);

    /// <summary>
    /// Stores a library changed from the one last loaded, so one Revision ahead of it; refused like
    /// Change when another window saved in between. Presets equal to the stored ones write nothing.
    /// </summary>
    public Task<PdfStampLibrary> Save(PdfStampLibrary next, CancellationToken token) => Task.Run(() =>
    {
        var current = Load();
        // The comparison is by position, so a reordered list counts as changed here.
        if (current.Items.Length == next.Items.Length && current.Items.Zip(next.Items).All(p => p.First.Same(p.Second))) return current;
        // Ids that are stored but absent from next become removals. Every preset in next is
        // upserted, so kept presets stay in stored order and new ones are appended.
        var removing = current.Items.Select(i => i.Id).Except(next.Items.Select(i => i.Id)).ToArray();
        // next.Revision - 1 must equal the stored revision, and Change checks that while holding
        // the lock.
        return Change(next.Revision - 1, next.Items, removing);
    }, token);

    /// <summary>The store keeps no handle between calls; the lock is taken and released in each change.</summary>
    public void Dispose() { }

    public PdfStampLibrary Change(int revision, PdfStampPreset[]? upserts = null, string[]? removing = null)
    {
        var path = Location();
        var directory = Path.GetDirectoryName(path)!;
        Directory.CreateDirectory(directory);
        // On Unix the directory is limited to owner read, write and search.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(directory, UnixFileMode.UserRead | UnixFileMode.UserWrite
                | UnixFileMode.UserExecute);
        // Location runs again now that the directory exists, so a link at that place is caught.
        Location();
        var lockPath = Path.Combine(directory, "presets.lock");
        if (new FileInfo(lockPath).LinkTarget is not null)
            throw new IOException("印章收藏鎖不可使用連結。");
        // The reload, the revision check and the write all happen while the lock is held, so two
        // windows cannot both apply a change to the same revision.
        using var short_use = LocalStore.ShortLock(lockPath);
        var current = Load();
        if (current.Revision != revision)
            throw new IOException("印章收藏已由另一個視窗修改，請重新讀取。");
        var changed = current.Changing(upserts ?? [], removing ?? []);
        // Revision stays the same only when Changing found no difference, and nothing is written
        // then.
        if (changed.Revision != current.Revision)
            LocalStore.Write(path, changed);
        return changed;
    }
}
