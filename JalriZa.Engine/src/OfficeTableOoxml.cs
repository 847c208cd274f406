/*
 * Helpers for reading Office Open XML parts, plus checks for whether a Word paragraph, slide shape
 * or worksheet cell is hidden. Elements are matched by local name and by membership in a two-entry
 * namespace list, so each vocabulary is accepted under either of its two namespace URIs. Malformed
 * structure or values throw OfficeTablePackage.Invalid(). The visibility checks match local names
 * only, ignore namespaces, and return a Chinese reason label, or null when nothing hides the
 * content.
 */
using System.Xml.Linq;
using System.Globalization;
using System.Text;
using System.IO.Compression;

namespace JalriZa.Engine;
internal static class OfficeTableXml {
    /// <summary>
    /// Each array lists two namespace URIs for one vocabulary, and matching accepts either of them.
    /// </summary>
    public static readonly string[] Drawing = ["http://schemas.openxmlformats.org/drawingml/2006/main","http://purl.oclc.org/ooxml/drawingml/main"];
    public static readonly string[] Presentation = ["http://schemas.openxmlformats.org/presentationml/2006/main","http://purl.oclc.org/ooxml/presentationml/main"];
    public static readonly string[] Spreadsheet = ["http://schemas.openxmlformats.org/spreadsheetml/2006/main","http://purl.oclc.org/ooxml/spreadsheetml/main"];
    public static XElement[] Children(XContainer node,string name,string[] ns)=>node==null?[]:node.Elements().Where(e=>e.Name.LocalName==name&&ns.Contains(e.Name.NamespaceName)).ToArray();
    public static XElement[] Descendants(XContainer node,string name,string[] ns)=>node.Descendants().Where(e=>e.Name.LocalName==name&&ns.Contains(e.Name.NamespaceName)).ToArray();
    /// <summary>
    /// Finding no matching child returns null. Finding two or more throws, so a part that repeats a
    /// singular element is rejected.
    /// </summary>
    public static XElement? One(XContainer node,string name,string[] ns){var found=Children(node,name,ns);if(found.Length>1)throw OfficeTablePackage.Invalid();return found.FirstOrDefault();}
    public static string? Attr(XElement? node,string name)=>(string?)node?.Attribute(name);
    /// <summary>
    /// A null value means the attribute is absent and gives the fallback. Empty text, a sign,
    /// whitespace or any non-digit throws, as does a value outside [minimum, maximum]. For example
    /// "007" with maximum 10 gives 7, and "-1" throws.
    /// </summary>
    public static int Integer(string? raw,int fallback,int maximum,int minimum=0){if(raw==null)return fallback;int value;if(raw.Length==0||raw.Any(c=>c<'0'||c>'9')||!int.TryParse(raw,System.Globalization.NumberStyles.None,CultureInfo.InvariantCulture,out value)||value<minimum||value>maximum)throw OfficeTablePackage.Invalid();return value;}
    /// <summary>
    /// Only the four exact literals are accepted, so "True" or "yes" throws.
    /// </summary>
    public static bool Bool(string? raw,bool fallback=false){if(raw==null)return fallback;if(raw!="0"&&raw!="1"&&raw!="true"&&raw!="false")throw OfficeTablePackage.Invalid();return raw=="1"||raw=="true";}
    public static XElement Root(XDocument document,string name,string[] ns){var root=document.Root;return root!=null&&root.Name.LocalName==name&&ns.Contains(root.Name.NamespaceName)?root:throw OfficeTablePackage.Invalid();}
    /// <summary>
    /// Joins the text of every t element under node except those nested in an rPh element between
    /// that t and node, then decodes the escapes.
    /// </summary>
    public static string SpreadsheetText(XElement? node)=>node==null?"":DecodeEscapes(string.Concat(Descendants(node,"t",Spreadsheet).Where(n=>!n.Ancestors().TakeWhile(a=>a!=node).Any(a=>a.Name.LocalName=="rPh"&&Spreadsheet.Contains(a.Name.NamespaceName))).Select(n=>n.Value)));
    /// <summary>
    /// Each _xHHHH_ sequence (either case of x) becomes that single UTF-16 code unit, so "_x0041_"
    /// gives "A". The decoded text must then contain only properly paired surrogates: a lone
    /// "_xD800_" or a low surrogate without a preceding high one throws.
    /// </summary>
    public static string DecodeEscapes(string text){var result=new StringBuilder();for(var i=0;i<text.Length;){if(i+7<=text.Length&&text[i]=='_'&&(text[i+1]=='X'||text[i+1]=='x')&&text[i+6]=='_'&&text.AsSpan(i+2,4).ToArray().All(Uri.IsHexDigit)){result.Append((char)ushort.Parse(text.AsSpan(i+2,4),NumberStyles.HexNumber,CultureInfo.InvariantCulture));i+=7;}else result.Append(text[i++]);}var stored=result.ToString();for(var j=0;j<stored.Length;j++)if(char.IsHighSurrogate(stored[j])){if(++j>=stored.Length||!char.IsLowSurrogate(stored[j]))throw OfficeTablePackage.Invalid();}else if(char.IsLowSurrogate(stored[j]))throw OfficeTablePackage.Invalid();return stored;}
}
internal static class OfficeVisibility {
    /// <summary>
    /// The comparison ignores case. A null or unrecognized value is neither On nor Off.
    /// </summary>
    private static bool On(string? value)=>value?.ToLowerInvariant() is "1" or "true" or "on";
    private static bool Off(string? value)=>value?.ToLowerInvariant() is "0" or "false" or "off";
    /// <summary>
    /// Checks run in priority order. First, a vanish or webHidden element whose val is not an
    /// explicit off value counts as hidden text, even when val is missing. Next comes any
    /// deleted-revision text. Last, walking upward from the paragraph, the nearest sld with show
    /// off or shape element whose nv* child's cNvPr is hidden supplies the reason.
    /// </summary>
    public static string? Paragraph(XElement paragraph)=>paragraph.Descendants().Any(e=>e.Name.LocalName is "vanish" or "webHidden"&&!Off(e.Attributes().FirstOrDefault(a=>a.Name.LocalName=="val")?.Value))?"含隱藏文字設定":paragraph.Descendants().Any(e=>e.Name.LocalName=="delText")?"含修訂刪除文字":paragraph.AncestorsAndSelf().Select(e=>e.Name.LocalName=="sld"&&Off((string?)e.Attribute("show"))?"隱藏投影片":e.Name.LocalName is "sp" or "grpSp" or "graphicFrame"&&e.Elements().Where(x=>x.Name.LocalName.StartsWith("nv")).SelectMany(x=>x.Elements()).Any(x=>x.Name.LocalName=="cNvPr"&&On((string?)x.Attribute("hidden")))?"隱藏物件":null).FirstOrDefault(reason=>reason!=null);
    /// <summary>
    /// A column counts as hidden when it is marked hidden or has zero width. Ranges with unparsable
    /// bounds, min below 1, max below min or max above 16384 are skipped silently rather than
    /// rejected. For example min=2, max=4 adds {2,3,4}.
    /// </summary>
    public static HashSet<int> HiddenColumns(XDocument worksheet){var hidden=new HashSet<int>();foreach(var column in worksheet.Descendants().Where(e=>e.Name.LocalName=="col")){if(!On((string?)column.Attribute("hidden"))&&!Zero((string?)column.Attribute("width")))continue;if(!int.TryParse((string?)column.Attribute("min"),out var first)||!int.TryParse((string?)column.Attribute("max"),out var last)||first<1||last<first||last>16384)continue;hidden.UnionWith(Enumerable.Range(first,last-first+1));}return hidden;}
    private static bool Zero(string? value)=>double.TryParse(value,NumberStyles.Float,CultureInfo.InvariantCulture,out var width)&&width==0;
    /// <summary>
    /// Sheet visibility wins over row, and row wins over column. A row is hidden when it is marked
    /// hidden or its height is zero. The column number comes from the leading letters of the cell
    /// reference in base 26: "AB12" gives A=1, then 1*26+2=28. References with no letters or more
    /// than three letters return null.
    /// </summary>
    public static string? Cell(XElement cell,HashSet<int> hiddenColumns,bool hiddenSheet){if(hiddenSheet)return"隱藏工作表";if(On((string?)cell.Parent?.Attribute("hidden"))||Zero((string?)cell.Parent?.Attribute("ht")))return"隱藏列";var name=((string?)cell.Attribute("r")??"").TakeWhile(char.IsAsciiLetter).Select(char.ToUpperInvariant).ToArray();if(name.Length is<1 or>3)return null;var column=name.Aggregate(0,(value,c)=>value*26+c-'A'+1);return hiddenColumns.Contains(column)?"隱藏欄":null;}
}
