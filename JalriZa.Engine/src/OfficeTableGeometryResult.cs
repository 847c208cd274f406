/*
 * Resolves one table cell to paragraph blocks, provided this geometry is version 1 and was built
 * from the same layer as the binding.
 */
using System.Linq;

namespace JalriZa.Engine;
internal sealed record OfficeTableGeometryResult(
 int Version,
 string LayerFingerprint,
 OfficeTableGeometry[] Tables)
{
 internal int[] SelectCellBlocks(
  OfficeParagraphBindingResult binding,
  uint objectID,
  int row,
  int column)
 {
  if (Version != 1 ||
   binding.LayerFingerprint != LayerFingerprint)
   throw PowerPointTableGeometry.Invalid();
  var matches=Tables.Where(t=>t.ObjectID==objectID)
   .SelectMany(t=>t.Cells)
   .Where(c=>c.Row==row&&c.Column==column)
   .ToArray();
  // Zero matches or duplicates, such as two tables sharing an object ID, both fail.
  if (matches.Length!=1)
   throw PowerPointTableGeometry.Invalid();
  return binding.SelectBlocks(matches[0].SourceKeys);
 }
}
