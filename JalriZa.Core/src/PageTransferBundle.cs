/*
 * Defines the payload for copying pages between documents and its bounds record. Validate throws
 * InvalidDataException unless the whole bundle is consistent: outline groups, entry count,
 * per-entry shape, rotation, version and encoded size.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace JalriZa.Core;

/// <summary>
/// Cross-document page clipboard payload.
/// Blank pages without a snapshot set Navigation=null and Blank!=null.
/// </summary>
public record PageTransferBundle(PageTransferEntry[] Pages, int Version = 1)
{
    public void Validate()
    {
        // Group checks run on the non-null navigation references before the null and length checks
        // below, so null Pages or null entries are skipped here rather than failing.
        PageOutlineReference.ValidateGroups((Pages ?? []).Where(p => p != null).Select(p => p.Navigation).OfType<PageOutlineReference>());
        // Version must be 2 when any entry has Navigation, otherwise 1. Each entry needs a
        // quarter-turn rotation and exactly one of a hash-valid Snapshot or a valid Blank.
        // Navigation requires a Snapshot, and the UTF-8 JSON must fit in 8 MiB.
        if (Version != ((Pages ?? [])?.Any(p => p?.Navigation != null) == true ? 2 : 1)
            || Pages is null || Pages.Length is < 1 or > 100000
            || Pages.Any(p => p is null || p.Navigation != null && p.Snapshot is null
                || p.ClockwiseDegrees is not 0 and not 90 and not 180 and not 270
                || !(p.Snapshot != null && PageTransferSnapshot.HashValid(p.Snapshot) && p.Blank is null)
                   && !(p.Snapshot is null && p.Blank?.Valid == true))
            || Encoding.UTF8.GetByteCount(Json.Encode(this)) > 8388608)
            throw new InvalidDataException("複製頁面清單格式或大小無效。");
    }
}

/// <summary>Axis-aligned page-space rectangle payload.</summary>
public record PageTransferBounds(double X, double Y, double Width, double Height)
{
    [JsonIgnore] public bool Valid => new Box(X, Y, Width, Height).Valid;
    public static PageTransferBounds From(Box box) => new(box.X, box.Y, box.Width, box.Height);
}
