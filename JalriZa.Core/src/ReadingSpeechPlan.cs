/*
 * Splits reading texts into chunks of at most limit UTF-16 characters without breaking a text
 * element, and each chunk keeps its source block's Position.
 */
using System.Globalization;

namespace JalriZa.Core;

/// <summary>
/// Throws InvalidDataException if limit is below 1, a Position is below -1000000, the total length
/// exceeds 2000000, or one text element is longer than limit. For example, with limit 1200 a
/// 2500-character block yields 1200, 1200 and 100. Whitespace-only chunks are dropped.
/// </summary>
public static class ReadingSpeechPlan{public static ReadingSpeechText[] Chunks(IEnumerable<ReadingSpeechText> source,int limit=1200){var input=source.ToArray();if(limit<1||input.Any(b=>b.Position<-1000000)||input.Sum(b=>(long)b.Text.Length)>2000000)throw new InvalidDataException("朗讀內容過長或位置無效，請縮小範圍。");var result=new List<ReadingSpeechText>();foreach(var block in input){var e=StringInfo.GetTextElementEnumerator(block.Text);var b=new System.Text.StringBuilder();while(e.MoveNext()){var c=e.GetTextElement();if(c.Length>limit)throw new InvalidDataException("單一文字組合過長，無法朗讀。");if(b.Length+c.Length>limit){result.Add(new(block.Position,b.ToString()));b.Clear();}b.Append(c);}if(b.Length>0)result.Add(new(block.Position,b.ToString()));}return result.Where(b=>!string.IsNullOrWhiteSpace(b.Text)).ToArray();}}
