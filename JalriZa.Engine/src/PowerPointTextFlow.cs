/*
 * Rewrites and inspects PowerPoint packages so that a preview renderer shows slides the way Office
 * lays them out. NeedsDocumentPreview loads every XML and relationship part under ppt/ and reports
 * slides with grouped tables that are rotated or flipped, or with slide-number fields when
 * numbering does not start at 1. PrepareIndexedPreview loads the same parts with whitespace kept,
 * turns inherited automatic numbering into explicit markers or literal labels, and normalizes
 * tables. Changed parts are saved into a new archive while all other entries are copied unchanged.
 * Relationship lookups, placeholder matching and style inheritance are resolved through the shared
 * part dictionary.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Buffers;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using System.Globalization;
using System.Runtime.CompilerServices;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Annotations;
using PdfSharp.Pdf.Filters;
using SkiaSharp;
using JalriZa.Core;

namespace JalriZa.Engine;

internal sealed partial class PowerPointTextFlow
{
    /// <summary>
    /// Maps each loaded part name to its parsed document; every relationship, layout, master and
    /// theme lookup reads from it.
    /// </summary>
    private Dictionary<string,XDocument> documents;
    /// <summary>
    /// Emu is the number of EMUs in one point, so 914400 EMU converts to 72 pt.
    /// </summary>
    private const double Emu=12_700, Gap=6;
    /// <summary>
    /// Set to every entry name in the source archive when a preview is prepared, and empty
    /// otherwise.
    /// </summary>
    private HashSet<string> previewPartNames;
    /// <summary>
    /// Part names that table passes record as needing to be written; those missing from the source
    /// archive are created as new entries.
    /// </summary>
    private readonly HashSet<string> previewRelationships=new();
    public PowerPointTextFlow(Dictionary<string,XDocument> parts)
    {
        documents=parts;
        previewPartNames=new(StringComparer.Ordinal);
    }
    /// <summary>
    /// Walks the styles in order and returns the first child in the drawing namespace whose local
    /// name is one of the names, so earlier styles override later ones.
    /// </summary>
    private static XElement? StyleChoice(IEnumerable<XElement> styles,params string[] names)=>
        styles.Select(s=>s.Elements().FirstOrDefault(n=>n.Name.Namespace==A&&names.Contains(n.Name.LocalName))).FirstOrDefault(n=>n!=null);
    internal static bool NeedsDocumentPreview(byte[] bytes,CancellationToken token=default)
    {
        var documents=new Dictionary<string,XDocument>();
        using var input=new MemoryStream(bytes);using var zip=new ZipArchive(input);
        // Only ppt/ parts ending in .xml or .rels are parsed; media and other entries are never
        // loaded.
        foreach(var entry in zip.Entries.Where(e=>e.FullName.StartsWith("ppt/",StringComparison.Ordinal)&&(e.FullName.EndsWith(".xml",StringComparison.Ordinal)||e.FullName.EndsWith(".rels",StringComparison.Ordinal))))
        {
            token.ThrowIfCancellationRequested();using var stream=entry.Open();
            // DTDs are refused, no resolver is used and each part is capped at 64M characters, so
            // hostile packages fail while loading instead of expanding.
            using var reader=XmlReader.Create(stream,new(){DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=64*1024*1024});
            documents.Add(entry.FullName,XDocument.Load(reader));
        }
        var flow=new PowerPointTextFlow(documents);
        // Missing attribute means numbering starts at 1, so the slide-number check below is
        // skipped.
        var first=Attr(documents.GetValueOrDefault("ppt/presentation.xml")?.Root,"firstSlideNum");
        foreach(var(name,document)in documents.Where(p=>p.Key.StartsWith("ppt/slides/",StringComparison.Ordinal)&&p.Key.EndsWith(".xml",StringComparison.Ordinal)))
        {
            token.ThrowIfCancellationRequested();
            foreach(var group in document.Descendants(P+"grpSp").Where(g=>g.Descendants(A+"tbl").Any()))
            {
                var transform=group.Element(P+"grpSpPr")?.Element(A+"xfrm");var rot=Attr(transform,"rot");
                // Rotation is stored in 60000ths of a degree, so 21600000 is a full turn; 10800000
                // (180°) leaves a remainder and needs a preview, and an unparsable value counts
                // the same way.
                if(rot!=null&&(!long.TryParse(rot,NumberStyles.Integer,CultureInfo.InvariantCulture,out var angle)||angle%21600000!=0))return true;
                // Any flip value other than "0" or "false" counts as set.
                if(new[]{"flipH","flipV"}.Any(n=>{var value=Attr(transform,n);return value!=null&&value!="0"&&value!="false";}))return true;
            }
            if(first!=null&&(!long.TryParse(first,NumberStyles.Integer,CultureInfo.InvariantCulture,out var number)||number!=1))
            {
                // Slide-number fields are searched in the slide's layout and the layout's master,
                // found through the relationship parts.
                string? layout=flow.Related(name,"slideLayout"),master=layout==null?null:flow.Related(layout,"slideMaster");
                if(new[]{layout,master}.Where(n=>n!=null).Any(n=>documents.GetValueOrDefault(n!)?.Descendants(A+"fld").Any(f=>Attr(f,"type")=="slidenum")==true)) return true;
            }
        }
        return false;
    }
    internal static byte[] PrepareNumberedPreview(byte[] bytes,CancellationToken token=default)=>PrepareIndexedPreview(bytes,token).Data;
    internal static PowerPointPreparedPreview PrepareIndexedPreview(byte[] bytes,CancellationToken token=default)
    {
        var numbers=new PowerPointPreviewParagraphs();
        token.ThrowIfCancellationRequested();
        using var input=new MemoryStream(bytes);using var zip=new ZipArchive(input);
        var parts=new Dictionary<string,XDocument>();
        foreach(var e in zip.Entries.Where(e=>e.FullName.StartsWith("ppt/",StringComparison.Ordinal)&&(e.FullName.EndsWith(".xml",StringComparison.Ordinal)||e.FullName.EndsWith(".rels",StringComparison.Ordinal))))
        {token.ThrowIfCancellationRequested();using var s=e.Open();using var r=XmlReader.Create(s,new(){DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=64*1024*1024});parts[e.FullName]=XDocument.Load(r,LoadOptions.PreserveWhitespace);}
        // The paragraph state is captured before any edit so Finish can later report what changed.
        numbers.Capture(parts,token);
        var flow=new PowerPointTextFlow(parts){previewPartNames=zip.Entries.Select(e=>e.FullName).ToHashSet(StringComparer.Ordinal)};
        var changed=new HashSet<string>();
        // ToArray snapshots the slide list first, since later steps may add parts to the
        // dictionary.
        foreach(var(name,document)in parts.Where(p=>p.Key.StartsWith("ppt/slides/slide",StringComparison.Ordinal)&&p.Key.EndsWith(".xml",StringComparison.Ordinal)).ToArray())
        {
            foreach(var group in document.Descendants(P+"grpSp").Where(g=>g.Descendants(A+"tbl").Any()))
            {
                var box=group.Element(P+"grpSpPr")?.Element(A+"xfrm");
                double angle=N(box,"rot",double.NaN);
                // Unlike NeedsDocumentPreview, a rotated grouped table stops preparation with an
                // error, because the rewritten layout could not be trusted.
                if(Attr(box,"rot")!=null&&(!double.IsFinite(angle)||angle%21_600_000!=0)) throw new InvalidDataException("此簡報含旋轉群組內的表格，目前無法可靠呈現原始版面。請先在 Office 轉存 PDF，再開啟 PDF 處理；原檔及工作紀錄仍保留。");
            }
            foreach(var body in document.Descendants().Where(e=>e.Name.LocalName=="txBody"&&(e.Name.Namespace==A||e.Name.Namespace==P)))
            {
                // Only text bodies inside a shape or graphic frame are numbered; a body without
                // such an owner is skipped.
                var owner=body.Ancestors().FirstOrDefault(e=>e.Name.Namespace==P&&e.Name.LocalName is "sp" or "graphicFrame");
                if(owner==null)continue;
                // One sequence per text body, so numbering restarts in each shape or table cell
                // body.
                var run=new NumberSequence();
                foreach(var paragraph in body.Elements(A+"p"))
                {
                    token.ThrowIfCancellationRequested();
                    // The style chain runs from the paragraph's own properties down to master and
                    // default styles; NumberSequence decides from it whether this paragraph
                    // carries a number.
                    var styles=flow.ParagraphStyles(paragraph,body,name,owner).ToArray();
                    var number=run.Next(paragraph,styles);if(number==null)continue;
                    // A missing a:pPr is created as the first child, because the schema requires
                    // it before the runs.
                    var properties=paragraph.Element(A+"pPr");if(properties==null)paragraph.AddFirst(properties=new(A+"pPr"));
                    XElement marker;
                    string? label=LocalizedNumberLabel(Attr(number.Value.Style,"type")??"",number.Value.Value);
                    // When a label is produced, the number becomes literal text and the bullet is
                    // turned off; otherwise the inherited numbering style is copied with an
                    // explicit startAt so the renderer cannot restart it.
                    if(label!=null)
                    {
                        string before=PowerPointPreviewParagraphs.Text(paragraph);InsertPreviewLabel(label,paragraph,properties,styles);
                        // The added label is recorded only when the insertion actually changed the
                        // paragraph text.
                        if(PowerPointPreviewParagraphs.Text(paragraph)!=before)numbers.Added(label+"\t",paragraph);
                        marker=new(A+"buNone");
                    }
                    else{marker=new(number.Value.Style);marker.SetAttributeValue("startAt",number.Value.Value);}
                    // Every existing bullet choice is removed first so exactly one marker remains.
                    properties.Elements().Where(e=>e.Name.Namespace==A&&e.Name.LocalName is "buNone" or "buChar" or "buBlip" or "buAutoNum").Remove();
                    // The marker goes before tabLst, defRPr or extLst to keep the schema's element
                    // order inside a:pPr.
                    var anchor=properties.Elements().FirstOrDefault(e=>e.Name.Namespace==A&&e.Name.LocalName is "tabLst" or "defRPr" or "extLst");
                    if(anchor!=null)anchor.AddBeforeSelf(marker);else properties.Add(marker);
                    changed.Add(name);
                }
            }
            // Each table pass reports whether it modified the table, and any change marks the
            // slide for saving.
            foreach(var table in document.Descendants(A+"tbl"))
            {if(flow.NormalizeBuiltinStyleReference(table))changed.Add(name);if(flow.MaterializeIntersectingTableStyles(table,name,token))changed.Add(name);if(flow.CollapseMergedPreviewColumns(table,name))changed.Add(name);if(flow.CollapseMergedPreviewRows(table,name))changed.Add(name);}
        }
        changed.UnionWith(flow.previewRelationships);
        var paragraphs=numbers.Finish(parts,token);
        string source=Recovery.Hash(bytes);
        // With nothing changed the original bytes are returned, and the source hash doubles as the
        // result hash.
        if(changed.Count==0)return new(bytes,source,source,paragraphs);
        using var output=new MemoryStream();
        using(var archive=new ZipArchive(output,ZipArchiveMode.Create,true))
        {
            foreach(var entry in zip.Entries)
            {var n=archive.CreateEntry(entry.FullName,CompressionLevel.Optimal);n.LastWriteTime=entry.LastWriteTime;
             using var s=n.Open();
             // Edited parts are saved without formatting; every other entry is copied from the
             // source stream untouched.
             if(changed.Contains(entry.FullName))parts[entry.FullName].Save(s,SaveOptions.DisableFormatting);else using(var old=entry.Open())old.CopyTo(s);}
            foreach(string name in flow.previewRelationships.Where(n=>zip.GetEntry(n)==null))
            {var n=archive.CreateEntry(name,CompressionLevel.Optimal);n.LastWriteTime=new(1980,1,1,0,0,0,TimeSpan.Zero);
             using var s=n.Open();parts[name].Save(s,SaveOptions.DisableFormatting);}
        }
        var result=output.ToArray();return new(result,source,Recovery.Hash(result),paragraphs);
    }
    static string? Attr(XElement? n,string key)=>(string?)n?.Attribute(key);
    /// <summary>
    /// Parses with the invariant culture and rejects NaN and infinities, returning the fallback for
    /// missing, malformed or non-finite values.
    /// </summary>
    static double N(XElement? n,string key,double fallback=0)=>double.TryParse(Attr(n,key),NumberStyles.Float,CultureInfo.InvariantCulture,out var v)&&double.IsFinite(v)?v:fallback;
    static InvalidDataException Unsupported(string reason)=>new("簡報改稿無法安全重排："+reason+"。原檔及已採用改稿仍保留，請調整該物件後重試。");
    /// <summary>
    /// The fallback is given in points and scaled to EMUs before parsing, so both paths return
    /// points.
    /// </summary>
    static double Points(XElement? n,string key,double fallback=0)=>N(n,key,fallback*Emu)/Emu;
    /// <summary>
    /// For ppt/slides/slide1.xml this yields ppt/slides/_rels/slide1.xml.rels.
    /// </summary>
    static string RelPath(string part)=>Path.GetDirectoryName(part)!.Replace('\\','/')+"/_rels/"+Path.GetFileName(part)+".rels";
    static string Target(string part,string target)
    {
        // A leading slash marks a package-absolute target; anything else is resolved against the
        // source part's folder.
        var raw=(target.StartsWith('/')?target:Path.GetDirectoryName(part)+"/"+target).Replace('\\','/');
        var output=new List<string>();
        // From ppt/slides/slide1.xml, ../slideLayouts/slideLayout2.xml resolves to
        // ppt/slideLayouts/slideLayout2.xml; empty and "." segments are dropped, so the result has
        // no leading slash.
        foreach(string piece in raw.Split('/'))
            if(piece is ""or ".") continue;
            else if(piece=="..")
            {
                // A ".." that would climb above the package root is rejected.
                if(output.Count==0)throw Unsupported("關聯路徑無效");
                output.RemoveAt(output.Count-1);
            }
            else output.Add(piece);
        return string.Join('/',output);
    }
    string? Related(string part,string kind)
    {
        // A part with no relationship part, or one with no root, has no related part.
        var relations=documents.GetValueOrDefault(RelPath(part));if(relations?.Root==null)return null;
        // Returns the first internal relationship of the requested type; external targets are
        // ignored because they are not package parts.
        return relations.Root.Elements(Rel+"Relationship")
            .Where(r=>Attr(r,"Type")==R.NamespaceName+"/"+kind&&Attr(r,"TargetMode")!="External")
            .Select(r=>Target(part,Attr(r,"Target")??"")).FirstOrDefault();
    }
    /// <summary>
    /// Ordinary shapes keep the transform in spPr, graphic frames in p:xfrm and groups in grpSpPr.
    /// </summary>
    static XElement? Transform(XElement shape)=>
        shape.Element(P+"spPr")?.Element(A+"xfrm")??shape.Element(P+"xfrm")
        ?? shape.Element(P+"grpSpPr")?.Element(A+"xfrm");
    static Box? Bounds(XElement shape)
    {
        var transform=Transform(shape);var off=transform?.Element(A+"off");var extent=transform?.Element(A+"ext");
        // Without both an offset and an extent there are no bounds.
        return off==null||extent==null?null:new(Points(off,"x"),Points(off,"y"),Points(extent,"cx"),Points(extent,"cy"));
    }
    static Box? ObstacleBounds(XElement shape)
    {
        var raw=Bounds(shape);if(raw==null)return null;
        // Rotation arrives in 60000ths of a degree and is converted to radians.
        double rot=N(Transform(shape),"rot")/60_000*Math.PI/180;
        double c=Math.Abs(raw.W*Math.Cos(rot))+Math.Abs(raw.H*Math.Sin(rot)),
               h=Math.Abs(raw.W*Math.Sin(rot))+Math.Abs(raw.H*Math.Cos(rot));
        // Returns the axis-aligned box of the rotated shape around the same centre; a 100×50 box
        // at 90° becomes 50×100, shifted 25 right and 25 up.
        return new(raw.X+(raw.W-c)/2,raw.Y+(raw.H-h)/2,c,h);
    }
    static List<Placement> Placements(XElement tree,HashSet<XElement> changed)
    {
        // CollectPlacements walks the tree with the group transforms in points, flips included.
        var state=(result:new List<Placement>(),changed);
        // The walk begins with no enclosing group elements.
        CollectPlacements(tree,Array.Empty<XElement>(),1,1,0,0,ref state);
        return state.result;
    }
    static void Geometry(XElement shape,Box box)
    {
        var t=Transform(shape);if(t==null)throw Unsupported("物件沒有位置");
        t.Element(A+"off")!.SetAttributeValue("x",Math.Round(box.X*Emu));
        t.Element(A+"off")!.SetAttributeValue("y",Math.Round(box.Y*Emu));
        t.Element(A+"ext")!.SetAttributeValue("cx",Math.Round(box.W*Emu));
        // Height is rounded up rather than to nearest, so the written box is never shorter than
        // the computed height.
        t.Element(A+"ext")!.SetAttributeValue("cy",Math.Ceiling(box.H*Emu));
    }
    static XElement? Placeholder(XElement shape)=>shape.Descendants(P+"ph").FirstOrDefault();
    XElement? MatchShape(string? part,XElement original)
    {
        var ph=Placeholder(original);if(ph==null||part==null)return null;
        var shapes=documents.GetValueOrDefault(part)?.Descendants(P+"sp").Where(s=>Placeholder(s)!=null).ToArray()??Array.Empty<XElement>();
        // Placeholders match by idx and type, then by type alone; absent attributes compare equal,
        // so untyped placeholders match each other.
        return shapes.FirstOrDefault(s=>Attr(Placeholder(s),"idx")==Attr(ph,"idx")&&Attr(Placeholder(s),"type")==Attr(ph,"type"))??
               shapes.FirstOrDefault(s=>Attr(Placeholder(s),"type")==Attr(ph,"type"));
    }
    /// <summary>The bullet or numbering choice written directly in a:pPr, if any.</summary>
    static XElement? NormalNumberMarker(XElement properties)=>
        properties.Elements().FirstOrDefault(e=>e.Name.Namespace==A&&e.Name.LocalName is "buNone" or "buChar" or "buBlip" or "buAutoNum");
    /// <summary>The marker set in the element's own a:pPr, if any.</summary>
    static XElement? LocalNumberMarker(XElement? node)=>node?.Element(A+"pPr") is {} properties?NormalNumberMarker(properties):null;
    IEnumerable<XElement> ParagraphStyles(XElement paragraph,XElement body,string part,XElement shape)
    {
        var properties=paragraph.Element(A+"pPr");
        // When the paragraph's own a:pPr holds a marker the caller needs nothing more; the loop
        // below also stops at the paragraph, so the chain is at most that a:pPr.
        if(LocalNumberMarker(properties)!=null)yield break;
        // A list style at paragraph-property scope is the most specific
        // numbering source; otherwise English text can inherit CJK indents.
        if(properties!=null&&NormalNumberMarker(properties)!=null)yield return properties;
        var ph=Placeholder(shape);var layoutPart=Related(part,"slideLayout");var layout=MatchShape(layoutPart,shape);var master=MatchShape(layoutPart==null?null:Related(layoutPart,"slideMaster"),shape);
        foreach(var n in new[]{paragraph,body}){if(LocalNumberMarker(n)!=null)yield break;var p=n.Element(A+"pPr");if(p!=null)yield return p;}
        // The placeholder is yielded as a detached copy carrying only its attributes.
        yield return shape;if(ph!=null)yield return new XElement(P+"ph",ph.Attributes());
        // The zero-based lvl attribute maps to a level element name: lvl="2" gives lvl3pPr, values
        // are clamped to 1–9, and a missing or unparsable level gives lvl1pPr.
        var levelName=properties?.Attribute("lvl")==null?"lvl1pPr":"lvl"+(int.TryParse((string)properties.Attribute("lvl")!,out var lv)?Math.Clamp((lv+1),1,9)+"pPr":"1pPr");
        foreach(var owner in new[]{layout,master}){var level=owner?.Descendants().FirstOrDefault(e=>e.Name.LocalName==levelName&&e.Name.Namespace==A);if(level!=null)yield return level;}
        // Text styles are read from the part's document, falling back to the document that
        // contains the shape.
        var list=documents.GetValueOrDefault(part)?.Root??shape.Document?.Root;
        // Title and centred-title placeholders use titleStyle; everything else uses bodyStyle.
        var style=list?.Descendants(P+"txStyles").FirstOrDefault()?.Elements().FirstOrDefault(e=>e.Name.LocalName==(ph?.Attribute("type")?.Value is "title" or "ctrTitle"?"titleStyle":"bodyStyle"));
        var defaults=list?.Descendants(P+"defaultTextStyle").FirstOrDefault();
        foreach(var root in new[]{style,defaults})
            if(root!=null)
            {
                // A missing defPPr or level entry falls back to lvl1pPr, so the same element can
                // appear twice in the chain.
                foreach(var e in new[]{"defPPr",levelName}){var n=root.Element(A+e)??root.Elements(A+"lvl1pPr").FirstOrDefault();if(n!=null)yield return n;}
            }
    }
    string? Typeface(string part,string? value)
    {
        // A non-empty name not starting with '+' is a concrete font and is returned as is; a null
        // or empty value falls through and resolves to the minor Latin theme font.
        if(!string.IsNullOrEmpty(value)&&!(value.StartsWith('+')))return value;
        string? layout=Related(part,"slideLayout"),master=layout==null?null:Related(layout,"slideMaster");
        // A theme override on the slide wins, then one on the layout, then the master's theme.
        string? theme=Related(part,"themeOverride")??(layout==null?null:Related(layout,"themeOverride"))??
            (master==null?null:Related(master,"theme"));
        if(theme==null)return null;
        var scheme=documents.GetValueOrDefault(theme)?.Descendants(A+"fontScheme").FirstOrDefault();
        // A "+mj" prefix selects the major font set and anything else the minor one; a "-ea"
        // suffix selects the East Asian face.
        var fonts=scheme?.Element(A+(value?.StartsWith("+mj",StringComparison.Ordinal)==true?"majorFont":"minorFont"));
        string? face=Attr(fonts?.Element(A+(value?.EndsWith("-ea",StringComparison.Ordinal)==true?"ea":"latin")),"typeface");
        if(string.IsNullOrEmpty(face)&&value?.EndsWith("-ea",StringComparison.Ordinal)==true)
            face=Attr(fonts?.Elements(A+"font").FirstOrDefault(n=>Attr(n,"script")=="Hant"),"typeface");
        return string.IsNullOrEmpty(face)?null:face;
    }
}
