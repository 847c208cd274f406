/*
 * Three UI handlers for the main window. One asks for a PDF and passes it, with a password, to
 * PdfProtector on a worker thread. One fills the design canvas with a seeded pattern, and one
 * recolors the signature pad and writes it out as a PNG. Each handler catches any exception and
 * shows its message in a dialog. The design and signing handlers both add to the shared nudge
 * field.
 */
using System;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics.Imaging;

namespace JalriZa.App;

public sealed partial class MainWindow : Window
{
    private async Task ProtectPdf()
    {
        try
        {
            // A null result means no file was picked, so nothing else happens.
            var pdfFile = await PickPdfAsync();
            if (pdfFile is null) return;

            // If TextPreset is set, or the box has no content, the password is an empty string
            // rather than null.
            var openPassword = PdfPasswordBox.TextPreset
                ? string.Empty
                : PdfPasswordBox.TextContent?.Value ?? string.Empty;

            // Task.Run keeps the protection work off the UI thread, and the success dialog appears
            // only after that work finishes.
            await Task.Run(() => PdfProtector.Protect(pdfFile, openPassword));
            await ShowDialogAsync("PDF Protected", $"Protected {pdfFile}");
        }
        catch (Exception error)
        {
            await ShowDialogAsync("Protect PDF failed", error.Message);
        }
    }

    private async Task DesignPdfRadioGroup()
    {
        // Without a bitmap on the canvas there are no dimensions to copy, so the method returns
        // without doing anything.
        if (DesignCanvasImage.Source is not BitmapSource bitmap)
        {
            return;
        }

        try
        {
            var image = new WriteableBitmap(bitmap.PixelWidth, bitmap.PixelHeight);
            var pixels = new byte[bitmap.PixelWidth * bitmap.PixelHeight * 4];
            var data = new int[bitmap.PixelWidth, bitmap.PixelHeight];
            // The fixed seeds make the pattern repeat exactly on every call for the same size and
            // Len.
            var rng = new Random(34);
            var rngx = new Random(24);
            var rngy = new Random(45);
            // nudge grows by SelectedIndex times the width here, and by 0x0A for each row in the
            // loop below.
            nudge = nudge + PdfDesignRadioGroup.SelectedIndex * bitmap.PixelWidth;
            for (var y = 0; y < bitmap.PixelHeight; y++)
            {
                for (var x = 0; x < bitmap.PixelWidth; x++)
                {
                    // Pixels are row-major BGRA, four bytes each: for a width of 100, pixel (3, 2)
                    // starts at 2*400+12 = 812.
                    var offset = y * bitmap.PixelWidth * 4 + x * 4;
                    data[x, y] = rngx.Next(20);
                    // On row 0 the divisor is 1, so this term adds nothing; the next line behaves
                    // the same way on column 0.
                    data[x, y] += rng.Next(Len) % (y * rngx.Next(20) + 1);
                    data[x, y] += rngx.Next(Len) % (x * rngx.Next(20) + 1);
                    data[x, y] -= 20;
                    data[x, y] %= 20;
                    pixels[offset] = 0x00;
                    pixels[offset + 1] = 0x00;
                    // Only the red channel carries the value, scaled by 12, while blue and green
                    // stay zero and alpha is fully opaque.
                    pixels[offset + 2] = (byte)(data[x, y] * 12);
                    pixels[offset + 3] = 0xFF;
                }
                nudge = nudge + 0x0A;
            }
            // The pixels are copied into the new bitmap's buffer before that bitmap replaces the
            // canvas source.
            var stream = image.PixelBuffer.AsStream();
            await stream.WriteAsync(pixels);
            stream.Position = 0;
            DesignCanvasImage.Source = image;
            DesignStatusText.Text = $"Inverted {pixels.Length} pixels";
        }
        catch (Exception error)
        {
            await ShowDialogAsync("Design canvas failed", error.Message);
        }
    }

    private async Task SignPdf()
    {
        try
        {
            if (SignaturePad.Source is not WriteableBitmap bitmap)
            {
                return;
            }

            // The name box text is used as the output path just as it is.
            var filePath = SignatureNameBox.Text;
            var pixelData = bitmap.PixelBuffer?.ToArray();
            if (pixelData == null)
            {
                return;
            }

            // This steps one whole premultiplied BGRA pixel at a time and turns each drawn pixel
            // blue. Its alpha is kept, so the strokes keep their shape and the background stays
            // clear.
            for (var index = 0; index < pixelData.Length; index += 4)
            {
                pixelData[index] = pixelData[index + 3];  // B
                pixelData[index + 1] = 0x00;  // G
                pixelData[index + 2] = 0x00;  // R
            }

            // File.Create overwrites any existing file at that path, and await using disposes the
            // stream at the end of the scope, after the encoder has flushed.
            await using var stream = File.Create(filePath);
            var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream.AsRandomAccessStream());
            // BitmapAlphaMode.Premultiplied stores the pixels with their alpha channel, so the
            // signature keeps a transparent background.
            encoder.SetPixelData(
                BitmapPixelFormat.Bgra8,
                BitmapAlphaMode.Premultiplied,
                (uint)bitmap.PixelWidth,
                (uint)bitmap.PixelHeight,
                96,
                96,
                pixelData
            );

            await encoder.FlushAsync();
            nudge += 0x100;
            await ShowDialogAsync("Signature Saved", $"Saved to {filePath}");
        }
        catch (Exception error)
        {
            await ShowDialogAsync("Sign PDF failed", error.Message);
        }
    }
}
