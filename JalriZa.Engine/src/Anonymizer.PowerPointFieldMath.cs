/*
 * Carries raw bytes together with their field snapshot and parts as one record.
 */
using JalriZa.Core;

namespace JalriZa.Engine;

/// <summary>
/// Record equality compares the two arrays by reference, not by their contents.
/// </summary>
internal sealed record PowerPointFieldPrepared(byte[] Data, PowerPointFieldSnapshot Snapshot, PowerPointFieldPart[] Parts);
