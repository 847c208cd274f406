/*
 * Loads JPG, PNG and scanner bitmaps into BGRA Raster values scaled to a maximum edge and turned
 * upright by their EXIF orientation. It also writes captured pages to disk without overwriting,
 * rotates rasters and boxes by a quarter turn, and paints replacement text over page masks. Every
 * read path ends in Decode: a null expected format gives a lenient decode of anything SkiaSharp
 * reads, while a non-null one enforces matching format, a single frame and size limits. Saving
 * encodes first, writes and fsyncs a temporary file, then moves it to the first free name. Paint
 * calls RasterPdf.Paint before and after drawing text through a SkiaSharp copy of the raster.
 */
using JalriZa.Core;
using SkiaSharp;

namespace JalriZa.Engine;

public static class Imaging
{
    /// <summary>
    /// 128 × 1024 × 1024 = 134,217,728 bytes; this bound also keeps the later int cast of a file
    /// length in range.
    /// </summary>
    internal const int AssemblyByteLimit = 128 * 1024 * 1024;
    public static Raster Blank(BlankPageSize size, int maxEdge = 1600) => size.Raster(maxEdge);

    /// <summary>
    /// Checks only the name, case-insensitively, so ".JPEG" passes; a path with no extension gives
    /// an empty string and is rejected.
    /// </summary>
    public static bool Supports(string source) => new[] { ".jpg", ".jpeg", ".png" }.Contains(Path.GetExtension(source).ToLowerInvariant());

    /// <summary>
    /// Uses the lenient Decode path, so only the 100-million-pixel cap applies and any format
    /// SkiaSharp recognises is accepted.
    /// </summary>
    public static Raster Read(string path, int maxEdge = 2400)
    {
        using var input = File.OpenRead(path);
        return Decode(input, maxEdge, null);
    }
    public static Raster ReadForAssembly(string path, int maxEdge, string? fingerprint = null)
    {
        if (!Supports(path)) throw new InvalidDataException("請選擇 JPG 或 PNG。");
        using var input = File.OpenRead(path);
        if (input.Length is < 1 or > AssemblyByteLimit) throw new InvalidDataException("單張圖片不得超過 128 MB。");
        var bytes = new byte[(int)input.Length];
        input.ReadExactly(bytes);
        // The hash is lowercase hex compared ordinally, so a fingerprint given in uppercase never
        // matches.
        if (fingerprint is not null && Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(bytes)) != fingerprint)
            throw new IOException("圖片來源已變更，請重新選取。");
        // Supports has already limited the extension to three, so anything other than .png here
        // means .jpg or .jpeg.
        var isPng = Path.GetExtension(path).Equals(".png", StringComparison.OrdinalIgnoreCase);
        if (isPng) ValidateStaticPng(bytes);
        using var memory = new MemoryStream(bytes, false);
        return Decode(memory, maxEdge, isPng ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Jpeg);
    }

    /// <summary>
    /// Picks the format from leading magic bytes rather than a file name; maxEdge 12000 equals the
    /// strict per-side limit, so images are never downscaled here, and transparency is kept.
    /// </summary>
    internal static Raster ReadContentImage(byte[] bytes)
    {
        // Compares against the eight-byte PNG file signature; a JPEG must start with the FF D8 FF
        // start-of-image marker.
        var png = bytes.AsSpan().StartsWith(new byte[] { 0x89, 80, 78, 71, 13, 10, 26, 10 });
        var jpg = bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF;
        if (!png && !jpg) throw new InvalidDataException("請使用 JPG 或 PNG 圖片。");
        if (png) ValidateStaticPng(bytes);
        using var input = new MemoryStream(bytes, false);
        return Decode(input, 12000, png ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Jpeg, true);
    }

    /// <summary>
    /// Walks PNG chunks from just after the signature; each chunk adds 12 bytes (length, type, CRC)
    /// to its data, so an IHDR of length 13 at offset 8 moves the walk to 33. Trailing bytes under
    /// 12 are not examined and CRCs are not checked.
    /// </summary>
    private static void ValidateStaticPng(byte[] bytes)
    {
        var offset = 8;
        while (offset <= bytes.Length - 12)
        {
            var length = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(offset, 4));
            // The unsigned comparison also rejects lengths above int range, so the cast and
            // addition below cannot overflow.
            if (length > (uint)(bytes.Length - offset - 12)) throw new InvalidDataException("PNG 資料不完整。");
            if (bytes.AsSpan(offset + 4, 4).SequenceEqual("acTL"u8)) throw new InvalidDataException("請先將動畫轉為單張圖片。");
            offset += (int)length + 12;
        }
    }

    internal static Raster Decode(Stream input, int maxEdge, SKEncodedImageFormat? expected, bool transparent = false)
    {
        using var codec = SKCodec.Create(input) ?? throw new InvalidDataException("圖片無法解碼。");
        // Multiplying as long avoids int overflow: 50000 × 50000 is 2.5 billion.
        if ((long)codec.Info.Width * codec.Info.Height > 100_000_000) throw new InvalidDataException("圖片超過一億像素，請先縮小。");
        // Strict path: for example 6000 × 4000 is exactly 24,000,000 and passes, while 6000 × 4001
        // fails.
        if (expected is not null && (codec.EncodedFormat != expected || codec.FrameCount > 1 ||
            codec.Info.Width is > 12000 || codec.Info.Height is > 12000 || (long)codec.Info.Width * codec.Info.Height > 24_000_000))
            throw new InvalidDataException("請使用格式符合副檔名的單張圖片，長邊最多 12000 像素，總計最多 2400 萬像素。");
        // On the strict path pixels are read explicitly so that any codec result other than
        // Success, such as truncated input, is rejected below.
        using var raw = expected is null ? SKBitmap.Decode(codec) : new SKBitmap(codec.Info.Width, codec.Info.Height, false);
        if (raw is null || (expected is not null && codec.GetPixels(raw.Info, raw.GetPixels()) != SKCodecResult.Success)) throw new InvalidDataException("圖片無法完整讀取。");
        // EXIF orientations 5 to 8 swap the axes, so rw and rh are the upright width and height.
        var rotated = codec.EncodedOrigin is >= SKEncodedOrigin.LeftTop and <= SKEncodedOrigin.LeftBottom;
        var rw = rotated ? raw.Height : raw.Width; var rh = rotated ? raw.Width : raw.Height;
        // Only shrinks: 4000 × 3000 with maxEdge 2400 gives scale 0.6 and a 2400 × 1800 result.
        // Math.Max(1, …) keeps a 10000 × 3 image from rounding to zero height.
        var scale = Math.Min(1.0, maxEdge / (double)Math.Max(rw, rh));
        int w = Math.Max(1, (int)(rw * scale)), h = Math.Max(1, (int)(rh * scale));
        // Opaque output is cleared to white, so transparent source pixels flatten onto white
        // unless transparent is set.
        using var bitmap = new SKBitmap(w, h, SKColorType.Bgra8888, transparent ? SKAlphaType.Unpremul : SKAlphaType.Opaque);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(transparent ? SKColors.Transparent : SKColors.White);
            // Scaling first lets every orientation transform below work in unscaled upright
            // coordinates.
            canvas.Scale((float)scale);
            switch (codec.EncodedOrigin)
            {
                case SKEncodedOrigin.TopRight: canvas.Translate(rw, 0); canvas.Scale(-1, 1); break;
                case SKEncodedOrigin.BottomRight: canvas.Translate(rw, rh); canvas.RotateDegrees(180); break;
                case SKEncodedOrigin.BottomLeft: canvas.Translate(0, rh); canvas.Scale(1, -1); break;
                case SKEncodedOrigin.LeftTop: canvas.RotateDegrees(90); canvas.Scale(1, -1); break;
                // A raw point (x, y) lands at (rw − y, x), a clockwise quarter turn that fills the
                // rw × rh frame; TopLeft needs no case.
                case SKEncodedOrigin.RightTop: canvas.Translate(rw, 0); canvas.RotateDegrees(90); break;
                case SKEncodedOrigin.RightBottom: canvas.Translate(rw, rh); canvas.RotateDegrees(90); canvas.Scale(-1, 1); break;
                case SKEncodedOrigin.LeftBottom: canvas.Translate(0, rh); canvas.RotateDegrees(270); break;
            }
            canvas.DrawBitmap(raw, 0, 0);
        }
        // Four bytes per pixel in B, G, R, A order.
        var bytes = new byte[w * h * 4]; System.Runtime.InteropServices.Marshal.Copy(bitmap.GetPixels(), bytes, 0, bytes.Length);
        // Page size comes from the unscaled upright size, so a 4000 × 3000 photo gives 3000 × 2250
        // whatever maxEdge is.
        return new Raster(w, h, bytes, rw * 0.75, rh * 0.75);
    }
    /// <summary>
    /// Decodes the source strictly as JPEG at full size and returns the path actually written,
    /// which may carry a numeric suffix.
    /// </summary>
    public static string SaveCameraPhoto(string source, string output, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        // Only ".jpg" is accepted here; ".jpeg" is rejected.
        if (!Path.GetExtension(output).Equals(".jpg", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("請指定原文 JPG 檔名。");
        using var input = File.OpenRead(source);
        if (input.Length is < 1 or > AssemblyByteLimit) throw new InvalidDataException("拍攝檔必須在 128 MB 以內。");
        return SaveCapturedPixels(Decode(input, 12000, SKEncodedImageFormat.Jpeg), output, token);
    }

    public static string SaveScannerPage(string source, string output, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        if (!Path.GetExtension(output).Equals(".png", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("請指定掃描原文 PNG 檔名。");
        var extension = Path.GetExtension(source).ToLowerInvariant();
        Raster raster;
        if (extension is ".bmp" or ".dib")
        {
            using var input = File.OpenRead(source);
            if (input.Length is < 1 or > AssemblyByteLimit)
                throw new InvalidDataException("掃描頁超過 128 MB 或檔案為空，請降低解析度後再試。");
            raster = DecodeScannerBitmap(input);
        }
        else
        {
            // Non-bitmap sources must be JPG or PNG and pass the same checks as assembly input.
            raster = ReadForAssembly(source, 12000);
        }
        return SaveCapturedPixels(raster, output, token);
    }

    /// <summary>
    /// A file starting with "BM" is a complete BMP; anything else is read as a packed DIB and given
    /// a synthesised 14-byte file header.
    /// </summary>
    private static Raster DecodeScannerBitmap(FileStream input)
    {
        var nativeBitmap = input.ReadByte() == 0x42 && input.ReadByte() == 0x4D;
        // Rewinds after the one or two probe bytes so the decoder sees the whole stream.
        input.Position = 0;
        if (nativeBitmap) return Decode(input, 12000, SKEncodedImageFormat.Bmp);

        // TWAIN image memory is a packed DIB without the 14-byte BMP file header.
        var dib = new byte[checked((int)input.Length + 14)];
        var header = dib.AsSpan(14);
        input.ReadExactly(header);
        if (header.Length < 12)
            throw new InvalidDataException("掃描點陣圖不完整。");
        var headerSize = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(header);
        // Accepts the known BMP header sizes (core, info, V2, V3, V4, V5) and requires the whole
        // header to be present.
        if (headerSize is not (12 or 40 or 52 or 56 or 108 or 124) || headerSize > (uint)header.Length)
            throw new InvalidDataException("掃描點陣圖標頭無效。");
        // The bit count sits at offset 10 in the 12-byte core header and at offset 14 in the
        // larger headers.
        var bits = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(
            header.Slice(headerSize == 12 ? 10 : 14));
        var colors = headerSize == 12 ? 0 : System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(header.Slice(32));
        // A zero colour count means a full palette for indexed formats, e.g. 8 bits gives 256
        // entries.
        if (colors == 0 && bits is 1 or 4 or 8) colors = 1u << bits;
        var compression = headerSize == 12 ? 0 : System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(header.Slice(16));
        // Plain 40-byte headers are followed by three 4-byte masks for compression 3 or four for
        // compression 6; larger headers already contain them.
        var masks = headerSize == 40 && compression is 3 ? 12 : headerSize == 40 && compression is 6 ? 16 : 0;
        // Core palettes use 3 bytes per entry, others 4; a 40-byte 8-bit header gives 14 + 40 + 4
        // × 256 = 1078.
        long offset = 14 + headerSize + masks + (headerSize == 12 ? 3L : 4L) * colors;
        if (offset >= dib.Length) throw new InvalidDataException("掃描點陣圖的像素位置無效。");
        // Writes the "BM" signature, total size at offset 2 and pixel offset at 10; the reserved
        // bytes stay zero from allocation.
        dib[0] = 0x42;
        dib[1] = 0x4D;
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(dib.AsSpan(2), (uint)dib.Length);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(dib.AsSpan(10), (uint)offset);
        using var memory = new MemoryStream(dib, false);
        return Decode(memory, 12000, SKEncodedImageFormat.Bmp);
    }

    private static string SaveCapturedPixels(Raster pixels, string output, CancellationToken token)
    {
        var fullOutput = Path.GetFullPath(output);
        var directory = Path.GetDirectoryName(fullOutput)!;
        var stem = Path.GetFileNameWithoutExtension(fullOutput);
        var extension = Path.GetExtension(fullOutput).ToLowerInvariant();
        token.ThrowIfCancellationRequested();
        // Encoding happens before any file is created, so a failed encode leaves nothing on disk.
        var bytes = Encode(pixels, extension);
        // JALRIZA_JOB_TEMP, when set, redirects the temporary file; otherwise it goes next to
        // the output.
        var tempDirectory = Environment.GetEnvironmentVariable("JALRIZA_JOB_TEMP") ?? directory;
        // CreateNew makes a name collision throw instead of truncating an existing file.
        var temp = Path.Combine(tempDirectory, Guid.NewGuid().ToString("N") + ".partial");
        using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            // The handle is closed before deleting because FileShare.None keeps it exclusive.
            try { stream.Write(bytes); stream.Flush(true); }
            catch { stream.Close(); File.Delete(temp); throw; }
        }
        try
        {
            // Index 1 uses the requested name; later tries add a suffix, so an existing page.png
            // leads to page_2.png, then page_3.png.
            for (var index = 1; ; index += 1)
            {
                token.ThrowIfCancellationRequested();
                var destination = index == 1 ? fullOutput : Path.Combine(directory, $"{stem}_{index}{extension}");
                // Publish complete, fsynced bytes with an atomic no-overwrite file move.
                try { File.Move(temp, destination, false); return destination; }
                catch (IOException) when (Path.Exists(destination)) { }
            }
        }
        finally { File.Delete(temp); }
    }

    /// <summary>
    /// Turns the image a quarter turn clockwise: source pixel (x, y) goes to row x, column Height −
    /// 1 − y, and width, height and page size swap.
    /// </summary>
    public static Raster Rotate(Raster r)
    {
        var o = new byte[r.Bgra.Length];
        for (int y = 0; y < r.Height; y++)
            for (int x = 0; x < r.Width; x++)
                Buffer.BlockCopy(r.Bgra, (y * r.Width + x) * 4, o, (x * r.Height + r.Height - 1 - y) * 4, 4);
        return new Raster(r.Height, r.Width, o, r.PageHeight, r.PageWidth);
    }

    /// <summary>
    /// Maps a normalised box from the rotated image back: X 0.2 with Width 0.3 gives a second
    /// coordinate of 0.5, clamped at 0 for boxes past the edge.
    /// </summary>
    public static Box Unrotate(Box b) => new(b.Y, Math.Max(0, 1 - b.X - b.Width), b.Height, b.Width);
    public static TextLine Unrotate(TextLine l) => l with { Bounds = Unrotate(l.Bounds), Glyphs = l.Glyphs.Select(g => g with { Bounds = Unrotate(g.Bounds) }).ToList() };

    /// <summary>
    /// The caller owns and must dispose the returned bitmap; the raster's alpha is treated as
    /// opaque.
    /// </summary>
    public static SKBitmap Bitmap(Raster r)
    {
        var b = new SKBitmap(r.Width, r.Height, SKColorType.Bgra8888, SKAlphaType.Opaque);
        System.Runtime.InteropServices.Marshal.Copy(r.Bgra, 0, b.GetPixels(), r.Bgra.Length);
        return b;
    }

    public static byte[] Encode(Raster r, string extension)
    {
        using var bitmap = Bitmap(r);
        using var image = SKImage.FromBitmap(bitmap);
        // The extension test is case-sensitive and anything else becomes PNG, so callers pass a
        // lowercased extension.
        using var encoded = image.Encode(extension is ".jpg" or ".jpeg" ? SKEncodedImageFormat.Jpeg : SKEncodedImageFormat.Png, 95);
        return encoded.ToArray();
    }

    /// <summary>
    /// Mutates raster in place: a first RasterPdf.Paint over all masks, text drawn on a bitmap
    /// copy, the copy written back, then a second RasterPdf.Paint.
    /// </summary>
    public static void Paint(Raster raster, PageState page, Func<Mask, string> replacement, Func<Mask, double>? marginFor = null, double marginScale = 1)
    {
        RasterPdf.Paint(raster, page.Masks, marginFor, marginScale);
        using var bitmap = Bitmap(raster);
        using var canvas = new SKCanvas(bitmap);
        foreach (var mask in page.Masks.Where(m => m.Enabled))
        {
            var text = replacement(mask);
            // Masks whose replacement is null or empty get neither white fill nor text in this
            // loop.
            if (string.IsNullOrEmpty(text)) continue;
            // Bounds are fractions of the page, so X 0.1 on a 2000-pixel-wide raster is 200.
            var x = (float)(mask.Bounds.X * raster.Width);
            var y = (float)(mask.Bounds.Y * raster.Height);
            var w = (float)(mask.Bounds.Width * raster.Width);
            var h = (float)(mask.Bounds.Height * raster.Height);
            using var typeface = SKTypeface.FromFamilyName(OperatingSystem.IsWindows() ? "Microsoft JhengHei" : "PingFang TC");
            // Starts at 80% of the box height, never below 6.
            using var font = new SKFont(typeface, MathF.Max(6, h * .8f));
            using var paint = new SKPaint { Color = SKColors.Black, IsAntialias = true };
            var width = font.MeasureText(text);
            // Shrinks linearly to fit the width less 2 pixels: w 102 and measured 200 halves the
            // size, floored at 5%.
            if (width > w - 2) font.Size *= MathF.Max(.05f, (w - 2) / width);
            using var erase = new SKPaint { Color = SKColors.White };
            var margin = (marginFor?.Invoke(mask) ?? RasterPdf.Margin(mask)) * marginScale;
            var (left, top, right, bottom) = RasterPdf.MaskPixels(raster, mask.Bounds, margin);
            canvas.DrawRect(new SKRect(left, top, right, bottom), erase);
            // Clipping to the unpadded box cuts off glyphs that still overflow.
            canvas.Save(); canvas.ClipRect(new SKRect(x, y, x + w, y + h));
            // The baseline sits at 85% of the box height.
            canvas.DrawText(text, x, y + h * .85f, SKTextAlign.Left, font, paint);
            canvas.Restore();
        }
        System.Runtime.InteropServices.Marshal.Copy(bitmap.GetPixels(), raster.Bgra, 0, raster.Bgra.Length);
        // The second pass takes only enabled masks marked manual by Origin or Kind whose Text is
        // empty.
        RasterPdf.Paint(raster, page.Masks.Where(m => m.Enabled && (m.Origin is "manual" || m.Kind is "manual") && string.IsNullOrEmpty(m.Text)), marginFor, marginScale);
    }
}
