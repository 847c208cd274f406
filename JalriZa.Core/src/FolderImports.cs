using System.Collections.Concurrent;

namespace JalriZa.Core;

/// <summary>The readable files of a scanned folder, with each one's position in the scan's entries.</summary>
public sealed record FolderImportSource(string[] Paths, int[] EntryIndexes, int Skipped);

/// <summary>A folder import planned as a new case; Entries is the report kept as its last import.</summary>
public sealed record FolderImportManifest(string ProjectId, string Root, List<FolderImportEntry> Entries, int PlannedPages, bool Truncated);

/// <summary>The entry status the import sets on a file it could not open (shown as 無法讀取).</summary>
public static class FolderImportResult { public const string Blocked = "failed"; }

/// <summary>
/// A folder opened file by file into a new case: the scan is recorded as the case's folder report
/// before any file is opened, and each checkpoint replaces that report.
/// </summary>
public static class FolderImports
{
    static readonly ConcurrentDictionary<string, FolderImportReport> scans = new(StringComparer.Ordinal);

    public static async Task<FolderImportSource> SourceFiles(string folder, LocalStore store)
    {
        var report = await FolderDiscovery.Scan(folder, [store.Root]);
        scans[Path.GetFullPath(folder)] = report;
        var ready = report.Entries.Select((entry, index) => (entry, index)).Where(x => x.entry.Status == "ready").ToArray();
        return new([.. ready.Select(x => x.entry.Source)], [.. ready.Select(x => x.index)], report.Entries.Count - ready.Length);
    }

    /// <summary>
    /// Plans the import of the folder last listed by SourceFiles; at most <paramref name="limit"/>
    /// of its <paramref name="count"/> files are counted as planned.
    /// </summary>
    public static FolderImportManifest Prepare(string folder, int count, int limit, int skipped)
    {
        var root = Path.GetFullPath(folder);
        if (!scans.TryRemove(root, out var report) || report.Entries.Count - count != skipped)
            throw new InvalidOperationException("資料夾清單已過期，請重新選擇資料夾。");
        return new(Guid.NewGuid().ToString(), report.Root, [.. report.Entries], Math.Min(count, limit), report.Truncated);
    }

    /// <summary>Writes the manifest as the case's last folder report, creating the case on first use.</summary>
    public static Task Record(LocalStore store, FolderImportManifest manifest) => Task.Run(() =>
        store.Catalog<CaseCatalog, bool>("projects", c =>
        {
            var project = c.Projects.FirstOrDefault(p => p.Id == manifest.ProjectId);
            if (project is null)
            {
                project = new CaseProject { Id = manifest.ProjectId, Name = Path.GetFileName(manifest.Root.TrimEnd(Path.DirectorySeparatorChar)), ReadableAliases = true };
                while (c.Projects.Any(existing => existing.Namespace == project.Namespace))
                    project.Namespace = Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
                c.Projects.Add(project);
            }
            if (!project.Folders.Contains(manifest.Root)) project.Folders.Add(manifest.Root);
            project.LastFolderImport = new(manifest.Root, [.. manifest.Entries], manifest.Entries.Count, manifest.Truncated);
            return true;
        }, out _, false, false));

    /// <summary>Retries a checkpoint while another process holds the catalog, up to five times.</summary>
    public static async Task WaitForStorage(Func<Task> write)
    {
        for (var attempt = 1; ; attempt++)
        {
            try { await write(); return; }
            catch (IOException) when (attempt < 5) { await Task.Delay(200 * attempt); }
        }
    }
}
