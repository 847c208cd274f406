/*
 * Builds two dialogs for the open job, and neither opens while busy or with no job. The first
 * lists supplemental text units: case-search hits by default, or every recognizable text when the
 * checkbox is set. It shows the selected unit's original text beside a redaction preview that the
 * worker computes after a short delay, and it can jump to that unit's page. The second asks the
 * worker for the Office source records behind a working PDF. It lists them with buttons that
 * reveal the copy and each source file.
 */
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using SystemIO = System.IO;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation.Metadata;
using Microsoft.Windows.AppNotifications;
using Microsoft.Win32;
using JalriZa.Core;
using Windows.Graphics;
using Windows.Storage;
namespace JalriZa.App;

public sealed partial class MainWindow : Window
{
    private async Task ShowSupplementalTextAsync(CaseSearchHit? focus = null)
    {
        if (job is not null && !busy)
        {
            // Captures the job so that later `job == document` checks notice if the window
            // switches jobs while the dialog is open; the primary button and the final jump are
            // then skipped.
            var document = job;
            // Shared by every list refresh and cancelled when the dialog closes, so pending
            // refreshes stop; `using` disposes it when the method returns.
            using var cancellation = new CancellationTokenSource();
            var token = cancellation.Token;
            var search = new TextBox { PlaceholderText = "搜尋內容或位置" };
            // Starts checked only when the dialog is opened for a specific hit; the handlers are
            // attached later, so this initial value raises no refresh.
            var all = new CheckBox { Content = "查看所有可辨識文字", IsChecked = focus is not null };
            var count = Copy("", 12);
            var list = new ListView { MaxHeight = 170, SelectionMode = ListViewSelectionMode.Single };
            var original = new TextBox { IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 140, Header = "原文" };
            var output = new TextBox { IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 140, Header = "輸出" };
            var compare = new Grid { ColumnSpacing = 12 };
            compare.ColumnDefinitions.Add(new ColumnDefinition());
            compare.ColumnDefinitions.Add(new ColumnDefinition());
            compare.Children.Add(original);
            Grid.SetColumn(output, 1);
            compare.Children.Add(output);
            var body = new StackPanel { Spacing = 10 };
            body.Children.Add(Copy("隱藏文字、備忘稿與名稱也會參與辨識。若有樣式、白色文字或被物件蓋住的內容，可切換查看所有文字。"));
            body.Children.Add(search);
            body.Children.Add(all);
            body.Children.Add(count);
            body.Children.Add(list);
            body.Children.Add(compare);
            var dialog = new ContentDialog { XamlRoot = root.XamlRoot, Title = "附屬與隱藏文字", Content = new ScrollViewer { Content = body, MaxHeight = Math.Max(180, root.ActualHeight - 230) }, PrimaryButtonText = "檢查這筆資料", CloseButtonText = "關閉", IsPrimaryButtonEnabled = false };
            // Together, the revision counter and the current preview source let only the newest
            // selection write to the output box.
            var selectionRevision = 0;
            CancellationTokenSource? previewCancellation = null;
            list.SelectionChanged += async (_, _) =>
            {
                if (list.SelectedItem is not SupplementalRow row) return;
                // Only `Text` rows can be inspected, and only while the same job is still open.
                dialog.IsPrimaryButtonEnabled = job == document && string.Equals(row.Kind, "Text", StringComparison.Ordinal);
                var revision = ++selectionRevision;
                original.Text = row.Original;
                // Cancels the preview request of the previous selection before starting a new one.
                previewCancellation?.Cancel();
                var replacement = previewCancellation = new();
                var preview = row.Preview;
                if (row.Kind == "Text")
                {
                    preview = "準備預覽…";
                    // The 170 ms delay absorbs quick navigation: selecting A then B within 170 ms
                    // cancels A's wait, so only B reaches the worker; a cancelled preview returns
                    // without touching the output.
                    try { await Task.Delay(170, replacement.Token); preview = await worker.Request<string>(new("text-unit-redaction-preview", document!.Source, Job: document, Page: row.Unit.Number), token: replacement.Token); }
                    catch (OperationCanceledException) { return; }
                }
                // Non-text rows show their stored `Preview` at once; a text preview that finishes
                // after a newer selection fails both checks and is dropped.
                if (revision == selectionRevision && ReferenceEquals(previewCancellation, replacement)) output.Text = preview;
            };
            search.TextChanged += async (_, _) => 
            {
                try
                {
                    // Waits 180 ms on the dialog token, and cancellation is swallowed below, so
                    // closing the dialog silently drops pending refreshes.
                    await Task.Delay(180, token);
                    if (all.IsChecked == true)
                        await RefreshSupplementalTextAsync(list, original, output, count, search.Text.Trim(), token);
                    else
                        await RefreshCaseSearchResultsAsync(list, count, search.Text.Trim(), token);
                }
                catch (OperationCanceledException)
                {
                }
            };
            all.Checked += async (_, _) => await RefreshSupplementalTextAsync(list, original, output, count, search.Text.Trim(), token);
            all.Unchecked += async (_, _) => await RefreshCaseSearchResultsAsync(list, count, search.Text.Trim(), token);
            // Fills the list with case-search results for an empty query without awaiting it.
            _ = RefreshCaseSearchResultsAsync(list, count, "", token);
            // Preselects the focused hit if the list already holds an array; the row must match
            // page number, kind and source exactly, and location ignoring case.
            if (focus is not null && list.ItemsSource is SupplementalRow[] rows) list.SelectedItem = rows.FirstOrDefault(row => row.Unit.Number == focus.Position && row.Kind == focus.Kind && row.Source == focus.Source && string.Equals(row.Identifier, focus.Location, StringComparison.OrdinalIgnoreCase));
            dialog.Closed += (_, _) => cancellation.Cancel();
            // Opens the selected unit's page only after the primary button was used on the
            // still-current job.
            if (await dialog.ShowAsync() == ContentDialogResult.Primary && job == document && list.SelectedItem is SupplementalRow selected) await Show(selected.Unit.Number);
        }
    }

    private async Task ShowOfficeOriginAsync()
    {
        if (!busy && job is not null)
        {
            // Accepts only a `.pdf` opened while no workspace is set.
            if (store.Workspace is not null || !SystemIO.Path.GetExtension(job.Source).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                status.Text = "請先開啟保管庫以外的 Office 工作 PDF。";
                return;
            }
            var copy = job.Source;
            // Marks the window busy during the worker call; `finally` clears it even if the
            // request throws, and the exception still propagates.
            busy = true;
            Refresh();
            OfficeWorkingCopyOrigin[] origins;
            try { origins = await worker.Request<OfficeWorkingCopyOrigin[]>(new("office-import-origins", copy, MaxEdge: 16 * 100)); }
            finally { busy = false; Refresh(); }
            var body = new StackPanel { Spacing = 14 };
            body.Children.Add(Copy($"目前 PDF：{SystemIO.Path.GetFileName(copy)}"));
            // The working-copy notice appears only when origin records exist; with none, the
            // explanatory message below is shown instead.
            if (origins.Length > 0) body.Children.Add(Copy("這是供遮蔽使用的工作文件。原 Office 文件保留不變；完成後請另存遮蔽結果，再分享給他人。"));
            var folder = new Button { Content = "顯示工作副本位置" };
            folder.Click += (_, _) => Reveal(copy);
            body.Children.Add(folder);
            if (origins.Length == 0) body.Children.Add(Copy("沒有可顯示的 Office 原件紀錄。若由舊版轉換，請重新開啟原 Office 文件以接續工作並補上來源紀錄；不會重新辨識。"));
            foreach (var origin in origins)
            {
                body.Children.Add(Copy($"原件：{SystemIO.Path.GetFileName(origin.Source)}"));
                body.Children.Add(Copy(origin.Source));
                body.Children.Add(Copy(origin.SourceAvailable ? "原件內容與轉換時相同" : "原件已搬移、變更或無法讀取；工作 PDF 與處理紀錄仍保留。"));
                // Disabled when the worker reports the source as unavailable.
                var button = new Button { Content = "顯示原件位置", IsEnabled = origin.SourceAvailable };
                button.Click += (_, _) => Reveal(origin.Source);
                body.Children.Add(button);
            }
            await new ContentDialog { XamlRoot = root.XamlRoot, Title = "Office 原件與工作副本", Content = new ScrollViewer { Content = body, MaxHeight = 440 }, CloseButtonText = "關閉" }.ShowAsync();
        }
    }
}
