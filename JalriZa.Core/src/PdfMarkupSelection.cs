/*
 * Turns pointer hits and glyph-order ranges on a rendered PDF page into markup. Hit picks the
 * nearest glyph using DistanceSquared, which measures against the glyph's screen quad when it has
 * one and otherwise its axis-aligned bounds. Lines takes the glyphs between two orders, groups
 * them by line and trims whitespace at each end. For each line it builds a text run with a
 * rectangle and, via JoinQuad, a merged quad. Items then wraps each line as a validated markup
 * item with a fresh GUID.
 */
using System.Text.Json.Serialization;

namespace JalriZa.Core;
public static class PdfMarkupSelection
{
 public static int? Hit(PdfMarkupGlyph[] glyphs,double x,double y,double tolerance=.012)
 {
  // Coordinates must be normalized to 0..1 and tolerance is capped at .05, so any other input
  // finds nothing rather than throwing.
  if(!double.IsFinite(x)||!double.IsFinite(y)||x<0||x>1||y<0||y>1||!double.IsFinite(tolerance)||tolerance<0||tolerance>.05)return null;
  double best=double.PositiveInfinity;int? idx=null;
  // Squared distances are compared with tolerance squared, so no square root is needed; strict <
  // keeps the earlier glyph on ties.
  foreach(var g in glyphs){double d=DistanceSquared(g,x,y); if(d<=tolerance*tolerance&&d<best){best=d;idx=g.Order;}}
  return idx;
 }

 public static double DistanceSquared(PdfMarkupGlyph glyph,double x,double y)
 {
  if(!double.IsFinite(x)||!double.IsFinite(y))return double.PositiveInfinity;
  var quad=glyph.ScreenQuad;
  if(quad is{Length:8}) return PolygonDistance(quad,x,y);
  var b=glyph.Bounds;
  // Zero inside the box, otherwise the gap to the nearer edge; e.g. X=.1, Width=.2, x=.35 gives
  // dx=max(0,max(-.25,.05))=.05.
  double dx=Math.Max(0,Math.Max(b.X-x,x-(b.X+b.Width)));
  double dy=Math.Max(0,Math.Max(b.Y-y,y-(b.Y+b.Height)));
  return dx*dx+dy*dy;
 }

 public static PdfMarkupLine[] Lines(PdfMarkupGlyph[] glyphs,int first,int last)
 {
  // Both endpoints must still exist, so a stale selection fails here instead of silently
  // shrinking.
  if(!glyphs.Any(g=>g.Order==first)||!glyphs.Any(g=>g.Order==last))throw new InvalidDataException("選取文字已變更，請重新選取。");
  // first and last may arrive in either order; the range is inclusive at both ends.
  int lo=Math.Min(first,last),hi=Math.Max(first,last);
  var selected=glyphs.Where(g=>g.Order>=lo&&g.Order<=hi).ToArray();
  if(selected.Any(g=>!g.Supported))throw new InvalidDataException("選取包含座標無法核對或超出可見範圍的文字，請縮小選取範圍。");
  var result=new List<PdfMarkupLine>();
  foreach(var part in selected.GroupBy(g=>g.Line))
  {
   // Trims whitespace glyphs at both ends of the line only; inner spaces stay in the text and
   // geometry.
   var sorted=part.OrderBy(g=>g.Order).SkipWhile(g=>string.IsNullOrWhiteSpace(g.Text)).Reverse().SkipWhile(g=>string.IsNullOrWhiteSpace(g.Text)).Reverse().ToArray();
   if(sorted.Length==0)continue;
   var q=JoinQuad(sorted);
   // Without a quad, the rectangle is the union of the glyph Rects as [minX0, minY0, maxX2,
   // maxY3].
   var rect=q==null?new[]{sorted.Min(g=>g.Rect[0]),sorted.Min(g=>g.Rect[1]),sorted.Max(g=>g.Rect[2]),sorted.Max(g=>g.Rect[3])}:QuadBounds(q);
   result.Add(new(string.Concat(sorted.Select(g=>g.Text)),rect,Box.Union(sorted.Select(g=>g.Bounds)),sorted.Any(g=>g.Estimated),q));
  }
  if(result.Count>5000)throw new InvalidDataException("選取超過5000行，請分次批註。");
  return [.. result];
 }

 public static PdfMarkupItem[] Items(int page,PdfMarkupLine[] lines,string kind,double[] color,double opacity,double width)
 {
  if(lines.Length==0)throw new InvalidDataException("請先選取頁面文字。");
  var items=lines.Select(l=>new PdfMarkupItem(Guid.NewGuid().ToString(),page,kind,[.. l.Rect],[.. color],opacity,width,l.Quad==null?null:[.. l.Quad],null,null,null,null,null,null)).ToArray();
  foreach(var m in items)m.Validate();
  return items;
 }

 /// <summary>
 /// Reads q as four x,y corners and returns [minX, minY, maxX, maxY].
 /// </summary>
 public static double[] QuadBounds(double[] q)=>[Math.Min(Math.Min(q[0],q[2]),Math.Min(q[4],q[6])),Math.Min(Math.Min(q[1],q[3]),Math.Min(q[5],q[7])),Math.Max(Math.Max(q[0],q[2]),Math.Max(q[4],q[6])),Math.Max(Math.Max(q[1],q[3]),Math.Max(q[5],q[7]))];

 static double[] JoinQuad(PdfMarkupGlyph[] glyphs)
 {
  var first=glyphs.FirstOrDefault(g=>g.Quad!=null)?.Quad;
  if(first==null)return null;
  // The first quad's third corner is the origin; u runs along its first edge and v from its third
  // corner to its first.
  double ux=first[2]-first[0],uy=first[3]-first[1],vx=first[0]-first[4],vy=first[1]-first[5];
  double det=ux*vy-uy*vx;
  if(!double.IsFinite(det)||Math.Abs(det)<1e-8)throw new InvalidDataException("選取文字方向無效。");
  var points=new List<(double A,double B)>();
  foreach(var g in glyphs)
  {
   // A glyph without a quad uses its Rect as corners in the same order: (x0,y3), (x2,y3), (x0,y1),
   // (x2,y1).
   var q=g.Quad ?? new[]{g.Rect[0],g.Rect[3],g.Rect[2],g.Rect[3],g.Rect[0],g.Rect[1],g.Rect[2],g.Rect[1]};
   // Solves each corner in the u,v basis with the inverse of the 2x2 matrix, which is why a
   // near-zero det is rejected.
   for(int i=0;i<8;i+=2){double dx=q[i]-first[4],dy=q[i+1]-first[5];points.Add(((vy*dx-vx*dy)/det,(-uy*dx+ux*dy)/det));}
  }
  double a=points.Min(p=>p.A),b=points.Max(p=>p.A),c=points.Min(p=>p.B),d=points.Max(p=>p.B);
  // Maps the A,B extremes back in the same corner order, giving one box aligned to the first
  // glyph's direction that covers every glyph.
  return [.. new (double A,double B)[]{(a,d),(b,d),(a,c),(b,c)}.SelectMany(p=>new[]{first[4]+p.A*ux+p.B*vx,first[5]+p.A*uy+p.B*vy})];
 }

 static double PolygonDistance(double[] q,double x,double y)
 {
  // Indices 0,2,6,4 walk the corners around the edge instead of in storage order.
  int[] order={0,2,6,4};
  double best=double.PositiveInfinity;
  bool positive=false,negative=false;
  for(int i=0;i<4;i++)
  {
   int a=order[i],b=order[(i+1)%4];
   double ex=q[b]-q[a],ey=q[b+1]-q[a+1];
   double cross=ex*(y-q[a+1])-ey*(x-q[a]);
   positive|=cross>1e-12;negative|=cross<-1e-12;
   double length2=ex*ex+ey*ey;
   double t=length2==0?0:Math.Clamp((((x-q[a])*ex)+((y-q[a+1])*ey))/length2,0,1);
   double dx=x-q[a]-t*ex,dy=y-q[a+1]-t*ey;
   best=Math.Min(best,dx*dx+dy*dy);
  }
  // A point with crosses of both signs is outside and gets its nearest-edge distance; if all
  // crosses share one sign or are within 1e-12, it counts as inside at 0.
  return positive&&negative?best:0;
 }

 public static (double X,double Y) Map(double[] transform,double x,double y)
 {
  // Affine matrix laid out as [a,b,c,d,e,f]: x'=a·x+c·y+e, y'=b·x+d·y+f.
  return(transform[0]*x+transform[2]*y+transform[4],transform[1]*x+transform[3]*y+transform[5]);
 }
}
