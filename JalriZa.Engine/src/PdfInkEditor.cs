/*
 * Declares records that carry revised PDF bytes with source and result fingerprints and pages to
 * review, plus a default text style and inserted line bounds.
 */
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using JalriZa.Core;

namespace JalriZa.Engine;

public sealed record PdfContentImageRevision(
    byte[] Pdf, string SourceFingerprint, string Fingerprint, int[] ReviewPages,
    int RemovedHiddenTextObjects = 0);

/// <summary>
/// Defaults are size 18, black, line spacing 1.25.
/// </summary>
public sealed record PdfContentTextStyle(
    float Size = 18, byte Red = 0, byte Green = 0, byte Blue = 0,
    float LineSpacing = 1.25f);

public sealed record PdfInsertedTextLine(int Object, string Text, Box Bounds);

public sealed record PdfContentTextRevision(
    byte[] Pdf, string SourceFingerprint, string Fingerprint, int[] ReviewPages,
    bool FontChanged);
