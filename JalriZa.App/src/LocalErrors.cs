namespace JalriZa.App;

/// <summary>Wording of errors and notices that stay on this machine. Explanations come from Core's ProcessingErrors.</summary>
internal static class LocalErrors
{
    public static string Explain(Exception error) => ProcessingErrors.Describe(error);
}

internal static class Redaction
{
    /// <summary>A failure as shown in lists and notes: the processing description on one line.</summary>
    public static string PublicMessage(Exception error) => ProcessingErrors.Describe(error).ReplaceLineEndings(" ");
}

internal static class FileCheck
{
    /// <summary>The short prompt of a file check, keyed by the action's prefix; it names what the picked file must be.</summary>
    public static string LocalizedError(string key) => key switch
    {
        "merge." => "選擇要合併的 PDF",
        _ => "選擇檔案",
    };
}

/// <summary>Leaving a workflow on purpose; the caller returns without an error.</summary>
internal sealed class WorkflowNavigationException(string message = "已離開目前工作。") : Exception(message);

/// <summary>The worker process could not be started or has stopped.</summary>
internal sealed class WorkerUnavailableException(string message, Exception? inner = null) : Exception(message, inner);

internal sealed class PdfFlatteningUnavailableException(string message) : Exception(message);

internal sealed class PdfFlatteningFailedException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>A case reference changed in another window since it was read.</summary>
internal sealed class CaseReferenceConflictException(string message) : Exception(message);
