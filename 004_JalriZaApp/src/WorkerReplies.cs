namespace JalriZa.App;

// Replies the App reads from the worker's one JSON result (camelCase, see Core Json). Members a
// caller never reads are left out, so a reply whose content is not used is an empty record.

internal sealed record MutationResult;

/// <summary>A value plus the file the worker wrote it to, when it wrote one.</summary>
internal sealed record ValueReply<T>(T Value, string Path = "");

internal sealed record SavedReply(string Path);

/// <summary>A path in the operating system's own form, handed to the worker as it is.</summary>
internal sealed record NativePath(string Value);

internal sealed record RenderRevision(int Version);

/// <summary>A page render kept in the store's preview folder, named by key and revision.</summary>
internal sealed record RenderReply(string Key, RenderRevision Revision);

internal sealed record ExportSet;

internal sealed record EntityTemplate;

internal sealed record BatchPublicationResult;

internal sealed record PdfFormPageLayouts;

internal sealed record RedactionRegion(int Page, Box Bounds);
