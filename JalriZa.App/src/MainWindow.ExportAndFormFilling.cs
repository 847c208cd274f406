/*
 * Produces de-identified copies of the current job and lets the user fill in PDF form fields, both
 * through requests to a worker. Export optionally asks for recovery-file protection first, then
 * marks the window busy, checks the stored job is still current, asks the worker for the copy,
 * records it through the workflow with a copy kind, and reports the result. FormFields reads the
 * form through the worker, builds the dialog controls, hands them with the shared edit
 * dictionaries to a FormEditSession, wires its handlers and shows the dialog. Once the dialog
 * closes, it opens whatever output path the session has set.
 */
using Microsoft.UI.Windowing;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Windows.ApplicationModel.Resources;
using JalriZa.Core;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using Windows.Foundation;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace JalriZa.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Does nothing while there is no job or another operation is busy. The protection dialog runs
    /// before busy is set, so cancelling it or giving a short password leaves the window state
    /// untouched.
    /// </summary>
    private async Task Export(bool asOfficePdf = false, BatesNumbering? numbering = null, PdfPageMarkings? markings = null,
        PdfCompression? compression = null, string? previewProof = null)
    {
        if (job != null && !busy)
        {
            // Both values stay null for Office PDF output, non-text input, non-reversible jobs or
            // jobs with a project, and are passed to the worker as null.
            string? recoveryPassword = null;
            string? containerPath = null;
            // Existing projects already store the archive separately. New reversible output needs this protection choice.
            if (!asOfficePdf && info?.Kind == "text" && job.UsesReversible && job.ProjectId == null)
            {
                var passwordBox = new PasswordBox { Header = "還原密碼（選填，至少 12 字元；留空不加密）" };
                string recoveryFolder = Path.Combine(store.Root, "Recovery");
                var destination = new TextBlock { Text = recoveryFolder, TextWrapping = TextWrapping.Wrap };
                // The handler assigns to the captured recoveryFolder, so the container path built
                // after the dialog uses the picked folder. Cancelling the picker keeps the
                // previous folder.
                var choose = Button("選擇還原檔的私有儲存資料夾…", async () =>
                {
                    var choosed = new FolderPicker();
                    InitializeWithWindow.Initialize(choosed, WindowNative.GetWindowHandle(this));
                    choosed.SuggestedStartLocation = PickerLocationId.DocumentsLibrary;
                    var selected = await choosed.PickSingleFolderAsync();
                    if (selected != null) destination.Text = recoveryFolder = selected.Path;
                });
                StackPanel content = new() { Spacing = 12 };
                content.Children.Add(destination);
                content.Children.Add(choose);
                content.Children.Add(new TextBlock { Text = "還原檔含完整原文，只保存在本機，不能交給 AI 或第三人。", TextWrapping = TextWrapping.Wrap });
                content.Children.Add(passwordBox);
                var dialog = new ContentDialog { XamlRoot = root.XamlRoot, Title = "另存還原檔", Content = content, PrimaryButtonText = "儲存", CloseButtonText = "取消" };
                if ((await dialog.ShowAsync()) != ContentDialogResult.Primary) return;
                // A new GUID in "N" format (32 hex digits, no dashes) gives each export its own
                // file name rather than reusing an earlier container.
                containerPath = Path.Combine(recoveryFolder, "JalriZa-" + Guid.NewGuid().ToString("N") + ".lrrestore");
                // An empty box maps to null, which means the recovery file is not encrypted.
                recoveryPassword = string.IsNullOrEmpty(passwordBox.Password) ? null : passwordBox.Password;
                // An 11-character password throws here. The exception reaches the caller before
                // busy is set, so no cleanup is needed.
                if (recoveryPassword != null && recoveryPassword.Length < 12)
                    throw new InvalidOperationException("密碼至少 12 字元。");
            }
            // The cancellation source is created before the request so the worker call and the
            // archive recording can both observe it.
            busy = true; processing = new CancellationTokenSource(); Refresh();
            var timer = Stopwatch.StartNew();
            try
            {
                status.Text = "正在產生去識別化副本…"; progress.IsIndeterminate = true;
                // A document package is private and can be large. Publish it only after the worker proves the copy.
                using var work = store.BeginWork(job.Fingerprint);
                // A cached receipt is not an identity test: changed bytes can keep the same path and timestamp.
                work.Store.RequireCurrent(job);
                // asOfficePdf selects the worker operation. The numbering, markings, compression
                // and proof options ride on the same request.
                ExportReply output = await worker.Request<ExportReply>(new WorkerRequest(asOfficePdf ? "office-to-pdf" : "export", job.Source,
                    0, null, null, job, 1600, null, null, recoveryPassword, containerPath)
                {
                    Numbering = numbering,
                    Markings = markings,
                    Compression = compression,
                    PreviewProof = previewProof
                }, processing.Token);
                var proof = output.Proof;
                // The copy kind follows a fixed precedence: Office PDF, then compressed, then
                // marked, then numbered, otherwise standard. With both markings and numbering set,
                // the copy is recorded as Marked.
                ExportArchiveCompletion archive = await workflow.RecordExport(job, output.Path, processing.Token,
                    work.Lease, proof, null, asOfficePdf ? ExportCopyKind.OfficePdf : compression != null ? ExportCopyKind.Compressed :
                    markings != null ? ExportCopyKind.Marked : numbering != null ? ExportCopyKind.Numbered : ExportCopyKind.Standard);
                Reveal(output.Path);
                // The byte size is shown only for compressed copies. The pending note appears when
                // any non-removed page is unreviewed or still has pending review items.
                status.Text = $"已匯出：{Path.GetFileName(output.Path)}（{timer.Elapsed.TotalSeconds:F1} 秒）"
                    + (compression != null ? $" · {new FileInfo(output.Path).Length:N0} 位元組" : "")
                    + (job.Pages.Any(page => !page.Removed && (!page.Reviewed || Review.Pending(page))) ? " · 未檢查項目已保留，可稍後繼續補遮。" : "")
                    + (archive.Warning != null ? $" · {archive.Warning}" : "");
            }
            finally
            {
                // Runs on success, failure and cancellation. processing is nulled after disposal
                // so no later code can use the disposed source.
                busy = false;
                processing.Dispose();
                processing = null;
                Refresh();
            }
        }
    }
    // Lets a non-technical user choose a visual region without reading PDF line data.
    private async Task FormFields()
    {
        // A loaded PDF job supplies its own source; any other state asks the user to choose a PDF.
        // A null result from either path ends the method.
        string? source = info?.Kind == "pdf" ? job?.Source : await Choose(".pdf");
        if (source == null) return;
        var form = await worker.Request<PdfFormInfo>(new WorkerRequest("pdf-form-read", source, 0, null, null, null, 1600));
        // Only editable fields are listed, so a selector index maps directly to an index in this
        // array.
        var fields = form.Fields.Where(f => f.Editable).ToArray();
        // Edits are keyed by page and annotation, so a later edit to the same field replaces the
        // earlier one. Only the last value of each field is written.
        var changes = new Dictionary<(int, int), PdfFormEdit>();
        var selector = new ComboBox { Header = "欄位", HorizontalAlignment = HorizontalAlignment.Stretch };
        // Pages are zero-based here, so the label adds one. For example, Page 0 is shown as page
        // 1, and radio fields also show their option.
        foreach (var f in fields) selector.Items.Add($"第 {f.Page + 1} 頁 · {f.Name}{(f.Button is { Radio: true } button ? " · " + button.Option : "")}");
        var checkbox = new CheckBox { Content = "勾選此項", Visibility = Visibility.Collapsed };
        var choices = new StackPanel { Spacing = 6 };
        var radio = new Button { Visibility = Visibility.Collapsed };
        // Keyed the same way as changes, by page and annotation.
        var buttonEdits = new Dictionary<(int, int), PdfFormField>();
        var value = new TextBox { Header = "欄位內容", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MaxHeight = 96 };
        var preview = new Image { Stretch = Stretch.Uniform };
        var highlight = new Border
        {
            BorderBrush = new SolidColorBrush(Microsoft.UI.Colors.Teal),
            BorderThickness = new Thickness(2),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            IsHitTestVisible = false
        };
        // The image and border share one grid cell so the border draws over the preview. The
        // border ignores hit testing, so taps land on the sheet.
        var sheet = new Grid { Height = 260 };
        sheet.Children.Add(preview); sheet.Children.Add(highlight);
        var note = Copy("另存後會開啟含個資的本機原文副本，供你辨識與遮蔽。", 12);
        var body = WindowLayout.Scroll(new StackPanel { Spacing = 10, Children =
        {
            sheet, selector, value, checkbox, radio, choices, note
        }});
        // The save button starts disabled.
        var dialog = new ContentDialog { Title = "填寫 PDF 表單", Content = body,
            XamlRoot = root.XamlRoot, PrimaryButtonText = "另存原文並開啟檢查", CloseButtonText = "取消",
            IsPrimaryButtonEnabled = false };
        // Cancelled in the finally below, so session work tied to this token stops once the dialog
        // closes, however it closes.
        using var lifetime = new CancellationTokenSource();
        // The dialog's state and handlers live in its FormEditSession; the controls above are
        // handed to it.
        var session = new FormEditSession
        {
            window = this, source = source, form = form, fields = fields, changes = changes, buttonEdits = buttonEdits,
            selector = selector, checkbox = checkbox, radio = radio, choices = choices, value = value, preview = preview,
            highlight = highlight, sheet = sheet, note = note, body = body, dialog = dialog, lifetime = lifetime,
            requestedPage = -1
        };
        // Clicks belong on the page itself; regions are fractions of the engine's top-left page.
        sheet.SizeChanged += session.Resize;
        sheet.Tapped += session.Select;
        checkbox.Checked += session.CheckBoxChecked;
        checkbox.Unchecked += session.CheckBoxUnchecked;
        radio.Click += session.RadioChecked;
        selector.SelectionChanged += session.SelectFormField;
        value.TextChanging += session.EditTextField;
        dialog.PrimaryButtonClick += session.SaveForm;
        // Selecting the first field triggers the first preview render. If the form has no editable
        // fields, nothing is selected and no preview is rendered.
        if (fields.Length > 0) selector.SelectedIndex = 0;
        try { await dialog.ShowAsync(); } finally { lifetime.Cancel(); }
        // The saved copy is opened only after the dialog is gone and only when the session has set
        // an output path.
        if (session.output != null) await Open(session.output, null, null, true, null);
    }
}
