/*
 * Records link page-text offsets to source keys, source spans, bounds and visibility, alongside
 * page lines.
 */
namespace JalriZa.Engine;

internal sealed record OfficeNativeSourceEntry(int Offset,int Length,string SourceKey,int SourceStart,
    int SourceLength,Core.Box Bounds,string Visibility = "unchanged");
internal sealed record OfficeNativeSourcePage(string Text,OfficeNativeSourceEntry[] Entries,Core.TextLine[] Lines);
