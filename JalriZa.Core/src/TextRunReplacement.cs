/*
 * Splits a replacement string across existing text runs so that unchanged runes stay in their
 * original run. It trims a common prefix and suffix, aligns the middle by longest common
 * subsequence, and sends inserted runes to the run of the nearest deleted or following old rune.
 * The result must join back to exactly the new value.
 */
using System.Text;

namespace JalriZa.Core;

public static class TextRunReplacement
{
    public static string[]Values(IReadOnlyList<string>runs,string value)
    {
        if(runs.Count==0)throw new InvalidDataException("文字沒有可寫回的位置。");
        if(runs.Count==1)return[value];
        var old=runs.SelectMany(s=>s.EnumerateRunes()).ToArray();
        var next=value.EnumerateRunes().ToArray();
        // Maps each rune position of the joined old text to the index of the run that owns it.
        var owners=runs.SelectMany((s,i)=>Enumerable.Repeat(i,s.EnumerateRunes().Count())).ToArray();
        var builders=runs.Select(_=>new StringBuilder()).ToArray();
        // Positions past the end fall to the last run, so text appended at the end joins the final
        // run.
        int Owner(int i)=>owners.Length==0?0:owners[Math.Min(i,owners.Length-1)];
        int prefix=0;while(prefix<Math.Min(old.Length,next.Length)&&old[prefix]==next[prefix])prefix++;
        int suffix=0;
        // The suffix is bounded by the prefix so the two never overlap.
        while(suffix<Math.Min(old.Length,next.Length)-prefix&&
            old[old.Length-suffix-1]==next[next.Length-suffix-1])suffix++;
        for(int i=0;i<prefix;i++)builders[owners[i]].Append(next[i]);
        int oldWidth=old.Length-prefix-suffix;
        int nextWidth=next.Length-prefix-suffix;
        // Above 4,000,000 table cells, the alignment is skipped and the whole changed middle goes
        // to the run owning the first changed position.
        if((long)oldWidth*nextWidth>4_000_000)
            for(int i=0;i<nextWidth;i++)builders[Owner(prefix)].Append(next[prefix+i]);
        else
        {
            // match[i,j] holds the common-subsequence length of the old middle from i and the new
            // middle from j, filled from the end.
            var match=new int[(oldWidth+1)*(nextWidth+1)];
            int width=nextWidth+1;
            for(int i=oldWidth-1;i>=0;i--)
                for(int j=nextWidth-1;j>=0;j--)
                    match[i*width+j]=old[prefix+i]==next[prefix+j]?
                        1+match[(i+1)*width+j+1]:Math.Max(match[(i+1)*width+j],match[i*width+j+1]);
            int oldIndex=0,newIndex=0;
            int? gap=null;
            while(oldIndex<oldWidth||newIndex<nextWidth)
            {
                if(oldIndex<oldWidth&&newIndex<nextWidth&&old[prefix+oldIndex]==next[prefix+newIndex])
                {
                    builders[Owner(prefix+oldIndex)].Append(next[prefix+newIndex]);
                    oldIndex++;newIndex++;gap=null;
                }
                else if(oldIndex<oldWidth&&(newIndex==nextWidth||match[(oldIndex+1)*width+newIndex]
                    >=match[oldIndex*width+newIndex+1]))
                {
                    // A deletion records its run in gap, so the inserts that follow replace text
                    // in that run; a match clears it. For runs ["ab","cd"] and value "abXd", "c"
                    // is deleted from run 1, so "X" goes there, giving ["ab","Xd"].
                    int owner=gap??Owner(prefix+oldIndex);gap=owner;oldIndex++;
                }
                else
                    builders[gap??Owner(prefix+oldIndex)].Append(next[prefix+newIndex++]);
            }
        }
        for(int i=0;i<suffix;i++)builders[owners[old.Length-suffix+i]].Append(next[next.Length-suffix+i]);
        var values=builders.Select(s=>s.ToString()).ToArray();
        if(string.Concat(values)!=value)throw new InvalidDataException("Office 替換後文字驗證失敗。");
        return values;
    }
}
