/*
 * Runs four dialog-driven commands on the main window: marking a pasted literal across review
 * pages, merging several picked PDFs in a user-chosen order, joining one review group with
 * another, and building header, footer and watermark markings to save as a copy. They share the
 * window's job, current page, busy flag, workflow and root state. The edits themselves are handed
 * to workflow, Review, RunOperation and ExportCopy, and this code gathers and checks the user's
 * choices first.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using JalriZa.Core;
using WinRT.Interop;
using File = System.IO.File;
using Path = System.IO.Path;
namespace JalriZa.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Returns without changes on cancel, blank text or a kind item without a string tag, then sums
    /// how many places ApplyLiteral marked on each edited page.
    /// </summary>
    async Task CreateRevisionFromText()
    {
        if (job is null) return;
        var text = new TextBox { Header = "貼上原文中的完整文字" };
        var kind = ReviewKindPicker(false);
        kind.Header = "類別"; var all = new CheckBox { Content = "全文補標（否則只補目前頁／區段）", IsChecked = true };
        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(text); panel.Children.Add(kind); panel.Children.Add(all);
        var dialog = new ContentDialog { XamlRoot = root.XamlRoot, Title = "人工文字補標", Content = panel,
            PrimaryButtonText = "補標", CloseButtonText = "取消" };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary || string.IsNullOrWhiteSpace(text.Text)) return;
        if (kind.SelectedItem is not ComboBoxItem selected || selected.Tag is not string selectedKind) return;
        // For a source whose info kind is "text", LoadTextUnits is awaited so the edit runs after
        // the text units are loaded.
        if (info?.Kind == "text") await LoadTextUnits();
        int found = 0;
        // Scope is every page when the box is ticked, otherwise only the page whose number equals
        // current; IsChecked is nullable, so a null state counts as unticked.
        workflow.EditPages(job, job.Pages.Where(p => all.IsChecked == true || p.Number == current).Select(p => p.Number), p =>
        {
            found += JalriZa.Core.ReviewTools.ApplyLiteral(p, text.Text, selectedKind);
            return p;
        });
        status.Text = $"已補標 {found} 處。"; Draw(); await UpdateTextPreview();
    }
    async Task MergeMultiplePdfs()
    {
        var picker = new Windows.Storage.Pickers.FileOpenPicker();
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
        picker.FileTypeFilter.Add(".pdf");
        var files = await picker.PickMultipleFilesAsync();
        // Covers cancelling too, since an empty pick has a count of zero.
        if (files.Count < 2) return;
        // The default answer lists the files in picked order, e.g. three files give "1,2,3", and
        // entries are 1-based positions in that list.
        var orderText = await Input("確認合併順序",
            string.Join("\n", files.Select((f, i) => $"{i + 1}. {f.Name}")) + "\n輸入順序，例如 2,1,3",
            string.Join(',', Enumerable.Range(1, files.Count)));
        if (orderText is null) return;
        var order = ParsePages(orderText, files.Count);
        // Only the count of parsed entries is compared with the file count here.
        if (order.Length != files.Count) throw new InvalidDataException("請包含每份 PDF 一次。");
        // The output name comes from the first picked file, not the first in the chosen order; for
        // "2,1,3" the paths passed are files[1], files[0] and files[2].
        await RunOperation(new("merge", "", 0, null, NewPath(files[0].Path, "_合併原始頁面", ".pdf"), null, 1600,
            order.Select(x => files[x - 1].Path).ToArray()), false);
    }
    async Task MergeGroupIntoAnother(ReviewGroup group)
    {
        if (job is null || busy) return;
        // Without a project id, groups are merged inside this job; with one, the first
        // occurrence's page is shown and its mask is assigned an identity under this group's key.
        if (job.ProjectId is null)
        {
            var others = Review.Groups(job).Where(g => g.Key != group.Key).ToArray();
            if (others.Length == 0) throw new InvalidOperationException("沒有其他可合併的人物。");
            var choice = new ComboBox { Header = "確認是同一人後，選擇要沿用的姓名與代號",
                ItemsSource = others.Select(g => $"{g.Canonical} ({g.Occurrences.Count} 處)").ToArray(),
                HorizontalAlignment = HorizontalAlignment.Stretch };
            var dialog = new ContentDialog { XamlRoot = root.XamlRoot, Title = "合併為同一人", Content = choice,
                PrimaryButtonText = "合併", CloseButtonText = "取消" };
            // SelectedIndex lines up with others because the list items were built from it in the
            // same order; -1 means nothing was picked, so nothing is merged.
            if (await dialog.ShowAsync() == ContentDialogResult.Primary && choice.SelectedIndex >= 0)
            { Review.Merge(workflow, job, group.Key, others[choice.SelectedIndex].Key); await Show(current); }
            return;
        }
        var occurrence = group.Occurrences[0];
        await Show(occurrence.Page);
        await AssignIdentity(occurrence.Mask, group.Key);
    }
    async Task EditHeaderFooter()
    {
        if (job is null) throw new InvalidOperationException("請先開啟已辨識的 PDF。");
        // Kept so the job can be compared again after the dialog closes.
        var source = job;
        if (!Path.GetExtension(source.Source).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("頁面標示適用於 PDF。");
        var body = new StackPanel { Spacing = 8 };
        var header = Box("頁首", ""); var footer = Box("頁尾", "第 {page} / {pages} 頁");
        body.Children.Add(new TextBlock { Text = "可用 {page} 插入頁碼、{pages} 插入總頁數，均依刪頁與重排後計算。", TextWrapping = TextWrapping.Wrap });
        var headerAlign = Pick("頁首位置", new[] { "靠左", "置中", "靠右" }, 0);
        var footerAlign = Pick("頁尾位置", new[] { "靠左", "置中", "靠右" }, 1);
        var size = Box("頁緣字級", "12"); var watermark = Box("浮水印", ""); var placement = Pick("浮水印位置", new[] { "斜向中央", "中央", "上方", "下方" }, 0);
        var markSize = Box("浮水印字級", "36"); var opacity = Box("不透明度（%）", "25"); var font = Pick("字型", new[] { "黑體", "宋體", "等寬" }, 0);
        foreach (var field in new UIElement[] { header, headerAlign, footer, footerAlign, size, font, watermark, placement, markSize, opacity }) body.Children.Add(field);
        var error = new TextBlock { TextWrapping = TextWrapping.Wrap };
        body.Children.Insert(0, error);
        // Caps the dialog content height at the root height minus 240, but never below 120, e.g.
        // 800 gives 560 and 300 gives 120.
        var scroll = WindowLayout.Scroll(body); scroll.MaxHeight = Math.Max(120, root.ActualHeight - 240);
        var dialog = new ContentDialog { XamlRoot = root.XamlRoot, Title = "頁首、頁尾與浮水印", Content = scroll,
            PrimaryButtonText = "另存標示副本", CloseButtonText = "取消" };
        PdfPageMarkings? markings = null;
        foreach (var box in new[] { header, footer, watermark, size, markSize, opacity })
            box.TextChanged += (_, _) => ChangeMarkings();
        foreach (var pick in new[] { headerAlign, footerAlign, font, placement })
            pick.SelectionChanged += (_, _) => ChangeMarkings(); ChangeMarkings();
        // Returns on cancel or when no markings were ever built.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary || markings is null) return;
        // Recheck at execution time so nothing changed while the sheet was open is exported.
        if (job != source || busy) throw new InvalidOperationException("工作已變更，請重新選取。");
        await ExportCopy(null, markings);

        TextBox Box(string name, string value) => new() { Header = name, Text = value };
        ComboBox Pick(string name, string[] values, int selected)
        {
            var choice = new ComboBox { Header = name, ItemsSource = values, SelectedIndex = selected,
                HorizontalAlignment = HorizontalAlignment.Stretch };
            return choice;
        }
        // The pickers list their choices in the order of the values the markings record.
        static string GetAlign(ComboBox pick) => new[] { "left", "center", "right" }[Math.Max(0, pick.SelectedIndex)];
        static string GetPlacement(ComboBox pick) => new[] { "diagonal", "center", "upper", "lower" }[Math.Max(0, pick.SelectedIndex)];
        void ChangeMarkings()
        {
            try
            {
                // The header and footer share one size and font. A non-numeric size, size or
                // opacity text, or a missing font selection throws, and the catch shows that
                // message and disables saving.
                markings = PdfPageMarkings.From(header.Text, footer.Text, watermark.Text,
                    PageMarkingStyle.Horizontal(GetAlign(headerAlign), decimal.Parse(size.Text), PageMarkingFonts.Families[font.SelectedIndex]),
                    PageMarkingStyle.Horizontal(GetAlign(footerAlign), decimal.Parse(size.Text), PageMarkingFonts.Families[font.SelectedIndex]),
                    PageMarkingStyle.Watermark(GetPlacement(placement), decimal.Parse(markSize.Text), decimal.Parse(opacity.Text), PageMarkingFonts.Families[font.SelectedIndex]));
                // Saving is allowed only when the built markings are not empty.
                dialog!.IsPrimaryButtonEnabled = !markings.IsEmpty;
                error!.Text = "儲存為副本，不會改動目前刪改狀態。";
            }
            catch (Exception x) { if (dialog is not null) dialog.IsPrimaryButtonEnabled = false; if (error is not null) error.Text = x.Message; }
        }
    }
}
