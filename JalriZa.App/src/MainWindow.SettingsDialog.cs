/*
 * Builds the settings dialog in code from the stored settings and a hardware check, shows it, and
 * on Save writes an updated copy of the settings back through the store. Each control starts from
 * the loaded record. Several combo boxes map their positions to fixed key arrays, so the order in
 * which items are added must match those arrays both when loading and when saving. Handlers keep
 * dependent controls in step: the tier box follows the auto checkbox, and the OCR controls follow
 * the read mode. Cancelling discards every edit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using JalriZa.Core;

namespace JalriZa.App;

public sealed partial class MainWindow : Window
{
    async Task Settings()
    {
        var s = store.LoadSettings();
        // The tiers reported here decide which tier items can be picked.
        var hardware = Hardware.Inspect();
        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(new TextBlock { Text = hardware.Message, TextWrapping = TextWrapping.Wrap });
        var selection = new ComboBox { Header = "處理等級", HorizontalAlignment = HorizontalAlignment.Stretch };
        foreach (var t in new[] { "low", "medium", "high" })
        {
            // Tag holds the internal key that is saved later, and Content holds the label. A tier
            // the hardware lacks stays listed but disabled.
            selection.Items.Add(new ComboBoxItem { Content = t switch { "low" => "低階", "medium" => "中階", _ => "高階" }, Tag = t, IsEnabled = hardware.Tiers.Contains(t) });
        }
        // An unknown tier gives IndexOf -1, which leaves nothing selected.
        selection.SelectedIndex = Array.IndexOf(new[] { "low", "medium", "high" }, s.Tier);
        var description = new TextBlock { Text = Models.Descriptions[s.Tier], TextWrapping = TextWrapping.Wrap };
        // With no selection (index -1) the description is cleared instead of looked up.
        selection.SelectionChanged += (_, _) => { var i = selection.SelectedIndex; description.Text = i >= 0 ? Models.Descriptions[(string)((ComboBoxItem)selection.Items[i]).Tag] : ""; };
        panel.Children.Add(selection); panel.Children.Add(description);
        var auto = new CheckBox { Content = "自動選擇適合本機的等級", IsChecked = s.AutoTier }; panel.Children.Add(auto);
        // IsChecked is nullable, so != true also treats an indeterminate box as unchecked and
        // keeps the tier box enabled.
        auto.Click += (_, _) => selection.IsEnabled = auto.IsChecked != true;
        selection.IsEnabled = s.AutoTier != true;

        var audit = new ComboBox { Header = "檢查方式" };
        audit.Items.Add("標準（建議）"); audit.Items.Add("加強檢查（較慢）"); audit.Items.Add("快速規則（需更多人工補標）");
        // Position maps to key: for example, "enhanced" gives index 1, the second item added
        // above.
        audit.SelectedIndex = Array.IndexOf(new[] { "standard", "enhanced", "rules" }, s.AuditMode);

        var read = new ComboBox { Header = "文字讀取" }; read.Items.Add("精細文字辨識（PaddleOCR）"); read.Items.Add("自動（文字層不足時辨識）"); read.Items.Add("僅 PDF 文字層");
        read.SelectedIndex = Array.IndexOf(new[] { "paddle", "auto", "text" }, s.OcrMode);
        var language = new ComboBox { Header = "OCR 文件語言" };
        // Only "en" selects English. Null or any other value falls back to the multilingual item,
        // and saving writes null for it.
        language.Items.Add("多語（含繁體中文、英文）"); language.Items.Add("英文專用"); language.SelectedIndex = s.OcrLanguage == "en" ? 1 : 0;
        // != false makes a missing (null) value start checked.
        var archiveExports = new CheckBox { Content = "一般匯出後保留歸檔清單（原檔與輸出位置不變）", IsChecked = s.ArchiveExports != false }; panel.Children.Add(archiveExports);
        var recovery = new CheckBox { Content = "文字文件預設可還原編碼；PDF／圖片永久遮蔽", IsChecked = s.RecoveryDefault };
        panel.Children.Add(audit); panel.Children.Add(read); panel.Children.Add(language); panel.Children.Add(recovery);
        var nameStyle = new CheckBox { Content = "新文件姓名保留首尾字（王大頭 → 王○頭）", IsChecked = s.RetainNameEnding != false };
        panel.Children.Add(nameStyle);
        panel.Children.Add(new TextBlock { Text = "關閉時使用王○1等代號。兩種都是部分遮蔽；既有工作與案件不換號。", TextWrapping = TextWrapping.Wrap });
        var download = new CheckBox { Content = "自動下載所需模型（文件不會上傳）", IsChecked = s.AutoDownload }; panel.Children.Add(download);
        var ocr = new CheckBox { Content = "啟用本機 OCR", IsChecked = s.UseOcr };
        var qwen = new CheckBox { Content = "啟用本機 AI 加強偵測", IsChecked = s.UseQwen };
        // Text-layer reading needs no OCR, and the OCR language matters only while OCR is on.
        void UpdateEngineControls()
        {
            var textOnly = read.SelectedIndex == 2;
            ocr.IsEnabled = !textOnly;
            language.IsEnabled = !textOnly && ocr.IsChecked == true;
        }
        ocr.Click += (_, _) => UpdateEngineControls();
        read.SelectionChanged += (_, _) => UpdateEngineControls();
        // The first call applies the loaded read mode and OCR state before the dialog opens.
        UpdateEngineControls(); panel.Children.Add(ocr); panel.Children.Add(qwen);

        var categories = new Dictionary<string, CheckBox>();
        // The first string of each pair is the key stored in Kinds on save. The second is the
        // label shown.
        foreach (var kind in new[] { ("name", "姓名"), ("nationalID", "身分證字號"), ("phone", "電話"), ("email", "Email"), ("account", "帳號"), ("address", "地址"), ("organization", "機構名稱"), ("location", "地點"), ("businessID", "統一編號"), ("passport", "護照號碼"), ("licensePlate", "車牌"), ("birthDate", "出生日期") })
        {
            var box = new CheckBox { Content = kind.Item2, IsChecked = s.SelectedKinds.Contains(kind.Item1) };
            categories.Add(kind.Item1, box); panel.Children.Add(box);
        }
        var folder = new TextBox { Header = "輸出位置：留空即原檔旁，使用不同檔名", Text = s.OutputDirectory ?? "" }; panel.Children.Add(folder);
        // The box limits input to 10–600 seconds. An empty box yields NaN, which is handled at
        // save.
        var timeout = new NumberBox { Header = "單頁處理上限（秒）", Minimum = 10, Maximum = 600, Value = s.PageTimeoutSeconds }; panel.Children.Add(timeout);
        var model = new TextBox { Header = "自訂 OCR 模型資料夾（留空自動）", Text = s.ModelDirectory ?? "" };
        var gguf = new TextBox { Header = "自訂 GGUF（留空依等級下載）", Text = s.QwenModel ?? "" };
        var llama = new TextBox { Header = "自訂 llama-completion（留空自動）", Text = s.LlamaExecutable ?? "" };
        var advanced = new StackPanel { Spacing = 8 };
        advanced.Children.Add(model); advanced.Children.Add(gguf); advanced.Children.Add(llama);
        panel.Children.Add(new Expander { Header = "引擎進階設定", Content = advanced });
        // Defaults come from a new Settings; folders and model paths stay as typed.
        void RestoreDefaults()
        {
            var d = new Settings();
            selection.SelectedIndex = Array.IndexOf(new[] { "low", "medium", "high" }, d.Tier);
            // The tier box is enabled here directly, because setting IsChecked in code does not
            // raise the Click handler that normally does this.
            auto.IsChecked = d.AutoTier; selection.IsEnabled = d.AutoTier != true;
            audit.SelectedIndex = Array.IndexOf(new[] { "standard", "enhanced", "rules" }, d.AuditMode);
            read.SelectedIndex = Array.IndexOf(new[] { "paddle", "auto", "text" }, d.OcrMode);
            language.SelectedIndex = d.OcrLanguage == "en" ? 1 : 0;
            archiveExports.IsChecked = d.ArchiveExports != false; recovery.IsChecked = d.RecoveryDefault; nameStyle.IsChecked = d.RetainNameEnding != false;
            download.IsChecked = d.AutoDownload; ocr.IsChecked = d.UseOcr; qwen.IsChecked = d.UseQwen;
            // Only the controls change here. Nothing is stored until Save is pressed, and the page
            // timeout keeps its current value.
            foreach (var (kind, box) in categories) box.IsChecked = d.SelectedKinds.Contains(kind);
            // This is needed because the ocr Click handler does not run when ocr.IsChecked is set
            // in code.
            UpdateEngineControls();
        }
        // This reuses the description line, so the next tier change overwrites the message.
        void Toast(string text) => description.Text = text;
        panel.Children.Add(Button("恢復預設", async () => { if (await Ask("恢復建議預設？", "等級、檢查方式、讀取方式、匯出方式與類別都會回到建議設定；不會刪除模型或歸檔。", "恢復")) { RestoreDefaults(); Toast("已恢復建議預設。"); } }));
        // The height cap follows the window: a root height of 800 gives 560, and 300 falls to the
        // 120 floor. Horizontal scrolling is off so that long labels wrap.
        var dialog = new ContentDialog { XamlRoot = root.XamlRoot, Title = "設定", Content = new ScrollViewer { Content = panel, MaxHeight = Math.Max(120, root.ActualHeight - 240), HorizontalScrollMode = ScrollMode.Disabled, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, PrimaryButtonText = "儲存", CloseButtonText = "取消" };
        // Any result other than Save returns here, and no edits are stored.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        var newTier = (string)((ComboBoxItem)selection.SelectedItem).Tag;
        // When the tier changes, the custom OCR model folder and GGUF path are cleared to null.
        // The llama path is kept as typed.
        var changed = newTier != s.Tier;
        // The with expression copies the loaded record and replaces only the listed properties.
        // AllowedOrganizations is set to null on every save, and a NaN timeout becomes 120;
        // otherwise the value is truncated, so 45.7 becomes 45.
        store.SaveSettings(s with {
            Tier = newTier, AutoTier = auto.IsChecked == true,
            AuditMode = new[] { "standard", "enhanced", "rules" }[audit.SelectedIndex], OcrMode = new[] { "paddle", "auto", "text" }[read.SelectedIndex], RecoveryDefault = recovery.IsChecked == true, RetainNameEnding = nameStyle.IsChecked == true,
            ArchiveExports = archiveExports.IsChecked == true, OcrLanguage = language.SelectedIndex == 1 ? "en" : null,
            UseOcr = ocr.IsChecked == true, UseQwen = qwen.IsChecked == true, AutoDownload = download.IsChecked == true,
            Kinds = categories.Where(p => p.Value.IsChecked == true).Select(p => p.Key).ToArray(),
            OutputDirectory = Trimmed(folder.Text), AllowedOrganizations = null, PageTimeoutSeconds = double.IsFinite(timeout.Value) ? (int)timeout.Value : 120,
            ModelDirectory = changed ? null : Trimmed(model.Text), QwenModel = changed ? null : Trimmed(gguf.Text), LlamaExecutable = Trimmed(llama.Text)
        });
        // The message tells the user that only new documents pick up these defaults.
        status.Text = "新文件預設已儲存，GUI 與 CLI 共用。舊文件沿用自己的設定；重新處理才套用新預設。";
    }
}
