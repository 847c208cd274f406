/*
 * Records startup and runtime failures to a per-process log file under local application data and
 * reports them in a native Windows message box. Begin must run first: it hooks the
 * unhandled-exception and unobserved-task events and opens the log, and if it never runs or fails,
 * log stays null and every Stage call writes nothing. Error, Write and the failure reporters all
 * go through Stage, which appends under one lock. HandleAsync, OperationFailure and Fail differ in
 * who shows the failure: the caller's own dialog, a native box on every call, or a native box
 * shown once per process.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace JalriZa.App;

internal static class StartupDiagnostics
{
    /// <summary>
    /// Full path of the log file, or null when Begin was not called or could not create it; null
    /// both silences Stage and switches the message box text to the wording used when there is no
    /// log.
    /// </summary>
    private static string? log;
    private static readonly object logLock = new();
    /// <summary>
    /// Set to 1 by the first Fail call through Interlocked.Exchange, so repeated or concurrent
    /// startup failures produce a single message box.
    /// </summary>
    private static int reported;

    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int MessageBoxW(nint window, string text, string caption, uint type);

    public static void Begin()
    {
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            if (args.ExceptionObject is Exception error) Error(".NET 未處理例外", error);
        };
        TaskScheduler.UnobservedTaskException += (_, args) => Error("未觀察的背景工作例外", args.Exception);
        try
        {
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalriZa", "Diagnostics");
            Directory.CreateDirectory(root);
            // Timestamp plus process id keeps two instances started in the same second from
            // sharing one file.
            log = Path.Combine(root, $"startup-{DateTime.Now:yyyyMMdd-HHmmss}-{Environment.ProcessId}.log");
            Stage($"JalriZa {typeof(Program).Assembly.GetName().Version}; {RuntimeInformation.OSDescription}; {RuntimeInformation.ProcessArchitecture}");
        }
        catch
        {
            // Leaving log null turns later logging into a no-op, so a failure to set up
            // diagnostics does not stop startup.
            log = null;
        }
    }

    public static void Stage(string message)
    {
        try
        {
            // The lock keeps entries from the UI thread and from the exception events, which can
            // arrive on other threads, from interleaving in the file.
            lock (logLock)
                if (log is not null) File.AppendAllText(log, $"{DateTimeOffset.Now:O} {message}{Environment.NewLine}");
        }
        catch
        {
            // Diagnostics must never change process behavior.
        }
    }

    public static void Error(string stage, Exception error) => Stage($"{stage}\n{error}");

    public static void Write(string message) => Stage(message);

    // The window shows the failure itself. A window with no content left cannot host the
    // dialog, and a dialog that fails to show is reported by the native message box instead.
    public static async Task HandleAsync(Exception error, Microsoft.UI.Xaml.Window owner, Func<Exception, Task> show)
    {
        if (owner.Content is null) { OperationFailure(error); return; }
        // If show throws, the original error and the dialog failure are wrapped together so the
        // log keeps both stack traces.
        try { await show(error); }
        catch (Exception failure) { OperationFailure(new AggregateException("操作失敗，且錯誤提示無法顯示。", error, failure)); }
    }

    public static void OperationFailure(Exception error) => OperationFailure(error, fatal: false);

    public static void OperationFailure(Exception error, bool fatal)
    {
        Error(fatal ? "應用程式即將停止" : "操作錯誤提示失敗", error);
        string lead = fatal
            ? "JalriZa 遇到介面錯誤，無法繼續本次操作。請重新開啟軟體。"
            : "操作未完成，且無法顯示介面提示。請關閉後重新開啟軟體。";
        // The message box names the log path only when a log was actually opened.
        string info = log is null
            ? "無法寫入診斷紀錄。請擷取此錯誤視窗。"
            : "診斷紀錄：\n" + log + "\n\n紀錄僅在本機，不會自動上傳；提供回報前請檢查內容。";
        try
        {
            MessageBoxW(nint.Zero, $"{lead}\n\n0x{error.HResult:X8}：{error.Message}\n\n{info}", "JalriZa 操作失敗", 0x10);
        }
        catch
        {
            // The original diagnostic entry is still written.
        }
    }

    public static void Fail(Exception error)
    {
        // Only the first caller continues; later calls return without logging anything.
        if (Interlocked.Exchange(ref reported, 1) != 0) return;
        Stage(error.ToString());
        string info = log is null
            ? "請擷取此視窗並透過官網問題回報提供錯誤。"
            : "啟動紀錄：\n" + log + "\n\n可將此紀錄附在官網問題回報；不會自動上傳。";
        string text = $"JalriZa 無法啟動（0x{error.HResult:X8}）。\n\n{error.Message}\n\n{info}";
        MessageBoxW(nint.Zero, text, "JalriZa 啟動失敗", 0x10);
    }
}
