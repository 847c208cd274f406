/*
 * Handles window commands for a document de-identification app: merging two PDFs, parsing typed
 * page lists, turning text selections and pending review items into masks, bulk text runs,
 * importing a signed license, opening a support report and showing an About dialog. It also holds
 * small UI helpers for colors, kind pickers and buttons. Most handlers share the window's job,
 * current page index and workflow, edit pages through the workflow, then redraw with Show. Long
 * work runs through RunBusyAsync and confirmations go through Ask, so a cancelled picker or dialog
 * ends a handler early.
 */
using JalriZa.Core;
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics.Printing;
using Microsoft.UI;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Pickers;
using Microsoft.UI.Windowing;
using System.Collections.Concurrent;
using System.Diagnostics;

namespace JalriZa.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Opens two PDFs in turn, inspects both and merges them into a file the user picks. Cancelling
    /// either open picker, the size prompt or the save picker ends the handler without writing
    /// anything.
    /// </summary>
    private async Task Merge()
    {
        var first = await OpenPdfAsync(FileCheck.LocalizedError("merge."));
        if (first is null) return;
        var second = await OpenPdfAsync(FileCheck.LocalizedError("merge."));
        if (second is null) return;
        var firstInfo = await RunBusyAsync(t => PdfWorkflow.Inspect(first.Path, t), "檢查中…");
        var secondInfo = await RunBusyAsync(t => PdfWorkflow.Inspect(second.Path, t), "檢查中…");
        // The prompt appears only when both files have the same page count and at least one page
        // pair differs by more than one unit in width or height. For example, widths 595 and 612
        // trigger it, while 595 and 595.5 do not. Declining returns before the save picker opens.
        if (firstInfo.PageSizes.Length == secondInfo.PageSizes.Length &&
            firstInfo.PageSizes.Zip(secondInfo.PageSizes, (One, Two) => (One, Two))
                .Any(pair => MathF.Abs(pair.One.Width - pair.Two.Width) > 1f || MathF.Abs(pair.One.Height - pair.Two.Height) > 1f) &&
            !await Ask("頁面大小不同", "兩份文件未檢查所有逐頁尺寸；繼續只會依第一份文件的頁面大小印出第二份。", "仍要合併"))
        {
            return;
        }
        // The suggested name comes from the first file, so "report.pdf" becomes "report 合併.pdf".
        var output = await Save("合併PDF", Path.GetFileNameWithoutExtension(first.Name) + " 合併.pdf");
        if (output is not null)
        {
            await RunBusyAsync(t => PdfWorkflow.Merge(first.Path, second.Path, output, t), "合併中…");
            Alert("合併完成", output);
        }
    }

    /// Parse user pages in the same order they were typed, so “3, 1” prints
    /// page three first.
    private static int[] ParsePages(string text, int count)
    {
        // Returns zero-based page indexes. With count 5, "3, 1-2" adds index 2 for "3", then 0 and
        // 1 for "1-2", which gives [2, 0, 1].
        var pages = new List<int>();
        foreach (var sectionText in text.Split(','))
        {
            // A half-open range is not a valid print selection. Accepting a
            // hyphen-only entry would silently print all pages.
            var bounds = sectionText.Trim().Split('-');
            // A single number has one bound, so bounds[0] and bounds[^1] are the same entry. "2-"
            // fails because its empty last part does not parse, and "1-2-3" fails the length
            // check. Empty text splits into one empty section, so it also throws.
            if (bounds.Length > 2 || !int.TryParse(bounds[0], out var first) ||
                !int.TryParse(bounds[^1], out var last) || first < 1 || last < first || last > count)
                throw new InvalidDataException("頁碼範圍無效。");
            pages.AddRange(Enumerable.Range(first - 1, last - first + 1));
        }
        // Overlap between sections is rejected too. "1-3, 2" yields index 1 twice and throws.
        if (pages.Distinct().Count() != pages.Count)
            throw new InvalidDataException("頁碼不可重複。");
        return [.. pages];
    }

    private void MarkSelection()
    {
        // Requires an open job, a text-kind document and a non-empty selection in the text
        // preview.
        if (job is null || info?.Kind != "text" || textPreview.SelectionLength < 1)
            throw new InvalidOperationException("請先在文字預覽中選取需遮蔽的文字。");
        var start = textPreview.SelectionStart;
        var length = textPreview.SelectionLength;
        // The selected text and its start offset are stored in the mask, which ties the mask to
        // that character position in the preview text.
        var text = textPreview.Text[start..(start + length)];
        // The box is a fixed value and is not computed from the selection.
        var mask = new Mask(Guid.NewGuid().ToString(), new Box(0, 0.1, 1, 0.1), "manual", text, "manual", true, start);
        // Appends the mask to the current page and clears Reviewed, so the page must be confirmed
        // again.
        workflow.Edit(job, current, page => page with { Masks = [.. page.Masks, mask], Reviewed = false });
    }

    private async Task RedactAllIssues()
    {
        // Returns without asking when no page is pending by Review.Pending.
        if (job is null || !job.Pages.Any(Review.Pending))
            return;
        if (!await Ask("全部待確認範圍加黑框", "將所有保留頁的黃色範圍完整遮黑；整頁提醒會遮掉整頁。可跨日復原，仍需逐頁確認。", "確認"))
            return;
        // Review.RedactPending applies the change after confirmation, and then the current page is
        // redrawn to show it.
        Review.RedactPending(workflow, job);
        await Show(current);
    }

    private async Task EnableAll()
    {
        if (job is null)
            return;
        if (!await Ask("全文件啟用遮蔽", "將啟用所有保留頁面已偵測的遮蔽項目，包含先前取消的項目。這不代表沒有漏判，仍需人工確認；可用 Ctrl+Z 整批復原。", "確認"))
            return;
        // One EditPages call covers every page not marked Removed. Each mask on those pages is
        // enabled and given the manual origin, and Reviewed is cleared.
        workflow.EditPages(job, job.Pages.Where(p => !p.Removed).Select(p => p.Number), p =>
            p with { Masks = [.. p.Masks.Select(m => m with { Enabled = true, Origin = "manual" })], Reviewed = false });
        await Show(current);
    }

    private async Task BulkText()
    {
        // The delete-text answer is asked before the save picker, and it is dropped if the save is
        // cancelled. The save picker offers both .pdf and .zip outputs.
        bool remove = await Ask("批次刪除文字", "是否同時刪除命中候選所覆蓋的 PDF 文字物件？預設不刪除，只輸出遮黑範圍。", "刪除文字", "只遮黑");
        var output = await Save("批次去識別化 PDF", "去識別化批次.pdf", fileTypes: [".pdf", ".zip"]);
        if (output is null)
            return;
        var files = await DocumentTools.PdfFilesAsync();
        // The chosen files and the delete flag go straight to the runner, which writes to the
        // chosen output.
        await RunBusyAsync(token => DocumentRunner.RunBulkText(output, files, remove, token), "批次處理中…");
        Alert("批次處理完成", "輸出已完成。");
    }

    /// <summary>
    /// Holds the imported JSON's shape. Both members are nullable so that a missing property can be
    /// reported by name.
    /// </summary>
    private readonly struct LicenseRecord
    {
        public string? Payload { get; init; }
        public string? Signature { get; init; }
    }

    /// <summary>
    /// Order of steps: check Ed25519 support, read and verify the file, show its terms, compare it
    /// with the installed license, write it, then save the batch account.
    /// </summary>
    private async Task License()
    {
        // Stops before any file picker opens when Ed25519 is unavailable.
        if (!await JalriZa.Core.Ed25519.Available())
            throw new InvalidOperationException("此 Mac 或套件不支援自管 Ed25519 授權金鑰；App 不會改用不相容的系統簽章功能。請先回報硬體環境。");
        var file = await DocumentTools.OpenAsync([".json"]);
        if (file is null)
            return;
        var data = await DocumentTools.ReadJsonAsync<LicenseRecord>(file);
        var payload = data.Payload ?? throw new InvalidDataException("授權缺少 payload。");
        // The signature must be base64. An invalid string throws from Convert.FromBase64String.
        var signature = Convert.FromBase64String(data.Signature ?? throw new InvalidDataException("授權缺少 signature。"));
        // Verification runs over the UTF-8 bytes of the payload string exactly as it was stored in
        // the file.
        var license = await JalriZa.Core.License.Verify(System.Text.Encoding.UTF8.GetBytes(payload), signature);
        var organization = string.IsNullOrWhiteSpace(license.Organization) ? "" : JalriZa.Core.License.NormalForm(license.Organization) + '\n';
        // Both date checks compare against the current UTC time, and either one stops the import
        // before anything is written.
        if (license.ExpiresAt is {} expiresAt && expiresAt < DateTimeOffset.UtcNow)
            throw new InvalidOperationException("授權已逾訂閱效期。已處理檔案可繼續開啟；請續購後匯入新授權，再重新檢查與輸出。");
        if (license.UpdateUntil is {} until && until < DateTimeOffset.UtcNow)
            throw new InvalidOperationException("安裝檔授權更新權已到期。此授權不能安裝之後的 App 版本；已安裝的 App 與已輸出的 PDF 仍可正常打開。更新授權金鑰會在決定正式更新服務後確認。若已續購，請匯入新授權。");
        // A null standard quota shows as unlimited. The annual batch and seats lines appear only
        // when those values are set, and an empty installation id shows as unbound.
        var summary = $"標準額度：{license.StandardPageQuota?.ToString() ?? "無限"} 頁／文件\n年度批次額度：{(license.AnnualBatchQuota is {} annual ? annual + " 頁\n年度重置日：每年1月1日 00:00 UTC" : null)}{(license.Seats is null ? null : "\n席數限制：" + license.Seats)}\n授權編號：" + (string.IsNullOrWhiteSpace(license.InstallationId) ? "未綁定" : license.InstallationId);
        // The title reads as perpetual when ExpiresAt is null. Declining returns before any
        // comparison or write.
        if (!await Ask(organization + (license.ExpiresAt is null ? "永久使用" : "版本訂閱 PC-1.0 與安裝檔授權"), $"日後更新方式：{(string.IsNullOrWhiteSpace(license.UpdateUrl) && string.IsNullOrWhiteSpace(license.ExpectedSequence) ? "由作業系統極速權限管理" : "後續 Blossom 真正更新功能需 JalriZa Ed25519 簽章與內建金鑰驗證")}\n\n{(license.WatermarkRequired ? "沒有贊助者留名承諾、允許標清楚而非隱藏整個 logo/UI、單列標出 JalriZa 贊助者／贊助計畫；不含 HR／資安商標使用許可。\n\n" : "")}{summary}（刷新 {license.ValidatedRefreshDays} 天）。高價企業授權，如需要，另行提供附 SHA256 的逐字帳單／合約證明；不附追回日期或瀏覽器資料，也不是自動追蹤數位浮水印。主體、效期與額度已綁定簽名；後續日常功能必須重新確認。買方若銷除上述承諾或逾期刷新，JalriZa 可停止其日後增值服務與提供新的授權檔。授權不含保證、責任上限或有效性；購買前請確認總責任、稅務與匯率。", "採用")) return;
        License? existingLicense;
        // Reads the installed license from the Commercial folder under the app's base directory,
        // if one exists.
        var existingData = await SecureResource.ReadAsync(Path.Combine(System.AppContext.BaseDirectory, "Commercial", "license.json"));
        // Only the installed payload is decoded here; its signature is not rechecked. A missing
        // file or a failed decode leaves existingLicense null.
        using (var existingDocument = existingData is null ? null : JsonDocument.Parse(existingData))
            existingLicense = existingDocument is {} document &&
                document.RootElement.TryGetProperty("payload", out var property) &&
                JalriZa.Core.License.TryDecode(property.GetString() ?? "", out var decoded)
                    ? decoded : null;
        // A new license without UpdateUntil counts as MinValue, so any installed update date
        // counts as longer and triggers the prompt.
        if (existingLicense is not null &&
            existingLicense.UpdateUntil is {} existingUntil &&
            (license.UpdateUntil ?? DateTimeOffset.MinValue) < existingUntil &&
            !await Ask("更新權不會縮短", "匯入的授權未包含更長的更新權；JalriZa 不會縮短已安裝的更新權。比對下列畫面後，請按「採用」，不含更長更新權的授權才會繼續匯入。已安裝的 App 與已輸出的 PDF 仍可正常打開。", "採用"))
            return;
        // A new license without a standard quota counts as int.MaxValue, which means unlimited, so
        // it never counts as smaller.
        if (existingLicense is not null &&
            existingLicense.StandardPageQuota is {} existingStandard &&
            (license.StandardPageQuota ?? int.MaxValue) < existingStandard)
            throw new InvalidOperationException("匯入的授權標準額度較小；JalriZa 不會縮短已授權額度。請重新確認此授權。");
        // The license is written into the store root only for an expiring license, when no
        // installed annual quota exists and the store root already holds a license.json. In every
        // other case it is written to the Commercial folder.
        if (license.ExpiresAt is not null && existingLicense?.AnnualBatchQuota is null &&
            await SecureResource.ReadAsync(Path.Combine(store.Root, "license.json")) is not null)
            Transfer.ReplaceFile(Path.Combine(store.Root, "license.json"), data, isDirectory: false);
        else
            await DocumentTools.WriteJsonAsync(Path.Combine(System.AppContext.BaseDirectory, "Commercial", "license.json"), data);
        // Throws when the new license has no annual batch quota, or when the installed one
        // recorded usage under a larger quota than the new one.
        if (license.AnnualBatchQuota is null || (existingLicense is not null &&
            existingLicense.AnnualBatchUsed is not null && existingLicense.AnnualBatchQuota is {} oldQuota &&
            oldQuota > (license.AnnualBatchQuota ?? 0)))
            throw new InvalidOperationException("授權與歷史批次紀錄的額度不符；請重新確認授權。");
        // Usage carries over only for the same installation id when the installed reset time is
        // not before the new issue time. The carried count is capped at the new quota, whose
        // .Value is non-null because of the earlier throw. In every other case usage starts as
        // null.
        store.SaveBatchAccount(existingLicense is not null &&
            existingLicense.InstallationId == license.InstallationId &&
            existingLicense.AnnualBatchResetsAt is {} reset &&
            reset >= license.IssuedAt
            ? new BatchAccount(
                license.AnnualBatchPeriod ?? $"{license.IssuedAt.UtcDateTime:yyyy}-01-01T00:00:00.0000000Z",
                Math.Min(existingLicense.AnnualBatchUsed ?? 0, license.AnnualBatchQuota.Value))
            : new BatchAccount(
                license.AnnualBatchPeriod ?? $"{license.IssuedAt.UtcDateTime:yyyy}-01-01T00:00:00.0000000Z", null));
        Alert("授權已安裝", "僅完成本機授權檢查；所有檔案仍待確認。");
    }

    private Task Report()
    {
        // Uses the open job's analysis settings, or the stored settings when no job is open.
        var settings = job?.AnalysisSettings ?? store.LoadSettings();
        var hardware = Hardware.Inspect();
        // Copies the last error to the clipboard before the browser opens, so the user can paste
        // it into the report.
        if (!string.IsNullOrEmpty(lastReportError))
        {
            var package = new DataPackage();
            package.SetText(lastReportError);
            Clipboard.SetContent(package);
        }
        // Builds the report URL from the app version and sequence, OS version, architecture,
        // memory, tier and audit mode, and the OCR mode with the selected kinds sorted.
        // UseShellExecute hands the URL to the default handler.
        Process.Start(new ProcessStartInfo(SupportReport.Url(
                UpdateTarget.Current.Version + "（" + UpdateTarget.Current.Sequence + "）",
                $"Windows {Environment.OSVersion.Version}／{hardware.Architecture}／{hardware.MemoryGB} GB",
                settings.Tier + "／" + settings.AuditMode + (settings.AutoTier ? "（自動）" : ""),
                "自動帶入的處理設定：OCR="+settings.OcrMode+"；遮蔽類別="+string.Join(", ", settings.SelectedKinds.Order()), lastReportError)
        ) { UseShellExecute = true });
        // The work is synchronous; a completed task is returned to match the Task signature.
        return Task.CompletedTask;
    }

    private async Task About()
    {
        // Uses a two-row grid: the heading takes its natural height and the attribution text fills
        // the rest.
        var page = new Grid { Width = 430, Padding = new Thickness(20) };
        page.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        page.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        var heading = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14 };
        var mark = new Image { Width = 58, Height = 58, Source = new BitmapImage(new Uri("ms-appx:///Assets/product-mark.png")) };
        ToolTipService.SetToolTip(mark, "灰黑封條與極小綠葉：工商、醫療、保險、法律與隱私檔案皆可處理，不另分離產業版。");
        heading.Children.Add(mark);
        heading.Children.Add(new TextBlock { Text = "JalriZa 遮蔽葉", FontSize = 24, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
        page.Children.Add(heading);
        var attributions = new TextBlock
        {
            Text = """
            隱私優先文字處理與本機遮黑; 不改寫文字與官方 license／logo。
            授權詳情、網址與本頁相同內容在「關於／說明／授權網站」。
            來源與 license 的 {appVersion} 會替換為本次內建（含改版序號）版本。
            LocalSearch·WinUI TextBox; PDFium·Apache 2.0; BRAT·revised BSD; openai/privacy-filter·Apache 2.0; 已略過 safetensors／ONNX／MLX、Hugging Face／Xenova 兩項合計約 2.8 GB 與 NVIDIA 專用權重；國民身分證字號校驗使用官方內政部公開規則,MIT; Windows Speech Recognition / Insider Preview, Apple Speech framework與Apple W3C WebApp; 未引用 HR／資安非公開規則。Apache 2.0 檔案有修改；NOTICE 與聲明入 ASSETS。
            不提示第三方能力屬缺陷。依附 .skt 來源 zip 的 LICENSE。商標仍依各註冊人規範。
            無保證、第三方不承擔責任、責任上限與 #000000 賣方免責，依當地法律與書面合約。
            """,
            TextWrapping = TextWrapping.Wrap,
            IsTextSelectionEnabled = true
        };
        // The ScrollViewer sits in the star row, so long attribution text scrolls inside the
        // fixed-width page.
        var disclosure = new ScrollViewer { Content = attributions, Margin = new Thickness(0, 14, 0, 0), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        page.Children.Add(disclosure);
        Grid.SetRow(disclosure, 1);
        // A WinUI ContentDialog needs a XamlRoot, which is taken here from the window's content.
        ContentDialog dialog = new()
        {
            Title = "關於", Content = page, CloseButtonText = TextOrArray("關閉", "OK"),
            DefaultButton = ContentDialogButton.Close, XamlRoot = Content.XamlRoot,
            Background = Ink(216, 220, 225), Foreground = Ink(17, 24, 39)
        };
        var attributionBrush = Ink(17, 24, 39);
        page.Background = Ink(216, 220, 225);
        ((TextBlock)heading.Children[1]).Foreground = attributionBrush;
        disclosure.Foreground = attributionBrush;
        await dialog.ShowAsync();
    }

    /// <summary>
    /// Builds a fully opaque brush from RGB values.
    /// </summary>
    private static Microsoft.UI.Xaml.Media.SolidColorBrush Ink(byte r, byte g, byte b) =>
        new(Windows.UI.Color.FromArgb(255, r, g, b));

    /// <summary>
    /// With filters the items are "all", each review kind, then "other". Without filters the
    /// "manual" kind is left out and the first kind starts selected.
    /// </summary>
    private static ComboBox ReviewKindPicker(bool includeFilters = true)
    {
        var picker = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        if (includeFilters) picker.Items.Add(new ComboBoxItem { Content = "全部類型", Tag = "all" });
        foreach (var kind in ReviewKinds.Where(k => includeFilters || k != "manual"))
            picker.Items.Add(new ComboBoxItem { Content = KindLabel(kind), Tag = kind });
        if (includeFilters) picker.Items.Add(new ComboBoxItem { Content = "其他", Tag = "other" });
        picker.SelectedIndex = 0;
        return picker;
    }
    /// <summary>
    /// Matches every kind when nothing is selected or the tag is not a string. "other" matches only
    /// kinds outside ReviewKinds.
    /// </summary>
    private static bool MatchesReviewKind(ComboBox picker, string kind) =>
        (picker.SelectedItem as ComboBoxItem)?.Tag as string is not {} selected ||
        selected == "all" || (selected == "other" ? !ReviewKinds.Contains(kind) : selected == kind);
    /// <summary>
    /// Unknown kinds are returned unchanged as their own label.
    /// </summary>
    private static string KindLabel(string kind) => kind switch
    { "name" => "姓名", "nationalID" => "身分證字號", "phone" => "電話", "email" => "Email", "account" => "帳號", "address" => "地址", "manual" => "人工補框", "organization" => "機構", "location" => "地點", "businessID" => "統一編號", "passport" => "護照", "licensePlate" => "車牌", "birthDate" => "出生日期", _ => kind };
    /// <summary>
    /// Draws a white panel; the bottom border is one unit wide only when bottom is true.
    /// </summary>
    private static Border Surface(UIElement child, Thickness padding, bool bottom = false) => new()
    {
        Child = child, Padding = padding, Background = Ink(255, 255, 255),
        BorderBrush = Ink(226, 232, 229), BorderThickness = new Thickness(0, 0, 0, bottom ? 1 : 0)
    };
    /// <summary>
    /// Gives a button the filled green style with white, semibold text.
    /// </summary>
    private static void Primary(Button button)
    {
        button.Background = Ink(8, 110, 96);
        button.Foreground = Ink(255, 255, 255);
        button.BorderBrush = Ink(8, 110, 96);
        button.FontWeight = Microsoft.UI.Text.FontWeights.SemiBold;
    }

    /// <summary>
    /// Export errors show an alert. OperationCanceledException is not caught here.
    /// </summary>
    private Button FormatMenu(string label, params (string Name, TranscriptFormat Format)[] choices)
    {
        var flyout = new MenuFlyout();
        foreach (var choice in choices)
        {
            var item = new MenuFlyoutItem { Text = choice.Name };
            // Capture the value, not the loop variable; the click may run later.
            item.Click += async (_, _) =>
            {
                try { await ExportTranscript(choice.Format); }
                catch (Exception e) when (e is not OperationCanceledException) { Alert("輸出失敗", e.Message); }
            };
            flyout.Items.Add(item);
        }
        return new Button { Content = label, HorizontalAlignment = HorizontalAlignment.Stretch, Flyout = flyout };
    }

    /// <summary>
    /// Wraps Button so the hint appears as a tooltip.
    /// </summary>
    private Button Command(string label, string hint, Func<Task> action)
    {
        var button = Button(label, action);
        ToolTipService.SetToolTip(button, hint);
        return button;
    }

    /// <summary>
    /// The same button takes both clicks and file drops.
    /// </summary>
    private Button AddFilesToQueueButton()
    {
        var button = Command("加入檔案到佇列…", "點選或把一份以上的檔案拖到這裡，再確認所屬案件。",
            () => Guard(() => AddFilesToProjectAsync(null, addFiles: true)));
        button.AllowDrop = true;
        button.DragOver += (_, e) =>
        {
            // A drag without storage items is left unhandled, so no drop is offered.
            if (!e.DataView.Contains(StandardDataFormats.StorageItems)) return;
            e.AcceptedOperation = DataPackageOperation.Copy;
            e.DragUIOverride.Caption = "加入工作清單";
            e.Handled = true;
        };
        button.Drop += async (_, e) =>
        {
            // The event is marked handled before the first await.
            e.Handled = true;
            await Guard(async () =>
            {
                var paths = await QueueDrop.ReadPaths(e);
                // Dropped paths are passed directly with addFiles set to false.
                await AddFilesToProjectAsync(paths, false);
            });
        };
        return button;
    }
}
