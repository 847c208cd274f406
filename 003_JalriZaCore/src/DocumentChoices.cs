namespace JalriZa.Core;

// Values the App stores in or compares with Core records (jobs, pages, settings, stamps, forms,
// signatures and annotations).

/// <summary>How a document is output: masked and flattened, or encoded so it can be restored.</summary>
public enum Mode { Auto, Reversible }

/// <summary>A page's review state: still to check, checked, or removed from the output.</summary>
public enum PageStatus { Pending, Done, Remove }

/// <summary>Who confirmed a reviewed page: the person, or the person after a second check.</summary>
public enum ReviewMode { User, UserVerified }

/// <summary>Whether exports run in the worker sandbox.</summary>
public enum SandboxPolicy { Enabled, Disabled }

/// <summary>Whether a review group's kind of identity is known yet.</summary>
public enum IdentityCategory { Unknown, Assigned }

/// <summary>The state of a signature a page asks for.</summary>
public enum SignatureObligationState { Pending, Signed, Invalid }

/// <summary>A page of a document to sign: its size in points and its rendered size in pixels.</summary>
public sealed record SignaturePage(double Width, double Height, int PixelWidth, int PixelHeight, bool Estimated);

/// <summary>A page by its 1-based number.</summary>
public sealed record PageIndex(int PageNumber);

/// <summary>A page or area size in PDF units.</summary>
public sealed record PdfPageSize(double Width, double Height);

/// <summary>The annotation another one replies to: its page and its key on that page.</summary>
public sealed record PdfAnnotationAnchor(int PageIndex, string LocalKey);

/// <summary>What a stamp preset draws: text, a drawing or an image.</summary>
public enum PdfStampPresetKind { Text, Drawing, Image }

/// <summary>Where a stamp is placed on the page.</summary>
public enum PdfPlacementMode { Corner, Center }

/// <summary>One preset of the stamp library, as it is listed.</summary>
public sealed record PdfStampLibraryEntry(string Id, string Name, PdfStampPreset Preset);

/// <summary>Which passwords a protected PDF needs.</summary>
public enum PasswordLevel { None, Open }

/// <summary>What a protected PDF still allows.</summary>
public enum PdfProtectionUse { FillForms }

/// <summary>One form field change of a design: new value and default, geometry, options and appearance.</summary>
public sealed record PdfFieldUpdate(string Name, string Value, string? OldValue, string? Default, Box? Box = null, bool? Hidden = null,
    IReadOnlyList<PdfDesignOption>? Options = null, bool? Editable = null, string? FontName = null, bool? Required = null,
    string? Current = null, string? State = null, Box? Appearance = null, bool Undeclared = false);

/// <summary>One option of a radio group being rebuilt.</summary>
public sealed record PdfNewRadioOption(int Page, string Field, string Label, Box? Bounds, bool? Hidden);

/// <summary>A radio option with its export value and place.</summary>
public sealed record PdfRadioOption(string Name, string Value, Box? Box);

/// <summary>A field's new place and size on a page; Sent marks one already handed to the worker.</summary>
public sealed record FormFieldGeometryEdit(int Page, int? Rotation, double X, double Y, double Width, double Height)
{
    public bool Sent { get; init; }
}

/// <summary>How a review display is restored: read only, and with the original comments.</summary>
public sealed record RestoreReviewSession(bool ReviewOnly, bool KeepComments);

/// <summary>A finished processing draft of an annotation mark.</summary>
public sealed record PdfHighlightDraftMeta(string Id, bool Current);

public sealed record PdfHighlightDone(PdfHighlightDraftMeta Meta);

/// <summary>
/// An annotation of the original PDF marked as important, and, when a processing draft took up
/// its text, the hashes that bind that draft to the request and the original.
/// </summary>
public sealed record PdfOriginalHighlight(string Key, string LocalKey, int Page, string? Text, string? Label, string? StampName,
    string OriginalSha256, string RequestSha256, string CreatedUtc, string? NewJob = null, string? StoredNewJob = null,
    string? NewText = null, string? NewTextSha256 = null, string? StoredNewTextSha256 = null, string? SubmissionRequestSha256 = null,
    string? StoredRequestSha256 = null, string[]? JobDigests = null, PdfHighlightDone? Done = null);
