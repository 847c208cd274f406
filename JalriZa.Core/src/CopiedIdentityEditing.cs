/*
 * Sorts the name masks on a copied page into identity groups and checks the stored per-group
 * decisions against the masks they govern. It also applies a new decision by rewriting the role
 * and replacement on every mask in a group. Groups builds the view of each group with its stored
 * decision and a suggested role. ApplyDecision validates its inputs, confirms the group through
 * Groups, rewrites the masks, keeps the decisions sorted by key and passes the new copy to
 * PageArrangementEditing.ReplaceCopied.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;
namespace JalriZa.Core;

public static class CopiedIdentityEditing
{
    /// <summary>
    /// Only masks of kind "name" with nonempty original text get a key. Masks that share an
    /// EntityId form one group, so two masks with EntityId "p1" both yield "entity:p1", while a
    /// mask without one stands alone as "mask:" plus its Id.
    /// </summary>
    public static string? GroupKey(PageTransferMask mask) => mask.Kind != "name" || string.IsNullOrEmpty(mask.OriginalText) ? null : mask.EntityId is { Length: > 0 } entity ? "entity:" + entity : "mask:" + mask.Id;

    public static void ValidateDecisions(PageTransferMask[] masks, CopiedIdentityDecision[] decisions)
    {
        if (decisions == null || decisions.Length == 0) return;
        // Rejects null masks or decisions, more than 20,000 decisions, and any two decisions with
        // the same key under ordinal comparison.
        if (masks == null || masks.Any(m=>m==null) || decisions.Length > 20_000 || decisions.Any(d=>d==null)
            || decisions.Select(d=>d.GroupKey).Distinct(StringComparer.Ordinal).Count()!=decisions.Length)
            throw new InvalidDataException("貼入頁人物對應重複或超過上限。");
        var groups=masks.Where(m=>GroupKey(m)!=null).GroupBy(m=>GroupKey(m)!, StringComparer.Ordinal).ToDictionary(g=>g.Key,g=>g.ToArray(),StringComparer.Ordinal);
        foreach(var decision in decisions)
        {
            decision.Validate();
            if(!groups.TryGetValue(decision.GroupKey,out var current)) throw new InvalidDataException("人物對應與貼入頁內容不符。");
            // Every mask in the group must carry the decision's role, with a null role read as
            // empty. A "project" decision also needs Replacement equal to Display, and a
            // "detached" one needs no Replacement; other states check the role only.
            if(current.Any(m=>(m.Role??"")!=decision.Role || (decision.State=="project" && m.Replacement!=decision.Display) || (decision.State=="detached" && m.Replacement!=null)))
                throw new InvalidDataException("貼入頁人物標示與目前決定不符。");
        }
    }

    public static CopiedIdentityGroup[] Groups(CopiedPage copy)
    {
        copy.Validate();
        var decisions=(copy.IdentityDecisions??Array.Empty<CopiedIdentityDecision>()).ToDictionary(d=>d.GroupKey,StringComparer.Ordinal);
        return copy.Masks.Where(m=>GroupKey(m)!=null).GroupBy(m=>GroupKey(m)!,StringComparer.Ordinal)
            .Select(group=>{decisions.TryGetValue(group.Key,out var decision);
                var roles=group.Select(m=>m.Role??"").Distinct(StringComparer.Ordinal).ToArray();
                // A stored decision's role wins. Otherwise a role is suggested only when all masks
                // agree on one role listed in IdentityRole.Choices, and is empty in every other
                // case.
                var role=decision?.Role ?? (roles.Length==1&&IdentityRole.Choices.Contains(roles[0])?roles[0]:"");
                return new CopiedIdentityGroup(group.Key,group.Select(m=>m.OriginalText).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray(),
                    group.Select(m=>m.Id).ToArray(),role,decision);}).ToArray();
    }

    public static PdfPageArrangement ApplyDecision(PdfPageArrangement plan,int page,CopiedIdentityDecision decision)
    {
        plan.Validate(); decision.Validate();
        var copy=plan.Pages.SingleOrDefault(p=>p.SourcePage==page)?.Copied ?? throw new InvalidDataException("請選擇有效的貼入頁面。");
        if(!Groups(copy).Any(g=>g.GroupKey==decision.GroupKey)) throw new InvalidDataException("找不到此貼入頁的人物。");
        // An empty role is stored on the masks as null, which ValidateDecisions reads back as
        // empty.
        var role=decision.Role.Length==0?null:decision.Role;
        var masks=copy.Masks.Select(mask=>GroupKey(mask)==decision.GroupKey
            ?mask with{Role=role,Replacement=decision.State=="project"?decision.Display:decision.State=="detached"?null:mask.Replacement}:mask).ToArray();
        // Uses record equality, so when the same decision is already stored and no mask changed,
        // the original plan object is returned untouched.
        if((copy.IdentityDecisions??Array.Empty<CopiedIdentityDecision>()).SingleOrDefault(d=>d.GroupKey==decision.GroupKey)==decision && copy.Masks.SequenceEqual(masks)) return plan;
        // Drops any earlier decision for this key and keeps the list ordered by key under ordinal
        // comparison.
        var decisions=(copy.IdentityDecisions??Array.Empty<CopiedIdentityDecision>()).Where(d=>d.GroupKey!=decision.GroupKey).Append(decision).OrderBy(d=>d.GroupKey,StringComparer.Ordinal).ToArray();
        return PageArrangementEditing.ReplaceCopied(plan,page,copy with{Masks=masks,IdentityDecisions=decisions});
    }
}
public record CopiedIdentityPerson(string Id,string Original,string Display,string Role);
public record CopiedIdentityOptionGroup(string GroupKey,string[] Values,string[] MaskIDs,CopiedIdentityDecision? Decision=null,string? RecommendedPersonId=null)
{
    /// <summary>
    /// Left out of the JSON when null.
    /// </summary>
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
    public CopiedIdentityDecision? Decision { get; init; } = Decision;
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
    public string? RecommendedPersonId { get; init; } = RecommendedPersonId;
}
public record CopiedIdentityOptions(CopiedIdentityOptionGroup[] Groups,CopiedIdentityPerson[] People,string? ProjectId=null,string? ProjectName=null,string? ProjectSignature=null)
{
    /// <summary>
    /// The project fields are likewise written only when set.
    /// </summary>
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
    public string? ProjectId { get; init; } = ProjectId;
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
    public string? ProjectName { get; init; } = ProjectName;
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
    public string? ProjectSignature { get; init; } = ProjectSignature;
}
public record CopiedIdentityChange(string Action,string GroupKey,string? PersonId=null,string? Role=null,string? ExpectedProjectSignature=null);
