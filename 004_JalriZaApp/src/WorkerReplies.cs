namespace JalriZa.App;

// Replies the App reads from the worker's one JSON result (camelCase, see Core Json). Members a
// caller never reads are left out, so a reply whose content is not used is an empty record.

/// <summary>A document operation's result: the job as saved, the document's info, and its output fingerprint.</summary>
internal sealed record JobResult(Job Job, DocumentInfo Info, string OutputFingerprint = "", WorkerProgress? CompletedProgress = null);

internal sealed record MutationResult;

internal sealed record RenderedPage(int Number, string File);

/// <summary>Rendered page images of one source state.</summary>
internal sealed record RenderedPageResult(string Fingerprint, RenderedPage[] Pages);

/// <summary>A value plus the file the worker wrote it to, when it wrote one.</summary>
internal sealed record ValueReply<T>(T Value, string Path = "");

internal sealed record SavedReply(string Path);

/// <summary>A path in the operating system's own form, handed to the worker as it is.</summary>
internal sealed record NativePath(string Value);

/// <summary>An exported report file and how many items it lists.</summary>
internal sealed record ExportedReport(string Path, int Count);

internal sealed record PdfOriginalFiles(ExportedReport Report);

internal sealed record RenderRevision(int Version);

/// <summary>A page render kept in the store's preview folder, named by key and revision.</summary>
internal sealed record RenderReply(string Key, RenderRevision Revision);

internal sealed record OutlineReply(string Path);

internal sealed record ExportSet;

internal sealed record WorkerOutput(string Output);

internal sealed record EntityTemplate;

/// <summary>A batch publication that stopped part way.</summary>
internal sealed record InterruptedWork(int Completed, int Batches, bool Dirty, string? Error, bool CanResume, bool IsGroup);

internal sealed record BatchPublicationResult;

internal sealed record OoxmlChangeSummaryResult(bool Changes);

/// <summary>A form field as loaded for filling.</summary>
internal sealed record FormFieldSetting(string Name, int Page, string? Value);

internal sealed record PdfFormState(bool Editable, FormFieldSetting[] Fields);

internal sealed record PdfFormPageLayouts;

/// <summary>A design preview: the page image, and where the worker placed the primary field.</summary>
internal sealed record PdfDesignRender(string? PngB64, string? PrimaryField = null, bool PrimaryGeometryApplied = false, Box? PrimaryBox = null, string? ChannelPath = null);

internal sealed record RedactionRegion(int Page, Box Bounds);
