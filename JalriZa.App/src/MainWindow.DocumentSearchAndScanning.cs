/*
 * Handles three main-window actions: switching a text job between reversible encoding and
 * permanent masking, scanning pages from an ImageScanner, and searching a PDF's text.
 * ChooseOutputMode and SearchDocument each build a ContentDialog, await it, and act only on the
 * primary button. The search dialog's event handlers are attached to a SearchSession, which
 * carries the job, token, controls and hits between them. ScanIntoFolder scans into a temporary
 * directory, passes the files to ScannerPageImport.Save, then deletes the directory.
 */
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using JalriZa.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Devices.Scanners;
using Windows.Storage;
using WinRT.Interop;
using Microsoft.UI.Text;

namespace JalriZa.App;

public sealed partial class MainWindow : Window
{
    private sealed partial class ScanProgress
    {
        /// <summary>
        /// ScanIntoFolder sets this from its message argument and calls it once before the scan
        /// starts.
        /// </summary>
        public Action<string> message;
    }

    private sealed partial class SearchSession
    {
        public MainWindow window;

        /// <summary>
        /// The job open when the search began; after the dialog closes it is compared by reference
        /// with the window's job, so a hit is never applied to another document.
        /// </summary>
        public Job document;

        /// <summary>
        /// Starts empty and is copied into searchHits only when the user goes to a page.
        /// </summary>
        public IReadOnlyList<DocumentSearchHit> found;

        public CancellationTokenSource cancellation;

        public CancellationToken token;

        public TextBox query;

        public TextBlock message;

        public ListView list;

        public ContentDialog dialog;

        public Button submit;
    }

    private async Task ChooseOutputMode()
    {
        // Does nothing without an open job or while another operation is running.
        if (job == null || busy)
        {
            return;
        }
        // Only text jobs offer the choice; other kinds get a status note and keep their output
        // mode.
        if (info?.Kind != "text")
        {
            status.Text = "PDF／圖片輸出為永久遮蔽。文字型 PDF 可從文件選單轉成文字後編碼。";
            return;
        }
        ComboBox mode = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        mode.Items.Add("可還原編碼（供 AI 整理）");
        mode.Items.Add("永久遮蔽（不可還原）");
        mode.SelectedIndex = job.UsesReversible ? 0 : 1;
        StackPanel panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(mode);
        // The copy button fills the clipboard at once, whatever the dialog's later result; its
        // action is synchronous, so it returns a completed task.
        panel.Children.Add(Button("複製給 AI 的代號規則", () =>
        {
            DataPackage package = new DataPackage();
            package.SetText("請整理這份已編碼文件。姓名王○頭、王○頭2，以及電○1等資料代號，和舊式〔Rxxxxxxxx〕、〔LR-XXXXXXXX-N〕都是完整代號，請逐字保留，包括圓圈○、括號、大小寫與數字；不得把○改成O或省略序號，不得猜測原文、重新編號、翻譯或拆開代號。可以重新排序、重複引用或省略整個代號。請輸出可選取文字的 ODT、DOCX、XLSX、PPTX、Markdown 或純文字；不要將代號轉成圖片。");
            Clipboard.SetContent(package);
            return Task.CompletedTask;
        }));
        panel.Children.Add(new TextBlock
        {
            Text = "AI 必須保留完整短代號，例如王○頭、王○頭2、電○1（也支援舊式代號），整理後可跨 Word、ODT、Excel、PowerPoint、Markdown 回填。私有還原檔含原文，勿交給 AI。切換模式後需重新確認並匯出。",
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 450
        });
        ContentDialog dialog = new ContentDialog
        {
            XamlRoot = root.XamlRoot,
            Title = "輸出方式",
            Content = panel,
            PrimaryButtonText = "套用",
            CloseButtonText = "取消"
        };
        // Cancelling leaves the job and its pages untouched.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }
        job.ReversibleOutput = mode.SelectedIndex == 0;
        // Every page is replaced with a copy marked unreviewed, so each page must be confirmed
        // again under the new mode.
        for (int i = 0; i < job.Pages.Count; i++)
        {
            job.Pages[i] = job.Pages[i] with { Reviewed = false };
        }
        // The job is saved before the current page is shown again and the view refreshed.
        store.Save(job);
        await Show(current);
        Refresh();
    }

    /// <summary>
    /// room is the page limit given to the feeder and to the import, and add and the progress
    /// reporter are passed through to ScannerPageImport.Save.
    /// </summary>
    private async Task ScanIntoFolder(ImageScanner scanner, ImageScannerScanSource source, string folder, int room, Action<string> add, Action<string> message, CancellationToken token)
    {
        ScanProgress progress = new ScanProgress { message = message };
        // An unknown source throws before any temporary directory exists.
        IImageScannerFormatConfiguration configuration = source switch
        {
            ImageScannerScanSource.Flatbed => scanner.FlatbedConfiguration,
            ImageScannerScanSource.Feeder => scanner.FeederConfiguration,
            ImageScannerScanSource.AutoConfigured => scanner.AutoConfiguration,
            _ => throw new InvalidDataException("請選擇有效的進紙來源。"),
        };
        // Formats are tried in the order PNG, JPEG, DIB, and the first one supported is set; a
        // device that supports none of them throws.
        if (configuration.IsFormatSupported(ImageScannerFormat.Png))
        {
            configuration.Format = ImageScannerFormat.Png;
        }
        else if (configuration.IsFormatSupported(ImageScannerFormat.Jpeg))
        {
            configuration.Format = ImageScannerFormat.Jpeg;
        }
        else if (configuration.IsFormatSupported(ImageScannerFormat.DeviceIndependentBitmap))
        {
            configuration.Format = ImageScannerFormat.DeviceIndependentBitmap;
        }
        else
        {
            throw new InvalidDataException("此裝置沒有可用的單頁影像格式。");
        }
        if (source == ImageScannerScanSource.Feeder)
        {
            // Only the feeder takes a page cap; for example, room 5 asks it for at most 5 pages.
            scanner.FeederConfiguration.MaxNumberOfPages = (uint)room;
        }
        DirectoryInfo temp = Directory.CreateTempSubdirectory("JalriZa-scan-");
        try
        {
            StorageFolder target = await StorageFolder.GetFolderFromPathAsync(temp.FullName);
            // This check runs before scanning, and AsTask(token) also lets the scan itself be
            // cancelled.
            token.ThrowIfCancellationRequested();
            progress.message("正在掃描文件…");
            ImageScannerScanResult result = await scanner.ScanFilesToFolderAsync(source, target).AsTask(token);
            await ScannerPageImport.Save(worker, result.ScannedFiles.Select(file => file.Path).ToArray(), temp.FullName, folder, room, token, add, progress.Report);
        }
        finally
        {
            // Cleanup runs after success, failure or cancellation; a failed delete throws an
            // IOException naming the path, which replaces any exception from the try block.
            try
            {
                temp.Delete(recursive: true);
            }
            catch (Exception exception)
            {
                throw new IOException("無法清理原文暫存資料夾，請在本機檢查：" + temp.FullName, exception);
            }
        }
    }

    private async Task SearchDocument()
    {
        SearchSession session = new SearchSession { window = this };
        if (busy)
        {
            return;
        }
        session.document = job;
        session.found = Array.Empty<DocumentSearchHit>();
        // Only a source path ending in .pdf, in any letter case, is accepted; anything else throws
        // instead of returning quietly.
        if (session.document == null || !Path.GetExtension(session.document.Source).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("請先開啟 PDF。");
        }
        session.cancellation = new CancellationTokenSource();
        try
        {
            session.token = session.cancellation.Token;
            session.query = new TextBox { PlaceholderText = "關鍵字、姓名或資料", MaxLength = 200 };
            session.message = Copy("搜尋文字層與已保存的 OCR；略過移除頁面，不改變遮蔽與審核狀態。", 12);
            // The list height is the root height minus 260, clamped to 180–420; a height of 600
            // gives 340, and 300 gives 180.
            session.list = new ListView
            {
                MaxHeight = Math.Max(180, Math.Min(420, root.ActualHeight - 260)),
                SelectionMode = ListViewSelectionMode.Single
            };
            StackPanel panel = new StackPanel { Spacing = 12 };
            panel.Children.Add(session.query);
            panel.Children.Add(session.message);
            // Go to page starts disabled.
            session.dialog = new ContentDialog
            {
                XamlRoot = root.XamlRoot,
                Title = "搜尋文件文字",
                Content = panel,
                PrimaryButtonText = "前往頁面",
                CloseButtonText = "關閉",
                IsPrimaryButtonEnabled = false
            };
            // The button's own action does nothing; searching is done by session.Search, attached
            // to Click.
            session.submit = Button("搜尋", () => Task.CompletedTask);
            session.submit.Click += session.Search;
            panel.Children.Add(session.submit);
            panel.Children.Add(session.list);
            session.list.SelectionChanged += session.SelectionChanged;
            session.dialog.Closed += session.Closed;
            // Returns without navigating if the dialog was dismissed or the window's job changed
            // while it was open.
            if (await session.dialog.ShowAsync() != ContentDialogResult.Primary || !ReferenceEquals(session.document, job))
            {
                return;
            }
            if (session.list.SelectedItem is not DocumentSearchHit hit)
            {
                return;
            }
            // The hits are copied into a new collection and the chosen hit is remembered before
            // its page is shown.
            searchHits = [.. session.found];
            selectedSearchHit = hit;
            await Show(hit.Page);
        }
        finally
        {
            // Disposed whether the dialog returned normally or threw.
            session.cancellation?.Dispose();
        }
    }
}
