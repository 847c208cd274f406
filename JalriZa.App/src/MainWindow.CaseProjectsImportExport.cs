/*
 * Imports picked files, dropped items or a scanning-app folder into the dialog's cases, and saves
 * the selected case through the worker. Pickers are bound to the owner window's handle before they
 * are shown. Folder imports run off the UI thread, with their cancellation source kept in a shared
 * field so the cancel button and progress updates can reach the import in progress.
 */
using Microsoft.UI.Xaml;
using JalriZa.Core;
using Windows.Storage.Pickers;

namespace JalriZa.App;

public sealed partial class MainWindow : Window
{
    private sealed partial class CaseProjectsDialog
    {
        async Task ImportFiles()
        {
            var picker = new FileOpenPicker();
            // WinRT pickers in a desktop app need the owning window's handle before they can be
            // shown.
            WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(owner));
            foreach (var extension in Extensions) picker.FileTypeFilter.Add(extension);
            var files = await picker.PickMultipleFilesAsync();
            await Import(files.Select(f => f.Path));
        }

        async Task ImportScanningApp()
        {
            if (selectedId is null) throw new InvalidOperationException("請先選擇案件。");
            var picker = new FolderPicker();
            WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(owner));
            picker.FileTypeFilter.Add("*");
            var folder = await picker.PickSingleFolderAsync();
            if (folder is not null) await ImportScanningAppFolder(folder.Path);
        }

        async Task ExportCase()
        {
            if (selectedId is null) throw new InvalidOperationException("請選擇案件。");
            // PDF and image extensions are removed from the save choices, so the restored case can
            // only be saved in one of the remaining formats.
            var dialog = await owner.Choose(Extensions.Where(e => !new[] { ".pdf", ".jpg", ".jpeg", ".png" }.Contains(e)).ToArray());
            if (dialog is null) return;
            var reply = await owner.worker.Request<ExportReply>(new WorkerRequest(
                "restore-project", dialog, Sources: [selectedId]));
            Reveal(reply.Path);
            // When the archive reports a warning, it is appended on a new line after the
            // personal-data notice.
            note.Text = "已另存含個資的還原文件，請核對內容；不可當成匿名副本對外提供。" + (reply.Archive?.Warning is { } warning ? "\n" + warning : "");
        }

        async void ImportDrop(object sender, DragEventArgs e)
        {
            // The working flag stops a second drop while an import is still running. Because the
            // handler is async void, exceptions must be caught here and shown in the note.
            if (working) return;
            working = true;
            projectList.IsEnabled = false;
            try
            {
                var items = await e.DataView.GetStorageItemsAsync();
                await Import(items.Select(f => f.Path));
                RefreshView();
            }
            catch (Exception problem) { note.Text = ProcessingErrors.Describe(problem); }
            finally { working = false; projectList.IsEnabled = true; if (leave) dialog.Hide(); }
        }

        async Task ImportScanningAppFolder(string folder)
        {
            var projectId = selectedId ?? throw new InvalidOperationException("請先選擇案件。");
            using var cancellation = new CancellationTokenSource();
            // Storing the source lets the cancel button stop this import, and the finally block
            // clears it again.
            folderCancellation = cancellation;
            cancelImport.IsEnabled = true;
            note.Text = "掃描文件中；尚未開始辨識。";
            try
            {
                var report = await Task.Run(
                    () => service.ImportFolder(projectId, folder, 10000, count =>
                    {
                        // Progress is reported off the UI thread, so updates are queued to the
                        // dispatcher only for the first item and every hundredth (1, 100, 200).
                        // The equality check drops text from an import that is no longer current.
                        if (count == 1 || count % 100 == 0) owner.DispatcherQueue.TryEnqueue(() =>
                        { if (folderCancellation == cancellation) note.Text = $"已掃描 {count} 項；文件內容留在本機…"; });
                    }, cancellation.Token),
                    cancellation.Token);
                note.Text = report.Summary;
                reportEntries = report.Entries;
                ShowImportReport();
            }
            finally { folderCancellation = null; cancelImport.IsEnabled = false; }
        }
    }
}
