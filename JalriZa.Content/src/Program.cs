/*
 * Runs one request per process and ties its lifetime to the parent. It requires no arguments and
 * macOS, watches the parent process, holds the scratch lease, and points the data directories at
 * JALRIZA_CONTENT_ROOT. It then reads one JSON request from standard input, dispatches on its
 * "operation" property, and writes one JSON result to standard output. The exit code is 0 on
 * success, 1 with a JSON error body, 2 for a wrong invocation, and 75 when the parent is gone. Any
 * operation not matched by the office branches falls through to a pdf-content WorkerRequest, which
 * has a tighter size limit. The lease stays held until Main returns.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using JalriZa.Core;
using JalriZa.Engine;

internal static class NativeParent
{
    [DllImport("libSystem.B.dylib")] internal static extern int getppid();
}

internal class Program
{
    private static async Task<int> Main(string[] args)
    {
        if (args.Length != 0 || !OperatingSystem.IsMacOS()) return 2;
        try
        {
            var parent = NativeParent.getppid();
            // A parent id of 1 or less means the original parent has already exited and this
            // process was reparented.
            if (parent <= 1) return 75;
            var parentProcess = Process.GetProcessById(parent);
            // The background thread ends the process with 75 as soon as the parent exits. Errors
            // from waiting are swallowed so the exit still happens. IsBackground keeps the thread
            // from holding the process open.
            new Thread(() => { try { parentProcess.WaitForExit(); } catch { } Environment.Exit(75); })
            { IsBackground = true, Name = "Content parent lifetime" }.Start();
            using var scratchLease = ContentScratchLease.Acquire();
            // The parent is checked again after the lease is taken, so a parent that died during
            // acquisition also ends with 75.
            if (NativeParent.getppid() != parent) return 75;
            var root = Environment.GetEnvironmentVariable("JALRIZA_CONTENT_ROOT") ?? throw new IOException("缺少內容草稿目錄。");
            if (!Path.IsPathFullyQualified(root)) throw new IOException("內容草稿目錄無效。");
            // For the rest of this process, both data-directory variables point at the content
            // root and the case-root variable is removed.
            Environment.SetEnvironmentVariable("JALRIZA_DATA_DIR", root);
            Environment.SetEnvironmentVariable("JALRIZA_SHARED_DATA_DIR", root);
            Environment.SetEnvironmentVariable("JALRIZA_CASE_ROOT", null);
            // The PDF library must sit beside the executable. Its path is published through
            // JALRIZA_PDFIUM.
            var pdfium = Path.Combine(AppContext.BaseDirectory, "libpdfium.dylib");
            if (!File.Exists(pdfium)) throw new IOException("缺少PDF內容元件，請使用完整App。");
            Environment.SetEnvironmentVariable("JALRIZA_PDFIUM", pdfium);
            using var input = Console.OpenStandardInput();
            using var data = new MemoryStream();
            var buffer = new byte[8192];
            int count;
            while ((count = await input.ReadAsync(buffer)) > 0)
            {
                // The whole of standard input is capped at 32 MiB, checked before each write. For
                // example, with 100 bytes of room left, a full 8192-byte read throws.
                if (data.Length + count > 32L * 1024 * 1024) throw new InvalidDataException("內容操作過大。");
                data.Write(buffer, 0, count);
            }
            // The decoder is created with throw-on-invalid, so malformed UTF-8 raises an exception
            // instead of being replaced.
            var text = new UTF8Encoding(false, true).GetString(data.ToArray());
            using (var envelope = System.Text.Json.JsonDocument.Parse(text))
            {
                // A missing "operation" property or a non-object root throws. The outer catch
                // turns that into an error response.
                var operation = envelope.RootElement.GetProperty("operation").GetString();
                if (operation is "office-document-plan" or "office-document-isolated-page" or "office-document-compose")
                {
                    var requestRoot = envelope.RootElement;
                    // The object cast gives the switch arms, which return different types, a
                    // common type.
                    var office = requestRoot.GetProperty("operation").GetString() switch
                    {
                        "office-document-plan" => (object)PowerPointDocumentPreview.Plan(requestRoot.GetProperty("source").GetBytesFromBase64()),
                        "office-document-isolated-page" => PlanIsolatedPage(requestRoot),
                        _ => ComposeDocument(requestRoot)
                    };
                    Console.Write(Json.Encode(office));
                    return 0;
                }
                var operationOnly = envelope.RootElement.GetProperty("operation").GetString();
                if (operationOnly is "office-hybrid-slide-plan" or "office-hybrid-slide-layer" or "office-hybrid-slide-resolve" or "office-hybrid-slide-complete")
                {
                    var requestRoot = envelope.RootElement;
                    var hybridOperation = requestRoot.GetProperty("operation").GetString();
                    var source = requestRoot.GetProperty("source").GetBytesFromBase64();
                    var slideIndex = requestRoot.GetProperty("slideIndex").GetInt32();
                    // Each hybrid operation rebuilds the plan from source and slideIndex. Nothing
                    // carries over between calls, so the caller resends those inputs every time.
                    var plan = PowerPointHybridSlidePlan.Prepare(source, slideIndex);
                    object result = hybridOperation switch
                    {
                        "office-hybrid-slide-plan" => PowerPointHybridSlidePreview.Describe(plan),
                        "office-hybrid-slide-layer" => PowerPointHybridSlidePreview.PrepareLayer(plan, requestRoot.GetProperty("index").GetInt32()),
                        "office-hybrid-slide-resolve" => PowerPointHybridSlidePreview.ResolveLayer(plan, requestRoot.GetProperty("index").GetInt32(), requestRoot.GetProperty("originalPDF").GetBytesFromBase64(), OptionalBytes(requestRoot, "paragraphPDF"), OptionalBytes(requestRoot, "cellPDF")),
                        _ => await PowerPointHybridSlidePreview.Complete(plan, JsonSerializer.Deserialize<OfficeHybridResolvedLayer[]>(requestRoot.GetProperty("layers"), Json.Options) ?? throw PowerPointTableGeometry.Invalid())
                    };
                    Console.Write(Json.Encode(result));
                    return 0;
                }
                var boundOperation = envelope.RootElement.GetProperty("operation").GetString();
                if (boundOperation is "office-measured-table-preview" or "office-bound-table-preview")
                {
                    var requestRoot = envelope.RootElement;
                    // The final argument is true only for "office-bound-table-preview", so one
                    // Compose call serves both operations.
                    var result = OfficeMeasuredTablePreview.Compose(requestRoot.GetProperty("source").GetBytesFromBase64(), requestRoot.GetProperty("slideIndex").GetInt32(), requestRoot.GetProperty("objectID").GetUInt32(), requestRoot.GetProperty("originalPDF").GetBytesFromBase64(), requestRoot.GetProperty("cellPDF").GetBytesFromBase64(), requestRoot.GetProperty("paragraphPDF").GetBytesFromBase64(), CancellationToken.None, requestRoot.GetProperty("operation").GetString() == "office-bound-table-preview");
                    Console.Write(Json.Encode(result));
                    return 0;
                }
                if (envelope.RootElement.GetProperty("operation").GetString() == "office-table-baseline")
                {
                    var requestRoot = envelope.RootElement;
                    var payload = requestRoot.GetProperty("data").GetBytesFromBase64();
                    var slideIndex = requestRoot.GetProperty("slideIndex").GetInt32();
                    var objectID = requestRoot.GetProperty("objectID").GetUInt32();
                    var result = PowerPointTableBaseline.Prepare(payload, slideIndex, objectID);
                    Console.Write(Json.Encode(result));
                    return 0;
                }
                if (envelope.RootElement.GetProperty("operation").GetString() == "office-cell-proof")
                {
                    var requestRoot = envelope.RootElement;
                    var layer = JsonSerializer.Deserialize<PowerPointIsolatedPreview>(requestRoot.GetProperty("layer"), Json.Options) ?? throw PowerPointTableGeometry.Invalid();
                    Console.Write(Json.Encode(PowerPointCellProof.Prepare(layer)));
                    return 0;
                }
                if (envelope.RootElement.GetProperty("operation").GetString() == "office-cell-bind")
                {
                    var requestRoot = envelope.RootElement;
                    var layer = JsonSerializer.Deserialize<PowerPointIsolatedPreview>(requestRoot.GetProperty("layer"), Json.Options) ?? throw PowerPointTableGeometry.Invalid();
                    var proof = JsonSerializer.Deserialize<PowerPointCellProofData>(requestRoot.GetProperty("proof"), Json.Options) ?? throw PowerPointTableGeometry.Invalid();
                    var result = OfficeCellBinding.Bind(layer, proof, requestRoot.GetProperty("originalPDF").GetBytesFromBase64(), requestRoot.GetProperty("markedPDF").GetBytesFromBase64());
                    Console.Write(Json.Encode(result));
                    return 0;
                }
                if (envelope.RootElement.GetProperty("operation").GetString() == "office-table-geometry")
                {
                    var requestRoot = envelope.RootElement;
                    var layer = JsonSerializer.Deserialize<PowerPointIsolatedPreview>(requestRoot.GetProperty("layer"), Json.Options) ?? throw new InvalidDataException("缺少簡報圖層。");
                    Console.Write(Json.Encode(PowerPointTableGeometry.Read(layer)));
                    return 0;
                }
                if (envelope.RootElement.GetProperty("operation").GetString() == "office-paragraph-proof")
                {
                    var requestRoot = envelope.RootElement;
                    var layer = JsonSerializer.Deserialize<PowerPointIsolatedPreview>(requestRoot.GetProperty("layer"), Json.Options) ?? throw PowerPointParagraphProof.Invalid();
                    Console.Write(Json.Encode(PowerPointParagraphProof.Prepare(layer)));
                    return 0;
                }
                if (envelope.RootElement.GetProperty("operation").GetString() == "office-paragraph-bind")
                {
                    var requestRoot = envelope.RootElement;
                    var proof = JsonSerializer.Deserialize<PowerPointParagraphProofData>(requestRoot.GetProperty("proof"), Json.Options) ?? throw PowerPointParagraphProof.Invalid();
                    // A JSON null fingerprint becomes an empty string. A missing property still
                    // throws.
                    var fingerprint = requestRoot.GetProperty("layerFingerprint").GetString() ?? "";
                    var result = OfficeParagraphBinding.Bind(proof, fingerprint, requestRoot.GetProperty("originalPDF").GetBytesFromBase64(), requestRoot.GetProperty("markedPDF").GetBytesFromBase64());
                    Console.Write(Json.Encode(result));
                    return 0;
                }
                if (envelope.RootElement.GetProperty("operation").GetString() == "office-page-visibility")
                {
                    var requestRoot = envelope.RootElement;
                    var hasData = requestRoot.TryGetProperty("data", out var encoded);
                    // With "data" present, the payload is one page, read as pages 1 and page 0.
                    // Without it, the PDF comes from the scratch lease and the caller supplies
                    // "pages" and "page".
                    var payload = hasData ? encoded.GetBytesFromBase64() : scratchLease.ReadOfficePreview();
                    var fingerprint = requestRoot.GetProperty("fingerprint").GetString() ?? "";
                    var pages = hasData ? 1 : requestRoot.GetProperty("pages").GetInt32();
                    var page = hasData ? 0 : requestRoot.GetProperty("page").GetInt32();
                    Console.Write(Json.Encode(Pdfium.ReadOfficePageVisibility(payload, fingerprint, pages, page)));
                    return 0;
                }
                if (envelope.RootElement.GetProperty("operation").GetString() == "office-preview-visibility")
                {
                    var requestRoot = envelope.RootElement;
                    var payload = requestRoot.GetProperty("data").GetBytesFromBase64();
                    var fingerprint = requestRoot.GetProperty("fingerprint").GetString() ?? "";
                    Console.Write(Json.Encode(Pdfium.ReadOfficePreviewVisibility(payload, fingerprint)));
                    return 0;
                }
                if (envelope.RootElement.GetProperty("operation").GetString() == "office-preview-text-blocks")
                {
                    var requestRoot = envelope.RootElement;
                    var payload = requestRoot.GetProperty("data").GetBytesFromBase64();
                    var fingerprint = requestRoot.GetProperty("fingerprint").GetString() ?? "";
                    // includePaint defaults to false when the property is absent.
                    var includePaint = requestRoot.TryGetProperty("includePaint", out var paint) && paint.GetBoolean();
                    Console.Write(Json.Encode(Pdfium.ReadOfficePreviewTextBlocks(payload, fingerprint, CancellationToken.None, includePaint)));
                    return 0;
                }
                if (envelope.RootElement.GetProperty("operation").GetString() == "office-preview-compose")
                {
                    var requestRoot = envelope.RootElement;
                    var composition = JsonSerializer.Deserialize<OfficePreviewComposition>(requestRoot.GetProperty("composition"), Json.Options) ?? throw new InvalidDataException("缺少Office預覽圖層。");
                    Console.Write(Json.Encode(Pdfium.ComposeOfficePreview(composition)));
                    return 0;
                }
            }
            // Every office branch above has already returned, so this 1 MiB limit applies only to
            // the fallback path. For example, a 2 MiB request with an unknown operation is
            // rejected here, although the office branches accept up to 32 MiB.
            if (data.Length > 1024L * 1024) throw new InvalidDataException("內容操作過大。");
            var request = Json.Decode<WorkerRequest>(text);
            // Only "pdf-content" without a progress file is accepted on this path.
            if (request.Operation != "pdf-content" || request.ProgressFile is not null) throw new InvalidDataException("不支援的內容操作。");
            var store = new LocalStore(root, null, root, null);
            Console.Write(Json.Encode<object>(await PdfContentWorker.Run(store, request, CancellationToken.None, false, false)));
            return 0;
        }
        catch (Exception error)
        {
            // Every exception caught here becomes a JSON error and exit code 1. An exit started by
            // the parent watcher thread skips this.
            Console.Write(Json.Encode(new { error = ProcessingErrors.Describe(error) }));
            return 1;
        }
    }

    private static byte[]? OptionalBytes(System.Text.Json.JsonElement root, string name)
    {
        // Returns null when the property is absent or is JSON null. Any other value must be valid
        // base64.
        if (!root.TryGetProperty(name, out var value) || value.ValueKind == System.Text.Json.JsonValueKind.Null) return null;
        return value.GetBytesFromBase64();
    }

    private static object PlanIsolatedPage(System.Text.Json.JsonElement root)
    {
        var source = root.GetProperty("source").GetBytesFromBase64();
        var plan = PowerPointDocumentPreview.Plan(source);
        var index = root.GetProperty("index").GetInt32();
        // The plan is recomputed from source, and the index must name an existing page whose Mode
        // is "isolated" before that page is rendered.
        if (index < 0 || index >= plan.Pages.Length || plan.Pages[index].Mode != "isolated") throw OfficePreviewComposition.Invalid();
        var data = PowerPointDocumentPreview.IsolatedPage(source, index);
        // The rendered bytes are returned together with Recovery.Hash of those same bytes.
        return new OfficeDocumentPDF(data, Recovery.Hash(data), 1);
    }

    private static OfficePreviewCompositionResult ComposeDocument(System.Text.Json.JsonElement root)
    {
        var snapshots = JsonSerializer.Deserialize<OfficeDocumentPDF[]>(root.GetProperty("snapshots"), Json.Options) ?? throw OfficePreviewComposition.Invalid();
        var selections = JsonSerializer.Deserialize<OfficeDocumentPageReference[]>(root.GetProperty("selections"), Json.Options) ?? throw OfficePreviewComposition.Invalid();
        var data = Pdfium.AssembleOfficeDocument(snapshots, selections, root.GetProperty("width").GetDouble(), root.GetProperty("height").GetDouble());
        // The reported count is the number of selections, paired with the assembled bytes and
        // their hash.
        return new OfficePreviewCompositionResult(1, data, Recovery.Hash(data), selections.Length);
    }
}
