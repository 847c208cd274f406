/*
 * Plain records for glyph visibility data: per glyph block, index, a state string and baseline
 * versus final pixel counts, under a fingerprinted preview size.
 */
using System;
using System.Buffers.Binary;
using JalriZa.Core;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;

namespace JalriZa.Engine;

public sealed record OfficePreviewVisibility(int Version, string Fingerprint,
    double Width, double Height, int Scale, OfficeGlyphVisibility[] Glyphs);

public sealed record OfficeGlyphVisibility(int BlockID, int GlyphIndex,
    string State, int BaselinePixels, int FinalPixels);
