/*
 * Turns pages, fetched one at a time through the readPage callback, into a reading copy. WriteHtml
 * streams a single HTML page section by section and embeds each page image as a JPEG data URI.
 * WriteEpub writes each page as its own XHTML entry and image entry in the zip. Only after the
 * last page does it write the navigation list and the package file, which must name them all. Both
 * paths build page markup with Section, passing no namespace for HTML and the XHTML namespace for
 * EPUB, and both pass text through Clean.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using JalriZa.Core;

namespace JalriZa.Engine;

/// <summary>
/// Reading copies of a redacted PDF: each page shows its painted page image followed by the
/// recognized text in reading order, either as one self-contained HTML page or as an EPUB 3 book.
/// </summary>
internal static class PdfReadingCopy
{
    const string Title = "去識別化閱讀版";
    /// <summary>
    /// Both outputs share this style. section{break-before:page} starts each page afresh when
    /// printed or paginated, and overflow-wrap:anywhere lets long unbroken runs of recognized text
    /// wrap instead of widening the page.
    /// </summary>
    const string Style = "body{font:1em/1.6 sans-serif;margin:0 5%;color:#222;overflow-wrap:anywhere}img{display:block;max-width:100%;height:auto;margin:1em auto;border:1px solid #ccc}section{break-before:page}p{margin:.3em 0}";
    /// <summary>
    /// Only the EPUB path uses X; the HTML path builds the same elements with no namespace so they
    /// serialize as plain HTML tags.
    /// </summary>
    static readonly XNamespace X = "http://www.w3.org/1999/xhtml", Opf = "http://www.idpf.org/2007/opf",
        Dc = "http://purl.org/dc/elements/1.1/", Epub = "http://www.idpf.org/2007/ops";

    public static async Task WriteHtml(Stream output, int count,
        Func<int, Task<PdfOfficeTranscript.TranscriptPage>> readPage, CancellationToken token)
    {
        // The writer uses UTF-8 without a byte order mark, and the final true leaves output open
        // when the writer is disposed, so the caller still owns and closes the stream.
        using var writer = new StreamWriter(output, new UTF8Encoding(false), 65536, true);
        // Page images are embedded as data URIs, so the copy needs no other file and loads nothing.
        await writer.WriteAsync("<!doctype html><html lang=\"zh-Hant\"><meta charset=\"utf-8\"><meta http-equiv=\"Content-Security-Policy\" content=\"default-src 'none'; img-src data:; style-src 'unsafe-inline'; base-uri 'none'; form-action 'none'\">"
            + $"<title>{Title}</title><style>{Style}</style><h1>{Title}</h1>");
        // Pages are fetched and written strictly in order, with cancellation checked before each
        // fetch.
        for (int i = 0; i < count; i++)
        {
            token.ThrowIfCancellationRequested();
            var page = await readPage(i);
            string? image = page.Image == null ? null
                : "data:image/jpeg;base64," + Convert.ToBase64String(Imaging.Encode(page.Image, ".jpg"));
            // DisableFormatting keeps added whitespace and indentation out of the section, and
            // XElement escapes text and attribute values as it serializes, so recognized text is
            // written as character data.
            await writer.WriteAsync(Section(page, i, image, XNamespace.None).ToString(SaveOptions.DisableFormatting));
        }
        await writer.WriteAsync("</html>");
    }

    public static async Task WriteEpub(ZipArchive zip, int count,
        Func<int, Task<PdfOfficeTranscript.TranscriptPage>> readPage, CancellationToken token)
    {
        // The mimetype entry comes first and is stored uncompressed, as EPUB readers require.
        using (var writer = new StreamWriter(zip.CreateEntry("mimetype", CompressionLevel.NoCompression).Open(), new UTF8Encoding(false)))
            writer.Write("application/epub+zip");
        // container.xml tells the reader where the package file is, so its full-path must match
        // the content.opf entry written at the end.
        Save("META-INF/container.xml", new XElement(XName.Get("container", "urn:oasis:names:tc:opendocument:xmlns:container"),
            new XAttribute("version", "1.0"),
            new XElement(XName.Get("rootfiles", "urn:oasis:names:tc:opendocument:xmlns:container"),
                new XElement(XName.Get("rootfile", "urn:oasis:names:tc:opendocument:xmlns:container"),
                    new XAttribute("full-path", "OEBPS/content.opf"), new XAttribute("media-type", "application/oebps-package+xml")))));
        // These three lists gather one entry per page during the loop and are written only after
        // it, because the nav page and content.opf must name every page.
        var manifest = new List<XElement>();
        var spine = new List<XElement>();
        var links = new List<XElement>();
        for (int i = 0; i < count; i++)
        {
            token.ThrowIfCancellationRequested();
            var page = await readPage(i);
            // The page-N name serves as the XHTML file name, manifest id, spine idref and section
            // id; images get image-N ids so the two never collide in the manifest.
            string name = $"page-{i + 1}";
            string? image = null;
            if (page.Image != null)
            {
                image = $"images/{name}.jpg";
                // The image entry stream is closed before the page's XHTML entry is created, since
                // a ZipArchive in create mode allows only one open entry at a time.
                using (var stream = zip.CreateEntry("OEBPS/" + image).Open()) stream.Write(Imaging.Encode(page.Image, ".jpg"));
                manifest.Add(Item("image-" + (i + 1), image, "image/jpeg"));
            }
            // image is relative to the XHTML file, so the entry OEBPS/images/page-1.jpg is
            // referenced as images/page-1.jpg.
            Save($"OEBPS/{name}.xhtml", Document($"第 {i + 1} 頁", Section(page, i, image, X)));
            manifest.Add(Item(name, name + ".xhtml", "application/xhtml+xml"));
            spine.Add(new XElement(Opf + "itemref", new XAttribute("idref", name)));
            links.Add(new XElement(X + "li", new XElement(X + "a", new XAttribute("href", name + ".xhtml"), $"第 {i + 1} 頁")));
        }
        Save("OEBPS/nav.xhtml", Document(Title, new XElement(X + "nav", new XAttribute(Epub + "type", "toc"),
            new XElement(X + "h1", Title), new XElement(X + "ol", links))));
        // The nav item must carry the nav property for EPUB 3 readers to find the table of
        // contents; it stays out of the spine, so it is not in the reading sequence.
        manifest.Add(Item("nav", "nav.xhtml", "application/xhtml+xml", "nav"));
        // A fresh GUID makes each export a distinct book, and dcterms:modified uses the
        // second-precision UTC form the EPUB 3 package format requires.
        Save("OEBPS/content.opf", new XElement(Opf + "package", new XAttribute("version", "3.0"),
            new XAttribute("unique-identifier", "id"), new XAttribute(XNamespace.Xml + "lang", "zh-Hant"),
            new XElement(Opf + "metadata", new XAttribute(XNamespace.Xmlns + "dc", Dc),
                new XElement(Dc + "identifier", new XAttribute("id", "id"), "urn:uuid:" + Guid.NewGuid()),
                new XElement(Dc + "title", Title), new XElement(Dc + "language", "zh-Hant"),
                new XElement(Opf + "meta", new XAttribute("property", "dcterms:modified"),
                    DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture))),
            new XElement(Opf + "manifest", manifest), new XElement(Opf + "spine", spine)));

        void Save(string name, XNode content)
        {
            // CloseOutput disposes the entry stream along with the writer, finishing the entry
            // before the next one is created.
            using var writer = XmlWriter.Create(zip.CreateEntry(name).Open(), new XmlWriterSettings { Encoding = new UTF8Encoding(false), CloseOutput = true });
            content.WriteTo(writer);
        }
    }

    /// <summary>
    /// A null properties argument becomes null content, which XElement skips, so the attribute is
    /// written only for the nav item.
    /// </summary>
    static XElement Item(string id, string href, string type, string? properties = null) => new(Opf + "item",
        new XAttribute("id", id), new XAttribute("href", href), new XAttribute("media-type", type),
        properties == null ? null : new XAttribute("properties", properties));

    /// <summary>
    /// Declaring the epub prefix on the html root lets the nav page's epub:type attribute serialize
    /// with that prefix; every EPUB page carries the same inline style as the HTML copy.
    /// </summary>
    static XDocument Document(string title, XElement content) => new(new XDeclaration("1.0", "utf-8", null),
        new XElement(X + "html", new XAttribute(XNamespace.Xmlns + "epub", Epub), new XAttribute(XNamespace.Xml + "lang", "zh-Hant"),
            new XElement(X + "head", new XElement(X + "meta", new XAttribute("charset", "utf-8")),
                new XElement(X + "title", title), new XElement(X + "style", Style)),
            new XElement(X + "body", content)));

    /// <summary>One page: its heading, its image when there is one, then one paragraph per text row.</summary>
    static XElement Section(PdfOfficeTranscript.TranscriptPage page, int index, string? image, XNamespace ns)
    {
        // Each row returned by PdfOfficeTranscript.Rows becomes one paragraph, its line texts
        // joined with single spaces.
        var rows = PdfOfficeTranscript.Rows(page.Lines);
        return new XElement(ns + "section", new XAttribute("id", $"page-{index + 1}"),
            new XElement(ns + "h2", $"第 {index + 1} 頁"),
            image == null ? null : new XElement(ns + "img", new XAttribute("src", image), new XAttribute("alt", $"第 {index + 1} 頁版面")),
            rows.Count == 0 ? new XElement(ns + "p", "（本頁未辨識到文字）")
                : rows.Select(row => new XElement(ns + "p", Clean(string.Join(" ", row.Select(l => l.Text))))));
    }

    /// <summary>Drops characters XML cannot carry, so recognized text never breaks the markup.</summary>
    internal static string Clean(string text) => Regex.Replace(text, @"[\x00-\x08\x0B\x0C\x0E-\x1F\uFFFE\uFFFF]", "");
}
