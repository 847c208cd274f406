using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using JalriZa.Core;
using Xunit;

namespace JalriZa.Tests;

public record CliResult(int Code, string Out, string Error)
{
    public JsonElement Json => JsonDocument.Parse(Out).RootElement;
}

/// <summary>
/// Runs the built CLI (JalriZa.Cli.dll in the test output) under dotnet, on its own store whose
/// settings point at the installed OCR models and the llama-completion stand-in.
/// </summary>
public sealed class CliRunner
{
    public static string Dll => Path.Combine(AppContext.BaseDirectory, "JalriZa.Cli.dll");
    public static string Dotnet => Path.GetFileNameWithoutExtension(Environment.ProcessPath) == "dotnet" ? Environment.ProcessPath! : "dotnet";
    /// <summary>The repository: above the test output, or above this source file when the output lies elsewhere.</summary>
    public static string Repo { get; } = Up(AppContext.BaseDirectory) ?? Up(Source())!;
    static string? Up(string? folder) => folder is null || File.Exists(Path.Combine(folder, "JalriZa.sln")) ? folder : Up(Path.GetDirectoryName(folder));
    static string Source([CallerFilePath] string path = "") => path;

    public string Store { get; }

    public CliRunner(TestFiles files, string ocrMode = "auto")
    {
        Store = Directory.CreateDirectory(files.Path("store")).FullName;
        new LocalStore(Store).SaveSettings(new Settings(ModelDirectory: RuntimeTests.ModelDirectory,
            QwenModel: Path.Combine(Repo, "stubs", "qwen-stub.gguf"), LlamaExecutable: Path.Combine(Repo, "stubs", "llama-completion"),
            AutoDownload: false, AutoTier: false, OcrMode: ocrMode));
    }

    public Process Start(params string[] args)
    {
        var info = new ProcessStartInfo(Dotnet) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8, StandardInputEncoding = new UTF8Encoding(false) };
        info.ArgumentList.Add(Dll);
        foreach (var arg in args) info.ArgumentList.Add(arg);
        info.Environment["JALRIZA_DATA_DIR"] = Store;
        return Process.Start(info)!;
    }

    public async Task<CliResult> Run(params string[] args)
    {
        using var process = Start(args);
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        return new(process.ExitCode, await output, await error);
    }

    /// <summary>Runs a command that must succeed and returns the JSON it printed.</summary>
    public async Task<JsonElement> Ok(params string[] args)
    {
        var result = await Run(args);
        Assert.True(result.Code == 0, $"{string.Join(' ', args)} → {result.Code}: {result.Error}");
        return result.Json;
    }
}
