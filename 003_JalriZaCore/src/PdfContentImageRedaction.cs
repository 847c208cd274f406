using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using Org.BouncyCastle.Security;

namespace JalriZa.Core;

public sealed record PdfContentTextLocation(int Object, Box Bounds, string Issue);

public sealed record PdfContentTextInventory(int Pages, PdfContentTextTarget[] Text, int OtherObjects) {
    /// <summary>
    /// Defaults to an empty array, so an inventory built without locations never holds null here.
    /// </summary>
    public PdfContentTextLocation[] Locations { get; init; } = [];
}

/// <summary>
/// The six PDF matrix components a to f, as used by the cm operator; E and F are the translation.
/// </summary>
public sealed record PdfImageTransform(float A, float B, float C, float D, float E, float F);

public sealed record PdfContentImageTarget(
    string Fingerprint, int Page, int Object, uint PixelWidth, uint PixelHeight, PdfImageTransform Transform,
    Box Bounds, string MoveIssue, string ReplaceIssue);

public sealed record PdfContentImageInventory(int Pages, PdfContentImageTarget[] Images, int OtherObjects);
