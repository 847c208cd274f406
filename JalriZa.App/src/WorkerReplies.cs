namespace JalriZa.App;

// Replies the App reads from the worker's one JSON result (camelCase, see Core Json). Members a
// caller never reads are left out, so a reply whose content is not used is an empty record.

internal sealed record SavedReply(string Path);

internal sealed record ExportSet;

internal sealed record EntityTemplate;

internal sealed record BatchPublicationResult;
