/*
 * Ties text coordinates to one source by its fingerprint, extraction version and optional unit
 * count. The context is built from a loaded job or by resolving the version from stored records,
 * and Validate checks it before use.
 */
using System.IO;

namespace JalriZa.Core;

public sealed record TextCoordinateContext(string Fingerprint,TextExtractionVersion Version,int?Units)
{
    public static TextCoordinateContext? For(Job?job)
    {
        return job==null||!FolderDiscovery.SupportsText(job.Source)?
            null:new TextCoordinateContext(job.Fingerprint,job.ExtractionVersion,job.Pages.Count);
    }

    public static TextCoordinateContext? ForSource(LocalStore store,string source,string hash,Job?job)
    {
        return FolderDiscovery.SupportsText(source)?
            new TextCoordinateContext(hash,TextCoordinateOwnership.Resolve(store,source,hash,job),job?.Pages.Count):null;
    }

    public void Validate(string source)
    {
        // The fingerprint must be 64 hex characters and the version a defined value that the
        // source extension supports; Units may be null, or else from 1 to 20000.
        if(string.IsNullOrEmpty(Fingerprint)||Fingerprint.Length!=64||!Fingerprint.All(Uri.IsHexDigit)||
            !Enum.IsDefined(Version)||(Units is{}u&&(u<1||u>20000))||!FolderDiscovery.SupportsText(source)||
            !TextExtractionVersions.Supports(Version,Path.GetExtension(source)))
            throw new InvalidDataException("文字座標與來源格式不符。");
    }
}
