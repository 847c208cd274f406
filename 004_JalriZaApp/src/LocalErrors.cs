using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace JalriZa.App;

/// <summary>
/// Wording of errors and notices that stay on this machine. Explanations come from Core's
/// ProcessingErrors; texts are kept to one printable block before they are shown or handed on.
/// </summary>
internal static class LocalErrors
{
    private const int Limit = 2000;

    public static string Explain(Exception error) => ProcessingErrors.Describe(error);

    /// <summary>Display copy: control characters other than line breaks dropped, at most 2000 characters.</summary>
    public static string Copy(string text)
    {
        var clean = new string(text.Where(c => c == '\n' || !char.IsControl(c)).ToArray()).Trim();
        return clean.Length <= Limit ? clean : clean[..Limit];
    }

    public static TextBlock Copy(string text, bool selectable) =>
        new() { Text = Copy(text), TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = selectable };

    /// <summary>Text handed to an assistant: one line, runs of white space collapsed.</summary>
    public static string ForAi(string text) =>
        string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Select(part => new string(part.Where(c => !char.IsControl(c)).ToArray())));
}

/// <summary>An error reworded for the person: what failed, then why.</summary>
internal static class PublicError
{
    public static InvalidOperationException Worded(Exception error, string action) =>
        new($"{action}失敗：{ProcessingErrors.Describe(error)}", error);
}

internal static class ExportSecurity
{
    /// <summary>
    /// A failure while reading export records is shown without paths or file contents: expected
    /// I/O and data errors by kind, anything else by the generic wording only.
    /// </summary>
    public static string SafeFailure(Exception error) => error switch
    {
        FileNotFoundException or DirectoryNotFoundException => "紀錄檔案已不存在。",
        UnauthorizedAccessException => "沒有讀取紀錄的權限。",
        InvalidDataException or System.Text.Json.JsonException => "紀錄內容無法辨識。",
        IOException => "紀錄目前無法讀取，請稍後再試。",
        _ => "紀錄來源讀取失敗。",
    };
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
