/*
 * Builds new resumable work documents from a PDF's saved page arrangement, carrying existing
 * redaction snapshots over onto the rebuilt pages. `Create` makes one document from every arranged
 * page. `Split` and `Worker` make one document from a selection, plus an optional second one from
 * the pages left over. All three go through `Build`, which checks the source and arrangement
 * revision, stages each part's PDF in a temporary folder and remaps page snapshots. It then checks
 * that nothing changed during staging before committing, so a concurrent edit aborts the run
 * instead of producing a stale job.
 */
using System.Globalization;
using System.IO.Compression;
using JalriZa.Core;
namespace JalriZa.Engine;
public static class AssembledDocumentWorkflow
{
    /// <summary>
    /// Without a selection `Build` returns exactly one part, so index 0 is the whole result.
    /// </summary>
    public static async Task<AssembledDocumentResult> Create(string source, int expectedRevision, string output, LocalStore? store=null, CancellationToken token=default, DocumentWorkLease? lease=null, Action<string>? checkpoint=null, Action<string,int,int>? progress=null)=> (await Build(source,expectedRevision,output,null,false,null,store,token,lease,checkpoint,progress))[0];
    /// <summary>
    /// The folder passed to `Build` as the destination must not exist yet, though its parent must.
    /// Parts are written inside it, and the elapsed time is measured around the whole build.
    /// </summary>
    public static async Task<AssembledDocumentGroupResult> Split(string source,PDFWorkspaceSelection selection,bool includeRemainder,string folder,LocalStore? store=null,CancellationToken token=default,DocumentWorkLease? lease=null,Action<string>?checkpoint=null,Action<string,int,int>?progress=null){folder=Path.GetFullPath(folder);var started=System.Diagnostics.Stopwatch.StartNew();var results=await Build(source,selection.Revision,Path.Combine(folder,"選取頁面.pdf"),selection,includeRemainder,folder,store,token,lease,checkpoint,progress);return new(folder,results,started.Elapsed.TotalSeconds,true,false,false);}
    public static async Task<AssembledDocumentGroupResult> Worker(WorkerRequest request,CancellationToken token)
    {
        // Only the two work operations are accepted. The split variant also emits the remainder,
        // while the extract variant emits just the selection.
        if(request.Operation is not("workspace-extract-work" or "workspace-split-work")) throw new InvalidDataException("拆分工作操作無效。");
        // An arrangement's stored fingerprint is reused when present; otherwise the source file is
        // hashed. `Build` rejects the selection if this differs from the current hash.
        var hash=request.Arrangement?.Fingerprint??await LocalStore.Fingerprint(request.Source,token);
        // Missing pages become an empty selection. Progress is only persisted when a progress file
        // was given, with `done` passed twice.
        return await Split(request.Source,new(hash,request.ArrangementRevision??throw new InvalidDataException("缺少安排修訂。"),request.Pages??Array.Empty<int>()),request.Operation=="workspace-split-work",request.Output??throw new InvalidDataException("缺少新工作資料夾。"),null,token,null,null,(stage,done,total)=>{if(request.ProgressFile!=null)LocalStore.Write(request.ProgressFile,new WorkerProgress(stage,done,total,done));});
    }
    static async Task<AssembledDocumentResult[]> Build(string source,int expectedRevision,string output,PDFWorkspaceSelection? selection,bool includeRemainder,string? destinationFolder,LocalStore? store,CancellationToken token,DocumentWorkLease? lease,Action<string>? checkpoint,Action<string,int,int>? progress)
    {
        store??=new();
        token.ThrowIfCancellationRequested();
        // A negative revision, or a non-PDF source or output, is rejected before any I/O.
        if(!Path.GetExtension(source).Equals(".pdf",StringComparison.OrdinalIgnoreCase) || !Path.GetExtension(output).Equals(".pdf",StringComparison.OrdinalIgnoreCase) || expectedRevision<0) throw new InvalidDataException("請使用PDF來源、新檔名與有效的安排修訂。");
        source=Path.GetFullPath(source);output=Path.GetFullPath(output);string destination=destinationFolder??output;
        // For a split the check applies to the folder itself, so an existing folder fails just
        // like an existing output file.
        if(File.Exists(destination) || Directory.Exists(destination) || !Directory.Exists(Path.GetDirectoryName(destination))) throw new IOException("請選擇存在的資料夾與未使用的新檔名。");
        var hash=await LocalStore.Fingerprint(source,token); if(selection!=null && selection.Fingerprint!=hash) throw new IOException("來源文件已變更，請重新開啟頁面整理。");
        // The work handle and its lease are released in the outer `finally`, even when validation
        // below throws.
        var work=store.BeginWork(hash,lease); try{
        // The arrangement is loaded against the live page count. Its revision must equal the
        // caller's, so the user is acting on the arrangement they last saw.
        var plans=new PageArrangementStore(work.Store); int count=Pdfium.Info(source).Pages; var state=plans.Load(hash,count); if(state.Revision!=expectedRevision) throw new IOException("頁面安排已變更，請重新載入。");
        if(state.Plan.Pages.Length>20000) throw new InvalidDataException("可接續工作最多支援20,000頁。");
        var selections=new List<PdfPageArrangementItem[]>{state.Plan.Pages};
        // The partition is computed against the loaded state. An empty remainder is dropped, so a
        // split can yield a single part.
        if(selection!=null){var partition=selection.PartitionForWork(state);selections=new(){partition.Selected};if(includeRemainder&&partition.Remaining.Length>0)selections.Add(partition.Remaining);}
        // The prior job is serialized now so that the pre-commit check can compare it textually
        // later.
        var chosen=selections.SelectMany(p=>p).Select(p=>p.SourcePage).ToHashSet(); var priorJob=work.Store.Load(hash); string priorText=Json.Encode(priorJob);
        var context=CopiedPageAssets.TargetContext(work.Store,hash);var project=context.ProjectId==null?null:new Projects(work.Store).Snapshot().Single(p=>p.Id==context.ProjectId);
        var archiveEnabled=(store.LoadSettings().ArchiveExports??true);
        var settings=priorJob?.AnalysisSettings??store.LoadSettings();var outlines=new DocumentOutlineStore(Path.Combine(store.Root,"Outlines")); string outlineBefore=Json.Encode(outlines.Load(hash,count));
        var assets=new PageTransferStore(store.Root);
        // Snapshots are paired with plan pages in plan order. Because `Zip` silently truncates,
        // the count check on the next line is what catches a mismatch.
        var bundle=await PDFPageTransfer.CopyArrangement(source,chosen,expectedRevision,assets,token,(done,total)=>progress?.Invoke("保存來源決定",done,total),work.Lease);var bundleItems=state.Plan.Pages.Where(p=>chosen.Contains(p.SourcePage)).Zip(bundle.Pages).ToArray();
        if(bundle.Pages.Length!=chosen.Count) throw new InvalidDataException("來源頁快照數量不符。");
        // The staging folder name is randomized per run, under the `JALRIZA_JOB_TEMP` override or
        // the store root, and it is removed in the inner `finally`.
        string folder=Path.Combine(Environment.GetEnvironmentVariable("JALRIZA_JOB_TEMP")??store.Root,".new-work-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(folder);
        // On non-Windows systems the staging folder is restricted to owner read, write and
        // execute.
        if(!OperatingSystem.IsWindows()) File.SetUnixFileMode(folder,UnixFileMode.UserRead|UnixFileMode.UserWrite|UnixFileMode.UserExecute);
        // `scopes` lives outside the part loop, so pages from the same source fingerprint share
        // one scope across both parts.
        var preparedParts=new List<DocumentInitialization.Part>();var results=new List<AssembledDocumentResult>();var scopes=new Dictionary<string,string>();
        try{
        for(int partIndex=0;partIndex<selections.Count;partIndex++){var items=selections[partIndex];var ids=items.Select(p=>p.SourcePage).ToHashSet();var entries=bundleItems.Where(pair=>ids.Contains(pair.First.SourcePage)).Select(pair=>pair.Second).ToArray();
        var partOutput=destinationFolder==null?output:Path.Combine(destinationFolder,partIndex==0?"選取頁面.pdf":"其餘頁面.pdf");
        string stage=Path.Combine(folder,$"original-{partIndex}.pdf");progress?.Invoke("整理原文頁面",0,entries.Length);
        // Only the part's source pages are exported, in the arrangement's order, into the staged
        // PDF.
        await PageArrangement.Export(source,state.Plan,stage,token,work.Lease,work.Store,(done,total)=>progress?.Invoke("整理原文頁面",done,total),ids);
        // An export identical to the source, or with a page count differing from the snapshot
        // entries, cannot form an independent job.
        var nextHash=await LocalStore.Fingerprint(stage,token);var nextCount=Pdfium.Info(stage).Pages;if(nextHash==hash || nextCount!=entries.Length)throw new InvalidDataException("新原文內容或頁數無法建立獨立工作，未覆寫來源。");
        var snapshots=new List<PageTransferSnapshot>();var origins=new List<AssemblyPageOrigin>();
        // Entries without a stored snapshot get a placeholder snapshot tied to the source hash and
        // page count.
        for(int i=0;i<nextCount;i++){token.ThrowIfCancellationRequested();var entry=entries[i];var snapshot=entry.Snapshot!=null?assets.Load(entry.Snapshot,token).Snapshot:new PageTransferSnapshot(hash,count,0,Path.GetFileName(source),new string('0',64),true,true,false,Array.Empty<PageTransferMask>(),Array.Empty<PageTransferIssue>(),project?.Id,3,null,Array.Empty<PageTransferTextLine>());
            if(!scopes.TryGetValue(snapshot.SourceFingerprint,out var scope)){scope=Guid.NewGuid().ToString("D");scopes.Add(snapshot.SourceFingerprint,scope);}
            // Each page is copied alone to compute its digest. The snapshot is then rebased to the
            // new hash, page index `i`, output file name and rotation.
            using var copied=new MemoryStream();Pdfium.CopyPages(new[]{(stage,new[]{i})},copied,token);var migrated=PageTransferRemapping.Rebase(snapshot,nextHash,nextCount,i,Path.GetFileName(partOutput),PageTransferStore.Digest(copied.ToArray()),entry.ClockwiseDegrees,scope,project?.Id,token);snapshots.Add(migrated.Snapshot);progress?.Invoke("對應遮蔽位置",i+1,nextCount);
            // Blank pages record source page -1. The prior job revision is kept only for real
            // pages (SourcePage ≥ 0).
            origins.Add(new(snapshot.SourceFingerprint,entry.Blank!=null?-1:snapshot.SourcePage,scope,items[i].SourcePage>=0?priorJob?.Revision:null,entry.Blank!=null));
        }
        var prepared=InheritedDocumentReview.Prepare(partOutput,snapshots.ToArray(),settings,project,token);
        // Reversibility and naming options are inherited from the existing job, if there is one.
        if(priorJob!=null){prepared.Reversible=priorJob.Reversible;prepared.ReversibleOutput=priorJob.ReversibleOutput;prepared.RetainNameEnding=priorJob.RetainNameEnding;prepared.PublicOrganizations=priorJob.PublicOrganizations?.ToArray();}
        // Bookmarks read from the staged PDF start over at revision 1 for the new job.
        var bookmarks=(await PdfBookmarks.Read(stage,token)).Outline with{Revision=1};var assembly=new InitialDocumentAssembly(origins.ToArray(),bookmarks);
        // An archive record is built only when archiving is enabled, which is the default when the
        // setting is unset.
        var archive=archiveEnabled?new ExportArchiveRecord(1,Guid.NewGuid().ToString("D"),DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'",CultureInfo.InvariantCulture),source,hash,project?.Id.ToLowerInvariant(),project?.Name,partOutput,nextHash,new FileInfo(stage).Length,"original","notApplicable",null,null,null,null):null;
        preparedParts.Add(new(prepared,stage,assembly,archive));
        results.Add(new(partOutput,nextHash,nextCount,true,false,"已建立可接續工作，保留遮蔽與移除決定。原文PDF仍含個資；對外使用請從工作中匯出乾淨副本。"));}
        checkpoint?.Invoke("prepared");token.ThrowIfCancellationRequested();
        // The source hash, the arrangement, the prior job, the project context and the outline are
        // each compared with their values from before staging. Any difference aborts before
        // commit.
        if(await LocalStore.Fingerprint(source,token)!=hash||Json.Encode(plans.Load(hash,count))!=Json.Encode(state)||Json.Encode(work.Store.Load(hash))!=priorText||CopiedPageAssets.TargetContext(work.Store,hash).Context!=context.Context||Json.Encode(outlines.Load(hash,count))!=outlineBefore)throw new IOException("來源文件、人工決定、案件或目錄已變更，未建立新工作。");
        progress?.Invoke("保存可接續工作",0,1);
        // A split commits all parts as one group, while a single document commits alone. Both
        // recheck the source hash through the supplied callback.
        if(destinationFolder!=null)await DocumentInitialization.CommitGroup(work.Store,preparedParts.ToArray(),destinationFolder,project,token,checkpoint,async()=>{if(await LocalStore.Fingerprint(source,token)!=hash)throw new IOException("來源PDF已變更，未建立接續工作。");});
        else{var part=preparedParts[0];await DocumentInitialization.Commit(work.Store,part.Prepared,part.StagedPdf,part.Assembly,project,token,checkpoint,async()=>{if(await LocalStore.Fingerprint(source,token)!=hash)throw new IOException("來源PDF已變更，未建立接續工作。");},part.Archive);}
        // Archiving finishes only after a successful commit. The final progress call is wrapped in
        // a catch so that a throwing callback cannot fail an already committed result.
        for(int i=0;i<results.Count;i++){var result=results[i];var archiveResult=await new ExportArchiver(store.Root).Finish(archiveEnabled,()=>Task.FromResult(preparedParts[i].Archive!));results[i]=result with{Archive=archiveResult};}try{progress?.Invoke("保存可接續工作",1,1);}catch{}
        return results.ToArray();
        }finally{if(Directory.Exists(folder))Directory.Delete(folder,true);}
        }finally{work?.Dispose();}
    }
}
