/*
 * Builds a copy of a PowerPoint layer in which every table cell is painted a distinct solid colour
 * and labelled with that colour, its table and its grid position. Prepare reads the table
 * geometry, finds each table's XML grid, and recolours the cells. It then rewrites the slide part
 * and rezips the package, returning the bytes, their hash and the labels.
 */
using System.IO.Compression;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace JalriZa.Engine;

static class PowerPointCellProof
{
    static readonly XNamespace A = "http://schemas.openxmlformats.org/drawingml/2006/main";
    static readonly XNamespace P = "http://schemas.openxmlformats.org/presentationml/2006/main";
    internal static PowerPointCellProofData Prepare(PowerPointIsolatedPreview layer, CancellationToken token = default)
    {
        // The layer is rebuilt with cloned data and paragraph arrays, so the caller's arrays are
        // not the ones passed on.
        token.ThrowIfCancellationRequested();layer = layer with { Data = (byte[])layer.Data.Clone(), Paragraphs = (PowerPointPreviewParagraph[])layer.Paragraphs.Clone() };var geometry = PowerPointTableGeometry.Read(layer, token);var p = OfficeTablePackage.Read(layer.Data, "ppt/presentation.xml", token);var d = OfficeTablePackage.Xml(p, layer.Part);
        var labels = new List<OfficeCellProofLabel>();var frames = d.Descendants(P + "graphicFrame").ToArray();
        foreach (var table in geometry.Tables)
        {
            // Single throws unless exactly one frame carries the table's object ID, compared as an
            // invariant-culture string.
            token.ThrowIfCancellationRequested();var xrows = frames.Single(v => (string?)v.Element(P + "nvGraphicFramePr")?.Element(P + "cNvPr")?.Attribute("id") == table.ObjectID.ToString(System.Globalization.CultureInfo.InvariantCulture)).Element(A + "graphic")!.Element(A + "graphicData")!.Element(A + "tbl")!.Elements(A + "tr").Select(r => r.Elements(A + "tc").ToArray()).ToArray();
            foreach (var cell in table.Cells)
            {
                // Colours follow label count, e.g. first cell 0x510000+97=0x510061, second
                // 0x5100C2.
                var color = (uint)(0x510000 + ((labels.Count + 1) * 97));labels.Add(new(color,table.ObjectID,cell.Row,cell.Column,cell.SourceKeys));
                // Every grid slot a merged cell spans gets the same colour.
                for (var rr = cell.Row; rr < cell.Row + cell.RowSpan; rr++) for (var cc = cell.Column; cc < cell.Column + cell.ColumnSpan; cc++)
                {
                    // A new tcPr goes before any extLst.
                    var tc = xrows[rr][cc];var props = tc.Element(A + "tcPr");if (props is null){props=new("{http://schemas.openxmlformats.org/drawingml/2006/main}tcPr");var ext = tc.Element(A + "extLst");if (ext is null)tc.Add(props);else ext.AddBeforeSelf(props);}
                    // Existing fills are removed so the cell keeps one fill.
                    props.Elements().Where(n => n.Name.Namespace==A && n.Name.LocalName is "noFill" or "solidFill" or "gradFill" or "blipFill" or "pattFill" or "grpFill").Remove();
                    var fill = new XElement(A + "solidFill",new XElement(A + "srgbClr",new XAttribute("val", color.ToString("X6"))));PowerPointTextFlow.InsertCellProperty(props, fill);
                }
            }
        }
        if (labels.Count==0)throw PowerPointTableGeometry.Invalid();
        using (var changed=new MemoryStream()){using(var w=XmlWriter.Create(changed,new XmlWriterSettings{Encoding=new UTF8Encoding(false),Indent=false}))d.Save(w);p[layer.Part]=changed.ToArray();}
        using var z=new MemoryStream();
        // Ordinal-sorted entries and a fixed 1980 timestamp make identical input zip identically,
        // keeping the hash stable.
        using(var a=new ZipArchive(z,ZipArchiveMode.Create,true))foreach(var e in p.OrderBy(v=>v.Key,StringComparer.Ordinal)){var item=a.CreateEntry(e.Key,CompressionLevel.Optimal);item.LastWriteTime=new(1980,1,1,0,0,0,TimeSpan.Zero);using var s=item.Open();s.Write(e.Value);}
        var bytes=z.ToArray();return new(bytes,JalriZa.Core.Recovery.Hash(bytes),layer.LayerFingerprint,labels.ToArray());
    }
}
