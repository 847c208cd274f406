/*
 * Builds a TrueType font from an embedded template, whose cmap maps each code point in the given
 * dictionary to the glyph ID stored as its value. The template's table directory is read into a
 * tag-sorted map. The glyph-count fields are patched and hmtx, loca, glyf, cmap and name are
 * regenerated. The tables are then written back behind a new directory, and the head checksum
 * adjustment is set last, over the finished bytes.
 */
using System.Buffers.Binary;
using System.Text;

namespace JalriZa.Engine;

internal static class SearchablePdfFont
{
    internal static byte[] Make(IReadOnlyDictionary<int, int> characters)
    {
        // Keeps numGlyphs, which is the entry count plus one for glyph 0, inside a 16-bit field:
        // 65533 entries give 65534 glyphs.
        if (characters.Count > ushort.MaxValue - 2)
            throw new InvalidDataException("不同搜尋字元過多，請拆分 PDF。");
        using var templateStream = typeof(RasterPdf).Assembly.GetManifestResourceStream("JalriZa.GlyphLessFont.ttf")
            ?? throw new InvalidDataException("搜尋字型缺失。");
        using var buffer = new MemoryStream();
        templateStream.CopyTo(buffer);
        var template = buffer.ToArray();
        if (template.Length != 572) throw new InvalidDataException("搜尋字型模板損壞。");
        var tables = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
        int tableCount = U16(template, 4);
        for (int i = 0; i < tableCount; i++)
        {
            // Directory records are 16 bytes each, starting at byte 12: tag, checksum, offset,
            // length.
            int entry = 12 + i * 16;
            tables[Encoding.ASCII.GetString(template, entry, 4)] = template.AsSpan(U32(template, entry + 8), U32(template, entry + 12)).ToArray();
        }
        // An empty map still yields one glyph, so glyf and loca are never empty; the template's
        // whole glyf table is the glyph that gets repeated.
        int glyphs = Math.Max(1, characters.Count);
        var glyph = tables["glyf"];
        Put16(tables["maxp"], 4, glyphs + 1);
        Put16(tables["hhea"], 34, glyphs + 1);
        // checkSumAdjustment must be zero while checksums are summed. Offset 50 is
        // indexToLocFormat, where 1 selects the 32-bit loca written below.
        Put32(tables["head"], 8, 0);
        Put16(tables["head"], 50, 1);
        Put32(tables["post"], 0, 0x00030000);
        using var hmtx = new MemoryStream();
        hmtx.Write(new byte[4]);
        using var loca = new MemoryStream();
        using var all = new MemoryStream();
        // loca holds numGlyphs + 1 offsets: with 2 glyphs of length L it is 0, 0, L, 2L, so glyph
        // 0 is empty and glyph k spans copy k - 1.
        for (int i = 0; i <= glyphs + 1; i++) Write32(loca, (uint)(Math.Max(0, i - 1) * glyph.Length));
        for (int i = 0; i < glyphs; i++) { all.Write(glyph); Write16(hmtx, 1024); Write16(hmtx, 0); }
        tables["hmtx"] = hmtx.ToArray(); tables["loca"] = loca.ToArray(); tables["glyf"] = all.ToArray();
        using var cmap = new MemoryStream();
        Write16(cmap, 0); Write16(cmap, 2);
        foreach (var (platform, encoding) in new[] { (0, 4), (3, 10) })
        {
            Write16(cmap, platform);
            Write16(cmap, encoding);
            // Both encoding records point at offset 20, where the one shared subtable begins after
            // the 4-byte header and two 8-byte records.
            Write32(cmap, 20);
        }
        Write16(cmap, 12);
        Write16(cmap, 0);
        // The format 12 length is a 16-byte header plus 12 bytes per group, so 3 characters give
        // 52.
        Write32(cmap, (uint)(16 + characters.Count * 12));
        Write32(cmap, 0);
        Write32(cmap, (uint)characters.Count);
        // Groups must ascend by code point; each covers a single code point (start equals end) and
        // maps it to its glyph ID.
        foreach (var item in characters.OrderBy(p => p.Key))
        {
            Write32(cmap, (uint)item.Key);
            Write32(cmap, (uint)item.Key);
            Write32(cmap, (uint)item.Value);
        }
        tables["cmap"] = cmap.ToArray();
        using var licenseStream = typeof(RasterPdf).Assembly.GetManifestResourceStream("JalriZa.GlyphLessFont.LICENSE")
            ?? throw new InvalidDataException("搜尋字型授權缺失。");
        using var licenseReader = new StreamReader(licenseStream, Encoding.UTF8);
        string license = licenseReader.ReadToEnd();
        var names = new[]
        {
            (0, "Derived from Tesseract GlyphLessFont 5.5.1; runtime Unicode/glyph/post/name modifications by Sydavia Co., Ltd."),
            (13, license),
            (14, "https://www.apache.org/licenses/LICENSE-2.0"),
            (1, "JalriZaOCR"), (2, "Regular"), (3, "JalriZaOCR1"), (4, "JalriZaOCR"), (6, "JalriZaOCR")
        };
        using var name = new MemoryStream();
        using var strings = new MemoryStream();
        Write16(name, 0); Write16(name, names.Length); Write16(name, 6 + names.Length * 12);
        foreach (var (id, value) in names.OrderBy(n => n.Item1))
        {
            byte[] bytes = Encoding.BigEndianUnicode.GetBytes(value);
            // Each record is Windows platform, Unicode BMP, US English, then name ID, byte length
            // and storage offset; the checked 16-bit write throws if the license text exceeds
            // 65535 bytes.
            foreach (var number in new[] { 3, 1, 0x409, id, bytes.Length, (int)strings.Length }) Write16(name, number);
            strings.Write(bytes);
        }
        name.Write(strings.ToArray());
        tables["name"] = name.ToArray();
        using var result = new MemoryStream();
        // Reusing the template header keeps its numTables and search fields, which match only
        // while the rebuilt map holds the same tags.
        result.Write(template, 0, 12);
        result.Write(new byte[tables.Count * 16]);
        int directory = 0, headOffset = 0;
        foreach (var table in tables)
        {
            int offset = (int)result.Position;
            result.Write(table.Value);
            while (result.Position % 4 != 0) result.WriteByte(0);
            long end = result.Position; result.Position = 12 + directory++ * 16;
            result.Write(Encoding.ASCII.GetBytes(table.Key));
            Write32(result, Checksum(table.Value)); Write32(result, (uint)offset); Write32(result, (uint)table.Value.Length);
            result.Position = end;
            if (table.Key == "head") headOffset = offset;
        }
        var font = result.ToArray();
        // Makes the checksum of the whole font, summed while this field is zero, equal 0xB1B0AFBA.
        Put32(font, headOffset + 8, 0xB1B0AFBA - Checksum(font));
        return font;
    }
    /// <summary>
    /// Adds big-endian 32-bit words, zero-filling a short last word; the uint total wraps on
    /// overflow.
    /// </summary>
    private static uint Checksum(byte[] data)
    {
        uint sum = 0;
        for (int i = 0; i < data.Length; i += 4)
        {
            uint word = 0;
            for (int j = 0; j < 4; j++) word = word << 8 | (uint)(i + j < data.Length ? data[i + j] : 0);
            sum += word;
        }
        return sum;
    }
    private static int U16(byte[] data, int p) => BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(p, 2));
    private static int U32(byte[] data, int p) => checked((int)BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(p, 4)));
    private static void Put16(byte[] data, int at, int value) => BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(at, 2), checked((ushort)value));
    private static void Put32(byte[] data, int at, uint value) => BinaryPrimitives.WriteUInt32BigEndian(data.AsSpan(at, 4), value);
    private static void Write16(Stream stream, int value) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteUInt16BigEndian(b, checked((ushort)value)); stream.Write(b); }
    private static void Write32(Stream stream, uint value) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteUInt32BigEndian(b, value); stream.Write(b); }
}
