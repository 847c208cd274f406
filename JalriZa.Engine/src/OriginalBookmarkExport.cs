/*
 * Writes a bookmarked PDF through PdfBookmarks.Export, then hands ExportArchiver a factory that
 * builds the archive record for the saved file. Both steps run inside one work scope opened for
 * the outline's fingerprint, which is disposed when the method returns.
 */
namespace JalriZa.Engine;

public static class OriginalBookmarkExport {
    public static async Task<ExportResult> Export(string source, JalriZa.Core.DocumentOutline outline, string output, int[]? pages = null, JalriZa.Core.LocalStore? store = null, CancellationToken token = default) {
        // When no store is passed, one is built with every constructor argument null.
        store ??= new JalriZa.Core.LocalStore(null, null, null, null);
        using var work = store.BeginWork(outline.Fingerprint);
        // A missing ArchiveExports setting counts as enabled.
        var enabled = work.Store.LoadSettings().ArchiveExports ?? true;
        var saved = await PdfBookmarks.Export(source,outline,output,pages,token);
        var archive = await new JalriZa.Core.ExportArchiver(store.Root).Finish(enabled, async () => {
            var projects = new JalriZa.Core.Projects(work.Store).Snapshot();
            // SingleOrDefault throws if more than one project lists this document. If no project
            // lists it, the project id and name stay null.
            var project = projects.SingleOrDefault(p=>p.Documents.Contains(outline.Fingerprint));
            // The timestamp is UTC with millisecond precision and a literal Z, formatted with the
            // invariant culture so it does not vary by locale.
            var id = Guid.NewGuid().ToString("D"); var time = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'",System.Globalization.CultureInfo.InvariantCulture);
            var sourcePath = Path.GetFullPath(source);
            return new JalriZa.Core.ExportArchiveRecord(1,id,time,sourcePath,outline.Fingerprint,project?.Id,project?.Name,Path.GetFullPath(saved),await JalriZa.Core.LocalStore.Fingerprint(saved),new FileInfo(saved).Length,"original","notApplicable",null,null,null,null);
        });
        return new ExportResult(saved,Archive:archive);
    }
}
