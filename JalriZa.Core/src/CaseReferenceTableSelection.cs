namespace JalriZa.Core;

/// <summary>
/// A table selection tied to a document session and revision, so that two
/// documents with the same revision number are kept apart.
/// </summary>
public sealed record CaseReferenceTableSelection(string Session, int Revision);
