/*
 * Lets the user go back from a split-off PDF to the work it came from. The method asks the
 * background worker for local export records tied to the open file and fingerprints that file. It
 * then shows a dialog listing those records, with a table mapping each split page to its source
 * page. After a record is chosen, it resolves the origin directly or through a user-picked
 * replacement PDF. It then opens that origin and can jump to a chosen page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.ApplicationModel.DataTransfer;
using Windows.Data.Pdf;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Graphics.Printing;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.System;
using Windows.UI.Core;
using Microsoft.UI.Windowing;
using JalriZa.Core;
using WinRT.Interop;

namespace JalriZa.App
{
    public sealed partial class MainWindow : Window
    {
        async Task RestoreOriginalAsync()
        {
            // Returns silently while another operation is running or when nothing is open.
            if (busy || job == null) return;
            var currentPath = job.Source;
            if (!Path.GetExtension(currentPath).Equals(".pdf", StringComparison.OrdinalIgnoreCase)) { status.Text = "請先開啟拆分後的 PDF。"; return; }
            // The busy flag is cleared in finally, so the UI is refreshed even if the worker
            // request or fingerprinting throws. The exception still propagates and no dialog is
            // shown.
            busy = true; Refresh();
            WorkspaceExportRecord[] records;
            string hash;
            try
            {
                records = await worker.Request<WorkspaceExportRecord[]>(new("workspace-origins", currentPath, 0, null));
                // The fingerprint picks this file's output within the selected record.
                hash = await LocalStore.Fingerprint(currentPath);
            }
            finally { busy = false; Refresh(); }
            var list = new ListView { Height = 170, SelectionMode = ListViewSelectionMode.Single };
            // Row indexes match the indexes of records, which the selection handler relies on to
            // find the chosen record.
            list.ItemsSource = records.Select(r => Path.GetFileName(r.Source) + " · " + r.CreatedAt).ToArray();
            var mapping = new ListView { Height = 130, SelectionMode = ListViewSelectionMode.Single };
            var source = Copy("", 12);
            var panel = new StackPanel { Spacing = 12 };
            panel.Children.Add(Copy(Path.GetFileName(currentPath), 12));
            panel.Children.Add(Copy(records.Length == 0 ? "找不到本機拆分紀錄。此功能適用於本機另存選取頁或拆分兩份產生的 PDF。" : "選擇來源後可回到原工作最新進度；原有遮蔽、移除及復原紀錄均保留。", 12));
            panel.Children.Add(list); panel.Children.Add(source);
            panel.Children.Add(new Expander { Header = "頁面來源對照（選一頁可直接返回）", Content = mapping, HorizontalAlignment = HorizontalAlignment.Stretch }); 
            panel.Children.Add(Copy("此表只用來查找來源，不會把拆分後頁碼或舊遮蔽位置套用到原工作。來源資訊只保存在本機。", 12));
            // Both action buttons start disabled, and only the list selection handler enables
            // them.
            var dialog = new ContentDialog { XamlRoot = root.XamlRoot, Title = "返回拆分前的工作", Content = new ScrollViewer { Content = panel, MaxHeight = 480 }, PrimaryButtonText = "開啟原工作", SecondaryButtonText = "原檔搬家了…", CloseButtonText = "關閉", IsPrimaryButtonEnabled = false, IsSecondaryButtonEnabled = false };
            var focus = new CheckBox { Content = "直接查看上方選取頁的來源", IsEnabled = false }; panel.Children.Add(focus);
            mapping.SelectionChanged += (_, _) => focus.IsEnabled = mapping.SelectedIndex >= 0;
            WorkspaceExportRecord? selected = null;
            list.SelectionChanged += (_, _) =>
            {
                // Any index outside records, including -1 for no selection, clears the selection
                // and disables the buttons.
                selected = list.SelectedIndex is int index && index >= 0 && index < records.Length ? records[index] : null;
                dialog.IsPrimaryButtonEnabled = dialog.IsSecondaryButtonEnabled = selected is not null;
                // Only pages with SourcePage of 0 or more go into the map, keyed by split page
                // index. For example, sources [4, -1, 7] give {0:4, 2:7}, and split page 2 shows
                // the fallback text. If no output matches the hash, the table is empty.
                var output = selected?.Outputs.FirstOrDefault(o => o.Hash == hash); var rows = output is null ? new Dictionary<int, int>() : output.Pages.Select((p, i) => (p, i)).Where(x => x.p.SourcePage >= 0).ToDictionary(x => x.i, x => x.p.SourcePage);
                mapping.ItemsSource = Enumerable.Range(0, output?.Pages.Length ?? 0).Select(i => rows.TryGetValue(i, out var source) ? $"拆分第 {i + 1} 頁 ← 原文件第 {source + 1} 頁" : $"拆分第 {i + 1} 頁 ← 已知位置").ToArray();
                // Preselecting the first row fires the mapping handler, which enables the
                // checkbox.
                mapping.SelectedIndex = output?.Pages.Length > 0 ? 0 : -1;
            };
            // A single record is selected automatically, which runs the handler above and enables
            // the buttons.
            if (records.Length == 1) list.SelectedIndex = 0;
            if (await dialog.ShowAsync() is var clicked && clicked != ContentDialogResult.None && selected is not null)
            {
                // The page is the zero-based split page index and is passed only when the checkbox
                // is ticked.
                var page = focus.IsChecked == true && mapping.SelectedIndex >= 0 ? mapping.SelectedIndex : (int?)null; string? replacement = null; WorkspaceOrigin? replacementOrigin = null;
                if (clicked == ContentDialogResult.Primary)
                {
                    replacementOrigin = await ResolveWorkspaceOrigin(currentPath, selected.Id, null, page);
                }
                // This runs after the secondary button, and also when the primary lookup returns
                // null, so a failed direct lookup falls back to a manual pick. Cancelling the
                // picker ends with no change.
                if (replacementOrigin is null)
                {
                    replacement = await Choose(".pdf");
                    if (replacement is null) return;
                    replacementOrigin = await ResolveWorkspaceOrigin(currentPath, selected.Id, replacement, page);
                }
                if (replacementOrigin is not null)
                {
                    await Open(replacementOrigin.Source, expectedFingerprint: replacementOrigin.Fingerprint);
                    // Pages are arranged only if the job now open has the origin's fingerprint, so
                    // a different or failed open is never rearranged.
                    if (replacementOrigin.PageTarget is not null && job?.Fingerprint == replacementOrigin.Fingerprint) await ArrangePages(replacementOrigin.PageTarget);
                }
            }
        }
    }
}
