namespace JalriZa.Core;

// Results the worker builds for the desktop App's operations (one JSON value each).

/// <summary>A document operation's result: the job, the file's info, its fingerprint and, when asked, the analysis progress.</summary>
public sealed record JobResult(Job? Job, DocumentInfo Info, string OutputFingerprint = "", WorkerProgress? CompletedProgress = null);

public sealed record RenderedPage(int Number, string File);

/// <summary>Rendered page images of one source state.</summary>
public sealed record RenderedPageResult(string Fingerprint, RenderedPage[] Pages);

/// <summary>An exported report file and how many items it lists.</summary>
public sealed record ExportedReport(string Path, int Count);

public sealed record PdfOriginalFiles(ExportedReport Report);

public sealed record OutlineReply(string Path);

public sealed record WorkerOutput(string Output);

/// <summary>A creation or split of new work that stopped part way.</summary>
public sealed record InterruptedWork(int Completed, int Batches, bool Dirty, string? Error, bool CanResume, bool IsGroup);

public sealed record OoxmlChangeSummaryResult(bool Changes);

/// <summary>A form field as loaded for filling.</summary>
public sealed record FormFieldSetting(string Name, int Page, string? Value);

public sealed record PdfFormState(bool Editable, FormFieldSetting[] Fields);

/// <summary>A design preview: the page image, and where the worker placed the primary field.</summary>
public sealed record PdfDesignRender(string? PngB64, string? PrimaryField = null, bool PrimaryGeometryApplied = false, Box? PrimaryBox = null, string? ChannelPath = null);

/// <summary>The outcome of checking two PDF states against each other.</summary>
public sealed record PdfIdentityCertificate(bool SourceSegmentsIdentical, bool Equal, bool LocalOnly, string Summary);

/// <summary>The native tables of a PDF, offered for picking.</summary>
public sealed record PdfTableCandidateResult(PdfTableInspection[] Candidates);
