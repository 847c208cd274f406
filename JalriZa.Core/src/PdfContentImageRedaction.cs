/*
 * Declares immutable records for the results of scanning a PDF's page content: text targets with
 * their locations, image placements with pixel size, transform, bounds and fingerprints, and
 * per-inventory page and other-object counts.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using Org.BouncyCastle.Security;

namespace JalriZa.Core;

public sealed record PdfContentTextLocation(int Object, Box Bounds, string Issue);

public sealed record PdfContentTextInventory(int Pages, PdfContentTextTarget[] Text, int OtherObjects) {
    /// <summary>
    /// Defaults to an empty array, so an inventory built without setting Locations still yields a
    /// non-null array.
    /// </summary>
    public PdfContentTextLocation[] Locations { get; init; } = [];
}

public sealed record PdfImageTransform(float A, float B, float C, float D, float E, float F);

public sealed record PdfContentImageTarget(
    string Fingerprint, int Page, int Object, uint PixelWidth, uint PixelHeight, PdfImageTransform Transform,
    Box Bounds, string MoveIssue, string ReplaceIssue) {
    /// <summary>SHA-256 of the raw (still encoded) image stream.</summary>
    public string? ContentFingerprint { get; init; }
    /// <summary>Names this placement by content and its order among same-content images on the page.</summary>
    public string? OccurrenceFingerprint { get; init; }
    public string? ColorspaceKind { get; init; }
    /// <summary>
    /// Stays zero when not set, just as ColorspaceKind stays null.
    /// </summary>
    public int RawBitsPerComponent { get; init; }
}

public sealed record PdfContentImageInventory(int Pages, PdfContentImageTarget[] Images, int OtherObjects);
