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
            // A parent id of 1 or less means the worker was already orphaned at start, so it exits
            // without doing any work.
            if (parent <= 1) return 75;
            var parentProcess = Process.GetProcessById(parent);
            // If the parent exits, this background thread ends the worker with 75 even while a
            // request is still running.
            new Thread(() => { try { parentProcess.WaitForExit(); } catch { } Environment.Exit(75); })
            { IsBackground = true, Name = "Content parent lifetime" }.Start();
            using var scratchLease = ContentScratchLease.Acquire();
            // This second check catches a parent that exited between the first check and the lease
            // being taken, before the watcher thread was watching it.
            if (NativeParent.getppid() != parent) return 75;
            var root = Environment.GetEnvironmentVariable("JALRIZA_CONTENT_ROOT") ?? throw new IOException("缺少內容草稿目錄。");
            if (!Path.IsPathFullyQualified(root)) throw new IOException("內容草稿目錄無效。");
            // Both data folders are pointed at the scratch root and the case root is cleared, so
            // engine code reading these variables stays inside the scratch area.
            Environment.SetEnvironmentVariable("JALRIZA_DATA_DIR", root);
            Environment.SetEnvironmentVariable("JALRIZA_SHARED_DATA_DIR", root);
            Environment.SetEnvironmentVariable("JALRIZA_CASE_ROOT", null);
            var pdfium = Path.Combine(AppContext.BaseDirectory, "libpdfium.dylib");
            if (!File.Exists(pdfium)) throw new IOException("缺少PDF內容元件，請使用完整App。");
            Environment.SetEnvironmentVariable("JALRIZA_PDFIUM", pdfium);
            using var input = Console.OpenStandardInput();
            using var data = new MemoryStream();
            var buffer = new byte[8192];
            int count;
            while ((count = await input.ReadAsync(buffer)) > 0)
            {
                // Input is capped at 32 MiB while it is being read, so an oversized request fails
                // before it is fully buffered.
                if (data.Length + count > 32L * 1024 * 1024) throw new InvalidDataException("內容操作過大。");
                data.Write(buffer, 0, count);
            }
            // Decoding is strict and a byte-order mark is not added, so invalid UTF-8 throws here
            // instead of being replaced silently.
            var text = new UTF8Encoding(false, true).GetString(data.ToArray());
            // Each branch below writes exactly one JSON result to standard output and returns 0.
            // Any operation not handled here falls through to the generic pdf-content path after
            // the envelope is disposed.
            using (var envelope = System.Text.Json.JsonDocument.Parse(text))
            {
                var operation = envelope.RootElement.GetProperty("operation").GetString();
                if (operation is "office-document-plan" or "office-document-isolated-page" or "office-document-compose")
                {
                    var root2 = envelope.RootElement;
                    var office = root2.GetProperty("operation").GetString() switch
                    {
                        "office-document-plan" => (object)PowerPointDocumentPreview.Plan(root2.GetProperty("source").GetBytesFromBase64()),
                        "office-document-isolated-page" => PlanIsolatedPage(root2),
                        _ => ComposeDocument(root2)
                    };
                    Console.Write(Json.Encode(office));
                    return 0;
                }
                var operationOnly = envelope.RootElement.GetProperty("operation").GetString();
                if (operationOnly is "office-hybrid-slide-plan" or "office-hybrid-slide-layer" or "office-hybrid-slide-resolve" or "office-hybrid-slide-complete")
                {
                    var root2 = envelope.RootElement;
                    var hybridOperation = root2.GetProperty("operation").GetString();
                    var source = root2.GetProperty("source").GetBytesFromBase64();
                    var slideIndex = root2.GetProperty("slideIndex").GetInt32();
                    // The slide plan is prepared before the operation is dispatched, so an invalid
                    // source or slide index fails for all four hybrid operations.
                    var plan = PowerPointHybridSlidePlan.Prepare(source, slideIndex);
                    object result = hybridOperation switch
                    {
                        "office-hybrid-slide-plan" => PowerPointHybridSlidePreview.Describe(plan),
                        "office-hybrid-slide-layer" => PowerPointHybridSlidePreview.PrepareLayer(plan, root2.GetProperty("index").GetInt32()),
                        "office-hybrid-slide-resolve" => PowerPointHybridSlidePreview.ResolveLayer(plan, root2.GetProperty("index").GetInt32(), root2.GetProperty("originalPDF").GetBytesFromBase64(), OptionalBytes(root2, "paragraphPDF"), OptionalBytes(root2, "cellPDF")),
                        _ => await PowerPointHybridSlidePreview.Complete(plan, JsonSerializer.Deserialize<OfficeHybridResolvedLayer[]>(root2.GetProperty("layers"), Json.Options) ?? throw PowerPointTableGeometry.Invalid())
                    };
                    Console.Write(Json.Encode(result));
                    return 0;
                }
                var boundOperation = envelope.RootElement.GetProperty("operation").GetString();
                if (boundOperation is "office-measured-table-preview" or "office-bound-table-preview")
                {
                    var root2 = envelope.RootElement;
                    // The same composer serves both operations; the final flag is true only for
                    // the bound variant.
                    var result = OfficeMeasuredTablePreview.Compose(root2.GetProperty("source").GetBytesFromBase64(), root2.GetProperty("slideIndex").GetInt32(), root2.GetProperty("objectID").GetUInt32(), root2.GetProperty("originalPDF").GetBytesFromBase64(), root2.GetProperty("cellPDF").GetBytesFromBase64(), root2.GetProperty("paragraphPDF").GetBytesFromBase64(), CancellationToken.None, root2.GetProperty("operation").GetString() == "office-bound-table-preview");
                    Console.Write(Json.Encode(result));
                    return 0;
                }
                if (envelope.RootElement.GetProperty("operation").GetString() == "office-table-baseline")
                {
                    var root2 = envelope.RootElement;
                    var data2 = root2.GetProperty("data").GetBytesFromBase64();
                    var slideIndex = root2.GetProperty("slideIndex").GetInt32();
                    var objectID = root2.GetProperty("objectID").GetUInt32();
                    var result = PowerPointTableBaseline.Prepare(data2, slideIndex, objectID);
                    Console.Write(Json.Encode(result));
                    return 0;
                }
                if (envelope.RootElement.GetProperty("operation").GetString() == "office-cell-proof")
                {
                    var root2 = envelope.RootElement;
                    var layer = JsonSerializer.Deserialize<PowerPointIsolatedPreview>(root2.GetProperty("layer"), Json.Options) ?? throw PowerPointTableGeometry.Invalid();
                    Console.Write(Json.Encode(PowerPointCellProof.Prepare(layer)));
                    return 0;
                }
                if (envelope.RootElement.GetProperty("operation").GetString() == "office-cell-bind")
                {
                    var root2 = envelope.RootElement;
                    var layer = JsonSerializer.Deserialize<PowerPointIsolatedPreview>(root2.GetProperty("layer"), Json.Options) ?? throw PowerPointTableGeometry.Invalid();
                    var proof = JsonSerializer.Deserialize<PowerPointCellProofData>(root2.GetProperty("proof"), Json.Options) ?? throw PowerPointTableGeometry.Invalid();
                    var result = OfficeCellBinding.Bind(layer, proof, root2.GetProperty("originalPDF").GetBytesFromBase64(), root2.GetProperty("markedPDF").GetBytesFromBase64());
                    Console.Write(Json.Encode(result));
                    return 0;
                }
                if (envelope.RootElement.GetProperty("operation").GetString() == "office-table-geometry")
                {
                    var root2 = envelope.RootElement;
                    var layer = JsonSerializer.Deserialize<PowerPointIsolatedPreview>(root2.GetProperty("layer"), Json.Options) ?? throw new InvalidDataException("缺少簡報圖層。");
                    Console.Write(Json.Encode(PowerPointTableGeometry.Read(layer)));
                    return 0;
                }
                if (envelope.RootElement.GetProperty("operation").GetString() == "office-paragraph-proof")
                {
                    var root2 = envelope.RootElement;
                    var layer = JsonSerializer.Deserialize<PowerPointIsolatedPreview>(root2.GetProperty("layer"), Json.Options) ?? throw PowerPointParagraphProof.Invalid();
                    Console.Write(Json.Encode(PowerPointParagraphProof.Prepare(layer)));
                    return 0;
                }
                if (envelope.RootElement.GetProperty("operation").GetString() == "office-paragraph-bind")
                {
                    var root2 = envelope.RootElement;
                    var proof = JsonSerializer.Deserialize<PowerPointParagraphProofData>(root2.GetProperty("proof"), Json.Options) ?? throw PowerPointParagraphProof.Invalid();
                    var fingerprint = root2.GetProperty("layerFingerprint").GetString() ?? "";
                    var result = OfficeParagraphBinding.Bind(proof, fingerprint, root2.GetProperty("originalPDF").GetBytesFromBase64(), root2.GetProperty("markedPDF").GetBytesFromBase64());
                    Console.Write(Json.Encode(result));
                    return 0;
                }
                if (envelope.RootElement.GetProperty("operation").GetString() == "office-page-visibility")
                {
                    var root2 = envelope.RootElement;
                    // When the request carries its own data it is treated as a single page at
                    // index 0. Otherwise the PDF comes from the leased work directory, and the
                    // caller must name the page count and the page.
                    var status = root2.TryGetProperty("data", out var encoded);
                    var data2 = status ? encoded.GetBytesFromBase64() : scratchLease.ReadOfficePreview();
                    var fingerprint = root2.GetProperty("fingerprint").GetString() ?? "";
                    var pages = status ? 1 : root2.GetProperty("pages").GetInt32();
                    var page = status ? 0 : root2.GetProperty("page").GetInt32();
                    Console.Write(Json.Encode(Pdfium.ReadOfficePageVisibility(data2, fingerprint, pages, page)));
                    return 0;
                }
                if (envelope.RootElement.GetProperty("operation").GetString() == "office-preview-visibility")
                {
                    var root2 = envelope.RootElement;
                    var data2 = root2.GetProperty("data").GetBytesFromBase64();
                    var fingerprint = root2.GetProperty("fingerprint").GetString() ?? "";
                    Console.Write(Json.Encode(Pdfium.ReadOfficePreviewVisibility(data2, fingerprint)));
                    return 0;
                }
                if (envelope.RootElement.GetProperty("operation").GetString() == "office-preview-text-blocks")
                {
                    var root2 = envelope.RootElement;
                    var data2 = root2.GetProperty("data").GetBytesFromBase64();
                    var fingerprint = root2.GetProperty("fingerprint").GetString() ?? "";
                    // A missing includePaint means false; a value that is present must be a JSON
                    // boolean.
                    var includePaint = root2.TryGetProperty("includePaint", out var paint) && paint.GetBoolean();
                    Console.Write(Json.Encode(Pdfium.ReadOfficePreviewTextBlocks(data2, fingerprint, CancellationToken.None, includePaint)));
                    return 0;
                }
                if (envelope.RootElement.GetProperty("operation").GetString() == "office-preview-compose")
                {
                    var root2 = envelope.RootElement;
                    var composition = JsonSerializer.Deserialize<OfficePreviewComposition>(root2.GetProperty("composition"), Json.Options) ?? throw new InvalidDataException("缺少Office預覽圖層。");
                    Console.Write(Json.Encode(Pdfium.ComposeOfficePreview(composition)));
                    return 0;
                }
            }
            // Only 1 MiB is allowed on this path, which is less than the 32 MiB limit for the
            // office operations above.
            if (data.Length > 1024L * 1024) throw new InvalidDataException("內容操作過大。");
            var request = Json.Decode<WorkerRequest>(text);
            // A progress file is refused, so this worker writes only to standard output.
            if (request.Operation != "pdf-content" || request.ProgressFile is not null) throw new InvalidDataException("不支援的內容操作。");
            var store = new LocalStore(root, null, root, null);
            Console.Write(Json.Encode<object>(await PdfContentWorker.Run(store, request, CancellationToken.None, false, false)));
            return 0;
        }
        catch (Exception error)
        {
            Console.Write(Json.Encode(new { error = ProcessingErrors.Describe(error) }));
            return 1;
        }
    }

    private static byte[]? OptionalBytes(System.Text.Json.JsonElement root, string name)
    {
        // A missing property and an explicit JSON null are both read as absent.
        if (!root.TryGetProperty(name, out var value) || value.ValueKind == System.Text.Json.JsonValueKind.Null) return null;
        return value.GetBytesFromBase64();
    }

    private static object PlanIsolatedPage(System.Text.Json.JsonElement root)
    {
        var source = root.GetProperty("source").GetBytesFromBase64();
        var plan = PowerPointDocumentPreview.Plan(source);
        var index = root.GetProperty("index").GetInt32();
        // Only a page the plan marks "isolated" can be rendered alone. An out-of-range index is
        // refused before any rendering.
        if (index < 0 || index >= plan.Pages.Length || plan.Pages[index].Mode != "isolated") throw OfficePreviewComposition.Invalid();
        var data = PowerPointDocumentPreview.IsolatedPage(source, index);
        // The isolated page is returned with its hash and a page count of 1.
        return new OfficeDocumentPDF(data, Recovery.Hash(data), 1);
    }

    private static OfficePreviewCompositionResult ComposeDocument(System.Text.Json.JsonElement root)
    {
        var snapshots = JsonSerializer.Deserialize<OfficeDocumentPDF[]>(root.GetProperty("snapshots"), Json.Options) ?? throw OfficePreviewComposition.Invalid();
        var selections = JsonSerializer.Deserialize<OfficeDocumentPageReference[]>(root.GetProperty("selections"), Json.Options) ?? throw OfficePreviewComposition.Invalid();
        var data = Pdfium.AssembleOfficeDocument(snapshots, selections, root.GetProperty("width").GetDouble(), root.GetProperty("height").GetDouble());
        // The page count in the result equals the number of selections.
        return new OfficePreviewCompositionResult(1, data, Recovery.Hash(data), selections.Length);
    }
}
