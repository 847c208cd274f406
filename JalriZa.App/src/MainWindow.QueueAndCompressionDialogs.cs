/*
 * Two dialogs on the main window. The first gathers files for a project's batch queue, either
 * picked here or passed in, then lets the user choose an existing project or name a new one. The
 * second previews a compressed, redacted copy of the open PDF at a chosen DPI cap and JPEG quality
 * for one output page, then saves it. Both build their controls in code, wrap them in a scroll
 * view capped by the window root's height, and show a ContentDialog. The queue dialog ends in
 * ShowBatchQueue with the target project id. The compression dialog sends requests to the worker
 * and hands the last previewed settings and proof to ExportCopy.
 */
using Microsoft.UI;
using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using WinRT.Interop;
using JalriZa.Core;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Pickers;

namespace JalriZa.App;

public sealed partial class MainWindow : Window
{
    private async Task AddFilesToProjectAsync(string[]? sources, bool addFiles)
    {
        // The file picker opens only when files were requested and none were supplied; with
        // addFiles false and no sources, the dialog lists no files and ShowBatchQueue receives
        // null.
        if (addFiles && sources == null)
        {
            var picker = new FileOpenPicker();
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
            foreach (var extension in FolderDiscovery.FileExtensions) picker.FileTypeFilter.Add(extension);
            var files = await picker.PickMultipleFilesAsync();
            // Cancelling the picker ends here without showing the dialog.
            if (files.Count == 0) return;
            sources = [.. files.Select(file => file.Path)];
        }
        var projects = new Projects(store);
        var choices = projects.Snapshot();
        var destination = new ComboBox
        {
            Header = "案件／工作清單",
            PlaceholderText = "選擇案件",
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        // Item 0 is always the create-new entry, so project i of choices sits at item i+1; the
        // destination lookup after the dialog closes undoes this offset.
        destination.Items.Add("建立新的案件工作清單");
        foreach (var project in choices) destination.Items.Add(project.Name);
        // The preferred project is the active project, else the open job's project, else the last
        // queue target.
        var preferred = activeProject ?? job?.ProjectId ?? lastQueueProject;
        var preferredIndex = choices.FindIndex(project => project.Id == preferred);
        // With no projects, item 0 (create new) is chosen; a preferred project at index 2 selects
        // item 3; a single non-preferred project selects item 1; several with none preferred leave
        // nothing selected, which keeps the primary button disabled.
        destination.SelectedIndex = choices.Count == 0 ? 0 : preferredIndex >= 0 ? preferredIndex + 1 :
            choices.Count == 1 ? 1 : -1;
        var panel = new StackPanel { Spacing = 12 };
        if (sources != null)
        {
            panel.Children.Add(new TextBlock
            {
                Text = $"待加入 {sources.Length} 份檔案", TextWrapping = TextWrapping.Wrap
            });
            panel.Children.Add(new ListView
            {
                ItemsSource = sources.Select(Path.GetFileName).ToArray(),
                SelectionMode = ListViewSelectionMode.None,
                MaxHeight = 140
            });
        }
        panel.Children.Add(destination);
        var name = new TextBox
        {
            Header = "新案件名稱", MaxLength = 120, Text = "批次工作 " + DateTime.Now.ToString("yyyy-MM-dd")
        };
        panel.Children.Add(name);
        var dialogScroll = WindowLayout.Scroll(panel);
        // The scroll area ends 240 px short of the root's current height but never drops below 120
        // px, so a 600 px root gives 360.
        dialogScroll.MaxHeight = Math.Max(120, root.ActualHeight - 240);
        var dialog = new ContentDialog
        {
            XamlRoot = root.XamlRoot, Title = sources == null ? "工作清單" : "加入檔案到佇列", Content = dialogScroll,
            CloseButtonText = "取消"
        };
        // Picking a project is enough to enable the button, while the create-new entry also needs
        // a name that NormalizeCaseName accepts.
        void SyncDialog()
        {
            dialog.PrimaryButtonText = destination.SelectedIndex == 0 ?
                "建立並加入佇列" : "切換案件並加入佇列";
            dialog.IsPrimaryButtonEnabled = destination.SelectedIndex > 0 ||
                destination.SelectedIndex == 0 && CaseReferenceTable.NormalizeCaseName(name.Text) != null;
        }
        destination.SelectionChanged += (_, _) => SyncDialog();
        name.TextChanged += (_, _) => SyncDialog();
        SyncDialog();
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        // The project is created only after confirmation, so cancelling never leaves an empty
        // project behind.
        var target = destination.SelectedIndex == 0 ? projects.Create(name.Text).Id :
            choices[destination.SelectedIndex - 1].Id;
        await ShowBatchQueue(Guid.Parse(target), sources);
    }
    private async Task ExportCompressedAsync()
    {
        // The job is captured here so a later switch can be detected before saving.
        var source = job ?? throw new InvalidOperationException("請先開啟已辨識的 PDF。");
        if (!Path.GetExtension(source.Source).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("請開啟 PDF 後再壓縮。");
        var state = new PageArrangementStore(store).Load(source.Fingerprint, source.Pages.Count);
        // The count is the number of pages in the resolved output selection, and the preview page
        // number is checked against it.
        var countSelection = OutputPageSelection.Resolve(source, store, state);
        var count = countSelection.Length;
        if (count == 0) throw new InvalidOperationException("沒有可匯出的頁面。");
        var panel = new StackPanel { Spacing = 8 };
        // Index 2 selects 144 DPI here and 75 quality below as the defaults.
        var dpi = new ComboBox { Header = "解析度上限（DPI）", ItemsSource = new[] { 72, 96, 144, 200, 300 }, SelectedIndex = 2 };
        var quality = new ComboBox
        {
            Header = "JPEG 品質（越高越清晰）",
            ItemsSource = new[] { 35, 55, 75, 85, 95 }, SelectedIndex = 2
        };
        var page = new TextBox { Header = $"預覽輸出頁次（1–{count}）", Text = "1" };
        var zoom = new CheckBox { Content = "原尺寸檢查小字" };
        var image = new Image { Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform };
        var viewer = new ScrollViewer
        {
            Content = image,
            Height = 240,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollMode = ScrollMode.Enabled
        };
        var message = new TextBlock { TextWrapping = TextWrapping.Wrap };
        foreach (UIElement item in new UIElement[]
        { dpi, quality, page, message, zoom, viewer }) panel.Children.Add(item);
        var dialogScroll = WindowLayout.Scroll(panel);
        dialogScroll.MaxHeight = Math.Max(120, root.ActualHeight - 220);
        var dialog = new ContentDialog
        {
            XamlRoot = root.XamlRoot, Title = "壓縮遮蔽 PDF", Content = dialogScroll,
            PrimaryButtonText = "另存壓縮副本", CloseButtonText = "取消", IsPrimaryButtonEnabled = false
        };
        // The preview and settings are set together only when a preview succeeds, so a confirmed
        // export always uses the values the user saw.
        CompressionPreview? preview = null;
        PdfCompression? settings = null;
        Task? pending = null;
        CancellationTokenSource? previewRequest = null;
        // The newest preview replaces any older one; the button acts only on the settings shown.
        async Task PreviewCompressionAsync(bool immediate)
        {
            // Cancelling the previous request and registering this one makes each newer call
            // supersede any preview still in flight.
            previewRequest?.Cancel();
            using var cancellation = new CancellationTokenSource();
            previewRequest = cancellation;
            try
            {
                // Clearing these first stops the button from exporting a stale preview while a new
                // one is pending or has failed.
                dialog.IsPrimaryButtonEnabled = false; preview = null; image.Source = null;
                if (!int.TryParse(page.Text, out var pageNumber) || pageNumber < 1 || pageNumber > count) { message.Text = $"請輸入 1 到 {count} 的輸出頁次。"; return; }
                var chosen = new PdfCompression((int)dpi.SelectedItem, (int)quality.SelectedItem);
                message.Text = "正在預覽遮蔽結果並估算大小…";
                // Keystrokes and picker changes come in bursts; a short pause lets the last one win.
                if (!immediate) await Task.Delay(250, cancellation.Token);
                // The worker takes a zero-based page index, hence pageNumber - 1.
                var value = await worker.Request<CompressionPreview>(new WorkerRequest("compression-preview", source.Source, pageNumber - 1, null, null, source, 1600, Compression: chosen), cancellation.Token);
                var bitmap = await PngImage(value.Jpeg);
                // Decoding the image can finish after a newer request has begun, so the token is
                // checked again before the shared state is written.
                cancellation.Token.ThrowIfCancellationRequested();
                preview = value; settings = chosen; image.Source = bitmap; FitCompressionPreview();
                message.Text = $"原檔 {value.OriginalBytes:N0} 位元組 · 預估 {value.EstimatedBytes:N0} 位元組（取樣 {value.SampleCount}/{value.Total} 頁）\n此頁約 {value.EffectiveDpi:F0} DPI。";
                dialog.IsPrimaryButtonEnabled = true;
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
            catch (Exception reason) { if (!cancellation.IsCancellationRequested) message.Text = ProcessingErrors.Describe(reason); }
            finally { if (ReferenceEquals(previewRequest, cancellation)) previewRequest = null; }
        }
        // Each control change starts a new preview task and keeps it in pending.
        void Compress(bool immediate) => pending = PreviewCompressionAsync(immediate);
        void CompressionChanged(object sender, SelectionChangedEventArgs args) => Compress(false);
        // Unzoomed the page fits the viewer; zoomed it is shown at its own pixel size.
        void FitCompressionPreview()
        {
            // When unzoomed, the width follows the viewer minus 20 px with a floor of 120, so a
            // 300 px viewer gives 280 and a 100 px viewer gives 120.
            image.Width = zoom.IsChecked == true && preview != null ? preview.Width : Math.Max(120, viewer.ActualWidth - 20);
            image.Height = zoom.IsChecked == true && preview != null ? preview.Height : 220;
        }
        dpi.SelectionChanged += (sender, args) => CompressionChanged(sender, args);
        quality.SelectionChanged += (sender, args) => CompressionChanged(sender, args);
        page.TextChanged += (_, _) => Compress(false);
        // Resizing or toggling zoom before any image has loaded does nothing.
        viewer.SizeChanged += (_, _) => { if (image.Source != null) FitCompressionPreview(); };
        zoom.Checked += (_, _) => { if (image.Source != null) FitCompressionPreview(); };
        zoom.Unchecked += (_, _) => { if (image.Source != null) FitCompressionPreview(); };
        // The first preview runs when the dialog opens, without the debounce delay.
        dialog.Opened += (_, _) => Compress(true);
        // Every close, confirmed or not, clears the compressing flag and trims the assembly cache.
        dialog.Closed += (_, _) => { compressing = false; AssemblyCache.Trim(store); };
        // A confirmation without any successful preview exports nothing.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary ||
            preview is null || settings is null) return;
        // The export is refused if another job has been opened or work is running, since the
        // preview belongs to the captured job.
        if (job != source || busy) throw new InvalidOperationException("工作已變更，請重新預覽。");
        await ExportCopy(null, null, settings, preview.Proof);
    }
}
