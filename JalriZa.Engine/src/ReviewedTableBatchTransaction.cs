/*
 * Builds reviewed-table previews and XLSX exports from a resumed table session that spans one or
 * more source documents. WithWork is shared by Preview and Export: it locks the session and every
 * source, re-extracts or re-parses each source, checks the result against the saved snapshot, and
 * derives a proof hash that Export requires to match the one from the preview. Publish writes the
 * combined workbook and an optional recovery file into a staging area. It re-checks inputs and
 * file hashes, then moves the workbook into place and records a receipt.
 */
using System.Text;
using JalriZa.Core;
namespace JalriZa.Engine;
public static class ReviewedTableBatchTransaction
{
 /// <summary>
 /// One per session source, in session order; Proof is the export proof captured while the inputs
 /// were being prepared, and Validate compares it again later.
 /// </summary>
 private sealed record Input(Job Job,LocalStore Store,DocumentInfo Info,ReviewedTableWorkbookResult Prepared,string Proof);
 /// <summary>
 /// Runs action while the table lease and all per-document work scopes are held, passing the
 /// resumed session, the prepared inputs, the combined proof and the case signature; scopes are
 /// disposed in the finally block even when action throws.
 /// </summary>
 private static async Task<T> WithWork<T>(LocalStore local,string id,int revision,bool reversible,Func<ResumedTableSession,Input[],string,string,Task<T>> action,CancellationToken token,WorkerClient? pdfWorker)
 {
  if(!PageTransferSnapshot.HashValid(id))throw new InvalidDataException("表格工作識別無效。");
  using var tableLease=new DocumentWorkLease(local.Root,Recovery.Hash(Encoding.UTF8.GetBytes("table-"+id)));
  var resumed=await new TableSessionStore(local,pdfWorker).Resume(id,token);var state=resumed.Session;
  // A session edited since the caller loaded it, or a switch between reversible and permanent,
  // makes the caller's revision stale, so the work is refused rather than exporting different
  // content.
  var mode=reversible?"reversible":"permanent";if(state.Revision!=revision||state.EffectiveOutputMode!=mode)throw new IOException("表格工作或輸出模式已變更，請重新載入。");
  var scopes=new Dictionary<string,DocumentWorkScope>(StringComparer.Ordinal);
  try
  {
   // Scopes are opened in ordinal fingerprint order rather than session order, so every caller
   // acquires them in the same sequence; all are opened before any document is read.
   foreach(var source in state.Sources.OrderBy(s=>s.Fingerprint,StringComparer.Ordinal)){token.ThrowIfCancellationRequested();scopes.Add(source.Fingerprint,local.BeginWork(source.Fingerprint));}
   var inputs=new List<Input>();var offset=0;
   if(state.Included.Length==0)throw new IOException("請先勾選要匯出的表格。");
   for(var index=0;index<state.Sources.Length;index++)
   {
    var source=state.Sources[index];var documentStore=scopes[source.Fingerprint].Store;
    // Setting job.Source to the session path before RequireCurrent and ValidateExport makes those
    // checks, and the later parse, use the file path the session recorded.
    var job=documentStore.Load(source.Fingerprint)?? throw new InvalidDataException("請先完成每份Office文件的辨識。");job.Source=source.Path;documentStore.RequireCurrent(job);job.ValidateExport(false,documentStore);
    var snapshot=resumed.Batch.Sources[index];var original=snapshot.Tables;ReviewedTableWorkbookResult prepared;DocumentInfo info;
    if(source.Format=="pdf")
    {
     if(pdfWorker==null)throw new InvalidDataException("PDF表格需要本機CLI工作程序。");snapshot.ValidatePdfMetadata(true);if(snapshot.PdfPageCount!=job.Pages.Count)throw new IOException("PDF完整來源頁數已變更。");
     // Each saved pick is extracted again and compared by JSON encoding with the stored table and
     // its source data; any difference, including page count, rejects the session instead of
     // applying old selections to moved coordinates.
     for(var i=0;i<snapshot.PdfPicks.Length;i++){var p=snapshot.PdfPicks[i];var current=await NativePdfTableProcess.Run(pdfWorker,source.Path,new NativePdfTableSelection(source.Fingerprint,p.Page,p.TableIndex,p.Region),token);if(current.SourcePageCount!=snapshot.PdfPageCount||Json.Encode(current.Table)!=Json.Encode(original[i])||Json.Encode(current.Sources)!=Json.Encode(snapshot.PdfSources[i]))throw new IOException("PDF表格與原件座標不同，請重新建立表格工作；原遮蔽決定仍保留。");}
     // Included holds indices across all sources; offset turns them into local ones. Example:
     // source 0 has 3 tables and Included is {1,4}; source 0 selects local 1, and source 1 (offset
     // 3) selects local 1.
     var selected=Enumerable.Range(0,original.Length).Where(i=>state.Included.Contains(offset+i)).ToArray();
     var unselected=original.Select(ReviewedTableBatch.Unselected).ToArray();var entries=Array.Empty<RecoveryEntry>();
// Prepare takes 1-based table numbers, hence i+1, and returns tables in the order of selected, so
// the k-th prepared table replaces the placeholder at selected[k]; unselected tables keep their
// placeholder.
if(selected.Length!=0){var selectedPrepared=ReviewedPdfTableWorkbook.Prepare(snapshot,job,documentStore,reversible,selected.Select(i=>i+1).ToArray(),token);for(var k=0;k<selected.Length;k++)unselected[selected[k]]=selectedPrepared.Tables[k];entries=selectedPrepared.Entries;}
     prepared=new ReviewedTableWorkbookResult(Array.Empty<byte>(),entries,original,unselected);info=new DocumentInfo(job.Pages.Count,0,0,"pdf",0,0);
    }
    else
    {
     var bytes=Documents.ReadTextBytes(source.Path);var parsed=Documents.ReadText(bytes,job.Source,TextCoordinateContext.For(job));info=parsed.Info;if(parsed.Units.Count!=job.Pages.Count)throw new IOException("文件與遮蔽工作範圍不符。");
     // Non-PDF sources prepare every table, 1 through original.Length, and skip Prepare entirely
     // when there are none; selection for these is applied later in Combine.
     prepared=original.Length==0?new ReviewedTableWorkbookResult(Array.Empty<byte>(),Array.Empty<RecoveryEntry>(),Array.Empty<ExtractedTable>(),Array.Empty<ExtractedTable>()):ReviewedTableWorkbook.Prepare(bytes,source.Format,job,documentStore,reversible,Enumerable.Range(1,original.Length).ToArray(),token);
     if(Json.Encode(prepared.Origins)!=Json.Encode(original))throw new IOException("目前解析結果與保存的表格位置不同，未套用舊選取。");
    }
    // Advanced by the table count after each source, keeping global indices contiguous across
    // sources in session order.
    offset+=original.Length;
    inputs.Add(new(job,documentStore,info,prepared,ExportProof.Capture(job,documentStore)));
   }
   // Combining several documents needs them all in one non-null project; a single document may be
   // standalone.
   var all=inputs.ToArray();if(all.Length>1&&(all[0].Job.ProjectId==null||all.Any(i=>i.Job.ProjectId!=all[0].Job.ProjectId)))throw new IOException("合併遮蔽表格前，請將文件加入同一案件並確認人物對應。");
   var caseSignature=CaseSignature(local,all);
   await Validate(local,all,caseSignature,token);
   // The proof covers session id, mode, case signature, sorted included indices and each input
   // proof, so changing any of them changes the hash that Export compares against the preview.
   var proof="reviewed-table-batch-v2:"+Recovery.Hash(Encoding.UTF8.GetBytes(string.Join('\n',new[]{id,mode,caseSignature,string.Join(",",state.Included.Order())}.Concat(all.Select(i=>i.Proof)))));return await action(resumed,all,proof,caseSignature);
  }
  finally{foreach(var scope in scopes.Values)scope.Dispose();}
 }
 /// <summary>
 /// Returns "standalone" for one unassigned document that is absent from every project; otherwise
 /// every document must sit in the first input's project, and the signature is that project's
 /// bundle signature.
 /// </summary>
 static string CaseSignature(LocalStore local,Input[] inputs)
 {
  var projects=new Projects(local).Snapshot();if(inputs.Length==1&&inputs[0].Job.ProjectId==null){if(projects.Any(p=>p.Documents.Contains(inputs[0].Job.Fingerprint)))throw new IOException("文件所屬案件已變更。");return "standalone";}
  var owner=projects.SingleOrDefault(p=>p.Id==inputs[0].Job.ProjectId);
  // SingleOrDefault also throws if a fingerprint appears in more than one project.
  if(owner==null||inputs.Any(i=>projects.SingleOrDefault(p=>p.Documents.Contains(i.Job.Fingerprint))?.Id!=owner.Id))throw new IOException("文件所屬案件已變更。");
  return Projects.BundleSignature(owner);
 }
 /// <summary>
 /// Re-checks each source file, job currency and proof, then the case signature; it runs before the
 /// action, before the move and after the export.
 /// </summary>
 static async Task Validate(LocalStore local,Input[] inputs,string caseSignature,CancellationToken token)
 {foreach(var input in inputs){token.ThrowIfCancellationRequested();await LocalStore.ValidateSource(input.Job,token);input.Store.RequireCurrent(input.Job);if(ExportProof.Capture(input.Job,input.Store)!=input.Proof)throw new IOException("人工決定已變更，未匯出。");}
  if(CaseSignature(local,inputs)!=caseSignature)throw new IOException("案件人物已變更，請重新預覽。");}
 /// <summary>
 /// Fails when no table at all was prepared; p is the proof a later Export must be given.
 /// </summary>
 public static Task<ReviewedTablePreview> Preview(LocalStore local,string id,int revision,bool reversible,CancellationToken token=default,WorkerClient? pdfWorker=null)
 =>WithWork(local,id,revision,reversible,(_,i,p,_)=>{var tables=i.SelectMany(x=>x.Prepared.Tables).ToArray();if(tables.Length==0)throw new IOException("沒有可預覽的表格。");return Task.FromResult(new ReviewedTablePreview(tables,p));},token,pdfWorker);
 public static Task<ReviewedTableExportCompletion> Export(LocalStore local,string id,int revision,bool reversible,string expectedProof,string output,CancellationToken token=default,Action<string>? beforePublish=null,WorkerClient? pdfWorker=null)
 =>WithWork(local,id,revision,reversible,async(resumed,inputs,proof,caseSignature)=>{
  if(proof!=expectedProof)throw new IOException("預覽後內容已變更，未匯出。");
  // By default documents keep session order; for a multi-document project, rank follows the
  // document's position in the project's list.
  var first=inputs[0];Func<int,int> rank=index=>index;
  if(inputs.Length>1&&first.Job.ProjectId!=null){
   var project=new Projects(local).Snapshot().Single(p=>p.Id==first.Job.ProjectId);
   var ordered=project.Documents.Select((fingerprint,index)=>(fingerprint,index)).ToDictionary(p=>p.fingerprint,p=>p.index,StringComparer.Ordinal);
   rank=index=>ordered[inputs[index].Job.Fingerprint];
  }
  var completion=await Publish(local,inputs,TableSessionStore.Selection(resumed.Session),reversible,proof,caseSignature,output,rank,beforePublish,token);
  // Runs after the workbook is already moved into place, so a failure here throws even though the
  // output file exists.
  await Validate(local,inputs,caseSignature,token);
  return completion;
 },token,pdfWorker);
 static async Task<ReviewedTableExportCompletion> Publish(LocalStore local,Input[] inputs,int[] selected,bool reversible,string proof,string caseSignature,string output,Func<int,int> rank,Action<string>? beforePublish,CancellationToken token)
 {
  var paths=new TableExtractionWorkflow(local);paths.ValidatePath(local.Root);paths.ValidatePath(output);
  // Refuses existing files and non-.xlsx extensions (case-insensitive), so an earlier output is
  // never overwritten.
  if(!Directory.Exists(local.Root)||Path.GetExtension(output).ToLowerInvariant()!=".xlsx"||Path.Exists(output))throw new IOException("請指定尚未存在的XLSX檔名。");
  var status=paths.LicenseStatus();foreach(var input in inputs)status.Require(input.Info);
  var mode=reversible?"reversible":"permanent";
  var combined=ReviewedTableBatch.Combine([.. inputs.Select(i=>new ReviewedTableBatchSource(i.Prepared,i.Job.ProjectId))],selected,reversible,token);
  // Only documents owning a selected table are listed in the receipt, ordered by rank; each table
  // origin points at its document's position in that list.
  var owners=combined.InputIndices.Distinct().OrderBy(rank).ToArray();var hash=Recovery.Hash(combined.Data);
  var project=inputs[0].Job.ProjectId is{}projectId?new Projects(local).Snapshot().Single(p=>p.Id==projectId):null;
  // Owners example: InputIndices [2,2,0] with identity rank gives owners [0,2], so the table
  // origins point at document positions [1,1,0]; the primary path and fingerprint come from
  // owners[0].
  var receipt=new ExportArchiveRecord(5,Guid.NewGuid().ToString("D"),DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'",System.Globalization.CultureInfo.InvariantCulture),
   Path.GetFullPath(inputs[owners[0]].Job.Source),inputs[owners[0]].Job.Fingerprint,project?.Id,project?.Name,Path.GetFullPath(output),hash,combined.Data.Length,mode,
   inputs.All(i=>ExportArchiver.ReviewStatus(i.Job,i.Store)=="reviewed")?"reviewed":"pending",proof,
   [.. owners.Select(o=>new ExportArchiveInput(Path.GetFullPath(inputs[o].Job.Source),inputs[o].Job.Fingerprint,inputs[o].Info.Kind=="pdf"?inputs[o].Info.Pages:0))],null,
   [.. combined.Origins.Select((t,i)=>new ExportTableOrigin(Array.IndexOf(owners,combined.InputIndices[i]),t.Part,t.TableIndex,t.SourceIndex))]);
  receipt.Validate();
  // The staging folder sits beside the output, so the final File.Move stays within one directory
  // tree.
  var stage=Path.Combine(Path.GetDirectoryName(Path.GetFullPath(output))!,".jalriza-reviewed-tables-"+Guid.NewGuid());var temporary=Path.Combine(stage,"tables.xlsx");paths.ValidatePath(stage);Directory.CreateDirectory(stage);
  string? recovery=null,recoveryHash=null;RecoveryPayload? payload=null;var committed=false;
  try
  {
   await using(var file=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None)){await file.WriteAsync(combined.Data,token);file.Flush(true);}
   // The recovery file restores the original tables workbook; it is written only when a code
   // appears in the selected tables.
   if(reversible&&combined.Entries.Length>0)
   {
    var directory=Path.Combine(local.Root,"Recovery");paths.ValidatePath(directory);Directory.CreateDirectory(directory);recovery=Path.Combine(directory,"JalriZa-tables-"+Guid.NewGuid()+".lrrestore");paths.ValidatePath(recovery);
    payload=new RecoveryPayload(1,"xlsx",combined.Original,Recovery.Hash(combined.Original),hash,[.. combined.Entries]);
    var sealed_=Recovery.Seal(payload);recoveryHash=Recovery.Hash(sealed_);
    await using var file=new FileStream(recovery,FileMode.CreateNew,FileAccess.Write,FileShare.None);await file.WriteAsync(sealed_,token);file.Flush(true);
   }
   // beforePublish sees the staged file before any final checks; the re-hashing below rejects it
   // if the workbook or recovery file changed after being written.
   beforePublish?.Invoke(temporary);token.ThrowIfCancellationRequested();
   await Validate(local,inputs,caseSignature,token);paths.ValidatePath(output);paths.ValidatePath(temporary);
   if(await LocalStore.Fingerprint(temporary,token)!=hash)throw new IOException("表格暫存已變更，未匯出。");
   if(recovery is not null){paths.ValidatePath(recovery);if(await LocalStore.Fingerprint(recovery,token)!=recoveryHash)throw new IOException("還原檔已變更，未匯出。");}
   // committed is set only after the move, so the finally block keeps the recovery file once the
   // workbook is published.
   token.ThrowIfCancellationRequested();File.Move(temporary,output);committed=true;
   string recoveryStatus="notRequired";string? warning=null;
   if(recovery is not null&&payload is not null)
   {
    // A failed index registration does not undo the export; the recovery file stays, and the
    // status and warning report that it is not yet listed.
    try{new RecoveryIndex(local).Register(recovery,payload,Path.GetFileName(output),project?.Id);recoveryStatus="registered";}
    catch{recoveryStatus="registrationPending";warning="表格與還原檔已保存；還原清單登記未完成，可手動選擇還原檔。";}
   }
   var archive=await new ExportArchiver(local.Root).FinishConfigured(local,()=>Task.FromResult(receipt));
   return new(Path.GetFullPath(output),recovery,recoveryStatus,mode,combined.Tables.Length,true,false,archive,warning);
  }
  finally
  {
   // An unpublished recovery file is deleted only if its bytes still hash to what was written;
   // read or delete errors are ignored.
   if(!committed&&recovery is not null){try{if(Recovery.Hash(File.ReadAllBytes(recovery))==recoveryHash)File.Delete(recovery);}catch(IOException){}catch(UnauthorizedAccessException){}}
   // The staging folder is always removed; after a successful move it no longer holds the
   // workbook.
   try{Directory.Delete(stage,true);}catch(IOException){}catch(UnauthorizedAccessException){}
  }
 }
}
