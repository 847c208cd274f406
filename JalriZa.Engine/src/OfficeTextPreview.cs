/*
 * Describes layered Office preview input and its result, page preview and layout records; Validate
 * throws Invalid's exception on any failed check, and the declared Version must equal what
 * VersionFor derives from the layers' features.
 */
using System.Collections.Generic; using System.IO; using System.Linq;
using RV=JalriZa.Core;
namespace JalriZa.Engine;
public sealed record OfficePreviewLayer(byte[] Data,string Fingerprint,double[] Matrix,int GeneratedMatteVersion=0,int Contents=0,int[]?TextBlockIDs=null);
public sealed record OfficePreviewComposition(int Version,double Width,double Height,OfficePreviewLayer[] Layers){
 /// <summary>
 /// Limit on the running total of all layers' data lengths.
 /// </summary>
 public const int MaximumBytes=16*1024*1024;
 public void Validate(){static bool Dimension(double value)=>double.IsFinite(value)&&value>=1&&value<=14400;
   if(Version is not(1 or 2 or 3 or 4) || !Dimension(Width) || !Dimension(Height) || Layers==null || Layers.Length is<1 or>32)throw Invalid();
   // Version must agree exactly with chosen capabilities, not only satisfy a lower bound.
   if(Version!=VersionFor(Layers))throw Invalid();
   // The long total is checked after each addition, so two 10 MiB layers fail on the second.
   long bytes=0;foreach(var layer in Layers){if(layer?.Data==null||layer.GeneratedMatteVersion is not(0 or 1)||layer.Contents is not(0 or 1 or 2)||
     layer.Data.Length==0||(bytes+=layer.Data.Length)>MaximumBytes||layer.Fingerprint!=RV.Recovery.Hash(layer.Data)||
     layer.Matrix==null||layer.Matrix.Length!=6||layer.Matrix.Any(v=>!double.IsFinite(v)||Math.Abs(v)>1_000_000))throw Invalid();
    // Comparing with the sorted distinct set requires strictly ascending IDs: [2,5,9] passes,
    // [5,2] or [2,2] fail.
    var ids=layer.TextBlockIDs;if(ids!=null&&(layer.Contents!=2||layer.GeneratedMatteVersion!=0||ids.Length is<1 or>20000||
      ids.Any(v=>v is<0 or>=20000)||!ids.SequenceEqual(ids.Distinct().Order())))throw Invalid();
    // The determinant of the first four entries must have magnitude between 1e-6 and 1e6.
    var a=layer.Matrix;double determinant=a[0]*a[3]-a[1]*a[2];if(Math.Abs(determinant)<1e-6||Math.Abs(determinant)>1_000_000)throw Invalid();}}
 /// <summary>
 /// Contents 2 without IDs yields 3.
 /// </summary>
 internal static int VersionFor(IEnumerable<OfficePreviewLayer> layers)=>layers.Any(l=>l?.TextBlockIDs!=null)?4:layers.Any(l=>l!=null&&l.Contents!=0)?3:layers.Any(l=>l?.GeneratedMatteVersion==1)?2:1;
 internal static InvalidDataException Invalid()=>new("Office預覽圖層無法核對，未合成。");}
public sealed record OfficePreviewCompositionResult(int Version,byte[] Data,string Fingerprint,int Pages);
public record OfficePagePreview(RV.Raster Raster,RV.Box[] Highlights);
public record OfficeLayout(string Path,int Pages,string[] Marks,string?SourceFingerprint=null,string?PreviewFingerprint=null);
