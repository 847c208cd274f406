/*
 * Shows a small window that turns one chosen PDF into a searchable copy saved as a new file,
 * either with saved redactions applied or as an unredacted copy. The constructor builds the
 * controls and wires the buttons; the start button runs Convert, which claims the shared
 * processing slot through begin, runs SearchablePdfWorkflow on a background thread and sends
 * throttled progress back through the dispatcher. The cancellation field is both the running flag
 * and the cancel handle. Closing the window cancels the run and sets closed so later steps leave
 * the controls alone.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI;
using JalriZa.Core;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace JalriZa.App;

/// <summary>
/// Places items left to right and starts a new row when the next item would pass availableWidth;
/// Width tracks the widest row and Height the bottom of the last row. Example with width 100: items
/// 60 and 50 land at (0,0) and, since 68 + 50 &gt; 100, at (0, firstRowHeight + 8).
/// </summary>
internal sealed class QueueActionRows(double availableWidth)
{
    private const double Gap = 8;
    private double nextX;
    private double rowY;
    private double rowHeight;

    public double Width { get; private set; }
    public double Height => rowY + rowHeight;

    public (double X, double Y) Place(double width, double height)
    {
        // The nextX > 0 test keeps an item wider than availableWidth on the current empty row
        // instead of opening an empty row before it.
        if (nextX > 0 && nextX + width > availableWidth)
        {
            nextX = 0;
            rowY += rowHeight + Gap;
            rowHeight = 0;
        }
        var position = (nextX, rowY);
        // Width is taken before nextX advances, so it excludes the trailing gap.
        Width = Math.Max(Width, nextX + width);
        rowHeight = Math.Max(rowHeight, height);
        nextX += width + Gap;
        return position;
    }
}

public sealed class SearchablePdfWindow : Window
{
    private readonly LocalStore store;
    private readonly WorkerClient worker;
    /// <summary>
    /// begin reports whether the shared processing slot was granted; each true result is matched by
    /// exactly one end call in Convert's finally block.
    /// </summary>
    private readonly Func<bool> begin;
    private readonly Action end;
    private readonly Action<SearchablePdfCompletion> completed;
    private readonly TextBlock file = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock message = new() { TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true };
    private readonly RadioButton redacted = new() { GroupName = "searchable-mode", IsChecked = true };
    private readonly RadioButton original = new() { GroupName = "searchable-mode" };
    private readonly Button choose = new() { Content = "選擇 PDF…" };
    private readonly Button start = new() { Content = "開始並另存" };
    private readonly Button cancel = new() { Content = "取消處理", Visibility = Visibility.Collapsed };
    private readonly Button reveal = new() { Content = "在資料夾中顯示", Visibility = Visibility.Collapsed };
    private readonly ProgressBar progress = new() { Minimum = 0, Maximum = 100, Visibility = Visibility.Collapsed };
    private string? source;
    private string? output;
    /// <summary>
    /// Non-null only while a conversion runs; Convert uses it to reject a second start, and queued
    /// progress updates compare it with their own source to drop stale ones.
    /// </summary>
    private CancellationTokenSource? cancellation;
    /// <summary>
    /// Set by the Closed handler so code that finishes after the window closed skips touching the
    /// controls.
    /// </summary>
    private bool closed;

    public SearchablePdfWindow(Window owner, LocalStore store, WorkerClient worker, string? source, Func<bool> begin, Action end, Action<SearchablePdfCompletion> completed)
    {
        this.store = store; this.worker = worker; this.source = source; this.begin = begin; this.end = end; this.completed = completed;
        Title = "JalriZa · 可搜尋 PDF";
        WindowLayout.Size(this, owner, 650, 560);
        var panel = new StackPanel { Padding = new(28), Spacing = 16 };
        panel.Children.Add(new TextBlock { Text = "另存可搜尋 PDF", FontSize = 26 });
        panel.Children.Add(Copy("保留頁面外觀，加入可搜尋、可選取的文字。沿用目前文字辨識設定，需要時下載模型；文件留在本機。"));
        file.Text = source is null ? "尚未選擇 PDF" : System.IO.Path.GetFileName(source);
        panel.Children.Add(file); panel.Children.Add(choose);
        redacted.Content = Copy("套用已保存的遮蔽與移除頁面（預設）");
        original.Content = Copy("保留原文的搜尋副本（可能含個資）");
        panel.Children.Add(redacted); panel.Children.Add(original);
        panel.Children.Add(Copy("另存新檔，不覆寫原件。未檢查項目可稍後繼續；此工具不會把頁面標成檢查完成。搜尋位置為估計，重新補遮時仍需文字辨識。"));
        panel.Children.Add(progress);
        panel.Children.Add(message);
        var actions = new StackPanel { Spacing = 10 };
        actions.Children.Add(start);
        actions.Children.Add(cancel);
        actions.Children.Add(reveal);
        Content = WindowLayout.WithActions(panel, actions);
        choose.Click += async (_, _) =>
        {
            try
            {
                var picker = new FileOpenPicker();
                InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
                picker.FileTypeFilter.Add(".pdf");
                var file = await picker.PickSingleFileAsync();
                // The local file shadows the field, which is why the label is reached through
                // this.file.
                if (file is not null) { this.source = file.Path; this.file.Text = file.Name; message.Text = ""; }
            }
            catch (Exception error) { message.Text = ProcessingErrors.Describe(error); }
        };
        start.Click += async (_, _) => await Convert();
        cancel.Click += (_, _) => { message.Text = "正在取消，未完成的副本不會儲存。"; cancellation?.Cancel(); };
        reveal.Click += (_, _) =>
        {
            if (output is null) return;
            // explorer.exe with "/select," opens the containing folder with the saved copy
            // highlighted; as a single ArgumentList entry the path stays one argument even with
            // spaces.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe") { UseShellExecute = false, ArgumentList = { "/select," + output } }); }
            catch (Exception error) { message.Text = ProcessingErrors.Describe(error); }
        };
        Closed += (_, _) => { closed = true; cancellation?.Cancel(); };
    }

    private async Task Convert()
    {
        // A second click while a run is active returns without any message.
        if (cancellation is not null) return;
        if (source is null) { message.Text = "請先選擇 PDF。"; return; }
        if (!begin()) { message.Text = "主視窗正在處理文件，請等待完成或取消後再開始。"; return; }
        // The source is disposed at method exit, which comes after the finally block has cleared
        // cancellation.
        using var current = new CancellationTokenSource();
        cancellation = current;
        // The path and mode are copied here because the background task must not read the field or
        // the radio buttons, which only the UI thread may touch.
        string input = source;
        string mode = redacted.IsChecked == true ? "redacted" : "original";
        choose.IsEnabled = redacted.IsEnabled = original.IsEnabled = start.IsEnabled = false;
        cancel.Visibility = progress.Visibility = Visibility.Visible;
        reveal.Visibility = Visibility.Collapsed;
        progress.IsIndeterminate = true;
        string lastStage = "";
        long lastTick = 0;
        Action<WorkerProgress> report = update =>
        {
            long tick = Environment.TickCount64;
            // Repeats of the same stage within 150 ms are dropped, but a new stage or a final
            // update with Completed equal to Total always passes. Example: updates for one stage
            // at 0, 100 and 200 ms post only the first and the third.
            if (update.Stage == lastStage && tick - lastTick < 150 && update.Completed != update.Total) return;
            lastStage = update.Stage;
            lastTick = tick;
            DispatcherQueue.TryEnqueue(() =>
            {
                // The queued lambda may run after the job ended, was cancelled or the window
                // closed; in each case the update is dropped so it cannot overwrite the final
                // message.
                if (closed || !ReferenceEquals(cancellation, current) || current.IsCancellationRequested) return;
                // With Total 0 only an ellipsis follows the stage name; one named stage counts
                // bytes, shown in MB, for example 12,500,000 of 40,000,000 gives " · 12.5/40.0
                // MB", and every other stage counts pages.
                string counts = update.Total == 0 ? "…" : update.Stage == "準備文字辨識模型"
                    ? $" · {update.Completed / 1e6:F1}/{update.Total / 1e6:F1} MB"
                    : $" · {update.Completed}/{update.Total} 頁";
                message.Text = update.Stage + counts;
                progress.IsIndeterminate = update.Total == 0;
                // Example: 3 of 8 pages sets the bar to 37.5.
                if (update.Total > 0) progress.Value = 100d * update.Completed / update.Total;
            });
        };
        try
        {
            // The token is passed to the worker call as well, so cancelling stops the running
            // conversion before the copy is saved.
            SearchablePdfCompletion result = await Task.Run(() => new SearchablePdfWorkflow(store, worker).Run(input, mode, progress: report, token: current.Token), current.Token);
            // completed runs even if the window has closed, so the owner still learns that a copy
            // was saved.
            completed(result);
            if (!closed)
            {
                output = result.Output;
                message.Text = $"已另存 {result.Pages} 頁 · 費時 {result.ElapsedSeconds:F1} 秒\n{result.Output}" +
                               (result.Redacted ? $"\n尚未人工檢查 {result.UnreviewedPages} 頁，待處理提醒 {result.PendingIssues} 項；紀錄與復原步驟保留。" : "\n這是原文副本，可能含個資。") +
                               (result.PagesWithoutText.Length == 0 ? "" : "\n沒有可搜尋文字：" +
                                   string.Join("、", result.PagesWithoutText.Select(p => p < 0 ? $"貼入頁 {-p}" : $"原第 {p} 頁"))) +
                               (result.OmittedRegions > 0 ? $"\n已略過 {result.OmittedRegions} 段與遮蔽範圍重疊的搜尋文字。" : "") +
                               (result.Archive?.Warning is { } warning ? "\n" + warning : "");
                reveal.Visibility = Visibility.Visible;
            }
        }
        catch (OperationCanceledException) { if (!closed) message.Text = "已取消；原文件與處理紀錄保留。"; }
        catch (Exception error) { if (!closed) message.Text = ProcessingErrors.Describe(error); }
        finally
        {
            // Clearing this lets the window accept a new start, and end releases the shared slot;
            // the controls are re-enabled only if the window is still open.
            cancellation = null;
            end();
            if (!closed)
            {
                choose.IsEnabled = redacted.IsEnabled = original.IsEnabled = start.IsEnabled = true;
                cancel.Visibility = progress.Visibility = Visibility.Collapsed;
            }
        }
    }
    private static TextBlock Copy(string text) => new() { Text = text, TextWrapping = TextWrapping.Wrap };
}
