/*
 * Renders the draft's source-annotation edits into an app-owned cache file through the render
 * delegate that is passed in, and checks the report it returns against the draft. Leases keep the
 * file alive while readers use it. The cache is released once the preview is disposed and its last
 * lease has been released.
 */
namespace JalriZa.Core;

using System.IO;

/// <summary>A confirmed whole preview; leases keep the app-owned copy until the last one is released.</summary>
public sealed class PdfSourcePreview : IDisposable
{
    /// <summary>
    /// This lock guards readers, retired and cleaned.
    /// </summary>
    private readonly object gate = new();
    private readonly string path;
    private readonly PdfSourcePreviewCache cache;
    private int readers;
    private bool retired;
    private bool cleaned;

    public string Fingerprint { get; }
    public string SourceFingerprint { get; }

    private PdfSourcePreview(PdfSourcePreviewCache cache, string fingerprint, string sourceFingerprint)
    {
        this.cache = cache;
        path = cache.Path;
        Fingerprint = fingerprint;
        SourceFingerprint = sourceFingerprint;
    }

    public static async Task<PdfSourcePreview?> Prepare(string source, PdfMarkupDraft draft,
        LocalStore store, Func<WorkerRequest, CancellationToken, Task<PdfMarkupResult>> render,
        CancellationToken token = default)
    {
        draft.Validate();
        token.ThrowIfCancellationRequested();
        if (await LocalStore.Fingerprint(source, token) != draft.Fingerprint)
            throw new IOException("原件已變更，未準備草稿預覽。");
        // With no source edits, no cache is created and no preview is returned.
        if (draft.SourceEdits.Length == 0) return null;
        var cache = PdfSourcePreviewCache.Create(store);
        var path = cache.Path;
        try
        {
            var preview = await render(new WorkerRequest("pdf-markup-preview", source, 0,
                Output: path, MaxEdge: 1_600) with
            {
                Markup = new PdfMarkupRequest(draft.Fingerprint, [], null, draft.SourceEdits)
            }, token);
            // The worker must write to the cache path and keep the page count. It must add
            // nothing, change exactly the non-deleted edits, remove at least the deleted ones, and
            // return a valid proof hash.
            if (Path.GetFullPath(preview.Path) != path || preview.Report.Pages != draft.PageCount
                || preview.Report.Added != 0
                || preview.Report.SourceChanged != draft.SourceEdits.Count(e => !e.Deleted)
                || !(preview.Report.SourceRemoved >= draft.SourceEdits.Count(e => e.Deleted))
                || !PageTransferSnapshot.HashValid(preview.Report.SourceProof ?? "")
            ) throw new IOException("草稿預覽核對失敗。");
            if (new FileInfo(path).LinkTarget is not null)
                throw new IOException("預覽檔不可使用連結。");
            // This checks the source again after rendering, so a change made during the render is
            // caught.
            if (await LocalStore.Fingerprint(source, token) != draft.Fingerprint)
                throw new IOException("原件已變更，未套用預覽。");
            var fingerprint = await LocalStore.Fingerprint(path, token);
            token.ThrowIfCancellationRequested();
            return new PdfSourcePreview(cache, fingerprint, draft.Fingerprint);
        }
        catch { cache.Dispose(); throw; }
    }

    /// <summary>
    /// Each lease adds a reader, and leases are refused once the preview is retired.
    /// </summary>
    public Lease Acquire()
    {
        lock (gate)
        {
            if (retired) throw new ObjectDisposedException(nameof(PdfSourcePreview));
            readers++;
            return new Lease(this, path, Fingerprint);
        }
    }

    private void Release() { lock (gate) { readers--; Clean(); } }
    private void Clean()
    {
        // The cleaned flag makes the cache disposal happen once, even across repeated Dispose
        // calls.
        if (retired && readers == 0 && !cleaned) { cache.Dispose(); cleaned = true; }
    }

    public void Dispose() { lock (gate) { retired = true; Clean(); } }

    public sealed class Lease : IDisposable
    {
        private PdfSourcePreview? owner;
        public string Path { get; }
        public string Fingerprint { get; }
        internal Lease(PdfSourcePreview owner, string path, string fingerprint)
        { this.owner = owner; Path = path; Fingerprint = fingerprint; }
        /// <summary>
        /// Swapping out the owner means a lease that is disposed twice releases only once.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref owner, null)?.Release();
    }
}

public sealed record PdfPreviewRecovery(int Removed, int InUse, int Retained, bool Limited = false);
