using System.Diagnostics;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace JalriZa.App;

/// <summary>
/// The in-process (native) preview renderer of the form designer. It is not part of this build:
/// <see cref="Used"/> is false, so form previews always come from the worker's renders, and the
/// sync and refresh calls keep only which document the preview channel shows.
/// </summary>
internal static class NativeWorker
{
    public static bool Used => false;
    public static string? Channel { get; private set; }

    public static void Sync(string? channel, Action<PdfDesignOption[]> bind) => Channel = string.IsNullOrEmpty(channel) ? null : channel;

    public static void Freshen(string path, int page, NativePdfFreshenMark[] marks) { if (Channel != path) Channel = null; }
}

/// <summary>A field area the native preview should redraw.</summary>
internal sealed record NativePdfFreshenMark(string Kind, Box Area);

internal static class Options
{
    /// <summary>The native preview is preferred only for PDFs and only when it is available.</summary>
    public static bool Prefer(DocumentInfo info, bool nativeAvailable) => nativeAvailable && info.Kind == "pdf";
}

/// <summary>A box drawn on the design page; the one being moved is drawn highlighted.</summary>
internal sealed record PdfDesignBox(Box Bounds, bool Moving);

/// <summary>A page's rotation in degrees clockwise, and whether it is mirrored.</summary>
internal sealed record PageRotation(int Degrees, bool Mirrored);

internal static class PageExpression
{
    /// <summary>The page-range text for one 1-based page.</summary>
    public static string Single(int page) => page.ToString(System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>Document changes that wait for a precondition, and the ones that finished, written to the diagnostics log.</summary>
internal static class MutationQueue
{
    public static void Ready(string action, string reason) => StartupDiagnostics.Stage($"{action}：尚未執行，{reason}");

    public static void Succeed(string action, string? output) => StartupDiagnostics.Stage($"{action}：已完成" + (output is null ? "" : "，" + Path.GetFileName(output)));
}

internal static class RecoveryJob
{
    /// <summary>Removes a job's recovery file once the change it protected has been written.</summary>
    public static void Clear(string? path) { if (path is not null && File.Exists(path)) File.Delete(path); }
}

/// <summary>Names and describes the stamps of annotations in an original PDF.</summary>
internal static class PdfOriginalAnnotationApi
{
    public const string ImportantStampName = "JALRIZA-IMPORTANT";
    /// <summary>The longest edge of the page image sent with a mark request.</summary>
    public const int DefaultMarkPixels = 1600;

    /// <summary>The stamp name as one upper-case word, e.g. "/jalriza important" → "JALRIZA-IMPORTANT".</summary>
    public static string SingleText(string? stampName) =>
        string.Join('-', (stampName ?? "").TrimStart('/').Split([' ', '_', '-', '#'], StringSplitOptions.RemoveEmptyEntries)).ToUpperInvariant();

    public static string DescribeStamp(string? stampName) =>
        string.IsNullOrWhiteSpace(stampName) ? "無圖章" : SingleText(stampName) == ImportantStampName ? "重點圖章" : "圖章 " + stampName.TrimStart('/');
}

/// <summary>The annotation editor's window, shown again or brought forward by its caller.</summary>
internal sealed class AnnotationEditorWindow : Window
{
    public void Show() => Activate();
    public void BringToFront() => AppWindow.MoveInZOrderAtTop();
}

/// <summary>The outcome of the annotation editor: whether a copy was saved, and its path.</summary>
internal sealed record OriginalAnnotationPage(AnnotationEditorWindow Window, string Source, bool Saved);

/// <summary>
/// Lists the original PDF's own annotations. Rewriting them is not part of this build, so the
/// editor only shows them and always closes without a saved copy.
/// </summary>
internal static class OriginalAnnotationEditor
{
    public static async Task<OriginalAnnotationPage> Show(Window owner, WorkerClient worker, DocumentInfo info)
    {
        var window = new AnnotationEditorWindow { Title = "原有批註 · JalriZa" };
        var list = new ListView { SelectionMode = ListViewSelectionMode.None };
        var panel = new StackPanel { Padding = new Thickness(24), Spacing = 12 };
        panel.Children.Add(new TextBlock { Text = "此版本只能檢視原有批註，不會改寫原件。", TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(list);
        var close = new Button();
        WindowLayout.Wrap(close, "關閉");
        close.Click += (_, _) => window.Close();
        window.Content = WindowLayout.WithActions(panel, close);
        WindowLayout.Size(window, owner, 640, 600);
        var closed = new TaskCompletionSource();
        window.Closed += (_, _) => closed.TrySetResult();
        window.Activate();
        try
        {
            var index = await worker.Request<PdfAnnotationIndex>(new WorkerRequest("pdf-annotations", info.FilePath));
            foreach (var item in index.Items) list.Items.Add($"第 {item.Page + 1} 頁 · {item.Label} · {item.SummaryText}");
        }
        catch (Exception error) { panel.Children.Insert(0, new TextBlock { Text = ProcessingErrors.Describe(error), TextWrapping = TextWrapping.Wrap }); }
        await closed.Task;
        return new(window, info.FilePath, false);
    }
}

/// <summary>Single-colour markup kinds get their default colour when theirs is not a valid RGB triple.</summary>
internal static class PdfMarkupColors
{
    public static double[] Normalize(string kind, double[]? color) =>
        color is { Length: 3 } && color.All(value => double.IsFinite(value) && value is >= 0 and <= 1) ? color
        : kind switch { "highlight" or "note" => [1, 0.92, 0.2], "underline" => [0.1, 0.4, 0.9], _ => [0.85, 0.1, 0.1] };
}

internal static class CaseReferenceTable
{
    /// <summary>A case name as stored: trimmed, 1–120 characters, one line; null when it cannot be used.</summary>
    public static string? NormalizeCaseName(string? name) =>
        name?.Trim() is { Length: >= 1 and <= 120 } trimmed && !trimmed.Any(char.IsControl) ? trimmed : null;
}

/// <summary>Memory held by the compression previews (large page images) is returned once their dialog closes.</summary>
internal static class AssemblyCache
{
    public static void Trim(LocalStore store)
    {
        System.Runtime.GCSettings.LargeObjectHeapCompactionMode = System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;
        GC.Collect();
    }
}

/// <summary>Outline items kept for a copy: items on removed pages cannot appear in it and are left out.</summary>
internal static class SelectOutlineEditor
{
    public static OutlineItem[] Original(OutlineItem[] items, Job document) =>
        [.. items.Where(item => item.Page >= 0 && item.Page < document.Pages.Count && !document.Pages[item.Page].Removed)];
}

/// <summary>A saved file announced in a small window that can open it or show where it is.</summary>
internal static class NativeSave
{
    public static async Task Announce(string output, string text, Action<string> message, Func<Window, Task>? open, CancellationToken token, Func<Window, Task>? show = null)
    {
        message(text);
        var window = new Window { Title = "JalriZa" };
        var panel = new StackPanel { Padding = new Thickness(20), Spacing = 10 };
        panel.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap });
        foreach (var (label, action) in new[] { ("開啟", open), ("顯示位置", show) })
        {
            if (action is null) continue;
            var button = new Button();
            WindowLayout.Wrap(button, label);
            button.Click += async (_, _) => await action(window);
            panel.Children.Add(button);
        }
        window.Content = panel;
        window.AppWindow.Resize(new Windows.Graphics.SizeInt32(420, 220));
        using var registration = token.Register(() => window.DispatcherQueue.TryEnqueue(window.Close));
        var closed = new TaskCompletionSource();
        window.Closed += (_, _) => closed.TrySetResult();
        window.Activate();
        await closed.Task;
    }
}

internal static class WindowSharing
{
    public static Task Open(Window window, string path)
    {
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        return Task.CompletedTask;
    }

    public static Task Show(Window window, string path)
    {
        Process.Start(new ProcessStartInfo("explorer.exe") { UseShellExecute = true, ArgumentList = { "/select,", path } });
        return Task.CompletedTask;
    }
}

internal static class MainWindowQueueUi
{
    /// <summary>Saves first and applies the view change only after the save finished.</summary>
    public static async Task RunSaveThenApply(Func<Task> save, Action apply)
    {
        await save();
        apply();
    }
}

/// <summary>Files exchanged with an AI reviewer: a JSON receipt bound to one source.</summary>
internal static class Exchange
{
    public const string Extension = ".json";
}
