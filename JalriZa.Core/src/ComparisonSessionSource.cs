/*
 * Stores a comparison source's identity for saving and rebuilds a live source from it.
 */
namespace JalriZa.Core;

/// <summary>Source identity for a saved comparison.</summary>
public record ComparisonSessionSource(string OriginalPath,string OriginalFingerprint,string Format,string PreviewFingerprint,int Pages)
{
    public static ComparisonSessionSource From(ComparisonSource s)=>new(s.Original,s.OriginalFingerprint,s.Format,s.PdfFingerprint,s.Pages);
    /// <summary>
    /// The snapshot string fills the slot before the preview fingerprint.
    /// </summary>
    public ComparisonSource Prepared(string snapshot)=>new(OriginalPath,OriginalFingerprint,Format,snapshot,PreviewFingerprint,Pages);
}
