namespace JalriZa.Core;


/// <summary>The counts a flatten reports: pages, form fields, annotations and what was retained.</summary>
public sealed record PdfFlattenReport(int Pages, int Forms, int Annotations, int Retained);

/// <summary>A flattened PDF, and what it took to flatten it.</summary>
public sealed record PdfFlattenResult(string Path, PdfFlattenReport Report);
