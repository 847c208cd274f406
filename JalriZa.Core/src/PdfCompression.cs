/*
 * Holds rendering DPI and JPEG quality settings, whose ranges Validate enforces.
 */
namespace JalriZa.Core;

public sealed record PdfCompression(int Dpi = 144, int Quality = 75)
{
    public void Validate()
    {
        if (Dpi is < 72 or > 300 || Quality is < 20 or > 95)
            throw new InvalidDataException("解析度須在 72–300 DPI，JPEG 品質須在 20–95。");
    }
}
