/*
 * Records for a batch revision run: the requested work, a receipt that holds only counts, and an
 * output that carries the changed results.
 */
using System;

namespace JalriZa.Core;

public record RevisionBatchWork(
    string Fingerprint,
    string Mode,
    string Language = "",
    string? ModelIdentity = null);

public record RevisionBatchReceipt(
    string Fingerprint,
    string Identity,
    string? ModelIdentity,
    int Total,
    int Completed,
    int Changed);

public record RevisionBatchOutput(
    string Fingerprint,
    string Identity,
    int Total,
    int Completed,
    RevisionResult[] Changed)
{
    /// <summary>
    /// Fixed values: true and false for every output, whatever its contents.
    /// </summary>
    public bool ContainsPersonalData => true;

    public bool VerifiedForAI => false;
}

public record RevisionDraftKey(int Position, int Offset, int Length)
{
    /// <summary>
    /// Results over the same source span produce equal keys through record value equality.
    /// </summary>
    public static RevisionDraftKey From(RevisionResult result)
    {
        return new RevisionDraftKey(
            result.Source.Position,
            result.Source.Offset,
            result.Source.Length);
    }
}

/// <summary>
/// Group defaults to null when not given.
/// </summary>
public record RevisionDecision(
    RevisionDraftKey Key,
    RevisionResult Result,
    Guid? Group = null);
