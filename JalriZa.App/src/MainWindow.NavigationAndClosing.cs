/*
 * Drives page navigation, mask edits, file drops and the main window's close sequence, and
 * supplies static label and layout helpers. Navigation checks `job` against either
 * `readerSections` (in reader mode) or `job.Pages`, then moves through `Show`, mostly wrapped in
 * `Guard`. Edits, undo and redo go through `Change` and `workflow`. Closing takes two passes:
 * `MainClosing` cancels the first close until `pendingToolShutdown` settles, then closes again
 * with `allowMainClose` set, and `MainClosed` releases child windows and background work.
 */
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using JalriZa.Core;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.UI;
using WinRT.Interop;

namespace JalriZa.App;

public sealed partial class MainWindow : Window
{
    static readonly string[] Extensions = FolderDiscovery.FileExtensions.ToArray();
    static readonly string[] ReviewKinds = ["name", "nationalID", "phone", "email", "account", "address", "birthDate",
        "organization", "passport", "businessID", "licensePlate", "location", "manual"];

    async Task Jump()
    {
        // The typed number is 1-based and counts sections in reader mode, pages otherwise. With 5
        // pages, "5" shows index 4, while "0", "6" or non-numeric text returns without a message.
        if (!int.TryParse(goTo.Text, out var target) || job is null ||
            target <= 0 || target > (IsReader ? readerSections.Length : job.Pages.Count))
            return;
        // In reader mode the jump lands on the first unit of the chosen section.
        await Show(IsReader ? readerSections[target - 1].Units[0] : target - 1);
    }

    async Task NextPending()
    {
        if (job is null || busy) return;
        if (info?.Kind == "pdf")
        {
            // When `PdfReviewNavigation` finds no next page, the count of pages that are not
            // removed, not reviewed and have no result decides which status message appears.
            if (PdfReviewNavigation.Next(job, current) is { } nextPage) await Guard(() => Show(nextPage));
            else
            {
                int remaining = job.Pages.Count(page => !page.Removed && !page.Reviewed && !PdfReviewNavigation.HasResult(page));
                status.Text = remaining == 0 ? "目前沒有待檢查的頁面。" : $"尚有 {remaining} 頁未辨識，可繼續辨識或直接匯出目前結果。";
            }
            return;
        }
        if (IsReader)
        {
            // Reader mode scans sections from the start, not from `current`, and shows the first
            // one holding any unit that is neither reviewed nor removed.
            var section = readerSections.FirstOrDefault(s => s.Units.Any(i => !job.Pages[i].Reviewed && !job.Pages[i].Removed));
            if (section is not null) await Guard(() => Show(section.Units[0]));
            return;
        }
        // Wraps around, starting just after `current` and ending on `current` itself. With 4 pages
        // and `current` 2, the order is 3, 0, 1, 2. A result of -1 means every page is reviewed or
        // removed, so nothing is shown.
        int next = Enumerable.Range(1, job.Pages.Count)
            .Select(offset => (current + offset) % job.Pages.Count)
            .FirstOrDefault(i => !job.Pages[i].Removed && !job.Pages[i].Reviewed, -1);
        if (next >= 0) await Guard(() => Show(next));
    }

    sealed record ReferenceRow(CaseReference Value)
    {
        /// <summary>
        /// This text is shown in lists: the label on the first line, then the source and target
        /// names.
        /// </summary>
        public override string ToString() => $"{Value.Label}\n{Value.From.SourceName} → {Value.To.SourceName}";
    }

    Task CancelSelected() => Change(() =>
    {
        // The selected mask is disabled rather than deleted and tagged "manual". Clearing
        // `Reviewed` makes `NextPending` return to this page. With no selection nothing is edited.
        if (selectedMask is not null)
            workflow.Edit(job, current, p => p with
            {
                Masks = [.. p.Masks.Select(m => m.Id == selectedMask ? m with { Enabled = false, Origin = "manual" } : m)],
                Reviewed = false
            });
    });

    void RefreshMasks()
    {
        // While busy, the mask layer ignores hit testing and every control child is disabled.
        // Grouped review is rebuilt only when idle.
        masks.IsHitTestVisible = !busy;
        if (!busy) RefreshGroupedReview();
        foreach (var b in masks.Children.OfType<Control>()) b.IsEnabled = !busy;
    }

    internal static Grid Field(string title, TextBox text)
    {
        // The title row sizes to its content and the text box fills the remaining height.
        var grid = new Grid { RowSpacing = 5 };
        grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
        grid.Children.Add(Copy(title, 15));
        Grid.SetRow(text, 1);
        grid.Children.Add(text);
        return grid;
    }

    // The way back from a split or saved-selection PDF to its source work runs through
    // RestoreOriginalAsync, which lists the local split records and resolves the chosen origin.
    Task ShowWorkspaceOrigins() => RestoreOriginalAsync();

    async Task<WorkspaceOrigin> ResolveWorkspaceOrigin(string output, string id, string source, int? outputPage = null)
    {
        // `busy` covers the whole worker request and is cleared in `finally`, so the UI is
        // re-enabled even if the request throws.
        busy = true;
        Refresh();
        try
        {
            return (await worker.Request<WorkspaceOriginResolution>(new(
                "workspace-origin-resolve", output, 0, WorkspaceRecordID: id, LocatedSource: source, WorkspaceOutputPage: outputPage))).Origin;
        }
        finally
        {
            busy = false;
            Refresh();
        }
    }

    async void Drop(object _, DragEventArgs e)
    {
        // The event is marked handled before the asynchronous work starts.
        e.Handled = true;
        await Guard(async () =>
        {
            var paths = await QueueDrop.ReadPaths(e);
            // Several paths, a busy window or any running batch window send the drop to the
            // project queue. Only a single path while idle replaces the open document.
            if (paths.Length > 1 || busy || batchWindows.Values.Any(window => window.IsRunning))
                await AddFilesToProjectAsync(paths, false);
            else await Open(paths[0]);
        });
    }

    /// <summary>
    /// A preview size change resets gesture state and redraws. The pointer and selection handlers
    /// below only reset gesture state.
    /// </summary>
    void PreviewSize(object sender, RangeBaseValueChangedEventArgs e) { ClearGesture(); Draw(); }
    void ResetPan(object sender, PointerRoutedEventArgs e) => ClearGesture();
    void EndPan(object sender, PointerRoutedEventArgs e) => ClearGesture();
    void ReviewTextChanged(object sender, SelectionChangedEventArgs e) => ClearGesture();

    Task Back() => Navigate(-1);

    Task Next() => Navigate(1);

    Task NextFind() => NavigateSearch(1);

    Task PreviousFind() => NavigateSearch(-1);

    Task Undo() => Change(() => workflow.Undo(job));

    Task Redo() => Change(() => workflow.Redo(job));

    async void MainClosing(AppWindow _, AppWindowClosingEventArgs e)
    {
        // The close goes ahead untouched when it was already approved or no tool is waiting to
        // shut down.
        if (allowMainClose || !pendingToolShutdown.HasParticipants) return;
        e.Cancel = true;
        // The close is cancelled either way. Further close attempts while preparation runs are
        // ignored.
        if (preparingMainClose) return;
        preparingMainClose = true;
        // Input to the whole window is blocked while `Prepare` runs.
        root.IsHitTestVisible = false;
        status.Text = "正在保存表格工作，完成後關閉…";
        bool settled = await pendingToolShutdown.Prepare();
        preparingMainClose = false;
        root.IsHitTestVisible = true;
        // On success `allowMainClose` lets the re-entered `Close` pass the first check. On failure
        // the window stays open and the status explains why.
        if (settled)
        {
            allowMainClose = true;
            base.Close();
        }
        else status.Text = "尚未關閉：表格儲存未完成、等待逾時或工作清單已變更。請到表格工具查看狀態並重試。";
    }

    void MainClosed(object _, WindowEventArgs args)
    {
        // Each child window and background job is closed or cancelled. The null-conditional calls
        // skip the ones that were never created.
        presentationReading?.Close();
        windowClosed = true;
        ClearOfficeRevisionSelection();
        keywordWork?.Cancel();
        officeSetupWindow?.Close();
        searchablePdfWindow?.Close();
        analysisOptions?.Close();
        processing?.Cancel();
        rendering?.Cancel();
        officeRendering?.Cancel();
        officeDetailLoading?.Cancel();
        officeFocusWork?.Cancel();
        ReleaseOfficePreview();
    }

    OfficePreviewRecovery RecoverOfficePreviews()
    {
        // Recovers cached Office layouts kept in the "office-layouts" folder under the store root.
        return OfficePreviewCache.Recover(
            Path.Combine(store.Root, "office-layouts"), 128);
    }

    void RecoverPdfPreviews()
    {
        var recovery = PdfSourcePreviewCache.RecoverAbandoned(store, 256);
        // Logs how many abandoned PDF preview entries were removed, in use, retained or stopped by
        // the limit.
        StartupDiagnostics.Stage($"批註暫存回收：清除 {recovery.Removed}、使用中 {recovery.InUse}、保留 {recovery.Retained}、達上限 {recovery.Limited}");
    }

    /// <summary>
    /// For pasted pages the label shows `SourcePage` negated, so -3 displays as 3. Original pages
    /// are shown 1-based.
    /// </summary>
    internal static string ArrangementLabel(PdfPageArrangementItem item) => item.Copied is not null ? $"貼入頁 {-item.SourcePage}"
        : item.Blank is not null ? "空白頁" : $"原第 {item.SourcePage + 1} 頁";

    internal static void FitRotated(Image image, Raster raster, int degrees, double availableWidth, double availableHeight)
    {
        // At 90 or 270 degrees the raster's width and height swap when fitting. A 1000×500 raster
        // at 90° in a 400×800 area gets scale min(400/500, 800/1000) = 0.8: the image is 800×400
        // and appears 400×800 once rotated.
        bool quarter = degrees is 90 or 270;
        double scale = Math.Min(availableWidth / (quarter ? raster.Height : raster.Width),
            availableHeight / (quarter ? raster.Width : raster.Height));
        image.Source = Bitmap(raster);
        image.Width = raster.Width * scale;
        image.Height = raster.Height * scale;
        image.RenderTransform = new RotateTransform { Angle = degrees };
    }

    /// <summary>
    /// Outputs and archives are paired by position, and pairing stops at the shorter array. A null
    /// archive array yields an empty string. Only archives with a warning add a line.
    /// </summary>
    internal static string ArchiveWarnings(string[] outputs, ExportArchiveCompletion[] archives) => string.Concat(
        outputs.Zip(archives ?? [], (output, archive) => archive.Warning is { } warning
            ? "\n" + Path.GetFileName(output) + "：" + warning : ""));
    internal static string ComparisonKindLabel(string kind) => kind switch { "inserted" => "新增頁", "deleted" => "刪除頁",
        "unpaired" => "未配對頁", "within-tolerance" => "此解析度下無超過容差的差異", _ => "外觀變更" };
    /// <summary>
    /// Turns 0-based pages into 1-based ones, then removes duplicates and sorts them. Pages 2, 0, 2
    /// give "1、3".
    /// </summary>
    internal static string ComparisonPages(ComparisonUnit[] units) => units.Length == 0 ? "無"
        : string.Join("、", units.Select(u => u.Page + 1).Distinct().Order().Select(p => p.ToString()));
    internal static ScrollViewer HorizontalScroller(UIElement child) => new()
    {
        Content = child,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
        VerticalScrollBarVisibility = ScrollBarVisibility.Disabled
    };
    internal static string DesignFieldLabel(PdfDesignField f) => $"第 {f.Page + 1} 頁 · {f.Name}" + (f.Hidden ? "（隱藏）" : "");

    internal static string ReviewTitle(string value)
    {
        return PdfReviewInteraction.Title(value);
    }

    internal static string RadioLabel(PdfRadioPlacement o) => o.Label + (o.Hidden == true ? "（隱藏）" : "");
    internal static string RadioPageLabel(PdfRadioPlacement o) => $"第 {o.Page + 1} 頁 · {RadioLabel(o)}";

    /// <summary>
    /// A null item has a null `Kind` and so returns false.
    /// </summary>
    internal static bool IsReviewAnnotation(PdfAnnotationItem item) => item?.Kind is "Text" or "Highlight" or "Underline" or "StrikeOut"
        or "Squiggly" or "Square" or "Circle" or "Ink" or "Stamp";

    /// <summary>
    /// A null or whitespace-only string becomes null. Anything else is trimmed.
    /// </summary>
    internal static string Trimmed(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    sealed record ExportReply(string Path, string RecoveryPath = null, string[] ExtraPaths = null, string Proof = null,
        ExportArchiveCompletion Archive = null, ExportArchiveCompletion[] Archives = null);

    sealed partial record TextReply(string Location, string Text);
}
