/*
 * Saves a job's reviewed redacted text as Markdown and then archives a record of the export. A
 * proof of the page layout and manual decisions is taken first, and Documents.Markdown gets a
 * callback that checks the job and proof are still current. After writing, ExportArchiver.Finish
 * receives the archive switch and a factory that builds the record from the written file.
 */
using System.Globalization; using JalriZa.Core;
namespace JalriZa.Engine;

/// <summary>將已檢視的遮蔽文字另存為 Markdown。</summary>
public static class RedactedMarkdownExport
{
    public static async Task<ExportResult> Export(Job job,string output,CancellationToken token=default)
    {
        var store=new LocalStore();
        store.RequireCurrent(job);
        var signature=ExportProof.Capture(job,store,null);
        // Archiving is on unless the setting is explicitly false, so a missing value counts as on.
        var enabled=store.LoadSettings().ArchiveExports!=false;
        // Pages with a negative SourcePage are left out before the review status is worked out.
        var pages=OutputPageSelection.Resolve(job,store,null).Where(p=>p.SourcePage>=0).ToArray();
        var review=ExportArchiver.ReviewStatus(job,pages);
        var reversible=TextDocument.Supports(job.Source) && job.UsesReversible;
        output=await Documents.Markdown(job,output,token,()=>{store.RequireCurrent(job); if(signature!=ExportProof.Capture(job,store,null)) throw new IOException("頁面安排或人工決定已變更，請重新匯出文字。");});
        var completion=await new ExportArchiver(store.Root).Finish(enabled,async()=>{
            var project=job.ProjectId is null ? null : new Projects(store).Snapshot().Single(p=>p.Id==job.ProjectId);
            return new ExportArchiveRecord(1,Guid.NewGuid().ToString("D"),DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'",CultureInfo.InvariantCulture),Path.GetFullPath(job.Source),
                job.Fingerprint,project?.Id,project?.Name,Path.GetFullPath(output),await LocalStore.Fingerprint(output,CancellationToken.None),
                new FileInfo(output).Length,reversible ? "reversible" : "permanent",review,null);
        });
        // A restore file is only reported for reversible exports whose `.lrrestore` file was
        // actually written next to the output.
        var restore=reversible && File.Exists(output+".lrrestore") ? output+".lrrestore" : null;
        return new ExportResult(output,restore,null,null,completion,ContainsPersonalData:false);
    }
}
