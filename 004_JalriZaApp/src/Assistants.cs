using System.Text.RegularExpressions;

namespace JalriZa.App.Assistants;

// STAND-IN for the remote AI assistants ("企鵝助手區"). No assistant service, account or key ships
// with this build, so none is ever reachable: HasRemoteAssistants is false, Open refuses with an
// "unavailable" error that callers already catch, and nothing is ever sent anywhere. The core
// workflow needs no AI; the local checks below (personal-data patterns) run on this machine.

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

/// <summary>Personal-data patterns found in text before it could leave a window.</summary>
internal static class WorkspaceAiSafety
{
    private static readonly (string Kind, Regex Pattern)[] Patterns =
    [
        ("email", new(@"[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}", RegexOptions.CultureInvariant)),
        ("phone", new(@"(?<!\d)(?:09\d{2}[\s-]?\d{3}[\s-]?\d{3}|0[2-8][\s-]?\d{3,4}[\s-]?\d{4})(?!\d)", RegexOptions.CultureInvariant)),
        ("nationalID", new(@"(?i)(?<![A-Z0-9])[A-Z][12ABCD89][0-9]{8}(?![A-Z0-9])", RegexOptions.CultureInvariant)),
        ("account", new(@"(?<!\d)(?:\d{4}[ -]){3}\d{4}(?!\d)", RegexOptions.CultureInvariant)),
    ];

    public static string[] InspectText(string? text) =>
        string.IsNullOrEmpty(text) ? [] : [.. Patterns.SelectMany(rule => rule.Pattern.Matches(text).Select(_ => rule.Kind))];
}

internal static class OtherWindowPrivacy
{
    public static int SensitiveCount(string[] findings) => findings.Length;
}
