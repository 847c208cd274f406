/*
 * Manages the case catalog kept under the "projects" key of a LocalStore. It creates cases,
 * assigns documents to them by content fingerprint, and records folder imports and Office working
 * copies. It also keeps each case's list of people with their reversible tokens, aliases and
 * roles. Every catalog change runs inside a store.Catalog callback that looks the case up by id in
 * the loaded catalog, so ownership and signature checks are made against current data rather than
 * against a caller's copy. Work on one document is also bracketed by store.BeginWork on its
 * fingerprint, and working-selection changes by a batch queue lease. SHA-256 hashes over canonical
 * JSON (BundleSignature, WorkingSelectionRevision, ReviewSignature) serve as the expected values
 * that callers pass back.
 */
using System.Security.Cryptography;
using System.Text;

namespace JalriZa.Core;

public sealed class Projects(LocalStore store)
{
    /// <summary>
    /// Two-character surnames. MaskedName keeps both characters visible when a name of three or
    /// more text elements starts with one of these, so 諸葛亮 becomes 諸葛○ plus the person suffix.
    /// </summary>
    private static readonly HashSet<string> CompoundSurnames =
    [
        "歐陽", "司馬", "上官", "諸葛", "司徒", "司空", "夏侯", "東方", "皇甫", "尉遲",
        "公孫", "慕容", "令狐", "長孫", "宇文", "獨孤", "南宮", "西門"
    ];

    /// <summary>
    /// Scope whose readable tokens are currently held in readableCache. This state is shared across
    /// Resolve calls on this instance, so a different scope forces a fresh ResolveMany.
    /// </summary>
    string? readableScope;
    /// <summary>
    /// Readable identities keyed by Review.Key and filled by ReadableTokenStore.ResolveMany for
    /// readableScope. It is rebuilt whenever a needed key is missing.
    /// </summary>
    Dictionary<string, ReadableIdentity>? readableCache;

    /// <summary>
    /// Snapshot and List read the same catalog projection and differ only in the final flag passed
    /// to store.Catalog. Owner reads through Snapshot.
    /// </summary>
    public List<CaseProject> Snapshot()
    {
        store.Catalog<CaseCatalog, List<CaseProject>>("projects", c => c.Projects, out var v, false, true);
        return v;
    }

    public List<CaseProject> List()
    {
        store.Catalog<CaseCatalog, List<CaseProject>>("projects", c => c.Projects, out var v, false, false); return v;
    }

    public CaseProject Create(string name)
    {
        // Length is checked before trimming, so surrounding spaces count toward the 120 limit
        // while the stored name is trimmed. A whitespace-only name is rejected.
        if (string.IsNullOrWhiteSpace(name) || name.Length > 120) throw new InvalidDataException("案件名稱須為 1～120 字。");
        store.Catalog<CaseCatalog, CaseProject>("projects", c =>
        {
            var project = new CaseProject
            {
                Name = name.Trim(),
                ReadableAliases = true,
                RetainNameEnding = store.LoadSettings().RetainNameEnding ?? true
            };
            // Regenerates the namespace until no other case uses it. Each retry takes the first 8
            // hex digits of a new GUID, upper-cased, e.g. 3F9A0C1B. Non-readable recovery tokens
            // are later derived from this namespace in NextToken.
            while (c.Projects.Any(existing => existing.Namespace == project.Namespace))
                project.Namespace = Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
            c.Projects.Add(project);
            return project;
        }, out var v, false, false); return v;
    }

    /// <summary>
    /// Revision hash for the working selection. It covers the bundle signature, the selection and
    /// the Office working-copy map, each sorted ordinally so that set or dictionary enumeration
    /// order cannot change the result. A null selection encodes as null, which hashes differently
    /// from an empty one.
    /// </summary>
    public static string WorkingSelectionRevision(CaseProject project)
    {
        var bytes = Encoding.UTF8.GetBytes(Json.Encode(new
        {
            bundle = BundleSignature(project),
            selection = project.WorkingSelection?.Order(StringComparer.Ordinal).ToArray(),
            copies = (project.OfficeWorkingCopies ?? [])
                .OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => new[] { p.Key, p.Value }).ToArray()
        }));
        return Convert.ToHexStringLower(SHA256.HashData(bytes));
    }

    public void SetWorkingSelection(string id, HashSet<string> selected, string expectedRevision)
    {
        // This is a batch execution/range boundary, not just catalog display data. Keep
        // the queue execution lease alive until the catalog write has completed, so a
        // scheduler cannot observe the old range and then modify the catalog meanwhile.
        using var blocker = LeaseBatchQueue(id);
        // The selection is replaced only when the caller's expectedRevision still equals the
        // stored case's WorkingSelectionRevision. Otherwise the caller must reopen the list.
        store.Catalog<CaseCatalog, bool>("projects", c =>
        {
            var project = c.Projects.SingleOrDefault(p => p.Id == id) ??
                throw new InvalidOperationException("案件文件或範圍已變更，請重新開啟清單後選擇。");
            if (WorkingSelectionRevision(project) != expectedRevision)
                throw new InvalidOperationException("案件文件或範圍已變更，請重新開啟清單後選擇。");
            // The selection must be a subset of the case's documents. An empty selection passes
            // and is stored as empty.
            if (!selected.IsSubsetOf(project.Documents))
                throw new InvalidDataException("選定文件不屬於這個案件，未變更範圍。");
            // Builds a new collection from the caller's set instead of keeping the caller's
            // instance.
            project.WorkingSelection = new(selected);
            return true;
        }, out _, false, false);
    }

    /// <summary>
    /// Takes the per-case execution lease from the BatchQueues folder under the store root, and
    /// reports an IOException from leasing as the batch still running. A case id that does not
    /// parse as a GUID raises FormatException, which is not wrapped here.
    /// </summary>
    BatchRunLease LeaseBatchQueue(string id)
    {
        try
        {
            return new BatchQueueStore(Path.Combine(store.Root, "BatchQueues")).Lease(Guid.Parse(id));
        }
        catch (IOException ex)
        {
            throw new InvalidOperationException("批次處理仍在執行或無法取得執行鎖；請先暫停，再修改處理與分享範圍。", ex);
        }
    }

    public async Task<string[]> AddFiles(string projectId, IEnumerable<string> sources, CancellationToken token = default)
    {
        // Every source is fingerprinted before the catalog is touched, so file reads happen
        // outside the callback. Cancellation is checked between files, and an unsupported format
        // ends the call before anything is added.
        var items = new List<(string Path, string Fingerprint)>();
        foreach (var source in sources)
        {
            token.ThrowIfCancellationRequested();
            if (!FolderDiscovery.Supports(source)) throw new InvalidDataException("文件格式不支援。");
            items.Add((Path.GetFullPath(source), await LocalStore.Fingerprint(source, token)));
        }
        // Fingerprints of outputs already exported by any job. A source whose bytes equal one of
        // these is an exported copy and is refused.
        var outputs = store.History().Where(j => j.LastOutputHash != null).Select(j => j.LastOutputHash!).ToHashSet();
        store.Catalog<CaseCatalog, bool>("projects", c =>
        {
            var project = c.Projects.Single(p => p.Id == projectId);
            // Every item is validated before any is added, so a single conflicting or exported
            // file leaves the whole batch unregistered.
            foreach (var item in items)
            {
                if (c.Projects.Any(p => p.Id != projectId && p.Documents.Contains(item.Fingerprint)))
                    throw new InvalidOperationException("其中一份文件已屬於其他案件；請選擇正確案件，未加入本批文件。");
                if (outputs.Contains(item.Fingerprint))
                    throw new InvalidDataException("這是已匯出的副本，請使用原檔接續處理。");
            }
            foreach (var item in items)
            {
                project.Documents.Add(item.Fingerprint);
                // When two sources share a fingerprint, the later path wins in SourcePaths.
                project.SourcePaths[item.Fingerprint] = item.Path;
            }
            return true;
        }, out _, false, false);
        // Each fingerprint is returned once, in first-seen order, even when several sources had
        // identical content.
        return items.Select(i => i.Fingerprint).Distinct().ToArray();
    }

    /// <summary>
    /// Registers an Office original and its PDF working copy in a case. It returns the owning case
    /// id, or null when no case applies.
    /// </summary>
    public async Task<string?> LinkOfficeWorkingCopy(
        string source, OfficeReviewImportResult copy, string? selectedProject = null,
        CancellationToken token = default)
    {
        // Both files are re-fingerprinted and must still match the import result, so a document
        // edited after conversion is not linked.
        if (!((string[])[".docx", ".xlsx", ".pptx"]).Contains(Path.GetExtension(source).ToLowerInvariant()) ||
            Path.GetExtension(copy.Output).ToLowerInvariant() != ".pdf" ||
            await LocalStore.Fingerprint(source, token) != copy.SourceFingerprint ||
            await LocalStore.Fingerprint(copy.Output, token) != copy.Fingerprint)
            throw new InvalidDataException("Office 原件或工作副本已變更，未連結案件。");

        // The work lease on the copy's fingerprint is held while its saved job record is read and
        // the catalog is updated.
        using var blocker = store.BeginWork(copy.Fingerprint);
        var saved = blocker.Store.Load(copy.Fingerprint);
        var outputs = store.History().Select(j => j.LastOutputHash).OfType<string>().ToHashSet();
        store.Catalog<CaseCatalog, string?>("projects", c =>
        {
            var original = c.Projects.FirstOrDefault(p => p.Documents.Contains(copy.SourceFingerprint))?.Id;
            var copyOwner = c.Projects.FirstOrDefault(p => p.Documents.Contains(copy.Fingerprint))?.Id;
            // The case already holding the original takes precedence over selectedProject. For
            // example, an original in case A with selectedProject B gives owner A.
            var owner = original ?? selectedProject;
            // The copy may not already belong to a case other than the chosen owner, either in the
            // catalog or in its saved job record.
            if (copyOwner is not null && copyOwner != owner || saved?.ProjectId is not null && saved.ProjectId != owner)
                throw new InvalidOperationException("Office 工作副本已屬於其他案件，未接續或改配；請從正確案件開啟。");
            // With no owner there is nothing to link, and returning here also skips the
            // exported-copy check below.
            if (owner is null) return null;
            var project = c.Projects.SingleOrDefault(p => p.Id == owner) ??
                throw new InvalidOperationException("案件已變更，未連結工作副本。");
            if (outputs.Contains(copy.SourceFingerprint) || outputs.Contains(copy.Fingerprint))
                throw new InvalidDataException("這是已匯出的副本，不能登記為待遮蔽原件。");
            project.Documents.Add(copy.SourceFingerprint);
            project.SourcePaths[copy.SourceFingerprint] = Path.GetFullPath(source);
            project.Documents.Add(copy.Fingerprint);
            project.SourcePaths[copy.Fingerprint] = copy.Output;
            (project.OfficeWorkingCopies ??= [])[copy.SourceFingerprint] = copy.Fingerprint;
            return owner;
        }, out var v, false, false);
        return v;
    }

    public void Attach(Job job, string projectId)
    {
        // Under the job's work lease, RequireCurrent checks the caller's job against the store
        // before any change. The catalog entry is written first; the job record, now carrying the
        // case id and marked reversible, is saved afterwards.
        using (var blocker = store.BeginWork(job.Fingerprint))
        {
            blocker.Store.RequireCurrent(job);
            store.Catalog<CaseCatalog, bool>("projects", c =>
            {
                if (c.Projects.Any(p => p.Id != projectId && p.Documents.Contains(job.Fingerprint)))
                    throw new InvalidOperationException("此文件已屬於其他案件，請先確認案件，避免混用。");
                var project = c.Projects.Single(p => p.Id == projectId);
                project.Documents.Add(job.Fingerprint);
                project.SourcePaths[job.Fingerprint] = job.Source;
                return true;
            }, out _, false, false);
            job.ProjectId = projectId;
            job.Reversible = true;
            blocker.Store.Save(job);
        }
    }

    /// <summary>Removes a document from a case; its source file and review record stay.</summary>
    public void Detach(string projectId, string hash)
    {
        // Removes the path, any working-selection membership and the document itself. The Remove
        // result is discarded, so an unknown hash changes nothing, while an unknown case still
        // throws from Single.
        store.Catalog<CaseCatalog, bool>("projects", c =>
        {
            var project = c.Projects.Single(p => p.Id == projectId);
            project.SourcePaths.Remove(hash);
            project.WorkingSelection?.Remove(hash);
            return project.Documents.Remove(hash);
        }, out _, false, false);
        using var blocker = store.BeginWork(hash);
        // The job record is cleared only if it still points at this case, so a job already
        // assigned elsewhere keeps its ProjectId.
        if (blocker.Store.Load(hash) is { } job && job.ProjectId == projectId) { job.ProjectId = null; blocker.Store.Save(job); }
    }

    public async Task<FolderImportReport> ImportFolder(
        string projectId, string folder, int limit = 10000,
        Action<int>? progress = null, CancellationToken token = default)
    {
        // An unknown case fails here, before the potentially long folder scan starts.
        if (!List().Any(p => p.Id == projectId)) throw new InvalidDataException("找不到案件。");
        // Hashing every file is potentially long-running, but the project/catalog lock
        // must not be held while user-selected files are read.  Fingerprint outside the
        // store transaction, then revalidate and publish inside one short catalog write.
        var report = await FolderDiscovery.Scan(folder, [store.Root], limit, progress, token);
        // Job history keyed by fingerprint. It is used for exported-output detection and as a
        // fallback source path for documents already in the case.
        var history = store.History().ToDictionary(job => job.Fingerprint);
        var outputs = history.Values.Select(job => job.LastOutputHash).OfType<string>().ToHashSet();
        token.ThrowIfCancellationRequested();
        store.Catalog<CaseCatalog, FolderImportReport>("projects", c =>
        {
            var project = c.Projects.Single(p => p.Id == projectId);
            var seenInFolder = new HashSet<string>();
            // Each ready entry takes the first status that applies, in this order: changed,
            // generated, conflict with another case, duplicate within the folder, existing or
            // extension conflict, added. Entries not marked ready keep the status the scan gave
            // them.
            for (var idx = 0; idx < report.Entries.Count; idx++)
            {
                token.ThrowIfCancellationRequested();
                var e = report.Entries[idx];
                if (e.Status != "ready") continue;
                var hash = e.Fingerprint!;
                // Unchanged re-checks the file after scanning, so a file edited since it was
                // fingerprinted is reported rather than added.
                if (!FolderDiscovery.Unchanged(e))
                    e = e with { Status = "changed", Detail = "檔案已變動，請重新更新資料夾。" };
                else if (outputs.Contains(hash))
                    e = e with { Status = "generated", Detail = "內容符合已保存的輸出副本，未加入原件清單。" };
                else if (c.Projects.Any(p => p.Id != projectId && p.Documents.Contains(hash)))
                    e = e with { Status = "conflict", Detail = "同一內容已屬於其他案件，未變更歸屬。" };
                else if (!seenInFolder.Add(hash))
                    // Several names can refer to the exact same bytes. The catalog is by
                    // file content, so the first name is enough to keep one copy in scope.
                    e = e with { Status = "duplicate", Detail = "資料夾內已有相同內容，只保留一筆文件。" };
                else if (project.Documents.Contains(hash))
                {
                    // The known path comes from the case first and from the job history second.
                    var path = project.SourcePaths.GetValueOrDefault(hash) ?? history.GetValueOrDefault(hash)?.Source;
                    // Extensions are compared through ExtensionKey, so an existing a.jpg and a new
                    // b.JPEG match. The same bytes named x.pdf and y.png are reported as a
                    // conflict.
                    if (path != null && ExtensionKey(path) != ExtensionKey(e.Source))
                        e = e with { Status = "conflict", Detail = "內容相同但副檔名不同，請保留原格式。" };
                    else
                    {
                        // A preserved job outranks a settings-only scope row. Refresh the
                        // placeholder/missing path, but keep the existing processing record.
                        if (path is null || !File.Exists(path)) project.SourcePaths[hash] = e.Source;
                        e = e with { Status = "existing", Detail = "沿用既有處理紀錄，不重設遮蔽、刪頁或復原步驟。" };
                    }
                }
                else
                {
                    project.Documents.Add(hash);
                    project.SourcePaths[hash] = e.Source;
                    e = e with { Status = "added" };
                }
                // Entries are records replaced in place, so the returned report carries each
                // file's final status.
                report.Entries[idx] = e;
            }
            // A cancellation raised here leaves the callback before the folder and the report are
            // recorded.
            token.ThrowIfCancellationRequested();
            // Each folder root is recorded once per case, while the latest report replaces the
            // previous one.
            if (!project.Folders.Contains(report.Root)) project.Folders.Add(report.Root);
            project.LastFolderImport = report;
            return report;
        }, out var v, false, false);
        return v;
    }

    /// <summary>
    /// Returns the first case listing the fingerprint, or null when no case does.
    /// </summary>
    public string? Owner(string hash) => Snapshot().FirstOrDefault(p => p.Documents.Contains(hash))?.Id;

    /// <summary>
    /// Returns the identity used to mask one appearance; only masks with a null IdentityState and
    /// non-empty text qualify. Jobs outside a case get a job-local identity. Jobs in a case resolve
    /// against the case's shared identity list, which may gain an alias or a new identity.
    /// </summary>
    public Identity Resolve(Job job, Mask mask)
    {
        if (mask.IdentityState != null)
            throw new InvalidOperationException("此人物尚未指定或已解除對應，不能自動建立可逆代號。");
        if (string.IsNullOrEmpty(mask.Text))
            throw new InvalidDataException("此遮蔽沒有原文，不能建立可逆代號。");
        if (job.ProjectId is null)
        {
            // Use the exact same review/export key as the bulk allocator. Grouping and
            // raw per-appearance spellings must remain separate coreference decisions.
            var key = Review.Key(mask);
            string? token = null;
            if (job.ReadableScope is { } scope)
            {
                // The cache is rebuilt on a scope change, an empty cache, or a missing key.
                // Otherwise tokens from the earlier batch allocation are reused.
                if (readableScope != scope || readableCache is null || !readableCache.ContainsKey(key))
                {
                    // The request covers every group that has a canonical value and whose
                    // occurrences are all unassigned. Tokens are therefore allocated together,
                    // against the full page text, rather than one at a time.
                    var requests = Review.Groups(job)
                        .Where(g => !string.IsNullOrEmpty(g.Canonical) &&
                            g.Occurrences.All(o => o.Mask.IdentityState == null))
                        .Select(g => new ReadableRequest(g.Key, g.Kind, g.Canonical)).ToList();
                    // The current mask's key is appended if its group did not qualify, so the
                    // readableCache[key] lookup below finds an entry.
                    if (!requests.Any(r => r.Id == key)) requests.Add(new(key, mask.Kind, Review.Canonical(job, mask)));
                    readableCache = new ReadableTokenStore(store).ResolveMany(
                        scope, requests, job.Pages.SelectMany(p => p.Lines ?? []).Select(l => l.Text),
                        job.RetainNameEnding ?? true);
                    readableScope = scope;
                }
                var readable = readableCache[key];
                // A cached entry whose original or kind no longer matches the mask means the
                // preview is stale.
                if (readable.Original != Review.Canonical(job, mask) || readable.Kind != mask.Kind)
                    throw new InvalidDataException("人物對照變動，請重新載入預覽。");
                token = readable.Token;
            }

            // Without a readable scope, the token falls back to a recovery token derived from the
            // job fingerprint and the key. The aliases are the group's values, or just this text.
            return new Identity(
                mask.Identity ?? key, mask.Kind, Review.Canonical(job, mask),
                token ?? RecoveryTokens.Make(job.Fingerprint, key),
                Review.Groups(job).FirstOrDefault(g => g.Key == key)?.Values.ToList() ?? [mask.Text]);
        }
        store.Catalog<CaseCatalog, Identity>("projects", c =>
        {
            var project = c.Projects.Single(p => p.Id == job.ProjectId);
            // Resolving also registers the job's document in the case.
            project.Documents.Add(job.Fingerprint);
            if (mask.Identity != null)
            {
                // An explicit identity must exist and must already list this exact text as an
                // alias. It is not extended here.
                var exact = project.Identities.SingleOrDefault(i => i.Id == mask.Identity) ??
                    throw new InvalidDataException("案件人物對應已遺失。");
                if (!exact.Aliases.Contains(mask.Text))
                    throw new InvalidDataException("原文不屬於指定人物，請先加入別名。");
                return exact;
            }
            // Matching tries exact aliases first, then the same ProjectValueKey. If no identity
            // lists the text but one alias shares its value key, that identity is used and the
            // text is added to its aliases.
            var sameOriginal = project.Identities
                .Where(i => i.Kind == mask.Kind && i.Aliases.Contains(mask.Text)).ToArray();
            var valueKey = EntitySemantics.ProjectValueKey(mask.Text, mask.Kind);
            var sameMeaning = sameOriginal.Length > 0 ? sameOriginal : project.Identities
                .Where(i => i.Kind == mask.Kind && i.Aliases.Any(a =>
                    EntitySemantics.ProjectValueKey(a, mask.Kind) == valueKey)).ToArray();
            // Two or more candidates are ambiguous, so the export stops instead of picking one.
            if (sameMeaning.Length > 1)
                throw new InvalidOperationException($"「{mask.Text}」有同名對象，請先指定人物再匯出。");
            if (sameMeaning.Length == 1)
            {
                if (!sameMeaning[0].Aliases.Contains(mask.Text))
                    sameMeaning[0].Aliases.Add(mask.Text);
                return sameMeaning[0];
            }
            // No match creates a new identity with a freshly allocated token.
            var identity = new Identity(
                Guid.NewGuid().ToString(), mask.Kind, mask.Text,
                NextToken(project, mask.Kind, mask.Text), [mask.Text]);
            project.Identities.Add(identity);
            return identity;
        }, out var v, false, false);
        return v;
    }

    static string NextToken(CaseProject project, string kind, string original)
    {
        // Readable cases allocate through ReadableIdentities with all existing tokens and aliases.
        // Otherwise tokens come from the case namespace and a counter starting at the identity
        // count plus one, stepping until the token is unused. With 3 identities it tries 4, then 5
        // if that token already exists.
        if (project.ReadableAliases == true)
            return ReadableIdentities.Allocate(kind, original,
                project.Identities.Select(i => i.Token), project.Identities.SelectMany(i => i.Aliases),
                project.RetainNameEnding ?? true);
        var index = project.Identities.Count + 1;
        string token;
        do token = RecoveryTokens.Make(project.Namespace, index++.ToString(System.Globalization.CultureInfo.InvariantCulture));
        while (project.Identities.Any(i => i.Token == token));
        return token;
    }

    public Identity AddIdentity(
        string projectId, string kind, string original, string? expectedSignature = null,
        string? sourceFingerprint = null)
        => BindChoice(projectId, kind, original, null, [original], expectedSignature, sourceFingerprint);

    // Preview identities are suggestions until the operator saves exactly the choice
    // shown on screen.  Go through the project catalog, but do not let concurrent
    // project edits change the exact binding between the scanned Job and its entity.
    public Identity BindChoice(
        string projectId, string kind, string original, string? identityId,
        IReadOnlyList<string> aliases, string? expectedSignature, string? sourceFingerprint)
    {
        // Blank originals or aliases are rejected before the catalog is touched.
        if (string.IsNullOrWhiteSpace(original) || aliases.Any(string.IsNullOrWhiteSpace))
            throw new InvalidDataException("原文及別名不可空白。");
        store.Catalog<CaseCatalog, Identity>("projects", catalog =>
        {
            var project = catalog.Projects.Single(p => p.Id == projectId);
            // Both guards are optional. expectedSignature pins the whole case bundle, while
            // sourceFingerprint only requires the document to still belong to the case; either
            // failure raises IOException.
            if (expectedSignature != null && BundleSignature(project) != expectedSignature ||
                sourceFingerprint is not null && !project.Documents.Contains(sourceFingerprint))
                throw new IOException("案件人物清單或文件歸屬已變更，請重新載入。");
            Identity target;
            // Without identityId a new identity is created. Otherwise the id must match an
            // existing identity of the same kind.
            if (identityId is null)
            {
                target = new Identity(
                    Guid.NewGuid().ToString(), kind, original,
                    NextToken(project, kind, original), [original]);
                project.Identities.Add(target);
            }
            else target = project.Identities.SingleOrDefault(i => i.Id == identityId && i.Kind == kind) ??
                    throw new InvalidDataException("指定人物不屬於此案件。");
            // Aliases are appended without duplicates, so repeating a call adds nothing new.
            foreach (var alias in aliases)
                if (!target.Aliases.Contains(alias)) target.Aliases.Add(alias);
            return target;
        }, out var v, false, false);
        return v;
    }

    /// <summary>
    /// Assigns a role to a listed person, either on the case identity or locally on the job.
    /// </summary>
    public void SetListedRole(Job job, IdentityListRow row, string role)
    {
        IdentityRole.Validate(role);
        using (var blocker = store.BeginWork(job.Fingerprint))
        {
            blocker.Store.RequireCurrent(job);
            // The row must still match a name group in the current job. The mask of that group's
            // first occurrence decides which path applies.
            var mask = Review.Groups(job).SingleOrDefault(g => g.Key == row.Key && g.Kind == "name")?
                .Occurrences[0].Mask ?? throw new InvalidDataException("找不到選取的人物，請重新開啟轉換清單。");
            // Case jobs with an unassigned mask update the case identity instead. The row's
            // displayed role is passed along so that a concurrent change is detected.
            if (job.ProjectId is not null && mask.IdentityState == null)
            {
                if (row.ProjectPersonId is null)
                    throw new InvalidDataException("請先在案件確認同名人物的對應。");
                UpdateRole(job.ProjectId, row.ProjectPersonId, role,
                    (job.Fingerprint, mask, row.Role));
                return;
            }
            // The local path refuses a row that names a case person, and a row whose displayed
            // role differs from the stored one (an absent role counts as empty).
            if (row.ProjectPersonId is not null ||
                (job.GroupRoles?.GetValueOrDefault(row.Key) ?? "") != row.Role)
                throw new IOException("人物對應或角色已變更，請核對最新清單後再指定。");
            // Mutate a copy and save before publishing JobStore's owned instance.
            var revised = Json.Decode<Job>(Json.Encode(job))!;
            revised.GroupRoles ??= [];
            // An empty role removes the entry instead of storing an empty string.
            if (role.Length == 0) revised.GroupRoles.Remove(row.Key);
            else revised.GroupRoles[row.Key] = role;
            blocker.Store.Save(revised);
            // The new roles, timestamp and revision are copied back to the caller's job only after
            // Save returns, so a Save that throws leaves the caller's job unchanged.
            job.GroupRoles = revised.GroupRoles;
            job.UpdatedAt = revised.UpdatedAt;
            job.Revision = revised.Revision;
        }
    }

    public void SetRole(string projectId, string identityId, string role)
        => UpdateRole(projectId, identityId, role, null);

    /// <summary>
    /// Sets a name identity's role, or clears it when the role is empty. With a selection, it first
    /// recomputes which identity owns the mask's text. It then requires exactly one, equal to
    /// identityId, with the document still in the case and the role still as expected.
    /// </summary>
    void UpdateRole(
        string projectId, string identityId, string role,
        (string Fingerprint, Mask Mask, string Expected)? selection)
    {
        IdentityRole.Validate(role);
        store.Catalog<CaseCatalog, bool>("projects", c =>
        {
            var p = c.Projects.Single(p => p.Id == projectId);
            var i = p.Identities.FindIndex(i => i.Id == identityId && i.Kind == "name");
            if (i < 0) throw new InvalidDataException("人物不屬於此案件。");
            if (selection is { } sel)
            {
                var state = p.Identities.Where(x => x.Kind == "name" &&
                    x.Aliases.Contains(sel.Mask.Text) &&
                    (sel.Mask.Identity == null || x.Id == sel.Mask.Identity)).ToArray();
                if (!p.Documents.Contains(sel.Fingerprint) || state.Length != 1 ||
                    state[0].Id != identityId || (state[0].Role ?? "") != sel.Expected)
                    throw new IOException("人物對應或角色已變更，請核對最新清單後再指定。");
            }
            // Identities are records, so the list entry is replaced with a modified copy.
            p.Identities[i] = p.Identities[i] with { Role = role.Length == 0 ? null : role };
            return true;
        }, out _, false, false);
    }

    /// <summary>
    /// Adds an alias without duplicates. The identity's kind is not checked, and Single throws for
    /// an unknown case or identity.
    /// </summary>
    public void AddAlias(string projectId, string identity, string alias)
    {
        if (string.IsNullOrWhiteSpace(alias)) throw new InvalidDataException("別名不可空白。");
        store.Catalog<CaseCatalog, bool>("projects", c =>
        {
            var p = c.Projects.Single(p => p.Id == projectId); var i = p.Identities.Single(i => i.Id == identity);
            if (!i.Aliases.Contains(alias)) i.Aliases.Add(alias);
            return true;
        }, out _, false, false);
    }

    // The catalog signature covers the project fields reflected in exact masks, not the
    // job-local CompleteReview marker. Batch uses this to avoid publishing stale review
    // text after a gap outside the current range has been marked complete.
    public static string BundleSignature(CaseProject project)
    {
        // Documents and source paths are sorted ordinally, but identities are encoded in stored
        // list order, the same order IndexDisplay counts on.
        var stable = project.SourcePaths.OrderBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => new[] { p.Key, p.Value }).ToArray();
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(Json.Encode(new
        {
            id = project.Id, ns = project.Namespace,
            readable = project.ReadableAliases, retainEnding = project.RetainNameEnding,
            docs = project.Documents.Order(StringComparer.Ordinal).ToArray(),
            sources = stable,
            identities = project.Identities
        }))));
    }

    // Include only text-review state. Export completion and other job edits would make
    // a cached copy stale even though the candidate page text is unchanged.
    public static string ReviewSignature(Job job) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(Json.Encode<object>(
        job.ReadableScope == null ? job.ReversibleOutput.HasValue
                ? new { job.Pages, job.ProjectId, job.Reversible, job.ReversibleOutput }
                : (object)new { job.Pages, job.ProjectId, job.Reversible }
            : new
            {
                job.Pages, job.ProjectId, job.Reversible, job.ReversibleOutput,
                job.ReadableScope, job.RetainNameEnding
            }))));

    // Derived display only. The stored mask and reversible token use the one-based
    // project identity order; keep the two facts in separate properties. ①–⑳ are the
    // only retained composed-format markers—names do not add a language/company suffix.
    public static string IndexDisplay(CaseProject project, Identity person)
    {
        // The ordinal is the one-based position among name identities only, so the third name
        // identity gets 3 even if identities of other kinds come before it. The token then picks
        // the masking style.
        var ordinal = project.Identities.Where(i => i.Kind == "name").Select(i => i.Id).ToList()
            .IndexOf(person.Id) + 1;
        return ReadableIdentities.Contains(person.Token) ? MaskedName(person.Original, ordinal)
            : LegacyMaskedName(person.Original, ordinal);
    }

    public static string MaskedName(string original, int ordinal)
    {
        // Splits the name into text elements, so surrogate pairs and combining marks count as one
        // character.
        var characters = new List<string>();
        var enumerator = System.Globalization.StringInfo.GetTextElementEnumerator(original);
        while (enumerator.MoveNext()) characters.Add(enumerator.GetTextElement());
        // Compound surnames apply only with more than two elements: 諸葛亮 keeps 諸葛, while 歐陽 on its
        // own keeps just 歐.
        var surnameLength = characters.Count > 2 && CompoundSurnames.Contains(string.Concat(characters.Take(2))) ? 2 : 1;
        // At least one ○ is written. For example, 王 gives 王○, and 王小明 with ordinal 2 gives 王○○②.
        return string.Concat(characters.Take(surnameLength)) + new string('○', Math.Max(1, characters.Count - surnameLength)) + PersonSuffix(ordinal);
    }

    /// <summary>
    /// The older style keeps the first text element followed by a fixed ＯＯ, whatever the name's
    /// length.
    /// </summary>
    public static string LegacyMaskedName(string original, int ordinal)
        => System.Globalization.StringInfo.GetNextTextElement(original) + "ＯＯ" + PersonSuffix(ordinal);

    /// <summary>
    /// Ordinals 1 to 20 map to the circled digits ① (U+2460) through ⑳. Larger ordinals use
    /// brackets, e.g. 〔21〕.
    /// </summary>
    static string PersonSuffix(int ordinal)
        => ordinal <= 20 ? char.ConvertFromUtf32(0x245F + ordinal) : $"〔{ordinal}〕";
    /// <summary>
    /// Lower-cases the extension and treats .jpg and .jpeg as the same, for the same-content
    /// extension check.
    /// </summary>
    internal static string ExtensionKey(string path) => Path.GetExtension(path).ToLowerInvariant() is ".jpg" ? ".jpeg" : Path.GetExtension(path).ToLowerInvariant();
}
