/*
 * Decides whether the app runs in full or limited mode, using a signed registration code and a
 * trial clock stored under "license-state" in the shared store. Verify strips whitespace from a
 * three-part dot-separated code, validates the JSON grant fields, and checks an Ed25519 signature
 * over the payload using the public key picked by the grant's key ID. Status reads and updates the
 * stored state: it forces limited mode if the clock moved back, and otherwise prefers a valid code
 * over a six-month trial. Activate verifies a new code, stores it and returns a fresh Status.
 * LicenseStatus.Require applies document size limits only in limited mode.
 */
using System.Text;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace JalriZa.Core;

/// <summary>
/// TrialStarted and LastSeen both default to the creation time, so a fresh state starts the trial
/// right away.
/// </summary>
public sealed class LicenseState
{
    public int Version { get; set; } = 1;
    public string? Code { get; set; }
    public DateTimeOffset TrialStarted { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset LastSeen { get; set; } = DateTimeOffset.UtcNow;
}

public sealed record LicenseGrant(int Version, string Product, string KeyID, string Id,
    string Kind, string Holder, long IssuedAt, long ExpiresAt);

public sealed record LicenseStatus(string Mode, DateTimeOffset? ExpiresAt, string Message)
{
    /// <summary>
    /// Any mode other than "limited" counts as full, which includes both "registered" and "trial".
    /// </summary>
    public bool Full => Mode != "limited";
    public void Require(DocumentInfo info)
    {
        if (Full) return;
        // Text documents are limited by physical pages when that count is positive, and by
        // characters otherwise; every other kind is limited by pages. For example, text with 0
        // physical pages and 14000 characters passes.
        bool ok = info.Kind == "text"
            ? (info.PhysicalPages > 0 ? info.PhysicalPages <= 10 : info.Characters <= 15000)
            : info.Pages <= 10;
        if (!ok) throw new InvalidOperationException(Licensing.Expired + " 免費版 PDF／PPTX 最多 10 頁，Word／ODT／Excel／文字最多 15,000 字元。");
    }
}

public sealed class Licensing(LocalStore store)
{
    private readonly LocalStore shared = store.SharedResources;
    public const string Expired = "半年全功能測試期已結束，請向青禾協會取得新版軟體與註冊碼。目前可繼續限制性使用；既有文件、歷程及還原功能均保留。";

    /// <summary>The shipped public keys by key ID (Models/license-public-keys.json).</summary>
    internal static Dictionary<string, string> PublicKeys() => Json.Decode<Dictionary<string, string>>(File.ReadAllText(
        Path.Combine(AppContext.BaseDirectory, "Models", "license-public-keys.json")))!;

    public static LicenseGrant Verify(string code, IReadOnlyDictionary<string, string>? keys = null)
    {
        try
        {
            code = string.Concat(code.Where(c => !char.IsWhiteSpace(c)));
            // Every failed check throws, and the catch at the end turns each one into the same
            // InvalidDataException, so callers cannot tell which check failed.
            if (code.Length > 8192) throw new Exception();
            var parts = code.Split('.');
            if (parts.Length != 3 || parts[0] != "RL1") throw new Exception();
            var payload = B64(parts[1]);
            var grant = Json.Decode<LicenseGrant>(Encoding.UTF8.GetString(payload))!;
            keys ??= PublicKeys();
            // The grant must have version 1, the expected product, kind "annual" or "member", a
            // GUID Id, and a holder of 1 to 100 characters with no control characters. It also
            // needs a positive IssuedAt and an ExpiresAt later than IssuedAt by at most 31708800
            // seconds.
            if (grant.Version != 1 || grant.Product != "JalriZa"
                || ((string[])["annual", "member"]).Contains(grant.Kind) is false
                || !Guid.TryParse(grant.Id, out _)
                || string.IsNullOrEmpty(grant.Holder) || grant.Holder.Length > 100
                || grant.Holder.Any(char.IsControl) || grant.IssuedAt <= 0
                || grant.ExpiresAt <= grant.IssuedAt || grant.ExpiresAt - grant.IssuedAt > 31708800)
                throw new Exception();
            var signer = new Ed25519Signer();
            // An unknown KeyID makes the dictionary indexer throw, which the catch below reports
            // as an invalid code. The signature covers the decoded payload bytes, not the base64
            // text.
            signer.Init(false, new Ed25519PublicKeyParameters(Convert.FromBase64String(keys[grant.KeyID]), 0));
            signer.BlockUpdate(payload, 0, payload.Length);
            if (!signer.VerifySignature(B64(parts[2]))) throw new Exception();
            return grant;
        }
        catch { throw new InvalidDataException("註冊碼無效或不屬於此版本。"); }
    }

    public LicenseStatus Status(DateTimeOffset? clock = null)
    {
        var now = (clock ?? DateTimeOffset.UtcNow).ToUniversalTime();
        try
        {
            shared.Catalog("license-state", (LicenseState s) =>
                {
                    // Inconsistent stored dates throw; the outer catch then reports a limited,
                    // damaged state instead of failing.
                    if (s.Version != 1 || s.TrialStarted > s.LastSeen || s.TrialStarted.Year < 1970)
                        throw new InvalidDataException();
                    // A clock more than five minutes behind LastSeen forces limited mode. LastSeen
                    // only moves forward, so setting the clock back cannot stretch the trial or a
                    // code.
                    bool clockBack = now < s.LastSeen.AddMinutes(-5);
                    s.LastSeen = now > s.LastSeen ? now : s.LastSeen;
                    if (clockBack) return new LicenseStatus("limited", null, "請校正系統時間，目前限制性使用。");
                    if (s.Code is not null)
                    {
                        try
                        {
                            var g = Verify(s.Code);
                            // A stored code counts only if it was issued no later than 300 seconds
                            // after LastSeen and LastSeen is before its expiry; otherwise the
                            // trial rules below decide.
                            if (g.IssuedAt <= s.LastSeen.ToUnixTimeSeconds() + 300
                                && s.LastSeen.ToUnixTimeSeconds() < g.ExpiresAt)
                                return new LicenseStatus("registered", DateTimeOffset.FromUnixTimeSeconds(g.ExpiresAt), "年度會員授權有效。");
                        }
                        catch (InvalidDataException) { }
                    }
                    // The trial lasts six calendar months from TrialStarted and is measured
                    // against LastSeen, not the raw clock.
                    var expiry = s.TrialStarted.AddMonths(6);
                    return s.LastSeen < expiry
                        ? new LicenseStatus("trial", expiry, "半年全功能測試期間，不需註冊碼。")
                        : new LicenseStatus("limited", expiry, Expired);
                }, out var status, false, false);
            return status;
        }
        catch { return new LicenseStatus("limited", null, "授權狀態損壞；保留限制性使用，輸入有效註冊碼可修復。"); }
    }

    public LicenseStatus Activate(string code)
    {
        var grant = Verify(code);
        var now = DateTimeOffset.UtcNow;
        // Allows 300 seconds of clock skew for a code that is not yet valid, and rejects codes
        // that have already expired.
        if (grant.IssuedAt > now.ToUnixTimeSeconds() + 300 || grant.ExpiresAt <= now.ToUnixTimeSeconds())
            throw new InvalidDataException("註冊碼尚未生效或已到期。");
        shared.Catalog("license-state", (LicenseState s) =>
            {
                if (now < s.LastSeen.AddMinutes(-5)) throw new InvalidOperationException("請先校正時間。");
                if (s.Code is not null)
                {
                    // Replacement is blocked only when the stored code still verifies and expires
                    // later; a stored code that no longer verifies is simply overwritten.
                    try { if (Verify(s.Code).ExpiresAt > grant.ExpiresAt) throw new InvalidOperationException("新碼期限較短，未覆蓋現有授權。"); }
                    catch (InvalidDataException) { }
                }
                s.Code = string.Concat(code.Where(c => !char.IsWhiteSpace(c)));
                s.Version = 1;
                // Damaged trial dates are reset to one year ago, so a code that later lapses falls
                // back to limited mode, not a new trial.
                if (s.TrialStarted > s.LastSeen || s.TrialStarted.Year < 1970)
                    s.TrialStarted = now.AddYears(-1);
                s.LastSeen = now;
                return true;
            }, out _, true, false);
        // The returned status is read back from the stored state rather than built from the grant.
        return Status();
    }

    public void Require(DocumentInfo info) => Status().Require(info);
    /// <summary>
    /// Converts base64url to standard base64 and restores the padding. For example, length 10 gets
    /// (4 - 2) % 4 = 2 '=' characters, and length 8 gets 0.
    /// </summary>
    internal static byte[] B64(string s) => Convert.FromBase64String(s.Replace('-', '+').Replace('_', '/') + new string('=', (4 - s.Length % 4) % 4));
}
