namespace JalriZa.App.Assistants;

// STAND-IN for the remote AI assistants ("企鵝助手區"). No assistant service, account or key ships
// with this build, so none is ever reachable: HasRemoteAssistants is false, Open refuses with an
// "unavailable" error that callers already catch, and nothing is ever sent anywhere. The core
// workflow needs no AI; the local check below (Core's detection rules) runs on this machine.

internal static class AiRequestScope
{
    public const string Unavailable = "此版本沒有可用的 AI 助手服務，內容未傳送。";

    public static bool HasRemoteAssistants => false;
}

internal enum AiAssistantKind { TranslateImprove, PdfForm, ReflowLayout }

internal enum AiToolKind { ReflowLayout }

internal static class AiAssistant
{
    public static Task<AiToolbox> Open(AiAssistantKind kind) =>
        Task.FromException<AiToolbox>(new InvalidOperationException(AiRequestScope.Unavailable));
}

/// <summary>An assistant session of the PDF workspace; the stand-in holds nothing to release.</summary>
internal class PdfToolbox : IDisposable
{
    public virtual void Dispose() { }
}

/// <summary>The assistants one toolbox offers. Every request answers unavailable.</summary>
internal sealed class AiToolbox : PdfToolbox
{
    public LocalAssistant Reflow { get; } = new();
}

/// <summary>An assistant's explanation of a structure check.</summary>
internal sealed record IdentityAdvice(string Explanation);

internal sealed class LocalAssistant
{
    public string State => "無法使用";

    internal Task<T> Refuse<T>() => Task.FromException<T>(new InvalidOperationException(AiRequestScope.Unavailable));

    public Task<IdentityAdvice?> DescribeIdentity(PdfIdentityCertificate identity, bool online, CancellationToken token) => Refuse<IdentityAdvice?>();
}

internal sealed record ToolboxEntry(AiToolKind Kind, string Title);

/// <summary>The support code shown for the open workspace and the worker call that checks one.</summary>
internal sealed record ToolboxSupportContext(string WorkId, string NavigationToken, string? Code);

internal sealed record ToolboxSupportRequest(string Protocol);

internal static class ToolboxCatalog
{
    private static readonly ToolboxEntry[] Entries = [new(AiToolKind.ReflowLayout, "版面重排")];

    public static ToolboxEntry Find(AiToolKind kind) => Entries.Single(entry => entry.Kind == kind);

    public static ToolboxSupportContext? SupportCodeContext { get; set; }

    public static Func<PdfToolboxWork?, ToolboxSupportRequest, Task<string>>? SupportCodeWork { get; set; }
}

/// <summary>Personal data that the detection rules find in text, with the kinds of the saved settings.</summary>
internal static class WorkspaceAiSafety
{
    public static string[] InspectText(string? text) =>
        string.IsNullOrEmpty(text) ? [] : [.. Detection.RulesOnly([TextLine.Unit("text", text)], new LocalStore().LoadSettings()).Select(mask => mask.Kind)];
}

internal static class OtherWindowPrivacy
{
    public static int SensitiveCount(string[] findings) => findings.Length;
}
