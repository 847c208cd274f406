/*
 * Rebase copies a page snapshot into a target document and returns it with old-to-new ID maps. It
 * validates the inputs and hashes fresh IDs for masks, issues and entities. It rotates mask and
 * issue bounds and text lines, rewrites identity group keys and validates the result. The same
 * inputs always yield the same IDs.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace JalriZa.Core;

public sealed record PageTransferRemapResult(
    PageTransferSnapshot Snapshot, string SourceFingerprint, int SourcePage,
    string SourceNamespace, Dictionary<string, string> MaskIDs,
    Dictionary<string, string> IssueIDs, Dictionary<string, string> EntityIDs);

/// <summary>
/// Deterministic rebasing for duplicate/clipboard pages. SHA-based IDs carry
/// UUID v8 version/variant bits rather than false UUID v4 ones.
/// </summary>
public static class PageTransferRemapping
{
    public static PageTransferRemapResult Rebase(PageTransferSnapshot source,
        string fingerprint, int pageCount, int page, string name, string pdfHash,
        int clockwiseDegrees,
        string sourceNamespace, string? projectId = null,
        CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        source.RequireTargetProject(projectId);
        // The namespace and project IDs must round-trip through lowercase "D" formatting, so
        // uppercase or brace forms are rejected. A "project" identity decision must name this
        // exact projectId.
        if (!PageTransferSnapshot.HashValid(fingerprint) || !PageTransferSnapshot.HashValid(pdfHash)
            || pageCount is < 1 or > 100000 || page is < 0
            || page >= pageCount || clockwiseDegrees is not 0 and not 90 and not 180 and not 270
            || !Guid.TryParseExact(sourceNamespace, "D", out var sourceGuid) || sourceGuid.ToString("D") != sourceNamespace
            || projectId != null && (!Guid.TryParseExact(projectId, "D", out var targetGuid) || targetGuid.ToString("D") != projectId)
            || source.IdentityDecisions?.Any(d => d.State == "project" && d.TargetProjectId != projectId) == true)
            throw new InvalidDataException("新文件的頁面、來源識別或案件對應無效。");
        // These maps are keyed by old ID with ordinal comparison. A duplicate mask or issue ID
        // makes Add throw ArgumentException.
        var maskIDs = new Dictionary<string, string>(StringComparer.Ordinal);
        var issueIDs = new Dictionary<string, string>(StringComparer.Ordinal);
        var entityIDs = new Dictionary<string, string>(StringComparer.Ordinal);
        string ID(string kind, string old, bool perPage)
        {
            // Fields are joined with NUL separators. For mask and issue IDs the target page index
            // is included, so a mask pasted onto pages 0 and 2 gets two IDs. Entity IDs omit the
            // page and stay the same across pages.
            var material = string.Join('\0', ["jalriza-page-rebase-v1", fingerprint,
                source.SourceFingerprint, sourceNamespace, kind, perPage ? page.ToString(CultureInfo.InvariantCulture) : "", old]);
            // The first 16 bytes of SHA-256 are kept. Byte 6 gets high nibble 8, so 0x3C becomes
            // 0x8C, and byte 8 gets top bits 10.
            var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(material)).AsSpan(0, 16).ToArray();
            bytes[6] = (byte)(0x80 | (bytes[6] & 0x0F));
            bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80);
            var value = Convert.ToHexString(bytes).ToLowerInvariant();
            // The 32 hex characters are formatted as 8-4-4-4-12 groups.
            return $"{value[..8]}-{value[8..12]}-{value[12..16]}-{value[16..20]}-{value[20..]}";
        }
        // ToArray forces this lazy projection now, so maskIDs and entityIDs are filled before the
        // identity keys are looked up. Entities use the indexer because several masks may share
        // one.
        var masks = source.Masks.Select(old =>
        {
            token.ThrowIfCancellationRequested();
            var id = ID("mask", old.Id, true);
            maskIDs.Add(old.Id, id);
            var entity = old.EntityId == null ? null : ID("entity", old.EntityId, false);
            if (old.EntityId != null) entityIDs[old.EntityId] = entity!;
            return old with
            {
                Id = id,
                Bounds = PageTransferBounds.From(CopiedPageEditing.DisplayBounds(old.Bounds, clockwiseDegrees)),
                EntityId = entity
            };
        }).ToArray();
        var issues = source.Issues.Select(old =>
        {
            token.ThrowIfCancellationRequested();
            var id = ID("issue", old.Id, true);
            issueIDs.Add(old.Id, id);
            return old with
            {
                Id = id,
                Bounds = PageTransferBounds.From(CopiedPageEditing.DisplayBounds(old.Bounds, clockwiseDegrees))
            };
        }).ToArray();
        var identities = source.IdentityDecisions?.Select(old =>
        {
            // A key without the "entity:" prefix is treated as "mask:" and its first 5 characters
            // are dropped. If the old ID has no mapping, the rebase is refused.
            var entity = old.GroupKey.StartsWith("entity:", StringComparison.Ordinal);
            var oldID = old.GroupKey[(entity ? 7 : 5)..];
            if (!(entity ? entityIDs : maskIDs).TryGetValue(oldID, out var newID))
                throw new InvalidDataException("新文件人物群組無法對應來源。");
            return old with { GroupKey = (entity ? "entity:" : "mask:") + newID };
        }).ToArray();
        var snapshot = source with
        {
            SourceFingerprint = fingerprint,
            SourcePageCount = pageCount,
            SourcePage = page,
            SourceName = name,
            PdfHash = pdfHash,
            ProjectId = projectId,
            Masks = masks,
            Issues = issues,
            IdentityDecisions = identities,
            TextLines = PageTransferTextLine.Rotated(source.TextLines, clockwiseDegrees, token)
        };
        // Validating the finished snapshot makes sure a bad rebase is never returned.
        snapshot.Validate();
        token.ThrowIfCancellationRequested();
        // The returned fingerprint and page are the source's originals, not the target values
        // written into the snapshot.
        return new(snapshot, source.SourceFingerprint, source.SourcePage, sourceNamespace, maskIDs, issueIDs, entityIDs);
    }
}
