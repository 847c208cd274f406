/*
 * Stores each case's reference journal as a JSON file and turns text selections into anchors that
 * can be checked again later. A selection comes from a search hit, a table selection or a
 * workspace page, and is matched against the current extracted unit text. Put, Remove and History
 * all go through Update, which holds a lock file, checks the caller's revision and writes the next
 * journal. Capture and Resolve both end in Verify, so an anchor is accepted only while its quote,
 * digest and extraction version still match the source unit. Table and workspace captures read
 * their source twice and fail if it changed in between.
 */
using JalriZa.Core;
using System.Text;

namespace JalriZa.Engine;

public sealed class CaseReferenceStore(LocalStore store)
{
    /// <summary>
    /// Upper bound in bytes for the journal file, 16 × 1,048,576 = 16,777,216, checked on read and
    /// on the encoded size before a write.
    /// </summary>
    private const int Limit = 16 * 1_048_576;
    /// <summary>
    /// Normalizes the project identifier through Guid parsing, so differently cased or formatted
    /// forms of one GUID map to one file name, and anything else throws.
    /// </summary>
    private static string ProjectID(string project) => Guid.TryParse(project, out var id)
        ? id.ToString()
        : throw new InvalidDataException("案件識別碼無效。");
    /// <summary>
    /// Builds the journal path under the store root and checks the workspace rule, the ancestor
    /// directories and the file itself before returning it.
    /// </summary>
    private string Location(string project)
    {
        var path = Path.Combine(store.Root, "CaseReferences", ProjectID(project) + ".json");
        store.Workspace?.RequirePath(path, false);
        PageTransferStore.CheckAncestors(Path.GetDirectoryName(path));
        CheckFile(path);
        return path;
    }

    private static void CheckFile(string path)
    {
        // Rejects a path that is a link or an existing reparse point, so reads and writes cannot
        // be redirected elsewhere.
        if (new FileInfo(path).LinkTarget != null || File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("案件引用紀錄不可使用連結。");
    }

    public CaseReferenceJournal Load(string project, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        project = ProjectID(project);
        // The project must exist in the current project snapshot even when no journal file has
        // been written yet.
        if (!new Projects(store).Snapshot().Any(p => p.Id == project)) throw new InvalidDataException("找不到案件。");
        var path = Location(project);
        // A missing file is an empty journal, not an error, so the first Update can start from it.
        if (!File.Exists(path)) return CaseReferenceJournal.Empty(project);
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Zero-length or oversized files are rejected before any buffer is allocated; the cast to
        // int is within range because Limit is far below int.MaxValue.
        if (file.Length is < 1 or > Limit) throw new InvalidDataException("案件引用紀錄大小無效。");
        var bytes = new byte[(int)file.Length];
        file.ReadExactly(bytes);
        // Any extra byte after the expected length means the file grew during the read.
        if (file.ReadByte() != -1) throw new IOException("案件引用紀錄讀取期間改變。");
        // The decoder is strict (throwOnInvalidBytes), so malformed UTF-8 throws instead of being
        // silently replaced.
        var journal = Json.Decode<CaseReferenceJournal>(new UTF8Encoding(false, true).GetString(bytes));
        if (journal.Project != project) throw new InvalidDataException("引用紀錄屬於另一個案件。");
        // The result is discarded; this call runs only so that any exception it raises rejects the
        // journal before it is returned.
        journal.References();
        token.ThrowIfCancellationRequested();
        return journal;
    }

    private static string Digest(string text)
        => PageTransferStore.Digest(Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// Accepts a span only if it lies inside the text and neither edge splits a surrogate pair. For
    /// "a😀b" (a, high, low, b), offset 2 with length 1 fails because text[1] is high and text[2] is
    /// low.
    /// </summary>
    private static bool Range(string text, int offset, int length)
    {
        if (offset < 0 || length <= 0 || length > text.Length || offset > text.Length - length)
            return false;
        // The start edge is checked against the preceding character, and the end edge against the
        // last included character and the one after it.
        return (offset <= 0 || !char.IsHighSurrogate(text[offset - 1]) || !char.IsLowSurrogate(text[offset]))
            && (offset + length >= text.Length || !char.IsHighSurrogate(text[offset + length - 1])
                || !char.IsLowSurrogate(text[offset + length]));
    }

    /// <summary>
    /// Anchors that carry a SourceKey are matched by that key; all others are matched by position.
    /// The quote must still occur at the same offset inside text with the same digest.
    /// </summary>
    private static void Verify(CaseReferenceAnchor anchor, CaseReferenceUnit unit)
    {
        anchor.Validate();
        if (unit.ExtractionVersion != anchor.ExtractionVersion
            || unit.Fingerprint != anchor.Fingerprint
            || unit.Kind != anchor.Kind
            || (anchor.SourceKey != null ? unit.SourceKey != anchor.SourceKey
                : unit.Position != anchor.Position)
            || unit.PdfTable != anchor.PdfTable
            || Digest(unit.Text) != anchor.UnitDigest
            || !Range(unit.Text, anchor.Offset, anchor.Length)
            || unit.Text.Substring(anchor.Offset, anchor.Length) != anchor.Quote)
            throw new InvalidDataException("引用原文或辨識結果已變更，請重新選取；未跳到相似文字。");
    }

    public async Task<CaseReferenceAnchor> Capture(
        string project, string fingerprint, int position,
        int offset, int length, CancellationToken token = default)
    {
        // The length is limited to 1–4000 characters before any index work is done.
        if (offset < 0 || length is < 1 or > 4000)
            throw new InvalidDataException("引用文字範圍無效。");
        var unit = await new CaseSearchIndex(store).ReferenceUnit(project, fingerprint, position, token);
        if (!Range(unit.Text, offset, length))
            throw new InvalidDataException("引用文字範圍超出原文或切斷字元。");
        var anchor = new CaseReferenceAnchor(fingerprint, unit.Kind,
            Path.GetFileName(unit.Source), unit.Location, position,
            offset, length, unit.Text.Substring(offset, length),
            Digest(unit.Text), unit.SourceKey, null, unit.ExtractionVersion);
        anchor.Validate();
        return anchor;
    }

    public async Task<CaseReferenceAnchor> Capture(
        string project, CaseSearchHit hit, CancellationToken token = default)
    {
        // Only plain text hits with a context offset qualify, so table hits or hits without a
        // checkable range are refused here.
        if (hit.TableBounds is not null || hit.ContextOffset is not { } start
            || !Range(hit.Context, start, hit.Length) || hit.Length > 4000)
            throw new InvalidDataException("請從原件文字搜尋結果選取引用；此位置尚無可核對的文字範圍。");
        var unit = await new CaseSearchIndex(store).ReferenceUnit(
            project, hit.Fingerprint, hit.Position, token);
        // Any kind other than "pdf" or "image" is compared as "text", matching how the unit
        // reports plain text kinds.
        var kind = hit.Kind is "pdf" or "image" ? hit.Kind : "text";
        // Hits from Legacy plain-text extraction skip the page digest comparison. All other hits
        // must carry the digest of the current unit text.
        if (unit.ExtractionVersion != hit.ExtractionVersion || unit.Kind != kind
            || ((kind != "text" || hit.ExtractionVersion != TextExtractionVersion.Legacy)
                && hit.PageTextDigest != Digest(unit.Text)))
            throw new InvalidDataException("引用的辨識文字已改變，請重新選取。");
        // The quote is taken from the hit context at ContextOffset, while the anchor records
        // hit.Offset. Verify then confirms the quote is found at that offset in the full unit
        // text.
        var anchor = new CaseReferenceAnchor(hit.Fingerprint, unit.Kind,
            Path.GetFileName(unit.Source), unit.Location, hit.Position,
            hit.Offset, hit.Length, hit.Context.Substring(start, hit.Length),
            Digest(unit.Text), unit.SourceKey, null, unit.ExtractionVersion);
        Verify(anchor, unit);
        return anchor;
    }

    public async Task<CaseSearchHit> Resolve(
        string project, CaseReferenceAnchor anchor, CancellationToken token = default)
    {
        anchor.Validate();
        // PDF table anchors are rebuilt from the table source rather than the search index, and
        // the returned hit shows only the quoted text.
        if (anchor.PdfTable is { } reference)
        {
            var source = await PdfTableSource(project, reference, token);
            Verify(anchor, PdfTableUnit(source));
            return source.Hit with { Context = anchor.Quote };
        }
        var unit = await new CaseSearchIndex(store).ReferenceUnit(
            project, anchor.Fingerprint, anchor.Position, token, anchor.SourceKey);
        Verify(anchor, unit);
        // For text units the stored kind is the source file extension without the dot in
        // lowercase, e.g. "Notes.TXT" gives "txt"; other kinds pass through.
        var stored = unit.Kind == "text"
            ? Path.GetExtension(unit.Source).TrimStart('.').ToLowerInvariant() : unit.Kind;
        return new CaseSearchHit(anchor.Fingerprint, unit.Source, stored,
            unit.Location, anchor.Quote, unit.Position, anchor.Offset,
            anchor.Length, anchor.UnitDigest, 0, null, null, unit.ExtractionVersion);
    }

    public Task<CaseReferenceJournal> Put(
        string project, CaseReference reference, int revision, CancellationToken token = default)
    {
        reference.Validate();
        return Update(project, revision, async journal =>
        {
            // Both ends are resolved inside the locked update, so a reference is never saved while
            // either anchor fails verification.
            await Resolve(project, reference.From, token);
            await Resolve(project, reference.To, token);
            var references = journal.References();
            var previous = references.FirstOrDefault(r => r.Id == reference.Id);
            // Returning the same journal instance makes Update skip the write and the revision
            // bump.
            if (previous == reference) return journal;
            // The journal version becomes 3 if either anchor uses a non-Legacy extraction.
            // Otherwise it becomes at least 2 when a PDF table is involved, and is unchanged in
            // the remaining cases.
            return journal with
            {
                Version = reference.From.ExtractionVersion != TextExtractionVersion.Legacy
                    || reference.To.ExtractionVersion != TextExtractionVersion.Legacy ? 3
                    : reference.From.PdfTable != null || reference.To.PdfTable != null
                        ? Math.Max(2, journal.Version) : journal.Version,
                Edits = journal.Edits.Take(journal.Cursor)
                    .Append(new CaseReferenceEdit(previous, reference)).ToArray(),
                Cursor = journal.Cursor + 1
            };
        }, token, reference.From, reference.To);
    }

    public Task<CaseReferenceJournal> Remove(
        string project, string id, int revision, CancellationToken token = default) =>
        Update(project, revision, journal =>
        {
            var previous = journal.References().FirstOrDefault(r => r.Id == id)
                ?? throw new InvalidDataException("找不到要移除的引用，請重新讀取。");
            // Take(Cursor) drops edits that were undone. With 5 edits and Cursor 3, three are
            // kept, the removal is appended and Cursor becomes 4.
            return Task.FromResult(journal with { Edits = journal.Edits.Take(journal.Cursor)
                .Append(new CaseReferenceEdit(previous, null)).ToArray(), Cursor = journal.Cursor + 1 });
        }, token);

    /// <summary>
    /// Undo and redo only move the cursor over the stored edits. With 3 edits, redo at Cursor 3
    /// throws, and undo moves it to 2.
    /// </summary>
    public Task<CaseReferenceJournal> History(
        string project, int revision, bool redo, CancellationToken token = default) =>
        Update(project, revision, journal => Task.FromResult(
            (redo ? journal.Cursor == journal.Edits.Length
                : journal.Cursor == 0)
                ? throw new InvalidDataException(redo ? "沒有可重做的引用操作。" : "沒有可復原的引用操作。")
                : journal with { Cursor = journal.Cursor + (redo ? 1 : -1) }), token);

    /// <summary>
    /// Edits are made one at a time under an exclusive lock file, with an optimistic revision
    /// check. The change delegate receives the freshly loaded journal, and its result is written
    /// only if it is a new instance.
    /// </summary>
    private async Task<CaseReferenceJournal> Update(
        string project, int revision,
        Func<CaseReferenceJournal, Task<CaseReferenceJournal>> change,
        CancellationToken token, params CaseReferenceAnchor[] anchors)
    {
        token.ThrowIfCancellationRequested();
        var path = Location(project);
        var directory = Path.GetDirectoryName(path)!;
        // The directory is created first, and Location is called again afterward because the link
        // and ancestor checks could not inspect a directory that did not exist yet.
        Directory.CreateDirectory(directory);
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(directory,
                UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Location(project);
        var lockPath = Path.ChangeExtension(path, ".lock");
        CheckFile(lockPath);
        // FileShare.None keeps a second writer from opening the lock while this one holds it,
        // until the stream is disposed at the end of the method.
        using var locked = new FileStream(lockPath, FileMode.OpenOrCreate,
            FileAccess.ReadWrite, FileShare.None);
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(lockPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        var prior = Load(project, token);
        // A stale revision from the caller throws. Refusing a revision of int.MaxValue - 1 or more
        // keeps the +1 below from overflowing.
        if (prior.Revision != revision || revision >= int.MaxValue - 1)
            throw new IOException("案件引用已被其他視窗修改，請重新讀取。");
        var next = await change(prior);
        if (ReferenceEquals(next, prior)) return prior;
        next = next with { Revision = prior.Revision + 1 };
        // As in Load, the result is discarded; the call checks the new journal before it is
        // written.
        next.References();
        if (Encoding.UTF8.GetByteCount(Json.Encode(next)) > Limit)
            throw new InvalidDataException("案件引用紀錄超過16 MB，未覆寫。");
        token.ThrowIfCancellationRequested();
        // Paths are checked once more just before writing, after the awaited change has run.
        Location(project);
        // The leases come from the anchors passed in by Put and are held only while the file is
        // written.
        using var leases = TextCoordinateOwnership.HoldReferences(store, anchors ?? []);
        LocalStore.Write(path, next);
        return next;
    }

    public async Task<CaseReferenceUnit[]> TableUnits(
        string project, CaseReferenceTableSelection selection,
        CancellationToken token = default)
    {
        var sessions = new TableSessionStore(store);
        // Each location in the selected table session revision becomes one unit. Locations with
        // table bounds are replaced by the session's PDF table reference.
        var locations = await sessions.SourceLocations(selection.Session, selection.Revision, token);
        var units = new List<CaseReferenceUnit>();
        foreach (var hit in locations)
        {
            token.ThrowIfCancellationRequested();
            if (hit.TableBounds is not null)
            {
                var source = await sessions.CapturePdfReference(selection.Session, selection.Revision, token);
                units.Add(PdfTableUnit(await PdfTableSource(project, source.Reference, token)));
                continue;
            }
            var unit = await new CaseSearchIndex(store).ReferenceUnit(project, hit.Fingerprint, hit.Position, token);
            // Text cells must still match the index exactly: same extraction version, kind "text"
            // and identical text.
            if (unit.ExtractionVersion != hit.ExtractionVersion || unit.Kind != "text" || unit.Text != hit.Context)
                throw new InvalidDataException("表格與原件文字位置不同，請重新選取。");
            units.Add(unit);
        }
        // Reading the session revision again after the loop detects a table change made while the
        // units were collected.
        if ((await sessions.Read(selection.Session, token)).Revision != selection.Revision)
            throw new IOException("表格選取已變更，請重新選取引用。");
        return [.. units];
    }

    public async Task<CaseReferenceAnchor> CaptureTable(
        string project, CaseReferenceTableSelection selection, CaseSearchHit hit,
        CancellationToken token = default)
    {
        var units = await TableUnits(project, selection, token);
        // The hit must belong to one of the selected units, with the same digest, kind and
        // version, and its text must match that unit.
        if (!units.Any(u => u.Fingerprint == hit.Fingerprint && u.Position == hit.Position
            && u.ExtractionVersion == hit.ExtractionVersion && u.Kind == hit.Kind
            && Digest(u.Text) == hit.PageTextDigest && hit.MatchesText(u.Fingerprint, u.Position, u.Text)))
            throw new InvalidDataException("引用不在目前選取的表格或儲存格內。");
        CaseReferenceAnchor anchor;
        if (hit.Kind == "pdf-table")
        {
            // A PDF table capture requires exactly one unit, and that unit must carry a table
            // reference. The hit context must equal the selected span of the table text and start
            // at context offset 0.
            if (units is not [{ PdfTable: { } reference } unit] || hit.ContextOffset != 0
                || !Range(unit.Text, hit.Offset, hit.Length) || hit.Length > 4000
                || hit.Context != unit.Text.Substring(hit.Offset, hit.Length))
                throw new InvalidDataException("引用文字不在保存的表格範圍內。");
            anchor = new CaseReferenceAnchor(unit.Fingerprint, unit.Kind,
                Path.GetFileName(unit.Source), unit.Location, unit.Position,
                hit.Offset, hit.Length, hit.Context, Digest(unit.Text),
                null, reference, TextExtractionVersion.Legacy);
            anchor.Validate();
        }
        else anchor = await Capture(project, hit, token);
        // The units are collected again after capture, so a table that changed during the awaits
        // is refused.
        if (!(await TableUnits(project, selection, token)).Any(u => u.Fingerprint == anchor.Fingerprint
            && u.Position == anchor.Position && u.ExtractionVersion == anchor.ExtractionVersion
            && u.PdfTable == anchor.PdfTable && Digest(u.Text) == anchor.UnitDigest))
            throw new IOException("表格引用來源已變更。");
        return anchor;
    }

    private async Task<PdfTableReferenceSource> PdfTableSource(
        string project, PdfTableReference reference, CancellationToken token)
    {
        // This local function shadows System.IO.Path here. It checks ownership and finds the
        // source path from the project's source paths or the stored record.
        string Path()
        {
            var owner = new Projects(store).Snapshot().SingleOrDefault(p => p.Id == ProjectID(project));
            if (owner is null || !owner.Documents.Contains(reference.Fingerprint))
                throw new InvalidDataException("引用文件不屬於此案件。");
            return owner.SourcePaths.GetValueOrDefault(reference.Fingerprint) ?? store.Load(reference.Fingerprint)?.Source
                ?? throw new InvalidDataException("找不到引用原件，請重新指定案件來源。");
        }
        var source = Path();
        var result = await new TableSessionStore(store).ResolvePdfReference(reference, source, token);
        // The path is looked up again after resolving; a different answer means the case source
        // was changed during the await.
        if (Path() != source) throw new IOException("案件來源已變更，請重新開啟引用。");
        return result;
    }

    /// <summary>
    /// Builds a unit of kind "pdf-table" from the table text. It has no SourceKey, so Verify
    /// compares positions for it.
    /// </summary>
    private static CaseReferenceUnit PdfTableUnit(PdfTableReferenceSource source) => new(
        source.Hit.Fingerprint, source.Hit.Source, "pdf-table", source.Hit.Location,
        source.Text, source.Hit.Position, null, source.Reference, source.IsOCR);

    public async Task<CaseReferenceAnchor> CapturePdfTable(
        string project, CaseReferenceTableSelection selection,
        int offset, int length, CancellationToken token = default)
    {
        var units = await TableUnits(project, selection, token);
        // The table selection must reduce to one PDF table unit, and the span must be valid within
        // its text before a hit is built from it.
        if (units is not [{ PdfTable: not null } unit] || !Range(unit.Text, offset, length) || length > 4000)
            throw new InvalidDataException("請提供PDF表格快照內有效的文字範圍。");
        return await CaptureTable(project, selection, new CaseSearchHit(unit.Fingerprint, unit.Source,
            unit.Kind, unit.Location, unit.Text.Substring(offset, length), unit.Position, offset, length,
            Digest(unit.Text), 0), token);
    }

    public async Task<CaseReferenceUnit> WorkspaceUnit(
        string project, WorkspacePageTarget target,
        CancellationToken token = default)
    {
        project = ProjectID(project);
        // The origin is computed before and after the index read. Tuple equality compares
        // fingerprint, position and snapshot together.
        var before = await WorkspaceOrigin(project, target, token);
        var current = await new CaseSearchIndex(store).ReferenceUnit(
            project, before.Fingerprint, before.Position, token);
        if (await WorkspaceOrigin(project, target, token) != before)
            throw new IOException("引用來源在讀取時已變更，請重新選取工作頁。");
        return current;
    }

    public async Task<CaseReferenceAnchor> CaptureWorkspace(
        string project, WorkspacePageTarget target, CaseSearchHit hit,
        CancellationToken token = default)
    {
        var unit = await WorkspaceUnit(project, target, token);
        // The hit must match the workspace page's current unit before and after Capture, so the
        // anchor reflects the page the user was viewing.
        if (hit.Kind != unit.Kind || hit.PageTextDigest != Digest(unit.Text)
            || !hit.MatchesText(unit.Fingerprint, unit.Position, unit.Text))
            throw new InvalidDataException("工作頁的引用原文已變更，請重新選取。");
        var anchor = await Capture(project, hit, token);
        var current = await WorkspaceUnit(project, target, token);
        if (current.Fingerprint != anchor.Fingerprint || current.Position != anchor.Position
            || Digest(current.Text) != anchor.UnitDigest)
            throw new IOException("工作頁的引用原文已變更，請重新選取。");
        return anchor;
    }

    private async Task<(string Fingerprint, int Position, string? Snapshot)> WorkspaceOrigin(
        string project, WorkspacePageTarget target, CancellationToken token)
    {
        // Rejects an invalid fingerprint or a negative revision before any project or file lookup.
        if (!CaseReferenceAnchor.Hash(target.Fingerprint) || target.Revision < 0)
            throw new InvalidDataException("工作頁引用識別無效。");
        var projects = new Projects(store);
        var owner = projects.Snapshot().SingleOrDefault(p => p.Id == project);
        if (owner is null || !owner.Documents.Contains(target.Fingerprint))
            throw new InvalidDataException("工作頁必須來自本案件的 PDF。");
        // When the project has no source path for this fingerprint, the first matching history
        // entry is used instead.
        var source = owner.SourcePaths.GetValueOrDefault(target.Fingerprint)
            ?? store.History().FirstOrDefault(j => j.Fingerprint == target.Fingerprint)?.Source;
        if (source is not { } || !Path.GetExtension(source).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("工作頁必須來自本案件的 PDF。");
        store.Workspace?.RequirePath(source, false);
        // The work handle stays open for the rest of the method through the using declaration.
        using var work = store.BeginWork(target.Fingerprint);
        token.ThrowIfCancellationRequested();
        // The file on disk is fingerprinted again so that an edited PDF does not resolve to stale
        // pages.
        if (await LocalStore.Fingerprint(source, token) != target.Fingerprint)
            throw new InvalidDataException("工作頁原件已變更，請重新開啟。");
        var arrangement = new PageArrangementStore(work.Store).Load(
            target.Fingerprint, Pdfium.Info(source).Pages);
        // The plan entry at the target's position decides whether this is a copied page or an
        // original page.
        var item = arrangement.Plan.Pages[target.Position(arrangement)];
        if (item.Blank is not null || item.Copied?.Removed == true
            || work.Store.Load(target.Fingerprint)?.Pages.Any(p => p.Number == item.SourcePage && p.Removed) == true)
            throw new InvalidDataException("空白頁或已移除的工作頁不能建立原文引用。");
        (string Fingerprint, int Position, string? Snapshot) origin;
        // A copied page points to its snapshot's source document and page, and the snapshot must
        // be current and meant for this project.
        if (item.Copied is { } transfer)
        {
            var assets = new CopiedPageAssets(arrangement.Plan, work.Store);
            var snapshot = assets.Load(transfer, token).Snapshot;
            snapshot.RequireTargetProject(project);
            assets.ValidateCurrent(token);
            origin = (snapshot.SourceFingerprint, snapshot.SourcePage, transfer.Snapshot);
        }
        else origin = (target.Fingerprint, item.SourcePage, null);
        // The project is read again to confirm that both the workspace document and the origin
        // document are still in the case and that the source path has not moved.
        var currentProject = projects.Snapshot().SingleOrDefault(p => p.Id == project);
        if (currentProject is null || !currentProject.Documents.Contains(target.Fingerprint)
            || !currentProject.Documents.Contains(origin.Fingerprint)
            || (currentProject.SourcePaths.GetValueOrDefault(target.Fingerprint)
                ?? store.History().FirstOrDefault(j => j.Fingerprint == target.Fingerprint)?.Source) != source)
            throw new InvalidDataException("引用原件不在本案件內，請先將相同內容的原件加入案件。");
        // A second fingerprint check covers changes to the PDF made while the arrangement and
        // assets were loading.
        if (await LocalStore.Fingerprint(source, token) != target.Fingerprint)
            throw new IOException("工作頁原件在讀取時已變更。");
        return origin;
    }
}
