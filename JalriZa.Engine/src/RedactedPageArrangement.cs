/*
 * Loads the saved page arrangement for a job, captures its proof, works out the output pages and
 * checks the licence for that page count. ValidateCurrent is called later to make sure the saved
 * arrangement and copied pages have not changed since.
 */
using JalriZa.Core;
namespace JalriZa.Engine;

internal sealed class RedactedPageArrangement
{
    readonly PageArrangementStore store;
    readonly PageArrangementState state;
    public PdfPageArrangementItem[] Pages { get; }
    public string Proof { get; }
    public CopiedPageAssets? Copies { get; }

    public RedactedPageArrangement(Job job,PDFWorkspaceSelection? selection=null)
    {
        // Page numbers must run 0, 1, 2 and so on in order, with no gap or repeat.
        if(!job.Pages.Select(p=>p.Number).SequenceEqual(Enumerable.Range(0,job.Pages.Count)))
            throw new InvalidDataException("工作頁碼與 PDF 不符，或沒有保留任何頁面。");
        store=new PageArrangementStore(new LocalStore());
        state=store.Load(job.Fingerprint,job.Pages.Count);
        Proof=ExportProof.Capture(job,new LocalStore(),state);
        Copies=state.Plan.Pages.Any(p=>p.Copied is not null) ? new CopiedPageAssets(state.Plan,new LocalStore()) : null;
        Pages=OutputPageSelection.Resolve(job,new LocalStore(),state,selection:selection);
        if(Pages.Length==0) throw new InvalidOperationException("沒有可匯出的頁面。");
        new Licensing(new LocalStore()).Require(new DocumentInfo(Pages.Length,0,0,"pdf",0,0));
    }

    public void ValidateCurrent()
    {
        Copies?.ValidateCurrent(default);
        // Compares the JSON of a fresh load with the state loaded in the constructor, so any saved
        // change causes a failure.
        if(Json.Encode(store.Load(state.Plan.Fingerprint,state.Plan.PageCount))!=Json.Encode(state))
            throw new IOException("頁面安排已變動，請重新匯出；尚未儲存副本。");
    }
}
