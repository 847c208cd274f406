/*
 * Immutable record grouping one layer's covered objects, table, fingerprint and glyph count.
 */
using SkiaSharp;

namespace JalriZa.Engine;

sealed record OfficeHybridLayerTrace(int Index,uint[] ObjectIDs,bool IncludesBackground,uint? TableID,string Fingerprint,int Glyphs);
