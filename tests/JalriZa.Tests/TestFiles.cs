using System.Runtime.CompilerServices;
using System.Text;

namespace JalriZa.Tests;

/// <summary>A temporary folder for one test, deleted afterwards.</summary>
public sealed class TestFiles : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("jalriza-test-").FullName;
    public string Path(string name) => System.IO.Path.Combine(Root, name);
    public void Dispose() { try { Directory.Delete(Root, true); } catch (IOException) { } }

    /// <summary>The store of code that makes its own LocalStore() is a fresh folder for the test run.</summary>
    [ModuleInitializer]
    internal static void UseTemporaryStore()
    {
        Environment.SetEnvironmentVariable("JALRIZA_DATA_DIR", Directory.CreateTempSubdirectory("jalriza-store-").FullName);
        // LibreOffice as setup.sh installs it, unless the environment names another.
        if (Environment.GetEnvironmentVariable("JALRIZA_OFFICE_RENDERER") is null)
            Environment.SetEnvironmentVariable("JALRIZA_OFFICE_RENDERER", "/usr/lib/libreoffice/program/soffice");
    }

    /// <summary>Writes a PDF with one A4 page per text, each drawn in 24-point Helvetica near the top.</summary>
    public string Pdf(string name, params string[] pages) => PdfWith(name, "", pages);

    /// <summary>As Pdf, with the overlay's content operators painted after each page's text.</summary>
    public string PdfWith(string name, string overlay, params string[] pages)
    {
        var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", "", "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>" };
        var kids = new List<string>();
        foreach (var text in pages)
        {
            var content = $"BT /F1 24 Tf 72 720 Td ({text}) Tj ET {overlay}";
            objects.Add($"<< /Length {content.Length} >>\nstream\n{content}\nendstream");
            objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >> /Contents {objects.Count} 0 R >>");
            kids.Add($"{objects.Count} 0 R");
        }
        objects[1] = $"<< /Type /Pages /Kids [{string.Join(' ', kids)}] /Count {pages.Length} >>";
        return Objects(name, objects);
    }

    /// <summary>A content stream object with the given dictionary entries.</summary>
    public static string Stream(string entries, string content) => $"<< {entries} /Length {content.Length} >>\nstream\n{content}\nendstream";

    /// <summary>Writes a PDF of these objects, numbered from 1; the first is the catalog. Each character is one byte.</summary>
    public string Objects(string name, List<string> objects)
    {
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (int i = 0; i < objects.Count; i++) { offsets.Add(pdf.Length); pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n"); }
        int xref = pdf.Length;
        pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets) pdf.Append($"{offset:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        File.WriteAllBytes(Path(name), Encoding.Latin1.GetBytes(pdf.ToString()));
        return Path(name);
    }
}
