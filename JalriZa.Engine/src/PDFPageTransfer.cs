/*
 * Copies selected PDF pages into stored page snapshots and pastes those snapshots back into a
 * document's page arrangement. Capture extracts each chosen page to a one-page PDF with its
 * bookmarks and page label, pairs it with the page's masks, review issues and identity decisions,
 * and saves both through PageTransferStore, returning one hash per page. CopyArrangement builds a
 * bundle in arrangement order: it captures original pages through Capture, re-saves pages that
 * were pasted earlier, keeps blank pages inline and attaches one shared outline. PasteBundle turns
 * a bundle into new arrangement items and saves the plan against an expected revision. The copy
 * operations record the stored state at the start and compare it again at the end, throwing if
 * anything changed meanwhile.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using JalriZa.Core;
using System.Text;

namespace JalriZa.Engine;

public static class PDFPageTransfer
{
    /// <summary>
    /// Caps a single page's PDF at 268435456 bytes (256 MiB). Both Write overloads check the size
    /// before writing, so a rejected write leaves the stream unchanged.
    /// </summary>
    private sealed class LimitedPdfStream : MemoryStream
    {
        public override void Write(byte[] buffer, int offset, int count)
        {
            if (Length + count > 268435456) throw new InvalidDataException("單頁PDF資產超過256MB。");
            base.Write(buffer, offset, count);
        }
        public override void Write(ReadOnlySpan<byte> buffer)
        {
            if (Length + buffer.Length > 268435456) throw new InvalidDataException("單頁PDF資產超過256MB。");
            base.Write(buffer);
        }
    }
    /// <summary>
    /// Page numbers are zero-based. Hashes come back in ascending page order with duplicates
    /// removed, whatever the order of selected. Progress reports (saved, total) after each page. A
    /// change detected at the end throws, and this method does not remove the assets it has already
    /// saved.
    /// </summary>
    public static async Task<string[]> Capture(string source, IEnumerable<int> selected, PageTransferStore? assets = null, CancellationToken token = default, Action<int, int>? progress = null, DocumentWorkLease? lease = null)
    {
        assets ??= new PageTransferStore(null); string root = assets.Root;
        if (!Path.GetExtension(source).Equals(".pdf", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("請選擇PDF來源。");
        PageTransferStore.CheckAncestors(root);
        LocalStore local = new(root);
        // The content fingerprint is taken before the work scope opens and recomputed at the end,
        // so a file replaced during the copy is caught.
        string fingerprint = await LocalStore.Fingerprint(source, token);
        using DocumentWorkScope scope = local.BeginWork(fingerprint, lease);
        DocumentInfo info = Pdfium.Info(source); new Licensing(local).Require(info); int count = info.Pages;
        // Example: selected {5, 2, 2} with 10 pages gives [2, 5]. A selection containing -1 or 10
        // throws on the next line.
        int[] pages = selected.Distinct().Order().ToArray();
        if (count < 1 || count > 100000 || pages.Length == 0 || pages.Any(p => p < 0 || p >= count)) throw new InvalidDataException("複製頁碼無效。");
        // A missing job is remembered as null and later compared against the literal "null".
        Job? job = scope.Store.Load(fingerprint); string? jobBefore = job is null ? null : Json.Encode(job);
        List<CaseProject> before = new Projects(local).Snapshot(); string catalogBefore=Json.Encode(before);
        // A source listed in several projects is rejected. With exactly one, owner is that
        // project; otherwise it is null.
        CaseProject[] owners=[.. before.Where(p=>p.Documents.Contains(fingerprint))]; if(owners.Length>1) throw new InvalidDataException("來源同時屬於不同案件。");
        CaseProject? owner=owners.SingleOrDefault();
        // The stored job must match the file's page count, the owning project and a .pdf source.
        if(job!=null&&(job.Pages.Count!=count||job.ProjectId!=owner?.Id||!Path.GetExtension(job.Source).Equals(".pdf",StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("來源頁面或案件紀錄不符，請先重新開啟文件。");
        // Every stored page is validated as a snapshot before any asset is written, so one
        // malformed page aborts the whole copy early.
        if (job != null) foreach (PageState page in job.Pages) new PageTransferSnapshot(fingerprint, count, page.Number, Path.GetFileName(source), new string('0', 64), page.Analyzed, false, page.Removed, [.. page.Masks.Select(m => new PageTransferMask(m.Id, PageTransferBounds.From(m.Bounds), m.Kind, m.Origin, m.Enabled, RasterPdf.Margin(m), m.Replacement, m.Text))], [.. Review.Issues(page).Select(i => new PageTransferIssue(i.Id, PageTransferBounds.From(i.Bounds), i.Text, i.Reason, i.Resolution, i.Kind))], owner?.Id.ToLowerInvariant()).Validate();
        DocumentOutlineStore outlines = new(Path.Combine(local.Root, "Outlines")); DocumentOutline current = outlines.Load(fingerprint, count); string outlineBefore = Json.Encode(current);
        // A saved outline with a positive revision takes precedence over the bookmarks read from
        // the file.
        DocumentOutline copyOutline = current.Revision > 0 ? current : (await PdfBookmarks.Read(source, token)).Outline;
        PdfPageLabel[] labels = PdfPageLabels.Read(source, token);
        List<string> handles = [];
        using PdfOptionalContentCopy layers = PdfOptionalContentCopy.Prepare(new[] { source }, token);
        foreach (int page in pages)
        {
            token.ThrowIfCancellationRequested();
            // The page count check above keeps this index in range. Without a job, an empty,
            // unanalysed page state is used.
            PageState state = job?.Pages[page] ?? new(page, [], false, false);
            // For an owned source, each unresolved name mask with text must match exactly one
            // identity. It matches by explicit id, which must also agree on kind and alias, or
            // otherwise by kind plus alias. Ambiguous or missing matches throw.
            if (owner != null) foreach (Mask mask in state.Masks.Where(m => m.Kind == "name" && m.IdentityState is null && !string.IsNullOrEmpty(m.Text))) { Identity[] matches = [.. owner.Identities.Where(i => mask.Identity is null ? i.Kind == mask.Kind && i.Aliases.Contains(mask.Text) : i.Id == mask.Identity)]; if (matches.Length > 1 || (mask.Identity != null && (matches.Length != 1 || matches[0].Kind != mask.Kind || !matches[0].Aliases.Contains(mask.Text)))) throw new InvalidDataException("來源案件人物對應已變更或有同名歧義，請先核對來源。"); if (matches.Length == 0) throw new InvalidDataException("來源案件人物尚未指定，請核對來源後重新複製。"); }
            List<PageTransferIssue> issues = [.. Review.Issues(state).Select(i => new PageTransferIssue(i.Id, PageTransferBounds.From(i.Bounds), i.Text, i.Reason, i.Resolution, i.Kind))];
            ReplacementPlan? replacement = job == null ? null : new(job, local);
            PageTransferMask[] masks = [.. state.Masks.Select(m => {
                // Masks that already carry an IdentityState get no copied identity. Other masks
                // are resolved the same way as in the check above.
                Identity? copiedIdentity = m.IdentityState is null ? owner?.Identities.SingleOrDefault(i => m.Identity is null ? i.Kind == m.Kind && i.Aliases.Contains(m.Text) : i.Id == m.Identity) : null;
                // The role comes from the job's group roles, keyed by the review key. A name mask
                // with a resolved identity takes that identity's role instead, and an empty role
                // becomes null.
                string? role = job?.GroupRoles is null ? null : job.GroupRoles.GetValueOrDefault(Review.Key(m));
                if (m.Kind == "name" && copiedIdentity is not null) role = copiedIdentity.Role;
                if (string.IsNullOrEmpty(role)) role = null;
                // A mask with an identity and no GroupKey is grouped by its identity id. Every
                // other mask gets "group:" plus a digest of its review key's UTF-8 bytes.
                string group = m.GroupKey is null && m.Identity is not null ? m.Identity : "group:" + PageTransferStore.Digest(Encoding.UTF8.GetBytes(Review.Key(m)));
                // An inherited reason and context replace the mask's own origin.
                return new PageTransferMask(m.Id, PageTransferBounds.From(m.Bounds), m.Kind, m.Inherited?.Reason ?? m.Origin, m.Enabled, RasterPdf.Margin(m), replacement?.For(m, false), m.Text, m.Inherited?.Context, role, group, copiedIdentity?.Id); })];
            using LimitedPdfStream stream = new(); Pdfium.CopyPages(new[] { (source, new[] { page }) }, stream, token, layers);
            byte[] pdf = stream.ToArray();
            // The outline is remapped to this page alone, so the one-page PDF carries only
            // bookmarks that point at it.
            DocumentOutline groupOutline = copyOutline.Remapped([page], fingerprint); OutlineItem[] outlineEntries = groupOutline.Entries;
            using (MemoryStream input = new(pdf, false)) using (PdfDocument one = PdfReader.Open(input, PdfDocumentOpenMode.Modify))
            using (LimitedPdfStream output = new()) { PdfBookmarks.Apply(one, outlineEntries, token); PdfPageLabels.Apply(one, [labels[page]], token); one.Save(output, false); pdf = output.ToArray(); }
            using (MemoryStream verified = new(pdf, false)) using (PdfDocument one = PdfSharp.Pdf.IO.PdfReader.Open(verified, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import))
            { PdfPageLabels.Verify(one, [labels[page]], token); if (!PdfBookmarks.Read(one, fingerprint, token).Outline.Entries.Select(e => (e.Title, e.Level)).SequenceEqual(outlineEntries.Select(e => (e.Title, e.Level)))) throw new InvalidDataException("複製頁面的書籤讀回驗證失敗。"); }
            // Builds one decision per review-key group of masks that carry an IdentityState. It
            // takes the state from the group's first mask and the group key and role from that
            // mask's copied form.
            CopiedIdentityDecision[] decisions = [.. state.Masks.Where(m => m.IdentityState != null).GroupBy(Review.Key).Select(g => { Mask m = g.First(); PageTransferMask copied = masks.Single(c => c.Id == m.Id); return new CopiedIdentityDecision(CopiedIdentityEditing.GroupKey(copied), m.IdentityState, copied.Role ?? string.Empty); })];
            // A page counts as reviewed only if it is analysed, reviewed and has no pending issue.
            // Version is 3 with text lines, 2 with identity decisions, else 1.
            PageTransferSnapshot snapshot = new(fingerprint, count, page, Path.GetFileName(source), PageTransferStore.Digest(pdf), state.Analyzed, state.Analyzed && state.Reviewed && !issues.Any(i => i.Resolution == "pending"), state.Removed, masks, [.. issues], owner?.Id.ToLowerInvariant(), state.Lines != null ? 3 : decisions.Length > 0 ? 2 : 1, decisions.Length == 0 ? null : decisions, state.Lines?.Select(PageTransferTextLine.From).ToArray());
            handles.Add(assets!.Save(snapshot, pdf, token).Hash);
            progress?.Invoke(handles.Count, pages.Length);
        }
        token.ThrowIfCancellationRequested();
        // Outline, file content, project catalog and job must all be unchanged, or no hashes are
        // returned.
        if (Json.Encode(outlines.Load(fingerprint, count)) != outlineBefore || await LocalStore.Fingerprint(source, token) != fingerprint || Json.Encode(new Projects(local).Snapshot()) != catalogBefore || Json.Encode(scope.Store.Load(fingerprint)) is var jobAfter && jobAfter != (jobBefore ?? "null")) throw new IOException("複製期間來源或人工決定已變更，未提供頁面快照。");
        return [.. handles];
    }
    /// <summary>
    /// Wraps plain hashes into a version 1 bundle. Take(100001) stops one past the page limit, so
    /// an oversized list still fails the limit check in PasteBundle without being enumerated in
    /// full.
    /// </summary>
    public static Task<PageArrangementState> Paste(string source, IEnumerable<string> hashes, int? before, int expectedRevision, PageTransferStore? assets = null, CancellationToken token = default)
        => PasteBundle(source,
            new PageTransferBundle([.. hashes.Take(100001).Select(h => new PageTransferEntry(h, null))], 1), before, expectedRevision, assets, token);
    /// <summary>
    /// selected holds SourcePage ids from the current arrangement, including the negative ids of
    /// pasted and blank pages. The arrangement must still be at expectedRevision.
    /// </summary>
    public static async Task<PageTransferBundle> CopyArrangement(string source, IReadOnlySet<int> selected, int expectedRevision, PageTransferStore? assets = null, CancellationToken token = default, Action<int, int>? progress = null, DocumentWorkLease? lease = null)
    {
        assets ??= new PageTransferStore(null); string root = assets.Root;
        PageTransferStore.CheckAncestors(root);
        LocalStore local = new(root);
        if (!Path.GetExtension(source).Equals(".pdf", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("請選擇PDF來源。");
        string fingerprint = await LocalStore.Fingerprint(source, token);
        using DocumentWorkScope work = local.BeginWork(fingerprint, lease);
        int fileCount = Pdfium.Info(source).Pages; new Licensing(local).Require(new DocumentInfo(fileCount, 0, 0, "pdf", 0, 0));
        PageArrangementStore store = new(work.Store); PageArrangementState state = store.Load(fingerprint, fileCount);
        if (state.Revision != expectedRevision) throw new IOException("頁面安排已變更，請重新載入後再複製。");
        if (selected.Count == 0 || selected.Any(id => !state.Plan.Pages.Any(p => p.SourcePage == id))) throw new InvalidDataException("請選擇目前文件的頁面。");
        // The arrangement, the job and the target context are recorded here for the final change
        // check.
        string stateHash = Json.Encode(state), jobHash = Json.Encode(work.Store.Load(fingerprint)); var target = CopiedPageAssets.TargetContext(work.Store, fingerprint);
        DocumentOutlineStore outlineStore = new(Path.Combine(local.Root, "Outlines"));
        string outlineBefore = Json.Encode(outlineStore.Load(fingerprint, fileCount));
        // Only non-negative ids are pages of the file itself. These are captured fresh, and
        // Capture's progress fills the first part of a total of originals plus selected.
        int[] originals = [.. state.Plan.Pages.Where(p => selected.Contains(p.SourcePage) && p.SourcePage >= 0).Select(p => p.SourcePage).Order()];
        string[] captured = originals.Length == 0 ? [] : await Capture(source, originals, assets, token, (done, _) => progress?.Invoke(done, originals.Length + selected.Count), work.Lease);
        // Capture returns hashes in ascending page order, the same order as originals, so Zip
        // pairs each page with its hash.
        Dictionary<int, string> sourceHashes = originals.Zip(captured).ToDictionary(x => x.First, x => x.Second);
        CopiedPageAssets? copied = state.Plan.Pages.Any(p => p.Copied != null) ? new(state.Plan, work.Store) : null;
        List<PageTransferEntry> entries = [];
        // Entries follow arrangement order, not id order.
        foreach (var item in state.Plan.Pages.Where(p => selected.Contains(p.SourcePage)))
        {
            token.ThrowIfCancellationRequested();
            if (item.Blank is { } blank) { entries.Add(new(null, blank, item.ClockwiseDegrees)); continue; }
            if (item.Copied is { } reference)
            {
                PageTransferAsset asset = copied!.Load(reference, token);
                // A page pasted earlier is re-saved with its current per-copy review state, masks,
                // issues and decisions. Its project moves to the target's project when one exists,
                // and its version follows the same rule as Capture.
                PageTransferSnapshot sanitized = asset.Snapshot with { ProjectId = target.Item1?.ToLowerInvariant() ?? asset.Snapshot.ProjectId, Reviewed = reference.Reviewed, Removed = reference.Removed, Masks = [.. reference.Masks], Issues = [.. reference.Issues], IdentityDecisions = reference.IdentityDecisions?.ToArray(), Version = asset.Snapshot.TextLines != null ? 3 : reference.IdentityDecisions?.Length > 0 ? 2 : 1 };
                entries.Add(new(assets!.Save(sanitized, asset.PdfBytes, token).Hash, null, item.ClockwiseDegrees));
            }
            else entries.Add(new(sourceHashes[item.SourcePage], null, item.ClockwiseDegrees));
            progress?.Invoke(originals.Length + entries.Count, originals.Length + selected.Count);
        }
        // links holds the plan positions of the selected pages, used to remap the arrangement
        // outline onto the bundle.
        var links = state.Plan.Pages.Select((p, i) => (p, i)).Where(x => selected.Contains(x.p.SourcePage)).Select(x => x.i).ToArray();
        DocumentOutline outline = (await PdfBookmarks.ForArrangement(source, state.Plan, assets, token)).Remapped(links, fingerprint);
        // The outline is saved once. Each non-blank entry gets a link to it with a fresh group id
        // and its index in the bundle, which also raises the bundle to version 2.
        if (outline.Entries.Length != 0) { string outlineHash = assets!.SaveOutline(outline, token); string group = Guid.NewGuid().ToString("D"); entries = [.. entries.Select((e, i) => e.Snapshot is null ? e : e with { Navigation = new(outlineHash, group, i) })]; }
        if (Json.Encode(outlineStore.Load(fingerprint, fileCount)) != outlineBefore) throw new IOException("複製期間來源目錄已變更，請重新選取。");
        PageTransferBundle bundle = new(entries.ToArray(), entries.Any(e => e.Navigation != null) ? 2 : 1); bundle.Validate();
        token.ThrowIfCancellationRequested();
        copied?.ValidateCurrent(token);
        // Fingerprint, arrangement, job and target context must be unchanged, or the bundle is
        // withheld.
        if (await LocalStore.Fingerprint(source, token) != fingerprint || Json.Encode(store.Load(fingerprint, fileCount)) != stateHash || Json.Encode(work.Store.Load(fingerprint)) != jobHash || CopiedPageAssets.TargetContext(work.Store, fingerprint).Item2 != target.Item2) throw new IOException("複製期間來源、安排或人工決定已變更，未提供複製頁面。");
        return bundle;
    }
    /// <summary>
    /// before is the SourcePage id of the item to insert before. expectedFingerprint, when given,
    /// pins the target's content.
    /// </summary>
    public static async Task<PageArrangementState> PasteBundle(string source, PageTransferBundle bundle, int? before, int expectedRevision, PageTransferStore? assets = null, CancellationToken token = default, string? expectedFingerprint = null)
    {
        bundle.Validate(); assets ??= new PageTransferStore(null); string root = assets.Root;
        PageTransferStore.CheckAncestors(root); LocalStore local = new(root);
        if (!Path.GetExtension(source).Equals(".pdf", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("請選擇PDF目標文件。");
        string fingerprint = await LocalStore.Fingerprint(source, token);
        if (expectedFingerprint != null && expectedFingerprint != fingerprint) throw new IOException("目標文件內容已變更，未加入頁面。");
        using DocumentWorkScope work = local.BeginWork(fingerprint);
        int fileCount = Pdfium.Info(source).Pages;
        new Licensing(local).Require(new DocumentInfo(fileCount, 0, 0, "pdf", 0, 0));
        PageArrangementStore store = new(work.Store); PageArrangementState state = store.Load(fingerprint, fileCount);
        if (state.Revision != expectedRevision) throw new IOException("頁面安排已變更，請重新載入。");
        // The long cast keeps the sum from overflowing. The combined page count is capped at
        // 100000, and any anchor must exist in the plan.
        if ((long)state.Plan.Pages.Length + bundle.Pages.Length > 100000 || before is { } anchor && !state.Plan.Pages.Any(p => p.SourcePage == anchor)) throw new InvalidDataException("貼上位置或頁數無效。");
        var target = CopiedPageAssets.TargetContext(work.Store, fingerprint);
        Dictionary<string, PageTransferSnapshot> snapshots = [];
        List<PdfPageArrangementItem> pages = [.. state.Plan.Pages];
        // next starts at the lower of 0 and the smallest existing id, and is decremented before
        // each use, so inserted items get unused negative ids. Example: ids 0..4 and -2 give -3,
        // -4 and so on.
        int next = Math.Min(0, pages.Min(p => p.SourcePage));
        Dictionary<string, string> outlineGroups = [];
        PdfPageArrangementItem[] inserted = [.. bundle.Pages.Select(entry =>
            { token.ThrowIfCancellationRequested(); if (entry.Blank is { } blank) return new PdfPageArrangementItem(--next, entry.ClockwiseDegrees, blank); string hash = entry.Snapshot!; if (!snapshots.TryGetValue(hash, out PageTransferSnapshot? snapshot))
            { snapshot = assets!.Load(hash, token).Snapshot; snapshot.RequireTargetProject(target.Item1); snapshots.Add(hash, snapshot); }
            CopiedPage? copied = null;
            PageOutlineReference? navigation = null;
            if (entry.Navigation is { } link)
            {
                // Groups from the bundle are mapped to fresh ids. Pages from one bundle share a
                // group, but repeated pastes of the same bundle stay separate.
                if (!outlineGroups.TryGetValue(link.Group, out string? groupId))
                {
                    groupId = Guid.NewGuid().ToString("D");
                    outlineGroups.Add(link.Group, groupId);
                }
                navigation = link with { Group = groupId };
            }
            // Each inserted copy gets its own GUID and starts from the snapshot's review state,
            // masks, issues and decisions.
            copied = new(hash, Guid.NewGuid().ToString("D"), snapshot.Reviewed, snapshot.Removed, [.. snapshot.Masks], [.. snapshot.Issues], snapshot.IdentityDecisions is null ? null : [.. snapshot.IdentityDecisions], navigation);
            return new PdfPageArrangementItem(--next, entry.ClockwiseDegrees, null, copied); })];
        // Treat an absent anchor as a new end-of-document insertion.
        int index = before is { } position ? pages.FindIndex(p => p.SourcePage == position) : pages.Count;
        pages.InsertRange(index, inserted);
        // The plan version only rises: 5 with navigation, 4 with identity decisions, 3 with
        // copies, else 2.
        PdfPageArrangement plan = state.Plan with { Version = Math.Max(state.Plan.Version, inserted.Any(p => p.Copied?.Navigation != null) ? 5 : inserted.Any(p => p.Copied?.IdentityDecisions?.Length > 0) ? 4 : inserted.Any(p => p.Copied != null) ? 3 : 2), Pages = [.. pages] }; plan.Validate();
        // The licence is checked again against the enlarged page count.
        new Licensing(local).Require(new DocumentInfo(plan.Pages.Length, 0, 0, "pdf", 0, 0));
        CopiedPageAssets candidate = new(plan, work.Store);
        // The copied assets are validated before anything is saved, and the target context must be
        // unchanged.
        candidate.ValidateCurrent(token);
        if (CopiedPageAssets.TargetContext(work.Store, fingerprint).Item2 != target.Item2) throw new IOException("貼上期間案件已變更，未儲存。");
        // Saving against expectedRevision keeps a concurrent arrangement change from being
        // overwritten.
        return await store.Save(source, plan, expectedRevision, token, work.Lease);
    }
}
