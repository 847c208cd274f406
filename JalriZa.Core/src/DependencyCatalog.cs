/*
 * Records group downloadable files, each with a URL and SHA-256 hash, into named sets.
 */
namespace JalriZa.Core;

public record DownloadAsset(string File, string Url, string Sha256);

public record DependencyCatalog(
    Dictionary<string, DownloadAsset> Tiers, 
    List<DownloadAsset> Ocr, 
    Dictionary<string, DownloadAsset> Llama);
