using JalriZa.Core;

namespace JalriZa.Engine;

/// <summary>
/// Appends whole PDFs to a document's page arrangement: every page of each input is captured as a
/// copied page, in input order, then pasted before the given source page (null appends at the end).
/// </summary>
public static class PDFWorkspaceAppend
{
    public static async Task<PageArrangementState> Run(string target, string[] inputs, string fingerprint, int expectedRevision,
        int? before, PageTransferStore assets, CancellationToken token = default)
    {
        List<string> hashes = [];
        foreach (var input in inputs)
            hashes.AddRange(await PDFPageTransfer.Capture(input, Enumerable.Range(0, Pdfium.Info(input).Pages), assets, token));
        return await PDFPageTransfer.PasteBundle(target, new PageTransferBundle([.. hashes.Select(h => new PageTransferEntry(h, null))], 1),
            before, expectedRevision, assets, token, fingerprint);
    }
}
