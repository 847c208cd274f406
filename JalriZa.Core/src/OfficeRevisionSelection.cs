/*
 * Finds a user's text selection on rendered pages inside revision units, and checks stored hits
 * against current page text. Pick turns a drawn box over glyph coordinates into a page-offset span
 * plus highlight boxes. Find takes such spans, strips whitespace from pages and units, and reports
 * where the selected text sits in units whose text lines up with the pages there. ValidateHit
 * checks a hit against fingerprint, position and page text. All three rely on Complete and a
 * 4800-character cap, and throw InvalidDataException on failure.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace JalriZa.Core;

public record OfficeRevisionReply(
    CaseSearchHit[] Candidates,
    bool Truncated,
    Box[] Bounds,
    string Text);

public static class OfficeRevisionSelection
{
    /// <summary>
    /// Both ends must fall on text-element starts from ParseCombiningCharacters; text.Length is
    /// added so a range may end at the end of the text. Length zero is rejected.
    /// </summary>
    static bool Complete(string text, int offset, int length)
    {
        if (offset < 0 || length < 1 || length > text.Length || offset > text.Length - length)
            return false;
        HashSet<int> boundaries = [.. StringInfo.ParseCombiningCharacters(text)];
        boundaries.Add(text.Length);
        return boundaries.Contains(offset) && boundaries.Contains(offset + length);
    }
    public static (OfficeRevisionMatch[] Matches,bool Truncated)Find(
        IReadOnlyList<OfficeRevisionUnit> units,IReadOnlyList<string> pages,
        IReadOnlyList<OfficeRevisionSpan> spans,CancellationToken token=default,int limit=32)
    {
        const int MaxSpans=32;
        if(spans.Count is<1 or>MaxSpans||pages.Count>2000||units.Count>20000||limit is<1 or>32||pages.Sum(p=>(long)p.Length)>2000000||units.Sum(u=>(long)u.Text.Length)>2000000)throw new InvalidDataException("請選取同一段內的文字；範圍超過定位上限。");
        foreach(var s in spans)if(s.Page<0||s.Page>=pages.Count||!Complete(pages[s.Page],s.Offset,s.Length))throw new InvalidDataException("選取範圍無效或切開完整字元。");
        // sb holds every page's non-whitespace characters joined with no separator, and map holds
        // the sb indices that fall inside a span, so a selection may cross pages.
        StringBuilder sb=new();List<int>map=[];
        for(int p=0;p<pages.Count;p++){token.ThrowIfCancellationRequested();var selected=spans.Where(s=>s.Page==p).ToArray();
         for(int i=0;i<pages[p].Length;i++)if(!char.IsWhiteSpace(pages[p][i])){if(selected.Any(s=>i>=s.Offset&&i-s.Offset<s.Length))map.Add(sb.Length);sb.Append(pages[p][i]);}}
        // Selected characters must be contiguous in sb: map [2,3,4] passes but [2,4] fails.
        if(map.Count is<1 or>4800||map[^1]-map[0]+1!=map.Count)throw new InvalidDataException("請選取一段連續文字，最多4800字元；不支援分散選取。");
        string selection=sb.ToString(),unique=selection[map[0]..(map[^1]+1)];List<OfficeRevisionMatch>results=[];
        foreach(var unit in units){token.ThrowIfCancellationRequested();
         var contentToUnit=Enumerable.Range(0,unit.Text.Length).Where(i=>!char.IsWhiteSpace(unit.Text[i])).ToArray();
         string content=new(contentToUnit.Select(i=>unit.Text[i]).ToArray());
         for(int cursor=0;cursor<=content.Length-unique.Length;){token.ThrowIfCancellationRequested();int candidate=content.IndexOf(unique,cursor,StringComparison.Ordinal);if(candidate<0)break;cursor=candidate+1;
          // target is where this unit's content would start in selection if this occurrence is the
          // selected one, and the whole unit must match there. Example: selection "ABCDEF", map
          // [2,3], unique "CD", unit "B CD E" gives content "BCDE", candidate 1, target 1, and
          // selection[1..5] is "BCDE", so it matches.
          int target=map[0]-candidate;if(target<0||target>selection.Length||content.Length>selection.Length-target||!selection.AsSpan(target,content.Length).SequenceEqual(content))continue;
          // contentToUnit maps back to unit-text indices, so inner whitespace is counted: in the
          // example start is 2, length 2.
          int start=contentToUnit[candidate],len=contentToUnit[candidate+unique.Length-1]-start+1;
          if(len>4800||!Complete(unit.Text,start,len))continue;
          // A match one past the limit is found before returning, which sets Truncated; exactly
          // limit matches returns false.
          if(results.Count==limit)return (results.ToArray(),true);
          results.Add(new(unit.Position,start,len));}}
        return(results.ToArray(),false);
    }
    /// <summary>
    /// Lines are joined with '\n', which is why Pick advances offset by each line's length plus
    /// one.
    /// </summary>
    public static string PageText(IReadOnlyList<TextLine>lines)=>string.Join('\n',lines.Select(l=>l.Text));
    public static (OfficeRevisionSpan Span,Box[] Selected)Pick(IReadOnlyList<TextLine>lines,int page,Box area)
    {
        static bool Touches(Box s,Box t)=>s.X<t.X+t.Width&&t.X<s.X+s.Width&&s.Y<t.Y+t.Height&&t.Y<s.Y+s.Height;
        if(page<0||!area.Valid)throw new InvalidDataException("選取頁面或範圍無效。");
        string text=PageText(lines);
        if(text.Length>2000000)throw new InvalidDataException("文件文字量超過定位上限。");
        SortedSet<int>selected=[];List<Box>bounds=[];int offset=0;
        foreach(var line in lines){
         // An estimated line that the box overlaps aborts the whole pick instead of being skipped.
         if(line.Estimated&&Touches(area,line.Bounds))throw new InvalidDataException("此處缺少可靠字元座標，請從原文檢視選取文字。");
         var lineBounds=new List<Box>();
         foreach(var g in line.Glyphs){
          if(!g.Bounds.Valid||g.Start<0||g.Length<1||g.Start>line.Text.Length-g.Length)continue;
          double cx=g.Bounds.X+g.Bounds.Width/2,cy=g.Bounds.Y+g.Bounds.Height/2;
          // A glyph counts when its center lies in the box, edges included.
          if(cx<area.X||cx>area.X+area.Width||cy<area.Y||cy>area.Y+area.Height)continue;
          bool any=false;for(int i=g.Start;i<g.Start+g.Length;i++)if(!char.IsWhiteSpace(line.Text[i])){selected.Add(offset+i);any=true;}
          if(any)lineBounds.Add(g.Bounds);
         }
         if(lineBounds.Count>0)bounds.Add(Box.Union(lineBounds));
         offset+=line.Text.Length+1;
        }
        if(selected.Count is<1 or>4800)throw new InvalidDataException("框內沒有可選取文字，或超過4800字元；請縮小範圍。");
        int start=selected.Min,end=selected.Max;
        // Between the first and last selected offsets, only whitespace may be left unselected.
        for(int i=start;i<=end;i++)if(!char.IsWhiteSpace(text[i])&&!selected.Contains(i))throw new InvalidDataException("框內文字不連續或缺少座標，請只框選同一段文字。");
        if(!Complete(text,start,end-start+1))throw new InvalidDataException("請選取完整字元。");
        return(new(page,start,end-start+1),bounds.ToArray());
    }
    public static void ValidateHit(CaseSearchHit hit,string fingerprint,int position,string text)
    {
        if(!RevisionDraft.ValidHash(fingerprint)||hit.Fingerprint!=fingerprint||hit.Position!=position||hit.PageTextDigest!=DocumentAssistanceProtocol.Digest(text)
           ||!Complete(text,hit.Offset,hit.Length)||hit.Length>4800||text.Substring(hit.Offset,hit.Length)!=hit.Context)
            throw new InvalidDataException("原檔或選取位置已變更，請重新框選原始文件。");
        const string retained="[\\u3400-\\u4DBF\\u4E00-\\u9FFF\\uF900-\\uFAFF]";
        // Each token this pattern finds must lie wholly inside or wholly outside the hit: a hit
        // over 10–15 and a token over 13–18 overlap by 2 of 5, which throws. Matching times out
        // after one second.
        foreach(Match m in Regex.Matches(text,$"(?:〔(?:LR-[A-Fa-f0-9]{{8}}-[0-9]+|R[A-Za-z0-9]{{8}})〕|{retained}○(?:{retained}(?:[1-9][0-9]*)?|[1-9][0-9]*)(?![A-Za-z0-9]))",RegexOptions.CultureInvariant,TimeSpan.FromSeconds(1)))
        {var overlap=Math.Min(hit.Offset+hit.Length,m.Index+m.Length)-Math.Max(hit.Offset,m.Index);if(overlap>0&&overlap!=m.Length)throw new InvalidDataException("請選取完整可逆代號，不要只選取代號的一部分。");}
    }
}

public record OfficeFocusSpan(int Page,Box[] Bounds);
public record OfficeFocusCandidate(int Id,OfficeFocusSpan[] Spans)
{
    /// <summary>
    /// Shows distinct one-based page numbers, a cross-page marker when there are several spans, and
    /// Id plus one.
    /// </summary>
    public override string ToString()=>"第 "+string.Join("、",Spans.Select(s=>s.Page+1).Distinct())+" 頁"
        +(Spans.Length>1?"（跨頁）":"")+" · 位置 "+(Id+1);
}
public record OfficeFocusReply(string Path,string Status,string Message,OfficeFocusCandidate[] Candidates,bool Truncated);
