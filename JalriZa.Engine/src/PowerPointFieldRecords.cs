namespace JalriZa.Engine;

/// <summary>One slide in deck order; Number is the slide number its fields show.</summary>
internal sealed record PowerPointFieldPage(int Index, string Part, bool Hidden, int Number);
/// <summary>
/// A paragraph holding fields, in the slide, layout or master Scope; SourceText is the stored
/// text and DisplayText the text shown on that page.
/// </summary>
internal sealed record PowerPointFieldParagraph(int Page, string Scope, string Part, string SourceKey, string SourceText, string DisplayText, PowerPointFieldValue[] Fields, PowerPointFieldSegment[] Segments);
/// <summary>One a:fld; Kind is "slideNumber" when the value is computed, else "savedText".</summary>
internal sealed record PowerPointFieldValue(int Index, string Id, string Type, string Kind, int SourceStart, int SourceLength, int DisplayStart, int DisplayLength, string SourceText, string DisplayText);
/// <summary>A run of paragraph text in stored and shown offsets; Field is -1 outside a field.</summary>
internal sealed record PowerPointFieldSegment(int SourceStart, int SourceLength, int DisplayStart, int DisplayLength, int Field);
