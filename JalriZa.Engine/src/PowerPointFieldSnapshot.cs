/*
 * Captures every text field in a PowerPoint package as a snapshot that can later be rechecked
 * against the same bytes. Create walks the slides in presentation order and follows each slide to
 * its layout and that layout's master. For each eligible paragraph holding a:fld elements, it
 * records the original and rendered text plus offsets linking the two. Slide-number fields render
 * as the page number, and other fields keep their saved text. Any structural surprise or exceeded
 * limit throws the same exception.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using JalriZa.Core;

namespace JalriZa.Engine;

internal sealed record PowerPointFieldSnapshot(int Version, string SourceFingerprint, PowerPointFieldPage[] Pages, PowerPointFieldParagraph[] Paragraphs)
{
    static readonly XNamespace A = "http://schemas.openxmlformats.org/drawingml/2006/main";
    static readonly XNamespace P = "http://schemas.openxmlformats.org/presentationml/2006/main";
    internal static InvalidDataException Invalid() => new("簡報動態欄位與原文無法核對，既有文件與紀錄未變更。");
    /// <summary>
    /// Passes only when the version is 1, the fingerprint matches, and a fresh snapshot of the same
    /// bytes serializes to identical JSON.
    /// </summary>
    internal void Validate(byte[] source, CancellationToken token = default)
    { if(Version!=1 || SourceFingerprint!=Recovery.Hash(source) || Json.Encode(this)!=Json.Encode(Create(source,token))) throw Invalid(); }
    internal static PowerPointFieldSnapshot Create(byte[] source, CancellationToken token=default)
    {
        // The copy keeps hashing and parsing independent of later changes to the caller's array.
        token.ThrowIfCancellationRequested(); source=(byte[])source.Clone();
        OfficeRenderer.ValidatePackage(source);
        var entries=OfficeTablePackage.Read(source,"ppt/presentation.xml",token);
        var documents=new Dictionary<string,XDocument>();
        // Caches parsed parts so a shared layout or master is parsed only once per call.
        XDocument Doc(string part)=>documents.TryGetValue(part,out var x)?x:documents[part]=OfficeTablePackage.Xml(entries,part);
        bool Targets(XElement n,string kind)=>OfficeTablePackage.ReferenceNS.Any(ns=>(string?)n.Attribute("Type")==ns+"/"+kind);
        // Reads the part's sibling _rels file. No relationship of this kind gives null, and
        // several are invalid. A single one is resolved through OrderedParts, using a synthetic
        // element that carries its id.
        string? Part(string part,string kind){var rels=part[..(part.LastIndexOf('/')+1)]+"_rels/"+Path.GetFileName(part)+".rels";if(!entries.ContainsKey(rels)) return null;var refs=(Doc(rels).Root?.Elements().Where(n=>Targets(n,kind)).ToArray()??[]);if(refs.Length==0)return null;if(refs.Length!=1) throw Invalid();var rid=(string?)refs[0].Attribute("Id")??"";var referenced=new XElement("reference",new XAttribute(XName.Get("id",OfficeTablePackage.ReferenceNS[0]),rid));return OfficeTablePackage.OrderedParts(entries,[referenced],part,rels,kind)[0];}
        var presentation=Doc("ppt/presentation.xml");if(presentation.Root?.Name!=P+"presentation")throw Invalid();
        var ids=presentation.Root.Element(P+"sldIdLst")?.Elements(P+"sldId").ToArray()??[];
        var slides=OfficeTablePackage.OrderedParts(entries,ids,"ppt/presentation.xml","ppt/_rels/presentation.xml.rels","slide");
        if(slides.Length is > 1000 or 0) throw Invalid();
        var firstText=(string?)presentation.Root.Attribute("firstSlideNum");
        // Without firstSlideNum, numbering starts at 1; otherwise the value must be an invariant
        // integer from 0 to 9999.
        var first=1;if(firstText!=null&&(!int.TryParse(firstText,NumberStyles.Integer,CultureInfo.InvariantCulture,out first)||first is <0 or >9999))throw Invalid();
        var pages=new List<PowerPointFieldPage>();var paragraphs=new List<PowerPointFieldParagraph>();int fieldCount=0,surrogateText=0;
        // With firstSlideNum 5, the third slide (pi 2) is page 7. Only a show value of 0 or false
        // marks the page hidden.
        for(var pi=0;pi<slides.Length;pi++){token.ThrowIfCancellationRequested();var part=slides[pi];var slide=Doc(part);if(slide.Root?.Name!=P+"sld")throw Invalid();var show=(string?)slide.Root.Attribute("show");if(show is not (null or "0" or "1" or "false" or "true"))throw Invalid();int page=first+pi;pages.Add(new PowerPointFieldPage(pi,part,show is "0" or "false",page));var layout=Part(part,"slideLayout");var master=layout==null?null:Part(layout,"slideMaster");
            // Layout and master are scanned for every slide, so a layout shared by two slides
            // yields its paragraphs twice, each with a different slide index.
            foreach(var (kind,file,root) in new[]{("slide",part,"sld"),("layout",layout,"sldLayout"),("master",master,"sldMaster")}){if(file==null)continue;var x=Doc(file);if(x.Root?.Name!=P+root)throw Invalid();
                foreach(var (node,id) in PowerPointPreviewParagraphs.Keys(file,x)){token.ThrowIfCancellationRequested();if(node.Name!=A+"p"||node.Parent?.Name.LocalName!="txBody"||node.Ancestors().Any(n=>n.Name.LocalName is "extLst" or "timing" or "custDataLst"))continue;var fields=node.Descendants(A+"fld").ToArray();if(fields.Length==0)continue;
                    // Fields must be direct children of the paragraph.
                    if(fields.Any(f=>f.Parent!=node)||(fieldCount+=fields.Length)>20000)throw Invalid();
                    // A field may hold at most one each of rPr, pPr and t. Its t must be plain
                    // text, and no t or p may be nested inside rPr or pPr.
                    var original=new StringBuilder();var rendered=new StringBuilder();var fieldValues=new List<PowerPointFieldValue>();var segments=new List<PowerPointFieldSegment>();foreach(var child in node.Elements()){string text,value;int index=-1;if(child.Name==A+"fld"){if(child.Elements().Any(n=>n.Name!=A+"rPr"&&n.Name!=A+"pPr"&&n.Name!=A+"t")||child.Elements(A+"t").Count()>1||child.Elements(A+"rPr").Count()>1||child.Elements(A+"pPr").Count()>1||child.Element(A+"t")?.HasElements==true||(child.Elements().Where(n=>n.Name!=A+"t").Any(n=>n.Descendants().Any(t=>t.Name==A+"t"||t.Name==A+"p"))))throw Invalid();
                            // Offsets are recorded in both strings: a slidenum field saved as 3 on
                            // page 7 adds 3 characters to original and 7 to rendered. Empty runs
                            // add no segment, but every field does.
                            text=child.Element(A+"t")?.Value??"";var itemId=(string?)child.Attribute("id")??"";var type=(string?)child.Attribute("type")??"";if(itemId.Length>256||type.Length>256)throw Invalid();value=type=="slidenum"?page.ToString(CultureInfo.InvariantCulture):text;index=fieldValues.Count;fieldValues.Add(new(index,itemId,type,type=="slidenum"?"slideNumber":"savedText",original.Length,text.Length,rendered.Length,value.Length,text,value));
                        }else {text=string.Concat(child.Descendants(A+"t").Where(n=>n.Ancestors().FirstOrDefault(x=>x.Name.LocalName=="p")==node).Select(n=>n.Value));value=text;}if(text.Length>0||value.Length>0||index>=0)segments.Add(new(original.Length,text.Length,rendered.Length,value.Length,index));original.Append(text);rendered.Append(value);
                        if(original.Length>100000||rendered.Length>100000)throw Invalid();}
                    // The original text must match the preview reader's text for the same
                    // paragraph so the offsets line up with it. Combined text across the deck is
                    // capped at 2000000 characters.
                    if(original.ToString()!=PowerPointPreviewParagraphs.Text(node)||(surrogateText+=original.Length+rendered.Length)>2000000)throw Invalid();paragraphs.Add(new(pi,kind,file,id,original.ToString(),rendered.ToString(),fieldValues.ToArray(),segments.ToArray()));}}}
        return new PowerPointFieldSnapshot(1,Recovery.Hash(source),pages.ToArray(),paragraphs.ToArray());
    }
}
