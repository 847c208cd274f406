/*
 * Keeps an on-disk edit history for each original PDF under the store root. A folder named by the
 * original's hash holds a JSON journal and a snapshots folder of PDF versions, each file named by
 * its own hash. Open creates the journal and the original's snapshot on first use, or returns the
 * existing session. Commit checks that the journal digest still matches the one the caller read,
 * stores the new snapshot, then atomically replaces the journal. Every path is checked for links
 * before use, and reading a snapshot re-hashes it so a changed file is rejected.
 */
using JalriZa.Core;
using System.IO.Compression;

namespace JalriZa.Engine;

public sealed class PdfContentDraftStore(LocalStore store)
{
  /// <summary>
  /// 64 &lt;&lt; 20 is 64 MiB for one snapshot, 4 &lt;&lt; 20 is 4 MiB for the journal, and 2L
  /// &lt;&lt; 30 is 2 GiB for all snapshots of one history.
  /// </summary>
  public const int SnapshotLimit = 64 << 20;
  const int JournalLimit = 4 << 20;
  const long HistoryByteLimit = 2L << 30;
  /// <summary>
  /// Validates the hash, then checks the root, the container and the folder itself for links on
  /// each call; the folder need not exist yet.
  /// </summary>
  string Folder(string hash) {
    if (!RevisionDraft.ValidHash(hash)) throw new InvalidDataException("文件指紋無效。");
    var container = Path.Combine(store.Root, "PDFContentEdits");
    var folder = Path.Combine(container, hash);
    PdfContentPaths.Check(store, folder);
    foreach (var path in new[] { store.Root, container, folder }) NoLink(path);
    return folder; }
  /// <summary>
  /// Rejects a path that either the file or the directory view reports as a link, or an existing
  /// entry with the reparse-point attribute; a path that does not exist passes.
  /// </summary>
  static void NoLink(string path) {
    var file = new FileInfo(path);
    if (file.LinkTarget != null || new DirectoryInfo(path).LinkTarget != null ||
      ((File.Exists(path) || Directory.Exists(path)) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0))
      throw new IOException("PDF編輯資料不可使用連結。"); }
  string Journal(string hash) { var path=Path.Combine(Folder(hash),"journal.json");NoLink(path);return path; }
  /// <summary>
  /// The version hash is validated separately from the original's hash, which Folder checks.
  /// </summary>
  string Asset(string original,string hash){
    if(!RevisionDraft.ValidHash(hash))throw new InvalidDataException("PDF版本指紋無效。");
    var folder=Path.Combine(Folder(original),"snapshots");var path=Path.Combine(folder,hash+".pdf");NoLink(folder);NoLink(path);return path;}
  /// <summary>
  /// Checks for links both before and after creating the directory; on non-Windows systems the mode
  /// becomes owner read, write and execute only.
  /// </summary>
  static void PrivateDirectory(string path) {
    NoLink(path);Directory.CreateDirectory(path);NoLink(path);
    if(!OperatingSystem.IsWindows())File.SetUnixFileMode(path,UnixFileMode.UserRead|UnixFileMode.UserWrite|UnixFileMode.UserExecute);}
  /// <summary>
  /// Accepts sizes from 1 to limit bytes; a byte left after reading the recorded length means the
  /// file grew during the read.
  /// </summary>
  static byte[] ReadFile(string path,int limit){NoLink(path);
    using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);
    if(stream.Length<1||stream.Length>limit)throw new InvalidDataException("PDF編輯紀錄或版本大小無效。");
    var bytes=new byte[stream.Length];stream.ReadExactly(bytes);
    if(stream.ReadByte()!=-1)throw new IOException("PDF編輯版本在讀取時變更。");return bytes;}
  byte[] ReadAsset(string original,string hash){var bytes=ReadFile(Asset(original,hash),SnapshotLimit);
    if(Recovery.Hash(bytes)!=hash)throw new InvalidDataException("PDF編輯版本已損毀或遭變更，未套用復原。");return bytes;}
  /// <summary>
  /// Writes a uniquely named .partial file in the same directory, flushes it to disk, then moves it
  /// into place so readers see either the old file or the complete new one. With overwrite false
  /// the move fails if the target exists; the finally removes the temporary file after any failure.
  /// </summary>
  static void AtomicWrite(string path,byte[] bytes,bool overwrite){
    NoLink(path);var temp=Path.Combine(Path.GetDirectoryName(path)!,".content-"+Guid.NewGuid().ToString("N")+".partial");
    try{using(var stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){
        if(!OperatingSystem.IsWindows())File.SetUnixFileMode(temp,UnixFileMode.UserRead|UnixFileMode.UserWrite);
        stream.Write(bytes);stream.Flush(true);} NoLink(path);File.Move(temp,path,overwrite);}finally{if(File.Exists(temp))File.Delete(temp);}}
  /// <summary>
  /// Returns true only when it wrote the file, so callers delete only what they created on
  /// rollback; an existing snapshot is re-verified instead of rewritten.
  /// </summary>
  bool SaveAsset(string original,string hash,byte[] bytes){
    if(bytes.Length<1||bytes.Length>SnapshotLimit||Recovery.Hash(bytes)!=hash)throw new InvalidDataException("PDF版本與指紋不符。");
    var path=Asset(original,hash);if(File.Exists(path)){ReadAsset(original,hash);return false;}
    PrivateDirectory(Path.GetDirectoryName(path)!);AtomicWrite(path,bytes,false);ReadAsset(original,hash);return true;}
  (PdfContentDraft Draft,string? JournalDigest)LoadState(string hash){
    // Decoding with throwOnInvalid true rejects malformed UTF-8 instead of substituting
    // characters.
    var bytes=ReadFile(Journal(hash),JournalLimit);var text=new System.Text.UTF8Encoding(false,true).GetString(bytes);
    using var json=System.Text.Json.JsonDocument.Parse(text);
    // Required keys are checked on the raw JSON, so a missing field fails here before decoding.
    if(json.RootElement.ValueKind!=System.Text.Json.JsonValueKind.Object||new[]{"version","fingerprint","pageCount","events"}.Any(k=>!json.RootElement.TryGetProperty(k,out _)))
      throw new InvalidDataException("PDF編輯紀錄缺少必要欄位。");
    var draft=Json.Decode<PdfContentDraft>(text);draft.Validate();if(draft.Fingerprint!=hash)throw new InvalidDataException("PDF編輯紀錄與原件不符。");
    // The digest is the hash of the exact journal bytes, and Commit compares it to detect writes
    // from another session.
    return(draft,Recovery.Hash(bytes));}
  public PdfContentDraftSession Read(string original){var state=LoadState(original);
    var bytes=ReadAsset(original,state.Draft.CurrentFingerprint);
    return new PdfContentDraftSession(state.Draft,bytes,state.JournalDigest);}
  internal PdfContentDraftSession Open(byte[] original,int pages,DocumentWorkLease lease,System.Threading.CancellationToken token){
    // Cloning keeps later changes to the caller's array from altering the stored snapshot after it
    // is hashed.
    var bytes=(byte[])original.Clone();var hash=Recovery.Hash(bytes);
    return lease.Access(store.Root,hash,()=>{token.ThrowIfCancellationRequested();
      var jp=Journal(hash);
      // A resumed draft must have the same page count, and the original snapshot must still
      // verify.
      if(File.Exists(jp)){var existing=Read(hash);if(existing.Draft.PageCount!=pages)throw new InvalidDataException("PDF編輯頁數與原件不符。");
        ReadAsset(hash,hash);return existing;}
      var draft=PdfContentDraft.Empty(hash,pages);draft.Validate();
      PrivateDirectory(Path.Combine(store.Root,"PDFContentEdits"));PrivateDirectory(Folder(hash));
      var created=SaveAsset(hash,hash,bytes);
      // If cancellation or the journal write fails, the original snapshot is deleted only when
      // this call created it, so no snapshot is left without a journal.
      try{token.ThrowIfCancellationRequested();
        var payload=System.Text.Encoding.UTF8.GetBytes(Json.Encode(draft));
        var session=new PdfContentDraftSession(draft,bytes,Recovery.Hash(payload));
        AtomicWrite(jp,payload,false);return session;}
      catch{if(created)File.Delete(Asset(hash,hash));throw;}
    });}
  /// <summary>
  /// Sums the sizes of every distinct version named in the events plus the original, with checked
  /// arithmetic. The new current version is counted from newBytes because it may not be on disk
  /// yet. For example, an original of 10 MB and two edits of 20 MB each total 50 MB, well under 2
  /// GiB.
  /// </summary>
  void Capacity(PdfContentDraft next,byte[]? newBytes){
    long total=0;
    foreach(var h in next.Events.SelectMany(e=>new[]{e.Before,e.After}).Append(next.Fingerprint).Distinct()){
      var path=Asset(next.Fingerprint,h);
      if(h==next.CurrentFingerprint&&newBytes!=null){checked{total+=newBytes.Length;}}
      else{var file=new FileInfo(path);if(!file.Exists||file.Length<1||file.Length>SnapshotLimit)throw new IOException("歷程中的PDF版本遺失或大小無效。");
      checked{total+=file.Length;}}
      if(total>HistoryByteLimit)throw new InvalidDataException("PDF編輯版本已達2 GB上限，未刪除舊復原紀錄。");}
  }
  internal PdfContentDraftSession Commit(PdfContentDraftSession prior,PdfContentDraft next,byte[] current,DocumentWorkLease lease,
    System.Threading.CancellationToken token){next.Validate();var original=prior.Draft.Fingerprint;
    return lease.Access(store.Root,original,()=>{token.ThrowIfCancellationRequested();var state=LoadState(original);
      // The journal must be unchanged since prior was read. next must keep the original and page
      // count, raise the revision by exactly one, and begin with every prior event unchanged when
      // JSON-encoded. For example, if prior is revision 3 with 3 events, next must be revision 4
      // and start with those 3 events.
      if(state.JournalDigest!=prior.JournalDigest||next.Fingerprint!=original||next.PageCount!=prior.Draft.PageCount||
        next.Revision!=prior.Draft.Revision+1||!next.Events.Take(prior.Draft.Events.Length).Select(Json.Encode).SequenceEqual(prior.Draft.Events.Select(Json.Encode)))
        throw new IOException("編輯草稿已變更，請重新載入；未覆寫其他視窗的修改。");
      // The prior current snapshot is re-verified before anything is written.
      ReadAsset(original,prior.Draft.CurrentFingerprint);
      if(Recovery.Hash(current)!=next.CurrentFingerprint)throw new InvalidDataException("編輯結果與版本指紋不符。");
      var bytes=System.Text.Encoding.UTF8.GetBytes(Json.Encode(next));
      if(bytes.Length>JournalLimit)throw new InvalidDataException("PDF編輯歷程已達容量上限。");
      // Capacity runs before the snapshot is saved, so a history over the limit writes nothing.
      Capacity(next,current);bool created=SaveAsset(original,next.CurrentFingerprint,current);
      try{token.ThrowIfCancellationRequested();
        // Re-reading the journal just before the overwrite catches a write made by another session
        // after the first check.
        if(LoadState(original).JournalDigest!=prior.JournalDigest)throw new IOException("編輯草稿在儲存前已變更。");
        var session=new PdfContentDraftSession(next,(byte[])current.Clone(),Recovery.Hash(bytes));
        AtomicWrite(Journal(original),bytes,true);return session;}
      catch{if(created)File.Delete(Asset(original,next.CurrentFingerprint));throw;}});}
  internal byte[] ReadVersion(string original,string hash)=>ReadAsset(original,hash);
}
