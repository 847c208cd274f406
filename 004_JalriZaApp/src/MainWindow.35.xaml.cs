using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using JalriZa.Core;
using Windows.Graphics;
using Windows.Storage.Pickers;


namespace JalriZa.App;

public sealed partial class MainWindow : Window
{
    private async Task Open()
    {
        // While busy, a second open is ignored instead of stacked.
        if (busy)
        {
            return;
        }
        var picker = new FileOpenPicker();
        // Pickers opened from a desktop WinUI window need the window handle before they can be
        // shown.
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(this));
        foreach (var extension in Extensions)
        {
            picker.FileTypeFilter.Add(extension);
        }
        var file = await picker.PickSingleFileAsync();
        if (file != null)
        {
            await Open(file.Path);
        }
    }
    private async Task<string?> PickFolder(string prompt)
    {
        var picker = new FolderPicker { CommitButtonText = prompt };
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(this));
        // Folder pickers need at least one file filter; a wildcard shows every file.
        picker.FileTypeFilter.Add("*");
        return (await picker.PickSingleFolderAsync())?.Path;
    }
    private async Task<CaseSearchHit?> OpenCaseSearch(string projectId, string? selectionTitle = null)
    {
        if (busy)
        {
            return null;
        }
        using CancellationTokenSource cancellation = new();
        var token = cancellation.Token;
        var mode = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        mode.Items.Add("文字相符");
        mode.Items.Add("依意思找內容（測試中）");
        mode.SelectedIndex = 0;
        var scores = new Dictionary<CaseSearchHit, int>();
        var query = new TextBox { PlaceholderText = "輸入案件關鍵字", MaxLength = 200 };
        var message = Copy("未遮蔽原文僅存本機。文字搜尋更新索引；語意搜尋仍在測試，使用目前設定的本機模型，可能漏找或誤找，請搭配文字搜尋核對。移除頁面不列入結果。", 12);
        var list = new ListView { SelectionMode = ListViewSelectionMode.Single, Height = Math.Max(140, Math.Min(300, root.ActualHeight * 0.3)) };
        var context = new TextBox { IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 90, MaxHeight = 180 };
        var coverage = Copy("", 12);
        var progress = new ProgressBar { IsIndeterminate = false, Visibility = Visibility.Collapsed };
        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(mode);
        panel.Children.Add(query);
        panel.Children.Add(message);
        panel.Children.Add(progress);
        var dialog = new ContentDialog
        {
            XamlRoot = root.XamlRoot,
            Title = selectionTitle ?? "搜尋案件內容",
            Content = new ScrollViewer { Content = panel, MaxHeight = Math.Max(200, root.ActualHeight - 170) },
            PrimaryButtonText = selectionTitle ?? "前往原文位置",
            CloseButtonText = "關閉",
            IsPrimaryButtonEnabled = false,
            MaxWidth = Math.Max(320, Math.Min(900, root.ActualWidth - 40))
        };
        var submit = Button("搜尋", () => Task.CompletedTask);
        var searching = false;
        var closed = false;
        var rebuildButton = Button("重建搜尋索引", () => Task.CompletedTask);
        var generation = 0;
        submit.Click += async (_, _) =>
        {
            if (searching)
            {
                return;
            }
            searching = true;
            // Each submit takes a new generation number; results and the finally block act only
            // while this attempt is still the latest, so a slower earlier search cannot overwrite
            // or re-enable the controls of a newer one.
            int attempt = ++generation;
            list.ItemsSource = null;
            scores.Clear();
            list.Tag = null;
            list.Items.Clear();
            context.Text = "";
            list.AccessKey = "0";
            submit.IsEnabled = false;
            try
            {
                CaseSearch.Prepare(mode.SelectedIndex == 1, query.Text);
                // Typing the rebuild phrase as the query runs the same rebuild as the rebuild
                // button instead of a search, then returns without listing results.
                if (query.Text.Trim().Equals("重建索引", StringComparison.Ordinal))
                {
                    rebuildButton.Focus(FocusState.Programmatic);
                    rebuildButton.IsEnabled = false;
                    dialog.IsPrimaryButtonEnabled = false;
                    submit.IsEnabled = false;
                    progress.Visibility = Visibility.Visible;
                    progress.IsIndeterminate = true;
                    message.Text = "正在重建搜尋索引...";
                    var rebuildPipeline = new TextPipeline(store);
                    var rebuilder = new CaseSearchIndexRebuilder(store, rebuildPipeline);
                    CaseSearchIndexRebuild? rebuild = null;
                    try
                    {
                        rebuild = await rebuilder.Rebuild(projectId, hash => scanner.FindTrusted(hash, token), FingerprintName, token, timeZone: TimeZoneInfo.Local);
                        message.Text = rebuild.Enhanced
                            ? "已重建搜尋索引；本次未使用臨時修補。"
                            : Separated(". ", "已重建搜尋索引；本次使用 " + rebuild.Replaced.ToString(CultureInfo.InvariantCulture) + " 項臨時修補，完成後已移除。", CaseSearch.Warning(rebuild.Mode, rebuild.Warning));
                    }
                    catch (JalriZa.Core.ExpectedException failure)
                    {
                        message.Text = "文件可能已因 OCR 或索引版本改變而需要更新，請重新分析後再試。" + (failure.Message.Length > 0 ? failure.Message : "");
                    }
                    catch (Exception failure)
                    {
                        message.Text = "搜尋索引未更新；原有索引保持不變。請確認案件文件仍存在且本機模型可用。原始錯誤：" + failure.Message;
                    }
                    finally
                    {
                        // Controls are restored only while the dialog is open; after closing, the
                        // dialog's elements are no longer shown, so nothing needs resetting.
                        if (!closed)
                        {
                            rebuildButton.IsEnabled = true;
                            submit.IsEnabled = true;
                            progress.IsIndeterminate = false;
                            progress.Visibility = Visibility.Collapsed;
                        }
                    }
                    return;
                }
                // A query that looks like personal data or a secret is stopped before any index or
                // local model sees it.
                if (ContainsSensitiveError(query.Text))
                {
                    message.Text = "搜尋詞未提交：看起來含有個人資料或秘密文字。本機搜尋中的未遮蔽原文僅存在只有自己可讀取的本機檔案。";
                    return;
                }
                progress.Visibility = Visibility.Visible;
                progress.IsIndeterminate = true;
                message.Text = mode.SelectedIndex == 0 ? "正在建立字元相符索引…" : "語意搜尋（測試中）：第一次可能需要準備本機模型資料；也可能漏找或誤找。請搭配文字搜尋核對。";
                var hits = await CaseSearch.Run(query.Text, submitted =>
                {
                    CaseProject? project = new Projects(store).Snapshot().SingleOrDefault(item => item.Id == projectId);
                    if (project == null)
                    {
                        throw new InvalidDataException("案件清單已變更，請重新開啟後再搜尋。");
                    }
                    var documents = project.Documents.Where(item => File.Exists(artifacts.Pdf(item))).ToArray();
                    HashSet<string> current = documents.Select(Hash.Text).ToHashSet(StringComparer.Ordinal);
                    // The search is refused unless every listed document still has its PDF and the
                    // scanner maps each document's hash back to that same document; a count
                    // mismatch means some PDF is missing or two documents share a hash.
                    if (current.Count != project.Documents.Count || documents.Any(item => scanner.FindTrusted(Hash.Text(item), token) != item))
                    {
                        throw new InvalidDataException("案件清單或文件已變更，請重新開啟後再搜尋。");
                    }
                    var searchPipeline = new TextPipeline(store);
                    List<CaseSearchHit> result = mode.SelectedIndex == 1
                        ? new CaseSemanticSearch(store, searchPipeline).Search(projectId, submitted, current, (path, cancellation) => store.ExistingWorker(serviceRoot, path, cancellation), localServicePath, TimeZoneInfo.Local, token)
                        : new CaseSearch(store, searchPipeline).Search(projectId, submitted, current, TimeZoneInfo.Local);
                    // Only hits with a positive score are kept in the score map; the list itself
                    // still receives every hit returned.
                    scores = result.Where(item => item.Score > 0).ToDictionary(item => item, item => item.Score);
                    return result;
                }, token);
                // Results are dropped if the dialog closed during the search or a newer attempt
                // started, checked in that order.
                if (!closed)
                {
                    if (attempt != generation)
                    {
                        return;
                    }
                    // Hits whose PDF no longer exists stay out of the list but are still counted,
                    // so the message can say how many were withheld. For example, 10 hits with 2
                    // missing PDFs show 8 entries and report 2 withheld.
                    List<CaseSearchHit> displayed = hits.Where(item => File.Exists(item.Pdf)).ToList();
                    // The list's Tag holds the count actually shown and its AccessKey the count
                    // before the PDF filter; both are reset to empty values before each search.
                    list.Tag = displayed.Count;
                    list.Items.Clear();
                    foreach (CaseSearchHit hit in displayed)
                    {
                        list.Items.Add(hit);
                    }
                    list.AccessKey = hits.Count.ToString(CultureInfo.InvariantCulture);
                    // A project missing from the store may be an interrupted import; when that
                    // import is not complete, the message warns that results may be partial.
                    PdfTeam? team = new Projects(store).Snapshot().Any(item => item.Id == projectId) ? null : new ProjectImports(store).LoadInterrupted().FirstOrDefault(item => item.Id == projectId);
                    bool hasQuery = new Grapheme(query.Text).Trim().Length > 0;
                    message.Text = Separated(" ", CaseSearch.Warning(hasQuery ? mode.SelectedIndex == 0 ? CaseSearchMode.WholeWord : CaseSearchMode.Document : CaseSearchMode.Document), "共 " + displayed.Count.ToString(CultureInfo.InvariantCulture) + " 筆相符" + (team != null && team.State != ImportState.Complete ? "；初始匯入未完成，這份文件結果可能不完整" : "") + (displayed.Count < hits.Count ? "；" + (hits.Count - displayed.Count).ToString(CultureInfo.InvariantCulture) + " 筆因原 PDF 已改名或遷移暫不提供開啟。" : ""));
                    coverage.Text = Separated(" ", "第 1 次（字元相符）與第 3 次（語意測試）目前只涵蓋此案件原始 PDF 文字層；OCR（本機 PDF 掃描圖轉文字）與圖片檔不在這兩次結果內。", TextPipeline.Notice(), ocrSettings.NoticeText(), mode.SelectedIndex == 1 ? "語意搜尋是第 3 次，目前仍在測試，只熟悉部分字元且使用本機模型的基本 IME；可能漏找或誤找。" : "", CaseSearch.WholeWordLimitation, CaseSearch.Limitation);
                    // These branches replace the summary built above, so an empty query or zero
                    // hits shows guidance instead of the count; only the success branch keeps the
                    // summary and appends to it.
                    if (query.Text.Trim().Length == 0)
                    {
                        message.Text = "可輸入關鍵字，例如姓名或證號；也可改用「依意思」測試搜尋。";
                    }
                    else if (hits.Count == 0)
                    {
                        message.Text = "尚未找到相符內容。文字搜尋會更新索引；語意搜尋不會重新掃描 PDF。";
                        message.Text = Separated(". ", message.Text, "可試其他字、縮短關鍵字，或按「重建搜尋索引」；索引無法更新時可改用文字搜尋。", CaseSearch.Limitation);
                    }
                    else
                    {
                        list.SelectedIndex = 0;
                        context.Focus(Microsoft.UI.Xaml.FocusState.Keyboard);
                        message.Text = message.Text + " 結果會高亮匹配字元；結果較多時可用上下鍵與方向鍵依次移開。";
                    }
                }
            }
            catch (ExpectedException failure) { message.Text = failure.Message; } catch (DriveNotFoundException failure) { message.Text = Separated(" ", "搜尋沒有完成，所以未顯示部分結果。", failure.Message); } catch (FileNotFoundException failure) { message.Text = Separated(" ", "搜尋沒有完成，所以未顯示部分結果。", failure.Message); } catch (UnauthorizedAccessException failure) { message.Text = Separated(" ", "搜尋沒有完成，所以未顯示部分結果。", failure.Message); } catch (InvalidDataException failure) { message.Text = Separated(" ", "搜尋沒有完成，所以未顯示部分結果。", failure.Message); } catch (Exception failure)
            {
                if (!closed)
                {
                    message.Text = Separated(" ", "搜尋沒有完成，所以未顯示部分結果。", "原始錯誤：" + failure.Message, "本機模型或索引無法使用時，請改用文字搜尋。");
                }
                // When the disk guard handles the failure, the dialog is closed and marked closed
                // so the finally block leaves the controls alone.
                if (await DiskGuard.Failed(projectId, failure))
                {
                    closed = true;
                    dialog.Hide();
                    return;
                }
            }
            finally
            {
                // Submit is re-enabled and the searching flag cleared only by the latest attempt;
                // a stale attempt leaves both to the one that replaced it.
                if (!closed)
                {
                    progress.IsIndeterminate = false;
                    progress.Visibility = Visibility.Collapsed;
                    if (attempt == generation)
                    {
                        submit.IsEnabled = true;
                        searching = false;
                    }
                }
            }
        };
        rebuildButton.Click += async (_, _) =>
        {
            if (searching)
            {
                return;
            }
            // Bumping the generation here makes any search still in flight treat its results as
            // stale and leave the list and the submit button to this rebuild.
            generation++;
            searching = true;
            submit.IsEnabled = false;
            rebuildButton.IsEnabled = false;
            progress.Visibility = Visibility.Visible;
            progress.IsIndeterminate = true;
            message.Text = "正在重建搜尋索引...";
            var rebuildPipeline = new TextPipeline(store);
            var rebuilder = new CaseSearchIndexRebuilder(store, rebuildPipeline);
            CaseSearchIndexRebuild? rebuild = null;
            try
            {
                rebuild = await rebuilder.Rebuild(projectId, hash => scanner.FindTrusted(hash, token), FingerprintName, token, timeZone: TimeZoneInfo.Local);
                message.Text = rebuild.Enhanced
                    ? "已重建搜尋索引；本次未使用臨時修補。目前搜尋結果無需更新。若不滿意內容，請再重新分析。"
                    : "已重建搜尋索引；本次使用 " + rebuild.Replaced.ToString(CultureInfo.InvariantCulture) + " 項臨時修補，完成後已移除。" + CaseSearch.Warning(rebuild.Mode, rebuild.Warning);
            }
            catch (ExpectedException failure)
            {
                message.Text = Separated(" ", "文件可能已因 OCR 或索引版本改變而需要更新，請重新分析後再試。", failure.Message);
            }
            catch (Exception failure)
            {
                message.Text = Separated(" ", "文件可能已因 OCR 或索引版本改變而需要更新，請重新分析後再試。搜尋索引未更新；原有索引保持不變。請確認案件文件仍存在且本機模型可用。原始錯誤：" + failure.Message);
            }
            finally
            {
                if (!closed)
                {
                    progress.IsIndeterminate = false;
                    progress.Visibility = Visibility.Collapsed;
                    rebuildButton.IsEnabled = true;
                    submit.IsEnabled = true;
                    searching = false;
                }
            }
        };
        query.KeyDown += (_, args) =>
        {
            if (args.Key == Windows.System.VirtualKey.Enter)
            {
                // Enter runs the button's Command, not its Click handler, so a search starts here
                // only when a Command has been assigned.
                submit.Command?.Execute(submit.CommandParameter);
                args.Handled = true;
            }
        };
        panel.Children.Add(submit);
        panel.Children.Add(rebuildButton);
        panel.Children.Add(list);
        panel.Children.Add(context);
        panel.Children.Add(new Expander { Header = "搜尋範圍與提醒", Content = coverage, HorizontalAlignment = HorizontalAlignment.Stretch });
        // The primary button is usable only while a hit is selected, so the Primary result below
        // always has a selection.
        list.SelectionChanged += (_, _) => dialog.IsPrimaryButtonEnabled = list.SelectedItem is CaseSearchHit;
        CaseSearchHit? activated = null;
        list.KeyDown += (_, args) =>
        {
            if (args.Key == Windows.System.VirtualKey.Enter && list.SelectedItem is CaseSearchHit hit)
            {
                // Enter or a double tap on a hit records it before closing, because a dialog
                // closed through Hide does not return the Primary result.
                activated = hit;
                dialog.Hide();
                args.Handled = true;
            }
        };
        list.DoubleTapped += (_, _) =>
        {
            if (list.SelectedItem is CaseSearchHit hit)
            {
                activated = hit;
                dialog.Hide();
            }
        };
        dialog.Closed += (_, _) =>
        {
            closed = true;
            // Cancelling the shared token stops a running search or rebuild once the dialog is
            // gone; the closed flag keeps handlers that finish afterwards from touching controls
            // of a hidden dialog.
            cancellation.Cancel();
        };
        // Choosing Primary overrides any hit recorded by Enter or a double tap with the current
        // selection.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            activated = list.SelectedItem as CaseSearchHit;
        }
        if (activated != null)
        {
            var selected = activated;
            var project = new Projects(store).Snapshot().SingleOrDefault(item => item.Id == projectId);
            // The project is checked again after the dialog closes, since the document list may
            // have changed while the user chose a hit; a stale hit throws instead of being opened.
            if (project == null || !project.Documents.Contains(selected.Fingerprint))
            {
                throw new InvalidDataException("案件文件清單已變更，請重新搜尋。");
            }
            return selected;
        }
        return null;
    }
    private async Task<PdfTablePick[]?> OwnedTablePick(
        CancellationToken token, WorkerClient tableWorker, string source, PdfTablePick[] seed, LocalStore tableStore, string fingerprint, Window owner)
    {
        // The task completes once: either the table window reports a choice or the token cancels
        // it.
        TaskCompletionSource<PdfTablePick[]?> completion = CreateTableCompletionSource();
        PdfTableSelect window = null!;
        // The callback refers to the window variable, which holds the created window by the time
        // the callback can run.
        window = new PdfTableSelect(tableWorker, tableStore, fingerprint, source, seed, owner, async choice =>
        {
            token.ThrowIfCancellationRequested();
            // Closing the window and completing the task both happen on the window's dispatcher; a
            // cancelled token throws before either one.
            await window.DispatcherQueue.EnqueueAsync(() =>
            {
                window.Close();
                // A null choice completes with null, meaning nothing was picked; otherwise the
                // choice is copied into an array.
                SetTableCompletion(completion, choice?.ToArray());
            }).ConfigureAwait(false);
        });
        await owner.DispatcherQueue.EnqueueAsync(window.Open);
        // The registration is made after the window opens and is disposed once the wait ends, so a
        // later cancellation cannot touch a completed pick.
        CancellationTokenRegistration registration = token.Register(() => CancelTableCompletion(completion));
        try
        {
            token.ThrowIfCancellationRequested();
            // The picks are copied once more so callers receive an array separate from the one the
            // window produced.
            return await completion.Task is { } picks ? [.. picks] : null;
        }
        finally
        {
            registration.Dispose();
        }
    }
}
