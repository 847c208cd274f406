/*
 * Checks client-supplied PDF markup before export. PdfMarkupItem.Validate rejects bad geometry,
 * colour, text, stamp or ink data with InvalidDataException. PdfMarkupRequest.Validate checks the
 * fingerprint, the counts, identifier uniqueness and then reply links. ForExport filters items
 * through an optional policy and validates the result again.
 */
namespace JalriZa.Core;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

public sealed record PdfMarkupItem(string Id,int Page,string Kind,double[] Rect,double[] Color,double Opacity,double Width,double[]? Quad=null,string? Contents=null,string? Author=null,double[][]? Strokes=null,string? Stamp=null,string? ReplyTo=null,string? StampText=null)
{[JsonIgnore]public double[]Points=>Quad??new[]{Rect[0],Rect[3],Rect[2],Rect[3],Rect[0],Rect[1],Rect[2],Rect[1]};
 /// <summary>
 /// Lowercasing makes Ids that differ only in case give the same name, which is why request
 /// validation compares Ids case-insensitively.
 /// </summary>
 public string Name=>"JalriZa:"+Id.ToLowerInvariant();
 public string Subtype=>Kind switch{"highlight"=>"/Highlight","underline"=>"/Underline","strikeout"=>"/StrikeOut","note"=>"/Text","rectangle"=>"/Square","ink"=>"/Ink","stamp"=>"/Stamp",_=>throw new InvalidDataException("不支援的文字批註類型。")};
 /// <summary>
 /// Id must be a hyphenated GUID, Rect at least 0.01 wide and tall within ±1e9, colour channels
 /// 0..1, opacity above 0 up to 1, and width 0.25..12.
 /// </summary>
 public void Validate()
{ if(!Guid.TryParseExact(Id,"D",out _)||Page<0||Rect is not {Length:4}||Rect.Any(n=>!double.IsFinite(n)||Math.Abs(n)>1e9)||Rect[2]-Rect[0]<.01||Rect[3]-Rect[1]<.01||Color is not {Length:3}||Color.Any(n=>!double.IsFinite(n)||n<0||n>1)||!double.IsFinite(Opacity)||Opacity is <=0 or >1||!double.IsFinite(Width)||Width<.25||Width>12) throw new InvalidDataException("批註識別、頁碼、範圍、顏色或線寬無效。");
 // Reading Subtype throws for an unsupported Kind before the kind-specific checks run.
 _=Subtype;ValidateReviewData();
 // Only notes may reply, and the target must parse as either kind of id.
 if(ReplyTo is not null&&(Kind!="note"||PdfMarkupReplies.SourceID(ReplyTo)is null&&PdfMarkupReplies.NewID(ReplyTo)is null))throw new InvalidDataException("回覆對象格式無效。");
 // With a Quad, the height capping underline and strikeout width is whatever
 // PdfMarkupGeometry.Validate returns.
 var textHeight=Quad is null?Rect[3]-Rect[1]:PdfMarkupGeometry.Validate(Quad,Rect);if(Kind is "underline" or "strikeout"&&Width>textHeight)throw new InvalidDataException("批註線寬超出文字範圍。");}
 [JsonIgnore]public bool HasReviewData=>Kind is not("highlight" or "underline" or "strikeout")||Contents is not null||Author is not null||Strokes is not null||Stamp is not null;
 [JsonIgnore]public bool IsReviewShape=>Kind is "note" or "rectangle" or "ink" or "stamp";
 void ValidateReviewData()
{ static void Text(string? value,int limit,bool multiline)
 { if(value is null)return;
  if(value.Length>limit||string.IsNullOrWhiteSpace(value))throw Invalid();
  // Rejects C0 controls (except tab, LF and CR in multiline text), C1 controls and unpaired
  // surrogates, and steps over a valid pair as one.
  for(var i=0;i<value.Length;i++){var c=value[i];if(c<' '&&(!multiline||c is not ('\t'or'\n'or'\r'))||c is>=(char)127 and<=(char)159)throw Invalid();if(char.IsHighSurrogate(c)){i++;if(i>=value.Length||!char.IsLowSurrogate(value[i]))throw Invalid();}else if(char.IsLowSurrogate(c))throw Invalid();}}
 Text(Contents,4000,true);Text(Author,128,false);
 if(Kind is "note" or "rectangle" or "ink" or "stamp"&&Quad is not null)throw Invalid();
 // Notes are fixed 24 by 24 icons that must carry text.
 if(Kind=="note"&&(Contents is null||Math.Abs(Rect[2]-Rect[0]-24)>.00001||Math.Abs(Rect[3]-Rect[1]-24)>.00001))throw Invalid();
 if(Kind=="rectangle"&&Width>Math.Min(Rect[2]-Rect[0],Rect[3]-Rect[1]))throw Invalid();
 if(Kind=="stamp")
 { if(Stamp is not("draft"or"approved"or"confidential"or"review"or"custom")||Rect[2]-Rect[0]<48||Rect[3]-Rect[1]<18)throw Invalid();
 }
 else if(Stamp is not null)throw Invalid();
 // Line and paragraph separators lie above the C1 range, so Text accepts them and they are refused
 // here.
 if(Stamp=="custom"){if(StampText is null)throw Invalid();Text(StampText,40,false);if(StampText.Contains('\u2028')||StampText.Contains('\u2029'))throw Invalid();}
 else if(StampText is not null)throw Invalid();
 if(Kind=="ink")
 {if(Strokes is not{Length:>0 and<=128})throw Invalid();var points=0;foreach(var p in Strokes){if(p is not{Length:>=2}||p.Length%2!=0||p.Length>16384-points)throw Invalid();points+=p.Length;for(var i=0;i<p.Length;i+=2){var x=p[i];var y=p[i+1];var inset=Width/2;if(!double.IsFinite(x)||!double.IsFinite(y)||x<Rect[0]+inset||y<Rect[1]+inset||x>Rect[2]-inset||y>Rect[3]-inset)throw Invalid();}}}
 else if(Strokes is not null)throw Invalid();}
 internal static InvalidDataException Invalid()=>new("便箋內容、作者、筆畫或印章資料無效。");}
public sealed record PdfMarkupRequest(string Fingerprint,PdfMarkupItem[] Items,PdfReviewExportPolicy?ExportPolicy=null,PdfSourceAnnotationEdit[]?SourceEdits=null)
{public PdfMarkupRequest ForExport(){Validate();if(ExportPolicy is null)return this;var items=ExportPolicy.Items(Items);if(items.Length==0&&(SourceEdits?.Length??0)==0)throw new InvalidDataException("目前選項沒有可匯出的批註；可勾選包含便箋與評論。");var request=new PdfMarkupRequest(Fingerprint,items,null,SourceEdits);request.Validate(true);return request;}
public void Validate(bool relationships=true)
{ if(Fingerprint is null||Fingerprint.Length!=64||Fingerprint.Any(c=>!char.IsAsciiHexDigit(c))||Items is null||(long)Items.Length+(SourceEdits?.Length??0)is<1 or>5000)throw new InvalidDataException("請提供來源指紋及1至5000個批註。");
  var edits=new HashSet<string>(StringComparer.Ordinal);
  foreach(var edit in SourceEdits??Array.Empty<PdfSourceAnnotationEdit>()){if(edit is null)throw new InvalidDataException("批註修改無效。");edit.Validate();if(!edits.Add(edit.Id))throw new InvalidDataException("原有批註修改重複。");}
  // Reply links are checked only after every edit and item has passed its own checks.
  var ids=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(var item in Items){if(item is null)throw new InvalidDataException("批註內容無效。");item.Validate();if(!ids.Add(item.Id))throw new InvalidDataException("批註識別碼重複。");}if(relationships)PdfMarkupReplies.Validate(Items,SourceEdits??Array.Empty<PdfSourceAnnotationEdit>());}}
