namespace JalriZa.Engine;

/// <summary>
/// One reviewable piece of a text document: a line, paragraph, cell, sheet name or description.
/// Id is the unit's position in the document, Part the package part holding it, and SourceKey
/// the preview key of a slide paragraph.
/// </summary>
public sealed record TextUnit(int Id, string Location, string Text, bool SheetName = false, string? Part = null,
    string? VisibilityHint = null, string? SourceKey = null);
