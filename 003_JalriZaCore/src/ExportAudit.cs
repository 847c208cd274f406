using System.Security.Cryptography;

namespace JalriZa.Core;

/// <summary>The folder an export is written into, and the checkpoint it starts from.</summary>
public sealed record JobWorkspace(string Folder, string Checkpoint);

/// <summary>An output copied to where the person chose, with the SHA-256 of the copy.</summary>
public sealed record PublishedOutput(string Path, string Sha256);

/// <summary>A file named in an audit entry, by its role and content hash.</summary>
public sealed record AuditFile(string Role, string Path, string Sha256)
{
    /// <summary>Takes the hash given, or reads the file to compute it.</summary>
    public static AuditFile From(string role, string path, string? sha256 = null)
    {
        if (sha256 is null) { using var stream = File.OpenRead(path); sha256 = Convert.ToHexStringLower(SHA256.HashData(stream)); }
        return new(role, path, sha256);
    }
}

/// <summary>One audit entry of an export, dated when it is created.</summary>
public sealed record AuditEvent(string Name, DateTimeOffset At, bool Machine, string? SessionDirectory, string? DocumentFingerprint,
    string? JobFingerprint, string? Checkpoint, AuditFile[] Files, DateTimeOffset? EmitAt)
{
    public static AuditEvent Create(string name, bool machine, string? sessionDirectory = null, string? documentFingerprint = null,
        Job? job = null, string? checkpoint = null, AuditFile[]? files = null, DateTimeOffset? emitAt = null) =>
        new(name, DateTimeOffset.UtcNow, machine, sessionDirectory, documentFingerprint, job?.Fingerprint, checkpoint, files ?? [], emitAt);
}

/// <summary>The annual batch quota period of a licence and the pages used in it (null: none counted yet).</summary>
public sealed record BatchAccount(string Period, int? Used);
