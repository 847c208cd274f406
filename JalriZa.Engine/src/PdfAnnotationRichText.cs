/*
 * Turns a PDF annotation's rich-text value into plain text. The value may be a string or a stream;
 * a stream must be uncompressed or a single FlateDecode with its zlib Adler-32 trailer checked.
 * The bytes are then decoded as UTF-16 by byte-order mark or as strict UTF-8, and parsed as a
 * restricted XHTML fragment. Block elements become newlines and whitespace runs become single
 * spaces. Unsupported or malformed input returns null, while going over a size limit throws
 * InvalidDataException; callers pass a running byte total by ref, so the 4 MiB limit spans several
 * calls.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfString = PdfSharp.Pdf.PdfString;
using PdfStringObject = PdfSharp.Pdf.PdfStringObject;

namespace JalriZa.Engine;

internal static class PdfAnnotationRichText
{
    internal const string Failure = "富文字內容無法完整讀取，請查看原文件。";
    /// <summary>
    /// Follows one indirect reference; direct objects are returned unchanged.
    /// </summary>
    private static PdfItem Resolve(PdfItem item) => item is PdfReference reference ? reference.Value : item;

    public static string? Read(PdfItem item, ref int total)
    {
        byte[] bytes;
        var value = Resolve(item);
        // Text strings are re-encoded as UTF-8, so they share the byte-level decoding below with
        // streams.
        if (value is PdfString s) bytes = Encoding.UTF8.GetBytes(s.Value);
        else if (value is PdfStringObject o) bytes = Encoding.UTF8.GetBytes(o.Value);
        else if (value is PdfDictionary dictionary && dictionary.Stream is not null)
        {
            var rawFilter = Resolve(dictionary.Elements["/Filter"]);
            var rawParameters = Resolve(dictionary.Elements["/DecodeParms"]);
            // A one-element filter or parameter array is treated like its single entry; longer
            // arrays stay arrays and are rejected below.
            if (rawFilter is PdfArray filters && filters.Elements is { Count: 1 })
                rawFilter = Resolve(filters.Elements[0]);
            if (rawParameters is PdfArray parameters && parameters.Elements is { Count: 1 })
                rawParameters = Resolve(parameters.Elements[0]);
            // Accepted only with no filter, or a plain FlateDecode, and with no DecodeParms; every
            // other combination returns null.
            if (rawFilter is not null and not PdfNull
                && !(rawFilter is PdfName name && name.Value == "/FlateDecode")
                || rawParameters is not null and not PdfNull)
                return null;
            bytes = dictionary.Stream.Value;
            // The compressed size is capped before anything is inflated.
            if (bytes.Length > 65536)
                throw new InvalidDataException("批註文字超過上限，請先拆分文件。");
            if (rawFilter is PdfName)
            {
                using var source = new MemoryStream(bytes);
                using var stream = new ZLibStream(source, CompressionMode.Decompress);
                using var destination = new MemoryStream();
                var buffer = new byte[4096];
                try
                {
                    // Inflating stops once the output would pass 64 KiB, which bounds memory for
                    // highly compressed streams.
                    while (stream.Read(buffer) is var count and > 0)
                    {
                        if (destination.Length + count > 65536)
                            throw new OverflowException();
                        destination.Write(buffer, 0, count);
                    }
                }
                catch (InvalidDataException)
                {
                    // Corrupt deflate data counts as unreadable and returns null, not an error.
                    return null;
                }
                catch (OverflowException)
                {
                    throw new InvalidDataException("批註文字超過上限，請先拆分文件。");
                }
                var decoded = destination.ToArray();
                uint sumLow = 1, sumHigh = 0;
                // Computes Adler-32 of the inflated bytes: for the single byte 'a' (97), low
                // becomes 98 and high becomes 98, giving 0x00620062.
                foreach (var octet in decoded) { sumLow = (sumLow + octet) % 65521; sumHigh = (sumHigh + sumLow) % 65521; }
                // The checksum is compared with the last four stream bytes, read as the big-endian
                // zlib trailer; under six bytes there is no room for the two-byte header and the
                // trailer.
                if (bytes.Length < 6 || BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(bytes.Length - 4)) != ((sumHigh << 16) | sumLow))
                    return null;
                bytes = decoded;
            }
        }
        else return null;
        // total grows across calls; both this item's 64 KiB limit and the shared 4194304-byte
        // limit throw.
        total += bytes.Length;
        if (bytes.Length > 65536 || total > 4194304)
            throw new InvalidDataException("批註文字超過上限，請先拆分文件。");
        try
        {
            // FE FF selects big-endian UTF-16 and FF FE little-endian UTF-16, skipping the mark;
            // other input must be valid UTF-8. All three decoders throw on invalid bytes, and that
            // is caught below as null.
            var xml = bytes.Length >= 2 && bytes[0] == 0xFE && bytes[1] == 0xFF
                ? new UnicodeEncoding(true, true, true).GetString(bytes, 2, bytes.Length - 2)
                : bytes.Length >= 2 && bytes[0] == 0xFF && bytes[1] == 0xFE
                ? new UnicodeEncoding(false, true, true).GetString(bytes, 2, bytes.Length - 2)
                : new UTF8Encoding(false, true).GetString(bytes);
            // Removes a leading U+FEFF left by a UTF-8 byte-order mark.
            xml = xml.TrimStart('\uFEFF');
            // Any document type or entity declaration rejects the whole value.
            if (xml.Contains("<!DOCTYPE", StringComparison.Ordinal)
                || xml.Contains("<!ENTITY", StringComparison.Ordinal))
                return null;
            // The declaration is cut off through the first ?>, and an unterminated one returns
            // null.
            if (xml.StartsWith("<?xml ", StringComparison.Ordinal))
            {
                var declarationEnd = xml.IndexOf("?>", StringComparison.Ordinal);
                if (declarationEnd < 0) return null;
                xml = xml[(declarationEnd + 2)..];
            }
            // DTDs are prohibited, no resolver is used, and input over 65536 characters raises
            // XmlException, which returns null.
            using var reader = XmlReader.Create(new StringReader(xml), new()
            {
                DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null,
                MaxCharactersInDocument = 65536
            });
            var text = new StringBuilder();
            // Trailing spaces are dropped and a newline is added only when the text is non-empty
            // and does not already end with one. Nested blocks therefore give one break, and the
            // output never starts with a break.
            void Line()
            {
                while (text.Length > 0 && text[text.Length - 1] == ' ') text.Length--;
                if (text.Length > 0 && text[text.Length - 1] != '\n') text.Append('\n');
            }
            var elements = 0;
            var allowed = new HashSet<string>(["body", "p", "div", "span", "b", "i",
                "strong", "em", "u", "s", "sub", "sup", "br"], StringComparer.Ordinal);
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    // Rejects more than 2048 elements, nesting at depth 32 or more, a root other
                    // than body, tags outside the list, and any namespace other than none or
                    // XHTML.
                    if (++elements > 2048 || reader.Depth >= 32
                        || reader.Depth == 0 && reader.LocalName != "body"
                        || !allowed.Contains(reader.LocalName)
                        || reader.NamespaceURI.Length > 0
                        && reader.NamespaceURI != "http://www.w3.org/1999/xhtml")
                        return null;
                    // p, div and br start a new line, and closing p or div ends one.
                    if (reader.LocalName is "p" or "div" or "br") Line();
                }
                else if (reader.NodeType == XmlNodeType.EndElement
                    && reader.LocalName is "p" or "div") Line();
                else if (reader.NodeType is XmlNodeType.Text or XmlNodeType.CDATA
                    or XmlNodeType.Whitespace or XmlNodeType.SignificantWhitespace)
                    foreach (var character in reader.Value)
                        if (character is '\t' or '\n' or '\r' or ' ')
                        {
                            // Whitespace runs collapse to one space, with none at the start or
                            // right after a newline, so "a \n  b" becomes "a b".
                            if (text.Length > 0 && text[text.Length - 1] != ' '
                                && text[text.Length - 1] != '\n') text.Append(' ');
                        }
                        else text.Append(character);
                else if (reader.NodeType == XmlNodeType.ProcessingInstruction)
                    return null;
            }
            if (elements == 0) return null;
            var plain = text.ToString().Trim(' ', '\n');
            // Edge spaces and newlines are trimmed, and the size is checked again in UTF-8 bytes,
            // because UTF-16 input can grow when re-encoded.
            if (Encoding.UTF8.GetByteCount(plain) > 65536)
                throw new InvalidDataException("批註文字超過上限，請先拆分文件。");
            return plain;
        }
        catch (XmlException) { return null; }
        catch (DecoderFallbackException) { return null; }
    }
}
