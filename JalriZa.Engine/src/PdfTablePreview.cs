using JalriZa.Core;

namespace JalriZa.Engine;

public static class PdfTablePreview
{
    public static PdfTablePreviewPage Execute(WorkerRequest request, CancellationToken token)
    {
        var source = request.NativeTable
            ?? throw new InvalidDataException("缺少PDF預覽來源。");
        source.Validate();
        if (request.Page != source.Page ||
            Path.GetExtension(request.Source).ToLowerInvariant() != ".pdf")
            throw new InvalidDataException("PDF預覽範圍無效。");
        // Checks for cancellation, that the file exists, that it is at most 134,217,728 bytes (128
        // MiB), and that its content hash still equals the selection fingerprint.
        void unchanged()
        {
            token.ThrowIfCancellationRequested();
            var file = new FileInfo(request.Source);
            if (!file.Exists || file.Length > 134_217_728L ||
                Recovery.Hash(File.ReadAllBytes(request.Source)) != source.Fingerprint)
                throw new InvalidDataException("PDF來源已變更或過大。");
        }
        // The check runs both before and after rendering, so a file that is replaced while it
        // renders is still rejected.
        unchanged();
        var info = Pdfium.Info(request.Source);
        // Pages are zero-based here, so a three-page PDF accepts pages 0 to 2.
        if (info.Pages is < 1 or > 5000 || source.Page >= info.Pages)
            throw new InvalidDataException("PDF頁碼無效。");
        var image = Pdfium.Render(request.Source, source.Page, 1200);
        unchanged();
        var preview = new PdfTablePreviewPage(source.Fingerprint, source.Page, info.Pages, image);
        // The preview is checked against the original selection before it is returned.
        preview.Validate(source);
        return preview;
    }
}
