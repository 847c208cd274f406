/*
 * Immutable records that hold handoff counts and a human-review flag, each paired with a
 * fingerprint and export flags.
 */
namespace JalriZa.Core;

public record AgentHandoffSummary(
    int Units,
    int RetainedUnits,
    int ReviewedUnits,
    int BlankUnits,
    int PendingIssues,
    int PendingIdentities,
    bool RequiresHumanReview);

/// <summary>
/// Recoverable defaults to false when a caller omits it.
/// </summary>
public record AgentHandoffStatusItem(
    string Fingerprint,
    AgentHandoffSummary Summary,
    bool CurrentExport,
    bool Recoverable = false);
