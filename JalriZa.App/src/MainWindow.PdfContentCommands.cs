/*
 * Drives the main window's PDF content-editing panel. It gates controls on shared flags
 * (contentWorking, contentLoading, choosingContentPage, closed, quitting), sends page and edit
 * requests to the worker, and applies each reply only if it is still current. LoadContentPageAsync
 * reads the draft status when needed, then inspects and previews one page. A generation counter
 * and linked cancellation sources let a newer load or command supersede older work.
 * RunContentCommandAsync runs one edit or export at a time and then always reloads the page from a
 * fresh status, so the view matches the saved draft.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Security.Cryptography;
using Windows.Storage;
using Windows.Storage.Pickers;
using JalriZa.Core;
using WinRT.Interop;
using Windows.UI;
using System.Runtime.InteropServices;

namespace JalriZa.App;

public sealed partial class MainWindow
{
    /// <summary>
    /// Editing needs a loaded state and page inventory, with no load, command, page choice, close
    /// or quit in progress; the editing controls and the apply button depend on this.
    /// </summary>
    private bool ContentReady => contentState is not null && contentInventory is not null && !contentLoading && !contentWorking
        && !choosingContentPage && !closed && !quitting;

    /// <summary>
    /// Clamping maps a selected index of -1 to "replace-text" and any index above 4 to
    /// "replace-image", so a tool name is always returned.
    /// </summary>
    private string SelectedContentTool() => new[]
    {
        "replace-text", "insert-text", "insert-image", "move-image", "replace-image"
    }[Math.Clamp(contentTool.SelectedIndex, 0, 4)];

    /// <summary>
    /// Each command carries the loaded state's fingerprints and revision, which tie it to the draft
    /// it was built from. Only "inspect" and "preview" send the current page; every other action
    /// sends 0. contentState must be non-null here.
    /// </summary>
    private PdfContentCommand ContentCommand(string action, PdfContentChange? change = null)
        => new(action, contentState!.Fingerprint, contentState.Revision,
            contentState.CurrentFingerprint, action is "inspect" or "preview" ? contentNumber : 0, change);

    /// <summary>Apply availability and state without awaiting the work that owns a command.</summary>
    private void UpdateContentAvailability()
    {
        // This is looser than ContentReady because it needs no inventory and allows a load in
        // progress. Page navigation therefore stays usable while a page loads, and a new load
        // cancels the pending one.
        var readyForCommand = contentState is not null && !contentWorking && !choosingContentPage
            && !closed && !quitting;
        openContentCopy.Visibility = exportedContentCopy is null ? Visibility.Collapsed : Visibility.Visible;
        openContentCopy.IsEnabled = ContentReady && exportedContentCopy is not null;
        previousContentPage.IsEnabled = readyForCommand && contentNumber > 0;
        // The null-forgiving access is reached only when readyForCommand is true, which already
        // implies contentState is non-null.
        nextContentPage.IsEnabled = readyForCommand && contentNumber + 1 < contentState!.PageCount;
        goContentPage.IsEnabled = contentPageInput.IsEnabled = readyForCommand;
        // Reload does not need a loaded state, so a failed first load can be retried.
        reloadContent.IsEnabled = !contentWorking && !choosingContentPage && !closed && !quitting;
        undoContent.IsEnabled = readyForCommand && !contentLoading && contentState.CanUndo;
        redoContent.IsEnabled = readyForCommand && !contentLoading && contentState.CanRedo;
        cancelContent.IsEnabled = contentLoading || contentWorking;
        exportContent.IsEnabled = readyForCommand && !contentLoading && contentInventory is not null;
        contentTool.IsEnabled = contentText.IsEnabled = contentFontButton.IsEnabled = contentPictureButton.IsEnabled
            = contentSize.IsEnabled = clearContentDraft.IsEnabled = ContentReady;
        contentPage.IsHitTestVisible = ContentReady;
        var tool = SelectedContentTool();
        contentText.Visibility = contentFontLabel.Visibility = contentFontButton.Visibility =
            tool is "replace-text" or "insert-text" ? Visibility.Visible : Visibility.Collapsed;
        contentSize.Visibility = tool == "insert-text" ? Visibility.Visible : Visibility.Collapsed;
        contentPictureButton.Visibility = contentPictureLabel.Visibility =
            tool is "insert-image" or "replace-image" ? Visibility.Visible : Visibility.Collapsed;
        // Each tool requires its own inputs. For example, insert-text needs a drawn box, a chosen
        // font file and non-blank text.
        applyContent.IsEnabled = ContentReady && tool switch
        {
            "replace-text" => contentTextIds.Length > 0 && !string.IsNullOrWhiteSpace(contentText.Text),
            "insert-text" => contentBounds is not null && contentFontPath is not null
                && !string.IsNullOrWhiteSpace(contentText.Text),
            "insert-image" => contentBounds is not null && contentImagePath is not null,
            "move-image" => contentImageId is not null && contentBounds is not null,
            "replace-image" => contentImageId is not null && contentImagePath is not null,
            _ => false
        };
        // With page index 2 of 10 at revision 3, the label reads "3 / 10 · 草稿 3".
        contentPageLabel.Text = contentState is null
            ? "" : $"{contentNumber + 1} / {contentState.PageCount} · 草稿 {contentState.Revision}";
        contentHint.Text = tool switch
        {
            "replace-text" => "在頁面上點選或框選同一行文字，再修改右方內容。",
            "move-image" => "先點圖片，再拖曳框出新位置與尺寸。",
            "replace-image" => "點選圖片後選擇替換檔，保留原位置與尺寸。",
            _ => "在頁面上拖曳框出位置，再按「套用並儲存草稿」。"
        };
    }

    /// <summary>
    /// The apply button depends on these selection fields, so availability is refreshed after they
    /// are reset.
    /// </summary>
    private void ClearContentSelection()
    {
        contentTextIds = [];
        contentImageId = null;
        contentBounds = null;
        contentSelectedText = "";
        contentText.Text = "";
        contentSelected.Text = "尚未選取";
        contentPage.Selection([], null, null);
        UpdateContentAvailability();
    }

    /// <summary>
    /// Finished tasks are pruned on every add, so the list holds only work that may still be
    /// running.
    /// </summary>
    private void Remember(Task task)
    {
        contentTasks.RemoveAll(t => t.IsCompleted);
        contentTasks.Add(task);
    }

    private async Task LoadContentPageAsync(int target, bool refresh = false)
    {
        // While a command runs, its own finally block performs the reload, so a load started now
        // is refused.
        if (closed || contentWorking || choosingContentPage || quitting) return;
        contentRendering?.Cancel();
        // The source is linked to contentLifetime, so ending that lifetime also stops this load.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(contentLifetime.Token);
        contentRendering = cts;
        // Every later load or command increments contentGeneration. After each await, a mismatched
        // ticket means a newer request owns the view, and the results are dropped.
        var ticket = ++contentGeneration;
        contentLoading = true;
        contentNumber = Math.Max(0, target);
        // Clearing the inventory turns ContentReady off until this load finishes.
        contentInventory = null;
        contentPage.Show(null, null, null);
        ClearContentSelection();
        UpdateContentAvailability();
        try
        {
            if (refresh || contentState is null)
            {
                var status = await worker.Request<PdfContentStatus>(
                    new WorkerRequest("pdf-content", source,
                        Content: new PdfContentCommand("show", null, null, null, 0, null)), cts.Token);
                cts.Token.ThrowIfCancellationRequested();
                if (closed || ticket != contentGeneration) return;
                contentState = status;
            }
            cts.Token.ThrowIfCancellationRequested();
            if (closed || ticket != contentGeneration) return;
            // For example, a target of 12 with 10 pages becomes 9. If PageCount is 0, Math.Clamp
            // throws because its maximum is below its minimum, and the error is reported by the
            // general catch.
            contentNumber = Math.Clamp(contentNumber, 0, contentState.PageCount - 1);
            // The state and page this request was built from are kept, so RequireCurrent can check
            // the preview and inspection against them before anything is shown.
            var expectedState = contentState;
            var expectedPage = contentNumber;
            UpdateContentAvailability();
            var objects = await worker.Request<PdfContentInspection>(
                new WorkerRequest("pdf-content", source, Content: ContentCommand("inspect")), cts.Token);
            var rendered = await worker.Request<PdfContentPreview>(
                new WorkerRequest("pdf-content", source, 0, null, null, null, 2000,
                    Content: ContentCommand("preview")), cts.Token);
            PdfContentSelection.RequireCurrent(expectedState, expectedPage, rendered, objects);
            var bitmap = Bitmap(rendered.Raster);
            cts.Token.ThrowIfCancellationRequested();
            if (closed || ticket != contentGeneration) return;
            contentInventory = objects;
            contentPage.Show(rendered.Raster, bitmap, objects);
            message.Text = $"草稿已讀取；已修改 {contentState.ChangedPages.Length} 頁。" +
                (contentState.OCRPages.Length == 0 ? "" :
                 $"其中 {contentState.OCRPages.Length} 頁改過圖片，另存後須重新辨識。");
        }
        catch (OperationCanceledException)
        {
            if (!closed && ticket == contentGeneration)
                message.Text = "已停止載入；可切換頁面或重新讀取。";
        }
        catch (Exception exception) { if (!closed && ticket == contentGeneration) message.Text = ProcessingErrors.Describe(exception); }
        finally
        {
            // contentRendering is cleared only if no newer load has replaced it.
            if (ReferenceEquals(contentRendering, cts)) contentRendering = null;
            // Only the current load clears contentLoading. A stale load leaves the flag to the
            // load that superseded it.
            if (!closed && ticket == contentGeneration)
            {
                contentLoading = false;
                UpdateContentAvailability();
            }
        }
    }

    private async Task RunContentCommandAsync(string action, PdfContentChange? change = null)
    {
        if (!ContentReady) return;
        // contentWorking makes LoadContentPageAsync return early and disables most controls until
        // the finally block clears it.
        contentWorking = true;
        exportedContentCopy = null;
        output = null;
        reveal.Visibility = Visibility.Collapsed;
        // A pending page load is cancelled, and the generation is bumped so its late results are
        // discarded.
        contentRendering?.Cancel();
        ++contentGeneration;
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(contentLifetime.Token);
        contentOperation = cts;
        UpdateContentAvailability();
        string resultMessage = "";
        try
        {
            if (action == "export")
            {
                // The copy goes to the configured output folder, or beside the source if none is
                // set. Its name is the source name plus a yyyyMMdd_HHmmss timestamp and six hex
                // characters from a new GUID, so repeated exports do not collide.
                var folder = store.LoadSettings().OutputDirectory ?? Path.GetDirectoryName(source)!;
                output = Path.Combine(folder, Path.GetFileNameWithoutExtension(source)
                    + "_編輯副本_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_"
                    + Guid.NewGuid().ToString("N")[..6] + ".pdf");
                var result = await worker.Request<PdfContentExportResult>(new WorkerRequest(
                    "pdf-content", source, Content: ContentCommand(action), Output: output), cts.Token);
                resultMessage = "已另存編輯副本；原件未變動。請重新開啟副本辨識及檢查遮蔽。"
                    + (result.Archive.Warning is null ? "" : " " + result.Archive.Warning);
                exportedContentCopy = result;
                if (!closed) reveal.Visibility = Visibility.Visible;
            }
            else
            {
                // Every non-export action returns the new draft status, which replaces the stored
                // state.
                contentState = await worker.Request<PdfContentStatus>(new WorkerRequest("pdf-content", source,
                    Content: ContentCommand(action, change)), cts.Token);
                resultMessage = "草稿已保存，可跨日復原。";
            }
        }
        catch (OperationCanceledException) { resultMessage = "已停止工作；正在核對草稿。若剛才正在另存，請一併確認輸出位置。"; }
        catch (Exception exception) { resultMessage = ProcessingErrors.Describe(exception) + " 已重新讀取草稿，請核對後再操作。"; }
        finally
        {
            // The flags are cleared before reloading because LoadContentPageAsync refuses to run
            // while contentWorking is set. Refreshing re-reads the status even after a failure or
            // cancellation.
            contentOperation = null;
            contentWorking = false;
            if (!closed)
            {
                UpdateContentAvailability();
                await LoadContentPageAsync(contentNumber, true);
                // The command's message is shown only if the reload produced an inventory;
                // otherwise the reload's own message stays visible.
                if (contentInventory is not null) message.Text = resultMessage;
            }
        }
    }

    /// <summary>
    /// Progress is marshalled to the UI thread and applied only while the same request generation
    /// is still running and the window is not closing, so late reports from an earlier job are
    /// ignored.
    /// </summary>
    private Action<WorkerProgress> ReportProgress(int request) => p =>
        root.DispatcherQueue.TryEnqueue(() =>
        {
            if (!closing && generation == request && running)
                count.Text = $"{p.Stage}：{p.Completed}／{p.Total} · 可取消";
        });
}
