/*
 * Builds a whole-slide PowerPoint preview from separately rendered layers, then moves paragraph
 * text positions onto the composed page. Render makes a plan. For each layer, PrepareLayer derives
 * the layer document and its proof documents, an external Office renderer turns each into PDF, and
 * ResolveLayer cleans and binds the results. Complete checks every resolved layer against a fresh
 * preparation while Pdfium stacks them into one page. Project then matches each layer's glyphs to
 * the composed page by text and geometry and rebinds paragraphs to the final glyphs, with byte,
 * glyph and paragraph totals capped throughout.
 */
using JalriZa.Core;

namespace JalriZa.Engine;

internal static class PowerPointHybridSlidePreview
{
    /// <summary>
    /// Object IDs come from the layer's selection when present, otherwise from its single ObjectID,
    /// otherwise empty. IncludesBackground is true only when a selection says so. Complete reuses
    /// these descriptors, by layer index, for its traces.
    /// </summary>
    internal static OfficeHybridPlanData Describe(PowerPointHybridSlidePlan plan) => new(
        1,plan.Source.SourceFingerprint,plan.SlideIndex,plan.Part,plan.Width,plan.Height,
        plan.Paragraphs.ToArray(),
        plan.Layers.Select((item,index)=>new OfficeHybridLayerDescriptor(index,
            item.Selection?.ObjectIDs.ToArray()??(item.ObjectID==null?[]:[item.ObjectID.Value]),
            item.Selection?.IncludesBackground==true,item.TableID)).ToArray());

    /// <summary>
    /// Derives one layer's document plus the proof documents later renders are checked against.
    /// ResolveLayer and Complete call this again, so the same plan and index must yield the same
    /// layer fingerprint each time.
    /// </summary>
    internal static OfficeHybridPreparedLayer PrepareLayer(
        PowerPointHybridSlidePlan plan,int index,CancellationToken token=default)
    {
        token.ThrowIfCancellationRequested();
        if(index<0||index>=plan.Layers.Count)throw PowerPointTableGeometry.Invalid();
        var selected=plan.Layers[index];
        // Table layers are rebuilt through the table baseline for that slide; all other layers
        // come from the plan itself.
        var layer=selected.TableID is {} table
            ? PowerPointTableBaseline.Prepare(plan.Source.Data,plan.SlideIndex,table,token).Layer
            : plan.OrdinaryLayer(index,token);
        // Background layers carry no paragraph proof, and only table layers get a cell proof.
        var paragraphs=layer.IncludesBackground?null:PowerPointParagraphProof.Prepare(layer,token);
        var cells=selected.TableID is not null?PowerPointCellProof.Prepare(layer,token):null;
        // 16777216 bytes is 16 MiB. The cap covers the layer and both proofs together, so a 10 MiB
        // layer with a 7 MiB paragraph proof is rejected.
        if(layer.Data.LongLength+(paragraphs?.Data.LongLength??0)+(cells?.Data.LongLength??0)>16777216L)
            throw OfficePreviewComposition.Invalid();
        return new(1,plan.Source.SourceFingerprint,plan.SlideIndex,index,layer,paragraphs,cells);
    }

    /// <summary>
    /// Turns the rendered PDFs of one layer into composable data plus an optional marked copy, both
    /// hashed for Complete to verify.
    /// </summary>
    internal static OfficeHybridResolvedLayer ResolveLayer(
        PowerPointHybridSlidePlan plan,int index,
        byte[] originalPDF,byte[]? paragraphPDF,byte[]? cellPDF,
        CancellationToken token=default)
    {
        token.ThrowIfCancellationRequested();
        // Preparing again means the presence checks below compare against proofs derived from the
        // plan, not against what the caller supplied.
        var prepared=PrepareLayer(plan,index,token);
        // Re-composes one PDF as a single untransformed layer at slide size. Composition version
        // is 2 when the layer's matte version is 1, and 1 otherwise.
        byte[] Clean(byte[] data)=>Pdfium.ComposeOfficePreview(new OfficePreviewComposition(
            prepared.Layer.GeneratedMatteVersion==1?2:1,
            plan.Width,plan.Height,
            [new OfficePreviewLayer(data,Recovery.Hash(data),Identity,
                prepared.Layer.GeneratedMatteVersion,0,null)]),token).Data;
        var selected=plan.Layers[index];
        // Each proof PDF must be given exactly when the prepared layer has that proof. An empty
        // original or more than 16 MiB in total is refused.
        if(originalPDF.Length==0||originalPDF.LongLength+
               (paragraphPDF?.LongLength??0)+(cellPDF?.LongLength??0)>
               16777216L||
           (paragraphPDF is not null)!=(prepared.ParagraphProof is not null)||
           (cellPDF is not null)!=(prepared.CellProof is not null))
            throw OfficePreviewComposition.Invalid();
        byte[] data,marked;
        if(selected.TableID is {} tableID)
        {
            // Table layers are measured and bound against the final layout in one step, which
            // yields both the preview and the marked data.
            var measured=OfficeMeasuredTablePreview.Compose(
                plan.Source.Data,plan.SlideIndex,tableID,originalPDF,cellPDF,
                paragraphPDF,token,bindFinal:true);
            data=measured.Preview.Data;
            marked=measured.MarkedData!;
        }
        else
        {
            data=Clean(originalPDF);
            // Without a paragraph proof, marked stays null; the null-forgiving operator only
            // quiets the nullability check.
            marked=paragraphPDF is null?null!:Clean(paragraphPDF);
            if(prepared.ParagraphProof is not null)
                OfficeParagraphBinding.Bind(prepared.ParagraphProof,
                    prepared.Layer.LayerFingerprint,data,marked,token);
        }
        return new(1,plan.Source.SourceFingerprint,plan.SlideIndex,
            index,prepared.Layer.LayerFingerprint,
            data,Recovery.Hash(data),marked,marked is null?null:Recovery.Hash(marked));
    }

    /// <summary>
    /// Adapts already resolved layers to the loader-based Complete, which requires exactly one
    /// entry per plan layer, in layer order.
    /// </summary>
    internal static Task<OfficeHybridSlidePreviewResult> Complete(
        PowerPointHybridSlidePlan plan,
        OfficeHybridResolvedLayer[] layers,
        CancellationToken token=default)
    {
        if(layers.Length!=plan.Layers.Count)
            throw PowerPointTableGeometry.Invalid();
        return Complete(plan,index=>Task.FromResult(layers[index]),token);
    }

    /// <summary>
    /// Text found in one composed layer, paired with the paragraphs bound to that layer.
    /// </summary>
    private sealed record Donor(OfficePreviewTextInventory Inventory,OfficeBoundParagraph[] Paragraphs);

    /// <summary>
    /// Affine matrix with no scale, skew or offset, so layers are placed exactly as rendered.
    /// </summary>
    private static readonly double[] Identity=[1,0,0,1,0,0];

    /// <summary>
    /// One glyph, addressed by layer, block ID and position within its block. Layer -1 marks glyphs
    /// of the final page.
    /// </summary>
    private sealed record Character(int Layer,int Block,int Glyph,string Text,Box Bounds);

    private static async Task<OfficeHybridSlidePreviewResult> Complete(
        PowerPointHybridSlidePlan plan,
        Func<int,Task<OfficeHybridResolvedLayer>> load,
        CancellationToken token)
    {
        var donors=new List<Donor>();var traces=new List<OfficeHybridLayerTrace>();
        // The byte total starts at the source size, so the 16 MiB cap covers the source plus every
        // layer's data and marked copy.
        var descriptions=Describe(plan).Layers;int glyphs=0,paragraphs=0;long bytes=plan.Source.Data.LongLength;
        var final=await Pdfium.ComposeOfficePageLayers(plan.Width,plan.Height,plan.Layers.Count,
            async(index,ct)=>{
                ct.ThrowIfCancellationRequested();
                var resolved0=await load(index)??throw PowerPointTableGeometry.Invalid();
                if(resolved0.Data is null)throw PowerPointTableGeometry.Invalid();
                // Copies the arrays so the bytes hashed and checked below are the same bytes
                // handed to composition.
                var resolved=resolved0 with
                {Data=(byte[])resolved0.Data.Clone(),
                 MarkedData=resolved0.MarkedData is null?null:(byte[])resolved0.MarkedData.Clone()};
                bytes+=resolved.Data.LongLength+(resolved.MarkedData?.LongLength??0);
                if(bytes>16777216L||resolved.Version!=1||
                   resolved.Index!=index||resolved.SourceFingerprint!=plan.Source.SourceFingerprint||
                   resolved.SlideIndex!=plan.SlideIndex||resolved.Fingerprint!=Recovery.Hash(resolved.Data)||
                   resolved.Data.Length==0)
                    throw OfficePreviewComposition.Invalid();
                // Re-deriving the layer ties each loaded result to the plan: its layer fingerprint
                // and proof presence must match a fresh preparation.
                var prepared=PrepareLayer(plan,index,ct);
                var expected=prepared.Layer;
                if(resolved.LayerFingerprint!=expected.LayerFingerprint||
                   (resolved.MarkedData is not null)!=(prepared.ParagraphProof is not null)||
                   resolved.ProofFingerprint!=(resolved.MarkedData is null?null:
                       Recovery.Hash(resolved.MarkedData)))
                    throw PowerPointTableGeometry.Invalid();
                var inventory=Pdfium.ReadOfficePreviewTextBlocks(resolved.Data,resolved.Fingerprint,ct,false);
                if(inventory.Width!=plan.Width||inventory.Height!=plan.Height)
                    throw PowerPointTableGeometry.Invalid();
                var paragraphsForLayer=prepared.ParagraphProof is not null
                    ?OfficeParagraphBinding.Bind(prepared.ParagraphProof,
                        expected.LayerFingerprint,resolved.Data,resolved.MarkedData,ct).Paragraphs
                    :[];
                // A background layer must not carry paragraphs, matching PrepareLayer's skipping
                // of the paragraph proof for it.
                if(expected.IncludesBackground&&expected.Paragraphs.Length!=0)
                    throw PowerPointTableGeometry.Invalid();
                var count=inventory.Blocks.Sum(b=>b.Glyphs.Length);
                glyphs+=count;paragraphs+=paragraphsForLayer.Length;
                // Totals accumulate across layers. For example, three layers of 200000 glyphs fail
                // on the third.
                if(glyphs>500000||paragraphs>20000)
                    throw PowerPointTableGeometry.Invalid();
                // Project reads a donor's position in this list as its layer index.
                donors.Add(new(inventory,paragraphsForLayer));
                var descriptor=descriptions[index];
                traces.Add(new(index,descriptor.ObjectIDs,descriptor.IncludesBackground,
                    descriptor.TableID,resolved.Fingerprint,count));
                return new OfficePreviewLayer(
                    resolved.Data,resolved.Fingerprint,Identity,0,0,null);
            },token);
        // Text is read again from the composed page so every layer's glyphs can be located in the
        // final result.
        var finalInventory=Pdfium.ReadOfficePreviewTextBlocks(final,Recovery.Hash(final),token,false);
        var projected=Project(plan,donors,finalInventory,token);
        return new(1,plan.Source.SourceFingerprint,plan.SlideIndex,plan.Part,
            plan.Width,plan.Height,final,finalInventory.Fingerprint,
            projected.Paragraphs,projected.UnmatchedGlyphCount,
            projected.ExcludedBlockIDs,traces.ToArray());
    }

    /// <summary>
    /// Runs the whole pipeline under a time budget of 3 minutes by default; the budget must be
    /// above zero and at most 10 minutes.
    /// </summary>
    internal static async Task<OfficeHybridSlidePreviewResult> Render(
        byte[] source,int slideIndex,string root,CancellationToken token=default,
        string? executable=null,Action<int,int>? progress=null,TimeSpan? timeLimit=null)
    {
        var limit=timeLimit??TimeSpan.FromMinutes(3);
        if(limit<=TimeSpan.Zero||limit>TimeSpan.FromMinutes(10))
            throw PowerPointTableGeometry.Invalid();
        using var deadline=CancellationTokenSource.CreateLinkedTokenSource(token);
        try
        {
            deadline.CancelAfter(limit);
            return await RenderCore(source,slideIndex,root,deadline.Token,executable,progress);
        }
        catch(OperationCanceledException)
            when(!token.IsCancellationRequested&&deadline.IsCancellationRequested)
        {
            // Reached only when the deadline fired and the caller's token did not. A caller's own
            // cancellation propagates unchanged.
            throw new TimeoutException("整頁 Office 預覽超過時間預算，已停止；原文件與工作紀錄保留。");
        }
    }

    private static async Task<OfficeHybridSlidePreviewResult> RenderCore(
        byte[] source,int slideIndex,string root,CancellationToken token,
        string? executable,Action<int,int>? progress)
    {
        var plan=PowerPointHybridSlidePlan.Prepare(source,slideIndex,token);
        // Each run gets its own directory, named by a GUID as 32 hex digits without hyphens; on
        // Unix only the owner may read, write or enter it.
        var work=Path.Combine(root,Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        if(!OperatingSystem.IsWindows())
            File.SetUnixFileMode(work,UnixFileMode.UserRead|UnixFileMode.UserWrite|
                UnixFileMode.UserExecute);
        Exception? failure=null;
        try
        {
            // Renders one document as pptx into the work directory and reads back the produced
            // file.
            async Task<byte[]> render(byte[] data,string name)=>await File.ReadAllBytesAsync(await OfficeRenderer.Render(
                data,"pptx",Path.Combine(work,name),token,executable,1,false),token);
            // Progress reports steps out of layers plus one: 0 at start, index+1 after each layer,
            // and the full count after composition.
            progress?.Invoke(0,plan.Layers.Count+1);
            // Loader for Complete: renders the layer and whichever proofs exist, then resolves
            // them.
            async Task<OfficeHybridResolvedLayer> Load(int index)
            {
                var prepared=PrepareLayer(plan,index,token);
                var original=await render(
                    prepared.Layer.Data,$"{index}-original");
                var paragraphs=prepared.ParagraphProof is null?null:await render(
                    prepared.ParagraphProof.Data,$"{index}-paragraphs");
                var cells=prepared.CellProof is null?null:await render(
                    prepared.CellProof.Data,$"{index}-cells");
                var resolved=ResolveLayer(plan,index,original,paragraphs,cells,token);
                progress?.Invoke(index+1,plan.Layers.Count+1);
                return resolved;
            }
            var result=await Complete(plan,Load,token);
            progress?.Invoke(plan.Layers.Count+1,plan.Layers.Count+1);
            return result;
        }
        catch(Exception ex){failure=ex;throw;}
        finally
        {
            // If deleting the work directory fails after an earlier error, the cleanup error is
            // attached to that error. After a success it becomes an IOException, so the result is
            // not returned.
            try{Directory.Delete(work,true);}
            catch(Exception ex) when(ex is IOException or UnauthorizedAccessException)
            {
                if(failure is not null)failure.Data["OfficePreviewCleanupError"]=ex;
                else throw new IOException("整頁預覽已完成，但私有暫存清理未完成。",ex);
            }
        }
    }

    /// <summary>
    /// Maps every donor glyph to a final-page glyph and rewrites paragraphs in terms of final block
    /// IDs, returning them in plan order.
    /// </summary>
    private static (OfficeBoundParagraph[] Paragraphs,int UnmatchedGlyphCount,int[] ExcludedBlockIDs)
        Project(PowerPointHybridSlidePlan plan,List<Donor> donors,
                OfficePreviewTextInventory final,CancellationToken token)
    {
        if(donors.Count!=plan.Layers.Count||
           final.Width!=plan.Width||final.Height!=plan.Height)
            throw PowerPointTableGeometry.Invalid();
        // Flattens blocks into per-glyph characters, cutting each glyph's text from its block text
        // by start and length.
        static Character[] Expand(OfficePreviewTextInventory inventory,int index)
            =>inventory.Blocks.SelectMany(b=>b.Glyphs.Select((g,i)=>new Character(
                index,b.ID,i,b.Text.Substring(g.Start,g.Length),g.Bounds))).ToArray();
        var left=Expand(final,-1);
        var expanded=donors.Select((d,i)=>new{Donor=d,Index=i}).ToArray();
        var right=expanded.SelectMany(v=>Expand(v.Donor.Inventory,v.Index)).ToArray();
        // The result is indexed by donor character and gives the index of the matched final
        // character.
        var match=OfficeParagraphBinding.MatchGeometry(
            left.Select(c=>(c.Text,c.Bounds)).ToArray(),
            right.Select(c=>(c.Text,c.Bounds)).ToArray(),
            plan.Width,plan.Height,token);
        var lookup=right.Select((c,i)=>(c.Layer,c.Block,c.Glyph,Value:left[match[i]])).
            ToDictionary(v=>(v.Layer,v.Block,v.Glyph),v=>v.Value);
        // groups lists, for each donor block, the final characters its glyphs landed on; blockMap
        // reduces that to distinct final block IDs.
        var groups=right.GroupBy(c=>(c.Layer,c.Block))
            .ToDictionary(g=>g.Key,g=>g.Select(c=>lookup[(c.Layer,c.Block,c.Glyph)]).ToArray());
        var blockMap=groups.ToDictionary(p=>p.Key,p=>p.Value.Select(c=>c.Block).Distinct().ToArray());
        var paragraphs=new Dictionary<string,OfficeBoundParagraph>(StringComparer.Ordinal);
        // used holds final glyphs claimed by paragraph glyphs. owned holds every final glyph in
        // blocks that any paragraph touches.
        var used=new HashSet<(int Block,int Glyph)>();
        var owned=new HashSet<(int Block,int Glyph)>();
        foreach(var value in expanded)
        {
            var donor=value.Donor;var index=value.Index;
            foreach(var paragraph in donor.Paragraphs)
            {
                token.ThrowIfCancellationRequested();
                var glyphs=paragraph.Glyphs.Select(g=>
                {
                    // A final glyph claimed twice, or a donor glyph with no match, aborts the
                    // projection.
                    if(!lookup.TryGetValue((index,g.BlockID,g.GlyphIndex),out var c)||
                       !used.Add((c.Block,c.Glyph)))throw PowerPointTableGeometry.Invalid();
                    return g with{BlockID=c.Block,GlyphIndex=c.Glyph,Bounds=c.Bounds};
                }).ToArray();
                foreach(var block in paragraph.TouchedBlockIDs)
                    foreach(var c in groups[(index,block)])owned.Add((c.Block,c.Glyph));
                var touched=paragraph.TouchedBlockIDs.SelectMany(
                    b=>blockMap.GetValueOrDefault((index,b),[]))
                    .Distinct().Order().ToArray();
                // Source keys must be unique across all layers.
                if(!paragraphs.TryAdd(paragraph.SourceKey,paragraph with
                    {Glyphs=glyphs,TouchedBlockIDs=touched}))
                    throw PowerPointTableGeometry.Invalid();
            }
        }
        var ordered=new List<OfficeBoundParagraph>();
        // Every plan paragraph must be bound with identical text; only an empty paragraph may be
        // missing, and it gets an empty placeholder.
        foreach(var text in plan.Paragraphs)
        {
            if(paragraphs.Remove(text.SourceKey,out var bound))
            {
                if(bound.SourceText!=text.SourceText)throw PowerPointTableGeometry.Invalid();
                ordered.Add(bound);
            }
            else if(text.SourceText.Length==0)
                ordered.Add(new(text.SourceKey,"",[],[]));
            else throw PowerPointTableGeometry.Invalid();
        }
        // Any bound paragraph the plan does not list is an error.
        if(paragraphs.Count!=0)throw PowerPointTableGeometry.Invalid();
        // Unmatched counts final glyphs no paragraph claimed: 10 glyphs with 8 claimed gives 2. A
        // final block is excluded if any of its glyphs is not owned.
        return (ordered.ToArray(),left.Length-used.Count,left.Where(c=>!owned.Contains((
            c.Block,c.Glyph))).Select(c=>c.Block).Distinct().Order().ToArray());
    }
}
