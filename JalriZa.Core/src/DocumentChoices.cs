namespace JalriZa.Core;

// Values the App stores in or compares with Core records (jobs, pages, settings, stamps, forms,
// signatures and annotations).

/// <summary>How a document is output: masked and flattened, or encoded so it can be restored.</summary>
public enum Mode { Auto, Reversible }

/// <summary>Whether a review group's kind of identity is known yet.</summary>
public enum IdentityCategory { Unknown, Assigned }

/// <summary>The state of a signature a page asks for.</summary>
public enum SignatureObligationState { Pending, Signed, Invalid }

/// <summary>A page of a document to sign: its size in points and its rendered size in pixels.</summary>
public sealed record SignaturePage(double Width, double Height, int PixelWidth, int PixelHeight, bool Estimated);

/// <summary>A page or area size in PDF units.</summary>
public sealed record PdfPageSize(double Width, double Height);

/// <summary>One preset of the stamp library, as it is listed.</summary>
public sealed record PdfStampLibraryEntry(string Id, string Name, PdfStampPreset Preset);
