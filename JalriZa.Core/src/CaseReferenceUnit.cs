namespace JalriZa.Core;

/// <summary>
/// An ordered extraction unit, identified by a fingerprint and carrying its
/// source, kind, location, text, position, source key, optional table
/// reference and the extraction version that produced it.
/// </summary>
public sealed record CaseReferenceUnit(
	string Fingerprint,
	string Source,
	string Kind,
	string Location,
	string Text,
	int Position,
	string SourceKey,
	PdfTableReference PdfTable = null,
	bool TableIsOCR = false,
	TextExtractionVersion ExtractionVersion = TextExtractionVersion.Legacy);
