/*
 * Carries an action with optional fingerprint, expected revision, key, result or batch results,
 * and a reply holding the resulting draft with location details.
 */
namespace JalriZa.Core;

public record RevisionDraftCommand(string Action, string? Fingerprint = null,
    int? ExpectedRevision = null, RevisionResult? Result = null, RevisionDraftKey? Key = null,
    RevisionResult[]? Results = null);

public record RevisionDraftReply(RevisionDraft Draft, int Position, string Original, string Location,
    string[] Notes, string? Output = null)
{
    public bool ContainsPersonalData => true;
    public bool VerifiedForAI => false;
}
