/*
 * Reads and changes how name groups on a copied-in PDF page are bound to people of the document's
 * case project. Options and Apply both fingerprint the file, open a work scope on the local store,
 * load the page arrangement plan, find the copied page and resolve the target project. Apply then
 * builds one decision and saves the updated plan against the caller's revision. Before returning
 * or saving, both re-run RequireCurrent, so a change made meanwhile to the file, the arrangement
 * or the target context raises IOException instead of being overwritten. ValidateBindings lets
 * callers re-check stored project decisions against current identities.
 */
namespace JalriZa.Engine;

using JalriZa.Core;

public static class CopiedIdentityWorkflow
{
    /// <summary>
    /// A token listed in ReadableIdentities is shown as is. Otherwise Original is masked with a
    /// 1-based position among the project's name identities in list order, e.g. the third name gets
    /// 3. A person not found there gets IndexOf -1, so 0.
    /// </summary>
    public static string Display(CaseProject project, Identity person)
        => ReadableIdentities.Contains(person.Token)
            ? person.Token
            : Projects.LegacyMaskedName(person.Original,
                project.Identities.Where(i => i.Kind == "name").Select(i => i.Id).ToList().IndexOf(person.Id) + 1);

    /// <summary>
    /// A null id means no project. An id that matches no project throws, so a removed project is
    /// told apart from none, and SingleOrDefault also throws on duplicate ids.
    /// </summary>
    static CaseProject? Project(LocalStore store, string? id) => id is null ? null
        : new Projects(store).Snapshot().SingleOrDefault(p => p.Id == id)
          ?? throw new InvalidDataException("案件已不存在，請重新載入。");

    public static void ValidateBindings(CopiedPage copy, CaseProject? project)
        => ValidateBindings(copy.IdentityDecisions, project);

    /// <summary>
    /// Only decisions in state "project" are checked, and null counts as none. Display depends on
    /// list position, so reordering or removing earlier names also invalidates a binding.
    /// </summary>
    public static void ValidateBindings(CopiedIdentityDecision[]? decisions, CaseProject? project)
    {
        foreach (var decision in decisions ?? Array.Empty<CopiedIdentityDecision>())
        {
            if (decision.State != "project") continue;
            if (project is null || decision.TargetProjectId != project.Id)
                throw new InvalidDataException("貼入頁人物不屬於目前案件。");
            var current = project.Identities.SingleOrDefault(i => i.Id == decision.PersonId && i.Kind == "name");
            if (current is null || decision.Token != current.Token
                || decision.Original != current.Original
                || decision.Display != Display(project, current))
                throw new InvalidDataException("貼入頁人物對應已變更，請重新指定。");
        }
    }

    /// <summary>
    /// The revision is checked first, so a stale caller fails before the page lookup. Only pages
    /// with a non-null Copied match, which is why callers can use Copied! on the result.
    /// </summary>
    static PdfPageArrangementItem Page(PageArrangementState state, int page, int revision)
    {
        if (state.Revision != revision) throw new IOException("頁面安排已變更，請重新載入人物清單。");
        return state.Plan.Pages.SingleOrDefault(p => p.SourcePage == page && p.Copied is not null)
               ?? throw new InvalidDataException("請選擇貼入頁面。");
    }

    /// <summary>
    /// Checks only the extension, ignoring case; the content is not inspected here.
    /// </summary>
    static void Source(string source)
    {
        if (!Path.GetExtension(source).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("請選擇PDF文件。");
    }

    /// <summary>
    /// Recomputes the fingerprint from disk, reloads the stored arrangement and compares its JSON
    /// with the state in hand, and compares the second item of the target context. Any difference
    /// in any of the three throws.
    /// </summary>
    static async Task RequireCurrent(string source, string fingerprint,
        PageArrangementStore plans, PageArrangementState state, LocalStore store, string context, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (await LocalStore.Fingerprint(source, token) != fingerprint
            || Json.Encode(plans.Load(fingerprint, state.Plan.PageCount)) != Json.Encode(state)
            || CopiedPageAssets.TargetContext(store, fingerprint).Item2 != context)
            throw new IOException("文件、頁面安排或案件人物已變更，請重新載入。");
    }

    public static async Task<CopiedIdentityOptions> Options(
        string source, int page, int revision, CancellationToken token = default)
    {
        Source(source);
        var store = new LocalStore();
        var fingerprint = await LocalStore.Fingerprint(source, token);
        using var work = store.BeginWork(fingerprint);
        var plans = new PageArrangementStore(work.Store);
        var loaded = plans.Load(fingerprint, Pdfium.Info(source).Pages);
        var copy = Page(loaded, page, revision).Copied!;
        var context = CopiedPageAssets.TargetContext(work.Store, fingerprint);
        var project = Project(work.Store, context.ProjectId);
        var assets = new CopiedPageAssets(loaded.Plan, work.Store);
        var transfer = assets.Load(copy, token).Snapshot;
        // A person is preselected only for undecided or pending groups, and only when the transfer
        // snapshot came from this same project.
        var groups = CopiedIdentityEditing.Groups(copy).Select(group =>
        {
            string? selected = null;
            if ((group.Decision is null || group.Decision.State == "pending")
                && project is not null && transfer.ProjectId == project.Id)
            {
                var masks = transfer.Masks.Where(m => CopiedIdentityEditing.GroupKey(m) == group.GroupKey).ToArray();
                // Distinct keeps null, so masks mixing one id with unbound masks give two entries
                // and no preselection.
                string[] ids = masks.Select(m => m.ProjectPersonId).Distinct().ToArray();
                if (ids.Length == 1 && ids[0] is not null)
                {
                    var person = project.Identities.SingleOrDefault(p => p.Id == ids[0] && p.Kind == "name");
                    // Every mask's replacement must still equal the person's current Display; a
                    // shifted mask index blocks the suggestion.
                    if (person is not null && masks.All(m => m.Replacement == Display(project, person)))
                        selected = person.Id;
                }
            }
            return new CopiedIdentityOptionGroup(
                group.GroupKey, group.Values, group.MaskIDs, group.Decision, selected);
        }).ToArray();
        CopiedIdentityPerson[] people = project?.Identities.Where(i => i.Kind == "name").Select(i =>
            new CopiedIdentityPerson(i.Id, i.Original, Display(project, i), i.Role ?? "")).ToArray()
            ?? Array.Empty<CopiedIdentityPerson>();
        // Validation runs after all reads, so the options returned were consistent at the end of
        // the read.
        assets.ValidateCurrent(token);
        await RequireCurrent(source, fingerprint, plans, loaded, work.Store, context.Item2, token);
        // The bundle signature goes back to the caller, who must echo it in Apply as
        // ExpectedProjectSignature.
        return new CopiedIdentityOptions(groups, people, project?.Id, project?.Name,
            project is null ? null : Projects.BundleSignature(project));
    }

    public static async Task<PageArrangementState> Apply(
        string source, int page, int revision, CopiedIdentityChange change, CancellationToken token = default)
    {
        Source(source);
        // PersonId is allowed only for bind, and role requires a Role value.
        if (!new[] { "bind", "detach", "create", "role" }.Contains(change.Action)
            || (change.Action != "bind" && change.PersonId is not null)
            || (change.Action == "role" && change.Role is null))
            throw new InvalidDataException("人物操作無效。");
        var store = new LocalStore();
        var fingerprint = await LocalStore.Fingerprint(source, token);
        using var work = store.BeginWork(fingerprint);
        var plans = new PageArrangementStore(work.Store);
        var loaded = plans.Load(fingerprint, Pdfium.Info(source).Pages);
        var copy = Page(loaded, page, revision).Copied!;
        var context = CopiedPageAssets.TargetContext(work.Store, fingerprint);
        var project = Project(work.Store, context.ProjectId);
        // Both sides are null when no project is targeted, so that case passes only if the caller
        // also sent null.
        if (change.ExpectedProjectSignature != (project is null ? null : Projects.BundleSignature(project)))
            throw new IOException("案件人物清單已變更，請重新載入後再指定。");
        var assets = new CopiedPageAssets(loaded.Plan, work.Store);
        assets.ValidateCurrent(token);
        var group = CopiedIdentityEditing.Groups(copy).SingleOrDefault(g => g.GroupKey == change.GroupKey)
                    ?? throw new InvalidDataException("人物群組已不存在。");
        if ((change.Action is "bind" or "create") && project is null)
            throw new InvalidOperationException("請先將文件加入案件，再指定案件人物。");
        Identity? person = null;
        if (change.Action == "bind")
        {
            person = project!.Identities.SingleOrDefault(p => p.Id == change.PersonId && p.Kind == "name")
                     ?? throw new InvalidDataException("人物不屬於目前案件。");
        }
        // Precedence is: the explicit Role, then the group's existing decision role. After that,
        // bind uses the person's role or "", create uses "", and the other actions use the group's
        // role.
        string role = change.Role ?? group.Decision?.Role ?? (change.Action == "bind" ? person?.Role ?? "" :
            change.Action == "create" ? "" : group.Role);
        IdentityRole.Validate(role);
        await RequireCurrent(source, fingerprint, plans, loaded, work.Store, context.Item2, token);
        // Set once AddIdentity has written the new person. That write is not undone, so any later
        // failure must be reported differently.
        bool createdCommitted = false;
        try
        {
            if (change.Action == "create")
            {
                token.ThrowIfCancellationRequested();
                person = new Projects(work.Store).AddIdentity(project!.Id, "name", group.Values[0], change.ExpectedProjectSignature, fingerprint);
                createdCommitted = true;
                // The JSON round trip gives a separate copy with the new person appended. The
                // reloaded project must have exactly that copy's signature, otherwise another
                // change slipped in.
                var expected = Json.Decode<CaseProject>(Json.Encode(project));
                expected.Identities.Add(person);
                project = Project(work.Store, context.ProjectId);
                context = CopiedPageAssets.TargetContext(work.Store, fingerprint);
                if (project is null || context.ProjectId != expected.Id
                    || Projects.BundleSignature(project) != Projects.BundleSignature(expected))
                    throw new IOException("新增人物期間案件另有變更，請重新載入。");
            }
            // The role action keeps an existing decision with only its role replaced; without one,
            // it records a pending decision carrying the role.
            var decision = change.Action switch
            {
                "bind" or "create" => new CopiedIdentityDecision(
                    group.GroupKey, "project", role, project!.Id, person!.Id, person.Token, person.Original,
                    Display(project, person)),
                "detach" => new CopiedIdentityDecision(group.GroupKey, "detached", role, null, null, null, null, null),
                _ => group.Decision is null
                    ? new CopiedIdentityDecision(group.GroupKey, "pending", role, null, null, null, null, null)
                    : group.Decision with { Role = role }
            };
            var updated = CopiedIdentityEditing.ApplyDecision(loaded.Plan, page, decision);
            // The updated plan's assets are validated before the final freshness check and save.
            new CopiedPageAssets(updated, work.Store).ValidateCurrent(token);
            await RequireCurrent(source, fingerprint, plans, loaded, work.Store, context.Item2, token);
            // Save receives the caller's revision and the work lease, so a concurrent save
            // conflicts there.
            return await plans.Save(source, updated, revision, token, work.Lease);
        }
        catch (Exception e) when (createdCommitted)
        {
            // Wraps every failure after creation, telling the user that the person stays in the
            // project while the page mapping was not saved.
            throw new InvalidOperationException("新人物已保存在案件中，但此頁人物對應未儲存。請重新載入並選取該人物；未引用人物與代號會保留。", e);
        }
    }
}
