/*
 * Binds each expected table cell of an isolated preview layer to the single painted quad of its
 * marker colour in a marked render. Bind first checks that the proof belongs to the layer, that
 * the original render has no marker paint, and that both renders hold the same glyphs in the same
 * places, using SameText and Glyphs.
 */
using JalriZa.Core;

namespace JalriZa.Engine;
internal sealed record OfficeBoundCell(uint ObjectID,int Row,int Column,string[] SourceKeys,OfficePaintPoint[] Points);
internal sealed record OfficeCellBindingResult(int Version,string LayerFingerprint,string PreviewFingerprint,string ProofFingerprint,double Width,double Height,OfficeBoundCell[] Cells);
internal static class OfficeCellBinding
{
 internal static OfficeCellBindingResult Bind(PowerPointIsolatedPreview layer,PowerPointCellProofData proof,byte[] original,byte[] marked,CancellationToken token=default)
 {
  token.ThrowIfCancellationRequested();
  // Both renders must be non-empty and at most 16777216 bytes.
  if(original.Length>16777216 || original.Length==0 || marked.Length>16777216 || marked.Length==0)throw PowerPointTableGeometry.Invalid();
  // Later hashing and reads work on local copies, so caller changes to the arrays after this point
  // cannot affect them.
  original=(byte[])original.Clone(); marked=(byte[])marked.Clone();
  layer=layer with{Data=(byte[])layer.Data.Clone(),Paragraphs=(PowerPointPreviewParagraph[])layer.Paragraphs.Clone()};
  var expected=PowerPointCellProof.Prepare(layer,token);
  // The proof must name this layer, its data must hash to its fingerprint, and that fingerprint
  // must equal the one recomputed from the layer.
  if(proof.LayerFingerprint!=layer.LayerFingerprint || proof.Fingerprint!=Recovery.Hash(proof.Data) || proof.Fingerprint!=expected.Fingerprint)throw PowerPointTableGeometry.Invalid();
  var colors=expected.Cells.Select(v=>v.Color).ToHashSet();
  var originalPaint=Pdfium.ReadOfficeCellPaint(original,Recovery.Hash(original),colors,token);
  // Any marker-coloured quad in the original would make the marked quads ambiguous.
  if(originalPaint.Quads.Length!=0)throw PowerPointTableGeometry.Invalid();
  var markedPaint=Pdfium.ReadOfficeCellPaint(marked,Recovery.Hash(marked),colors,token);
  // Marking may add paint but must not move or change any text.
  SameText(Pdfium.ReadOfficePreviewTextBlocks(original,Recovery.Hash(original),token),Pdfium.ReadOfficePreviewTextBlocks(marked,markedPaint.Fingerprint,token),token);
  var cells=new List<OfficeBoundCell>();
  foreach(var cell in expected.Cells)
  {
   token.ThrowIfCancellationRequested();
   var quads=markedPaint.Quads.Where(v=>v.Color==cell.Color).ToArray();
   // Each cell colour must match exactly one quad, so a missing or duplicated colour fails.
   if(quads.Length!=1)throw PowerPointTableGeometry.Invalid();
   cells.Add(new(cell.ObjectID,cell.Row,cell.Column,cell.SourceKeys,quads[0].Points));
  }
  // Quads left unclaimed by any cell make the counts differ and fail.
  if(cells.Count!=markedPaint.Quads.Length)throw PowerPointTableGeometry.Invalid();
  return new(1,layer.LayerFingerprint,Recovery.Hash(original),markedPaint.Fingerprint,markedPaint.Width,markedPaint.Height,[..cells]);
 }
 internal static void SameText(OfficePreviewTextInventory original,OfficePreviewTextInventory proof,CancellationToken token=default)
 {const double tol=.02,cell=.05; if(original.Width!=proof.Width||original.Height!=proof.Height)throw PowerPointTableGeometry.Invalid();
  var a=Glyphs(original);
  var b=Glyphs(proof);
  if(a.Length!=b.Length||a.Length>500000)throw PowerPointTableGeometry.Invalid();
  var groups=new Dictionary<(string,long,long),List<int>>();var used=new HashSet<int>();
  // Indexes original glyphs by text and grid square; for example, X 0.3 on width 100 gives
  // 30/0.05, which is 600.
  for(int i=0;i<a.Length;i++){var(x,y)=Key(a[i].Bounds);var k=(a[i].Item1,x,y);if(!groups.TryGetValue(k,out var l))groups[k]=l=[];l.Add(i);}
  // Searches the 3×3 neighbouring squares so glyphs near a grid edge still match, and uses each
  // original glyph at most once.
  foreach(var v in b){token.ThrowIfCancellationRequested();var(x,y)=Key(v.Bounds);int match=-1;for(long dx=-1;dx<=1&&match<0;dx++)for(long dy=-1;dy<=1&&match<0;dy++)if(groups.TryGetValue((v.Item1,x+dx,y+dy),out var k))foreach(var i in k){var p=a[i].Item2;if(!used.Contains(i)&&Math.Abs(p.X-v.Bounds.X)*original.Width<tol&&Math.Abs(p.Y-v.Bounds.Y)*original.Height<tol&&Math.Abs(p.Width-v.Bounds.Width)*original.Width<tol&&Math.Abs(p.Height-v.Bounds.Height)*original.Height<tol){match=i;break;}}
   if(match<0 || !used.Add(match))throw PowerPointTableGeometry.Invalid();}
  (long,long)Key(Box v)=>((long)Math.Floor(v.X*original.Width/cell),(long)Math.Floor(v.Y*original.Height/cell));
 }
 /// <summary>
 /// Flattens blocks into text and bounds pairs, in block order and then glyph order.
 /// </summary>
 internal static (string Text,Box Bounds)[] Glyphs(OfficePreviewTextInventory inventory)=>[..inventory.Blocks.SelectMany(b=>b.Glyphs.Select(g=>(b.Text.Substring(g.Start,g.Length),g.Bounds)))];
}
