/*
 * Collects numbering settings for a copy of the open PDF, then exports that copy. It first checks
 * the current job and fills a dialog form with defaults, taken from a project ledger suggestion
 * when the job has an owner. The form's handlers are hooked up and a preview is drawn before the
 * dialog opens. After the dialog closes, export goes ahead only if the job and page arrangement
 * still match the snapshot taken at the start.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.Windows.AppLifecycle;

namespace JalriZa.App;

public sealed partial class MainWindow : Window
{
    private async Task SaveBatesCopy()
    {
        var form = new BatesCopyForm();
        // Keeping the job in a local lets the code tell later whether `job` was replaced while the
        // dialog was open.
        JalriZa.Core.Job current = job;
        if (current == null)
        {
            throw new InvalidOperationException("請先開啟已辨識的 PDF。");
        }
        if (!Path.GetExtension(current.Source).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("卷證編號適用於 PDF。");
        }
        // This arrangement is the snapshot that is compared again after the dialog closes.
        JalriZa.Core.PageArrangementState arrangement = new JalriZa.Core.PageArrangementStore(store).Load(current.Fingerprint, current.Pages.Count);
        // The count shown in the pages label is the number of resolved output pages, with no
        // explicit page and no workspace selection.
        form.count = JalriZa.Core.OutputPageSelection.Resolve(current, store, arrangement, default(int?), (JalriZa.Core.PDFWorkspaceSelection)null).Length;
        form.body = new StackPanel { Spacing = 8 };
        form.pages = form.AddText($"輸出頁次（共 {form.count} 頁，留空為全部）", "");
        form.pages.PlaceholderText = "例如 2-5";
        form.owner = new JalriZa.Core.Projects(store).Owner(current.Fingerprint);
        // Without an owner, fixed defaults are used, starting at 1 with 4 digits; otherwise the
        // owner string is parsed as a Guid for the ledger suggestion.
        JalriZa.Core.BatesNumbering c = form.owner == null ? new JalriZa.Core.BatesNumbering("證-", "", 1, 4, "", "bottomRight", "sans", 12, false) : new JalriZa.Core.ProjectBatesLedger(store.Root, Guid.Parse(form.owner)).Suggestion();
        form.next = c.Start;
        form.prefix = form.AddText("前綴", c.Prefix);
        form.suffix = form.AddText("後綴", c.Suffix);
        form.start = form.AddText("起始號碼", "");
        // The start box stays empty, so `next` only appears as placeholder text.
        form.start.PlaceholderText = form.owner == null ? "1" : $"留白接續案件編號（預計 {form.next}）";
        form.digits = form.AddText("最少位數", c.Digits.ToString());
        // Index 5 preselects the last of the six positions; the font list below preselects its
        // first entry.
        form.position = form.AddChoice("位置", new string[] { "左上", "上方中央", "右上", "左下", "下方中央", "右下" }, 5);
        form.font = form.AddChoice("字型", new string[] { "黑體", "宋體", "等寬" }, 0);
        form.size = form.AddText("字級", "12");
        form.preview = new TextBlock { TextWrapping = TextWrapping.Wrap };
        form.body.Children.Insert(0, form.preview);
        ScrollViewer scroll = WindowLayout.Scroll(form.body);
        // Caps the height at the root height minus 240, with a floor of 120; a 600-high root gives
        // 360.
        scroll.MaxHeight = Math.Max(120d, root.ActualHeight - 240d);
        form.dialog = new ContentDialog { XamlRoot = root.XamlRoot, Title = "另存卷證編號副本", Content = scroll, PrimaryButtonText = "另存副本", CloseButtonText = "取消" };
        form.numbering = null;
        foreach (TextBox textBox in new[] { form.pages, form.prefix, form.suffix, form.start, form.digits, form.size }) textBox.TextChanged += form.OnTextChanged;
        form.position.SelectionChanged += form.OnPositionChanged;
        form.font.SelectionChanged += form.OnFontChanged;
        // Draws the preview once before any edit fires a handler.
        form.UpdatePreview();
        ContentDialogResult result = await form.dialog.ShowAsync();
        if (result != ContentDialogResult.Primary || form.numbering == null)
        {
            return;
        }
        // The job, the busy flag, and the arrangement's JSON encoding are each checked against the
        // state before the dialog, so any change aborts the save.
        if (job != current || busy || JalriZa.Core.Json.Encode(arrangement) != JalriZa.Core.Json.Encode(new JalriZa.Core.PageArrangementStore(store).Load(current.Fingerprint, current.Pages.Count)))
        {
            throw new InvalidOperationException("工作或頁面安排已變更，請重新選取。");
        }
        await ExportCopy(form.numbering, null, null, null, false);
    }
}
