/*
 * Converts a PDF to Markdown through OutputPreview.Markdown while holding a lease on the source
 * fingerprint. It then archives a version-1 receipt with the same fields as the assembly export,
 * linked to the project that holds that fingerprint.
 */
using System.Globalization;
using JalriZa.Core;

namespace JalriZa.Engine;

public static class OriginalPDFTextExport
{
    public static async Task<ExportResult> Convert(string source, string output, Settings settings,
        CancellationToken token = default, bool nativeOnly = false, int[]? pages = null)
    {
        var store = new LocalStore();
        using var work = store.BeginWork(await LocalStore.Fingerprint(source, token));
        var archive = store.LoadSettings().ArchiveExports ?? true;
        // The receipt uses the path returned here.
        output = await OutputPreview.Markdown(source, output, settings, token, nativeOnly, work.Hash, pages);
        var completion = await new ExportArchiver(store.Root).Finish(archive, async () =>
        {
            // SingleOrDefault throws if more than one project holds this hash.
            var project = new Projects(work.Store).Snapshot().SingleOrDefault(p => p.Documents.Contains(work.Hash));
            return new(1, Guid.NewGuid().ToString(),
                DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture),
                Path.GetFullPath(source), work.Hash, project?.Id, project?.Name,
                Path.GetFullPath(output), await LocalStore.Fingerprint(output), new FileInfo(output).Length,
                "original", "notApplicable", null);
        });
        return new ExportResult(output, null, null, null, completion, null, true, false, null);
    }
}
