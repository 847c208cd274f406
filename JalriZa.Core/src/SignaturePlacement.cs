namespace JalriZa.Core;

/// <summary>A point of a drawn signature stroke.</summary>
public record SignaturePoint(float X, float Y);

/// <summary>A drawn or typed signature.</summary>
public record SignatureInput(
    string Mode, string? Text = null, SignaturePoint[][]? Strokes = null);

/// <summary>One completed visual signature placement.</summary>
public record SignaturePlacement(
    string Fingerprint, int Page, Box Bounds, byte[] Png);

/// <summary>A document's fingerprint and its page count.</summary>
public record SignatureDocument(string Fingerprint, int Pages)
{
    /// <summary>Each page's size, when the reader measured them.</summary>
    public IReadOnlyList<SignaturePage>? Sizes { get; init; }
    /// <summary>Signatures the document's own fields ask for, their boxes as page fractions.</summary>
    public SignatureObligation[] Obligations { get; init; } = [];
}

/// <summary>A signature a page asks for: where, as page fractions, and whether it is done.</summary>
public record SignatureObligation(int Page, Box Box, SignatureObligationState State);
