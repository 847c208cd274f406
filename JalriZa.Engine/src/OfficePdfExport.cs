/*
 * Exports a redacted Office document as a PDF. It first checks the job against the local store,
 * the source hash, the license and the page numbering, then builds replacement edits, renders the
 * edited document in a scratch folder and has SearchablePdf write the output. Just before the
 * output is finalized, a callback confirms that the job, the case bundle signature and the export
 * proof are unchanged since the start, and it can register batch publishing. Words separately
 * splits Pdfium printed-text lines into word boxes.
 */
namespace JalriZa.Engine;

using System.IO;
using JalriZa.Core;

public static class OfficePdfExport
{
    /// <summary>
    /// Renders the complete redacted Office document to a normal PDF.
    /// </summary>
    public static async Task<ExportResult> Convert(
        Job job,
        CancellationToken token,
        BatchPublication? publication = null)
    {
        if (!OfficeRenderer.Supports(job.Source))
            throw new InvalidDataException("請開啟已辨識的 Office 文件再另存 PDF。");
        var store = new LocalStore();
        store.RequireCurrent(job);
        job.ValidateExport(false, store);
        if (!OutputPageSelection.CanExportLocally(job, store))
            throw new InvalidDataException("請先辨識文件，再另存 PDF。");
        var projects = new Projects(store);
        // The signature and proof are captured before the long render, so the later callback can
        // detect changes made while awaiting.
        var caseSignature = CaseSignature();
        var proof = ExportProof.Capture(job, store);
        token.ThrowIfCancellationRequested();
        var source = Documents.ReadTextBytes(job.Source);
        // The bytes read now must hash to the job's fingerprint, so edits computed from them match
        // the reviewed document.
        if (Recovery.Hash(source) != job.Fingerprint)
            throw new IOException("來源文件已變更，請重新開啟。");
        var document = Documents.ReadText(
            source, job.Source, TextCoordinateContext.For(job));
        new Licensing(store).Require(document.Info);
        // Pages must be numbered exactly 0 to n-1 and match the document's unit count.
        if (job.Pages.Count != document.Units.Count ||
            !job.Pages.Select(p => p.Number).SequenceEqual(
                Enumerable.Range(0, document.Units.Count)))
            throw new InvalidDataException("文件與遮蔽紀錄的範圍不符。");
        var reviewed = job with
        {
            ReversibleOutput = false
        };
        var plan = new ReplacementPlan(reviewed, store);
        // Only when the job belongs to a project are enabled "name" masks given plan replacements;
        // all other masks pass through unchanged.
        if (job.ProjectId != null)
            reviewed = reviewed with
            {
                Pages = reviewed.Pages.Select(page => page with
                {
                    Masks = page.Masks.Select(mask => !mask.Enabled || mask.Kind != "name"
                        ? mask : mask with { Replacement = plan.For(mask, false) }).ToList()
                }).ToList()
            };
        var edits = OutputPreview.OfficeChanges(document, reviewed, plan);
        string output = Documents.OutputName(job.Source, "_去識別化", ".pdf", null);
        // Each export gets a fresh GUID-named folder, under JALRIZA_JOB_TEMP when that variable is
        // set, otherwise beside the output.
        string scratch = Path.Combine(
            Environment.GetEnvironmentVariable("JALRIZA_JOB_TEMP") ??
                Path.GetDirectoryName(output)!,
            "office-pdf-" + Guid.NewGuid().ToString("N"));
        // The finally block deletes the scratch folder whether rendering and writing succeed or
        // throw.
        try
        {
            var rendered = await OfficeDocumentRenderer.Render(
                document.Write(edits), Path.GetExtension(job.Source), scratch, token,
                null, null, false, document.ExtractionVersion);
            await SearchablePdf.FromSanitizedOffice(
                rendered.Path, document.Info, output, async () =>
                {
                    await LocalStore.ValidateSource(job, token);
                    store.RequireCurrent(job);
                    if (CaseSignature() != caseSignature ||
                        ExportProof.Capture(job, store) != proof)
                        throw new IOException("人工決定或案件人物已變更，請重新匯出。");
                    if (publication != null)
                    {
                        // The batch publication must belong to the job's current project before
                        // publishing begins.
                        if (job.ProjectId != publication.Project.ToString())
                            throw new IOException("文件所屬案件已變更。");
                        new BatchQueueStore(Path.Combine(
                                store.Root, "BatchQueues"))
                            .BeginPublishing(publication, job.Fingerprint, "pdf");
                    }
                }, token);
            return new(output, null, null, proof, null);
        }
        finally { if (Directory.Exists(scratch)) Directory.Delete(scratch, true); }
        // Throws when the project holding this fingerprint differs from the job's ProjectId,
        // including when exactly one of them is absent. It returns null for a document that
        // belongs to no project, and SingleOrDefault throws if several projects hold the document.
        string? CaseSignature()
        {
            var bundle = projects.Snapshot()
                .SingleOrDefault(project => project.Documents.Contains(job.Fingerprint));
            if (bundle?.Id != job.ProjectId)
                throw new IOException("文件所屬案件已變更，請重新開啟。");
            return bundle is null ? null : Projects.BundleSignature(bundle);
        }
    }

    /// <summary>
    /// Builds words for one page; IDs run "p{page}-w0", "w1" and onward across every line of the
    /// page.
    /// </summary>
    internal static List<TextLine> Words(string layout, int page, Raster raster)
    {
        var text = Pdfium.PrintedText(layout, page);
        var words = new List<TextLine>();
        foreach (var line in text)
        {
            var run = new List<Glyph>();
            void Finish()
            {
                if (run.Count == 0) return;
                // The word text spans from the first glyph's start to the end of the last glyph.
                int start = run[0].Start, end = run[^1].Start + run[^1].Length;
                words.Add(new(
                    $"p{page}-w{words.Count}", line.Text[start..end],
                    Box.Union(run.Select(g => g.Bounds)), [],
                    false, 0));
                run.Clear();
            }
            foreach (var glyph in line.Glyphs)
            {
                // A whitespace glyph ends the current word and is never part of one.
                if (char.IsWhiteSpace(line.Text, glyph.Start)) { Finish(); continue; }
                if (run.Count > 0)
                {
                    var previous = run[^1].Bounds;
                    var gap = glyph.Bounds.X - previous.X - previous.Width;
                    // A word breaks when text offsets are not contiguous, the glyph moves left,
                    // the glyphs do not overlap vertically, or the scaled gap exceeds .55 of the
                    // taller glyph's scaled height. For example, height .01 on a 1000-unit page
                    // gives a limit of 5.5, so a gap of .006 across a 1000-unit width (6) splits
                    // the word.
                    if (run[^1].Start + run[^1].Length != glyph.Start ||
                        glyph.Bounds.X < previous.X ||
                        glyph.Bounds.Y >= previous.Y + previous.Height ||
                        previous.Y >= glyph.Bounds.Y + glyph.Bounds.Height ||
                        gap * raster.PageWidth > Math.Max(previous.Height,
                            glyph.Bounds.Height) * raster.PageHeight * .55)
                        Finish();
                }
                run.Add(glyph);
            }
            // Flushes the last run so a word at the end of a line is kept.
            Finish();
        }
        return words;
    }
}
