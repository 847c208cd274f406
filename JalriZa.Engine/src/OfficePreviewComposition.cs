/*
 * Maps the characters of composed preview lines to visibility states read from a rendered office
 * page, and uses those states to filter glyph picks and to pick the layout blocks behind chosen
 * paragraphs. Page matches each preview glyph to a source glyph by its text and nearby position.
 * It records a state for each character offset and caches the result per page index, together with
 * the line list it was built from. Visible and ForPick both go through Page, so a later call for
 * the same index with another list throws.
 */
namespace JalriZa.Engine;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using JalriZa.Core;

internal sealed class OfficePageVisibilityCache
{
    readonly byte[] source;
    readonly string fingerprint;
    readonly int pages;
    /// <summary>
    /// Per page index, this holds the line list reference the codes came from and a map from
    /// character offset to state, where offsets run across lines joined with one separator each.
    /// </summary>
    readonly Dictionary<int, (IReadOnlyList<TextLine> Lines, Dictionary<int, string> Codes)> cached = new();
    internal int ProbedPages => cached.Count;
    internal OfficePageVisibilityCache(byte[] source, string fingerprint, int pages)
    {
        // Rejects empty or oversized input, bytes whose hash differs from the fingerprint, and
        // page counts outside 1 to 2000; the clone keeps later caller edits out.
        if (source.Length is > 134217728 or 0 || JalriZa.Core.Recovery.Hash(source)!=fingerprint||pages is < 1 or > 2000) throw OfficePreviewComposition.Invalid();
        this.source=(byte[])source.Clone(); this.fingerprint=fingerprint; this.pages=pages;
    }
    internal Dictionary<int,string> Page(int index,IReadOnlyList<TextLine> lines,CancellationToken token=default)
    {
        token.ThrowIfCancellationRequested();
        // A cached entry is valid only for the same list instance, so any other list throws, even
        // one with equal contents.
        if(cached.TryGetValue(index,out var c)) return c.Lines!=lines?throw OfficePreviewComposition.Invalid():c.Codes;
        var r=Pdfium.ReadOfficePageVisibility(source,fingerprint,pages,index,token);
        var vis=r.Visibility.Glyphs.ToDictionary(g=>(g.BlockID,g.GlyphIndex));
        var bySource=new List<(string Value,Box Bounds,string State)>();
        // Buckets source glyphs by text and grid cell, so each preview glyph checks only nearby
        // candidates.
        var sourceIndex=new Dictionary<(string,int,int),List<int>>();
        foreach(var inv in r.Inventory.Blocks)
            foreach(var(g,i)in inv.Glyphs.Select((g,i)=>(g,i)))
            {
                var v=inv.Text.Substring(g.Start,g.Length);var k=GridKey(g.Bounds);var key=(v,k.X,k.Y);
                if(!sourceIndex.TryGetValue(key,out var values))sourceIndex.Add(key,values=new());values.Add(bySource.Count);bySource.Add((v,g.Bounds,vis[(inv.ID,i)].State));
            }
        // Two boxes match when their positions differ by at most a tiny margin plus 0.02 divided
        // by the page width or height, and their sizes by twice that.
        var coordinateTolerance=1e-5+.02/r.Inventory.Width;var verticalTolerance=1e-5+.02/r.Inventory.Height;bool Same(Box a,Box b)=>Math.Abs(a.X-b.X)<=coordinateTolerance&&Math.Abs(a.Y-b.Y)<=verticalTolerance&&Math.Abs(a.Width-b.Width)<=2*coordinateTolerance&&Math.Abs(a.Height-b.Height)<=2*verticalTolerance;
        var codes=new Dictionary<int,string>();var byBlock=new Dictionary<int,List<int>>();var offset=0;
        foreach(var line in lines)
        {
            foreach(var g in line.Glyphs)
            {
                token.ThrowIfCancellationRequested();if(!g.Bounds.Valid||g.Start<0||g.Length<1||g.Start>line.Text.Length-g.Length)throw OfficePreviewComposition.Invalid();
                var value=line.Text.Substring(g.Start,g.Length);
                if(!value.All(char.IsWhiteSpace))
                {
                    var k=GridKey(g.Bounds);
                    var matches=new HashSet<int>();
                    // Searching the 3x3 neighbourhood finds matches whose centres fall just across
                    // a cell boundary.
                    for(var gridX=k.X-1;gridX<=k.X+1;gridX++)for(var gridY=k.Y-1;gridY<=k.Y+1;gridY++)if(sourceIndex.TryGetValue((value,gridX,gridY),out var ids))
                                foreach(var id in ids)if(Same(bySource[id].Bounds,g.Bounds))matches.Add(id);
                    // No match, several matches or an estimated line all give null, so every
                    // character of the glyph becomes unverified.
                    var stable=matches.Count==1&&!line.Estimated?matches.Single():(int?)null;
                    for(var i=0;i<g.Length;i++)
                    {
                        // A glyph at Start 2 on the second line, after a 5-character first line,
                        // gets offset 5+1+2=8.
                        var id=offset+g.Start+i;
                        codes[id]=stable is int s?bySource[s].State:"unverified";
                        if(stable is int matched)
                        {
                            if(!byBlock.TryGetValue(matched,out var ids)) byBlock.Add(matched,ids=new());
                            ids.Add(id);
                        }
                    }
                }
            }
            offset+=line.Text.Length+1;
        }
        // If a source glyph was matched by a different number of characters than its text length,
        // for example when two preview glyphs hit the same one, all of those characters are
        // downgraded.
        foreach(var (block,ids) in byBlock)
            if(ids.Count!=bySource[block].Value.Length)foreach(var id in ids)codes[id]="unverified";
        // The entry is cached only after the last cancellation check, so a cancelled run stores
        // nothing.
        token.ThrowIfCancellationRequested();cached.Add(index,(lines,codes));return codes;
    }
    /// <summary>
    /// Whitespace and unknown offsets have no entry, so they report false.
    /// </summary>
    internal bool Visible(int index,int offset,IReadOnlyList<TextLine> lines,CancellationToken token=default)=>Page(index,lines,token).GetValueOrDefault(offset)=="unchanged";
    internal IReadOnlyList<TextLine> ForPick(int index,IReadOnlyList<TextLine> lines,Box area,CancellationToken token=default)
    {
        var states=Page(index,lines,token);
        var line=0;
        var rendered=new List<TextLine>();
        foreach(var source in lines)
        {
            var glyphs=new List<Glyph>();
            foreach(var g in source.Glyphs)
            {
                token.ThrowIfCancellationRequested();
                if(g.Start<0||g.Length<1||g.Start>source.Text.Length-g.Length)throw OfficePreviewComposition.Invalid();
                var blank=source.Text.Substring(g.Start,g.Length).All(char.IsWhiteSpace);
                // Only the state of the glyph's first character is read.
                var state=states.GetValueOrDefault(line+g.Start);
                var px=g.Bounds.X+g.Bounds.Width/2;
                var py=g.Bounds.Y+g.Bounds.Height/2;
                // A non-blank glyph whose centre lies in the area, edges included, must be
                // unchanged or covered, or the pick fails.
                if(px>=area.X&&px<=area.X+area.Width&&py>=area.Y&&py<=area.Y+area.Height&&!blank
                   &&state is not ("unchanged"or"covered"))throw Pdfium.InvalidOfficeVisibility();
                // Covered glyphs are dropped, and blank glyphs are always kept.
                if(blank||state!="covered")glyphs.Add(g);
            }
            rendered.Add(source with{Glyphs=glyphs});
            line+=source.Text.Length+1;
        }
        return rendered;
    }
    /// <summary>
    /// Cells are 1/32 wide, so a box centred at x 0.5 lands in column 16.
    /// </summary>
    internal static (int X,int Y)GridKey(Box b)=>((int)Math.Floor((b.X+b.Width/2)*32),(int)Math.Floor((b.Y+b.Height/2)*32));
}
internal sealed record OfficeBoundGlyph(int SourceStart,int SourceLength,int BlockID,int GlyphIndex,Box Bounds);
internal sealed record OfficeBoundParagraph(string SourceKey,string SourceText,OfficeBoundGlyph[] Glyphs,int[] TouchedBlockIDs);
internal sealed record OfficeParagraphBindingResult(string LayerFingerprint,string PreviewFingerprint,string ProofFingerprint,OfficeBoundParagraph[] Paragraphs)
{
    internal int[] SelectBlocks(IEnumerable<string>sourceKeys)
    {
        var requested=sourceKeys.ToArray();var keys=requested.ToHashSet(StringComparer.Ordinal);
        // The keys must be non-empty, free of duplicates and all present among the paragraphs.
        if(keys.Count==0||keys.Count!=requested.Length||!keys.IsSubsetOf(Paragraphs.Select(p=>p.SourceKey)))throw PowerPointParagraphProof.Invalid();
        var blocks=Paragraphs.Where(p=>keys.Contains(p.SourceKey)).SelectMany(p=>p.TouchedBlockIDs).ToHashSet();
        // Throws if any unselected paragraph shares a block with the selection, so the returned
        // blocks belong only to the selected paragraphs.
        if(blocks.Count==0||Paragraphs.Where(p=>!keys.Contains(p.SourceKey)).Any(p=>p.TouchedBlockIDs.Any(blocks.Contains)))throw PowerPointParagraphProof.Invalid();
        return blocks.Order().ToArray();
    }
}
