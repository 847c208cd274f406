/*
 * Builds Office packages in memory and checks how TextDocument and PowerPointTextFlow read and
 * rewrite them. TextDocument splits a file into units with ids. Write takes edits keyed by those
 * ids, each giving the start, length and expected original text of a span, and returns bytes that
 * read back with the replacement in place. The slide test chains slide, layout and master through
 * relationship parts. It checks that numbering defined only on the master ends up written on the
 * slide.
 */
using System.IO.Compression;
using System.Text;
using JalriZa.Core;
using JalriZa.Engine;
using Xunit;

namespace JalriZa.Tests;

public class OfficeTests
{
    /// <summary>
    /// Returns a minimal .docx with one paragraph of one run per string, the text placed into the
    /// XML as given.
    /// </summary>
    internal static byte[] Docx(params string[] paragraphs)
    {
        using var data = new MemoryStream();
        // The archive is disposed at the end of this block, which writes its central directory,
        // before ToArray copies the stream.
        using (var zip = new ZipArchive(data, ZipArchiveMode.Create))
        {
            // UTF8Encoding(false) writes no byte order mark ahead of the XML declaration.
            void Add(string name, string text) { using var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false)); writer.Write(text); }
            Add("[Content_Types].xml", "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/></Types>");
            Add("_rels/.rels", "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/></Relationships>");
            // xml:space="preserve" keeps the leading and trailing spaces of each run.
            Add("word/document.xml", "<?xml version=\"1.0\" encoding=\"UTF-8\"?><w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>"
                + string.Concat(paragraphs.Select(p => $"<w:p><w:r><w:t xml:space=\"preserve\">{p}</w:t></w:r></w:p>")) + "</w:body></w:document>");
        }
        return data.ToArray();
    }

    [Fact]
    public void WordDocumentMasksAreWrittenIntoTheText()
    {
        var document = new TextDocument(Docx("Name: Alice Chen", "Phone 0912-345-678"), ".docx");
        // Empty units are skipped, so only the two paragraphs' text is compared.
        var units = document.Units.Where(u => u.Text.Length > 0).ToArray();
        Assert.Equal(["Name: Alice Chen", "Phone 0912-345-678"], units.Select(u => u.Text));
        // Offset 6 skips "Name: " and length 10 covers "Alice Chen". The 8-character replacement
        // turns the unit into "Name: Person 1".
        var written = document.Write(new() { [units[0].Id] = [new SpanEdit(6, 10, "Alice Chen", "Person 1")] });
        var reread = new TextDocument(written, ".docx");
        Assert.Equal(["Name: Person 1", "Phone 0912-345-678"], reread.Units.Where(u => u.Text.Length > 0).Select(u => u.Text));
        // An edit whose original text does not match the unit is refused rather than applied.
        Assert.ThrowsAny<Exception>(() => document.Write(new() { [units[0].Id] = [new SpanEdit(6, 10, "Bob Wright", "X")] }));
    }

    [Fact]
    public void PlainTextKeepsLineBreaks()
    {
        var document = new TextDocument(Encoding.UTF8.GetBytes("a secret\r\nsecond line\n"), ".txt");
        var first = document.Units.First(u => u.Text == "a secret");
        // Offset 2 skips "a " and length 6 covers "secret". Both the \r\n and the final \n come
        // back as they were.
        var written = Encoding.UTF8.GetString(document.Write(new() { [first.Id] = [new SpanEdit(2, 6, "secret", "******")] }));
        Assert.Equal("a ******\r\nsecond line\n", written);
        Assert.Equal("text", document.Info.Kind);
    }

    [Fact]
    public void SlidePlaceholderTakesItsNumberingFromTheMasterThroughItsLayout()
    {
        const string ns = "xmlns:p=\"http://schemas.openxmlformats.org/presentationml/2006/main\" xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\"";
        // Slide, layout and master each carry this same body placeholder, of type body with index
        // 1.
        static string Shape(string body) => $"<p:cSld><p:spTree><p:sp><p:nvSpPr><p:cNvPr id=\"2\" name=\"Body\"/><p:cNvSpPr/><p:nvPr><p:ph type=\"body\" idx=\"1\"/></p:nvPr></p:nvSpPr><p:spPr/><p:txBody><a:bodyPr/>{body}</p:txBody></p:sp></p:spTree></p:cSld>";
        static string Link(string kind, string target) => $"<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/{kind}\" Target=\"{target}\"/></Relationships>";
        using var data = new MemoryStream();
        using (var zip = new ZipArchive(data, ZipArchiveMode.Create))
        {
            void Add(string name, string text) { using var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false)); writer.Write(text); }
            Add("ppt/slides/slide1.xml", $"<p:sld {ns}>{Shape("<a:p><a:r><a:t>One</a:t></a:r></a:p><a:p><a:r><a:t>Two</a:t></a:r></a:p>")}</p:sld>");
            // Each relationship part links one step up: the slide to its layout, and the layout to
            // its master.
            Add("ppt/slides/_rels/slide1.xml.rels", Link("slideLayout", "../slideLayouts/slideLayout1.xml"));
            Add("ppt/slideLayouts/slideLayout1.xml", $"<p:sldLayout {ns}>{Shape("<a:p/>")}</p:sldLayout>");
            Add("ppt/slideLayouts/_rels/slideLayout1.xml.rels", Link("slideMaster", "../slideMasters/slideMaster1.xml"));
            // Only the master defines level-1 numbering; the layout's placeholder holds just an
            // empty paragraph.
            Add("ppt/slideMasters/slideMaster1.xml", $"<p:sldMaster {ns}>{Shape("<a:lstStyle><a:lvl1pPr><a:buAutoNum type=\"arabicPeriod\"/></a:lvl1pPr></a:lstStyle><a:p/>")}</p:sldMaster>");
        }
        var prepared = PowerPointTextFlow.PrepareIndexedPreview(data.ToArray());
        using var output = new ZipArchive(new MemoryStream(prepared.Data));
        using var reader = new StreamReader(output.GetEntry("ppt/slides/slide1.xml")!.Open());
        var slide = reader.ReadToEnd();
        // The master's automatic numbering is pinned on each paragraph of the slide.
        Assert.Contains("<a:buAutoNum type=\"arabicPeriod\" startAt=\"2\" /></a:pPr><a:r><a:t>Two", slide);
    }
}
