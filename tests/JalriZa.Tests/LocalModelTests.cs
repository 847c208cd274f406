/*
 * End-to-end tests that run the command-line program through CliRunner for jobs that use the local
 * language model or OCR. Each test builds its input in a temporary folder: either a Word document
 * from OfficeTests.Docx, or a PDF rendered to PNG and rebuilt as an image-only PDF. It then runs
 * commands and checks the JSON they print or the LocalStore record they leave. The revision test
 * chains propose, accept and export, passing the fingerprint and revision number from step to
 * step.
 */
using JalriZa.Core;
using JalriZa.Engine;
using Xunit;

namespace JalriZa.Tests;

/// <summary>Jobs that need the local model or OCR, through the CLI with the llama-completion stand-in and the installed OCR models.</summary>
public class LocalModelTests
{
    [Fact]
    public async Task DocumentAssistReadsTheDocumentThroughTheLocalModel()
    {
        using var files = new TestFiles();
        var cli = new CliRunner(files);
        File.WriteAllBytes(files.Path("a.docx"), OfficeTests.Docx("The tenant pays rent monthly.", "The deposit is two months."));
        var answer = await cli.Ok("document-assist", files.Path("a.docx"), "--include-private", "--mode", "review-terms", "--question", "deposit?");
        // In review-terms mode with private text allowed, this short document goes in one batch,
        // and the question is echoed back.
        Assert.Equal(("deposit?", 1, true), (answer.GetProperty("question").GetString(), answer.GetProperty("batches").GetInt32(), answer.GetProperty("reviewTerms").GetBoolean()));
        // Run with only the document path, the command exits with code 2 instead of answering.
        Assert.Equal(2, (await cli.Run("document-assist", files.Path("a.docx"))).Code);
    }

    [Fact]
    public async Task DocumentReviseProposesAndRevisionDraftWritesOnlyARealChange()
    {
        using var files = new TestFiles();
        var cli = new CliRunner(files);
        var docx = files.Path("r.docx");
        File.WriteAllBytes(docx, OfficeTests.Docx("Teh quick brown fox."));
        var hash = CliTests.Hash(docx);
        var result = Json.Decode<RevisionResult>((await cli.Ok("document-revise", docx, "--include-private", "--mode", "proofread")).GetRawText());
        // The stand-in copies the original back, which is no change and cannot be accepted.
        Assert.Equal(("Teh quick brown fox.", false), (result.Proposal.Original, result.Proposal.Changed));
        File.WriteAllText(files.Path("same.json"), Json.Encode(result));
        // Accepting a proposal that changes nothing exits with code 1, and revision 0 stays
        // current for the next accept.
        Assert.Equal(1, (await cli.Run("revision-draft", docx, "--action", "accept", "--fingerprint", hash, "--revision", "0", "--input", files.Path("same.json"))).Code);
        // A corrected answer in the model's reply format is accepted and written into a copy.
        var corrected = result with { Proposal = DocumentRevisionProtocol.Validate("{\"replacement\":\"The quick brown fox.\",\"reason\":\"typo\"}",
            new(result.Proposal.Original, "proofread")) };
        File.WriteAllText(files.Path("fix.json"), Json.Encode(corrected));
        var accepted = await cli.Ok("revision-draft", docx, "--action", "accept", "--fingerprint", hash, "--revision", "0", "--input", files.Path("fix.json"));
        // Accepting against revision 0 moves the draft to revision 1 with one accepted change, so
        // export must name revision 1.
        Assert.Equal((1, 1), (accepted.GetProperty("revision").GetInt32(), accepted.GetProperty("acceptedCount").GetInt32()));
        var exported = await cli.Ok("revision-draft", docx, "--action", "export", "--fingerprint", hash, "--revision", "1", "--include-private");
        var copy = new TextDocument(File.ReadAllBytes(exported.GetProperty("output").GetString()!), ".docx");
        // The exported copy's only non-empty unit holds the corrected sentence.
        Assert.Equal("The quick brown fox.", copy.Units.Single(u => u.Text.Length > 0).Text);
    }

    [Fact]
    public async Task AgentAnalyzeRecognisesAScannedPage()
    {
        using var files = new TestFiles();
        var cli = new CliRunner(files);
        var raster = Pdfium.Render(files.Pdf("text.pdf", "Call 0912-345-678"), 0, 1600);
        File.WriteAllBytes(files.Path("page.png"), Imaging.Encode(raster, ".png"));
        var scan = (await OriginalPDFAssemblyExport.ImagesToPdf([files.Path("page.png")], files.Path("scan.pdf"))).Path;
        // The rebuilt PDF has no text layer, so the phone number found later can only come from
        // OCR.
        Assert.Equal("", CliTests.Text(scan, 0));
        await cli.Ok("agent-analyze", scan);
        // agent-analyze saves its result in the CLI's store under the file's hash, and it is read
        // back here.
        var page = new LocalStore(cli.Store).Load(CliTests.Hash(scan))!.Pages[0];
        Assert.Contains("0912-345-678", string.Join(" ", page.Lines!.Select(l => l.Text)));
        Assert.Equal("phone", page.Masks.Single().Kind);
    }
}
