/*
 * Defines two records: DocumentInfo describes a document's pages, size, kind, character count and
 * physical page count, and leaves FilePath out of JSON when null; Raster holds one rendered page
 * as BGRA pixels with its page size.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text.Json;

namespace JalriZa.Core;

public record DocumentInfo(int Pages, double Width, double Height, string Kind = "pdf", int Characters = 0, int PhysicalPages = 0)
{
    /// <summary>The file described, when the reader names it.</summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? FilePath { get; init; }
}
public record Raster(int Width, int Height, byte[] Bgra, double PageWidth, double PageHeight);
