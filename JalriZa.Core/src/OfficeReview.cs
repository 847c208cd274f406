/*
 * Immutable records describing a reviewed office document: the import result, where a working copy
 * came from, and text units, spans, matches and picks located by offset and length.
 */
using System.Security.Cryptography;

namespace JalriZa.Core;

/// <summary>
/// Flags left out default to assuming personal data and needed OCR, not verified for AI, not
/// resumed, and legacy extraction.
/// </summary>
public record OfficeReviewImportResult(
    string Output,
    string SourceFingerprint,
    string Fingerprint,
    int Pages,
    bool ContainsPersonalData = true,
    bool VerifiedForAI = false,
    bool RequiresOCR = true,
    bool Resumed = false,
    TextExtractionVersion ExtractionVersion = TextExtractionVersion.Legacy);

public record OfficeWorkingCopyOrigin(
    string Source,
    string SourceFingerprint,
    bool SourceAvailable);

public record OfficeRevisionUnit(int Position, string Text);

public record OfficeRevisionSpan(int Page, int Offset, int Length);

public record OfficeRevisionMatch(int Position, int Offset, int Length);

public record OfficeRevisionPick(string Fingerprint, string LayoutPath, string PreviewFingerprint, int Page, Box Bounds);
