using System.Collections.Concurrent;
using System.Text.Json;
using JalriZa.Core;
using SkiaSharp;
namespace JalriZa.Engine;

/// <summary>
/// ExtractionVersion defaults to Legacy when the caller does not give one.
/// </summary>
internal sealed record OfficeRenderedLayout(string Path,int Pages,string Fingerprint,OfficeNativeSourceMap? SourceMap,TextExtractionVersion ExtractionVersion=TextExtractionVersion.Legacy);
