/*
 * Handles content edits for a PDF kept in the local store. Open reads the source file, counts its
 * pages and creates or resumes its draft. Apply and Step each re-read the draft and reject callers
 * whose revision and current hash are outdated. They then produce a new version, either an edit
 * made through Pdfium or another version from the history, and pass it to the draft store's Commit
 * under the same work lease.
 */
using JalriZa.Core;

namespace JalriZa.Engine;

/// <summary>
/// Kind decides which fields must be set and which must stay null, as Apply's validity table
/// defines.
/// </summary>
public sealed record PdfContentEditRequest(string Kind,int Page=0,string? Text=null,Box? Bounds=null,byte[]? Image=null,
  byte[]? Font=null,PdfContentTextStyle? Style=null,PdfContentTextTarget[]? TextTargets=null,PdfContentImageTarget? ImageTarget=null);

public sealed class PdfContentEditor(LocalStore local)
{
  readonly LocalStore store=local;
  readonly PdfContentDraftStore drafts=new(local);
  public PdfContentDraftSession Open(string source,System.Threading.CancellationToken token=default){
    token.ThrowIfCancellationRequested();PdfContentPaths.Check(store,source);PdfContentPaths.Check(store,store.Root);
    using var stream=new FileStream(source,FileMode.Open,FileAccess.Read,FileShare.Read);
    // The size limit matches the snapshot limit, so the source can be stored as the first
    // snapshot.
    if(stream.Length<1||stream.Length>PdfContentDraftStore.SnapshotLimit)throw new InvalidDataException("內容編輯目前支援64 MB以內的PDF。");
    var bytes=new byte[(int)stream.Length];stream.ReadExactly(bytes);
    if(stream.ReadByte()!=-1)throw new IOException("來源文件在讀取時變更。");
    // The work scope is keyed by the content hash, the same key later calls receive as original,
    // and stays open until drafts.Open returns.
    var fingerprint=Recovery.Hash(bytes);using var work=store.BeginWork(fingerprint);
    var pages=Pdfium.ContentPageCount(bytes,token);return drafts.Open(bytes,pages,work.Lease,token);}
  public PdfContentDraftSession Read(string original,System.Threading.CancellationToken token=default)
  {token.ThrowIfCancellationRequested();var session=drafts.Read(original);token.ThrowIfCancellationRequested();return session;}
  /// <summary>
  /// Both the revision number and the current hash must match the stored draft; otherwise the
  /// request came from an outdated view.
  /// </summary>
  static void Current(PdfContentDraftSession session,int revision,string hash){
    if(session.Draft.Revision!=revision||session.Draft.CurrentFingerprint!=hash)
      throw new IOException("編輯畫面已過期，請重新載入；未覆寫其他視窗的修改。");}
  public PdfContentDraftSession Apply(string original,int revision,string currentHash,PdfContentEditRequest request,
    System.Threading.CancellationToken token=default){
    token.ThrowIfCancellationRequested();using var work=store.BeginWork(original);var session=drafts.Read(original);
    Current(session,revision,currentHash);
    // Pages are zero-based, so with 5 pages only 0 to 4 are accepted.
    if(request==null||request.Page<0||request.Page>=session.Draft.PageCount)throw new InvalidDataException("內容編輯頁碼無效。");
    // Each kind requires its own fields and demands null for the rest, and an unknown kind is
    // invalid. Style is allowed only for insert-text, and replace-text needs at least one target,
    // all on the request's page.
    var valid=request.Kind switch{
      "insert-text"=>request.Text!=null&&request.Bounds!=null&&request.Font!=null&&request.Image==null&&request.TextTargets==null&&request.ImageTarget==null,
      "replace-text"=>request.Text!=null&&request.TextTargets?.Length>0&&request.TextTargets.All(t=>t!=null&&t.Page==request.Page)&&
        request.Bounds==null&&request.Image==null&&request.ImageTarget==null&&request.Style==null,
      "insert-image"=>request.Image!=null&&request.Bounds!=null&&request.Font==null&&request.Text==null&&request.TextTargets==null&&request.ImageTarget==null&&request.Style==null,
      "move-image"=>request.ImageTarget?.Page==request.Page&&request.Bounds!=null&&request.Image==null&&request.Font==null&&request.Text==null&&request.TextTargets==null&&request.Style==null,
      "replace-image"=>request.ImageTarget?.Page==request.Page&&request.Image!=null&&request.Bounds==null&&request.Font==null&&request.Text==null&&request.TextTargets==null&&request.Style==null,
      _=>false};
    if(!valid)throw new InvalidDataException("內容編輯操作的欄位不完整或互相衝突。");
    byte[] output;string source;int[] pages;
    switch(request.Kind){
      case "insert-text":{var text=Pdfium.InsertContentText(session.Pdf,currentHash,request.Page,request.Text!,
        request.Bounds!,request.Font!,request.Style,token);output=text.Pdf;source=text.SourceFingerprint;pages=text.ReviewPages;break;}
      case "replace-text":{var text=Pdfium.ReplaceContentText(session.Pdf,request.TextTargets!,request.Text!,token,request.Font);
        output=text.Pdf;source=text.SourceFingerprint;pages=text.ReviewPages;break;}
      case "insert-image":{var image=Pdfium.InsertContentImage(session.Pdf,currentHash,request.Page,request.Image!,request.Bounds!,token);
        output=image.Pdf;source=image.SourceFingerprint;pages=image.ReviewPages;break;}
      case "move-image":{var image=Pdfium.MoveContentImage(session.Pdf,request.ImageTarget!,request.Bounds!,token);
        output=image.Pdf;source=image.SourceFingerprint;pages=image.ReviewPages;break;}
      default:{var image=Pdfium.ReplaceContentImage(session.Pdf,request.ImageTarget!,request.Image!,token);
        output=image.Pdf;source=image.SourceFingerprint;pages=image.ReviewPages;break;}
    }
    // The result must report that it was built from the current version, keep the page count, and
    // list exactly the requested page for review; an edit on page 2 must return [2].
    if(source!=currentHash||Pdfium.ContentPageCount(output,token)!=session.Draft.PageCount||!pages.SequenceEqual(new[]{request.Page}))
      throw new InvalidDataException("編輯結果的原件或頁碼無法核對。");
    // The next draft is derived from the output's hash, the kind and the pages, and Commit then
    // checks that it still follows the stored journal.
    var next=session.Draft.Adding(Recovery.Hash(output),request.Kind,pages);return drafts.Commit(session,next,output,work.Lease,token);}
  public PdfContentDraftSession Step(string original,int revision,string currentHash,bool forward,
    System.Threading.CancellationToken token=default){
    token.ThrowIfCancellationRequested();using var work=store.BeginWork(original);var session=drafts.Read(original);
    // When Stepping returns the same draft object, there is no version to move to, so the current
    // session is returned and nothing is written.
    Current(session,revision,currentHash);var target=session.Draft.Stepping(forward);if(ReferenceEquals(target,session.Draft))return session;
    // The target version is read with its hash verified, and its page count is checked again
    // before it becomes current through the same Commit path.
    var bytes=drafts.ReadVersion(original,target.CurrentFingerprint);
    if(Pdfium.ContentPageCount(bytes,token)!=target.PageCount)throw new InvalidDataException("復原版本的頁數無法核對。");
    return drafts.Commit(session,target,bytes,work.Lease,token);}
}
