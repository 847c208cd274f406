/*
 * Runs each command family through the CLI as its own dotnet process, on a per-test store made by
 * CliRunner, and checks exit codes, the printed JSON and the written files. Many commands are
 * guarded by a fingerprint and a revision number: a test takes these from one reply and quotes
 * them in the next command, and stale values are refused. Text and Hash read results back in this
 * process, apart from what the CLI reports.
 */
using System.Text.Json;
using JalriZa.Core;
using JalriZa.Engine;
using Xunit;

namespace JalriZa.Tests;

/// <summary>Each command family run through the CLI's own entry point, as a separate process on its own store.</summary>
public class CliTests
{
    /// <summary>
    /// Joins a page's text lines with no separator and trims the ends, so the lines Title and shown
    /// read as Titleshown.
    /// </summary>
    internal static string Text(string pdf, int page) => string.Concat(Pdfium.Text(pdf, page).Select(l => l.Text)).Trim();
    internal static string Hash(string path) => LocalStore.Fingerprint(path).GetAwaiter().GetResult();

    [Fact]
    public async Task UsageErrorsExitTwoAndFailuresExitOne()
    {
        using var files = new TestFiles();
        var cli = new CliRunner(files);
        // An unknown command exits 2, prints nothing to standard output and writes the usage text
        // to standard error.
        var unknown = await cli.Run("no-such-command");
        Assert.Equal((2, ""), (unknown.Code, unknown.Out));
        Assert.Contains("用法：JalriZa.Cli", unknown.Error);
        // Retrying a recovery snapshot from the command line is also a usage error, and the
        // message points to work-recovery status instead.
        var own = await cli.Run("work-recovery", "retry", "--snapshot", new string('a', 64));
        Assert.Equal(2, own.Code);
        Assert.StartsWith("請使用 work-recovery status", own.Error);
        Assert.Equal("none", (await cli.Ok("work-recovery", "status")).GetProperty("state").GetString());
        // Keyword search on a PDF that was never analyzed fails with exit 1, and the error message
        // is the only thing printed.
        var unanalyzed = await cli.Run("keyword-search", files.Pdf("a.pdf", "One"), "--query", "x", "--kind", "name");
        Assert.Equal((1, "請先完成辨識。"), (unanalyzed.Code, unanalyzed.Error.Trim()));
    }

    [Fact]
    public async Task ArrangeSavesAPlanAndExportsPagesInItsOrder()
    {
        using var files = new TestFiles();
        var cli = new CliRunner(files);
        var pdf = files.Pdf("a.pdf", "First", "Second");
        // The plan lists the output pages in order for a two-page document with this fingerprint:
        // source page 1 first, then source page 0 turned 90 degrees. Revision 0 is the revision
        // the save replaces.
        File.WriteAllText(files.Path("plan.json"), Json.Encode(new { Plan = new PdfPageArrangement(Hash(pdf), 2, [new(1), new(0, 90)]), Revision = 0 }));
        Assert.Equal(1, (await cli.Ok("arrange", pdf, "--action", "save", "--input", files.Path("plan.json"))).GetProperty("revision").GetInt32());
        var output = (await cli.Ok("arrange", pdf, "--action", "export", "--revision", "1")).GetProperty("path").GetString()!;
        Assert.Equal(["Second", "First"], [Text(output, 0), Text(output, 1)]);
        // A revision that is no longer current is refused.
        Assert.Equal(1, (await cli.Run("arrange", pdf, "--action", "undo", "--revision", "0")).Code);
    }

    [Fact]
    public async Task ProjectDocumentsAreBatchedSelectedIndexedSearchedAndReferenced()
    {
        using var files = new TestFiles();
        var cli = new CliRunner(files);
        var pdf = files.Pdf("a.pdf", "Contract with Alice", "Alice signs here");
        var project = new Projects(new LocalStore(cli.Store)).Create("Case").Id;
        Assert.Equal("queued", (await cli.Ok("batch", "add", project, pdf)).GetProperty("items")[0].GetProperty("state").GetString());
        var selection = await cli.Ok("project-selection", "--project", project);
        Assert.Equal([Hash(pdf)], selection.GetProperty("selectedFingerprints").EnumerateArray().Select(e => e.GetString()));
        var index = await cli.Ok("project-index", "--project", project);
        Assert.Equal("ready", index.GetProperty("documents")[0].GetProperty("status").GetString());
        // Both pages contain the query and hit positions count from 1, so the hits are positions 1
        // and 2.
        var search = await cli.Ok("project-search", "--project", project, "--query", "Alice");
        Assert.Equal([1, 2], search.GetProperty("hits").EnumerateArray().Select(h => h.GetProperty("position").GetInt32()));
        // The reference runs from position 1, offset 14, length 5 to position 2, offset 0, length
        // 5. Contract, a space, with and a space take 14 characters, so both ranges cover the same
        // five-letter name, and --include-text puts the quote into the reply.
        var created = await cli.Ok("project-reference", "--project", project, "--action", "create", "--revision", "0", "--label", "signature",
            "--from-hash", Hash(pdf), "--from-position", "1", "--from-offset", "14", "--from-length", "5",
            "--to-hash", Hash(pdf), "--to-position", "2", "--to-offset", "0", "--to-length", "5", "--include-text");
        var reference = created.GetProperty("references").EnumerateArray().Single();
        Assert.Equal(("Alice", 2), (reference.GetProperty("from").GetProperty("quote").GetString(), reference.GetProperty("to").GetProperty("position").GetInt32()));
        // The batch run completes the queued document in one attempt, and every page of its stored
        // job is then marked analyzed.
        var run = (await cli.Ok("batch", "run", project)).GetProperty("items")[0];
        Assert.Equal(("completed", 1), (run.GetProperty("state").GetString(), run.GetProperty("attempts").GetInt32()));
        Assert.True(new LocalStore(cli.Store).Load(Hash(pdf))!.Pages.All(p => p.Analyzed));
    }

    [Fact]
    public async Task DocumentCompareSavesASessionThatComparisonSessionLists()
    {
        using var files = new TestFiles();
        var cli = new CliRunner(files);
        var before = files.Pdf("before.pdf", "Same page", "Old text");
        var after = files.Pdf("after.pdf", "Same page", "New text");
        // Of the two pages only the second differs, so the text comparison counts one changed
        // page. --save stores a session under an id.
        var text = await cli.Ok("document-compare", before, "--against", after, "--mode", "text", "--save");
        Assert.Equal(1, text.GetProperty("summary").GetProperty("changed").GetInt32());
        var id = text.GetProperty("session").GetProperty("id").GetString();
        Assert.Equal(id, (await cli.Ok("comparison-session", "list")).GetProperty("entries")[0].GetProperty("id").GetString());
        // Without a mode, the summary still counts one changed page and also counts one page whose
        // preview is the same.
        var visual = (await cli.Ok("document-compare", before, "--against", after)).GetProperty("summary");
        Assert.Equal((1, 1), (visual.GetProperty("changed").GetInt32(), visual.GetProperty("samePreview").GetInt32()));
    }

    [Fact]
    public async Task AgentAnalyzesKeywordsAddMasksAndExportWaitsForReview()
    {
        using var files = new TestFiles();
        var cli = new CliRunner(files);
        var pdf = files.Pdf("c.pdf", "Alice Chen: alice@example.com, 0912-345-678");
        // The reply flags that a human review is required.
        var analyzed = await cli.Ok("agent-analyze", pdf);
        Assert.True(analyzed.GetProperty("requiresHumanReview").GetBoolean());
        var store = new LocalStore(cli.Store);
        // After analysis the stored job holds an email mask and a phone mask, compared sorted by
        // kind. The name is added by keyword below.
        Assert.Equal(["email", "phone"], store.Load(Hash(pdf))!.Pages[0].Masks.Select(m => m.Kind).Order());
        var search = await cli.Ok("keyword-search", pdf, "--query", "Alice Chen", "--kind", "name");
        var hit = search.GetProperty("hits")[0];
        // The hit is at position 1, offset 0, length 10 in UTF-16 units, because the ten-character
        // query starts the page's text.
        Assert.Equal((1, 0, 10), (hit.GetProperty("position").GetInt32(), hit.GetProperty("offsetUTF16").GetInt32(), hit.GetProperty("lengthUTF16").GetInt32()));
        // Applying quotes the search signature and the hit ids it returned, and one mask is added
        // for the one hit.
        var applied = await cli.Ok("keyword-apply", pdf, "--query", "Alice Chen", "--kind", "name",
            "--signature", search.GetProperty("signature").GetString()!, "--ids", hit.GetProperty("id").GetString()!);
        Assert.Equal(1, applied.GetProperty("count").GetInt32());
        Assert.Equal(1, (await cli.Run("agent-export", pdf)).Code);
        // The person reviews the page in the app; here the stored job is marked reviewed.
        var job = store.Load(Hash(pdf))!;
        job.Pages[0] = job.Pages[0] with { Reviewed = true };
        store.Save(job);
        Assert.Equal("ready", (await cli.Ok("agent-status", pdf)).GetProperty("status").GetString());
        var exported = await cli.Ok("agent-export", pdf);
        var copy = exported.GetProperty("path").GetString()!;
        // The reported sha256 equals the fingerprint of the written copy.
        Assert.Equal(Hash(copy), exported.GetProperty("sha256").GetString());
        Assert.True((await cli.Ok("agent-check", copy)).GetProperty("verified").GetBoolean());
        // Appending one byte changes the copy's content, and the check then fails with exit 1.
        File.AppendAllText(copy, " ");
        Assert.Equal(1, (await cli.Run("agent-check", copy)).Code);
    }

    [Fact]
    public async Task McpListsToolsAndAnswersAStatusCall()
    {
        using var files = new TestFiles();
        var cli = new CliRunner(files);
        var pdf = files.Pdf("a.pdf", "Hello");
        // The roots list names the test folder, which holds the PDF that the status call reads.
        using var server = cli.Start("mcp", "--roots-json", Json.Encode(new[] { files.Root }));
        // Initialize, the initialized notification, a tool list and a status call are written as
        // one JSON message per line. The notification has no id and gets no reply.
        foreach (var message in new object[] {
            new { jsonrpc = "2.0", id = 1, method = "initialize", @params = new { protocolVersion = "2025-06-18", capabilities = new { }, clientInfo = new { name = "test", version = "1" } } },
            new { jsonrpc = "2.0", method = "notifications/initialized" },
            new { jsonrpc = "2.0", id = 2, method = "tools/list" },
            new { jsonrpc = "2.0", id = 3, method = "tools/call", @params = new { name = "jalriza_status", arguments = new { file = pdf } } } })
            server.StandardInput.WriteLine(Json.Encode(message));
        server.StandardInput.Flush();
        var replies = new Dictionary<int, JsonElement>();
        // Reads replies keyed by id until ids 1 to 3 have arrived. Each read waits at most two
        // minutes, and a null line at the end of output stops the loop.
        while (replies.Count < 3 && await server.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromMinutes(2)) is { } line)
        {
            var reply = JsonDocument.Parse(line).RootElement;
            replies[reply.GetProperty("id").GetInt32()] = reply.GetProperty("result");
        }
        server.StandardInput.Close();
        await server.WaitForExitAsync();
        Assert.Contains("jalriza_status", replies[2].GetProperty("tools").EnumerateArray().Select(t => t.GetProperty("name").GetString()));
        Assert.False(replies[3].GetProperty("isError").GetBoolean());
        Assert.Equal("awaiting_review", replies[3].GetProperty("structuredContent").GetProperty("status").GetString());
    }

    [Fact]
    public async Task StampIsPlacedIntoTheMarkupDraftExportedAndItsAnnotationHighlighted()
    {
        using var files = new TestFiles();
        var cli = new CliRunner(files);
        var pdf = files.Pdf("a.pdf", "Hello");
        File.WriteAllText(files.Path("stamp.json"), "{\"name\":\"OK\",\"stamp\":\"approved\",\"color\":[1,0,0],\"opacity\":1,\"width\":2,\"size\":[120,40]}");
        var library = await cli.Ok("stamp-library", "--action", "save", "--revision", "0", "--input", files.Path("stamp.json"));
        // Placing quotes markup draft revision 0 and library revision 1, puts the saved preset on
        // page 1 at x 300, y 400, and raises the draft revision to 1.
        var placed = await cli.Ok("stamp-library", "--action", "place", pdf, "--revision", "0", "--library-revision", "1",
            "--id", library.GetProperty("presets")[0].GetProperty("id").GetString()!, "--fingerprint", Hash(pdf), "--page", "1", "--x", "300", "--y", "400");
        Assert.Equal(1, placed.GetProperty("markupRevision").GetInt32());
        var draft = await cli.Ok("markup-draft", pdf);
        Assert.Equal("stamp", draft.GetProperty("items")[0].GetProperty("kind").GetString());
        var exported = await cli.Ok("markup-draft", pdf, "--action", "export", "--fingerprint", Hash(pdf), "--revision", "1");
        Assert.Equal(1, exported.GetProperty("added").GetInt32());
        var annotated = exported.GetProperty("path").GetString()!;
        // Id 0:0 is the first annotation of page 0 in /Annots order. Marking it quotes highlight
        // revision 0, which becomes 1 with one highlight.
        var marked = await cli.Ok("annotation-highlights", annotated, "--action", "mark", "--id", "0:0", "--revision", "0");
        Assert.Equal((1, 1), (marked.GetProperty("revision").GetInt32(), marked.GetProperty("highlights").GetInt32()));
    }

    [Fact]
    public async Task OutlineIsSavedAndExportedAsBookmarks()
    {
        using var files = new TestFiles();
        var cli = new CliRunner(files);
        var pdf = files.Pdf("a.pdf", "One", "Two");
        // The outline for the two-page PDF holds one item at page 1, which must come back
        // unchanged.
        File.WriteAllText(files.Path("outline.json"), Json.Encode(new DocumentOutline(Hash(pdf), 2, Items: [new(Guid.NewGuid().ToString(), "Part two", 1)])));
        Assert.Equal(1, (await cli.Ok("outline", pdf, "--action", "save", "--input", files.Path("outline.json"))).GetProperty("revision").GetInt32());
        var exported = await cli.Ok("outline", pdf, "--action", "export", "--output", files.Path("out.pdf"));
        // Embedded reads the bookmarks back from the exported file, not from the saved outline.
        var embedded = await cli.Ok("outline", exported.GetProperty("path").GetString()!, "--action", "embedded");
        var item = embedded.GetProperty("outline").GetProperty("items")[0];
        Assert.Equal(("Part two", 1), (item.GetProperty("title").GetString(), item.GetProperty("page").GetInt32()));
    }

    [Fact]
    public async Task PdfContentReplacesTextAndExportsTheEditedCopy()
    {
        using var files = new TestFiles();
        var cli = new CliRunner(files);
        var pdf = files.Pdf("a.pdf", "Hello World");
        var hash = Hash(pdf);
        // Inspect takes page 1 counted from 1, while the change below names page 0. Fingerprint
        // and current fingerprint are equal and the revision is 0, since nothing has been edited
        // yet.
        var inspected = await cli.Ok("pdf-content", pdf, "--action", "inspect", "--page", "1", "--fingerprint", hash, "--current", hash, "--revision", "0");
        var text = inspected.GetProperty("textObjects")[0].GetInt32();
        File.WriteAllText(files.Path("edit.json"), Json.Encode(new PdfContentChange("replace-text", 0, "Goodbye", TextObjects: [text])));
        var edited = (await cli.Ok("pdf-content", pdf, "--action", "edit", "--input", files.Path("edit.json"), "--fingerprint", hash, "--current", hash, "--revision", "0")).GetProperty("status");
        Assert.Equal([0], edited.GetProperty("changedPages").EnumerateArray().Select(p => p.GetInt32()));
        // Export quotes the current fingerprint returned by the edit, together with revision 1.
        await cli.Ok("pdf-content", pdf, "--action", "export", "--output", files.Path("out.pdf"), "--fingerprint", hash,
            "--current", edited.GetProperty("currentFingerprint").GetString()!, "--revision", "1");
        Assert.Equal("Goodbye", Text(files.Path("out.pdf"), 0));
        Assert.Equal("Hello World", Text(pdf, 0));
    }

    [Fact]
    public async Task PdfContentRefusesAReplacementTheEmbeddedFontCannotShow()
    {
        using var files = new TestFiles();
        var cli = new CliRunner(files);
        // LibreOffice embeds a subset holding only the characters the document uses.
        var pdf = await OfficeRenderer.Render(OfficeTests.Docx("陳大文", "王志明"), ".docx", files.Path("office"), default);
        var hash = Hash(pdf);
        string[] unchanged = ["--fingerprint", hash, "--current", hash, "--revision", "0"];
        var inspected = await cli.Ok(["pdf-content", pdf, "--action", "inspect", "--page", "1", .. unchanged]);
        var name = inspected.GetProperty("textObjects")[0].GetInt32();
        Task<CliResult> Edit(string replacement)
        {
            File.WriteAllText(files.Path("edit.json"), Json.Encode(new PdfContentChange("replace-text", 0, replacement, TextObjects: [name])));
            return cli.Run(["pdf-content", pdf, "--action", "edit", "--input", files.Path("edit.json"), "--include-private", .. unchanged]);
        }
        // The replacement uses characters that are missing from the embedded subset, so the edit
        // fails with exit 1 and a font message.
        var refused = await Edit("（已更正）");
        Assert.Equal(1, refused.Code);
        Assert.Contains("原字型可能缺少替換文字", refused.Error);
        // Nothing was delivered: revision 0 is still the current one, and a name the subset holds is accepted.
        var edited = await Edit("王志明");
        Assert.True(edited.Code == 0, edited.Error);
        var current = edited.Json.GetProperty("status").GetProperty("currentFingerprint").GetString()!;
        await cli.Ok(["pdf-content", pdf, "--action", "export", "--output", files.Path("out.pdf"), "--fingerprint", hash, "--current", current, "--revision", "1"]);
        // The replaced text now repeats the other name.
        Assert.Equal("王志明王志明", Text(files.Path("out.pdf"), 0));
    }

    [Fact]
    public async Task PdfContentInsertsAnImageAndDropsHiddenTextBeforeVisibleText()
    {
        using var files = new TestFiles();
        var cli = new CliRunner(files);
        // The invisible line sits between two visible ones, so removing it moves the last one's index.
        var pdf = files.PdfWith("p.pdf", "BT 3 Tr /F1 24 Tf 72 650 Td (hidden) Tj ET BT 0 Tr /F1 24 Tf 72 600 Td (shown) Tj ET", "Title");
        File.WriteAllBytes(files.Path("picture.png"), Imaging.Encode(Pdfium.Render(pdf, 0, 400), ".png"));
        // The image box is given in page fractions: it starts at the page centre and spans 0.2 of
        // the page each way.
        File.WriteAllText(files.Path("edit.json"), Json.Encode(new PdfContentChange("insert-image", 0, Bounds: new Box(0.5, 0.5, 0.2, 0.2), ImagePath: "picture.png")));
        var hash = Hash(pdf);
        var edited = await cli.Ok(["pdf-content", pdf, "--action", "edit", "--input", files.Path("edit.json"), "--include-private", "--fingerprint", hash, "--current", hash, "--revision", "0"]);
        var current = edited.GetProperty("status").GetProperty("currentFingerprint").GetString()!;
        await cli.Ok(["pdf-content", pdf, "--action", "export", "--output", files.Path("out.pdf"), "--fingerprint", hash, "--current", current, "--revision", "1"]);
        // The text drawn in render mode 3 is gone from the exported text layer, while the visible
        // line and the title remain.
        Assert.Equal("Titleshown", Text(files.Path("out.pdf"), 0));
    }

    [Fact]
    public async Task TablesAreSavedAsASessionExportedAndArchived()
    {
        using var files = new TestFiles();
        var cli = new CliRunner(files);
        string Cell(string text) => $"<w:tc><w:p><w:r><w:t>{text}</w:t></w:r></w:p></w:tc>";
        // The text closes the intro paragraph's run and paragraph, adds a two-by-two table and
        // opens a new paragraph for End, so the table sits between two paragraphs.
        File.WriteAllBytes(files.Path("t.docx"), OfficeTests.Docx($"Intro</w:t></w:r></w:p><w:tbl><w:tr>{Cell("Name")}{Cell("Phone")}</w:tr><w:tr>{Cell("Alice")}{Cell("0912")}</w:tr></w:tbl><w:p><w:r><w:t>End"));
        var inspected = await cli.Ok("tables", files.Path("t.docx"), "--save");
        var table = inspected.GetProperty("tables")[0];
        Assert.Equal((2, 2), (table.GetProperty("rows").GetInt32(), table.GetProperty("columns").GetInt32()));
        var id = inspected.GetProperty("session").GetProperty("id").GetString()!;
        Assert.Equal(id, (await cli.Ok("table-session", "list")).GetProperty("entries")[0].GetProperty("id").GetString());
        // Exporting quotes session revision 0, writes the original values to an xlsx file and
        // records the export in the archive.
        var exported = await cli.Ok("table-session", "export", "--id", id, "--revision", "0", "--mode", "original", "--include-private", "--output", files.Path("t.xlsx"));
        Assert.True(File.Exists(files.Path("t.xlsx")));
        var record = exported.GetProperty("archive").GetProperty("recordId").GetString()!;
        Assert.Equal(record, (await cli.Ok("archive", "list")).GetProperty("recorded")[0].GetProperty("id").GetString());
        // A moved copy is reported missing until it is relocated, and only to a file with the same content.
        File.Move(files.Path("t.xlsx"), files.Path("moved.xlsx"));
        Assert.Equal("missing", (await cli.Ok("archive", "check", "--id", record)).GetProperty("report").GetString());
        Assert.Equal(1, (await cli.Run("archive", "relocate", "--id", record, "--file", files.Path("t.docx"))).Code);
        Assert.Equal("available", (await cli.Ok("archive", "relocate", "--id", record, "--file", files.Path("moved.xlsx"))).GetProperty("report").GetString());
    }
}
