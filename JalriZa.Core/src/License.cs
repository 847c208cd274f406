using System.Globalization;
using System.Text;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace JalriZa.Core;

/// <summary>
/// A purchased licence file: a JSON payload and its Ed25519 signature. The signature must verify
/// against a key of the shipped key set (Models/license-public-keys.json), the same set Licensing
/// uses for registration codes; a payload no shipped key signed is refused.
/// </summary>
public sealed record License(
    DateTimeOffset IssuedAt,
    string? Organization = null,
    DateTimeOffset? ExpiresAt = null,
    DateTimeOffset? UpdateUntil = null,
    int? StandardPageQuota = null,
    int? AnnualBatchQuota = null,
    int? AnnualBatchUsed = null,
    DateTimeOffset? AnnualBatchResetsAt = null,
    string? AnnualBatchPeriod = null,
    int? Seats = null,
    string? InstallationId = null,
    string? UpdateUrl = null,
    string? ExpectedSequence = null,
    bool WatermarkRequired = false,
    int ValidatedRefreshDays = 0)
{
    public static Task<License> Verify(byte[] payload, byte[] signature) => Task.Run(() =>
    {
        var keys = Licensing.PublicKeys();
        var signed = keys.Values.Any(key =>
        {
            var verifier = new Ed25519Signer();
            verifier.Init(false, new Ed25519PublicKeyParameters(Convert.FromBase64String(key), 0));
            verifier.BlockUpdate(payload, 0, payload.Length);
            return verifier.VerifySignature(signature);
        });
        if (!signed || !TryDecode(Encoding.UTF8.GetString(payload), out var license))
            throw new InvalidDataException("授權簽章無效或不屬於此版本。");
        return license;
    });

    /// <summary>Reads a payload already verified when it was installed; false when it is not a licence.</summary>
    public static bool TryDecode(string payload, out License license)
    {
        try { license = Json.Decode<License>(payload); return license.IssuedAt.Year >= 2000; }
        catch (Exception error) when (error is System.Text.Json.JsonException or InvalidDataException or NotSupportedException)
        { license = null!; return false; }
    }

    /// <summary>The organisation name as shown and compared: NFKC, trimmed, inner white space single.</summary>
    public static string NormalForm(string text) =>
        string.Join(' ', text.Normalize(NormalizationForm.FormKC).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
}

public static class Ed25519
{
    /// <summary>True when this build can sign and verify Ed25519, checked with a throwaway key pair.</summary>
    public static Task<bool> Available() => Task.Run(() =>
    {
        try
        {
            var generator = new Ed25519KeyPairGenerator();
            generator.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
            var pair = generator.GenerateKeyPair();
            var message = Encoding.ASCII.GetBytes(DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
            var signer = new Ed25519Signer();
            signer.Init(true, pair.Private);
            signer.BlockUpdate(message, 0, message.Length);
            var signature = signer.GenerateSignature();
            var verifier = new Ed25519Signer();
            verifier.Init(false, pair.Public);
            verifier.BlockUpdate(message, 0, message.Length);
            return verifier.VerifySignature(signature);
        }
        catch (Exception) { return false; }
    });
}
