/*
 * Builds a reflowed, section-by-section reading snapshot of a document held in a LocalStore, and
 * later re-checks that a saved reading position still matches the file. Read fingerprints the
 * source, takes a work lease on that fingerprint, and branches: PDFs go through ReadPdf, which
 * walks the stored page arrangement including blank and copied pages, while other files become
 * blocks built from owned text units or from a search index. Both paths fingerprint the source
 * again at the end and throw if it changed during reading. ValidateLocation compares a
 * CaseSearchHit, and an optional page target, against current text and digests, throwing on any
 * mismatch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JalriZa.Core;
namespace JalriZa.Engine;
public static class DocumentReflow {
    /// <summary>
    /// Isolated stores are rejected before any work. The fingerprint computed here keys the work
    /// lease and is compared again after reading, so a file modified mid-read fails instead of
    /// returning stale text.
    /// </summary>
    public static async Task<ReflowSnapshot> Read(LocalStore store, string source, CancellationToken token = default) {
        if (store.IsIsolated) throw new InvalidOperationException("保管庫重排閱讀尚未開放，請使用原文件閱讀介面。");
        var d = new ReadContext { token = token, source = source };
        d.hash = await LocalStore.Fingerprint(d.source, d.token);
        using var lease = store.BeginWork(d.hash);
        var job = lease.Store.Load(d.hash);
        var states = job?.Pages ?? new();
        // The PDF branch returns here, so none of the unit and section logic below applies to
        // PDFs.
        if (Path.GetExtension(d.source).ToLowerInvariant() == ".pdf") {
            var pdf = ReadPdf(lease.Store, d.source, d.hash, states, d.token);
            if (await LocalStore.Fingerprint(d.source, d.token) != d.hash) throw new IOException("讀取期間原檔已變更，請重新開啟重排閱讀。");
            return pdf;
        }
        // The search index is built only when no owned text document was loaded, so one of doc or
        // cached supplies the units.
        d.doc = TextDocument.Supports(d.source) ? Documents.LoadOwnedText(d.source, lease.Store, job) : null;
        var cached = d.doc == null ? CaseSearchIndex.Build(d.source, d.hash, "", states, d.token) : null;
        d.kind = cached?.Kind ?? Path.GetExtension(d.source).ToLowerInvariant().TrimStart('.');
        // Owned-text unit Ids and index Positions both land in AssistanceUnit.Position, which
        // MakeBlock, the hint lookup and byID all use as the key.
        var pageUnits = d.doc == null ? cached!.Units.Select(u => new AssistanceUnit(u.Position, u.Location, u.Text)).ToArray()
            : d.doc.Units.Select(u => new AssistanceUnit(u.Id, u.Location, u.Text)).ToArray();
        // Whitespace-only units count toward the limit too; the sum is taken as long so very large
        // documents cannot overflow.
        if (pageUnits.Sum(u => (long)u.Text.Length) > 2_000_000) throw new InvalidDataException("重排閱讀目前最多二百萬字元，請先拆分文件。");
        d.hints = d.doc?.Units.Where(u => u.VisibilityHint != null).ToDictionary(u => u.Id, u => u.VisibilityHint!) ?? new();
        // Whitespace-only units are dropped here, so they never appear in any section.
        var blocks = pageUnits.Where(u => !string.IsNullOrWhiteSpace(u.Text)).Select(d.MakeBlock).ToArray();
        ReflowSection[] sections;
        // Without owned text, every block becomes its own section titled by its location.
        if (d.doc == null) sections = blocks.Select(b => new ReflowSection(b.Location, new[]{b}, null)).ToArray();
        else {
            // ToDictionary throws on a duplicate position, so unit ids must be unique.
            var byID = blocks.ToDictionary(b => b.Source.Position);
            var grouped = ReaderSection.Build(d.doc.Units.Select(u => (u.Id, u.Location, u.VisibilityHint)), Path.GetExtension(d.source).ToLowerInvariant());
            // With no groups, all blocks go into one whole-document section (or none if there are
            // no blocks); otherwise each group keeps only ids that produced blocks, and groups
            // left empty are dropped.
            sections = grouped.Length == 0 ? blocks.Length == 0 ? Array.Empty<ReflowSection>()
                : new[] { new ReflowSection("文件全文", blocks, null) }
                : grouped.Select(g => new ReflowSection(g.Title, g.Units.Where(byID.ContainsKey).Select(id => byID[id]).ToArray(), null))
                    .Where(g => g.Blocks.Length > 0).ToArray();
        }
        // Assistance pages come only from the index path: index-reported incomplete pages merged
        // with stored pages that are neither removed, analyzed nor reviewed, de-duplicated and
        // sorted. For example Incomplete {3,1} plus pending page 3 gives [1,3].
        var assist = cached == null ? Array.Empty<int>() : cached.Incomplete.Concat(states.Where(p => !p.Removed && !p.Analyzed && !p.Reviewed).Select(p => p.Number))
            .Distinct().Order().ToArray();
        d.token.ThrowIfCancellationRequested();
        if (await LocalStore.Fingerprint(d.source, d.token) != d.hash) throw new IOException("讀取期間原檔已變更，請重新開啟重排閱讀。");
        return new ReflowSnapshot(sections, cached?.Missing ?? Array.Empty<int>(), assist);
    }

    /// <summary>
    /// Emits one section per arranged page in plan order, skipping pages whose source page is
    /// marked removed and copied pages marked removed; location numbers count emitted sections, so
    /// skipped pages leave no gaps.
    /// </summary>
    static ReflowSnapshot ReadPdf(LocalStore store, string source, string hash, List<PageState> states, CancellationToken token) {
        var arrangementStore = new PageArrangementStore(store);
        var arrangement = arrangementStore.Load(hash, Pdfium.Info(source).Pages);
        var assets = new CopiedPageAssets(arrangement.Plan, store);
        var cache = CaseSearchIndex.Build(source, hash, "", states, token);
        var byPage = cache.Units.ToDictionary(u => u.Position);
        var removed = states.Where(p => p.Removed).Select(p => p.Number).ToHashSet();
        // Here a page counts as incomplete when it is not removed and not analyzed; the Reviewed
        // flag is not consulted.
        var incomplete = cache.Incomplete.Concat(states.Where(p => !p.Removed && !p.Analyzed).Select(p => p.Number)).ToHashSet();
        var sections = new List<ReflowSection>();
        var empty = new List<int>();
        var assist = new List<int>();
        long total = 0;
        // Keyed by snapshot, so a snapshot pasted several times is extracted once; SafeVault
        // carries the snapshot's Analyzed flag.
        var copiedText = new Dictionary<string, (string Text, bool SafeVault)>();
        foreach (var item in arrangement.Plan.Pages.Where(p => !removed.Contains(p.SourcePage) && p.Copied?.Removed != true)) {
            token.ThrowIfCancellationRequested();
            var sourcePage = item.SourcePage;
            var target = new WorkspacePageTarget(hash, sourcePage, arrangement.Revision, item.Copied?.Occurrence);
            // Copied pages print the negated SourcePage; ordinary pages print SourcePage plus one,
            // so source page 4 shown as the third section reads as position 3, original page 5.
            var location = $"位置 {sections.Count + 1} · " + (item.Blank != null ? "空白頁" :
                item.Copied != null ? $"貼入頁 {-sourcePage}" : $"原第 {sourcePage + 1} 頁");
            string text;
            if (item.Copied is { } copied) {
                if (!copiedText.TryGetValue(copied.Snapshot, out var cached)) {
                    var asset = assets.Load(copied, token);
                    cached = (asset.Snapshot.TextLines is { } textLines
                        ? string.Join("\n", textLines.Select(l => l.Text))
                        : ReadPrivateText(asset, store, token), asset.Snapshot.Analyzed);
                    copiedText.Add(copied.Snapshot, cached);
                }
                text = cached.Text;
                // A copied page needs assistance when its snapshot is not analyzed or has a
                // pending processing-failure issue.
                if (!cached.SafeVault || copied.Issues.Any(i => i.Resolution == "pending" && i.Kind == "processingFailure"))
                    assist.Add(sourcePage);
            } else if (item.Blank != null) text = "";
            else {
                text = byPage.GetValueOrDefault(sourcePage)?.Text ?? "";
                if (incomplete.Contains(sourcePage)) assist.Add(sourcePage);
            }
            // The running total is checked after each page, so reading stops as soon as the
            // cumulative text passes 2,000,000 characters.
            total += text.Length;
            if (total > 2_000_000) throw new InvalidDataException("重排閱讀目前最多二百萬字元，請先拆分文件。");
            // Empty pages still get a section carrying the target so they stay navigable; blank
            // pages are left out of the empty list.
            if (string.IsNullOrWhiteSpace(text)) {
                if (item.Blank == null) empty.Add(sourcePage);
                sections.Add(new ReflowSection(location, Array.Empty<ReflowBlock>(), target));
                continue;
            }
            // The snippet is up to 100 characters, shortened by one if the cut would split a
            // surrogate pair: a 150-character text whose 100th character is a high surrogate gives
            // a 99-character snippet.
            var n = Math.Min(100, text.Length);
            if (n < text.Length && char.IsHighSurrogate(text[n - 1])) n--;
            // The digest covers the whole page text, which ValidateLocation recomputes from the
            // current page text.
            var hit = new CaseSearchHit(hash, source, "pdf", location, text[..n], sourcePage, 0, n,
                Recovery.Hash(System.Text.Encoding.UTF8.GetBytes(text)), null);
            sections.Add(new ReflowSection(location, new[] { new ReflowBlock(text, location, hit, target) }, target));
        }
        assets.ValidateCurrent(token);
        // Arrangements are compared by their JSON encoding, so any change to the plan or revision
        // made while reading throws.
        if (Json.Encode(arrangementStore.Load(hash, arrangement.Plan.PageCount)) != Json.Encode(arrangement))
            throw new IOException("讀取期間頁面安排已變更，請重新開啟重排閱讀。");
        return new(sections.ToArray(), empty.ToArray(), assist.ToArray());
    }

    /// <summary>
    /// Writes the copied page's PDF bytes to a uniquely named directory under the store root,
    /// extracts its text with Pdfium, and deletes the directory in finally even on failure or
    /// cancellation.
    /// </summary>
    static string ReadPrivateText(PageTransferAsset asset, LocalStore store, CancellationToken token) {
        var dir = Path.Combine(store.Root, "PageTransfers", ".reading-" + Guid.NewGuid().ToString("N"));
        PageTransferStore.CheckAncestors(dir);
        try {
            Directory.CreateDirectory(dir);
            // On Unix the directory and the file are limited to the owner; CreateNew with
            // FileShare.None fails if the file already exists.
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(dir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            var path = Path.Combine(dir, "page.pdf");
            var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, Share = FileShare.None };
            if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            using (var output = new FileStream(path, options))
                output.Write(asset.PdfBytes);
            token.ThrowIfCancellationRequested();
            return string.Join("\n", Pdfium.Text(path).Select(l => l.Text));
        } finally {
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
    }

    /// <summary>
    /// Carries the per-call values MakeBlock needs so it can be passed to Select as a method group;
    /// Read assigns kind and hints before blocks are made.
    /// </summary>
    sealed class ReadContext {
        public CancellationToken token;
        public Dictionary<int, string> hints = null!;
        public string hash = null!, source = null!, kind = null!;
        public TextDocument? doc;
        public ReflowBlock MakeBlock(AssistanceUnit u) {
            token.ThrowIfCancellationRequested();
            var n = Math.Min(100, u.Text.Length);
            if (n < u.Text.Length && char.IsHighSurrogate(u.Text[n - 1])) n--;
            var snippet = u.Text[..n];
            var full = u.Text;
            string? hint;
            // Only the label gets the visibility hint; the hit keeps the bare location.
            var label = u.Location + (hints.TryGetValue(u.Position, out hint) ? " · " + hint : "");
            // ExtractionVersion is 0 without an owned document; ValidateLocation compares it for
            // text kinds.
            var hit = new CaseSearchHit(hash, source, kind, u.Location, snippet, u.Position, 0, n,
                Recovery.Hash(System.Text.Encoding.UTF8.GetBytes(u.Text)), 0, null, null, doc?.ExtractionVersion ?? 0);
            return new ReflowBlock(full, label, hit);
        }
    }

    public static async Task ValidateLocation(LocalStore store, CaseSearchHit hit,
            WorkspacePageTarget? target = null, CancellationToken token = default) {
        var d = new LocationContext { hit = hit };
        // Without a target the index performs its own check; with a target only the fingerprint is
        // compared here.
        if (target == null) await CaseSearchIndex.ValidateLocation(d.hit, token);
        else if (await LocalStore.Fingerprint(d.hit.Source, token) != d.hit.Fingerprint)
            throw new InvalidDataException("閱讀後原檔已變更，請重新開啟閱讀。");
        if (!(d.hit.Kind is "pdf" or "image")) {
            using var lease = store.BeginWork(d.hit.Fingerprint);
            var job = lease.Store.Load(d.hit.Fingerprint);
            var doc = Documents.LoadOwnedText(d.hit.Source, lease.Store, job);
            var unit = doc.Units.FirstOrDefault(u => u.Id == d.hit.Position);
            // Text kinds never accept a target. The hit must match extraction version, unit
            // digest, bounds and exact context. The bound is written as Offset > Text.Length -
            // Length to avoid overflow; a 10-character unit with Length 4 allows offsets 0 through
            // 6.
            if (target != null || doc.ExtractionVersion != d.hit.ExtractionVersion || unit == null ||
                    d.hit.PageTextDigest != DocumentAssistanceProtocol.Digest(unit.Text) || d.hit.Offset < 0 || d.hit.Length <= 0 ||
                    d.hit.Length > unit.Text.Length || d.hit.Offset > unit.Text.Length - d.hit.Length ||
                    unit.Text.Substring(d.hit.Offset, d.hit.Length) != d.hit.Context ||
                    await LocalStore.Fingerprint(d.hit.Source, token) != d.hit.Fingerprint)
                throw new IOException("閱讀文字或位置版本已變更，請重新開啟閱讀後再定位或朗讀。");
            return;
        }
        bool image = d.hit.Kind == "image";
        using var work = store.BeginWork(d.hit.Fingerprint);
        // Page state is null when there is no job or no stored page; text then comes from Pdfium,
        // or is empty for images.
        var page = work.Store.Load(d.hit.Fingerprint)?.Pages.FirstOrDefault(p => p.Number == d.hit.Position);
        if (page?.Removed == true) throw new IOException("此頁已標記移除，請重新開啟閱讀。");
        int pages = image ? 1 : Pdfium.Info(d.hit.Source).Pages;
        string? entry = null;
        if (target != null) {
            // Targets apply only to PDFs and must name the same fingerprint and source page as the
            // hit.
            if (image || d.hit.Fingerprint != target.Fingerprint || d.hit.Position != target.SourcePage)
                throw new InvalidDataException("閱讀位置與頁面安排不符。");
            var arrangement = new PageArrangementStore(work.Store).Load(d.hit.Fingerprint, pages);
            int index = target.Position(arrangement);
            // The revision must equal the one recorded when the snapshot was read.
            if (arrangement.Revision != target.Revision || arrangement.Plan.Pages[index].Copied?.Removed == true)
                throw new IOException("閱讀期間頁面安排已變更，請重新開啟閱讀。");
            if (arrangement.Plan.Pages[index].Copied is { } copied) {
                var asset = new CopiedPageAssets(arrangement.Plan, work.Store).Load(copied, token);
                entry = asset.Snapshot.TextLines is { } textLines
                    ? string.Join("\n", textLines.Select(l => l.Text))
                    : ReadPrivateText(asset, work.Store, token);
            } else if (arrangement.Plan.Pages[index].Blank != null) entry = "";
        }
        // The range check is skipped when the arrangement already supplied the text for a copied
        // or blank page.
        if (entry == null && (d.hit.Position < 0 || d.hit.Position >= pages))
            throw new IOException("閱讀頁面已不存在，請重新開啟閱讀。");
        // Stored recognised lines take priority over Pdfium, joined with "\n" as ReadPdf joins
        // them, so digests line up.
        string current = entry ?? string.Join("\n", (page?.Lines ?? (image ? new List<TextLine>()
            : Pdfium.Text(d.hit.Source, d.hit.Position))).Select(l => l.Text));
        token.ThrowIfCancellationRequested();
        // A target hit with no digest, no context and an empty range passes only while the page
        // text is still blank.
        if (target != null && d.hit.PageTextDigest == null && d.hit.Context.Length == 0 &&
                d.hit.Offset == 0 && d.hit.Length == 0 && string.IsNullOrWhiteSpace(current)) return;
        if (d.hit.PageTextDigest != Recovery.Hash(System.Text.Encoding.UTF8.GetBytes(current)))
            throw new IOException("此頁辨識內容已變更，請重新開啟閱讀後再定位或朗讀。");
    }

    sealed class LocationContext { public CaseSearchHit hit = null!; }
}
