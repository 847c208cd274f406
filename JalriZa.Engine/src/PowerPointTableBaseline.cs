/*
 * Builds a preview of one PowerPoint table whose group shapes carry no rotation or flips, and
 * keeps the geometry read before that change. Prepare copies and fingerprints the package, records
 * slide paragraphs, isolates the table, strips group transforms, repackages and re-indexes the
 * parts. It then checks that paragraph text and table identity survived. Any mismatch throws.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using JalriZa.Core;
namespace JalriZa.Engine;
sealed record PowerPointTableBaselineResult(int Version, string SourceFingerprint, OfficeTableGeometryResult AuthoredGeometry, PowerPointIsolatedPreview Layer);
/// <summary>
/// Tracks slide paragraphs by element reference. Capture must run first on an empty tracker, then
/// Added, then Finish.
/// </summary>
sealed class PowerPointPreviewParagraphs {
 static readonly XNamespace A="http://schemas.openxmlformats.org/drawingml/2006/main";
 readonly List<Original> originals=[];
 readonly Dictionary<XElement,string> prefixes=[];
 sealed record Original(XElement Node,string Part,string Key,string Text);
 static InvalidDataException Invalid()=>new("簡報預覽的原文對應已變更，未套用不可靠預覽；原檔仍保留。");
 /// <summary>
 /// Numbers every element with local name p, from 1 in document order, so "#p:3" is the third such
 /// element in that part. Paragraphs skipped by Capture still use up numbers.
 /// </summary>
 static internal IEnumerable<(XElement Node,string Key)> Keys(string part,XDocument xml)=>xml.Descendants().Where(n=>n.Name.LocalName=="p").Select((node,index)=>(node,part+"#p:"+(index+1).ToString(CultureInfo.InvariantCulture)));
 /// <summary>
 /// Counts only a:t runs whose nearest p ancestor is this paragraph, so text in nested paragraphs
 /// is not counted twice.
 /// </summary>
 static internal string Text(XElement paragraph)=>string.Concat(paragraph.Descendants(A+"t").Where(n=>n.Ancestors().FirstOrDefault(a=>a.Name.LocalName=="p")==paragraph).Select(n=>n.Value));
 internal void Capture(Dictionary<string,XDocument> documents,CancellationToken token) {
  // A second capture is refused, because earlier keys and prefixes would no longer line up.
  if(originals.Count!=0|prefixes.Count!=0) throw Invalid();
  foreach(var (part,xml) in documents.OrderBy(p=>p.Key,StringComparer.Ordinal).Where(p=>p.Key.StartsWith("ppt/slides/",StringComparison.Ordinal)&&p.Key.EndsWith(".xml",StringComparison.Ordinal))) foreach(var (node,key) in Keys(part,xml)) {
   token.ThrowIfCancellationRequested();
   // Keeps only DrawingML paragraphs directly in a txBody and outside extension, timing and
   // custom-data lists.
   if(node.Name is not {} name||name!=A+"p"||node.Parent?.Name.LocalName!="txBody"||
      node.Ancestors().Any(n=>n.Name.LocalName is "extLst" or "timing" or "custDataLst")) continue;
   originals.Add(new(node,part,key,Text(node)));
  }
 }
 internal void Added(string prefix,XElement node) { if(!prefixes.TryAdd(node,prefix)) throw Invalid(); }
 internal PowerPointPreviewParagraph[] Finish(Dictionary<string,XDocument> documents,CancellationToken token) {
  Dictionary<XElement,(string Part,string Key)> current=[];
  // Rebuilds the keys of each captured part from the current documents; a missing part throws.
  foreach(var part in originals.Select(o=>o.Part).Distinct(StringComparer.Ordinal)) { if(!documents.TryGetValue(part,out var xml)) throw Invalid(); foreach(var (node,key) in Keys(part,xml))current.Add(node,(part,key)); }
  // A paragraph that has gone is accepted only if it was empty and had no prefix, and gets a null
  // preview key. A paragraph still present must stay in its part and read exactly prefix plus
  // original text: prefix "1. " with "Cost" must read "1. Cost".
  return originals.Select(source=>{token.ThrowIfCancellationRequested();var prefix=prefixes.GetValueOrDefault(source.Node,"");if(!current.TryGetValue(source.Node,out var mapped)) { if(source.Text.Length!=0||prefix.Length!=0)throw Invalid();return new PowerPointPreviewParagraph(source.Key,null,source.Text,"");}if(mapped.Part!=source.Part||Text(source.Node)!=prefix+source.Text)throw Invalid();return new PowerPointPreviewParagraph(source.Key,mapped.Key,source.Text,prefix);}).ToArray();
 }
}
static class PowerPointTableBaseline {
 static readonly XNamespace A="http://schemas.openxmlformats.org/drawingml/2006/main",P="http://schemas.openxmlformats.org/presentationml/2006/main";
 internal static PowerPointTableBaselineResult Prepare(byte[] source,int slideIndex,uint objectID,CancellationToken token=default) {
  token.ThrowIfCancellationRequested();
  // Rejects empty input and input over 16,777,216 bytes.
  if(source.Length is 0 or > 16_777_216) throw PowerPointTableGeometry.Invalid();
  // Later changes to the caller's array cannot alter the fingerprinted bytes.
  source=(byte[])source.Clone();
  var fingerprint=Recovery.Hash(source);
  OfficeRenderer.ValidatePackage(source);
  var parts=OfficeTablePackage.Read(source,"ppt/presentation.xml",token);
  Dictionary<string,XDocument> docs=[];
  foreach(var name in parts.Keys.Where(n=>n.StartsWith("ppt/slides/",StringComparison.Ordinal)&&n.EndsWith(".xml",StringComparison.Ordinal))){ token.ThrowIfCancellationRequested(); docs.Add(name,OfficeTablePackage.Xml(parts,name)); }
  var tracker=new PowerPointPreviewParagraphs();
  tracker.Capture(docs,token);
  // Finish runs with no edits, so each paragraph maps to itself with an empty prefix.
  var layer=PowerPointIsolatedLayer.Prepare(new PowerPointPreparedPreview(source,fingerprint,fingerprint,tracker.Finish(docs,token)),slideIndex,objectID,token);
  var geometry=PowerPointTableGeometry.Read(layer,token);
  if(geometry.Tables.Length!=1||geometry.Tables[0].ObjectID!=objectID) throw PowerPointTableGeometry.Invalid();
  parts=OfficeTablePackage.Read(layer.Data,"ppt/presentation.xml",token);
  var doc=OfficeTablePackage.Xml(parts,layer.Part);
  var groups=doc.Descendants(P+"grpSp").ToArray();
  // Each group shape in the layer part must match a group in the table geometry.
  if(groups.Length!=geometry.Tables[0].Groups.Length) throw PowerPointTableGeometry.Invalid();
  foreach(var group in groups) {
   token.ThrowIfCancellationRequested();
   if(group.Element(P+"grpSpPr")?.Element(A+"xfrm") is not {} xfrm) throw PowerPointTableGeometry.Invalid();
   foreach(var name in new[]{"rot","flipH","flipV"}) xfrm.Attribute(name)?.Remove();
  }
  using(var xmlStream=new MemoryStream()){
   var settings=new XmlWriterSettings{Encoding=new UTF8Encoding(false),Indent=false};
   using(var writer=XmlWriter.Create(xmlStream,settings))doc.Save(writer);
   parts[layer.Part]=xmlStream.ToArray();
  }
  using var stream=new MemoryStream();
  // Ordinal entry order and a fixed timestamp make the archive bytes depend only on the parts.
  using(var archive=new ZipArchive(stream,ZipArchiveMode.Create,true)) foreach(var (name,bytes) in parts.OrderBy(v=>v.Key,StringComparer.Ordinal)) {
   var entry=archive.CreateEntry(name,CompressionLevel.Optimal); entry.LastWriteTime=new(1980,1,1,0,0,0,TimeSpan.Zero); using var output=entry.Open(); output.Write(bytes);
  }
  var prepared=PowerPointTextFlow.PrepareIndexedPreview(stream.ToArray(),token);
  // The re-indexed paragraphs are matched on preview keys, so every layer paragraph needs one.
  var originalKeys=layer.Paragraphs.ToDictionary(v=>v.PreviewKey??throw PowerPointTableGeometry.Invalid(),StringComparer.Ordinal);
  if(prepared.Paragraphs.Length!=originalKeys.Count) throw PowerPointTableGeometry.Invalid();
  // Each re-indexed paragraph must match an unprefixed layer paragraph with the same text. Its
  // SourceKey becomes the original package's key, and paragraphs without a preview key are
  // dropped.
  var paragraphs=prepared.Paragraphs.Select(p=>{if(!originalKeys.TryGetValue(p.SourceKey,out var original)||p.SourceText!=original.SourceText||original.AddedPrefix.Length!=0) throw PowerPointTableGeometry.Invalid();return p with{SourceKey=original.SourceKey};}).Where(p=>p.PreviewKey!=null).ToArray();
  var baselineLayer=layer with{Data=prepared.Data,PreparedFingerprint=prepared.PreparedFingerprint,LayerFingerprint=prepared.PreparedFingerprint,Paragraphs=paragraphs};
  var result=PowerPointTableGeometry.Read(baselineLayer,token);
  // The flattened table must still be the requested one, with no group rotated or flipped.
  if(result.Tables.Length!=1||result.Tables[0].ObjectID!=objectID||result.Tables[0].Groups.Any(g=>g.Rotation!=0||g.FlipH||g.FlipV)) throw PowerPointTableGeometry.Invalid();
  token.ThrowIfCancellationRequested();
  return new(1,fingerprint,geometry,baselineLayer);
 }
}
