/*
 * Lists export archive records kept under a local store, filters them by text, case and review
 * status, and runs actions on the selected record. Those actions check or re-point the saved copy,
 * re-point a moved source file, or hand a source path to the supplied open callback. Refresh
 * builds a catalog on a worker thread, optionally retrying unfinished archiving first, rebuilds
 * the case list and then calls Filter, which replaces the visible array that Selected indexes
 * into. Button actions go through Safe, which uses the refreshing and acting flags to drop
 * overlapping clicks and shows any exception as message text. The closed flag stops UI writes
 * after awaits that finish once the window is gone.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using JalriZa.Core;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace JalriZa.App;

public sealed class ExportArchiveWindow : Window
{
    private readonly LocalStore store;
    /// <summary>
    /// Called by the continue action with the resolved source path and the record's project name,
    /// and awaited inside Safe so the buttons stay disabled until it finishes.
    /// </summary>
    private readonly Func<string, string, Task> open;
    private readonly ListView list = new() { Height = 300, SelectionMode = ListViewSelectionMode.Single };
    private readonly TextBox query = new() { PlaceholderText = "搜尋檔名、案件或路徑" };
    /// <summary>
    /// Picks which of several source documents an action uses; it is only shown for records with
    /// Inputs.
    /// </summary>
    private readonly ComboBox sourceChoice = new() { Header = "接續哪份原文件", HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly ComboBox project = new() { Header = "案件", HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly ComboBox status = new() { Header = "狀態", HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly TextBlock message = new() { TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true };
    private readonly ListView lineageList = new() { Height = 150, SelectionMode = ListViewSelectionMode.None, Visibility = Visibility.Collapsed };
    private readonly TextBlock lineageTitle = new() { TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
    private readonly TextBlock detail = new() { TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true };
    private readonly StackPanel actions = new() { Spacing = 8 };
    private ExportArchiveCatalog? catalog;
    /// <summary>
    /// Entries currently shown, in list order; list indices map straight into this array, so it is
    /// replaced together with list.ItemsSource.
    /// </summary>
    private ExportArchiveEntry[] visible = [];
    /// <summary>
    /// True while Refresh runs; Filter and Safe return early while it is set.
    /// </summary>
    private bool refreshing;
    private bool closed;
    private bool acting;

    /// <summary>
    /// Null when nothing is selected (index -1) or when the index is past the current visible
    /// array.
    /// </summary>
    private ExportArchiveEntry? Selected => list.SelectedIndex >= 0 && list.SelectedIndex < visible.Length
        ? visible[list.SelectedIndex]
        : null;

    public ExportArchiveWindow(Window owner, LocalStore store, Func<string, string, Task> open)
    {
        this.store = store;
        this.open = open;
        Title = "JalriZa · 匯出歸檔";
        WindowLayout.Size(this, owner, 860, 720);
        var panel = new StackPanel { Padding = new Thickness(24), Spacing = 12 };
        panel.Children.Add(new TextBlock { Text = "匯出歸檔", FontSize = 24 });
        panel.Children.Add(new TextBlock { Text = "找回已另存的副本，或接續原文件。檢查狀態記錄匯出當時情況，不代表目前已適合交給 AI。", TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(query);
        panel.Children.Add(project);
        panel.Children.Add(status);
        panel.Children.Add(list);
        panel.Children.Add(sourceChoice);
        panel.Children.Add(detail);
        panel.Children.Add(lineageTitle);
        panel.Children.Add(lineageList);
        panel.Children.Add(message);
        // An empty Tag means no status filter; Filter passes each Tag string to catalog.Filtered.
        status.Items.Add(new ComboBoxItem { Content = "全部狀態", Tag = "" });
        foreach (var value in new[] { "pending", "reviewed", "notApplicable", "unregistered" })
            status.Items.Add(new ComboBoxItem { Content = ExportArchiveCatalog.StatusTitle(value), Tag = value });
        status.SelectedIndex = 0;
        query.TextChanged += (_, _) => Filter();
        project.SelectionChanged += (_, _) => Filter();
        status.SelectionChanged += (_, _) => Filter();
        list.SelectionChanged += (_, _) =>
        {
            var entry = Selected;
            detail.Text = entry is null ? "" : Details(entry);
            ShowLineage(entry);
            sourceChoice.Items.Clear();
            if (entry is not null) foreach (var (path, i) in entry.Sources.Select((path, i) => (path, i))) sourceChoice.Items.Add($"{i + 1}. {Path.GetFileName(path)} · {entry.Record.SourceUnitTitle(i)}");
            // For a record without Inputs, the first source is preselected and the chooser hidden.
            // With Inputs nothing is preselected, so the actions below throw until the user picks
            // a document.
            sourceChoice.SelectedIndex = entry is not null && entry.Record.Inputs is null ? 0 : -1;
            sourceChoice.Visibility = entry?.Record.Inputs is null ? Visibility.Collapsed : Visibility.Visible;
        };
        Add("重新整理", () => Refresh());
        Add("補登未完成歸檔", () => Refresh(retry: true));
        Add("顯示副本位置", async () =>
        {
            var selected = Selected?.Record ?? throw new InvalidOperationException("請先選擇一份紀錄。");
            var locations = new ExportArchiveLocations(store.Root);
            var (path, availability) = await locations.Inspect(selected);
            // Only "available" passes; "changed" gets its own message and any other value is
            // reported as moved, missing or unreadable.
            if (availability != "available") throw new IOException(availability == "changed" ? "副本內容已變更，與匯出時不同。" : "副本已搬移、遺失或無法讀取；請使用「重新指定副本位置」。");
            // The /select switch opens the folder with the file highlighted; the path is quoted so
            // spaces survive.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe") { UseShellExecute = true, Arguments = $"/select,\"{path}\"" });
            message.Text = "副本與匯出時內容相符。";
        });
        Add("重新指定副本位置…", async () =>
        {
            var selected = Selected?.Record ?? throw new InvalidOperationException("請先選擇一份紀錄。");
            var picker = new FileOpenPicker();
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
            picker.FileTypeFilter.Add("*");
            var file = await picker.PickSingleFileAsync();
            // A cancelled picker returns null; a window closed while the picker was open also
            // stops here.
            if (file is null || closed) return;
            await new ExportArchiveLocations(store.Root).Relocate(selected, file.Path);
            await Refresh();
            if (!closed) message.Text = "已核對完整內容並記住新位置；原始匯出紀錄保留。";
        });
        Add("原檔搬家了…", async () =>
        {
            var record = Selected?.Record ?? throw new InvalidOperationException("請先選擇一份紀錄。");
            var picker = new FileOpenPicker();
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
            picker.FileTypeFilter.Add("*");
            var file = await picker.PickSingleFileAsync();
            if (file is null || closed) return;
            // The choice is checked after the picker, so a missing document choice is reported
            // only once a file has been picked.
            int? input = record.Inputs is null ? null : sourceChoice.SelectedIndex >= 0 ? sourceChoice.SelectedIndex : throw new InvalidOperationException("請先選擇要重新指定哪份文件。");
            await new ExportArchiveSources(store.Root).Relocate(record, file.Path, index: input);
            await Refresh();
            if (!closed) message.Text = "已核對文件內容並記住新來源位置；原始匯出紀錄保留。";
        });
        Add("接續原文件", async () =>
        {
            var record = Selected?.Record ?? throw new InvalidOperationException("請先選擇一份紀錄。");
            // Null index for single-source records, otherwise the chooser's position; Inspect then
            // resolves the path to open.
            int? input = record.Inputs is null ? null : sourceChoice.SelectedIndex >= 0 ? sourceChoice.SelectedIndex : throw new InvalidOperationException("請先選擇要從哪份文件開始。");
            var (path, availability) = await new ExportArchiveSources(store.Root).Inspect(record, index: input);
            if (availability != "available") throw new IOException(availability == "replaced" ? "原檔已被替換；請使用「原檔搬家了…」。" : "原檔已搬移或無法讀取；請使用「原檔搬家了…」。");
            await open(path, record.ProjectName);
        });
        Content = WindowLayout.WithActions(panel, actions);
        Closed += (_, _) => closed = true;
        // Activated can fire many times; loading happens only while no catalog exists, so a failed
        // first load is retried on the next activation.
        Activated += async (_, _) => { if (catalog is null && !refreshing) await Safe(() => Refresh()); };
    }

    private void Add(string label, Func<Task> action)
    {
        var button = new Button { Content = label };
        button.Click += async (_, _) => await Safe(action);
        actions.Children.Add(button);
    }

    private async Task Safe(Func<Task> action)
    {
        // Overlapping calls are dropped, not queued; a click during a load or another action does
        // nothing.
        if (refreshing || acting) return;
        acting = true;
        foreach (var child in actions.Children.OfType<Control>()) child.IsEnabled = false;
        // Failures become message text through ProcessingErrors.Describe, and the buttons are
        // re-enabled afterwards unless the window has closed.
        try { await action(); }
        catch (Exception e) { if (!closed) message.Text = ProcessingErrors.Describe(e); }
        finally { acting = false; if (!closed) foreach (var child in actions.Children.OfType<Control>()) child.IsEnabled = true; }
    }

    /// <summary>
    /// Retry runs before the catalog is built so that newly archived records appear in the same
    /// load.
    /// </summary>
    private async Task Refresh(bool retry = false)
    {
        refreshing = true;
        try
        {
            var loaded = await Task.Run(async () =>
            {
                ExportArchiveRetry? retryResult = retry ? await new ExportArchiver(store.Root).Retry() : null;
                return (new ExportArchiveCatalog(store.Root), retryResult);
            });
            // If the window closed meanwhile, nothing is touched; the finally block still clears
            // refreshing.
            if (closed) return;
            catalog = loaded.Item1;
            // The previous case Tag is kept so the rebuilt dropdown can reselect it. If that case
            // no longer exists, the "all cases" item at index 0 is used.
            var previous = (project.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
            // Clearing and refilling the items can raise SelectionChanged, but Filter returns
            // early while refreshing is set, so filtering runs once at the end.
            project.Items.Clear();
            project.Items.Add(new ComboBoxItem { Content = "全部案件", Tag = "" });
            project.Items.Add(new ComboBoxItem { Content = "未指定案件", Tag = "none" });
            // Grouped by ProjectId, named and ordered by the first entry's ProjectName; two ids
            // sharing a name appear as two items.
            foreach (var group in catalog.Entries.Where(e => e.Record.ProjectId is not null).GroupBy(e => e.Record.ProjectId).OrderBy(g => g.First().Record.ProjectName))
                project.Items.Add(new ComboBoxItem { Content = group.First().Record.ProjectName, Tag = group.Key });
            project.SelectedItem = project.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == previous) ?? project.Items[0];
            // With retry results of three "archived" and one other status, the message ends "已補登 3
            // 份，仍待補登 1 份"; any status other than "archived" counts as still pending.
            message.Text = $"{catalog.Entries.Length} 份紀錄 · {catalog.InvalidCount} 筆紀錄或位置資訊需處理" + (loaded.Item2 is null ? "" : $" · 已補登 {loaded.Item2.Results.Count(r => r.Status == "archived")} 份，仍待補登 {loaded.Item2.Results.Count(r => r.Status != "archived")} 份");
        }
        finally
        {
            refreshing = false;
            // Runs even when loading threw, so the list keeps showing the previous catalog while
            // the exception passes on to Safe.
            if (!closed) Filter();
        }
    }

    /// <summary>
    /// Table origins take precedence over page lineage; with no entry or neither kind of lineage,
    /// both controls are hidden.
    /// </summary>
    private void ShowLineage(ExportArchiveEntry? entry)
    {
        if (entry?.Record.TableOrigins is { } tableOrigins)
        {
            lineageList.Visibility = lineageTitle.Visibility = Visibility.Visible;
            lineageList.ItemsSource = Enumerable.Range(0, tableOrigins.Length).Select(entry.Record.TableTitle).ToArray();
            // The note differs only for Kind "original", whose tables were not de-identified.
            lineageTitle.Text = $"匯出時表格順序 · {tableOrigins.Length} 個表格／{entry.Record.Origins.Length} 份來源\n{(entry.Record.Kind == "original" ? "原文表格未去識別化；接續原文件會開啟目前工作。" : "表格副本沿用匯出時的遮蔽決定；接續原文件會開啟目前工作。")}";
            return;
        }
        var lineage = entry?.Record.PageLineage;
        lineageList.Visibility = lineageTitle.Visibility = lineage is null ? Visibility.Collapsed : Visibility.Visible;
        lineageList.ItemsSource = lineage is null ? null : Enumerable.Range(0, lineage.Pages.Length).Select(lineage.Title).ToArray();
        lineageTitle.Text = lineage is null ? "" : $"匯出時頁序 · {lineage.Pages.Length} 頁／{lineage.Sources.Length} 份來源\n接續原文件會開啟目前工作；貼入頁不推測原檔位置。";
    }

    /// <summary>
    /// Same rule as the actions use, but returns null instead of throwing when no document is
    /// chosen.
    /// </summary>
    private int? SourceIndex(ExportArchiveRecord record) => record.Inputs is null ? (int?)null : sourceChoice.SelectedIndex >= 0 ? sourceChoice.SelectedIndex : null;

    /// <summary>
    /// Sources and Record.Origins are read at the same index, so Origins needs at least as many
    /// items as Sources. The export-time copy location is added only when it differs from the
    /// current one.
    /// </summary>
    private static string Details(ExportArchiveEntry e) =>
        string.Join("\n", e.Sources.Select((source, i) => $"原文件 {i + 1}：{source}\n匯出時：{e.Record.Origins[i].Source}")) + "\n目前副本：" + e.Output +
        (e.Output == e.Record.Output ? "" : "\n匯出時位置：" + e.Record.Output) +
        (e.SourceWarning is null ? "" : "\n" + e.SourceWarning) +
        (e.LocationWarning is null ? "" : "\n" + e.LocationWarning);

    /// <summary>
    /// Keeps the selection across the rebuild by matching Id; FindIndex gives -1 when that entry is
    /// filtered out, which clears the selection.
    /// </summary>
    private void Filter()
    {
        if (refreshing) return;
        var selected = Selected?.Id;
        // With no catalog loaded yet, the list is empty.
        visible = catalog?.Filtered(query.Text, (project.SelectedItem as ComboBoxItem)?.Tag as string ?? "", (status.SelectedItem as ComboBoxItem)?.Tag as string ?? "") ?? [];
        list.ItemsSource = visible.Select(e => new ListViewItem
        {
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Content = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Text = $"{Path.GetFileName(e.Output)}\n{e.Record.ProjectName ?? "未指定案件"} · {(e.Record.TableOrigins is null ? ExportArchiveCatalog.KindTitle(e.Record.Kind) : ExportArchiveCatalog.KindTitle(e.Record.Kind) + "表格")} · {ExportArchiveCatalog.StatusTitle(e.Record.ReviewStatus)}\n{e.Record.CreatedAt}" + (e.Pending ? " · 歸檔待補登" : "")
            }
        }).ToArray();
        list.SelectedIndex = Array.FindIndex(visible, e => e.Id == selected);
        // Detail text is recomputed from the re-selected entry, or cleared when the selection was
        // lost.
        detail.Text = Selected is { } selectedEntry ? Details(selectedEntry) : "";
    }
}
