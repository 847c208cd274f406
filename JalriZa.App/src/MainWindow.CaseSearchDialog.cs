/*
 * Lets the main window pick files and folders through system pickers, run a case content search
 * dialog and wait for a table selection window. Open and PickFolder bind each picker to this
 * window's handle before showing it. OpenCaseSearch builds the dialog in code and hands its
 * controls, shared score map and cancellation source to a CaseSearchHandler. The dialog result is
 * then checked against a fresh project snapshot. OwnedTablePick opens a PdfTablePick selection
 * window and turns its callback into an awaitable result.
 */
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
        // While another operation is busy the picker never opens, so a second open cannot start.
        if (busy)
        {
            return;
        }
        var picker = new FileOpenPicker();
        // Desktop WinUI pickers need the owner window handle before they are shown.
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(this));
        foreach (var extension in Extensions)
        {
            picker.FileTypeFilter.Add(extension);
        }
        var file = await picker.PickSingleFileAsync();
        // A cancelled picker yields null, which leaves the current state untouched.
        if (file != null)
        {
            await Open(file.Path);
        }
    }
    private async Task<string?> PickFolder(string prompt)
    {
        var picker = new FolderPicker { CommitButtonText = prompt };
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(this));
        // The wildcard filter lets the folder picker show folders with any contents.
        picker.FileTypeFilter.Add("*");
        // Returns null when the user cancels.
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
        // The list takes 30% of the root height, clamped to 140–300; a root 800 high gives 240,
        // and one 400 high gives 140.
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
        // The no-op actions are placeholders; the real work is attached through the handler's
        // Click events below.
        var submit = Button("搜尋", () => Task.CompletedTask);
        var searching = false;
        var closed = false;
        var rebuildButton = Button("重建搜尋索引", () => Task.CompletedTask);
        var generation = 0;
        // The search and the index rebuild run through the case search handler, which asks the
        // worker for the keyword, semantic or rebuild request and fills this dialog's controls.
        var handler = new CaseSearchHandler
        {
            owner = this, query = query, submit = submit, rebuildButton = rebuildButton, mode = mode, scores = scores, dialog = dialog, list = list,
            context = context, coverage = coverage, message = message, progress = progress, token = token, projectId = projectId, cancellation = cancellation
        };
        submit.Click += handler.SubmitClick;
        rebuildButton.Click += handler.RebuildClick;
        dialog.Closed += handler.DialogClosed;
        query.KeyDown += (_, args) =>
        {
            // Enter in the query box runs the submit button's command if one is set, so it matches
            // a click.
            if (args.Key == Windows.System.VirtualKey.Enter)
            {
                submit.Command?.Execute(submit.CommandParameter);
                args.Handled = true;
            }
        };
        panel.Children.Add(submit);
        panel.Children.Add(rebuildButton);
        panel.Children.Add(list);
        panel.Children.Add(context);
        panel.Children.Add(new Expander { Header = "搜尋範圍與提醒", Content = coverage, HorizontalAlignment = HorizontalAlignment.Stretch });
        // The primary button only works while a hit is selected, so the Primary result below
        // always has an item.
        list.SelectionChanged += (_, _) => dialog.IsPrimaryButtonEnabled = list.SelectedItem is CaseSearchHit;
        CaseSearchHit? activated = null;
        list.KeyDown += (_, args) =>
        {
            if (args.Key == Windows.System.VirtualKey.Enter && list.SelectedItem is CaseSearchHit hit)
            {
                // Enter or double-tap on a hit records it before hiding the dialog, because Hide
                // does not return the Primary result.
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
            // Cancelling the shared token stops any search or rebuild still running once the
            // dialog is gone.
            cancellation.Cancel();
        };
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            activated = list.SelectedItem as CaseSearchHit;
        }
        if (activated != null)
        {
            var selected = activated;
            // The project list may have changed while the dialog was open, so the hit's document
            // is checked against a fresh snapshot.
            var project = new Projects(store).Snapshot().SingleOrDefault(item => item.Id == projectId);
            if (project == null || !project.Documents.Contains(selected.Fingerprint))
            {
                // Callers must handle this exception; a stale hit is never returned.
                throw new InvalidDataException("案件文件清單已變更，請重新搜尋。");
            }
            return selected;
        }
        return null;
    }
    private async Task<PdfTablePick[]?> OwnedTablePick(
        CancellationToken token, WorkerClient tableWorker, string source, PdfTablePick[] seed, LocalStore tableStore, string fingerprint, Window owner)
    {
        TaskCompletionSource<PdfTablePick[]?> completion = CreateTableCompletionSource();
        PdfTableSelect window = null!;
        window = new PdfTableSelect(tableWorker, tableStore, fingerprint, source, seed, owner, async choice =>
        {
            // A choice that arrives after cancellation is dropped by throwing inside the callback.
            token.ThrowIfCancellationRequested();
            await window.DispatcherQueue.EnqueueAsync(() =>
            {
                window.Close();
                // Closing and completing both happen on the selection window's dispatcher; a null
                // choice completes with null.
                SetTableCompletion(completion, choice?.ToArray());
            }).ConfigureAwait(false);
        });
        await owner.DispatcherQueue.EnqueueAsync(window.Open);
        // Registering after the window opens still cancels the completion immediately if the token
        // was already cancelled.
        CancellationTokenRegistration registration = token.Register(() => CancelTableCompletion(completion));
        try
        {
            token.ThrowIfCancellationRequested();
            // A picked array is copied before it is returned; a null result passes through as
            // null.
            return await completion.Task is { } picks ? [.. picks] : null;
        }
        finally
        {
            // Disposing the registration stops a later cancellation from touching a completion
            // that has already finished.
            registration.Dispose();
        }
    }
}
