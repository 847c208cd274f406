using System.Text;
using JalriZa.Core;
using JalriZa.Engine;

/// <summary>
/// "worker" mode: reads one WorkerRequest from stdin to the end, runs its operation and prints
/// exactly one JSON value. Failures print {"workerError": message} and still exit 0, because
/// WorkerClient reads the envelope only after a clean exit. The data folders come from the
/// JALRIZA_* variables the client sets, through new LocalStore().
/// </summary>
internal static class Worker
{
    static long sequence;

    public static async Task<int> Run(string[] prefix)
    {
        string output;
        var operation = "";
        try
        {
            string text;
            using (var reader = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false, true)))
                text = await reader.ReadToEndAsync();
            var request = Json.Decode<WorkerRequest>(text).NormalizeCoordinates();
            operation = request.Operation;
            var store = new LocalStore();
            store.Workspace?.ValidateRequest(request, store);
            using (OfficePreviewCache.RetainRequest(request, store))
                output = Json.Encode(await Dispatch(request, store,
                    new WorkerClient(Environment.ProcessPath!, prefix, store), CancellationToken.None));
            // The client kills a worker whose output passes these caps, so a larger result is
            // reported as an error instead.
            if (output.Length > (operation == "office-page" ? 60_000_000 : 40_000_000))
                throw new InvalidDataException("工作程序輸出過大。");
        }
        catch (Exception error) { output = Json.Encode(new { workerError = ProcessingErrors.Describe(error) }); }
        Console.Out.Write(output);
        await Console.Out.FlushAsync();
        return 0;
    }

    /// <summary>Writes a progress step to the request's ProgressFile, when the client asked for one.</summary>
    static void Progress(WorkerRequest request, string stage, long done, long total)
    {
        if (request.ProgressFile != null)
            LocalStore.Write(request.ProgressFile, new WorkerProgress(stage, done, total, Interlocked.Increment(ref sequence)));
    }

    static async Task<object?> Dispatch(WorkerRequest r, LocalStore store, WorkerClient worker, CancellationToken token)
    {
        ComparisonSource[] Inputs() => r.ComparisonInputs is { Length: 2 } inputs ? inputs : throw new InvalidDataException("缺少比較來源。");
        string Output() => r.Output ?? throw new InvalidDataException("缺少輸出路徑。");
        string Id() => r.TableSessionId ?? throw new InvalidDataException("缺少表格工作識別。");
        int Revision() => r.TableRevision ?? throw new InvalidDataException("缺少表格工作版本。");
        TableSessionStore Tables() => new(store, worker);
        Job Job() => r.Job ?? throw new InvalidDataException("缺少工作紀錄。");
        return r.Operation switch
        {
            "info" => Documents.Info(r.Source, r.TextCoordinates),
            "text" or "text-units" => Documents.LoadText(r.Source, r.TextCoordinates).Units,
            "render" => r.Viewport is { } viewport ? Pdfium.RenderViewport(r.Source, r.Page, viewport) : Documents.Render(r.Source, r.Page, r.MaxEdge),
            "analyze" => await WorkerOperations.Analyze(r, token),
            "ocr-image" or "ocr-word-page" => SearchablePdfWorker.Recognize(r),
            "export" => await Documents.Export(Job(), r.Output, r.Password, token, r.RecoveryOutput, null, r.Numbering, r.Markings, r.Compression, r.PreviewProof),
            "office-to-pdf" => await OfficePdfExport.Convert(Job(), token, r.BatchPublication),
            "office-import-existing" => new OfficeReviewImportLookup((await OfficeReviewImport.ExistingWorkingCopy(r.Source, token))!),
            "office-import-pdf" => await OfficeReviewImport.Convert(r.Source, null, token, (done, total) => Progress(r, "", done, total)),
            "searchable-pdf" => await SearchablePdfWorker.Run(r, worker, token),
            "workspace-searchable-extract" or "workspace-searchable-split" => await SearchableWorkspaceWorker.Run(r, worker, token),
            "workspace-extract" or "workspace-split" => await PDFWorkspaceExport.Worker(r, token),
            "workspace-extract-work" or "workspace-split-work" => await AssembledDocumentWorkflow.Worker(r, token),
            "arrangement-analyze" => await CopiedPageAnalysisWorkflow.Run(r, worker, token),
            "pdf-to-epub" or "pdf-to-excel" or "pdf-to-html" or "pdf-to-pptx" or "pdf-to-pptx-text" or "pdf-to-word"
                => await PdfOfficeTranscript.Convert(r, worker, token),
            "save-scanner-page" => Imaging.SaveScannerPage(r.Source, Output(), token),
            "index-case" => await new CaseSearchIndex(store).Refresh(r.Source, r.RebuildIndex, token, (done, total) => Progress(r, "", done, total)),
            "search-case" => await new CaseSearchIndex(store).Search(r.Source, r.Query ?? "", token, 1000, (done, total) => Progress(r, "", done, total)),
            "semantic-search-case" => await CaseSemanticSearchRuntime.Run(r, token),
            "comparison-prepare" => await WorkerOperations.PrepareComparison(r, token),
            "comparison-text" => await PdfComparison.Compare(Inputs()[0].Pdf, Inputs()[1].Pdf, token),
            "comparison-visual" => await PdfVisualComparison.Compare(Inputs()[0].Pdf, Inputs()[1].Pdf, token, r.MaxEdge,
                progress: p => Progress(r, p.Stage, p.Completed, p.Total)),
            "comparison-pair" => await PdfVisualComparison.ComparePair(Inputs()[0].Pdf, Inputs()[1].Pdf,
                r.VisualPair ?? throw new InvalidDataException("缺少配對頁面。"), token),
            _ when r.Operation.StartsWith("comparison-session-", StringComparison.Ordinal) => await ComparisonSessionWorker.Run(store, r, token),
            "document-assist" => await DocumentAssistance.Run(r, token),
            "document-revise" => await DocumentRevision.Run(r, token),
            "document-revise-all" => await RevisionBatchWorker.Run(r, token),
            "document-revision-batches" => await RevisionBatchWorker.Read(r, token),
            "document-revision-draft" => await RevisionDraftSession.Run(store, r.Source, r.Page,
                r.WritingDraft ?? throw new InvalidDataException("缺少改稿草稿操作。"), token),
            "pdf-content" => await PdfContentWorker.Run(store, r, token),
            "pdf-annotations" => await WorkerOperations.Annotations(r.Source, token),
            // The source fingerprint travels in PreviewProof, the field the App's positional calls use.
            "pdf-markup-layout" => await PdfMarkupPreview.Layout(r.Source, r.PreviewProof ?? "", token),
            "pdf-markup-page" => await PdfMarkupPreview.Read(r.Source, r.Page, r.PreviewProof ?? "", r.Markup, r.MaxEdge, token),
            "pdf-markup" => await PdfMarkupWriter.Save(r.Source, r.Markup ?? throw new InvalidDataException("缺少批註。"), token),
            "pdf-markup-preview" => await PdfMarkupWriter.Preview(r.Source, r.Markup ?? throw new InvalidDataException("缺少批註。"), Output(), token),
            "pdf-native-table" => await NativePdfTableProcess.Execute(r, token),
            "pdf-table-candidates" => PdfTableCandidates.Execute(r, token),
            "pdf-table-preview" => PdfTablePreview.Execute(r, token),
            "tables-inspect" or "tables-export-original" => await TableExtractionWorkflow.Dispatch(r, token, worker),
            "table-session-list" => await WorkerOperations.TableSessions(store, worker, token),
            "table-session-read" => await Tables().Read(Id(), token),
            "table-session-resume" => await Tables().Resume(Id(), token),
            "table-session-open" => await Tables().Open(r.Sources ?? [r.Source], token, null, p => Progress(r, p.Stage, p.Completed, p.Total), r.PdfPicks),
            "table-session-save" => await Tables().Save(r.TableSession ?? throw new InvalidDataException("缺少表格工作。"), Revision(), token),
            "table-session-reextract" => await Tables().Reextract(Id(), Revision(), token, p => Progress(r, p.Stage, p.Completed, p.Total)),
            "table-session-restore-version" => await Tables().RestoreExtraction(Id(), Revision(),
                r.TableExtractionId ?? throw new InvalidDataException("缺少表格辨識版本。"), token),
            "table-session-export" => await Tables().ExportOriginal(Id(), Revision(), Output(), token, Environment.GetEnvironmentVariable("JALRIZA_JOB_TEMP")),
            "table-session-preview-reversible" or "table-session-preview-permanent"
                => await Tables().PreviewReviewed(Id(), Revision(), r.Operation.EndsWith("reversible", StringComparison.Ordinal), token),
            "table-session-export-reversible" or "table-session-export-permanent"
                => await Tables().ExportReviewed(Id(), Revision(), r.Operation.EndsWith("reversible", StringComparison.Ordinal),
                    r.PreviewProof ?? throw new InvalidDataException("請先預覽匯出結果。"), Output(), token),
            _ => throw new InvalidDataException("不支援的工作程序操作。")
        };
    }
}
