/*
 * Computes and edits the review state of a redaction job: per-page issues, person groups of masks,
 * and the ordinals and canonical text shown for those groups. A mask's group is the key from Key,
 * which prefers a manual mask's id, then an explicit GroupKey, then the identity, then kind plus
 * text. The group and identity edits rewrite the matching masks through Workflow.EditPages or
 * EditReview and clear the page's Reviewed flag. Issue ids are content hashes, so MergeIssues
 * keeps earlier resolutions across a retry. ValidateGroups checks a loaded job, including its undo
 * and redo snapshots, against the same grouping rules.
 */
using System.Security.Cryptography;
using System.Text;
namespace JalriZa.Core;
/// <summary>Consumer review calculations.</summary>
public static class Review {
 /// <summary>Assigns ordinals to name groups that have none yet.</summary>
 public static void EnsureOrdinals(Job job){var next=job.NameOrdinals.Values.DefaultIfEmpty(0).Max()+1;foreach(var m in job.Pages.SelectMany(p=>p.Masks).Where(m=>m.Kind=="name"))if(!job.NameOrdinals.ContainsKey(Key(m)))job.NameOrdinals[Key(m)]=next++;}
 /// <summary>Display ordinal for this exact mask.</summary>
 public static int Ordinal(Job job,Mask mask){if(job.NameOrdinals.TryGetValue(Key(mask),out var value))return value;EnsureOrdinals(job);return job.NameOrdinals.GetValueOrDefault(Key(mask),1);}
 /// <summary>Stable person-group identity.</summary>
 public static string Key(Mask m)=>m.Kind=="manual"?"manual:"+m.Id:m.GroupKey??(m.Identity==null?m.Kind+":"+m.Text:"identity:"+m.Identity);
 /// <summary>Occurrences grouped by their identity key.</summary>
 public static List<ReviewGroup> Groups(Job job)=>job.Pages.SelectMany(p=>p.Masks.Select(m=>new ReviewOccurrence(p.Number,m))).GroupBy(o=>Key(o.Mask)).Select(g=>new ReviewGroup(g.Key,g.First().Mask.Kind,g.Select(o=>o.Mask.Canonical).FirstOrDefault(s=>!string.IsNullOrEmpty(s))??g.First().Mask.Text,g.ToList())).ToList();
 /// <summary>Effective issues; a page needing a retry without stored issues yields one whole-page issue.</summary>
 public static List<ReviewIssue> Issues(PageState page)=>page.Issues??(!AnalysisSelection.NeedsRetry(page)?[]:[Issue(new Box(0,0,1,1),"本頁辨識未完整完成",page.Issue??"請人工檢查或重試。","processingFailure")]);
 /// <summary>
 /// Removed pages never count as pending. A retry-needed page with no stored issues counts as
 /// pending, because the whole-page issue built by Issues starts as "pending".
 /// </summary>
 public static bool Pending(PageState page)=>!page.Removed&&Issues(page).Any(i=>i.Resolution=="pending");
 /// <summary>
 /// A null kind is accepted and marks an ordinary issue; the only other valid kinds are the two
 /// named ones.
 /// </summary>
 public static bool IssueKindValid(string? kind)=>kind is null or "processingFailure" or "pageSuggestion";
 /// <summary>Pure stable identity.</summary>
 public static ReviewIssue Issue(Box bounds,string text,string reason,string? kind=null){if(!IssueKindValid(kind))throw new InvalidDataException("檢查提醒類型無效。");var basis=Json.Encode(new{bounds,identifiedText=text,reason});return new(Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(basis))).Substring(0,24),bounds,text,reason,"pending",kind);}
 /// <summary>Preserves confirmation for unchanged issue IDs on retry.</summary>
 public static List<ReviewIssue> MergeIssues(PageState old,AnalysisResult result){var current=result.Issues??(!result.NeedsRetry?[]:[Issue(new Box(0,0,1,1),"本頁辨識未完整完成",result.Issue??"請人工檢查或重試。","processingFailure")]);var prior=Issues(old);return current.Select(i=>prior.FirstOrDefault(p=>p.Id==i.Id) is {} p?i with{Resolution=p.Resolution}:i).ToList();}
 /// <summary>
 /// Single throws when the id is not among the effective issues. "manuallyRedacted" needs an
 /// enabled manual mask overlapping the issue box, while "regionRedacted" adds a manual mask over
 /// that box. The stored list comes from Issues(page), so a whole-page issue built on the fly is
 /// persisted here. Only the new page is returned; the caller must save it.
 /// </summary>
 public static PageState Resolve(PageState page,string id,string resolution){if(page.Removed)throw new InvalidOperationException("請先保留此頁。");if(!new[]{"pending","manuallyRedacted","noRedaction","regionRedacted"}.Contains(resolution))throw new InvalidDataException("確認方式無效。");var issues=Issues(page);var issue=issues.Single(i=>i.Id==id);if(resolution=="manuallyRedacted"&&!page.Masks.Any(m=>m.Enabled&&m.Origin=="manual"&&Overlaps(m.Bounds,issue.Bounds)))throw new InvalidOperationException("請先在提醒範圍內補框，再確認已檢查。");var masks=page.Masks.ToList();if(resolution=="regionRedacted")masks.Add(Mask.Manual(issue.Bounds));return page with{Issues=issues.Select(i=>i.Id==id?i with{Resolution=resolution}:i).ToList(),Masks=masks,Reviewed=false};}
 /// <summary>
 /// The comparisons are strict, so boxes that only touch do not overlap. For example, a box at X=0
 /// with width 0.5 and a box at X=0.5 give 0.5&lt;0.5, which is false.
 /// </summary>
 public static bool Overlaps(Box a,Box b)=>a.X<b.X+b.Width&&b.X<a.X+a.Width&&a.Y<b.Y+b.Height&&b.Y<a.Y+a.Height;
 /// <summary>Confirms reading without changing redaction; pending marks become unredacted here.</summary>
 public static void ConfirmReading(Workflow flow,Job job,IEnumerable<int> pages)=>flow.EditPages(job,pages.Where(i=>!job.Pages[i].Removed),p=>p with{Issues=Issues(p).Select(i=>i.Resolution=="pending"?i with{Resolution="noRedaction"}:i).ToList(),Reviewed=true});
 /// <summary>
 /// The values are positions in job.Pages. Duplicates are dropped and removed pages are skipped
 /// silently. The pending check covers every selected page before any edit, so either all selected
 /// pages are marked reviewed or none are.
 /// </summary>
 public static void Confirm(Workflow flow,Job job,IEnumerable<int> pages){var indices=pages.Distinct().Where(i=>!job.Pages[i].Removed).ToArray();if(indices.Any(i=>Pending(job.Pages[i])))throw new InvalidOperationException("所選頁面仍有黃色待確認範圍，請先逐項處理或整區遮蔽。");flow.EditPages(job,indices,p=>p with{Reviewed=true});}
 /// <summary>
 /// Affected masks become Origin "manual", so PublicOrganizations leaves them alone afterwards.
 /// Removed pages are not touched, and page Numbers are passed to EditPages.
 /// </summary>
 public static void ToggleGroup(Workflow flow,Job job,string key,bool enabled)=>flow.EditPages(job,job.Pages.Where(p=>!p.Removed&&p.Masks.Any(m=>Key(m)==key)).Select(p=>p.Number),p=>p with{Masks=p.Masks.Select(m=>Key(m)==key?m with{Enabled=enabled,Origin="manual"}:m).ToList(),Reviewed=false});
 /// <summary>
 /// Single throws if either key is missing, and this happens before the source==target check. Masks
 /// of both groups take GroupKey=target, plus the identity fields of the target's first occurrence
 /// and the target's canonical text. A page holding both groups appears twice in the page list.
 /// </summary>
 public static void Merge(Workflow flow,Job job,string source,string target){var groups=Groups(job);var c=groups.Single(g=>g.Key==source);var into=groups.Single(g=>g.Key==target);if(source==target||c.Kind!="name"||into.Kind!="name")throw new InvalidOperationException("請選擇兩個不同人物群組。");if(job.ProjectId is not null)throw new InvalidOperationException("案件文件請使用指定案件人物，避免更動其他文件對應。");var sample=into.Occurrences[0].Mask;flow.EditPages(job,c.Occurrences.Concat(into.Occurrences).Select(o=>o.Page),p=>p with{Masks=p.Masks.Select(m=>Key(m)==source||Key(m)==target?m with{GroupKey=target,Identity=sample.Identity,IdentityState=sample.IdentityState,Replacement=sample.Replacement,Canonical=into.Canonical,Origin="manual"}:m).ToList(),Reviewed=false});}
 /// <summary>
 /// The mask gets a fresh GUID group key, loses its identity and replacement, and uses its own text
 /// as canonical. The role copy and the page change happen in one EditReview edit, so they are a
 /// single step.
 /// </summary>
 public static void Split(Workflow flow,Job job,int page,string maskId){if(job.ProjectId is not null)throw new InvalidOperationException("案件文件請使用另列案件人物。");var m=job.Pages[page].Masks.Single(m=>m.Id==maskId);if(m.Kind!="name")throw new InvalidOperationException("請選擇人物標記。");var key="group:"+Guid.NewGuid().ToString("D");var oldKey=Key(m);flow.EditReview(job,copy=>{CopyRole(copy,oldKey,key);copy.EditPage(page,p=>p with{Masks=p.Masks.Select(m=>m.Id==maskId?m with{GroupKey=key,Identity=null,Replacement=null,Canonical=m.Text,Origin="manual"}:m).ToList(),Reviewed=false});});}
 /// <summary>
 /// Does nothing when GroupRoles is null or the source has no role; otherwise it overwrites any
 /// role the target already has.
 /// </summary>
 private static void CopyRole(Job job,string source,string target){if(job.GroupRoles?.TryGetValue(source,out var role)??false)job.GroupRoles[target]=role;}
 /// <summary>
 /// Only allowed for project jobs, and the person must have the mask's kind and list its text as an
 /// alias. The mask moves to a new group key only when its group has more than one occurrence and
 /// its identity changes, so the other occurrences keep their assignment. Otherwise it keeps the
 /// old key.
 /// </summary>
 public static void AssignOccurrence(Workflow flow,Job job,int page,string id,Identity person){var m=job.Pages[page].Masks.Single(m=>m.Id==id);if(job.ProjectId is null||person.Kind!=m.Kind||!person.Aliases.Contains(m.Text))throw new InvalidDataException("人物對應與原文不符。");var oldKey=Key(m);var key=Groups(job).Single(g=>g.Key==oldKey).Occurrences.Count>1&&m.Identity!=person.Id?"group:"+Guid.NewGuid():oldKey;flow.EditReview(job,copy=>{CopyRole(copy,oldKey,key);copy.EditPage(page,p=>p with{Masks=p.Masks.Select(m=>m.Id==id?m with{GroupKey=key,Identity=person.Id,IdentityState=null,Replacement=null,Canonical=person.Original,Origin="manual"}:m).ToList(),Reviewed=false});});}
 /// <summary>
 /// Each of the group's values must be an alias of the person. Writing the old key into GroupKey
 /// keeps every mask under the same Key even after Identity changes, because Key prefers GroupKey.
 /// </summary>
 public static void AssignGroup(Workflow flow,Job job,string key,Identity person){var g=Groups(job).Single(g=>g.Key==key);if(job.ProjectId is null||person.Kind!=g.Kind||g.Values.Any(v=>!person.Aliases.Contains(v)))throw new InvalidDataException("人物對應與群組原文不符。");flow.EditPages(job,g.Occurrences.Select(o=>o.Page),p=>p with{Masks=p.Masks.Select(m=>Key(m)==key?m with{GroupKey=key,Identity=person.Id,IdentityState=null,Replacement=null,Canonical=person.Original,Origin="manual"}:m).ToList(),Reviewed=false});}
 /// <summary>
 /// Detached masks get a null replacement, which is what ValidateGroups requires. Pending masks
 /// keep their replacement, or take DisplayName, and that call can assign ordinals in
 /// job.NameOrdinals before the edit runs.
 /// </summary>
 public static void ClearIdentity(Workflow flow,Job job,string key,bool permanentlyRedact){var g=Groups(job).Single(g=>g.Key==key);if(g.Kind!="name")throw new InvalidDataException("請選擇人物群組。");flow.EditPages(job,g.Occurrences.Select(o=>o.Page),p=>p with{Masks=p.Masks.Select(m=>Key(m)==key?m with{GroupKey=key,Identity=null,IdentityState=permanentlyRedact?"detached":"pending",Replacement=permanentlyRedact?null:m.Replacement??DisplayName(job,m),Origin="manual"}:m).ToList(),Reviewed=false});}
 /// <summary>Detection-time private policy. Unsafe repeated/variant spans begin a fresh identity.</summary>
 public static Mask ProtectNewIdentity(Mask mask,IEnumerable<Mask> known){if(mask.Kind!="name"||mask.Identity is not null||mask.GroupKey is not null)return mask;var same=known.Where(m=>m.Kind==mask.Kind&&m.Text==mask.Text).ToArray();if(!same.Any(m=>m.IdentityState!=null)&&same.Select(Key).Distinct().Count()<2)return mask;return mask with{GroupKey="group:"+Guid.NewGuid().ToString("D"),IdentityState="pending",Replacement=null};}
 /// <summary>
 /// Returns 7 or 6 for the newer extraction versions and 5 when InitialAssembly exists. Otherwise
 /// it takes the maximum over current pages and undo/redo snapshots: 4 for OCR confidences or
 /// inherited masks, 3 for an identity state, 2 for a group key, and 1 otherwise. For example, one
 /// grouped mask plus one pending-identity mask yields 3.
 /// </summary>
 public static int RequiredVersion(Job job)=>job.ExtractionVersion==TextExtractionVersion.PowerPointFieldsV1?7:job.ExtractionVersion==TextExtractionVersion.WordControlsV1?6:job.InitialAssembly is not null?5:job.Pages.Concat(job.Undo.Concat(job.Redo).SelectMany(e=>new[]{e.Before,e.After})).Select(p=>Math.Max((p.Lines?.Any(l=>l.Confidence is not null))==true?4:1,p.Masks.Select(m=>m.Inherited is not null?4:m.IdentityState is not null?3:m.GroupKey is not null?2:1).DefaultIfEmpty(1).Max())).DefaultIfEmpty(1).Max();
 /// <summary>
 /// Checks every page snapshot for finite confidences in 0–1, complete inherited data with padding
 /// 0–100, identity states that match their group fields, and group keys that are non-blank, not on
 /// manual masks, at most 65536 UTF-8 bytes and free of control characters. Groups are built from
 /// current pages only. Any group with an explicit key must share one kind, identity and identity
 /// state. Returns whether any GroupKey was seen.
 /// </summary>
 public static bool ValidateGroups(Job job){if(job.Version is not (>=1 and<=7))throw new InvalidDataException("處理紀錄版本不支援。");job.InitialAssembly?.Validate(job);bool any=false;foreach(var page in job.Pages.Concat(job.Undo.Concat(job.Redo).SelectMany(e=>new[]{e.Before,e.After}))){if(page.Lines?.Any(l=>l.Confidence is {} c&&(!double.IsFinite(c)||c<0||c>1))==true)throw new InvalidDataException("來源OCR信心值無效。");foreach(var m in page.Masks){if(m.Origin=="inherited"&&m.Inherited is null)throw new InvalidDataException("來源遮蔽資料缺漏。");if(m.Inherited is {} data&&(!double.IsFinite(data.Padding)||data.Padding<0||data.Padding>100||data.Reason is null||Encoding.UTF8.GetByteCount(data.Reason)>65536||Encoding.UTF8.GetByteCount(data.Context??"")>65536))throw new InvalidDataException("來源遮蔽資料無效。");if(m.IdentityState is not null&&(m.IdentityState is not("pending"or"detached")||m.GroupKey is null||m.Kind!="name"||m.Identity is not null||m.IdentityState=="detached"&&m.Replacement is not null))throw new InvalidDataException("未指定人物狀態與群組內容不符。");if(m.GroupKey is {} k){any=true;if(m.Kind=="manual"||string.IsNullOrWhiteSpace(k)||Encoding.UTF8.GetByteCount(k)>65536||k.Any(char.IsControl))throw new InvalidDataException("人物群組識別無效。");}}}foreach(var g in Groups(job).Where(g=>g.Occurrences.Any(o=>o.Mask.GroupKey is not null))){var ms=g.Occurrences.Select(o=>o.Mask).ToArray();if(ms.Select(m=>m.Kind).Distinct().Count()!=1||ms.Select(m=>m.Identity).Distinct().Count()!=1||ms.Select(m=>m.IdentityState).Distinct().Count()!=1)throw new InvalidDataException("同一群組包含不同的案件人物，請先分開指定。");}return any;}
 /// <summary>Converts unresolved marked issue regions into manual masks as one edit.</summary>
 public static void RedactPending(Workflow flow,Job job)=>flow.EditPages(job,job.Pages.Where(Pending).Select(p=>p.Number),p=>{foreach(var i in Issues(p).Where(i=>i.Resolution=="pending"))p=Resolve(p,i.Id,"regionRedacted");return p;});
 /// <summary>
 /// Falls back to the mask's own text when its key matches no group, for instance when the mask is
 /// on no page.
 /// </summary>
 public static string Canonical(Job job,Mask mask)=>Groups(job).FirstOrDefault(g=>g.Key==Key(mask))?.Canonical??mask.Text;
 /// <summary>
 /// Ordinal may first assign ordinals to unnumbered name groups, so this call can change
 /// job.NameOrdinals.
 /// </summary>
 public static string DisplayName(Job job,Mask mask)=>Projects.MaskedName(Canonical(job,mask),Ordinal(job,mask));
 /// <summary>Disables detected organization masks for public names; manual and inherited masks stay as they are.</summary>
 public static PageState PublicOrganizations(PageState page,IEnumerable<string> names){var allowed=names.ToHashSet(StringComparer.Ordinal);var updated=page.Masks.Select(m=>m.Kind=="organization"&&m.Origin is not("manual"or"inherited")?m with{Enabled=!allowed.Contains(m.Text)}:m).ToList();return Json.Encode(updated)==Json.Encode(page.Masks)?page:page with{Masks=updated,Reviewed=false};}
}
