/*
 * Renders redacted pages to JPEG images and estimates how large a compressed PDF would be. Encode
 * scales a raster down to the requested DPI at most, rotates it onto a white canvas and encodes
 * it. Preview validates the job, licence and export state, renders up to four sample pages into a
 * RasterPdf that writes to a byte-counting stream, and scales the counted bytes up to the full
 * page count. Source, arrangement and store checks run again after rendering.
 */
using JalriZa.Core;
using SkiaSharp;
using System.Security.Cryptography;

namespace JalriZa.Engine;

/// <summary>
/// Width and Height are JPEG pixels; PageWidth and PageHeight are the page size, swapped for
/// quarter turns.
/// </summary>
internal sealed record CompressedPage(byte[] Jpeg, int Width, int Height, double PageWidth, double PageHeight);

internal static class PdfCompressionRenderer
{
    public static CompressedPage Encode(Raster clean, int rotation, PdfCompression options)
    {
        // Scale is the smaller of the requested Dpi/72 and the raster's own pixel density, so
        // pages are never upsampled: Dpi 150 gives about 2.08, but a 612-wide page rendered at
        // 1224 pixels caps it at 2.0.
        var scale = Math.Min(options.Dpi / 72.0, Math.Min(clean.Width / clean.PageWidth, clean.Height / clean.PageHeight));
        var width = Math.Max(1, (int)Math.Round(clean.PageWidth * scale));
        var height = Math.Max(1, (int)Math.Round(clean.PageHeight * scale));
        var oriented = rotation is 90 or 270;
        using var bitmap = Imaging.Bitmap(clean);
        using var source = SKImage.FromBitmap(bitmap);
        // For 90 and 270 the target bitmap swaps width and height.
        using var rendered = new SKBitmap(oriented ? height : width, oriented ? width : height, SKColorType.Bgra8888, SKAlphaType.Opaque);
        using (var canvas = new SKCanvas(rendered))
        {
            canvas.Clear(SKColors.White);
            switch (rotation)
            {
                // Each translate moves the rotated image back into positive coordinates; at 90 the
                // image spans x from -height to 0 after rotating, and translating by height puts
                // it at 0 to height.
                case 90: canvas.Translate(height, 0); canvas.RotateDegrees(90); break;
                case 180: canvas.Translate(width, height); canvas.RotateDegrees(180); break;
                case 270: canvas.Translate(0, width); canvas.RotateDegrees(270); break;
            }
            canvas.DrawImage(source, new SKRect(0, 0, width, height), new SKSamplingOptions(SKFilterMode.Linear));
        }
        using var image = SKImage.FromBitmap(rendered);
        // A null result from Encode becomes an IOException.
        using var encoded = image.Encode(SKEncodedImageFormat.Jpeg, options.Quality) ?? throw new IOException("無法編碼 JPEG 頁面。");
        return new(encoded.ToArray(), rendered.Width, rendered.Height, oriented ? clean.PageHeight : clean.PageWidth, oriented ? clean.PageWidth : clean.PageHeight);
    }

    public static async Task<CompressionPreview> Preview(Job job, PdfCompression options, int outputPage, CancellationToken token)
    {
        options.Validate();
        if (!Path.GetExtension(job.Source).Equals(".pdf", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("壓縮預覽僅適用 PDF。");
        var localStore = new LocalStore(); await LocalStore.ValidateSource(job, token); new Licensing(localStore).Require(Documents.Info(job.Source)); job.ValidateExport(false, localStore);
        var arrangement = new RedactedPageArrangement(job); var plan = new ReplacementPlan(job, localStore);
        var total = arrangement.Pages.Length;
        if (outputPage < 0 || outputPage >= total) throw new InvalidDataException("請選擇保留範圍內的輸出頁次。");
        // Samples are the first, middle, last and requested pages, deduplicated and sorted: 10
        // pages with outputPage 3 give [0, 3, 5, 9], and one page gives [0].
        var samples = new[] { 0, total / 2, total - 1, outputPage }.Distinct().Order().ToArray();
        using var counter = new CountingStream();
        using var pdf = new RasterPdf(counter, false);
        CompressedPage? selected = null;
        foreach (var output in samples)
        {
            token.ThrowIfCancellationRequested();
            var page = arrangement.Pages[output];
            var clean = Documents.RedactedPage(job, arrangement, page, plan, token, options);
            var compressed = Encode(clean, page.ClockwiseDegrees, options);
            pdf.AddCompressed(compressed);
            if (output == outputPage) selected = compressed;
        }
        // Finish runs before counter.Position is read so the trailing PDF bytes are counted.
        pdf.Finish();
        await LocalStore.ValidateSource(job, token); arrangement.ValidateCurrent(); localStore.RequireCurrent(job);
        // Selected is always set, because outputPage is one of the samples.
        var selectedImage = selected!;
        // Size is counted bytes times total over samples, e.g. 400,000 bytes from 4 samples of 10
        // pages gives 1,000,000; the page number is one-based.
        return new(selectedImage.Jpeg, selectedImage.Width, selectedImage.Height, Math.Min(selectedImage.Width / selectedImage.PageWidth, selectedImage.Height / selectedImage.PageHeight) * 72, outputPage + 1, total, samples.Length, (long)Math.Round(counter.Position * ((double)total / samples.Length)), new FileInfo(job.Source).Length, arrangement.Proof);
    }

    private sealed class CountingStream : Stream
    {
        private long bytes;
        public override bool CanRead => false; public override bool CanSeek => false; public override bool CanWrite => true;
        public override long Length => bytes; public override long Position { get => bytes; set => throw new NotSupportedException(); }
        /// <summary>
        /// Bytes are only counted, never stored.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count) => bytes += count;
        public override void Write(ReadOnlySpan<byte> buffer) => bytes += buffer.Length;
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
