/*
 * Builds a new review Job from per-page snapshots copied from an earlier job, replaying their
 * masks, issues and text lines into fresh page states. Prepare first requires the snapshots to
 * form one complete, ordered set for a single source fingerprint and case project. It then walks
 * the pages in order while sharing document-wide tables: mask ids, issue ids, a group table keyed
 * by entity, and a name alias table. Any inconsistency throws InvalidDataException instead of
 * being repaired.
 */
using JalriZa.Core;

namespace JalriZa.Engine;

public static class InheritedDocumentReview
{
    public static Job Prepare(string source, PageTransferSnapshot[] pages,
        Settings settings, CaseProject? project = null,
        CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        settings.Validate();
        // Snapshot i must report SourcePage i, and every SourcePageCount must equal the array
        // length. So three pages need indices 0, 1, 2 and count 3, and a gap, reorder or null
        // fails. ProjectId must equal project?.Id, so with no project every snapshot needs a null
        // ProjectId.
        if (!Path.GetExtension(source).Equals(".pdf", StringComparison.OrdinalIgnoreCase) ||
            pages.Length == 0 || pages[0] == null ||
            pages.Length != pages[0].SourcePageCount || pages.Where((p, i) =>
                p == null || p.SourcePage != i || p.SourcePageCount != pages.Length ||
                p.SourceFingerprint != pages[0].SourceFingerprint ||
                p.ProjectId != project?.Id).Any())
            throw new InvalidDataException("新工作頁面必須完整、連續且屬於同一文件與案件。");
        // Identity ids must be unique so that the later person lookup by id resolves to at most
        // one entry.
        if (project != null && project.Identities.Select(p => p.Id).Distinct().Count() !=
            project.Identities.Count)
            throw new InvalidDataException("案件人物識別重複。");
        var fingerprint = pages[0].SourceFingerprint;
        // The copied settings lose AllowedOrganizations, ReadableScope gets a fresh GUID on every
        // call, and RetainNameEnding falls back to true when unset.
        var result = new Job
        {
            Version = 4,
            Fingerprint = fingerprint,
            Source = Path.GetFullPath(source),
            Sources = [Path.GetFullPath(source)],
            Configuration = settings.Signature,
            AnalysisSettings = settings with
            {
                AllowedOrganizations = null,
            },
            PublicOrganizations = [],
            ProjectId = project?.Id,
            Reversible = settings.RecoveryDefault,
            ReadableScope = Guid.NewGuid().ToString("D"),
            RetainNameEnding = settings.RetainNameEnding ?? true,
            GroupRoles = []
        };
        // Mask and issue ids are tracked across all pages, so an id reused on another page is
        // rejected like one repeated on the same page.
        var masks = new HashSet<string>(StringComparer.Ordinal);
        var issues = new HashSet<string>(StringComparer.Ordinal);
        // 同一群組沿用整份文件決策；每筆仍完整查核格式、顯示與原文。
        var groups = new Dictionary<string, (string Kind, string? PersonId,
            string? State, string Alias, string Role, string Original)>(StringComparer.Ordinal);
        var aliases = new Dictionary<string, (string Group, string? PersonId)>(StringComparer.Ordinal);
        foreach (var copied in pages)
        {
            token.ThrowIfCancellationRequested();
            copied.RequireTargetProject(project?.Id);
            CopiedIdentityWorkflow.ValidateBindings(copied.IdentityDecisions, project);
            var replayed = new List<Mask>();
            foreach (var m in copied.Masks)
            {
            token.ThrowIfCancellationRequested();
            // Mask ids must be hyphenated GUIDs and unique. EntityId, or the mask id when it is
            // null, must also parse, because it forms the group key.
            if (!Guid.TryParseExact(m.Id, "D", out _) || !masks.Add(m.Id) ||
                !Guid.TryParseExact(m.EntityId ?? m.Id, "D", out _))
                    throw new InvalidDataException("新工作必須先重映全部遮蔽與人物識別。");
            var group = $"group:{m.EntityId ?? m.Id}";
            // SingleOrDefault throws when two decisions share the mask's group key, so each group
            // carries at most one decision.
            var decision = copied.IdentityDecisions?.SingleOrDefault(
                d => d.GroupKey == CopiedIdentityEditing.GroupKey(m));
            var role = decision?.Role ?? m.Role ?? "";
            IdentityRole.Validate(role);
            // A decision overrides the mask's own link: state "project" takes the decision's
            // PersonId and any other state drops it. Without a decision, ProjectPersonId is kept.
            var personId = decision == null ? m.ProjectPersonId :
                decision.State == "project" ? decision.PersonId : null;
            string? rejected = decision?.State is "pending" or "detached"
                ? decision.State : null;
            // The person must match the id and the mask kind, and must list the mask's original
            // text (null treated as empty) among its aliases.
            var person = personId == null ? null : project?.Identities.SingleOrDefault(
                p => p.Id == personId && p.Kind == m.Kind &&
                p.Aliases.Contains(m.OriginalText ?? ""));
            if (personId != null && person == null)
                throw new InvalidDataException("來源人物已失效或原文不屬於目前案件人物。");
            if (person != null && m.Kind == "name" &&
                m.Replacement != CopiedIdentityWorkflow.Display(project, person))
                throw new InvalidDataException("來源顯示與案件人物不符，請先核對。");
            var stored = groups.GetValueOrDefault(group);
            // Canonical text prefers the person's Original, then the value already stored for the
            // group, then the mask's text. A new group yields a default tuple whose Original is
            // null.
            var original = person?.Original ?? stored.Original ?? m.OriginalText ?? "";
            var current = (m.Kind, personId, rejected, m.Replacement, role, original);
            // Every later mask in a group must match the first exactly; two masks of one entity
            // with replacements "A" and "B" throw here.
            if (groups.TryGetValue(group, out var old) && (
                old.Kind != current.Kind || old.PersonId != current.personId ||
                old.State != current.rejected ||
                old.Alias != current.Replacement || old.Role != current.role ||
                old.Original != current.original))
                throw new InvalidDataException("同一人物的類型、代號、角色或對應不一致。");
            groups[group] = current;
            if (m.Kind == "name" && !string.IsNullOrEmpty(m.Replacement))
            {
                // A replacement already owned by another group is allowed only when both resolve
                // to the same non-null person, so person-less masks always collide. The latest
                // group becomes the owner.
                if (aliases.TryGetValue(m.Replacement, out var owner) && owner.Group != group &&
                    (personId == null || owner.PersonId != personId))
                    throw new InvalidDataException("不同人物使用相同代號，請先在來源確認。");
                aliases[m.Replacement] = (group, personId);
            }
            // 手動標記沒有人物群組，保留時不得自動套用既有單一群組角色。
            if (role.Length > 0 && m.Kind != "manual") result.GroupRoles[group] = role;
            // Manual masks get no GroupKey; padding, reason and context travel in
            // InheritedMaskData.
            replayed.Add(new Mask(m.Id, new Box(m.Bounds.X, m.Bounds.Y, m.Bounds.Width, m.Bounds.Height),
                m.Kind, m.OriginalText ?? "", "inherited", m.Enabled, Identity: personId,
                Replacement: m.Replacement, Canonical: original,
                GroupKey: m.Kind == "manual" ? null : group, IdentityState: rejected,
                Inherited: new InheritedMaskData(m.Padding, m.Reason, m.Context)));
            }
            foreach (var issue in copied.Issues)
                if (!Guid.TryParseExact(issue.Id, "D", out _) || !issues.Add(issue.Id))
                    throw new InvalidDataException("新工作必須先重映檢查提醒識別。");
            // Null TextLines stay null; otherwise lines and glyphs are copied into new objects.
            var importedLines = copied.TextLines?.Select(l => new TextLine(l.Id, l.Text,
            new Box(l.Bounds.X, l.Bounds.Y, l.Bounds.Width, l.Bounds.Height),
            [.. l.Glyphs.Select(g => new Glyph(g.Start, g.Length, new Box(g.Bounds.X, g.Bounds.Y,
            g.Bounds.Width, g.Bounds.Height)))], l.Estimated, l.Offset, l.FieldLabel,
            l.Confidence)).ToList();
            var replayedIssues = copied.Issues.Select(i => new ReviewIssue(i.Id,
            new Box(i.Bounds.X, i.Bounds.Y, i.Bounds.Width, i.Bounds.Height), i.Text,
            i.Reason, i.Resolution, i.Kind)).ToList();
            result.Pages.Add(new PageState(copied.SourcePage, replayed, copied.Analyzed,
                copied.Reviewed, copied.Removed, null, null, Lines: importedLines, null,
                // 未分析或仍有待處理失敗提醒的頁面保留失敗狀態。
                !copied.Analyzed ||
                replayedIssues.Any(i => i.Kind == "processingFailure" && i.Resolution == "pending"),
                Issues: replayedIssues));
        }
        // These run only after every page is added, so they see the whole document.
        Review.EnsureOrdinals(result);
        Review.ValidateGroups(result);
        token.ThrowIfCancellationRequested();
        return result;
    }
}
