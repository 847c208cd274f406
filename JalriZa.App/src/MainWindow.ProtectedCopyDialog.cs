/*
 * Three dialog flows on the main window share its root, status text and busy/processing state.
 * SaveProtectedCopy picks a PDF and collects passwords and permissions in a dialog. It writes the
 * copy from the primary-button handler, then clears the password boxes and, on success, reports
 * and reveals the output path. EditPublicOrganizations replaces the loaded job's list of
 * organization names kept public and reapplies it to every page not removed.
 * RecoverOfficeWorkingCopy picks an Office original and an earlier working PDF, asks the worker to
 * relink them while the window is marked busy, then reopens the original.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage.Pickers;
using JalriZa.Core;
using WinRT.Interop;

namespace JalriZa.App;

public sealed partial class MainWindow : Window
{
    /// <summary>另存一份加上開啟密碼、管理密碼與權限限制的 PDF 副本。</summary>
    private async Task SaveProtectedCopy()
    {
        // A null result ends the flow before any dialog is built.
        var source = await Choose(new[] { ".pdf" });
        if (source == null) return;

        var original = new PasswordBox { Header = "原管理密碼（已受保護的文件才需填寫）" };
        var needsReader = new CheckBox { Content = "開啟副本時需要密碼", IsChecked = true };
        var reader = new PasswordBox { Header = "開啟密碼（交給閱讀者）" };
        var owner = new PasswordBox { Header = "新管理密碼（自行保管）" };
        var print = new CheckBox { Content = "允許列印", IsChecked = true };
        var edit = new CheckBox { Content = "允許編輯、填表與註記" };
        var note = Copy("", 12);

        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(Copy(source, 12));
        panel.Children.Add(Copy("副本保留所選 PDF 的內容。要分享遮蔽版，請選取已匯出的遮蔽副本。", 12));
        panel.Children.Add(original);
        panel.Children.Add(needsReader);
        panel.Children.Add(reader);
        panel.Children.Add(owner);
        panel.Children.Add(print);
        panel.Children.Add(edit);
        panel.Children.Add(Copy("列印與編輯限制由閱讀器執行。開啟文件的人仍可能複製內容。", 12));
        panel.Children.Add(note);

        var scroll = WindowLayout.Scroll(panel);
        // The content height follows the window, with a floor of 140: a root 600 high gives 360,
        // and one 300 high gives 140.
        scroll.MaxHeight = Math.Max(140, root.ActualHeight - 240);

        var dialog = new ContentDialog
        {
            XamlRoot = root.XamlRoot,
            Title = "另存受保護 PDF",
            Content = scroll,
            CloseButtonText = "關閉",
            PrimaryButtonText = "另存受保護副本",
            IsPrimaryButtonEnabled = false
        };

        // The new owner password is always required, and the reader password only while its
        // checkbox is ticked. For example, owner "x" with the checkbox cleared enables saving even
        // though the reader box is empty. The reader box is also disabled while it is not needed.
        void Validate()
        {
            reader.IsEnabled = needsReader.IsChecked == true;
            dialog.IsPrimaryButtonEnabled = owner.Password.Length > 0 && (needsReader.IsChecked != true || reader.Password.Length > 0);
        }
        needsReader.Checked += (_, _) => Validate();
        needsReader.Unchecked += (_, _) => Validate();
        owner.PasswordChanged += (_, _) => Validate();
        reader.PasswordChanged += (_, _) => Validate();

        // This stays null unless the write in the primary handler assigns it, so closing the
        // dialog leaves nothing to report.
        string? output = null;
        dialog.PrimaryButtonClick += async (_, args) =>
        {
            // The deferral keeps the dialog open until the write finishes, and it is completed
            // even if the write throws.
            var deferral = args.GetDeferral();
            try
            {
                // When no open password is requested, an empty string is passed, so any text left
                // in the disabled reader box is ignored.
                output = await WriteProtectedCopy(source, original.Password, needsReader.IsChecked == true ? reader.Password : "", owner.Password, print.IsChecked == true, edit.IsChecked == true);
            }
            finally { deferral.Complete(); }
        };

        await dialog.ShowAsync();
        // All three password boxes are cleared once the dialog closes, whatever the outcome.
        original.Password = reader.Password = owner.Password = "";
        if (output != null)
        {
            status.Text = "已另存受保護副本：" + output;
            Reveal(output);
        }
    }

    /// <summary>編輯本文件可公開保留的機構名稱，並依名單重新整理未移除的頁面。</summary>
    private async Task EditPublicOrganizations()
    {
        if (job == null) return;

        var box = new TextBox
        {
            Header = "每行一個確認可公開的完整機構名稱",
            Text = string.Join('\n', job.PublicOrganizations ?? job.AnalysisSettings?.AllowedOrganizations ?? Array.Empty<string>()),
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Height = 220
        };
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(Copy("僅作用於本文件的機構類別；姓名、電話、地址分開處理。人工逐筆決定優先。", 12));
        panel.Children.Add(box);

        var dialog = new ContentDialog
        {
            XamlRoot = root.XamlRoot,
            Title = "本文件的公開機構保留名單",
            Content = panel,
            PrimaryButtonText = "套用",
            CloseButtonText = "取消"
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

        // Splitting on both CR and LF handles Windows line endings. Blank lines are dropped,
        // entries are trimmed and duplicates removed, so "A\r\n B \n\nA" yields A and B.
        var names = box.Text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct().ToArray();
        // The limits are checked after de-duplication and before anything on the job changes, so
        // rejected input leaves the job as it was.
        if (names.Length > 1000 || names.Any(n => n.Length > 200))
            throw new InvalidDataException("最多 1,000 項，每項最多 200 字。");

        job.PublicOrganizations = names;
        // Only pages not marked removed are re-evaluated against the new names.
        workflow.EditPages(job, job.Pages.Where(p => !p.Removed).Select(p => p.Number), page => Review.PublicOrganizations(page, names));
        Draw();
        await UpdateTextPreview();
    }

    /// <summary>把原 Office 文件與先前的工作 PDF 重新連結，接續既有的遮蔽紀錄。</summary>
    private async Task RecoverOfficeWorkingCopy()
    {
        // Another running operation blocks this one.
        if (busy) return;

        status.Text = "請選擇原 Office 文件，再選擇先前的待遮蔽 PDF。";
        var officePicker = new FileOpenPicker();
        InitializeWithWindow.Initialize(officePicker, WindowNative.GetWindowHandle(this));
        foreach (var type in new[] { ".docx", ".xlsx", ".pptx" })
            officePicker.FileTypeFilter.Add(type);
        var original = await officePicker.PickSingleFileAsync();
        if (original == null) return;

        status.Text = "原件：" + original.Name + "；請選擇先前的工作 PDF。";
        var pdfPicker = new FileOpenPicker();
        InitializeWithWindow.Initialize(pdfPicker, WindowNative.GetWindowHandle(this));
        pdfPicker.FileTypeFilter.Add(".pdf");
        var working = await pdfPicker.PickSingleFileAsync();
        if (working == null) return;

        // Declining here, like cancelling either picker, returns before any busy state is set.
        if (!await Ask("找回 Office 工作副本",
                $"原件：{original.Name}\n工作副本：{working.Name}\n\n核對內容與既有紀錄一致後接續補框、刪頁及復原。檔案內容不變，也不重新辨識。工作副本仍含原始個資。",
                "核對並接續"))
            return;

        // The token is published through processing so the request can be cancelled elsewhere. It
        // is disposed when the method exits.
        using var cancel = new CancellationTokenSource();
        processing = cancel;
        busy = true;
        Refresh();
        try
        {
            status.Text = "正在核對原件與工作副本…";
            progress.IsIndeterminate = true;
            // The result is discarded. If the request throws, the finally block still resets the
            // busy state, and the original is not reopened.
            await worker.Request<OfficeReviewImportResult>(new WorkerRequest(
                "office-import-relocate", original.Path, 0, null, working.Path, null, 1600,
                null, null, null, null, null, null, null, null, null, false, null, null, null,
                null, null, null, null, null, null, false, null, null, null, null, null, null,
                null, null, null, null, null, null, null, null, null, null, null, null, null,
                false, null, null, null, null, null, null, null, null, null, true, null, null,
                null, null, null, null, null, null, null, null, null, null, false),
                cancel.Token, null, null, null);
        }
        finally
        {
            processing = null;
            busy = false;
            progress.IsIndeterminate = false;
            Refresh();
        }

        // The original is reopened only after the worker request has returned normally.
        await Open(original.Path, null, null, true, null);
        status.Text = "已找回原工作副本；遮蔽、移除頁面與復原紀錄保留。";
    }
}
