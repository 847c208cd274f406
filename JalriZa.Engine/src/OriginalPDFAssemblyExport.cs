/*
 * Exports original PDFs and images by fingerprinting each input, holding a LocalStore work lease
 * on that fingerprint while output is written, then passing a receipt to ExportArchiver. Split
 * archives every path it writes, while Merge and ImagesToPdf check their inputs and hand off to
 * Assemble. Assemble leases each distinct hash, caps the total page count, writes the output and
 * records one receipt. Image output is built in a temporary file, which is checked for page count
 * and unchanged sources before it is moved into place.
 */
using JalriZa.Core;

namespace JalriZa.Engine;

public static class OriginalPDFAssemblyExport
{
    public static async Task<ExportResult> Split(string source, int[] pages, string output,
        bool pair, CancellationToken token = default)
    {
        var store = new LocalStore();
        // The using scope keeps the lease held until the method returns, so archiving also runs
        // under it.
        using var work = store.BeginWork(await LocalStore.Fingerprint(source, token));
        // Archiving stays on when the setting has never been set.
        var archive = store.LoadSettings().ArchiveExports ?? true;
        var outline = await PdfBookmarks.ForAssembly(source, work.Hash, Documents.Info(source).Pages, token);
        // A paired split may produce extra paths, while a plain split yields a single path wrapped
        // in a new result.
        var result = pair ? await OutputPreview.SplitPair(source, pages, output, token, work.Hash)
            : new(await Documents.Split(source, pages, output, token, outline));
        var archives = new List<ExportArchiveCompletion>();
        // The main path comes first, so archives[0] is always the main output's record.
        foreach (var path in new[] { result.Path }.Concat(result.ExtraPaths ?? []))
        {
            var record = await new ExportArchiver(store.Root).Finish(
                archive, async () => await Receipt(source, work.Hash, path,
                    new Projects(work.Store).Snapshot().SingleOrDefault(p => p.Documents.Contains(work.Hash))));
            archives.Add(record);
        }
        return result with { Archive = archives[0], Archives = [.. archives], ContainsPersonalData = true, Readable = false };
    }

    public static Task<ExportResult> Merge(string[] sources, string output,
        CancellationToken token = default)
    {
        // The range is inclusive, so 1 or 2001 sources throw before any file is read.
        if (sources.Length is < 2 or > 2000) throw new InvalidDataException("請加入 2 至 2000 份 PDF。");
        return Assemble(sources, output, false, token);
    }

    public static Task<ExportResult> ImagesToPdf(string[] sources, string output,
        CancellationToken token = default, Action<int, int>? progress = null)
    {
        if (sources.Length is < 1 or > 2000 || sources.Any(s => !Imaging.Supports(s)))
            throw new InvalidDataException("請加入 1 至 2000 張 JPG 或 PNG。");
        // The output name must end in .pdf (in any case) and must not exist yet.
        if (!Path.GetExtension(output).Equals(".pdf", StringComparison.OrdinalIgnoreCase) || Path.Exists(output))
            throw new IOException("請指定新的 PDF 檔名。");
        foreach (var source in sources)
        {
            var size = new FileInfo(source).Length;
            // Each image must be between 1 byte and 128 MiB (134,217,728 bytes), so an empty file
            // is rejected.
            if (size is < 1 or > 128 * 1024 * 1024)
                throw new InvalidDataException("單張圖片不得超過 128 MB。");
        }
        new Licensing(new LocalStore()).Require(new DocumentInfo(sources.Length, 0, 0, "pdf", 0, 0));
        return Assemble(sources, Path.GetFullPath(output), true, token, progress);
    }

    private static async Task<ExportResult> Assemble(string[] sources, string output, bool images,
        CancellationToken token, Action<int, int>? progress = null)
    {
        // Absolute paths are used here so the receipts and inputs record full locations.
        sources = [.. sources.Select(Path.GetFullPath)];
        var hashes = new List<string>();
        // Fingerprints follow source order, so hashes[i] always matches sources[i].
        foreach (var source in sources) hashes.Add(await LocalStore.Fingerprint(source, token));
        var store = new LocalStore();
        var leases = new List<DocumentWorkScope>();
        try
        {
            // Duplicate inputs get one lease, and ordinal ordering makes every call acquire its
            // leases in the same order.
            foreach (var hash in hashes.Distinct().Order(StringComparer.Ordinal)) leases.Add(store.BeginWork(hash));
            var inputs = sources.Select((source, i) => new ExportArchiveInput(source, hashes[i],
                images ? 1 : Documents.Info(source).Pages)).ToArray();
            // For example, 2000 PDFs of 51 pages each total 102,000 pages and throw here.
            if (inputs.Sum(i => i.PageCount) > 100000) throw new InvalidDataException("合併頁數超過上限。");
            var archive = store.LoadSettings().ArchiveExports ?? true;
            if (images) await WriteImages(sources, hashes, output, token, progress);
            else output = await Documents.Merge(sources, output, token, [.. hashes]);
            var completion = await new ExportArchiver(store.Root).Finish(archive, async () =>
            {
                var projects = new Projects(store).Snapshot();
                var owners = hashes.Select(hash => projects.SingleOrDefault(p => p.Documents.Contains(hash))).ToArray();
                // A project is attached only when every input has the same owner; mixed owners
                // give null.
                var record = await Receipt(sources[0], hashes[0], output, owners.All(p => p?.Id == owners[0]?.Id) ? owners[0] : null);
                // A single input (possible only for images) keeps version 1, while several inputs
                // give version 2 with the input list.
                return inputs.Length == 1 ? record : record with { Version = 2, Inputs = inputs };
            });
            return new ExportResult(output, null, null, null, completion, null, true, false, null);
        }
        finally
        {
            // Leases are released in reverse order of acquisition, including when an exception is
            // thrown.
            foreach (var lease in leases.AsEnumerable().Reverse()) lease.Dispose();
        }
    }

    private static async Task WriteImages(string[] sources, List<string> hashes, string output,
        CancellationToken token, Action<int, int>? progress)
    {
        // The temporary file goes to the job temp directory if one is set, otherwise beside the
        // output.
        var root = Environment.GetEnvironmentVariable("JALRIZA_JOB_TEMP")
            ?? Path.GetDirectoryName(output)!;
        var partial = Path.Combine(root, Guid.NewGuid().ToString("N") + ".partial");
        try
        {
            // CreateNew throws rather than reuse an existing file.
            using (var file = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                using var pdf = new RasterPdf(file, false);
                for (var index = 0; index < sources.Length; index++)
                {
                    token.ThrowIfCancellationRequested();
                    var raster = Imaging.ReadForAssembly(sources[index], 12000, hashes[index]);
                    // The longer side is fitted to at most 842 and never enlarged: 4000×3000 gives
                    // a scale of 0.2105 and a page of 842×631.5, while 600×400 keeps a scale of 1.
                    var scale = Math.Min(1.0, 842.0 / Math.Max(raster.Width, raster.Height));
                    pdf.Add(raster with { PageWidth = raster.Width * scale, PageHeight = raster.Height * scale });
                    progress?.Invoke(index + 1, sources.Length);
                }
                pdf.Finish();
                // Data is forced to disk before the page count is verified.
                file.Flush(flushToDisk: true);
            }
            if (Pdfium.Info(partial).Pages != sources.Length) throw new InvalidDataException("合成 PDF 頁數驗證失敗。");
            // Any source that changed while the PDF was being written aborts the export.
            for (var index = 0; index < sources.Length; index++)
                if (await LocalStore.Fingerprint(sources[index], token) != hashes[index])
                    throw new IOException("圖片來源已變更，請重新選取。");
            token.ThrowIfCancellationRequested();
            // The move happens only after every check has passed, and it fails if the output
            // exists by then.
            File.Move(partial, output);
        }
        finally
        {
            // After a successful move the partial file is gone, and File.Delete ignores a missing
            // file.
            File.Delete(partial);
        }
    }

    /// <summary>
    /// Builds a version-1 receipt with a millisecond UTC timestamp, absolute paths, and the
    /// output's fingerprint and size.
    /// </summary>
    private static async Task<ExportArchiveRecord> Receipt(string source, string hash,
        string output, CaseProject? project) => new(1, Guid.NewGuid().ToString(),
        DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture),
        Path.GetFullPath(source), hash, project?.Id, project?.Name, Path.GetFullPath(output),
        await LocalStore.Fingerprint(output), new FileInfo(output).Length,
        "original", "notApplicable", null);
}
