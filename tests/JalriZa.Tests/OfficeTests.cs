using System.IO.Compression;
using System.Text;
using JalriZa.Core;
using JalriZa.Engine;
using Xunit;

namespace JalriZa.Tests;

public class OfficeTests
{
    /// <summary>
    /// This builds the smallest package Word reads: content types, the root relationship and the
    /// main part. Paragraph text is inserted unescaped, so it must not contain XML markup
    /// characters.
    /// </summary>
    internal static byte[] Docx(params string[] paragraphs)
    {
        using var data = new MemoryStream();
        // The archive must be disposed before ToArray, or the zip's central directory is never
        // written.
        using (var zip = new ZipArchive(data, ZipArchiveMode.Create))
        {
            // UTF8Encoding(false) writes no byte-order mark ahead of the XML declaration.
            void Add(string name, string text) { using var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false)); writer.Write(text); }
            Add("[Content_Types].xml", "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/></Types>");
            Add("_rels/.rels", "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/></Relationships>");
            Add("word/document.xml", "<?xml version=\"1.0\" encoding=\"UTF-8\"?><w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>"
                + string.Concat(paragraphs.Select(p => $"<w:p><w:r><w:t xml:space=\"preserve\">{p}</w:t></w:r></w:p>")) + "</w:body></w:document>");
        }
        return data.ToArray();
    }

    [Fact]
    public void WordDocumentMasksAreWrittenIntoTheText()
    {
        var document = new TextDocument(Docx("Name: Alice Chen", "Phone 0912-345-678"), ".docx");
        // The document yields empty units as well, so those are filtered out.
        var units = document.Units.Where(u => u.Text.Length > 0).ToArray();
        Assert.Equal(["Name: Alice Chen", "Phone 0912-345-678"], units.Select(u => u.Text));
        // Start 6 skips "Name: ", and length 10 covers "Alice Chen". The replacement may be a
        // different length.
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
        // Start 2 and length 6 cover "secret".
        var written = Encoding.UTF8.GetString(document.Write(new() { [first.Id] = [new SpanEdit(2, 6, "secret", "******")] }));
        // The CRLF and the trailing LF come back exactly as they were.
        Assert.Equal("a ******\r\nsecond line\n", written);
        Assert.Equal("text", document.Info.Kind);
    }
}
