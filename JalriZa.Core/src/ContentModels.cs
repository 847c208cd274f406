/*
 * Records here carry the status, inventory, preview and export results of PDF content editing, and
 * the selection helpers map a normalized point or box onto text or image object ids.
 * RequireCurrent rejects a preview and inventory pair whose versions differ from an expected
 * status before any edit. PdfFlattenOptions checks that at least one kind of content is chosen.
 */
namespace JalriZa.Core;
public sealed record PdfContentStatus(string Fingerprint,string CurrentFingerprint,int Revision,int PageCount,bool CanUndo,bool CanRedo,int[] ChangedPages,int[] OCRPages);
public sealed record PdfContentInspection(PdfContentStatus Status,PdfContentTextInventory Text,PdfContentImageInventory Images){public bool ContainsPersonalData=>true;public bool VerifiedForAI=>false;}
public sealed record PdfContentPreview(PdfContentStatus Status,int Page,Raster Raster);
public sealed record PdfContentExportResult(string Output,string Fingerprint,int Revision,int[] ChangedPages,ExportArchiveCompletion Archive){public string? SourceFingerprint{get;init;}
 public string? ProjectId{get;init;}
 public int[] OCRPages{get;init;}=Array.Empty<int>();
 public bool ContainsPersonalData=>true;public bool VerifiedForAI=>false;public bool Redacted=>false;public bool RequiresReanalysis=>true;}
/// <summary>
/// Locations that have an Issue or an invalid Bounds are skipped. In point mode the edges count as
/// hits, and only the smallest box by area wins: for a point inside boxes of area 0.04 and 0.01,
/// the object in the 0.01 box is returned. In box mode the overlap tests are strict, so a box that
/// only touches an edge is not selected. The result is sorted by object id.
/// </summary>
public static class PdfContentSelection{public static int[] Text(PdfContentTextLocation[] locations,Box region,bool point){if(!ValidPointOrBox(region,point))return Array.Empty<int>();var candidates=locations.Where(t=>t.Issue is null&&t.Bounds is{Valid:true}b&&(point?region.X>=b.X&&region.X<=b.X+b.Width&&region.Y>=b.Y&&region.Y<=b.Y+b.Height:region.X<b.X+b.Width&&region.X+region.Width>b.X&&region.Y<b.Y+b.Height&&region.Y+region.Height>b.Y));return(point?candidates.OrderBy(t=>t.Bounds.Width*t.Bounds.Height).Take(1):candidates).Select(t=>t.Object).Order().ToArray();}
 /// <summary>
 /// Among images that contain the point, the smallest area wins, and a tie goes to the higher
 /// object id. The result is null if no image contains the point or the point is invalid.
 /// </summary>
 public static int? Image(PdfContentImageTarget[] images,Box point)=>ValidPointOrBox(point,true)?images.Where(t=>t.Bounds.Valid&&point.X>=t.Bounds.X&&point.X<=t.Bounds.X+t.Bounds.Width&&point.Y>=t.Bounds.Y&&point.Y<=t.Bounds.Y+t.Bounds.Height).OrderBy(t=>t.Bounds.Width*t.Bounds.Height).ThenByDescending(t=>t.Object).Select(t=>(int?)t.Object).FirstOrDefault():null;
 /// <summary>
 /// Only X and Y must lie in 0 to 1. Width and Height need only be finite, and a box must also be
 /// Valid.
 /// </summary>
 static bool ValidPointOrBox(Box b,bool point)=>new[]{b.X,b.Y,b.Width,b.Height}.All(double.IsFinite)&&b.X>=0&&b.Y>=0&&b.X<=1&&b.Y<=1&&(point||b.Valid);
 /// <summary>
 /// The page must be in range, and every text and image entry must be on that page with the
 /// expected current fingerprint, or an IOException is thrown.
 /// </summary>
 public static void RequireCurrent(PdfContentStatus expected,int page,PdfContentPreview preview,PdfContentInspection inventory){if(page<0||page>=expected.PageCount||!Match(preview.Status)||!Match(inventory.Status)||preview.Page!=page||inventory.Text.Pages!=expected.PageCount||inventory.Images.Pages!=expected.PageCount||inventory.Text.Text.Any(t=>t.Page!=page||t.Fingerprint!=expected.CurrentFingerprint)||inventory.Images.Images.Any(t=>t.Page!=page||t.Fingerprint!=expected.CurrentFingerprint))throw new IOException("頁面預覽與內容版本不同，請重新載入後再編輯。");
// Undo and redo flags and the changed and OCR page lists are not compared.
bool Match(PdfContentStatus actual)=>actual.Fingerprint==expected.Fingerprint&&actual.CurrentFingerprint==expected.CurrentFingerprint&&actual.Revision==expected.Revision&&actual.PageCount==expected.PageCount;}}
/// <summary>
/// Validate fails only when both flags are false.
/// </summary>
public sealed record PdfFlattenOptions(bool Forms = true,bool Annotations = true){public void Validate(){if(!Forms&&!Annotations)throw new InvalidDataException("請勾選要固定的表單或批註。");}}
