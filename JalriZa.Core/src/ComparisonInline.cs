/*
 * Reports which grapheme clusters differ between two strings as merged character ranges, and
 * projects such ranges onto one preview page's text. Compare keys each text element by its NFC
 * form and trims the shared prefix and suffix. It runs a table-based longest common subsequence on
 * the middle only when the table fits the cell budget. Page tracks each unit's offset in the full
 * joined text so ranges can be clipped and shifted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;

namespace JalriZa.Core;

/// <summary>A changed character range given as start and length.</summary>
public record ComparisonInlineRange(int Location, int Length);
/// <summary>Changed character ranges for both sides; Coarse=true indicates the complete-range fallback was used.</summary>
public record ComparisonInlineResult(ComparisonInlineRange[] Before, ComparisonInlineRange[] After, bool Coarse, bool LineBreakChanged);
/// <summary>Text joined from the units of one page and its mapped ranges; Truncated=true indicates the character limit was reached.</summary>
public record ComparisonInlinePage(string Text, ComparisonInlineRange[] Ranges, bool Truncated);

public static class ComparisonInline
{
    /// <summary>Computes grapheme-level changed ranges.</summary>
    /// <param name="cellBudget">LCS maximum cells, at most 2,000,000; pass 0 to require the complete-range fallback.</param>
    public static ComparisonInlineResult Compare(string before,string after,CancellationToken token=default,int cellBudget=2_000_000)
    {token.ThrowIfCancellationRequested();
        // Zero is accepted; any non-empty middle on both sides then exceeds the budget.
        if(cellBudget<0||cellBudget>2_000_000)throw new ArgumentOutOfRangeException(nameof(cellBudget));
        // Ordinal equality, so strings differing only in normalization continue and end with no
        // ranges, because keys are NFC.
        if(before==after)return new([],[],false,false);
        ComparisonInlineRange[] Whole(string s)=>s.Length==0?[]:new[]{new ComparisonInlineRange(0,s.Length)};
        // Inputs over 50,000 characters are not tokenized: both sides are wholly changed and line
        // breaks are not inspected.
        if(before.Length>50_000||after.Length>50_000)return new(Whole(before),Whole(after),true,false);
        var tokensA=Components(before,token);var tokensB=Components(after,token);var changedA=Enumerable.Repeat(true,tokensA.Length).ToArray();var changedB=Enumerable.Repeat(true,tokensB.Length).ToArray();
        int start=0,endA=tokensA.Length,endB=tokensB.Length;bool exact=false;
        while(start<endA&&start<endB&&tokensA[start].Key==tokensB[start].Key){token.ThrowIfCancellationRequested();changedA[start]=changedB[start]=false;start++;}
        // Shared prefix and suffix are trimmed before LCS
        while(start<endA&&start<endB&&tokensA[endA-1].Key==tokensB[endB-1].Key){token.ThrowIfCancellationRequested();endA--;endB--;changedA[endA]=changedB[endB]=false;}
        // Example: "abc" against "axc" trims to the middles "b" and "x", so len1=len2=1 and the
        // table needs 4 cells.
        int len1=endA-start,len2=endB-start;
        if(len1>0&&len2>0)
        {if((long)(len1+1)*(len2+1)<=cellBudget)
            {int width=len2+1;var table=new int[(len1+1)*width];
                // table[i*width+j] is the LCS length of the middle suffixes starting at i and j;
                // the extra last row and column stay zero.
                for(int i=len1-1;i>=0;i--){token.ThrowIfCancellationRequested();for(int j=len2-1;j>=0;j--)table[i*width+j]=tokensA[start+i].Key==tokensB[start+j].Key?1+table[(i+1)*width+j+1]:Math.Max(table[(i+1)*width+j],table[i*width+j+1]);}
                int x=0,y=0;
                // Walks forward clearing matched tokens, preferring to skip a before token on
                // ties; unvisited tokens stay changed.
                while(x<len1&&y<len2){token.ThrowIfCancellationRequested();if(tokensA[start+x].Key==tokensB[start+y].Key){changedA[start+x]=changedB[start+y]=false;x++;y++;}
                    else if(table[(x+1)*width+y]>=table[x*width+y+1])x++;else y++;}
            }else exact=true;
        }
        // LineBreakChanged is true when any changed token on either side contains CR or LF.
        return new(Ranges(tokensA,changedA),Ranges(tokensB,changedB),exact,
            tokensA.Where((t,i)=>changedA[i]&&t.IsBreak).Any()||tokensB.Where((t,i)=>changedB[i]&&t.IsBreak).Any());}
    private record Token(string Key,int Location,int Length,bool IsBreak);
    private static Token[] Components(string s,CancellationToken token)
    {var list=new List<Token>();var e=StringInfo.GetTextElementEnumerator(s);while(e.MoveNext()){token.ThrowIfCancellationRequested();var element=e.GetTextElement();list.Add(new Token(element.Normalize(NormalizationForm.FormC),e.ElementIndex,element.Length,element.Contains('\n')||element.Contains('\r')));}return list.ToArray();}
    /// <summary>
    /// Touching changed tokens merge, e.g. (1,1) and (2,2) become (1,3).
    /// </summary>
    private static ComparisonInlineRange[] Ranges(Token[] tokens,bool[] changed)
    {var output=new List<ComparisonInlineRange>();for(int i=0;i<tokens.Length;i++)if(changed[i]){var t=tokens[i];if(output.Count>0&&output[^1].Location+output[^1].Length==t.Location)output[^1]=output[^1] with{Length=output[^1].Length+t.Length};else output.Add(new(t.Location,t.Length));}return output.ToArray();}

    /// <summary>Joins the units of one page with line breaks and maps the ranges into the joined text; each separator counts as one character.</summary>
    public static ComparisonInlinePage Page(ComparisonUnit[] units,int page,ComparisonInlineRange[] ranges,int limit=20000)
    {
        var text=new System.Text.StringBuilder();var mapped=new List<ComparisonInlineRange>();
        // offset is the unit's start in the text of all units joined with one separator each;
        // search only moves forward, so ranges must be sorted by location.
        int offset=0,search=0;bool stop=false,first=false;
        foreach(var unit in units)
        {
            if(unit.Page!=page){offset+=unit.Text.Length+1;continue;}
            // Separators go only between page units, and a full buffer stops the page instead.
            if(first){if(text.Length>=limit){stop=true;break;}text.Append('\n');}first=true;
            int at=text.Length;
            var e=StringInfo.GetTextElementEnumerator(unit.Text);
            while(e.MoveNext())
            {
                string element=e.GetTextElement();
                // Truncation falls on a grapheme boundary, and the partial unit's ranges are still
                // mapped.
                if(text.Length+element.Length>limit){stop=true;break;}
                text.Append(element);
            }
            int len=text.Length-at;
            while(search<ranges.Length&&ranges[search].Location+ranges[search].Length<=offset)search++;
            // Example: units "ab" (page 0), "cd" and "ef" (page 1) with range (4,3) give "cd\nef"
            // and mapped (1,1), (3,1); the separator stays unmarked.
            for(int r=search;r<ranges.Length&&ranges[r].Location<offset+len;r++)
            {var range=ranges[r];int s=Math.Max(offset,range.Location);int end=Math.Min(offset+len,range.Location+range.Length);if(end>s)mapped.Add(new(at+s-offset,end-s));}
            if(stop)break;
            offset+=unit.Text.Length+1;
        }
        return new(text.ToString(),mapped.ToArray(),stop);
    }
}
