/*
 * Records where each page of a validated arrangement comes from: the arranged document itself, a
 * blank, or a page copied from a stored transfer snapshot. The sources list always starts with the
 * plan's own document at index 0. Copied pages append their snapshot's source document once per
 * fingerprint. The resulting lineage is validated against the plan fingerprint before it is
 * returned.
 */
using JalriZa.Core;

namespace JalriZa.Engine;

public static class OriginalPageLineage {
    public static ExportPageLineage Capture(string source,PdfPageArrangement plan,LocalStore store,CancellationToken token){
        plan.Validate();
        var transfers=new PageTransferStore(store.Root); var sources=new List<ExportPageSource>{new(plan.Fingerprint,Path.GetFileName(source),plan.PageCount)};
        // index maps a source fingerprint to its position in sources. snapshots caches loaded
        // snapshots so each snapshot id is read from the store once.
        var index=new Dictionary<string,int>{[plan.Fingerprint]=0}; var snapshots=new Dictionary<string,PageTransferSnapshot>(); var origins=new List<ExportPageOrigin>();
        foreach(var item in plan.Pages){
            token.ThrowIfCancellationRequested();
            if(item.Copied is {} copied){
                if(!snapshots.TryGetValue(copied.Snapshot,out var snap))snapshots[copied.Snapshot]=snap=transfers.Load(copied.Snapshot,token).Snapshot;
                // A new fingerprint is appended as the next source. A known fingerprint whose
                // recorded page count differs between snapshots throws, because every source
                // should have one consistent page count.
                if(!index.TryGetValue(snap.SourceFingerprint,out var sourceIndex)){sourceIndex=sources.Count;index[snap.SourceFingerprint]=sourceIndex;sources.Add(new(snap.SourceFingerprint,snap.SourceName,snap.SourcePageCount));}else if(sources[sourceIndex].PageCount!=snap.SourcePageCount)throw new InvalidDataException("同一來源的頁數紀錄不一致。");
                // The origin points at the source's position in the sources list and at the page
                // number taken from the snapshot.
                origins.Add(new("copied",sourceIndex,snap.SourcePage,item.ClockwiseDegrees,copied.Snapshot,copied.Occurrence));
            } else origins.Add(new(item.Blank==null?"original":"blank",item.Blank==null?0:null,item.Blank==null?item.SourcePage:null,item.ClockwiseDegrees,null,null));
        }
        var lineage=new ExportPageLineage(sources.ToArray(),origins.ToArray());lineage.Validate(plan.Fingerprint);return lineage;
    }
}
