/*
 * Loads quotable source text for a workspace target or a table selection, lets the user pick a
 * recovery folder, and posts worker progress onto the UI thread. It also holds two dialog helpers
 * that keep their own controls and a pending cancellation source. CompressionPreviewState
 * re-renders a worker preview whenever the page, DPI or quality changes, and keeps only the newest
 * request alive. AssistDialog relabels its submit button and notice as the mode or question
 * changes. It enables the primary button only for a selected finding while nothing is running, and
 * both helpers cancel outstanding work when their dialog closes.
 */
using JalriZa.Core;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System.IO;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.System;
using WinRT.Interop;

namespace JalriZa.App;

public sealed partial class MainWindow : Window
{
    private async Task GetReference()
    {
        // The running flag is set before SetProcessing so the busy state shows at once; the
        // finally block clears it and refreshes the UI unless the window has closed.
        running = true;
        SetProcessing();
        try
        {
            // With no table, the single workspace-source unit is wrapped in a one-element array so
            // the branches below treat both paths alike.
            CaseReferenceUnit[] next = table == null
                ? new[]
                {
                    await ReferenceRequest<CaseReferenceUnit>(project!, new CaseReferenceCommand("workspace-source", WorkspaceTarget: target), lifetime.Token)
                }
                : await ReferenceRequest<CaseReferenceUnit[]>(project!, new CaseReferenceCommand("table-sources", TableSelection: table), lifetime.Token);
            units = next;
            if (closed) return;
            // Every unit must carry the fingerprint captured at selection time; any mismatch
            // raises an IOException, which the catch below turns into the shown message.
            if (table != null && units.Any(u => u.Fingerprint != fingerprint))
                throw new IOException("表格來源已變更，請重新選取。");
            // One unit is selected directly, zero units only shows a message, and several units
            // fill the candidate list for the user to choose from.
            if (units.Length == 1) UnitSelected(0);
            else if (units.Length == 0)
                message.Text = "此選取沒有可引用的文字。請選取含文字的儲存格，或開啟原件查看。";
            else
            {
                message.Text = "此選取有多段原文，請先選擇一段，再反白要引用的文字。";
                // Labels are 1-based and cut to 60 characters, so a 75-character second unit shows
                // as its first 60 characters plus an ellipsis, after "第 2 段 · ".
                candidates.ItemsSource = units.Select((u, i) => $"第 {i + 1} 段 · " + (u.Text.Length > 60 ? u.Text[..60] + "…" : u.Text)).ToArray();
                // No candidate is preselected, so the user must pick one explicitly.
                candidates.SelectedIndex = -1;
                candidates.Visibility = Visibility.Visible;
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception reason) { if (!closed) message.Text = UiOperation.ErrorMessage(reason); }
        finally
        {
            running = false;
            if (!closed) SetProcessing();
        }
    }
    private async Task ChooseRecovery()
    {
        FolderPicker picker = new();
        // A desktop WinRT picker must be bound to the window handle before it can be shown.
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
        // The folder picker needs at least one file type filter entry to open.
        picker.FileTypeFilter.Add("*");
        var folder = await picker.PickSingleFolderAsync();
        // Cancelling the picker returns null and leaves the previous recovery folder in place.
        if (folder != null) { recoveryFolder = folder.Path; destination.Text = recoveryFolder; }
    }
    private static void RevealCopy(string copy)
    {
        Reveal(copy);
    }
    private static void OpenOfficeFolder(OfficeWorkingCopyOrigin origin)
    {
        Reveal(origin.Source);
    }
    private void SetProgress(CancellationTokenSource cancellation, WorkerProgress p)
    {
        // Progress may arrive off the UI thread, so the update is queued onto the window's
        // dispatcher.
        DispatcherQueue.TryEnqueue(() =>
        {
            // Updates from a run that has since been replaced are dropped, because only the
            // current processing source may touch the status.
            if (!ReferenceEquals(processing, cancellation)) return;
            status.Text = $"{p.Stage} {p.Completed}／{p.Total}";
            progress.IsIndeterminate = p.Total <= 0;
            // For example, 3 completed out of 12 sets the bar to 25; a total of zero or less
            // switches the bar to indeterminate instead.
            if (p.Total > 0) progress.Value = 100.0 * p.Completed / p.Total;
        });
    }
    /// <summary>
    /// count is the number of output pages and bounds the accepted page number.
    /// </summary>
    private sealed class CompressionPreviewState(MainWindow owner, Job source, int count)
    {
        /// <summary>
        /// This is the source of the newest in-flight preview, and each new update cancels it
        /// before replacing it.
        /// </summary>
        public CancellationTokenSource? pending;
        public CompressionPreview? preview;
        public PdfCompression? settings;
        public Image image = null!;
        public CheckBox zoom = null!;
        public ScrollViewer viewer = null!;
        public ContentDialog dialog = null!;
        public TextBox page = null!;
        public TextBlock message = null!;
        public ComboBox dpi = null!;
        public ComboBox quality = null!;
        public async Task UpdateCompressionPreview()
        {
            // Cancelling the older request first means its result is discarded after its next
            // token check.
            pending?.Cancel();
            using CancellationTokenSource cancellation = new();
            pending = cancellation;
            try
            {
                // Clearing the old preview here keeps the primary button from confirming settings
                // that no longer match the shown image.
                dialog.IsPrimaryButtonEnabled = false;
                preview = null;
                image.Source = null;
                // With count 10, input such as "0", "11" or "abc" shows the range message and
                // leaves the button disabled.
                if (!int.TryParse(page.Text, out int pageNumber) || pageNumber < 1 || pageNumber > count)
                {
                    message.Text = $"請輸入 1 到 {count} 的輸出頁次。";
                    return;
                }
                PdfCompression settings = new((int)dpi.SelectedItem, (int)quality.SelectedItem);
                message.Text = "正在預覽遮蔽結果並估算大小…";
                // Keypresses and dropdown changes arrive as a burst. Wait for a quiet
                // moment before starting the expensive rasterize, marks, JPEG, and
                // extrapolation pass; the newest request still replaces anything older.
                await Task.Delay(250, cancellation.Token);
                // The page number is converted to a zero-based index for the worker.
                CompressionPreview value = await owner.worker.Request<CompressionPreview>(new WorkerRequest("compression-preview", source.Source, pageNumber - 1, null, null, source, 1600, null, null, null, null, null, null, null, null, null, false, Compression: settings), cancellation.Token);
                // The token is checked again after each await, because a newer call may have
                // cancelled this one while it waited.
                cancellation.Token.ThrowIfCancellationRequested();
                using MemoryStream stream = new(value.Jpeg);
                using IRandomAccessStream random = stream.AsRandomAccessStream();
                BitmapImage bitmap = new();
                await bitmap.SetSourceAsync(random);
                cancellation.Token.ThrowIfCancellationRequested();
                // Preview and settings are stored together only after a full render, so they
                // always describe the same image.
                this.preview = value; this.settings = settings; image.Source = bitmap; UpdatePreviewZoom();
                message.Text = $"原檔 {value.OriginalBytes:N0} 位元組 · 預估 {value.EstimatedBytes:N0} 位元組（取樣 {value.SampleCount}/{value.Total} 頁）\n此頁約 {value.EffectiveDpi:F0} DPI。";
                dialog.IsPrimaryButtonEnabled = true;
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
            catch (Exception reason) { if (!cancellation.IsCancellationRequested) message.Text = ProcessingErrors.Describe(reason); }
            finally { if (ReferenceEquals(pending, cancellation)) pending = null; }
        }
        public void UpdatePreviewZoom()
        {
            // When zoom is on, the preview shows at its native size; otherwise it fits the viewer
            // minus 20, with a floor of 120, so a 100-wide viewer gives 120 wide by 220 high.
            image.Width = zoom.IsChecked == true && preview != null ? preview.Width : Math.Max(120, viewer.ActualWidth - 20);
            image.Height = zoom.IsChecked == true && preview != null ? preview.Height : 220;
        }
        /// <summary>
        /// Each input change restarts the debounced preview.
        /// </summary>
        public async void DpiChanged(object sender, SelectionChangedEventArgs e) => await UpdateCompressionPreview();
        public async void QualityChanged(object sender, SelectionChangedEventArgs e) => await UpdateCompressionPreview();
        public async void PageChanged(object sender, TextChangedEventArgs e) => await UpdateCompressionPreview();
        public void Resized(object sender, SizeChangedEventArgs e) => UpdatePreviewZoom();
        public void ZoomChecked(object sender, RoutedEventArgs e) => UpdatePreviewZoom();
        public void ZoomUnchecked(object sender, RoutedEventArgs e) => UpdatePreviewZoom();
        public async void Opened(ContentDialog sender, ContentDialogOpenedEventArgs e) => await UpdateCompressionPreview();
        /// <summary>
        /// Closing the dialog cancels any preview still in flight.
        /// </summary>
        public void Closed(ContentDialog sender, ContentDialogClosedEventArgs e) => pending?.Cancel();
    }
    private sealed partial class AssistDialog(MainWindow owner, string source, TextBlock notice)
    {
        public CancellationTokenSource? pending;
        /// <summary>
        /// closed is set only by the dialog's Closed handler, and running gates the primary button
        /// in Finding.
        /// </summary>
        public bool running, closed;
        public int generation;
        public Button? submit { get; set; }
        public Button? stop { get; set; }
        public TextBox? question { get; set; }
        public ComboBox? mode { get; set; }
        public ContentDialog? dialog { get; set; }
        public ListView? points { get; set; }
        public TextBox? quote { get; set; }
        public TextBlock? location { get; set; }
        public ProgressBar? progress { get; set; }
        public TextBlock? message { get; set; }
        /// <summary>
        /// Close only cancels pending work and completes at once.
        /// </summary>
        public Task Close() { pending?.Cancel(); return Task.CompletedTask; }
        /// <summary>
        /// Index 1 is the term-check mode; in the other mode the label depends on whether the
        /// question is blank.
        /// </summary>
        public void Mode() { submit!.Content = mode!.SelectedIndex == 1 ? "檢查用語" : string.IsNullOrWhiteSpace(question!.Text) ? "整理重點" : "詢問文件"; question.PlaceholderText = mode.SelectedIndex == 1 ? "可選填檢查重點，例如付款期限" : "留空整理重點，或輸入想詢問的問題"; }
        /// <summary>
        /// Any mode change discards earlier findings, quote and location, and disables the primary
        /// button, so no result from the previous mode can be confirmed.
        /// </summary>
        public void Changed() { Mode(); points!.ItemsSource = null; quote!.Text = location!.Text = ""; dialog!.IsPrimaryButtonEnabled = false; message!.Text = ""; notice.Text = mode!.SelectedIndex == 1 ? "疑慮僅為本機模型提出的待核對候選；每批最多五項，未列出不代表沒有風險。引用已核對原文，但理由及法律效果仍須人工判斷，未驗證法條或裁判。" : "引用已對回原文，不代表 AI 解讀必然正確。尚不納入排列工具新增的頁面。"; }
        public async void Current(object sender, RoutedEventArgs e) => await Ask();
        public void Selected(object sender, SelectionChangedEventArgs e) => Changed();
        public void Text(object sender, TextChangedEventArgs e) => Mode();
        /// <summary>
        /// Enter is marked handled before asking, so the key press has no other effect.
        /// </summary>
        public async void Key(object sender, KeyRoutedEventArgs e) { if (e.Key == VirtualKey.Enter) { e.Handled = true; await Ask(); } }
        public void Finding(object sender, SelectionChangedEventArgs e)
        {
            AssistancePoint? result = points!.SelectedItem as AssistancePoint;
            // No selected finding clears the quote; otherwise the finding text is shown above its
            // quoted source.
            quote!.Text = result == null ? "" : result.Text + "\n\n「" + result.Quote + "」";
            location!.Text = result?.Source.Location ?? "";
            // Confirming needs both a chosen finding and no request in progress.
            dialog!.IsPrimaryButtonEnabled = !running && result != null;
        }
        /// <summary>
        /// The closed flag is set before cancelling, so code that resumes after cancellation sees
        /// the dialog as gone.
        /// </summary>
        public void Closed(ContentDialog sender, ContentDialogClosedEventArgs e) { closed = true; pending?.Cancel(); }
    }
}
