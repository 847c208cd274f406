/*
 * Validates a page-arrangement request against a PDF source and sends it to show, save, undo/redo,
 * export or create-work handling. Run checks the extension and action name, holds a work lease
 * keyed by the source fingerprint, and rejects the call if the file changed while its page count
 * was read or if the plan or revision disagree with the stored state. ExportOriginal writes an
 * arranged copy of the unredacted source and then records it in the export archive, with page
 * lineage when capture succeeded.
 */
using System.Globalization;
using JalriZa.Core;
namespace JalriZa.Engine;

/// Native session/preflight owner for page arrangement actions.
public static class PageArrangementSession
{
    public static async Task<object> Run(string source, string action, PdfPageArrangement? plan = null, int? revision = null,
        CancellationToken token = default, Action<WorkerProgress>? progress = null)
    {
        if (!Path.GetExtension(source).Equals(".pdf", StringComparison.OrdinalIgnoreCase) ||
            action is not ("show" or "save" or "undo" or "redo" or "export" or "create-work")) throw new InvalidDataException("頁面整理操作無效。");
        // Only "show" may omit the revision; every other action needs a non-negative one, which is
        // then compared with the stored revision so a stale client cannot overwrite newer work.
        if (action != "show" && (revision is null or < 0)) throw new InvalidDataException("缺少有效的頁面安排修訂。");
        var store = new LocalStore();
        var full = await LocalStore.Fingerprint(source, token);
        // The lease stays held until Run returns, so it also covers the awaited save, step, export
        // or create-work call.
        using var use = store.BeginWork(full);
        int pages = Pdfium.Info(source).Pages;
        // A second fingerprint after reading the page count detects a file that changed during the
        // read.
        string final = await LocalStore.Fingerprint(source, token);
        if (final != full) throw new IOException("來源已變更，請重試。");
        // A supplied plan must have been built for this exact fingerprint and page count.
        if (plan is not null && (plan.Fingerprint != full || plan.PageCount != pages)) throw new InvalidDataException("頁面安排與來源文件不符。");
        var pageStore = new PageArrangementStore(store);
        var state = pageStore.Load(full, pages);
        if (revision is not null && revision != state.Revision) throw new IOException("頁面安排已變更，請重新載入。");
        if (action == "save" && plan?.Pages.Any(p => p.Copied is not null) == true)
            new CopiedPageAssets(plan, use.Store).ValidateCurrent(token);
        return action switch
        {
            "save" => await pageStore.Save(source, plan ?? throw new InvalidDataException("缺少頁面安排。"), revision.Value, token, use.Lease),
            "undo" or "redo" => await pageStore.Step(source, full, pages, revision.Value, action == "redo", token, use.Lease),
            "create-work" => await AssembledDocumentWorkflow.Create(source, state.Revision, Documents.OutputName(source, "_接續工作",
                null, Path.GetDirectoryName(Path.GetFullPath(source))), use.Store, token, use.Lease,
                progress: (stage, done, total) => progress?.Invoke(new(stage, done, total, done))),
            "export" => await ExportOriginal(source, state.Plan, use.Store, use.Lease, token),
            _ => state
        };
    }

    /// Native source read plus the one-lease archive transaction. The document is never mutated.
    internal static async Task<ArrangementExport> ExportOriginal(string source, PdfPageArrangement plan, LocalStore store,
        DocumentWorkLease lease, CancellationToken token)
    {
        // A missing setting counts as enabled; only an explicit false turns archiving off.
        bool enabled = store.LoadSettings().ArchiveExports != false;
        ExportPageLineage? lineage = null;
        Exception? lineageError = null;
        if (enabled)
        {
            // Lineage is historical provenance, not a precondition of a user-visible PDF. One malformed/page-missing
            // source must not discard the only copy while the archive failure remains safely explicit.
            try { lineage = OriginalPageLineage.Capture(source, plan, store, token); }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { lineageError = ex; }
        }
        // The PDF is written even when lineage capture failed, so that failure never costs the
        // user the output.
        string output = await PageArrangement.Export(source, plan, Documents.OutputName(source, "_頁面整理",
            null, Path.GetDirectoryName(Path.GetFullPath(source))), token, lease, store);
        var archive = await new ExportArchiver(store.Root).Finish(enabled, async () =>
        {
            // A lineage failure is rethrown only inside the archive record builder, after the
            // export exists.
            if (lineageError is not null) throw new InvalidDataException("無法保存匯出頁面來源。", lineageError);
            var projects = new Projects(store);
            // SingleOrDefault throws if several projects hold this fingerprint; when none does,
            // the project id and name stay null.
            var current = projects.Snapshot().SingleOrDefault(p => p.Documents.Contains(plan.Fingerprint));
            return new(3, Guid.NewGuid().ToString("D"),
                DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture),
                Path.GetFullPath(source), plan.Fingerprint, current?.Id, current?.Name, Path.GetFullPath(output),
                await LocalStore.Fingerprint(output), new FileInfo(output).Length, "original", "notApplicable",
                null, PageLineage: lineage);
        });
        return new(output, false, "原文頁面整理副本，未套用遮蔽或移除標記。", archive,
            true, false);
    }
}
