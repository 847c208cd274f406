/*
 * Holds the records for one entry in a page arrangement: a source page, a clockwise rotation, and
 * optionally a blank page size or a copied page. BlankPageSize can render itself as a plain white
 * raster. CopiedPage keeps a snapshot hash, an occurrence GUID and the review decisions, and
 * checks them in Validate. Its value equality compares the arrays by content.
 */
using System.Text.Json.Serialization;

namespace JalriZa.Core;
public record BlankPageSize(double Width=595.276,double Height=841.89)
{
 /// <summary>
 /// Each side must be finite and between 36 and 14400; Raster throws on anything else.
 /// </summary>
 [JsonIgnore] public bool Valid=>double.IsFinite(Width)&&double.IsFinite(Height)&&Width>=36&&Width<=14400&&Height>=36&&Height<=14400;
 public Raster Raster(int maxEdge=1600)
 {
  if(!Valid) throw new InvalidDataException("空白頁尺寸無效。");
  // Scales the longer side to maxEdge, clamped to 1..4000; with the defaults and 1600, width
  // becomes ceil(595.276·1600/841.89)=1132.
  double scale=Math.Clamp(maxEdge,1,4000)/Math.Max(Width,Height);
  int w=Math.Max(1,(int)Math.Ceiling(Width*scale)),h=Math.Max(1,(int)Math.Ceiling(Height*scale));
  // Every byte is 255, so each pixel is opaque white.
  var rgba=new byte[checked(w*h*4)];Array.Fill(rgba,(byte)255);return new(w,h,rgba,Width,Height);
 }
}

public sealed record CopiedPage
{
 public string Snapshot{get;init;}
 public string Occurrence{get;init;}
 public bool Reviewed{get;init;}
 public bool Removed{get;init;}
 public PageTransferMask[] Masks{get;init;}
 public PageTransferIssue[] Issues{get;init;}

 /// <summary>
 /// Omitted from JSON when null; Equals treats null the same as an empty array.
 /// </summary>
 [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
 public CopiedIdentityDecision[] IdentityDecisions{get;init;}

 [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
 public PageOutlineReference Navigation{get;init;}

 public CopiedPage(string Snapshot,string Occurrence,bool Reviewed,bool Removed,
  PageTransferMask[] Masks,PageTransferIssue[] Issues,
  CopiedIdentityDecision[] IdentityDecisions=null,
  PageOutlineReference Navigation=null)
  => (this.Snapshot,this.Occurrence,this.Reviewed,this.Removed,this.Masks,this.Issues,
   this.IdentityDecisions,this.Navigation)
   =(Snapshot,Occurrence,Reviewed,Removed,Masks,Issues,IdentityDecisions,Navigation);

 public void Validate()
 {
  // Occurrence must round-trip through the "D" format, so uppercase or braced GUID text is
  // rejected.
  if(!PageTransferSnapshot.HashValid(Snapshot)||!Guid.TryParseExact(Occurrence,"D",out var guid)||
   guid.ToString("D")!=Occurrence)throw new InvalidDataException("複製頁面識別無效。");
  PageTransferSnapshot.ValidateDecisions(Masks,Issues,Reviewed);
  CopiedIdentityEditing.ValidateDecisions(Masks,IdentityDecisions);
  Navigation?.Validate();
 }

 public bool Equals(CopiedPage other)
 {
  // Arrays are compared by element. AsSpan turns a null array into an empty span, so null and
  // empty Masks or Issues also compare equal.
  return other is not null&&Snapshot==other.Snapshot&&Navigation==other.Navigation&&Occurrence==other.Occurrence&&
   Reviewed==other.Reviewed&&Removed==other.Removed&&Masks.AsSpan().SequenceEqual(other.Masks)&&
   Issues.AsSpan().SequenceEqual(other.Issues)&&
   (IdentityDecisions??Array.Empty<CopiedIdentityDecision>()).AsSpan().SequenceEqual(other.IdentityDecisions??Array.Empty<CopiedIdentityDecision>());
 }

 /// <summary>
 /// Only scalar fields are hashed, so pages that Equals calls equal always share a hash.
 /// </summary>
 public override int GetHashCode()=>HashCode.Combine(Snapshot,Occurrence,Reviewed,Removed);

 public void Deconstruct(out string Snapshot,out string Occurrence,out bool Reviewed,out bool Removed,
  out PageTransferMask[] Masks,out PageTransferIssue[] Issues,
  out CopiedIdentityDecision[] IdentityDecisions,out PageOutlineReference Navigation)
  => (Snapshot,Occurrence,Reviewed,Removed,Masks,Issues,IdentityDecisions,Navigation)
   =(this.Snapshot,this.Occurrence,this.Reviewed,this.Removed,this.Masks,this.Issues,this.IdentityDecisions,this.Navigation);
}
/// <summary>
/// Blank and Copied are left out of JSON when null.
/// </summary>
public record PdfPageArrangementItem(int SourcePage,int ClockwiseDegrees=0,
 [property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] BlankPageSize Blank=null,
 [property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] CopiedPage Copied=null);
