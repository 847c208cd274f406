namespace JalriZa.Core;

using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>Immutable identity and provenance for the exact exported PDF bytes.</summary>
public sealed record ExportArchiveInput(string Source, string SourceHash, int PageCount);
