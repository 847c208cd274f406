/*
 * Packages an original file and its token-to-original entries into a recovery payload, and
 * restores originals in text by replacing the tokens. Seal validates the payload and serialises it
 * to JSON. When a password is given, the JSON is encrypted with AES-GCM under a PBKDF2-SHA256 key.
 * Open detects either form by the magic header, reverses it and validates the result. RestoreText
 * checks the text for stray or damaged tokens before replacing any.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace JalriZa.Core;

public record RecoveryEntry(string Token, string Original);
public record RecoveryPayload(int Version, string FileExtension, byte[] Original, string OriginalHash, string RedactedHash, List<RecoveryEntry> Entries);

public static class Recovery
{
    /// <summary>
    /// Marks an encrypted file and also forms part of the authenticated associated data.
    /// </summary>
    static readonly byte[] Magic = Encoding.UTF8.GetBytes("TCBAR-RESTORE-1\n");
    public static string Hash(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    public static byte[] Seal(RecoveryPayload payload, string? password = null)
    {
        Validate(payload);
        var json = Encoding.UTF8.GetBytes(Json.Encode(payload));
        if (string.IsNullOrEmpty(password)) return json;
        if (password.Length < 12 || Encoding.UTF8.GetByteCount(password) > 1024) throw new InvalidDataException("還原密碼須至少 12 字元，最多 1024 UTF-8 位元組。");
        // The layout is magic, 16-byte salt, 12-byte nonce, ciphertext as long as the JSON, then a
        // 16-byte tag. Magic and salt are passed as associated data, so altering either one fails
        // authentication.
        var salt = RandomNumberGenerator.GetBytes(16); var prefix = Magic.Concat(salt).ToArray();
        var nonce = RandomNumberGenerator.GetBytes(12); var ciphertext = new byte[json.Length]; var tag = new byte[16];
        var key = Rfc2898DeriveBytes.Pbkdf2(password, salt, 600_000, HashAlgorithmName.SHA256, 32);
        // The derived key is zeroed in finally whether or not encryption succeeds.
        try { using var aes = new AesGcm(key, 16); aes.Encrypt(nonce, json, ciphertext, tag, prefix); return [.. prefix, .. nonce, .. ciphertext, .. tag]; }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    public static RecoveryPayload Open(byte[] bytes, string? password = null)
    {
        // The size cap is checked before any parsing or key derivation.
        if (bytes.Length > 384L * 1024 * 1024) throw new InvalidDataException("還原檔超過大小限制。");
        try
        {
            var json = bytes;
            if (bytes.AsSpan().StartsWith(Magic))
            {
                // 44 is the 16-byte salt plus the 12-byte nonce plus the 16-byte tag, the shortest
                // possible sealed file. A header without a password is also rejected.
                if (password is null || bytes.Length < Magic.Length + 44) throw new InvalidDataException();
                var prefix = bytes[..(Magic.Length + 16)];
                var nonce = bytes.AsSpan(prefix.Length, 12);
                // The ciphertext is everything between the nonce and the final tag, so its length
                // is the total less the prefix and 28 bytes.
                var ciphertext = bytes.AsSpan(prefix.Length + 12, bytes.Length - prefix.Length - 28);
                var tag = bytes.AsSpan(bytes.Length - 16);
                json = new byte[ciphertext.Length];
                var key = Rfc2898DeriveBytes.Pbkdf2(password, prefix[Magic.Length..], 600_000, HashAlgorithmName.SHA256, 32);
                try { using var aes = new AesGcm(key, 16); aes.Decrypt(nonce, ciphertext, tag, json, prefix); }
                finally { CryptographicOperations.ZeroMemory(key); }
            }
            var payload = Json.Decode<RecoveryPayload>(Encoding.UTF8.GetString(json)); Validate(payload); return payload;
        }
        catch { throw new InvalidDataException("還原檔無效、已損壞或密碼錯誤；未輸出原文。"); }
    }

    static void Validate(RecoveryPayload p)
    {
        // The version must be 1, and the original must be at most 256 MiB and match its stored
        // hash. The extension must be 1–8 lowercase letters or digits, and tokens must be
        // non-empty, distinct and mapped to non-empty text.
        if (p.Version != 1 || p.Original.Length > 256L * 1024 * 1024 || !Regex.IsMatch(p.FileExtension, "^[a-z0-9]{1,8}$") || Hash(p.Original) != p.OriginalHash ||
            p.Entries.Select(e => e.Token).Distinct().Count() != p.Entries.Count || p.Entries.Any(e => string.IsNullOrEmpty(e.Token) || string.IsNullOrEmpty(e.Original))) throw new InvalidDataException("還原對照無效。");
    }

    public static string RestoreText(string text, IReadOnlyList<RecoveryEntry> entries, ref int count)
    {
        RecoveryTokens.ValidateTextBoundaries(text);
        var lookup = entries.ToDictionary(e => e.Token, e => e.Original);
        var tokenPattern = RecoveryTokens.MatchingPattern(entries.Select(e => e.Token));
        // Reject stray or damaged markers before replacing actual tokens.
        var candidatePattern = new Regex(tokenPattern, RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
        // Deleting every token match leaves only the surrounding text. A reserved prefix or
        // partial token found there means a marker was altered.
        var clean = candidatePattern.Replace(text, "");
        if (RecoveryTokens.ContainsReservedPrefix(clean) || ReadableIdentities.HasDamagedToken(clean, entries.Select(e => e.Token)))
            throw new InvalidDataException("代號已被修改或截斷，停止還原。");
        // A match with no entry stops the restore. The replacement tally is added to the caller's
        // count only after the whole text has been processed.
        var n = 0; var result = candidatePattern.Replace(text, m => { if (!lookup.TryGetValue(m.Value, out var value)) throw new InvalidDataException("含有其他案件的代號，停止還原。"); n++; return value; });
        count += n; return result;
    }
}
