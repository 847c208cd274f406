using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;

namespace JalriZa.App;

/// <summary>
/// The differences of one comparison session: text differences with both sides' wording, or
/// visual page pairs with the changed page of each side rendered on selection.
/// </summary>
public sealed class DiffWindow : Window
{
    private readonly ComparisonSession session;
    private readonly WorkerClient worker;
    private readonly ListView list = new() { SelectionMode = ListViewSelectionMode.Single, Height = 260 };
    private readonly TextBlock detail = new() { TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true };
    private readonly Image before = new(), after = new();
    private readonly CancellationTokenSource lifetime = new();

    /// <summary>The window the comparison belongs to; it is sized and placed over it.</summary>
    public Window? Owner { get; set; }

    /// <summary>Holds the B side's result content that the caller fills in.</summary>
    public ContentControl VariantResult { get; } = new();

    internal DiffWindow(ComparisonSession session, WorkerClient worker, Window owner)
    {
        this.session = session;
        this.worker = worker;
        Owner = owner;
        Title = "JalriZa · 檔案比較";
        var pages = new Grid { ColumnSpacing = 12 };
        pages.ColumnDefinitions.Add(new ColumnDefinition());
        pages.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetColumn(after, 1);
        pages.Children.Add(before);
        pages.Children.Add(after);
        var panel = new StackPanel { Padding = new Thickness(24), Spacing = 12 };
        panel.Children.Add(new TextBlock { Text = $"{Path.GetFileName(session.Before.OriginalPath)} → {Path.GetFileName(session.After.OriginalPath)}", FontSize = 20, TextWrapping = TextWrapping.Wrap });
        foreach (var child in new UIElement[] { VariantResult, list, detail, pages }) panel.Children.Add(child);
        list.SelectionChanged += async (_, _) => await ShowSelected();
        Content = WindowLayout.Scroll(panel);
        Closed += (_, _) => lifetime.Cancel();
    }

    /// <summary>Lists the differences, sizes the window over its owner and shows it.</summary>
    public Task InitializeAsync()
    {
        list.Items.Clear();
        if (session.Text is { } text)
            foreach (var difference in text.Differences)
                list.Items.Add($"{Kind(difference.Kind)}：{string.Concat(difference.Before.Select(unit => unit.Text))} → {string.Concat(difference.After.Select(unit => unit.Text))}");
        else if (session.Visual is { } visual)
            foreach (var page in visual.Pages)
                list.Items.Add($"{Kind(page.Kind)}：原第 {page.Pair.Before + 1 ?? 0} 頁 ↔ 新第 {page.Pair.After + 1 ?? 0} 頁");
        detail.Text = list.Items.Count == 0 ? "兩份文件沒有找到差異。" : $"共 {list.Items.Count} 處差異。";
        if (Owner is not null) WindowLayout.Size(this, Owner, 1000, 760);
        Activate();
        return Task.CompletedTask;
    }

    private static string Kind(string kind) => kind switch { "inserted" => "新增", "deleted" => "刪除", "changed" => "變更", _ => kind };

    private async Task ShowSelected()
    {
        before.Source = after.Source = null;
        if (session.Visual is not { } visual || list.SelectedIndex < 0 || list.SelectedIndex >= visual.Pages.Length) return;
        var pair = visual.Pages[list.SelectedIndex].Pair;
        try
        {
            if (pair.Before is int b) before.Source = await Render(session.Before.OriginalPath, b);
            if (pair.After is int a) after.Source = await Render(session.After.OriginalPath, a);
        }
        catch (Exception error) when (!lifetime.IsCancellationRequested) { detail.Text = ProcessingErrors.Describe(error); }
    }

    private async Task<WriteableBitmap> Render(string path, int page)
    {
        var raster = await worker.Request<Raster>(new WorkerRequest("render", path, page, MaxEdge: 900), lifetime.Token);
        var bitmap = new WriteableBitmap(raster.Width, raster.Height);
        using (var pixels = bitmap.PixelBuffer.AsStream()) pixels.Write(raster.Bgra);
        bitmap.Invalidate();
        return bitmap;
    }
}
