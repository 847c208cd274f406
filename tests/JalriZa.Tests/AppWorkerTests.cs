/*
 * Drives the worker through WorkerClient.Request with the operation names and request shapes the
 * desktop App sends. Each test makes its own files and store through Open, so tests share nothing.
 * Within a test, fingerprints, revisions, ids and output paths from one reply are passed into the
 * next request. Most results are checked through a second request or by reading the files that
 * were written.
 */
using JalriZa.Core;
using Xunit;

namespace JalriZa.Tests;

/// <summary>The worker answering the desktop App's operations, sent as the App builds its requests.</summary>
public class AppWorkerTests
{
    /// <summary>
    /// Settings are written into a new store before the client is made: the local model is off, OCR
    /// models come from the installed directory, nothing is downloaded, and OCR mode auto reads a
    /// PDF's text layer when it has one.
    /// </summary>
    static (LocalStore Store, WorkerClient Worker) Open(TestFiles files)
    {
        var store = new LocalStore(files.Path("store"));
        store.SaveSettings(new Settings(UseQwen: false, ModelDirectory: RuntimeTests.ModelDirectory, AutoDownload: false, OcrMode: "auto"));
        return (store, new(CliRunner.Dotnet, [CliRunner.Dll], store));
    }

    [Fact]
    public async Task JobRecordIsReadDescribedListedAndReset()
    {
        using var files = new TestFiles();
        var (store, worker) = Open(files);
        var pdf = files.Pdf("a.pdf", "Write to alice@example.com");
        var workflow = new Workflow(store, worker);
        var opened = await workflow.Open(pdf);
        // Only page 0 is analyzed. With the model off, the single email address is found by the
        // pattern rules, and the mask count of 1 below relies on that.
        await workflow.Analyze(opened, [0]);
        var job = await worker.Request<Job>(new("job", pdf, Job: opened));
        Assert.Equal((opened.Revision, 1), (job.Revision, job.Pages[0].Masks.Count));
        Assert.Contains(await worker.Request<IdentityListRow[]>(new("identity-list", pdf, 0, null, null, job, 1600)), row => row.Original == "alice@example.com");
        var described = await worker.Request<JobResult>(new("progress-load", pdf, 0, Job: job));
        // The described output fingerprint must equal that of the unchanged source PDF, with one
        // page in the document and one page counted as completed.
        Assert.Equal((await LocalStore.Fingerprint(pdf), 1, 1L), (described.OutputFingerprint, described.Info.Pages, described.CompletedProgress!.Completed));
        var reset = await worker.Request<Job>(new("reset-redactions", pdf));
        Assert.Empty(reset.Pages[0].Masks);
        Assert.False((await worker.Request<InterruptedWork>(new("publication-interrupted", "", 0))).CanResume);
    }

    [Fact]
    public async Task ArrangedPagesAreSavedCopiedAndPastedIntoAnotherDocument()
    {
        using var files = new TestFiles();
        var (_, worker) = Open(files);
        var a = files.Pdf("a.pdf", "One", "Two");
        var b = files.Pdf("b.pdf", "Three");
        // The arrangement starts at revision 0. Each save must quote the revision it replaces, and
        // the save below raises it to 1.
        var state = await worker.Request<PageArrangementState>(new("pages", a));
        var saved = await worker.Request<PageArrangementState>(new("arrangement-save", a,
            Arrangement: PageArrangementEditing.Rotate(state.Plan, new HashSet<int> { 1 }, 90), ArrangementRevision: state.Revision));
        Assert.Equal((1, 90), (saved.Revision, saved.Plan.Pages[1].ClockwiseDegrees));
        // Copying quotes the saved revision and puts page index 1, the rotated page, into a
        // bundle.
        var bundle = await worker.Request<PageTransferBundle>(new("arrangement-copy", a, ArrangementRevision: saved.Revision, Pages: [1]));
        var target = await worker.Request<PageArrangementState>(new("arrangement-resume", b, TransferBundle: bundle, ArrangementRevision: 0));
        // The paste quotes the plan and revision that resuming on the target returned, and answers
        // with the pasted source pages.
        var pasted = await worker.Request<int[]>(new("arrangement-paste", b, ArrangementBefore: null, TransferBundle: bundle, Arrangement: target.Plan, ArrangementRevision: target.Revision));
        var after = await worker.Request<PageArrangementState>(new("pages", b));
        // The target now holds its own page 0 followed by the single pasted page.
        Assert.Equal([0, pasted.Single()], after.Plan.Pages.Select(p => p.SourcePage));
        // At MaxEdge 400 the preview's longer side is exactly 400 pixels, whatever the page
        // orientation.
        var raster = await worker.Request<Raster>(new("arrangement-preview", b, pasted[0], MaxEdge: 400, ArrangementRevision: after.Revision));
        Assert.Equal(400, Math.Max(raster.Width, raster.Height));
    }

    [Fact]
    public async Task OriginalPdfsAreMergedSplitRenderedAndGivenAnOutlineDraft()
    {
        using var files = new TestFiles();
        var (_, worker) = Open(files);
        var a = files.Pdf("a.pdf", "One", "Two");
        var b = files.Pdf("b.pdf", "Three");
        // Merge reads its inputs from the list argument and leaves Source empty. Two pages from a
        // and one from b give three.
        var merged = await worker.Request<JalriZa.Engine.ExportResult>(new("merge", "", 0, null, files.Path("merged.pdf"), null, 1600, [a, b]));
        var split = await worker.Request<JalriZa.Engine.ExportResult>(new("split", merged.Path, Pages: [2], Output: files.Path("split.pdf")));
        var rendered = await worker.Request<RenderedPageResult>(new("render-set", merged.Path, 0, Pages: [0, 2], MaxEdge: 720));
        Assert.Equal((3, 1), ((await worker.Request<DocumentInfo>(new("info", merged.Path))).Pages, (await worker.Request<DocumentInfo>(new("info", split.Path))).Pages));
        Assert.All(rendered.Pages, page => Assert.True(new FileInfo(page.File).Length > 0));
        var outline = new DocumentOutline(await LocalStore.Fingerprint(a), 2, Items: [new(Guid.NewGuid().ToString(), "Part two", 1)]);
        var draft = await worker.Request<OutlineReply>(new WorkerRequest("outline-exchange-export", a, Outline: outline));
        Assert.Equal("Part two", Json.Decode<DocumentOutline>(File.ReadAllText(draft.Path)).Entries.Single().Title);
    }

    [Fact]
    public async Task OriginalAnnotationIsMarkedAndReported()
    {
        using var files = new TestFiles();
        var (_, worker) = Open(files);
        var pdf = files.Pdf("a.pdf", "Hello");
        var note = new PdfMarkupItem(Guid.NewGuid().ToString("D"), 0, "note", [100, 600, 124, 624], [1, 1, 0], 1, 1, Contents: "Check the date");
        // The markup is tied to the source fingerprint and written into a new copy, which the
        // later requests read.
        var annotated = (await worker.Request<PdfMarkupResult>(new("pdf-markup", pdf, Markup: new(await LocalStore.Fingerprint(pdf), [note])))).Path;
        var index = await worker.Request<PdfAnnotationIndex>(new WorkerRequest("pdf-annotations", annotated));
        // The first indexed item is the note just added. Its Id is the key that the mark and
        // preview requests take as Query.
        await worker.Request<PdfAnnotationHighlights>(new WorkerRequest("pdf-original-annotation-mark", annotated, index.Items[0].Page, Query: index.Items[0].Id));
        var report = await worker.Request<PdfOriginalFiles>(new WorkerRequest("pdf-original-annotations-html", annotated));
        Assert.Equal(1, report.Report.Count);
        Assert.Contains("Check the date", File.ReadAllText(report.Report.Path));
        // The preview bytes must start with 0x89 and P, the start of the PNG signature.
        Assert.Equal([0x89, (byte)'P'], (await worker.Request<byte[]>(new WorkerRequest("pdf-original-annotation-preview", annotated, Query: index.Items[0].Id)))[..2]);
    }

    [Fact]
    public async Task DesignedFieldIsLoadedRemovedAndFlattened()
    {
        using var files = new TestFiles();
        var (_, worker) = Open(files);
        var pdf = files.Pdf("a.pdf", "Name:");
        var field = new PdfDesignField(0, null!, new Box(.3, .1, .3, .04), "name", "Alice", "", false);
        var design = await worker.Request<PdfDesignInfo>(new WorkerRequest("pdf-design-edit", pdf, Output: files.Path("form.pdf"), MaxEdge: 620,
            FormDesign: new(await LocalStore.Fingerprint(pdf), [field])));
        Assert.Equal("name", design.Fields.Single().Name);
        var form = await worker.Request<PdfFormState>(new WorkerRequest("pdf-form-load", files.Path("form.pdf")));
        Assert.Equal(("name", "Alice"), (form.Fields.Single().Name, form.Fields.Single().Value));
        // Flattening counts one form, and the design read of the flattened copy finds no fields
        // left.
        var flattened = await worker.Request<PdfFlattenResult>(new WorkerRequest("pdf-flatten", files.Path("form.pdf"), Flatten: new PdfFlattenOptions(true, false)));
        Assert.Equal(1, flattened.Report.Forms);
        Assert.Empty((await worker.Request<PdfDesignInfo>(new WorkerRequest("pdf-design-read", flattened.Path, MaxEdge: 1600))).Fields);
        // Removal works on the unflattened form.pdf, selects the field by its name and writes a
        // new copy.
        var removed = await worker.Request<PdfDesignInfo>(new WorkerRequest("pdf-form-field-remove", files.Path("form.pdf"), Output: files.Path("removed.pdf"), Query: "name"));
        Assert.Empty(removed.Fields);
    }

    [Fact]
    public async Task TypedSignatureIsDrawnIntoASignedCopy()
    {
        using var files = new TestFiles();
        var (store, worker) = Open(files);
        var pdf = files.Pdf("a.pdf", "Agreement");
        var document = await worker.Request<SignatureDocument>(new WorkerRequest("pdf-signature-read", pdf));
        var png = await worker.Request<byte[]>(new("signature-art", pdf, MaxEdge: 1600, Artwork: new SignatureInput("typed", "Alice")));
        // The App places the box as page fractions from the top-left.
        var box = new Box(0.6, 0.85, 0.25, 0.06);
        // The signed copy is written under the store's SignedOriginals folder, not beside the
        // source.
        var signed = await worker.Request<string>(new("pdf-signature-save", pdf, Signature: new(document.Fingerprint, 0, box, png)));
        Assert.StartsWith(Path.Combine(store.Root, "SignedOriginals"), signed);
        // Counts pixels whose first BGRA byte, blue, is below 128, either inside or outside the
        // box. Pixel i lies in column i % Width and row i / Width, and the box is scaled to
        // pixels. On a page 300 pixels wide, X 0.6 and width 0.25 cover columns 180 to 254.
        int Ink(Raster page, bool inside) => Enumerable.Range(0, page.Width * page.Height).Count(i =>
            page.Bgra[i * 4] < 128 && (i % page.Width >= box.X * page.Width && i % page.Width < (box.X + box.Width) * page.Width &&
            i / page.Width >= box.Y * page.Height && i / page.Width < (box.Y + box.Height) * page.Height) == inside);
        var before = await worker.Request<Raster>(new("render", pdf, 0, MaxEdge: 400));
        var after = await worker.Request<Raster>(new("render", signed, 0, MaxEdge: 400));
        Assert.True(Ink(after, true) > 0 && Ink(before, true) == 0, "the signature is drawn inside its box");
        // Outside the box the dark-pixel count must not change, so signing altered nothing else
        // that this count measures.
        Assert.Equal(Ink(before, false), Ink(after, false));
    }

    [Fact]
    public async Task PreparedSidesAreCheckedForIdentityAndMeasured()
    {
        using var files = new TestFiles();
        var (_, worker) = Open(files);
        var pdf = files.Pdf("a.pdf", "Same text");
        // The workspace must already exist, since each side's snapshot file is copied into it.
        var workspace = Directory.CreateDirectory(files.Path("compare")).FullName;
        // The same PDF is prepared twice, giving two sides with separate snapshot files.
        ComparisonSource[] sides = [await worker.Request<ComparisonSource>(new("comparison-prepare", pdf, Output: workspace, MaxEdge: 1600)),
            await worker.Request<ComparisonSource>(new("comparison-prepare", pdf, Output: workspace, MaxEdge: 1600))];
        var identity = await worker.Request<PdfIdentityCertificate>(new WorkerRequest("compare-identity-context", pdf, 0, ComparisonInputs: sides));
        Assert.True(identity.Equal && identity.SourceSegmentsIdentical && identity.LocalOnly);
        var geometry = await worker.Request<ComparisonPageGeometry>(new WorkerRequest("comparison-geometry", pdf, 0, ComparisonInputs: [sides[0]]));
        Assert.NotNull(geometry);
    }
}
