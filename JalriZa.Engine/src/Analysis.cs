using System.Globalization;
using JalriZa.Core;

namespace JalriZa.Engine;

/// <summary>Local Qwen inference through the prepared llama.cpp completion program.</summary>
public static class Analysis
{
    /// <summary>
    /// Runs one greedy completion constrained by the JSON schema and returns the program's stdout.
    /// The run is bounded by the settings' page timeout; a non-zero exit throws with stderr's text.
    /// </summary>
    public static Task<string> CompleteQwen(Settings settings, string system, string input, string jsonSchema,
        int maxTokens, CancellationToken token) =>
        ChildProcess.Run(settings.LlamaExecutable ?? throw new InvalidOperationException("本機模型尚未準備。"),
            ["-m", settings.QwenModel ?? throw new InvalidOperationException("本機模型尚未準備。"),
             "-sys", system, "-p", input, "--json-schema", jsonSchema,
             "-n", maxTokens.ToString(CultureInfo.InvariantCulture), "--temp", "0",
             "-no-cnv", "--no-display-prompt", "--simple-io"],
            "", TimeSpan.FromSeconds(settings.PageTimeoutSeconds), token);
}
