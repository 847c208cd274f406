/*
 * Decides whether a job's output pages may be handed to an agent, and throws a message for the
 * first unmet condition. Require resolves the page arrangement and output selection, then the
 * constructor checks that every kept source page and pasted page is reviewed, has no pending
 * issues and has its person identities settled. Pasted-page name decisions are gathered into a
 * token-to-display map that must agree across pages. Status and StatusBatch run Require and report
 * counts and readiness instead of throwing. A proof captured at construction is checked again by
 * ValidateCurrent against both the in-memory job and the stored copy.
 */
using JalriZa.Core;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace JalriZa.Engine;

public sealed class AgentHandoff {
    readonly Job job;
    readonly LocalStore store;
    readonly string proof;
    readonly CopiedPageAssets? assets;
    public string[] CopiedTokens { get; }
    public IReadOnlyDictionary<string, string> CopiedDisplays { get; }
    AgentHandoff(Job job, LocalStore store, PageArrangementState? state, PdfPageArrangementItem[] output, CancellationToken token) {
        this.job = job; this.store = store;
        // Captured before the checks, so the ValidateCurrent call at the end and any later call
        // compare against the state these checks saw.
        proof = ExportProof.Capture(job, store, state);
        // assets stays null when no planned page is pasted; the loop below dereferences it only
        // for output entries that carry a CopiedPage.
        assets = state?.Plan.Pages.Any(p => p.Copied is not null) == true ? new(state.Plan, store) : null;
        job.ValidateExport(false, store);
        if (output.Length == 0) throw new InvalidOperationException("沒有可交付的頁面。");
        // Entries with a negative SourcePage have no original page behind them and are skipped
        // here; pasted pages are checked in the loop below.
        var pages = output.Where(p => p.SourcePage >= 0).Select(p => job.Pages[p.SourcePage]).ToArray();
        if (pages.Any(Review.Pending) || pages.Any(p => !p.Reviewed)) throw new InvalidOperationException("請先確認所有保留頁面並處理待檢查提醒。");
        var project = CurrentProject(job, store);
        if (PendingOriginalIdentities(pages, project, job.UsesReversible && TextDocument.Supports(job.Source)) > 0) throw new InvalidOperationException("保留頁面的人物對應不明確，請先指定人物。");
        var displays = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var copy in output.Select(p => p.Copied).OfType<CopiedPage>()) {
            var loaded = assets!.Load(copy, token);
            if (!loaded.Snapshot.Analyzed || !copy.Reviewed || copy.Issues.Any(i => i.Resolution == "pending")) throw new InvalidOperationException("請先辨識、確認貼入頁並處理待檢查提醒。");
            if (PendingIdentityKeys(copy, project).Any()) throw new InvalidOperationException("貼入頁仍有待指定的姓名代號，請指定案件人物或改用黑框。");
            foreach (var mask in copy.Masks.Where(m => m.Enabled && m.Kind == "name" && m.Replacement is not null)) {
                var key = CopiedIdentityEditing.GroupKey(mask);
                // Single throws if a group has no project decision or more than one, so a
                // duplicated decision also stops the handoff.
                var decision = copy.IdentityDecisions.Single(d => d.GroupKey == key && d.State == "project");
                // One token must show one display everywhere, so token T shown as one name on one
                // page and another name elsewhere throws.
                if (displays.TryGetValue(decision.Token, out var old) && old != decision.Display) throw new InvalidDataException("貼入頁人物代號顯示不一致。");
                displays[decision.Token] = decision.Display;
            }
        }
        CopiedDisplays = displays;
        // Ordinal sort keeps the token order stable whatever order the pages were visited in.
        CopiedTokens = displays.Keys.Order(StringComparer.Ordinal).ToArray();
        ValidateCurrent(token);
    }
    static PageArrangementState? Arrangement(Job job, LocalStore store) => Path.GetExtension(job.Source).Equals(".pdf", StringComparison.OrdinalIgnoreCase) ? new PageArrangementStore(store).Load(job.Fingerprint, job.Pages.Count) : null;
    static CaseProject? CurrentProject(Job job, LocalStore store) => job.ProjectId is null ? null : new Projects(store).Snapshot().SingleOrDefault(p => p.Id == job.ProjectId);
    /// <summary>
    /// A mask counts as bound only when exactly one project decision for its group targets the
    /// current project. That decision's name identity must still exist with the same token and
    /// original. The display computed now must equal both the decision's display and the mask's
    /// replacement. SingleOrDefault throws if several decisions match.
    /// </summary>
    static bool Bound(PageTransferMask mask, CopiedPage copy, CaseProject? project) {
        var key = CopiedIdentityEditing.GroupKey(mask);
        var decision = (copy.IdentityDecisions ?? []).SingleOrDefault(d => d.GroupKey == key && d.State == "project");
        if (project is null || decision is null || decision.TargetProjectId != project.Id) return false;
        var id = project.Identities.SingleOrDefault(p => p.Id == decision.PersonId && p.Kind == "name");
        return id is not null && id.Token == decision.Token && id.Original == decision.Original && CopiedIdentityWorkflow.Display(project, id) == decision.Display && mask.Replacement == decision.Display;
    }
    /// <summary>
    /// Masks without a group key are counted one by one under "mask:" plus their id, so two
    /// ungrouped masks count as two.
    /// </summary>
    static IEnumerable<string> PendingIdentityKeys(CopiedPage copy, CaseProject? project) => copy.Masks.Where(m => m.Enabled && m.Kind == "name" && m.Replacement is not null && !Bound(m, copy, project))
        .Select(m => CopiedIdentityEditing.GroupKey(m) ?? "mask:" + m.Id).Distinct(StringComparer.Ordinal);
    /// <summary>
    /// Counts distinct review keys of enabled masks with text. A pending mask counts when output is
    /// reversible text or it has a replacement. A detached mask never counts. With no project, only
    /// pending masks count. Otherwise an unassigned mask counts when its text is an alias of more
    /// than one identity of its kind, and an assigned one counts when its identity no longer has
    /// that kind and alias.
    /// </summary>
    static int PendingOriginalIdentities(PageState[] pages, CaseProject? project, bool reversibleText) => pages.SelectMany(p => p.Masks).Where(m => m.Enabled && !string.IsNullOrEmpty(m.Text)).Where(m => m.IdentityState == "pending" ? reversibleText || m.Replacement is not null
            : m.IdentityState == "detached" ? false : project is null ? false : m.Identity is null ? project.Identities.Count(p => p.Kind == m.Kind && p.Aliases.Contains(m.Text!)) > 1
            : !project.Identities.Any(p => p.Id == m.Identity && p.Kind == m.Kind && p.Aliases.Contains(m.Text!))).Select(Review.Key).Distinct(StringComparer.Ordinal).Count();
    public static AgentHandoff Require(Job job, LocalStore store, CancellationToken token = default) {
        token.ThrowIfCancellationRequested();
        var state = Arrangement(job, store);
        var output = OutputPageSelection.Resolve(job, store, state);
        return new(job, store, state, output, token);
    }
    public static AgentHandoffSummary Status(Job job, LocalStore store, CancellationToken token = default) {
        var state = Arrangement(job, store);
        var output = OutputPageSelection.Resolve(job, store, state);
        var pages = output.Where(p => p.SourcePage >= 0).Select(p => job.Pages[p.SourcePage]).ToArray();
        var copies = output.Select(p => p.Copied).OfType<CopiedPage>().ToArray();
        var project = CurrentProject(job, store);
        var ready = true;
        // Cancellation propagates; any other failure just marks the job as not ready.
        try { Require(job, store, token); } catch (OperationCanceledException) { throw; } catch { ready = false; }
        return new(state?.Plan.Pages.Length ?? job.Pages.Count, output.Length,
            pages.Count(p => p.Reviewed) + copies.Count(c => c.Reviewed), output.Count(p => p.Blank is not null),
            pages.Sum(p => Review.Issues(p).Count(i => i.Resolution == "pending")) + copies.Sum(c => c.Issues.Count(i => i.Resolution == "pending")),
            PendingOriginalIdentities(pages, project, job.UsesReversible && TextDocument.Supports(job.Source)) + copies.Sum(c => PendingIdentityKeys(c, project).Count()), !ready);
    }
    public static AgentHandoffStatusItem[] StatusBatch(string[] fingerprints, CancellationToken token = default) {
        // The whole batch is refused up front when it is too long or any fingerprint is malformed.
        if (fingerprints.Length > 10000 || fingerprints.Any(f => !PageTransferSnapshot.HashValid(f))) throw new InvalidDataException("文件狀態清單無效。");
        var store = new LocalStore();
        var rows = new List<AgentHandoffStatusItem>();
        foreach (var fingerprint in fingerprints.Distinct(StringComparer.Ordinal)) {
            token.ThrowIfCancellationRequested();
            try {
                var job = store.Load(fingerprint) ?? throw new InvalidDataException("文件紀錄不存在。");
                var summary = Status(job, store, token);
                // Reported as exported only when nothing needs review, the last output file still
                // exists and the stored export signature matches.
                var exported = !summary.RequiresHumanReview && job.LastOutput is not null && File.Exists(job.LastOutput)
                    && ExportProof.Matches(job, job.ExportSignature, store);
                rows.Add(new(fingerprint, summary, exported, job.RestoreRecovery is { } branch && File.Exists(branch)));
            } catch (OperationCanceledException) { throw; } catch { rows.Add(new(fingerprint, null, false)); }
        }
        return rows.ToArray();
    }
    public void ValidateCurrent(CancellationToken token = default) {
        token.ThrowIfCancellationRequested();
        store.RequireCurrent(job);
        assets?.ValidateCurrent(token);
        // Both the in-memory job and a freshly loaded stored copy must match, so a change written
        // by another holder of the store is also caught.
        if (!ExportProof.Matches(job, proof, store) || !ExportProof.Matches(store.Load(job.Fingerprint), proof, store)) throw new IOException("頁面安排或人工決定已變更，請重新確認並匯出。");
        // Re-resolves the output and the project now, so a later project identity edit that leaves
        // masks unresolved fails the handoff.
        if (PendingOriginalIdentities(OutputPageSelection.Resolve(job, store).Where(p => p.SourcePage >= 0).Select(p => job.Pages[p.SourcePage]).ToArray(), CurrentProject(job, store), job.UsesReversible && TextDocument.Supports(job.Source)) > 0) throw new IOException("案件人物對應已變更，請重新確認後交付。");
    }
}
