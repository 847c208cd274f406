using System.Security.Cryptography;
using System.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace JalriZa.App;

/// <summary>The scope of one PDF workspace session: ids for support and navigation, and a token that ends when the scope closes.</summary>
public sealed class PdfToolboxWork
{
    private readonly CancellationTokenSource scope = new();
    public string Id { get; } = Guid.NewGuid().ToString("N");
    public string NavigationToken { get; } = Guid.NewGuid().ToString("N");
    public CancellationToken ClosedByScope => scope.Token;
    public void Close() => scope.Cancel();
}

/// <summary>Tells whether a scope is still the active one; GateClosing announces the open workspace session closing.</summary>
internal static class WorkSessionGate
{
    public static event Action<object?>? GateClosing;

    public static bool IsScopeActive(PdfToolboxWork? work) => work is not null && !work.ClosedByScope.IsCancellationRequested;
}

internal enum ToolboxPageMode { Browsing, RestoringOutput }

/// <summary>
/// The page of the PDF workspace: the tool rail on the left, the page viewer on the right. The
/// static members describe the one workspace the main window can show at a time.
/// </summary>
internal sealed class PdfToolboxPage : Grid
{
    private static readonly Dictionary<string, string[]> recoveryViews = [];
    private readonly Job job;
    private readonly ToolboxPick pick;
    private readonly CancellationTokenSource lifetime = new();

    /// <summary>The source, its output and the output epoch the session was opened against.</summary>
    public sealed record WorkSessionBinding(string Source, string Fingerprint, string BaseFile, int OutputEpoch, string SourceFingerprint);

    public static WorkSessionBinding? SessionBinding { get; set; }
    public static bool ScopeEnded { get; private set; }
    public static FrameworkElement? Surface { get; set; }
    public static PdfToolboxPage? Page { get; set; }
    public static ToolboxPageMode Mode { get; set; }
    public static Func<bool, Task>? HideShellToolsChanged { get; set; }
    public static int RecoveryViewsAvailable => recoveryViews.Count;

    /// <summary>A token naming one rendered state of a document, from its fingerprint.</summary>
    public static string RecoveryToken(string fingerprint) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("views:" + fingerprint)))[..16];

    public static void SetRecoveryViews(string[] files, string token) => recoveryViews[token] = files;

    /// <summary>One token per recovery view of the state, or none before any view was set.</summary>
    public static string?[] RecoveryPageTokens(string[]? files = null, string? recovery = null, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        if (recovery is null || (files ?? recoveryViews.GetValueOrDefault(recovery)) is not { } views) return [];
        return [.. views.Select(file => File.Exists(file) ? recovery + ":" + Path.GetFileName(file) : null)];
    }

    public static void BindToolboxClosing(PdfToolboxWork? work, Action close) => work?.ClosedByScope.Register(close);

    public ScrollViewer Rail { get; } = new();
    public ScrollViewer PageViewer { get; } = new();
    public PdfToolboxWork Work { get; } = new();
    public CancellationToken Token => lifetime.Token;
    public bool HideShellTools { get; private set; }
    public event EventHandler? NativeLeftTableOpening;
    public Func<PdfTablePick, Task<PdfTablePick[]?>>? NativeLeftTablePicker { get; set; }
    public Func<Task<string?>>? PickCaptureFolder { get; set; }
    public Func<Window>? CaptureFolderOwner { get; set; }
    public Action<bool, bool?>? BackToStart { get; set; }
    public Func<bool>? NavigationRequested { get; set; }
    public Action? TaskClosed { get; set; }
    public Action<CancellationToken, bool>? AssistantClosed { get; set; }
    public Action? ProgressRequired { get; set; }
    public Action<string>? SessionRequest { get; set; }
    private readonly Func<Task<Task<JobResult>>> restore;
    private readonly TextBlock state = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(16) };

    public PdfToolboxPage(Job job, DocumentInfo info, ToolboxPick pick, string?[] recovery, string? initialRecovery,
        Func<Task<Task<JobResult>>> restore, Func<Task<string>> fillForm)
    {
        this.job = job; this.pick = pick; this.restore = restore;
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(280) });
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var tools = new StackPanel { Spacing = 8, Padding = new Thickness(12) };
        tools.Children.Add(new TextBlock { Text = Path.GetFileName(job.Source), FontSize = 18, TextWrapping = TextWrapping.Wrap });
        tools.Children.Add(new TextBlock { Text = $"共 {info.Pages} 頁；{recovery.Count(token => token is not null)} 個可復原視圖", TextWrapping = TextWrapping.Wrap });
        var tables = new Button { Content = "選擇表格…" };
        tables.Click += async (_, _) =>
        {
            NativeLeftTableOpening?.Invoke(this, EventArgs.Empty);
            if (NativeLeftTablePicker is { } picker) state.Text = (await picker(new PdfTablePick(0)))?.Length is int count ? $"已確認 {count} 個表格。" : "未確認表格。";
        };
        var form = new Button { Content = "重新讀取表單" };
        form.Click += async (_, _) => { ProgressRequired?.Invoke(); state.Text = await fillForm() is { Length: > 0 } text ? text : "已重新讀取表單。"; };
        var back = new Button { Content = "返回" };
        back.Click += (_, _) => BackToStart?.Invoke(true, null);
        foreach (var button in new[] { tables, form, back }) tools.Children.Add(button);
        Rail.Content = tools;
        PageViewer.Content = state;
        Grid.SetColumn(PageViewer, 1);
        Children.Add(Rail);
        Children.Add(PageViewer);
        if (initialRecovery is not null) Tag = initialRecovery;
    }

    /// <summary>Reads the session's output state; the tool itself starts only when the person presses start.</summary>
    public async Task Load(CancellationToken token)
    {
        try
        {
            var result = await await restore();
            token.ThrowIfCancellationRequested();
            state.Text = $"工具 {pick.ToolIndex + 1} · {Path.GetFileName(result.Job.Source)}";
        }
        catch (OperationCanceledException) { }
        catch (Exception error) { state.Text = ProcessingErrors.Describe(error); }
    }

    public void Refresh() => state.Text = state.Text.Length == 0 ? Path.GetFileName(job.Source) : state.Text;

    public Task ShowShellToolsChanged(bool hide) { HideShellTools = hide; Rail.Visibility = hide ? Visibility.Collapsed : Visibility.Visible; return Task.CompletedTask; }

    public void ActivateSafely() { if (NavigationRequested?.Invoke() != false) Focus(FocusState.Programmatic); }

    public void RecoverActiveToolAccent() => Rail.Opacity = 1;

    /// <summary>Runs the caller's close, then ends this page's work scope.</summary>
    public async Task UnloadAsync(Func<Task> close)
    {
        await close();
        lifetime.Cancel();
        Work.Close();
        ScopeEnded = true;
        TaskClosed?.Invoke();
        if (Page == this) Page = null;
    }
}
