/*
 * Writes a PDF straight to a caller's stream, emitting each page's page object, content stream and
 * image object as the page is added and recording every object's byte offset. Finish then writes
 * the catalog as object 1, the page tree as object 2, the cross-reference table and the trailer.
 * In searchable mode, objects 3 to 9 are kept for an invisible-text font built from every
 * character seen, plus its maps, descriptor, font program and info dictionary. Paint blacks out
 * mask rectangles in a raster before it is added. Export renders a job's arranged pages into a
 * temporary file and moves it to a new output path.
 */
using System.Globalization;
using JalriZa.Core;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Linq;
namespace JalriZa.Engine;
/// <summary>
/// offsets starts with slots 0 to 2 so the first page of a plain document gets number 3; characters
/// gives each distinct Unicode scalar a 2-byte code starting at 1.
/// </summary>
public sealed class RasterPdf:IDisposable{readonly Stream stream;readonly List<long>offsets=new(){0,0,0};readonly List<int>pages=new();bool finished;readonly bool searchable;readonly Dictionary<int,int>characters=new();public RasterPdf(Stream stream,bool searchable=false){this.stream=stream;this.searchable=searchable;Write("%PDF-1.7\n%JalriZa\n");}
void Write(string value)=>stream.Write(Encoding.ASCII.GetBytes(value));
/// <summary>
/// Grows the list with zeros up to id, then records where the object begins for the xref.
/// </summary>
void Start(int id){while(offsets.Count<=id)offsets.Add(0);offsets[id]=stream.Position;Write($"{id} 0 obj\n");}
/// <summary>
/// At most three decimals with invariant culture, so 595.2756 prints as 595.276 and no locale comma
/// enters the PDF.
/// </summary>
static string Number(double v)=>v.ToString("0.###",CultureInfo.InvariantCulture);
void ObjectStream(int id,string header,byte[]bytes){Start(id);Write($"<< {header} /Length {bytes.Length} >>\nstream\n");stream.Write(bytes);Write("\nendstream\nendobj\n");}
public void Add(Raster image,IReadOnlyList<TextLine>? text=null,int clockwiseDegrees=0,IReadOnlyList<BatesStamp>? bands=null)
{
 if(finished)throw new InvalidOperationException();
 if(clockwiseDegrees is not (0 or 90 or 180 or 270))throw new InvalidDataException("PDF 旋轉角度無效。");
 if(image.Width<1||image.Height<1||image.Bgra.Length!=checked(image.Width*image.Height*4)||!double.IsFinite(image.PageWidth+image.PageHeight)||image.PageWidth<=0||image.PageHeight<=0)throw new InvalidDataException("頁面影像無效。");
 if(text is not null&&!searchable)throw new InvalidOperationException("此 PDF 未啟用搜尋文字層。");
 // Page, content and image take three consecutive numbers at the list's end; the floor of 10 keeps
 // searchable pages clear of reserved objects 3 to 9, so the first searchable page uses 10, 11 and
 // 12.
 string textlayer=text is null?"":TextLayer(image,text);int pageId=Math.Max(searchable?10:3,offsets.Count),contentId=pageId+1,picture=pageId+2;
 double pageWidth=image.PageWidth,pageHeight=image.PageHeight,mediaWidth=pageWidth,mediaHeight=pageHeight;string matrix=Number(pageWidth)+" 0 0 "+Number(pageHeight)+" 0 0";int rotation=clockwiseDegrees;string imageMarks="",imageCommands="";
 if(bands!=null&&bands.Count>0)
 {
  if(searchable)throw new InvalidOperationException("卷證編號僅支援影像型遮蔽副本。");
  // With bands the rotation is baked into the matrix, /Rotate is forced to 0, and the media box
  // grows by every band height. Example: a 600 by 800 page at 90 degrees with a 50 bottom band and
  // a 30 top band gets media 800 by 680.
  bool turned=rotation is 90 or 270;mediaWidth=turned?pageHeight:pageWidth;mediaHeight=(turned?pageWidth:pageHeight)+bands.Sum(b=>b.BandHeight);
  double lower=bands.Where(b=>b.Bottom).Sum(b=>b.BandHeight);
  // The page image is lifted by the total height of bottom bands so it sits between the bottom and
  // top bands.
  matrix=rotation switch{90=>"0 "+Number(-pageWidth)+" "+Number(pageHeight)+" 0 0 "+Number(pageWidth+lower),180=>Number(-pageWidth)+" 0 0 "+Number(-pageHeight)+" "+Number(pageWidth)+" "+Number(pageHeight+lower),270=>"0 "+Number(pageWidth)+" "+Number(-pageHeight)+" 0 "+Number(pageHeight)+" "+Number(lower),_=>Number(pageWidth)+" 0 0 "+Number(pageHeight)+" 0 "+Number(lower)};
  rotation=0;
  for(int i=0;i<bands.Count;i++)
  {
   // Ink is centred vertically in its band, measured up from y 0 for bottom bands and down from
   // the media top otherwise.
   var band=bands[i];double y=(band.BandHeight-band.Ink.PageHeight)/2+(band.Bottom?0:mediaHeight-band.BandHeight);
   imageMarks+=$" /Mark{i} {picture+1+i} 0 R";imageCommands+=$"q {Number(band.Ink.PageWidth)} 0 0 {Number(band.Ink.PageHeight)} {Number(band.Left)} {Number(y)} cm /Mark{i} Do Q\n";
  }
 }
 pages.Add(pageId);Start(pageId);Write($"<< /Type /Page /Parent 2 0 R /Rotate {rotation} /MediaBox [0 0 {Number(mediaWidth)} {Number(mediaHeight)}] /Resources << {(searchable?"/Font << /OCR 3 0 R >> ":"")} /XObject << /Im {picture} 0 R{imageMarks} >> >> /Contents {contentId} 0 R >>\nendobj\n");
 // Band images take the numbers after the page image, matching the /Mark names in the resources.
 ObjectStream(contentId,"",Encoding.ASCII.GetBytes("q "+matrix+" cm /Im Do Q\n"+imageCommands+textlayer));WriteImage(picture,image);
 if(bands!=null)for(int i=0;i<bands.Count;i++)WriteImage(picture+i+1,bands[i].Ink);
}
internal void AddCompressed(CompressedPage frame)
{
 // The JPEG bytes go in unchanged under DCTDecode, with no rotation, bands or text layer.
 if(finished||searchable)throw new InvalidOperationException("壓縮頁面只適用於影像型 PDF。");int pageId=offsets.Count,contentId=pageId+1,imageId=pageId+2;string width=Number(frame.PageWidth),height=Number(frame.PageHeight);pages.Add(pageId);Start(pageId);
 Write($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {width} {height}] /Resources << /XObject << /Im {imageId} 0 R >> >> /Contents {contentId} 0 R >>\nendobj\n");
 ObjectStream(contentId,"",Encoding.ASCII.GetBytes($"q {width} 0 0 {height} 0 0 cm /Im Do Q\n"));
 ObjectStream(imageId,$"/Type /XObject /Subtype /Image /Width {frame.Width} /Height {frame.Height} /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode",frame.Jpeg);
}
void WriteImage(int picture,Raster image)
{
 using(var raw=new MemoryStream()){using(var z=new ZLibStream(raw,CompressionLevel.Fastest,true)){
   // BGRA becomes RGB by swapping blue and red and dropping alpha, one row at a time; leaveOpen
   // keeps raw readable after the zlib stream is closed and flushed.
   var row=new byte[image.Width*3];for(int y=0;y<image.Height;y++){for(int x=0;x<image.Width;x++){int i=(y*image.Width+x)*4;row[x*3]=image.Bgra[i+2];row[x*3+1]=image.Bgra[i+1];row[x*3+2]=image.Bgra[i];}z.Write(row);}
  }ObjectStream(picture,$"/Type /XObject /Subtype /Image /Width {image.Width} /Height {image.Height} /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /FlateDecode",raw.ToArray());}
}
string TextLayer(Raster image,IReadOnlyList<TextLine> lines)
{
 // Lines with invalid bounds, over 100000 characters, lone surrogates (the strict encoder throws)
 // or non-whitespace control characters throw, and blank lines are skipped. Text is normalized and
 // each rune gets a code reused document-wide, capped at 65534 so it fits four hex digits. Box
 // fractions use a top-left origin and are flipped to PDF's bottom-up space. Render mode 3 makes
 // text invisible. Tz stretches half-em glyphs to the box width: 200 wide, font 20, 10 runes gives
 // 200/(20*0.5*10)*100 = 200.
 var content=new StringBuilder();foreach(var line in lines){if(!line.Bounds.Valid||line.Text.Length>100000)throw new InvalidDataException("搜尋文字或座標無效。");new UTF8Encoding(false,true).GetByteCount(line.Text);if(line.Text.Any(c=>char.IsControl(c)&&!char.IsWhiteSpace(c)))throw new InvalidDataException("搜尋文字含無效控制字元。");var runes=line.Text.Normalize().EnumerateRunes().ToArray();if(runes.Length==0||string.IsNullOrWhiteSpace(line.Text))continue;var hex=new StringBuilder();foreach(var r in runes){if(!characters.TryGetValue(r.Value,out int code)){if(characters.Count==65534)throw new InvalidDataException("不同搜尋字元過多，請拆分 PDF。");code=characters.Count+1;characters[r.Value]=code;}hex.Append(code.ToString("X4",CultureInfo.InvariantCulture));}var b=line.Bounds;double font=b.Height*image.PageHeight,x=b.X*image.PageWidth,y=(1-b.Y-b.Height)*image.PageHeight;double scale=b.Width*image.PageWidth/(font*.5*runes.Length)*100;content.Append($"q BT /OCR {Number(font)} Tf 3 Tr {Number(scale)} Tz 1 0 0 1 {Number(x)} {Number(y)} Tm <{hex}> Tj ET Q\n");}
 return content.ToString();
}
void WriteFont()
{
 Start(3);Write("<< /Type /Font /Subtype /Type0 /BaseFont /JalriZaOCR /Encoding /Identity-H /DescendantFonts [4 0 R] /ToUnicode 6 0 R >>\nendobj\n");
 Start(4);Write("<< /Type /Font /Subtype /CIDFontType2 /BaseFont /JalriZaOCR /CIDSystemInfo << /Registry (Adobe) /Ordering (Identity) /Supplement 0 >> /CIDToGIDMap 5 0 R /FontDescriptor 7 0 R /DW 500 >>\nendobj\n");
 // Maps each code to the glyph id of the same number, with entry 0 left at zero.
 var map=new byte[2*(characters.Count+1)];for(int i=1;i<=characters.Count;i++){map[i*2]=(byte)(i>>8);map[i*2+1]=(byte)i;}ObjectStream(5,"",map);
 var cmap=new StringBuilder("/CIDInit /ProcSet findresource begin 12 dict begin begincmap\n/CIDSystemInfo << /Registry (Adobe) /Ordering (UCS) /Supplement 0 >> def\n/CMapName /JalriZaOCR def /CMapType 2 def\n1 begincodespacerange\n<0000> <FFFF>\nendcodespacerange\n");
 // Entries are written in blocks of 100, the bfchar block limit; targets are UTF-16BE hex, so
 // characters above U+FFFF map to surrogate pairs.
 foreach(var part in characters.Chunk(100)){cmap.Append($"{part.Length} beginbfchar\n");foreach(var item in part)cmap.Append($"<{item.Value:X4}> <{Convert.ToHexString(Encoding.BigEndianUnicode.GetBytes(char.ConvertFromUtf32(item.Key)))}>\n");cmap.Append("endbfchar\n");}
 cmap.Append("endcmap CMapName currentdict /CMap defineresource pop end end\n");ObjectStream(6,"",Encoding.ASCII.GetBytes(cmap.ToString()));
 Start(7);Write("<< /Type /FontDescriptor /FontName /JalriZaOCR /Flags 5 /FontBBox [0 0 500 1000] /ItalicAngle 0 /Ascent 1000 /Descent -1 /CapHeight 1000 /StemV 80 /FontFile2 8 0 R >>\nendobj\n");
 var data=SearchablePdfFont.Make(characters);ObjectStream(8,$"/Length1 {data.Length}",data);
}



/// <summary>
/// The inherited padding wins; otherwise manual masks get 1 pixel and others 3.
/// </summary>
public static double Margin(Mask mask)=>mask.Inherited?.Padding??(mask.Kind=="manual"?1:3);
/// <summary>
/// Normalized box to pixels, rounded outward and clamped to the image, with exclusive right and
/// bottom: width 1000, X 0.1, Width 0.2, margin 3 gives left 97 and right 303.
/// </summary>
internal static (int left,int top,int right,int bottom)MaskPixels(Raster image,Box b,double margin)=>(Math.Max(0,(int)Math.Floor(b.X*image.Width-margin)),Math.Max(0,(int)Math.Floor(b.Y*image.Height-margin)),Math.Min(image.Width,(int)Math.Ceiling((b.X+b.Width)*image.Width+margin)),Math.Min(image.Height,(int)Math.Ceiling((b.Y+b.Height)*image.Height+margin)));
public static void Paint(Raster image,IEnumerable<Mask> masks,Func<Mask,double>? marginFor=null,double marginScale=1)
{
 // Only enabled masks are painted; the margin is checked against 0 to 100 before marginScale
 // multiplies it. Covered pixels become opaque black.
 foreach(var m in masks.Where(m=>m.Enabled)){var b=m.Bounds;double margin=marginFor is null?Margin(m):marginFor(m);if(!double.IsFinite(margin)||margin<0||margin>100)throw new InvalidDataException("遮蔽邊距無效。");margin*=marginScale;if(!b.Valid)throw new InvalidDataException("遮蔽範圍無效。");var(left,top,right,bottom)=MaskPixels(image,b,margin);
 for(int y=top;y<bottom;y++)for(int x=left;x<right;x++){int i=(y*image.Width+x)*4;image.Bgra[i]=image.Bgra[i+1]=image.Bgra[i+2]=0;image.Bgra[i+3]=255;}}
}
/// <summary>
/// A second call returns at once. The font is written only here, because the full character set is
/// not known until every page is added.
/// </summary>
public void Finish(){if(finished)return;if(pages.Count==0)throw new InvalidOperationException("沒有頁面。");
 // Object 9 is the info dictionary, referenced from the trailer only in searchable mode.
 if(searchable){WriteFont();Start(9);Write("<< /Producer (JalriZa searchable OCR v1) >>\nendobj\n");}
 Start(1);Write("<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");Start(2);Write($"<< /Type /Pages /Count {pages.Count} /Kids [{string.Join(" ",pages.Select(i=>$"{i} 0 R"))}] >>\nendobj\n");
 // Offsets print as ten-digit fields, as the xref format requires.
 long xref=stream.Position;Write($"xref\n0 {offsets.Count}\n0000000000 65535 f \n");foreach(long o in offsets.Skip(1))Write($"{o:0000000000} 00000 n \n");Write($"trailer\n<< /Size {offsets.Count} /Root 1 0 R {(searchable?"/Info 9 0 R":"")} >>\nstartxref\n{xref}\n%%EOF\n");finished=true;}
/// <summary>
/// Does nothing; the caller owns the stream and must call Finish itself.
/// </summary>
public void Dispose(){}
public static async Task<string> Export(Job job,string? destination,CancellationToken token=default,PDFWorkspaceSelection? selection=null)
{
 // The default output sits beside the source, with a timestamp and six characters of a new GUID in
 // the name.
 job.ValidateExport();await LocalStore.ValidateSource(job,token);var arrangement=new RedactedPageArrangement(job,selection);string output=Path.GetFullPath(destination??Path.Combine(Path.GetDirectoryName(job.Source)!,Path.GetFileNameWithoutExtension(job.Source)+"_去識別化_"+DateTime.Now.ToString("yyyyMMdd_HHmmss")+"_"+Guid.NewGuid().ToString("N")[..6]+".pdf"));
 // Refuses the source path, compared case-insensitively, and any file that already exists.
 if(string.Equals(output,Path.GetFullPath(job.Source),StringComparison.OrdinalIgnoreCase)||File.Exists(output))throw new IOException("不覆寫原檔或既有輸出檔，請選擇新檔名。");
 // CreateNew on a GUID-named .partial file in JALRIZA_JOB_TEMP or the output folder means an
 // existing file is never reused.
 string tmp=Path.Combine(Environment.GetEnvironmentVariable("JALRIZA_JOB_TEMP")??Path.GetDirectoryName(output)!,Guid.NewGuid().ToString("N")+".partial");
 try{using(var fs=new FileStream(tmp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){using(var pdf=new RasterPdf(fs)){foreach(var item in arrangement.Pages)
				{token.ThrowIfCancellationRequested();Raster current;var copied=item.Copied;if(copied is not null)current=arrangement.Copies.Render(copied,2400,true,token);else{var blank=item.Blank;current=blank is not null?Imaging.Blank(blank,1600):Engine.Pdfium.Render(job.Source,item.SourcePage,2400);}
				// Masks are painted only on pages backed by a source page index.
				if(item.SourcePage>=0)Paint(current,job.Pages[item.SourcePage].Masks);
				// Flush(true) pushes the bytes to disk before the move.
				pdf.Add(current,null,item.ClockwiseDegrees);}pdf.Finish();fs.Flush(true);}}
  // Revalidating the source and arrangement after writing aborts the export if either changed
  // meanwhile; finally removes the partial file on any failure.
  await LocalStore.ValidateSource(job,token);arrangement.ValidateCurrent();token.ThrowIfCancellationRequested();File.Move(tmp,output);return output;}finally{if(File.Exists(tmp))File.Delete(tmp);}}
}
