/*
 * Holds a prepared revision batch plan with its source and identities, and a record of one
 * finished batch's results.
 */
using JalriZa.Core;
using System.Runtime.CompilerServices;

namespace JalriZa.Engine;

public sealed class RevisionBatchPrepared
{
    public string Source { get; }
    public string Identity { get; }
    public string ModelIdentity { get; }
    /// <summary>
    /// Fingerprint and Total are read from the internal plan, so they always match the batches it
    /// holds.
    /// </summary>
    public string Fingerprint => Plan.Fingerprint;
    public int Total => Plan.Batches.Length;
    internal RevisionBatchPlan Plan { get; }
    internal RevisionBatchPrepared(string source, RevisionBatchPlan plan, string identity, string modelIdentity) =>
        (Source, Plan, Identity, ModelIdentity) = (source, plan, identity, modelIdentity);
}

public record RevisionBatchCompleted(
    int Index,
    RevisionResult[] Results);
