/*
 * Carries an initialization recovery state with its retry and backup-restore options.
 */
namespace JalriZa.Core;
using System.Text.Json;

public sealed record InitializationRecoveryStatus(string State, string Snapshot, bool CanRetry, bool CanRestoreBackup, string[] Files, string Message, bool ContainsPersonalData=true, bool Readable=false);
