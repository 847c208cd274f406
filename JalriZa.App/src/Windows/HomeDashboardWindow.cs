using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace JalriZa.App;

/// <summary>
/// Recent documents. Each row shows its name and state; the list's selected value is the path to
/// reopen, so the caller resumes from <see cref="Choice"/>.
/// </summary>
public sealed class HomeDashboardWindow : Window
{
    public ListView Choice { get; } = new() { SelectionMode = ListViewSelectionMode.Single };

    public HomeDashboardWindow((string gesture, string detail, string state)[] entries)
    {
        Title = "JalriZa · 最近文件";
        AppWindow.Resize(new Windows.Graphics.SizeInt32(720, 560));
        var rows = entries.ToDictionary(entry => entry.gesture, entry => entry, StringComparer.Ordinal);
        // The items are the paths themselves, so SelectedValue is the path; each row's container
        // shows its name and state instead.
        Choice.ContainerContentChanging += (_, e) =>
        {
            if (e.Item is string path && rows.TryGetValue(path, out var row))
                e.ItemContainer.Content = new TextBlock { Text = row.detail + "\n" + row.state, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4, 6, 4, 6) };
        };
        foreach (var entry in rows.Keys) Choice.Items.Add(entry);
        var panel = new StackPanel { Padding = new Thickness(24), Spacing = 12 };
        panel.Children.Add(new TextBlock { Text = "最近文件", FontSize = 24 });
        panel.Children.Add(new TextBlock { Text = entries.Length == 0 ? "沒有仍存在的最近文件。" : "選擇一份文件即可接續；暫存分支會列在最前面。", TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(Choice);
        var close = new Button();
        WindowLayout.Wrap(close, "關閉");
        close.Click += (_, _) => Close();
        Choice.SelectionChanged += (_, _) => { if (Choice.SelectedValue is string) Close(); };
        Content = WindowLayout.WithActions(panel, close);
        Activate();
    }
}

/// <summary>The tool chosen in the PDF workspace picker, by its position in the list.</summary>
public sealed record ToolboxPick(int ToolIndex);

/// <summary>Asks which PDF workspace tool to open; the result is null when the window closes without a choice.</summary>
public sealed class SelectionWindow : Window
{
    private static readonly string[] Tools = ["頁面剪接", "重疊檢查", "結構核對", "PDF 表單", "核對成果", "結構與位置證明"];
    private readonly TaskCompletionSource<ToolboxPick?> result = new();

    public Task<ToolboxPick?> Result => result.Task;

    internal SelectionWindow(DocumentInfo? info, int initial)
    {
        Title = "JalriZa · PDF 工作區";
        AppWindow.Resize(new Windows.Graphics.SizeInt32(520, 520));
        var list = new ListView { SelectionMode = ListViewSelectionMode.Single, ItemsSource = Tools, SelectedIndex = Math.Clamp(initial, 0, Tools.Length - 1) };
        var panel = new StackPanel { Padding = new Thickness(24), Spacing = 12 };
        panel.Children.Add(new TextBlock { Text = "選擇工具", FontSize = 24 });
        panel.Children.Add(new TextBlock { Text = info is null ? "" : $"共 {info.Pages} 頁", TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(list);
        var actions = new StackPanel { Spacing = 10 };
        var open = new Button();
        var cancel = new Button();
        WindowLayout.Wrap(open, "開啟");
        WindowLayout.Wrap(cancel, "取消");
        actions.Children.Add(open);
        actions.Children.Add(cancel);
        open.Click += (_, _) => { if (list.SelectedIndex >= 0) result.TrySetResult(new ToolboxPick(list.SelectedIndex)); Close(); };
        cancel.Click += (_, _) => Close();
        Content = WindowLayout.WithActions(panel, actions);
        // Every close path completes the result; a close without a choice completes it with null.
        Closed += (_, _) => result.TrySetResult(null);
        Activate();
    }
}
