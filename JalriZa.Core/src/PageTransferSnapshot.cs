/*
 * Describes one copied PDF page, with its masks, review issues and optional identity decisions and
 * text lines, and checks it before import. Validate checks the snapshot's own fields, then the
 * masks and issues, then the identity decisions and text lines. RequireTargetProject runs Validate
 * before comparing project ids.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;

namespace JalriZa.Core;
public record PageTransferSnapshot(string SourceFingerprint,int SourcePageCount,int SourcePage,string SourceName,string PdfHash,bool Analyzed,
 bool Reviewed,bool Removed,PageTransferMask[] Masks,PageTransferIssue[] Issues,[property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]string? ProjectId=null,
 int Version=1,[property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]CopiedIdentityDecision[]? IdentityDecisions=null,
 [property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]PageTransferTextLine[]? TextLines=null)
{
 private static readonly HashSet<string> Kinds=new(StringComparer.Ordinal){"manual","name","organization","nationalID","address","phone","email","birthDate","account","passport","businessID","licensePlate","location"};
 private static readonly HashSet<string> Resolutions=new(StringComparer.Ordinal){"pending","noRedaction","manuallyRedacted","regionRedacted","reanalyzed"};
 public const int ManifestLimit=8*1024*1024,PdfLimit=256*1024*1024;
 public static bool HashValid(string? hash)=>hash!=null&&hash.Length==64&&hash.All(c=>(c>='a'&&c<='f')||(c>='0'&&c<='9'));
 /// <summary>
 /// A null value passes unless required, and a required value must also be non-empty. The limit
 /// counts UTF-8 bytes, not chars, so "é" uses two of the budget.
 /// </summary>
 private static bool TextValid(string? value,int limit=64*1024,bool required=false)=>value==null?!required:((!required||value.Length>0)&&System.Text.Encoding.UTF8.GetByteCount(value)<=limit);
 private static bool MetadataValid(string? value)=>value==null||(TextValid(value,128,true)&&!value.Any(char.IsControl));
 /// <summary>
 /// The null-forgiving operator is reached only after TextValid with required set has already
 /// rejected null.
 /// </summary>
 private static bool IdValid(string? value)=>TextValid(value,128,true)&&!value!.Any(char.IsControl);
 public void Validate()
 {
  // The round-trip comparison accepts only canonical lowercase hyphenated GUID text, because
  // ToString("D") emits lowercase; an uppercase id fails here.
  bool optionalIdentity=ProjectId==null||Guid.TryParseExact(ProjectId,"D",out var projectGuid)&&projectGuid.ToString("D")==ProjectId;
  // The version must match the optional payloads present: TextLines gives 3 even if decisions
  // exist, non-empty decisions alone give 2, and an empty decisions array gives 1. SourcePage is
  // zero-based, so a count of 5 allows pages 0 to 4.
  if((Version!=(TextLines!=null?3:IdentityDecisions?.Length>0?2:1))||!HashValid(SourceFingerprint)||!HashValid(PdfHash)||SourcePageCount is<1 or>100000||SourcePage<0||SourcePage>=SourcePageCount||!TextValid(SourceName,2048,true)||SourceName.Any(char.IsControl)||!optionalIdentity||(Reviewed&&!Analyzed)||Masks==null||Issues==null||Masks.Length>20000||Issues.Length>20000)throw new InvalidDataException("複製頁面快照格式無效。");
  ValidateDecisions(Masks,Issues,Reviewed);CopiedIdentityEditing.ValidateDecisions(Masks,IdentityDecisions);PageTransferTextLine.Validate(TextLines);
 }
 /// <summary>Validates only master/decision data supplied by an import payload.</summary>
 public static void ValidateDecisions(PageTransferMask[] Masks,PageTransferIssue[] Issues,bool Reviewed)
 {
  if(Masks==null||Issues==null||Masks.Length>20000||Issues.Length>20000)throw new InvalidDataException("複製頁面標記超過上限。");
  // Reason and Text may not be null, because TextValid alone lets null through. Ids must be unique
  // with ordinal comparison, and a reviewed page may keep no pending issue.
  if(Masks.Any(m=>m==null||!IdValid(m.Id)||(m.Bounds?.Valid!=true)||!Kinds.Contains(m.Kind)||!TextValid(m.Reason)||m.Reason==null||!double.IsFinite(m.Padding)||m.Padding<0||m.Padding>100||!TextValid(m.Replacement)||!TextValid(m.OriginalText)||!TextValid(m.Context)||!MetadataValid(m.Role)||!MetadataValid(m.EntityId)||!MetadataValid(m.ProjectPersonId))||Masks.Select(m=>m.Id).Distinct(StringComparer.Ordinal).Count()!=Masks.Length||Issues.Any(i=>i==null||!IdValid(i.Id)||(i.Bounds?.Valid!=true)||!TextValid(i.Text)||i.Text==null||!TextValid(i.Reason)||i.Reason==null||!Resolutions.Contains(i.Resolution)||!Review.IssueKindValid(i.Kind))||Issues.Select(i=>i.Id).Distinct(StringComparer.Ordinal).Count()!=Issues.Length||(Reviewed&&Issues.Any(i=>i.Resolution=="pending")))throw new InvalidDataException("複製頁面的標記或檢查狀態無效。");
 }
 /// <summary>Legacy unbound snapshots remain importable; explicit cases must match.</summary>
 public void RequireTargetProject(string targetProjectId)
 {
  Validate();
  // A snapshot with no ProjectId is accepted for any project. Otherwise the ids are compared
  // ignoring case.
  if(ProjectId!=null&&!string.Equals(ProjectId,targetProjectId,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("複製頁面來自其他案件，請明確轉換案件後再加入，不能混用人物對照。");
 }
}
public sealed record PageTransferGlyph(int Start,int Length,PageTransferBounds Bounds);
