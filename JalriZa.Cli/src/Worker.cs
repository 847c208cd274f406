/*
 * Runs one worker request from standard input through a single operation and writes its result to
 * standard output as JSON. Run reads and strictly decodes the UTF-8 text, normalizes coordinates,
 * checks the request against the workspace when there is one, and holds an office preview
 * retention while Dispatch runs. Dispatch picks an engine call by the exact operation name and
 * passes it the request, the shared LocalStore and a WorkerClient for nested worker calls.
 * Progress reports go to the request's ProgressFile with a process-wide increasing sequence
 * number. Every exception is turned into the workerError envelope instead of a non-zero exit.
 */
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
    /// <summary>
    /// Process-wide counter stamped on each progress record. Interlocked.Increment keeps the
    /// numbers unique and increasing even when progress callbacks arrive from several threads, so a
    /// later write always carries a larger number than an earlier one.
    /// </summary>
    static long sequence;

    /// <summary>
    /// The prefix is handed on to the WorkerClient, which uses it with Environment.ProcessPath to
    /// start nested workers the same way this one was started. The method returns 0 whether the
    /// operation succeeded or failed.
    /// </summary>
    public static async Task<int> Run(string[] prefix)
    {
        // Assigned on exactly one of two paths: the encoded result inside try, or the error
        // envelope in catch. That is why a single write after the try block is always enough.
        string output;
        // Declared outside the try block and stays empty if reading or decoding fails before the
        // request's operation is known.
        var operation = "";
        try
        {
            // Holds the whole of standard input. The request is read to the end before any
            // decoding, so a partly written request never starts an operation.
            string text;
            // UTF8Encoding(false, true) makes invalid byte sequences throw instead of becoming
            // replacement characters. A malformed request therefore ends as a workerError, not as
            // silently altered paths or text. The using block disposes the reader and the stdin
            // stream once the text is read.
            using (var reader = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false, true)))
                text = await reader.ReadToEndAsync();
            // Only the normalized request is kept. Validation, cache retention and every Dispatch
            // arm all see coordinates after NormalizeCoordinates.
            var request = Json.Decode<WorkerRequest>(text).NormalizeCoordinates();
            operation = request.Operation;
            // One store instance serves the whole request. It is passed to validation, to the
            // preview retention, to Dispatch and to the nested WorkerClient, so they all agree on
            // the same data folders.
            var store = new LocalStore();
            // When the store has no workspace, this check is skipped entirely. When there is one,
            // a rejected request throws here, before any cache is retained or any operation runs.
            store.Workspace?.ValidateRequest(request, store);
            // The retention lasts while the operation runs and its result is encoded, and it is
            // released before the size check. CancellationToken.None means nothing inside this
            // process cancels an operation. The caps compare string.Length, which counts UTF-16
            // characters. For example, a 45,000,000-character result passes for office-page (cap
            // 60,000,000) but fails for any other operation (cap 40,000,000).
            using (OfficePreviewCache.RetainRequest(request, store))
                output = Json.Encode(await Dispatch(request, store,
                    new WorkerClient(Environment.ProcessPath!, prefix, store), CancellationToken.None));
            // The client kills a worker whose output passes these caps, so a larger result is
            // reported as an error instead.
            if (output.Length > (operation == "office-page" ? 60_000_000 : 40_000_000))
                throw new InvalidDataException("工作程序輸出過大。");
        }
        catch (Exception error) { output = Json.Encode(new { workerError = ProcessingErrors.Describe(error) }); }
        // Write rather than WriteLine, so the stream holds exactly the single JSON value with
        // nothing after it.
        Console.Out.Write(output);
        // Flushed before returning, so the whole value has been handed to the pipe before the
        // process exits.
        await Console.Out.FlushAsync();
        // The exit code carries no outcome. A caller tells failure from success only by a
        // workerError property in the JSON.
        return 0;
    }

    /// <summary>Writes a progress step to the request's ProgressFile, when the client asked for one.</summary>
    static void Progress(WorkerRequest request, string stage, long done, long total)
    {
        // With no ProgressFile this is a no-op, so operations can report progress unconditionally.
        // Each record carries the stage, the done and total counts, and the next sequence number.
        if (request.ProgressFile != null)
            LocalStore.Write(request.ProgressFile, new WorkerProgress(stage, done, total, Interlocked.Increment(ref sequence)));
    }

    /// <summary>
    /// Selects the operation by ordinal, case-sensitive comparison of r.Operation and returns the
    /// result boxed as object for Json.Encode. The local helpers below check a required request
    /// field only when an arm calls them. A missing field therefore fails only the operations that
    /// need it, with an InvalidDataException whose message becomes the workerError.
    /// </summary>
    static async Task<object?> Dispatch(WorkerRequest r, LocalStore store, WorkerClient worker, CancellationToken token)
    {
        // Requires exactly two comparison sources. Null, one or three entries all throw. Arms
        // index [0] and [1] on the returned array, so the length check is what keeps those indexes
        // in range.
        ComparisonSource[] Inputs() => r.ComparisonInputs is { Length: 2 } inputs ? inputs : throw new InvalidDataException("缺少比較來源。");
        // Arms that pass r.Output directly instead of calling Output(), such as export, draft and
        // markdown, let a null output path through to the callee.
        string Output() => r.Output ?? throw new InvalidDataException("缺少輸出路徑。");
        // The table session identifier, required by the table-session arms that act on an existing
        // session.
        string Id() => r.TableSessionId ?? throw new InvalidDataException("缺少表格工作識別。");
        // Unwraps the nullable TableRevision. Save, re-extract, restore and the export and preview
        // arms all need it alongside the session identifier.
        int Revision() => r.TableRevision ?? throw new InvalidDataException("缺少表格工作版本。");
        // Builds a fresh TableSessionStore on each call, over the shared store and the same
        // WorkerClient. Each table arm calls it once.
        TableSessionStore Tables() => new(store, worker);
        // Required by the design edit, write, preview and save arms. pdf-design-render passes
        // r.FormDesign unchecked, so a null design reaches it.
        PdfDesignChanges Design() => r.FormDesign ?? throw new InvalidDataException("請先加入或修改欄位。");
        // The job record is required where an arm calls Job(). Arms such as search-document,
        // office-layout and outline-scan pass r.Job directly and accept null.
        Job Job() => r.Job ?? throw new InvalidDataException("缺少工作紀錄。");
        // The arrangement revision that the arrangement export, resume, preview, copy and paste
        // arms and workspace-append must be given.
        int Arranged() => r.ArrangementRevision ?? throw new InvalidDataException("缺少有效的頁面安排修訂。");
        // Takes the first entry of Sources and ignores the rest. For example, ["a.pdf", "b.pdf"]
        // gives "a.pdf". The list pattern fails on both null and an empty array, so either one
        // throws.
        string Chosen() => r.Sources is [var first, ..] ? first : throw new InvalidDataException("請選擇還原來源。");
        // A new RecoveryIndex over the shared store each time it is called.
        RecoveryIndex Recovery() => new(store);
        // Adapts an integer callback of done and total to Progress with an empty stage, for engine
        // calls that report counts without stage names.
        void Report(int done, int total) => Progress(r, "", done, total);
        // Arms are tried top to bottom and the first match wins, so order matters. The exact
        // comparison names come before the comparison-session- prefix arm, which only catches
        // names not already matched. In the guarded arrangement arm, arrangement-export goes to
        // PageArrangementSession only when Pages is null; with Pages set it falls through to the
        // ExportPages arm. The slice skips "arrangement-" (12 characters), so
        // arrangement-create-work passes "create-work". Any name left unmatched reaches the final
        // arm and throws.
        return r.Operation switch
        {
            "info" or "inspect" => Documents.Info(r.Source, r.TextCoordinates) with { FilePath = r.Source },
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
            // Operations the desktop App sends.
            "job" => await AppWorkerOperations.StoredJob(store, r, token),
            "reset-redactions" => await AppWorkerOperations.ResetRedactions(store, r, token),
            "job-draft" => await OutputPreview.Draft(await AppWorkerOperations.StoredJob(store, r, token), Output(), token),
            "save" or "output-source-fingerprints" or "pdf-output-capability" or "pdf-output-session" or "pdf-review-display" or "progress-load"
                => await AppWorkerOperations.Describe(store, r, token),
            "identity-list" => IdentityList.Build(Job(), store),
            "preview-text" => OutputPreview.Text(Job(), r.Page),
            "preview-texts" => OutputPreview.Texts(Job(), r.Pages ?? []),
            "preview-image" => OutputPreview.Image(Job(), r.Page, r.MaxEdge),
            "text-unit-redaction-preview" => OutputPreview.Text(Job(), r.Page).Text,
            "render-set" => await AppWorkerOperations.RenderSet(store, r, token),
            "draft" => new ExportResult(await OutputPreview.Draft(Job(), r.Output, token)),
            "markdown" => new ExportResult(await Documents.Markdown(Job(), r.Output, token)),
            "raw-markdown" or "native-markdown" => new ExportResult(await OutputPreview.Markdown(r.Source, r.Output, r.Settings ?? store.LoadSettings(),
                token, r.Operation == "native-markdown", null, r.Pages)),
            "bundle-folder" => new ExportResult(await OutputPreview.BundleFolder(r.Source, Output(), token)),
            "merge" => await OriginalPDFAssemblyExport.Merge(r.Sources ?? [], Output(), token),
            "split" or "split-pair" => await OriginalPDFAssemblyExport.Split(r.Source, r.Pages ?? [], Output(), r.Operation == "split-pair", token),
            "images-to-pdf" => await OriginalPDFAssemblyExport.ImagesToPdf(r.Sources ?? [], Output(), token, Report),
            "image-assembly-preview" => Imaging.ReadForAssembly(r.Source, r.MaxEdge),
            "save-camera-photo" => Imaging.SaveCameraPhoto(r.Source, Output(), token),
            "compression-preview" => await AppWorkerOperations.CompressionPreview(Job(), r.Compression ?? throw new InvalidDataException("缺少壓縮設定。"), r.Page, token),
            "pdf-protect" => await PdfProtection.Save(r.Source, r.Protection ?? throw new InvalidDataException("缺少保護設定。"), token),
            "signature-art" => AppWorkerOperations.SignatureArt(r.Source, r.Artwork ?? throw new InvalidDataException("請選擇簽名方式。")),
            "search-document" => await DocumentSearch.Run(r.Source, r.Query ?? "", r.Job, token),
            "keyword-search" => await KeywordRedactionWorkflow.Search(store, Job(), r.Query ?? "", r.KeywordKind ?? "", token),
            "keyword-apply" => await KeywordRedactionWorkflow.Apply(store, Job(), r.Query ?? "", r.KeywordKind ?? "", r.KeywordSignature ?? "",
                (r.SelectedHits ?? []).ToHashSet(StringComparer.Ordinal), token),
            "office-selection-redact" or "office-selection-unredact" => await KeywordRedactionWorkflow.ApplySelection(store, Job(),
                r.CaseHit ?? throw new InvalidDataException("缺少選取範圍。"), r.KeywordKind ?? "", token, r.Operation == "office-selection-redact"),
            "locate-case-hit" => await new CaseSearchIndex(store).Locate(r.CaseHit ?? throw new InvalidDataException("缺少搜尋結果。"), token),
            "case-references" => await CaseReferenceWorker.Run(store, r, token),
            "agent-handoff-statuses" => AgentHandoff.StatusBatch(r.Sources ?? [], token),
            "document-reflow" => await DocumentReflow.Read(store, r.Source, token),
            "reflow-location-check" => await AppWorkerOperations.Done(DocumentReflow.ValidateLocation(store,
                r.CaseHit ?? throw new InvalidDataException("缺少閱讀位置。"), r.ReflowTarget, token)),
            "document-revision-read" => await DocumentRevision.Read(store, r.Source, r.Page, r.TextOffset ?? 0, r.TextLength,
                r.Revision?.Mode ?? throw new InvalidDataException("缺少改稿模式。"), r.Revision.TargetLanguage, token),
            "ooxml-change-summary" => AppWorkerOperations.OfficeChanges(Job()),
            "office-layout" => await OfficeRenderer.Preview(r.Source, r.Job, token, p => Progress(r, p.Stage, p.Completed, p.Total), r.RebuildIndex),
            "office-page" => OfficeRenderer.Page(r.Source, r.Page, r.Markers ?? []),
            "office-viewport" => Pdfium.RenderViewport(r.Source, r.Page, r.Viewport ?? throw new InvalidDataException("缺少顯示範圍。")),
            "office-locate" => await OfficeLocate.Run(r, token),
            "office-revision-select" => await OfficeRevisionWorker.Run(r, token),
            "office-import-relocate" => await OfficeReviewImport.Relocate(r.Source, Output(), token, store),
            "office-import-origins" => await OfficeReviewImport.Origins(store, r.Source, r.MaxEdge, token),
            "outline-read" => await PdfBookmarks.Read(r.Source, token),
            "outline-scan" => await PdfOutlineScan.Run(r.Source, r.Job, token),
            "outline-hierarchy" => await OutlineHierarchy.Run(r, token),
            "outline-export" => await OriginalBookmarkExport.Export(r.Source, r.Outline ?? throw new InvalidDataException("缺少目錄。"), Output(), r.Pages, store, token),
            "outline-exchange-export" => await AppWorkerOperations.OutlineExchange(r.Source, r.Outline ?? throw new InvalidDataException("缺少目錄。"), token),
            "recovery-list" => AppWorkerOperations.RecoveryList(Recovery(), r),
            "recovery-approval-snapshot" => Recovery().ApprovalSnapshot(r.Source, Chosen()),
            "recovery-approval-confirm" => AppWorkerOperations.Done(() => Recovery().ConfirmForAgent(r.Source,
                r.RestoreSelection ?? throw new InvalidDataException("缺少還原核對。"))),
            "recovery-approval-revoke" => AppWorkerOperations.Done(() => Recovery().RevokeAgentConfirmation(r.Source)),
            "recovery-restore" => await Recovery().RestoreDetailed(r.Source, Chosen(), r.Password, token, r.Output),
            "restore" => await Documents.RestoreDetailed(r.Source, Chosen(), r.Output, r.Password, r.Page == 1, token, store),
            "restore-project" => await Documents.RestoreProjectDetailed(r.Source, Chosen(), r.Output!, token, store),
            "publication-interrupted" => AppWorkerOperations.Interrupted(store),
            "publication-resume" => DocumentInitialization.Retry(store, DocumentInitialization.Inspect(store).Snapshot),
            "publication-work-dir" => store.Root,
            "pages" or "arrangement-show" => await PageArrangementSession.Run(r.Source, "show", token: token),
            "arrangement-save" or "arrangement-undo" or "arrangement-redo" or "arrangement-create-work" or "arrangement-export"
                when r.Operation != "arrangement-export" || r.Pages is null => await PageArrangementSession.Run(r.Source, r.Operation["arrangement-".Length..], r.Arrangement, r.ArrangementRevision, token,
                    p => Progress(r, p.Stage, p.Completed, p.Total)),
            "arrangement-export" or "arrangement-export-split" => await AppWorkerOperations.ExportPages(r, Arranged(), Output(),
                r.Operation == "arrangement-export-split", token, Report),
            "arrangement-resume" => await AppWorkerOperations.ResumeArrangement(r, Arranged(), token),
            "arrangement-preview" => await PageArrangementPreview.Render(r.Source, r.Page, Arranged(), r.MaxEdge, token, r.ArrangementRawPreview),
            "arrangement-copy" => await PDFPageTransfer.CopyArrangement(r.Source, (r.Pages ?? []).ToHashSet(), Arranged(),
                new PageTransferStore(store.Root), token, Report),
            "arrangement-paste" => await AppWorkerOperations.Paste(r, Arranged(), new PageTransferStore(store.Root), token),
            "workspace-append" => await PDFWorkspaceAppend.Run(r.Source, r.Sources ?? [], r.Arrangement?.Fingerprint ?? await LocalStore.Fingerprint(r.Source, token),
                Arranged(), r.ArrangementBefore, new PageTransferStore(store.Root), token),
            "arrangement-identity-options" => await CopiedIdentityWorkflow.Options(r.Source, r.Page, Arranged(), token),
            "arrangement-identity-apply" => await CopiedIdentityWorkflow.Apply(r.Source, r.Page, Arranged(),
                r.IdentityChange ?? throw new InvalidDataException("人物操作無效。"), token),
            "workspace-origins" => await new WorkspaceExportStore(store).Candidates(r.Source, token),
            "workspace-origin-resolve" => new WorkspaceOriginResolution(await new WorkspaceExportStore(store).Resolve(r.Source,
                r.WorkspaceRecordID ?? throw new InvalidDataException("缺少匯出紀錄。"), r.LocatedSource, token, r.WorkspaceOutputPage)
                ?? throw new InvalidDataException("找不到此頁的來源。")),
            "comparison-geometry" => await AppWorkerOperations.Geometry(r, token),
            "compare-identity-context" => await AppWorkerOperations.IdentityContext(Inputs(), token),
            "compare-text-context-left" or "compare-text-context-right" => await AppWorkerOperations.TextContext(store, r.Source, token),
            "table-session-restore" => (await Tables().RestoreExtraction(Id(), Revision(),
                r.TableExtractionId ?? throw new InvalidDataException("缺少表格辨識版本。"), token)).Session,
            "table-session-source" => await Tables().SourceLocations(Id(), Revision(), token),
            "pdf-toolbox-candidates" => AppWorkerOperations.ToolboxCandidates(r.Source, token),
            "pdf-design-list" or "pdf-design-read" => await PdfTextDesign.Inspect(r.Source, token),
            "pdf-design-edit" or "pdf-design-write" => await PdfTextDesign.Edit(r.Source, Design(), Output(), token),
            "pdf-design-preview" => await PdfTextDesign.Preview(r.Source, Design(), r.Page, r.MaxEdge, token),
            "pdf-design-save" => await PdfTextDesign.Save(r.Source, Design(), token),
            "pdf-design-render" => await AppWorkerOperations.DesignRender(r.Source, r.FormDesign, r.Page, r.MaxEdge, token),
            "pdf-form-field-remove" => await PdfTextDesign.RemoveField(r.Source, r.Query ?? throw new InvalidDataException("請選擇欄位。"), Output(), token),
            "pdf-form-read" => await Pdfium.InspectForm(r.Source, token),
            "pdf-form-load" => await AppWorkerOperations.FormState(r.Source, token),
            "pdf-form-save" => await Pdfium.FillForm(r.Source, r.FormChanges ?? throw new InvalidDataException("缺少表單內容。"), token),
            "pdf-form-write" => new ExportResult(await Pdfium.FillForm(r.Source, r.FormChanges ?? throw new InvalidDataException("缺少表單內容。"), token)),
            "pdf-flatten" => await AppWorkerOperations.Flatten(r.Source, r.Flatten ?? new(), r.Output, token),
            "pdf-signature-read" => new SignatureDocument(await LocalStore.Fingerprint(r.Source, token), Documents.Info(r.Source).Pages),
            "pdf-signature-save" => await AppWorkerOperations.SaveSignature(store, r.Source, r.Signature ?? throw new InvalidDataException("請先放置簽名。"), token),
            "pdf-png" or "pdf-page-preview" => Imaging.Encode(Documents.Render(r.Source, r.Page, r.MaxEdge), ".png"),
            "pdf-original-annotation-preview" => await AppWorkerOperations.AnnotationPreview(r.Source, r.Query ?? "", r.MaxEdge, token),
            "pdf-original-annotation-mark" or "pdf-original-annotation-unmark" or "pdf-original-annotation-text-unmark"
                => await AppWorkerOperations.Highlight(store, r.Source, r.Query ?? "", r.Operation == "pdf-original-annotation-mark", token),
            "revision-original-annotation-mark" or "visual-revision-mark"
                => await AppWorkerOperations.UnmarkDraft(store, r, token),
            "pdf-post-worker-jobs-detect" or "pdf-post-worker-jobs-invalidate" => await AppWorkerOperations.Highlights(store, r.Source, token),
            "save-pdf-markups" => new WorkerOutput((await PdfMarkupWriter.Save(r.Source, r.Markup ?? throw new InvalidDataException("缺少批註。"), token)).Path),
            "pdf-original-annotations-html" => await AppWorkerOperations.HighlightReport(store, r.Source, token),
            _ => throw new InvalidDataException("不支援的工作程序操作。")
        };
    }
}
