/*
 * Immutable records carry the data for update feeds, envelopes, targets, checks and receipts; only
 * UpdateTarget.Current computes anything.
 */
namespace JalriZa.Core;
public record UpdateFeed(
    int SchemaVersion,
    string Channel,
    long FeedSequence,
    string IssuedAt,
    string ExpiresAt,
    UpdateRelease[] Releases);
public record UpdateEnvelope(int SchemaVersion, string KeyId, string Payload, string Signature);
public record UpdateTarget(string Platform, string Architecture, int[] OS, long Sequence, string Version, int DataSchema = 1)
{
    /// <summary>
    /// Each access builds a new target: platform "windows", lower-cased OS architecture, OS
    /// major/minor/build, sequence 31, version 0.14.0, DataSchema 1.
    /// </summary>
    public static UpdateTarget Current => new("windows", System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(), [Environment.OSVersion.Version.Major, Environment.OSVersion.Version.Minor, Environment.OSVersion.Version.Build], 31L, "0.14.0");
}
public record UpdateCheck(string Status, string CurrentVersion, string Message, UpdateRelease? Release = null);
public record UpdateReceipt(long Sequence, string Hash);
