/*
 * Pairs the page keys of two documents and then measures pixel differences for each pair. Align
 * wraps each key list as a document of position-indexed units and runs DocumentComparison.Compare
 * on them. It then walks the reported differences in order, filling the stretches between them
 * with exact pairs. Compare takes one pair whose sides are both present and counts the RGBA pixels
 * that differ beyond a threshold. It marks the 16-pixel cells holding those pixels and merges
 * touching cells into normalised bounding boxes. The records hold these results, and Summary
 * counts pages by their Kind and Alignment strings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
namespace JalriZa.Core;

/// <summary>已配對的兩側頁碼；Null 表示該側缺少對應頁面。</summary>
public record VisualPagePair(int? Before, int? After, string Alignment);

/// <summary>跨越 16 像素區塊的視覺差異摘要；應用程式不儲存實際截圖內容。</summary>
public record VisualPageDifference(
 VisualPagePair Pair,
 string Kind,
 int? ChangedPixels,
 int? TotalPixels,
 bool GeometryChanged,
 double[][] Regions);

/// <summary>比較指紋、指定解析度與差異摘要；明確呈現限制而非宣稱完整安全。</summary>
public record VisualComparisonResult(
 int Version,
 string BeforeFingerprint,
 string AfterFingerprint,
 int BeforePages,
 int AfterPages,
 int MaxEdge,
 int Threshold,
 VisualPageDifference[] Pages)
{
 /// <summary>輸出各類頁面數量與比較限制的摘要，供報告與測試共用。</summary>
 public object Summary() => new {
  Version,
  BeforePages,
  AfterPages,
  MaxEdge,
  Threshold,
  Changed = Pages.Count(p => p.Kind == "changed"),
  Inserted = Pages.Count(p => p.Kind == "inserted"),
  Deleted = Pages.Count(p => p.Kind == "deleted"),
  Unpaired = Pages.Count(p => p.Kind == "unpaired"),
  SamePreview = Pages.Count(p => p.Kind == "same-preview"),
  WithinTolerance = Pages.Count(p => p.Kind == "within-tolerance"),
  OrderedPages = Pages.Count(p => p.Pair.Alignment == "ordered"),
  ComparedText = false,
  Limitation = "僅比較指定解析度的可見外觀；未發現差異不代表原檔完全相同。依頁序配對須人工核對，未配對頁不推測新增或刪除。"
 };
}

/// <summary>依完全匹配頁面與依頁序配對計算視覺差異摘要。</summary>
public static class VisualComparison
{
 /// <summary>優先完全匹配；變動區段內頁數相同時依頁序配對，數量不同時其餘頁面不猜測身分。</summary>
 public static VisualPagePair[] Align(string[] before, string[] after, CancellationToken token = default)
 {
  // Each page key becomes a unit indexed by its position, so the diff works on the keys alone.
  ComparisonDocument Document(string[] keys) =>
   new(new string('0', 64), keys.Length,
    keys.Select((s, l) => new ComparisonUnit(l, 0, s, null, false)).ToArray());
  // Each list needs 1 to 5000 keys, and each key must be non-empty and at most 256 UTF-8 bytes.
  if(before.Length is < 1 or > 5000 || after.Length is < 1 or > 5000
      || before.Concat(after).Any(s => string.IsNullOrEmpty(s) || Encoding.UTF8.GetByteCount(s) > 256))
   throw new InvalidDataException("視覺比較頁面清單無效。");
  // Only the Differences list is used; the stretches between differences are treated as identical
  // runs.
  var difference = DocumentComparison.Compare(
   Document(before),
   Document(after),
   token,
   2000000
  ).Differences;
  var result = new List<VisualPagePair>();
  int leftIndex = 0, rightIndex = 0;
  // Advances both cursors together, emitting exact pairs up to end, and throws if the keys at the
  // cursors disagree or the after side runs out.
  void Unchanged(int end)
  {
   while(leftIndex < end)
   {
    token.ThrowIfCancellationRequested();
    if(rightIndex >= after.Length || before[leftIndex] != after[rightIndex])
     throw new InvalidDataException("視覺頁面對齊失敗。");
    result.Add(new(leftIndex++, rightIndex++, "exact"));
   }
  }
  foreach(var change in difference)
  {
   Unchanged(change.BeforeStart);
   int left = change.Before.Length, right = change.After.Length;
   // An equal-size change pairs position by position: three before pages replaced by three after
   // pages give three ordered pairs, each offset from the current cursors.
   if(left > 0 && left == right)
    for(int item = 0; item < left; item++)
    {
     token.ThrowIfCancellationRequested();
     result.Add(new(leftIndex + item, rightIndex + item, "ordered"));
    }
   else
   {
    // Otherwise each side is listed alone. A pure insertion or deletion is one-sided, while a
    // 2-versus-3 replacement yields five unpaired entries with no identity guessed.
    for(int item = 0; item < left; item++)
    {
     token.ThrowIfCancellationRequested();
     result.Add(new(leftIndex + item, null, right == 0 ? "one-sided" : "unpaired"));
    }
    for(int item = 0; item < right; item++)
    {
     token.ThrowIfCancellationRequested();
     result.Add(new(null, rightIndex + item, left == 0 ? "one-sided" : "unpaired"));
    }
   }
   // Moving the cursors past the change makes the next Unchanged start right after it.
   leftIndex += left;
   rightIndex += right;
  }
  // After the trailing identical run, the after side must be fully consumed.
  Unchanged(before.Length);
  if(rightIndex != after.Length)
   throw new InvalidDataException("視覺頁面對齊不完整。");
  return result.ToArray();
 }

 /// <summary>以 16×16 區塊保存連通差異區域，並支援請求取消。</summary>
 public static VisualPageDifference Compare(ComparisonPixels a, ComparisonPixels b,
  VisualPagePair pair, int threshold = 8, CancellationToken token = default)
 {
  token.ThrowIfCancellationRequested();
  a.Validate();
  b.Validate();
  // Threshold must be 0 to 64, and a one-sided pair has no second image to compare.
  if(threshold is < 0 or > 64 || pair.Before is null || pair.After is null)
   throw new InvalidDataException("視覺比較參數無效。");
  // Page size counts as changed on a difference above 0.01 in either dimension, whatever the
  // raster sizes are.
  bool geometryChanged = Math.Abs(a.PageWidth - b.PageWidth) > 0.01
      || Math.Abs(a.PageHeight - b.PageHeight) > 0.01;
  // Rasters of different sizes cannot be compared pixel by pixel, so the whole page becomes one
  // region and both pixel counts are null.
  if(a.Width != b.Width || a.Height != b.Height)
   return new(pair, "changed", null, null, true, [[0, 0, 1, 1]]);
  const int cell = 16;
  // Ceiling division: a width of 100 gives 7 columns, and the last one covers only pixels 96 to
  // 99.
  int cols = (a.Width + cell - 1) / cell, rows = (a.Height + cell - 1) / cell;
  int changed = 0;
  var cells = new bool[cols * rows];
  for(int y = 0; y < a.Height; y++)
  {
   token.ThrowIfCancellationRequested();
   for(int x = 0; x < a.Width; x++)
   {
    // Rgba is row-major with 4 bytes per pixel. With threshold 8, channels 100 and 109 mark the
    // pixel, while 100 and 108 do not.
    int index = (y * a.Width + x) * 4;
    bool pixelChanged = false;
    for(int channel = 0; channel < 4; channel++)
     if(Math.Abs(a.Rgba[index + channel] - b.Rgba[index + channel]) > threshold)
     {
      pixelChanged = true;
      break;
     }
    if(pixelChanged) { changed++; cells[(y / cell) * cols + x / cell] = true; }
   }
  }
  var regions = new List<double[]>();
  // Flood fill over the 8-neighbourhood. Each cell is cleared when pushed, so it is visited once
  // and later starts skip it.
  for(int start = 0; start < cells.Length; start++)
  {
   if(!cells[start]) continue;
   token.ThrowIfCancellationRequested();
   var pending = new Stack<int>();
   pending.Push(start);
   cells[start] = false;
   int minimumColumn = start % cols, maximumColumn = minimumColumn;
   int minimumRow = start / cols, maximumRow = minimumRow;
   while(pending.TryPop(out int item))
   {
    int column = item % cols, row = item / cols;
    minimumColumn = Math.Min(minimumColumn, column);
    maximumColumn = Math.Max(maximumColumn, column);
    minimumRow = Math.Min(minimumRow, row);
    maximumRow = Math.Max(maximumRow, row);
    for(int rowOffset = -1; rowOffset <= 1; rowOffset++)
     for(int columnOffset = -1; columnOffset <= 1; columnOffset++)
     {
      int candidateColumn = column + columnOffset, candidateRow = row + rowOffset;
      if(candidateColumn < 0 || candidateColumn >= cols || candidateRow < 0 || candidateRow >= rows)
       continue;
      int next = candidateRow * cols + candidateColumn;
      if(!cells[next]) continue;
      cells[next] = false;
      pending.Push(next);
     }
   }
   // Cell bounds become fractions of the image, with the far edge clamped. With width 100 and
   // columns 5 to 6, x is 0.8 and the right edge is min(100,112), giving a width of 0.2.
   double normalisedX = (minimumColumn * cell) / (double)a.Width;
   double normalisedY = (minimumRow * cell) / (double)a.Height;
   double normalisedWidth = Math.Min(a.Width, (maximumColumn + 1) * cell) / (double)a.Width
    - normalisedX;
   double normalisedHeight = Math.Min(a.Height, (maximumRow + 1) * cell) / (double)a.Height
    - normalisedY;
   regions.Add([normalisedX, normalisedY, normalisedWidth, normalisedHeight]);
  }
  // A page size change replaces every region with the whole page, but the pixel count is still
  // reported.
  if(geometryChanged) regions = new List<double[]> { new double[] { 0, 0, 1, 1 } };
  return new(pair, changed > 0 || geometryChanged ? "changed" : "within-tolerance",
   changed, a.Width * a.Height, geometryChanged, regions.ToArray());
 }
}
