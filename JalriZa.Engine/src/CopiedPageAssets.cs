/*
 * Checks pages copied into a PDF arrangement against their stored transfer snapshots and against
 * the target document's case, then renders them. The constructor captures the target's case id and
 * a JSON context, then validates the whole plan at once. Later calls to ValidateCurrent recompute
 * that context and fail if it has moved. Load is the shared gate: Render and the per-snapshot
 * checks in ValidateCurrent both go through it, so provenance, bindings and the review rule are
 * applied each time.
 */
using System.Security.Cryptography;
using JalriZa.Core;

namespace JalriZa.Engine;

public sealed class CopiedPageAssets
{
    readonly LocalStore local; readonly PageTransferStore assets; readonly PdfPageArrangement plan; readonly string? context, projectId;
    public CopiedPageAssets(PdfPageArrangement plan, LocalStore local)
    {
        plan.Validate();
        this.plan = plan; this.local = local;
        assets = new(local.Root);
        (projectId, context) = TargetContext(local, plan.Fingerprint);
        ValidateCurrent();
    }

    public static (string? ProjectId, string Context) TargetContext(LocalStore local, string fingerprint)
    {
        var owners = new Projects(local).Snapshot().Where(p => p.Documents.Contains(fingerprint)).ToArray();
        if (owners.Length > 1) throw new InvalidDataException("目標文件同時屬於不同案件。");
        var project = owners.SingleOrDefault();
        // A missing saved job skips this check. string.Equals treats two nulls as equal, so a job
        // with no case matches a document owned by no case, and ids that differ only in letter
        // case also match.
        if (local.Load(fingerprint) is { } job && !string.Equals(job.ProjectId, project?.Id, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("目標工作與案件不符，請先重新開啟文件。");
        // The context holds both the case id and its bundle signature, so a new bundle signature
        // fails the later comparison just as a move to another case does. Bundle is null when no
        // case owns the document.
        return (project?.Id, Json.Encode(new { ProjectId = project?.Id, Bundle = project is null ? null : Projects.BundleSignature(project) }));
    }

    public PageTransferAsset Load(CopiedPage copy, CancellationToken token = default)
    {
        copy.Validate();
        var asset = assets.Load(copy.Snapshot, token); asset.Snapshot.RequireTargetProject(projectId);
        ValidateProvenance(copy, asset.Snapshot);
        CopiedIdentityWorkflow.ValidateBindings(copy, projectId is null ? null : new Projects(local).Snapshot().SingleOrDefault(p => p.Id == projectId));
        // A moved copy may carry a review of bytes that are now unavailable.
        // The target snapshot remains state-aware locally, but it cannot claim
        // that an unreadable/unanalyzed immutable snapshot had any reviewers.
        if (copy.Reviewed && !asset.Snapshot.Analyzed) throw new InvalidDataException("貼入頁尚未辨識，不能宣稱已確認。");
        return asset;
    }

    public void ValidateCurrent(CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        // Recomputing here catches changes to case membership or bundle made since construction,
        // and reports them as an IOException rather than a data error.
        if (TargetContext(local, plan.Fingerprint).Context != context) throw new IOException("貼入頁的目標案件已變更，未輸出。");
        // References are grouped by outline hash so each outline loads once. Page is zero-based,
        // so a PageCount of 5 allows pages 0 to 4 and rejects 5.
        foreach (var refs in plan.Pages.Select(p => p.Copied?.Navigation).OfType<PageOutlineReference>().GroupBy(r => r.Hash))
        {
            var outline = assets.LoadOutline(refs.Key, token);
            if (refs.Any(r => r.Page >= outline.PageCount)) throw new InvalidDataException("貼入目錄目的頁超出來源範圍。");
        }
        foreach (var copies in plan.Pages.Select(p => p.Copied).OfType<CopiedPage>().GroupBy(p => p.Snapshot))
        {
            // Only the first copy per snapshot goes through Load. The lines below extend the
            // review rule, provenance and bindings to every copy in the group, reading the case
            // snapshot once per group.
            var asset = Load(copies.First(), token);
            if (!asset.Snapshot.Analyzed && copies.Any(p => p.Reviewed)) throw new InvalidDataException("貼入頁尚未辨識，不能宣稱已確認。");
            var project = projectId is null ? null : new Projects(local).Snapshot().SingleOrDefault(p => p.Id == projectId);
            foreach (var copy in copies) { ValidateProvenance(copy, asset.Snapshot); CopiedIdentityWorkflow.ValidateBindings(copy, project); }
        }
    }

    static void ValidateProvenance(CopiedPage copy, PageTransferSnapshot snapshot)
    {
        var masks = snapshot.Masks.ToDictionary(m => m.Id, StringComparer.Ordinal);
        foreach (var mask in copy.Masks)
        {
            if (masks.TryGetValue(mask.Id, out var recognized))
            {
                // A mask whose id is in the snapshot must keep its kind, entity, person, original
                // text and context exactly. Bounds, enablement and replacement are not compared
                // and may change.
                if (mask.Kind != recognized.Kind || mask.EntityId != recognized.EntityId
                    || mask.ProjectPersonId != recognized.ProjectPersonId || mask.OriginalText != recognized.OriginalText
                    || mask.Context != recognized.Context) throw new InvalidDataException("貼入頁的來源身分或原文不可改寫，請重新貼入。");
            }
            else if (mask.Kind != "manual" || mask.EntityId is not null || mask.ProjectPersonId is not null || mask.OriginalText is not null || mask.Context is not null)
                throw new InvalidDataException("新增補框不得宣稱來源人物身分或原文。");
        }
    }

    /// <summary>
    /// Null original text becomes an empty string, and manual masks get the reason "manual"
    /// whatever reason they store. Padding is not carried over, which is why Render builds its own
    /// margin map by mask id.
    /// </summary>
    public static Mask[] Masks(CopiedPage copy) => copy.Masks.Select(m => new Mask(m.Id,
        new Box(m.Bounds.X, m.Bounds.Y, m.Bounds.Width, m.Bounds.Height), m.Kind, m.OriginalText ?? "",
        m.Kind == "manual" ? "manual" : m.Reason, m.Enabled,
        Replacement: m.Replacement)).ToArray();

    public Raster Render(CopiedPage copy, int maxEdge, bool redacted = true, CancellationToken token = default, PdfCompression? compression = null)
    {
        var asset = Load(copy, token);
        // A random private directory plus CreateNew never races a fixed temporary path.
        var directory = Path.Combine(local.Root, "PageTransfers", ".render-" + Guid.NewGuid().ToString("N")); PageTransferStore.CheckAncestors(directory);
        try
        {
            Directory.CreateDirectory(directory);
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            var path = Path.Combine(directory, "page.pdf");
            var open = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, Share = FileShare.None };
            if (!OperatingSystem.IsWindows()) open.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            using (var stream = new FileStream(path, open)) { stream.Write(asset.PdfBytes); stream.Flush(flushToDisk: true); }
            token.ThrowIfCancellationRequested();
            var raster = Pdfium.Render(path, 0, maxEdge, compression);
            if (redacted)
            {
                var margins = copy.Masks.ToDictionary(m => m.Id, m => m.Padding);
                // Without compression the masks are painted at scale 1. Otherwise the scale is the
                // raster's longer side over maxEdge: a 2000 x 1500 raster with maxEdge 1000 gives
                // 2.0.
                Imaging.Paint(raster, new(-1, Masks(copy).ToList()), m => m.Replacement, m => margins[m.Id], compression is null ? 1 : (double)Math.Max(raster.Width, raster.Height) / maxEdge);
            }
            return raster;
        }
        finally { if (Directory.Exists(directory)) Directory.Delete(directory, true); }
    }
}
