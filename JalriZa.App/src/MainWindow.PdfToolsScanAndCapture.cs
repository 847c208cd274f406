/*
 * Runs part of the PDF tools dialog: it switches the controls between PDF modes and an image-list
 * mode, checks inputs before the primary button closes the dialog, picks files, and adds camera
 * photos or scanned pages to the image list. The shared field sources points at either photos or
 * pdfs, depending on the selected mode, so a pick appends to whichever list is active. The
 * capturing flag and the scanning token source block re-entry and closing. While either is active,
 * the body and the primary button are disabled. Camera and scan additions stop once photos holds
 * 2000 entries.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Windows.Media.Capture;
using JalriZa.Core;
using Windows.Devices.Scanners;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace JalriZa.App;

public sealed partial class MainWindow : Window
{
    private sealed partial class PdfToolsDialog
    {
        internal void ShowScanStatus(string message)
        {
            // The dialog title doubles as the status line, and ScanAsync restores the fixed title
            // when a scan ends.
            dialog.Title = message;
        }

        // Closing is held back while a scan or a camera capture is still running; closing during a scan stops it instead.
        internal void OnClosing(ContentDialog sender, ContentDialogClosingEventArgs args)
        {
            // scanning is non-null only while ScanAsync runs, so this close is refused and the
            // dialog stays open. Once the scan's finally has cleared the field, a further close
            // request goes through.
            if (scanning != null)
            {
                args.Cancel = true;
                StopScan();
                return;
            }
            // A camera capture can't be interrupted from here, so closing is refused until
            // CapturePhotoAsync's finally clears the flag.
            if (capturing) args.Cancel = true;
        }

        internal void UpdateMode()
        {
            // Index 4 is the image list and index 1 takes several PDFs. Both show the ordered list
            // instead of the single file box.
            var images = modeChoice.SelectedIndex == 4;
            var several = images || modeChoice.SelectedIndex == 1;
            // Swapping sources decides which list PickSourcesAsync appends to. The list shows file
            // names only and selects the first entry when there is one.
            sources = images ? photos : pdfs;
            list.ItemsSource = sources.Select(Path.GetFileName).ToArray();
            if (sources.Count > 0) list.SelectedIndex = 0;
            choose.Content = images ? "加入圖片…" : "選擇／加入 PDF…";
            list.Visibility = order.Visibility = several ? Visibility.Visible : Visibility.Collapsed;
            captureActions.Visibility = images ? Visibility.Visible : Visibility.Collapsed;
            photoPreview.Visibility = images ? Visibility.Visible : Visibility.Collapsed;
            // textPages appears only in modes 2 and 3, and range and remainder appear only in mode
            // 0.
            textPages.Visibility = modeChoice.SelectedIndex is 2 or 3 ? Visibility.Visible : Visibility.Collapsed;
            range.Visibility = remainder.Visibility = modeChoice.SelectedIndex == 0 ? Visibility.Visible : Visibility.Collapsed;
            @file.Visibility = several ? Visibility.Collapsed : Visibility.Visible;
            dialog.PrimaryButtonText = images ? "合併並開啟去識別化" : "開始並另存";
            note.Text = images
                ? "每張圖片是一頁。可點選預覽、調整順序，再合成含原文的 PDF。"
                : "這些工具會另存原始內容。拆合保留已儲存目錄或可用內頁書籤。";
        }

        internal void OnModeChanged(object sender, SelectionChangedEventArgs args)
        {
            UpdateMode();
        }

        internal void OnPrimaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs e)
        {
            // Mode 1 needs two or more PDFs, mode 4 at least one image, and every other mode a
            // single source path. For example, one PDF in mode 1 gives missing = true, and
            // cancelling the click keeps the dialog open with the reason in note.
            var missing = modeChoice.SelectedIndex switch
            {
                1 => pdfs.Count < 2,
                4 => photos.Count == 0,
                _ => source == null
            };
            if (missing)
            {
                e.Cancel = true;
                note.Text = modeChoice.SelectedIndex == 4 ? "請至少加入一張圖片。" : "請先選擇 PDF（合併至少兩份）。";
            }
        }

        internal Task<Settings> PrepareModels()
        {
            // Uses a copy of the saved settings with one model flag forced off, plus the owner's
            // processing token, so cancelling that run also cancels this preparation.
            return new Models(owner.store).Prepare(null, owner.processing.Token, owner.store.LoadSettings() with { UseQwen = false }, false);
        }

        internal Action<WorkerProgress> ReportMergeProgress(CancellationTokenSource currentRun)
        {
            // Updates are queued onto the window's dispatcher. When one runs, it is dropped unless
            // currentRun is still the active run, the owner is busy and the run isn't cancelled,
            // so a late report from an older run can't overwrite newer status.
            return update => owner.DispatcherQueue.TryEnqueue(() =>
            {
                if (owner.processing == currentRun && owner.busy && !currentRun.IsCancellationRequested)
                    owner.status.Text = $"已合成 {update.Completed}／{update.Total} 頁…";
            });
        }

        internal async Task PickSourcesAsync()
        {
            try
            {
                var picker = new FileOpenPicker();
                // A picker used from a desktop window must be bound to its handle before it is
                // shown.
                InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(owner));
                var images = modeChoice.SelectedIndex == 4;
                if (images)
                {
                    foreach (var extension in new[] { ".jpg", ".jpeg", ".png" })
                        picker.FileTypeFilter.Add(extension);
                }
                else
                {
                    picker.FileTypeFilter.Add(".pdf");
                }

                // Image mode and mode 1 append several files, and every other mode replaces the
                // single source.
                if (images || modeChoice.SelectedIndex == 1)
                {
                    var picked = await picker.PickMultipleFilesAsync();
                    if (picked.Count == 0) return;
                    // The old count lets the selection land on the first new file. For example, 3
                    // existing files plus 2 picked selects index 3. Repeated paths are not
                    // filtered.
                    var first = sources.Count;
                    sources.AddRange(picked.Select(f => f.Path));
                    list.ItemsSource = sources.Select(Path.GetFileName).ToArray();
                    list.SelectedIndex = first;
                }
                else
                {
                    var picked = await picker.PickSingleFileAsync();
                    if (picked != null)
                    {
                        source = picked.Path;
                        @file.Text = picked.Name;
                        textPages.Text = "";
                    }
                }
            }
            catch (Exception ex)
            {
                // Picker failures end up in note rather than propagating to the caller.
                note.Text = ProcessingErrors.Describe(ex);
            }
        }

        internal async Task ChangeCaptureFolderAsync()
        {
            try
            {
                // A cancelled folder picker yields null, which keeps the previous folder.
                captureFolder = await owner.PickCaptureFolder("儲存拍攝原文到此資料夾") ?? captureFolder;
            }
            catch (Exception ex)
            {
                note.Text = ProcessingErrors.Describe(ex);
            }
        }

        // Takes one photo with the camera, stores a copy in the capture folder and always removes the camera's temporary file.
        internal async Task CapturePhotoAsync()
        {
            if (capturing) return;
            if (photos.Count >= 2000)
            {
                note.Text = "合成清單已達 2000 頁，請先合成或移除部分圖片。";
                return;
            }
            capturing = true;
            body.IsEnabled = false;
            dialog.IsPrimaryButtonEnabled = false;
            try
            {
                // The folder is asked for only when none is set. Cancelling returns early, and the
                // outer finally still re-enables the controls.
                captureFolder ??= await owner.PickCaptureFolder("儲存拍攝原文到此資料夾");
                if (captureFolder == null) return;

                var photo = await new CameraCaptureUI(owner.AppWindow.Id)
                {
                    PhotoSettings = { Format = CameraCaptureUIPhotoFormat.Jpeg, AllowCropping = false }
                }.CaptureFileAsync(CameraCaptureUIMode.Photo);
                // Null means the camera UI closed without a photo.
                if (photo == null)
                {
                    note.Text = "未取得照片，可再拍一次或加入既有圖片。";
                    return;
                }

                try
                {
                    try
                    {
                        var target = Path.Combine(captureFolder, "拍攝原文.jpg");
                        // The worker saves a copy of the camera file toward target in the capture
                        // folder. The path it returns, not target, is what gets listed.
                        var request = new WorkerRequest("save-camera-photo", photo.Path, 0, null, target, null, 1600,
                            null, null, null, null, null, null, null, null, null, false, null, null, null,
                            null, null, null, null, null, null, false, null, null, null,
                            null, null, null, null, null, null, null, null, null, null,
                            null, null, null, null, null, null, false, null, null, null,
                            null, null, null, null, null, null, true, null, null, null,
                            null, null, null, null, null, null, null, null, null, false);
                        // CancellationToken.None keeps the save from being tied to any processing
                        // run.
                        var saved = await owner.worker.Request<string>(request, CancellationToken.None, null, null, null);
                        photos.Add(saved);
                        list.ItemsSource = photos.Select(Path.GetFileName).ToArray();
                        list.SelectedIndex = photos.Count - 1;
                        note.Text = "已加入 " + Path.GetFileName(saved) + "，可繼續拍攝下一頁。";
                    }
                    catch (Exception ex)
                    {
                        note.Text = ProcessingErrors.Describe(ex);
                    }
                }
                finally
                {
                    // This runs whether or not the save succeeded, so the camera's temporary file
                    // is always deleted. A failed delete appends its path to note instead of
                    // throwing.
                    try
                    {
                        await photo.DeleteAsync(StorageDeleteOption.PermanentDelete);
                    }
                    catch
                    {
                        note.Text += " · 相機暫存檔清理失敗，請在本機確認：" + photo.Path;
                    }
                }
            }
            catch (UnauthorizedAccessException)
            {
                note.Text = "請在 Windows 設定的「隱私權與安全性 → 相機」允許相機存取。";
            }
            catch (Exception ex)
            {
                note.Text = "無法使用相機，請確認裝置已連接，也可改用「加入圖片…」。 " + ProcessingErrors.Describe(ex);
            }
            finally
            {
                capturing = false;
                body.IsEnabled = true;
                dialog.IsPrimaryButtonEnabled = true;
                // changeFolder becomes visible only once a capture folder exists.
                changeFolder.Visibility = captureFolder == null ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        // Scans pages into the capture folder; closing the main window stops the scan and keeps the pages already added.
        internal async Task ScanAsync(ImageScanner scanner, ImageScannerScanSource scanSource)
        {
            // Only one scan runs at a time, and none starts during a camera capture.
            if (capturing || scanning != null) return;
            // This headroom is passed to ScanIntoFolder. For example, 1990 photos leaves 10.
            var remaining = 2000 - photos.Count;
            if (remaining <= 0)
            {
                note.Text = "合成清單已達 2000 頁，請先合成或移除部分圖片。";
                return;
            }

            // A local handler is used so the same delegate can be removed in finally. The token
            // source is disposed only after that finally has cleared scanning.
            using var currentScan = new CancellationTokenSource();
            void CancelScan(object sender, WindowEventArgs args) => currentScan.Cancel();

            // Setting scanning makes OnClosing stop the scan instead of closing the dialog.
            scanning = currentScan;
            body.IsEnabled = dialog.IsPrimaryButtonEnabled = false;
            dialog.CloseButtonText = "停止掃描";
            // before lets every exit path count and select only the pages added by this scan.
            var before = photos.Count;
            owner.Closed += CancelScan;
            try
            {
                try
                {
                    // Unlike the camera path, the folder is asked for on every scan and is not
                    // stored in captureFolder.
                    var folder = await owner.PickCaptureFolder("將掃描原文儲存到此資料夾");
                    if (folder == null) return;
                    await owner.ScanIntoFolder(scanner, scanSource, folder, remaining,
                        saved => photos.Add(saved),
                        message => dialog.Title = message, currentScan.Token);
                    note.Text = $"已加入 {photos.Count - before} 頁掃描原文。";
                }
                catch (OperationCanceledException)
                {
                    note.Text = $"已停止，保留這次已加入的 {photos.Count - before} 頁。";
                }
                catch (Exception ex)
                {
                    note.Text = $"掃描未完成，已加入 {photos.Count - before} 頁。 " + ProcessingErrors.Describe(ex);
                }
            }
            finally
            {
                // Unsubscribing first means a later window close can't cancel a disposed token
                // source.
                owner.Closed -= CancelScan;
                scanning = null;
                dialog.Title = "PDF 工具";
                // The list is rebuilt only when pages were added, with the selection set to the
                // first new page.
                if (photos.Count > before)
                {
                    list.ItemsSource = photos.Select(Path.GetFileName).ToArray();
                    list.SelectedIndex = before;
                }
                body.IsEnabled = dialog.IsPrimaryButtonEnabled = true;
                dialog.CloseButtonText = "取消";
            }
        }
    }
}
