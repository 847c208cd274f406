/*
 * Immutable records carry a preview plan and its pages, a rendered PDF with fingerprint and page
 * count, and a page bound to a hybrid slide result.
 */
namespace JalriZa.Engine;

/// <summary>
/// Record equality compares the DirectData and Pages arrays by reference, not by contents.
/// </summary>
sealed record OfficeDocumentPreviewPage(int Index, string Part, bool Hidden, string Mode); sealed record OfficeDocumentPreviewPlan(int Version, string SourceFingerprint, double Width, double Height, byte[] DirectData, string DirectFingerprint, OfficeDocumentPreviewPage[] Pages);
sealed record OfficeDocumentPDF(byte[] Data, string Fingerprint, int Pages);
/// <summary>One exact exportable page inside one exact plan snapshot.</summary>
sealed record OfficeDocumentPageReference(int Snapshot, int Page);
sealed record OfficeDocumentBoundSnapshot(int Page, OfficeHybridSlidePreviewResult Binding);
