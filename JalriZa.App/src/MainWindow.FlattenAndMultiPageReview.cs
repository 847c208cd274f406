/*
 * Runs two dialogs on the main window. The first saves a flattened copy of a chosen PDF, with
 * optional form and annotation fixing, on a background task with cancellation. It then reports the
 * fixed and retained counts. The second shows the open job's pages as a two-by-five thumbnail grid
 * driven by a MultiPageGrid, with a zoomable large view. It applies one chosen action to every
 * checked page when the dialog closes with the primary button.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Security;
using System.Security.Cryptography;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using JalriZa.Core;
using BitmapDecoder = Windows.Graphics.Imaging.BitmapDecoder;
using BitmapPixelFormat = Windows.Graphics.Imaging.BitmapPixelFormat;
using Point = Windows.Foundation.Point;
using SoftwareBitmap = Windows.Graphics.Imaging.SoftwareBitmap;
using VideoFrame = Windows.Media.VideoFrame;
using BitmapAlphaMode = Windows.Graphics.Imaging.BitmapAlphaMode;
using BitmapTransform = Windows.Graphics.Imaging.BitmapTransform;
namespace JalriZa.App;

public sealed partial class MainWindow : Window
{
    async Task Flatten()
    {
        // A null choice ends the method before any dialog is built.
        var source = await Choose(".pdf");
        if (source is null) return;
        var forms = new CheckBox { Content = "固定可見的表單欄位", IsChecked = true };
        var annotations = new CheckBox { Content = "固定可見的批註與簽名圖樣", IsChecked = true };
        // The note only carries the validation message; toggling either checkbox hides it again.
        var note = Copy(string.Empty, 12);
        var cancel = new Button { Content = "取消處理", Visibility = Visibility.Collapsed };
        // The source is replaced rather than reused after a cancellation, because a cancelled
        // source stays cancelled; the close button cancels it too.
        var cancellation = new CancellationTokenSource();
        cancel.Click += (_, _) => cancellation.Cancel();
        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(Copy(source));
        panel.Children.Add(Copy("將填好的表單或批註固定在頁面上，另存為平面化副本。"));
        panel.Children.Add(forms);
        panel.Children.Add(annotations);
        panel.Children.Add(Copy("未勾選的項目維持可編輯。連結、便利貼、彈出註解及其回覆／所依附的批註、隱藏欄位會保留。"));
        panel.Children.Add(Copy("平面化不是個資遮蔽，底下的原文仍可被讀取，也不會清除隱藏資料。若要分享遮蔽版，請先匯出去識別化副本，再選取該副本。"));
        panel.Children.Add(note);
        panel.Children.Add(cancel);
        var scroll = WindowLayout.Scroll(panel);
        // Leaves room for the dialog chrome, e.g. a 600-pixel root gives 360, and anything under
        // 380 falls back to the 140 floor.
        scroll.MaxHeight = Math.Max(140, root.ActualHeight - 240);
        var dialog = new ContentDialog
        {
            XamlRoot = root.XamlRoot,
            Title = "固定 PDF 表單與批註",
            Content = scroll,
            CloseButtonText = "關閉",
            PrimaryButtonText = "另存平面化副本"
        };
        forms.Checked += (_, _) => note.Visibility = Visibility.Collapsed;
        forms.Unchecked += (_, _) => note.Visibility = Visibility.Collapsed;
        annotations.Checked += (_, _) => note.Visibility = Visibility.Collapsed;
        annotations.Unchecked += (_, _) => note.Visibility = Visibility.Collapsed;
        // Set for the duration of a save so the Closing handler refuses to close the dialog while
        // a save is running.
        var running = false;
        dialog.Closing += (_, eventArguments) =>
            { if (running) eventArguments.Cancel = true; };
        // While a save runs, the close button still reaches this handler and cancels the token
        // even though the closing itself is refused.
        dialog.CloseButtonClick += (_, _) => cancellation.Cancel();
        // Stays null unless a save completes, and is read only after the dialog has closed.
        PdfFlattenResult? output = null;
        dialog.PrimaryButtonClick += async (_, eventArguments) =>
        {
            // With neither box checked there is nothing to flatten, so the message is shown and
            // the click is cancelled.
            if (!forms.IsChecked.GetValueOrDefault() &&
                !annotations.IsChecked.GetValueOrDefault())
            {
                note.Text = "請至少勾選表單或批註其中一項。";
                note.Visibility = Visibility.Visible;
                eventArguments.Cancel = true;
                return;
            }
            // A source left cancelled by an earlier attempt would abort the new run at once.
            if (cancellation.IsCancellationRequested)
            {
                cancellation.Dispose();
                cancellation = new CancellationTokenSource();
            }
            running = true;
            cancel.Visibility = Visibility.Visible;
            dialog.CloseButtonText = dialog.PrimaryButtonText = "處理中…";
            dialog.IsPrimaryButtonEnabled = dialog.IsSecondaryButtonEnabled = false;
            status.Text = "正在平面化 PDF…";
            try
            {
                // The token goes to both Task.Run and Save: a cancel before the task starts skips
                // it, and a later cancel relies on Save observing the token.
                output = await Task.Run(
                    () => PdfFlattener.Save(
                        source,
                        forms.IsChecked == true,
                        annotations.IsChecked == true,
                        cancellation.Token),
                    cancellation.Token);
            }
            catch (Exception error) when (
                error is OperationCanceledException ||
                error is PdfFlatteningUnavailableException ||
                error is PdfFlatteningFailedException ||
                error is InvalidDataException ||
                error is ArgumentException ||
                error is UnauthorizedAccessException ||
                error is IOException ||
                error is NotSupportedException ||
                error is SecurityException)
            {
                // Only the listed exception types are caught here and reported; any other
                // exception is not caught.
                eventArguments.Cancel = true;
                status.Text = "平面化失敗；原始 PDF 未更動，且未留下未完成的輸出。請修正後再試。";
                await ShowError("平面化失敗", error);
            }
            finally
            {
                // Restores the idle buttons and captions whether the save succeeded, failed or was
                // cancelled.
                running = false;
                cancel.Visibility = Visibility.Collapsed;
                dialog.CloseButtonText = "關閉";
                dialog.PrimaryButtonText = "另存平面化副本";
                dialog.IsPrimaryButtonEnabled = true;
                dialog.IsSecondaryButtonEnabled = true;
            }
        };
        await dialog.ShowAsync();
        // Disposes whichever source is current, including one created for a retry.
        cancellation.Dispose();
        if (output is not null)
        {
            // Counts come from the flattener's report, e.g. 3 forms, 2 annotations and 1 retained
            // item.
            status.Text =
                $"已另存平面化副本：固定 {output.Report.Forms} 個表單欄位、{output.Report.Annotations} 個批註，保留 {output.Report.Retained} 個項目。";
            Reveal(output.Path);
        }
    }

    async Task Multi()
    {
        // Without a loaded job there are no pages to show.
        if (job is null) return;
        // Text jobs have segments instead of pages and use their own review.
        if (info?.Kind == "text") { await ReviewSegments(); return; }
        // The job is captured once, so later edits act on the document the dialog was opened for.
        var document = job;
        var selected = new HashSet<int>();
        // Integer division rounds down to the start of the ten-page group, e.g. current 27 gives
        // 20.
        var first = current / 10 * 10;
        var suggestionsOnly = new CheckBox { Content = "只看提醒／已標記移除頁" };
        // Cancelled once the dialog returns, so page loads started by the grid can stop; the using
        // disposes it on exit.
        using var closed = new CancellationTokenSource();
        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new(390) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new(390) });
        var tiles = new Grid { ColumnSpacing = 6, RowSpacing = 6 };
        // Two star columns and five auto rows give the ten tile slots of one group.
        for (var index = 0; index < 2; index++) tiles.ColumnDefinitions.Add(new ColumnDefinition { Width = new(1, GridUnitType.Star) });
        for (var index = 0; index < 5; index++) tiles.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.Children.Add(tiles);
        var panel = new StackPanel { Spacing = 8 };
        var large = new Image { Height = 460, Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform };
        var label = new TextBlock { TextWrapping = TextWrapping.Wrap };
        var viewer = new ScrollViewer { Content = large, Height = 490, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto };
        var scale = new Slider { Minimum = 1, Maximum = 3, Value = 1 };
        // The slider multiplies the base height, e.g. a value of 2 gives 920.
        scale.ValueChanged += (_, _) => large!.Height = 460 * scale!.Value;
        panel.Children.Add(label!); panel.Children.Add(viewer); panel.Children.Add(scale);
        Grid.SetColumn(panel, 1);
        grid.Children.Add(panel);
        // Filled in by the page grid with the range of pages currently listed.
        var range = new TextBlock();
        // The tiles, the large view and the apply step run through the dialog's page grid.
        var pages = new MultiPageGrid
        {
            mainWindow = this, document = document, selected = selected, first = first, suggestionsOnly = suggestionsOnly,
            closed = closed, tiles = tiles, large = large, scale = scale, label = label, range = range
        };
        var all = new StackPanel { Spacing = 8 };
        var controls = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        all.Children.Add(controls);
        controls.Children.Add(range);
        controls.Children.Add(Button("前 10 頁", pages.Previous));
        controls.Children.Add(Button("後 10 頁", pages.Next));
        controls.Children.Add(Button("勾選這 10 頁", pages.SelectVisible));
        controls.Children.Add(Button("清除勾選", pages.ClearSelection));
        all.Children.Add(suggestionsOnly);
        all.Children.Add(grid);
        // Switching the filter changes which pages are listed. It drops the selection and reloads
        // from the first group, which cancels the running thumbnail batch. The checkbox stays
        // disabled until the reload finishes, so it cannot start a second reload at the same time.
        suggestionsOnly.Click += async (_, _) => { suggestionsOnly.IsEnabled = false; selected.Clear(); pages.first = 0; await pages.Show(); suggestionsOnly.IsEnabled = true; };
        // Double-tapping the large view is handed to the page grid's zoom handling.
        large.DoubleTapped += pages.Zoom;
        var action = new ComboBox { Header = "一次套用到所有勾選頁面（可跨日復原）" };
        action.Items.Add("標記移除");
        action.Items.Add("取消移除");
        action.Items.Add("標記人工檢查完成");
        action.Items.Add("啟用所有已偵測遮蔽");
        action.Items.Add("整頁遮蔽（保留頁碼）");
        action.SelectedIndex = 0;
        all.Children.Add(action);
        // The page grid reads the selected action when ApplyDecision runs for each page.
        pages.action = action;
        var dialog = new ContentDialog
        {
            XamlRoot = root.XamlRoot,
            Title = "多頁檢查 · 點縮圖放大確認",
            Content = new ScrollViewer
            {
                Content = all,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                MaxHeight = Math.Max(240, root.ActualHeight - 180)
            },
            PrimaryButtonText = "套用到勾選頁",
            CloseButtonText = "關閉",
            MaxWidth = Math.Max(320, root.ActualWidth - 32)
        };
        // Loading starts once the dialog is in the tree; the task is discarded, so the dialog
        // opens without waiting for it.
        dialog.Loaded += (_, _) => { _ = pages.Show(); };
        var result = await dialog.ShowAsync();
        // Stops the shared token and any thumbnail or detail work still running, whichever button
        // closed the dialog.
        closed.Cancel(); pages.batch?.Cancel(); pages.detail?.Cancel();
        // Closing with the close button or with nothing checked leaves the document unchanged.
        if (result == ContentDialogResult.Primary && selected.Count > 0)
        {
            // Index 2 is the manual-check action, which goes through Review.Confirm; every other
            // index is applied page by page through ApplyDecision.
            if (action.SelectedIndex == 2)
                Review.Confirm(workflow, document, selected.Order());
            else
                workflow.EditPages(
                    document,
                    selected.Order(),
                    pages.ApplyDecision);
            // Redraws the current page so the main view reflects the edits.
            await Show(current);
        }
        // Disposal comes after the earlier cancel and after any edits, so nothing still holds
        // these sources.
        pages.batch?.Dispose(); pages.detail?.Dispose();
    }
}
