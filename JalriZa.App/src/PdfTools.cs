using System.Security.Cryptography;

namespace JalriZa.App;

/// <summary>
/// The worker process for helpers that run outside a window: the same executable MainWindow
/// starts, so the PDF work itself happens in the engine there.
/// </summary>
internal static class AppWorker
{
    public static WorkerClient Client { get; } = new(Path.Combine(AppContext.BaseDirectory, "worker", "JalriZa.Cli.exe"));
}

/// <summary>Fixes visible form fields and/or annotations into a flattened copy beside the source.</summary>
internal static class PdfFlattener
{
    public static PdfFlattenResult Save(string source, bool forms, bool annotations, CancellationToken token)
    {
        var options = new PdfFlattenOptions(forms, annotations);
        options.Validate();
        try
        {
            return AppWorker.Client.Request<PdfFlattenResult>(new WorkerRequest("pdf-flatten", source, Flatten: options), token,
                null, TimeSpan.FromMinutes(2)).GetAwaiter().GetResult();
        }
        catch (Exception error) when (error is FileNotFoundException or DirectoryNotFoundException or System.ComponentModel.Win32Exception && File.Exists(source))
        {
            throw new PdfFlatteningUnavailableException("平面化元件無法使用；請使用完整安裝的 JalriZa。");
        }
        catch (InvalidOperationException error)
        {
            throw new PdfFlatteningFailedException(error.Message, error);
        }
    }
}

/// <summary>Protects a PDF with an open password; editing and printing stay allowed.</summary>
internal static class PdfProtector
{
    public static string Protect(string path, string openPassword)
    {
        // The permissions are not restricted, so the owner password only has to differ from the
        // open password; a random one is used and not kept.
        var options = new PdfProtectionOptions("", openPassword, Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)), true, true);
        options.Validate();
        return AppWorker.Client.Request<string>(new WorkerRequest("pdf-protect", path, Protection: options)).GetAwaiter().GetResult();
    }
}

/// <summary>The password field of the protect command: a preset means an empty open password.</summary>
internal static class PdfPasswordBox
{
    public static bool TextPreset { get; set; }
    public static PdfPasswordText? TextContent { get; set; }
}

internal sealed record PdfPasswordText(string Value);

/// <summary>Page sizes of a PDF, in points.</summary>
internal sealed record PdfInspection(PdfPageDimensions[] PageSizes);

internal sealed record PdfPageDimensions(float Width, float Height);

internal static class PdfWorkflow
{
    /// <summary>Reads every page's size from the worker's page renders' page geometry.</summary>
    public static async Task<PdfInspection> Inspect(string path, CancellationToken token)
    {
        var info = await AppWorker.Client.Request<DocumentInfo>(new WorkerRequest("info", path), token);
        var sizes = new PdfPageDimensions[info.Pages];
        for (var page = 0; page < info.Pages; page++)
        {
            var raster = await AppWorker.Client.Request<Raster>(new WorkerRequest("render", path, page, MaxEdge: 16), token);
            sizes[page] = new((float)raster.PageWidth, (float)raster.PageHeight);
        }
        return new(sizes);
    }

    /// <summary>Writes the pages of the first PDF followed by those of the second to the output.</summary>
    public static Task Merge(string first, string second, string output, CancellationToken token) =>
        AppWorker.Client.Request<string>(new WorkerRequest("merge", "", 0, Output: output, Sources: [first, second]), token);
}

/// <summary>Batch redaction of several PDFs into one output.</summary>
internal static class DocumentRunner
{
    /// <summary>
    /// Opens and analyses each PDF with the saved settings, then exports a copy of it beside the
    /// chosen output. The engine's export rasterises every page, so covered text never survives;
    /// <paramref name="remove"/> names the copies as text-removed rather than masked.
    /// </summary>
    public static async Task RunBulkText(string output, string[] files, bool remove, CancellationToken token)
    {
        var store = new LocalStore();
        var workflow = new Workflow(store, AppWorker.Client);
        var folder = Path.GetDirectoryName(output)!;
        foreach (var file in files)
        {
            token.ThrowIfCancellationRequested();
            var job = await workflow.Open(file, token);
            await workflow.Analyze(job, AnalysisSelection.Pages(job, AnalysisScope.All), token: token);
            var target = Path.Combine(folder, Path.GetFileNameWithoutExtension(file) + (remove ? "_去識別化" : "_遮黑") + ".pdf");
            await AppWorker.Client.Request<object>(new WorkerRequest("export", file, Job: store.Load(job.Fingerprint) ?? job, Output: target), token);
        }
    }
}
