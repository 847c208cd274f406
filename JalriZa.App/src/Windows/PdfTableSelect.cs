using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace JalriZa.App;

/// <summary>
/// Picks tables of a PDF page by page from the worker's candidates. Confirming hands the checked
/// tables to the caller; closing hands back null.
/// </summary>
internal sealed class PdfTableSelect : Window
{
    private readonly WorkerClient worker;
    private readonly string fingerprint, source;
    private readonly Func<PdfTablePick[]?, Task> choose;
    private readonly List<PdfTablePick> picks;
    private readonly ListView list = new() { SelectionMode = ListViewSelectionMode.Multiple, Height = 280 };
    private readonly TextBlock label = new(), message = new() { TextWrapping = TextWrapping.Wrap };
    private readonly CancellationTokenSource lifetime = new();
    private PdfTableCandidatePage? shown;
    private int page, generation;
    private bool chosen, updating;

    public PdfTableSelect(WorkerClient worker, LocalStore store, string fingerprint, string source, PdfTablePick[] seed, Window owner, Func<PdfTablePick[]?, Task> choose)
    {
        this.worker = worker; this.fingerprint = fingerprint; this.source = source; this.choose = choose;
        picks = [.. seed];
        page = seed.FirstOrDefault()?.Page ?? 0;
        Title = "選擇 PDF 表格 · JalriZa";
        WindowLayout.Size(this, owner, 720, 620);
        var panel = new StackPanel { Padding = new Thickness(24), Spacing = 10 };
        var previous = new Button { Content = "上一頁" };
        var next = new Button { Content = "下一頁" };
        panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { previous, label, next } });
        panel.Children.Add(list);
        panel.Children.Add(message);
        previous.Click += async (_, _) => { if (page > 0) { page--; await Load(); } };
        next.Click += async (_, _) => { if (shown is { } current && page + 1 < current.PageCount) { page++; await Load(); } };
        list.SelectionChanged += (_, _) => Remember();
        var actions = new StackPanel { Spacing = 10 };
        var confirm = new Button();
        var cancel = new Button();
        WindowLayout.Wrap(confirm, "確認選取的表格");
        WindowLayout.Wrap(cancel, "取消");
        actions.Children.Add(confirm);
        actions.Children.Add(cancel);
        confirm.Click += async (_, _) => { chosen = true; await choose([.. picks]); };
        cancel.Click += async (_, _) => { chosen = true; await choose(null); };
        Content = WindowLayout.WithActions(panel, actions);
        Closed += async (_, _) => { lifetime.Cancel(); if (!chosen) { chosen = true; await choose(null); } };
    }

    public async void Open()
    {
        Activate();
        await Load();
    }

    private async Task Load()
    {
        var attempt = ++generation;
        message.Text = "正在尋找表格…";
        try
        {
            var candidates = await worker.Request<PdfTableCandidatePage>(new WorkerRequest("pdf-table-candidates", source, page,
                NativeTable: new NativePdfTableSelection(fingerprint, page)), lifetime.Token);
            if (attempt != generation) return;
            shown = candidates;
            updating = true;
            list.Items.Clear();
            foreach (var (candidate, index) in candidates.Candidates.Select((candidate, index) => (candidate, index)))
                list.Items.Add($"表格 {index + 1} · {candidate.Rows} 列 × {candidate.Columns} 欄");
            for (var i = 0; i < candidates.Candidates.Length; i++)
                if (picks.Any(pick => pick.Page == page && pick.TableIndex == i)) list.SelectRange(new Microsoft.UI.Xaml.Data.ItemIndexRange(i, 1));
            updating = false;
            label.Text = $"第 {page + 1} / {candidates.PageCount} 頁";
            message.Text = candidates.Candidates.Length == 0 ? "這一頁沒有找到表格。" : $"已選 {picks.Count} 個表格。";
        }
        catch (Exception error) when (!lifetime.IsCancellationRequested) { message.Text = ProcessingErrors.Describe(error); }
    }

    /// <summary>Replaces this page's picks with the rows now selected.</summary>
    private void Remember()
    {
        if (updating || shown is not { } current) return;
        picks.RemoveAll(pick => pick.Page == page);
        foreach (var index in list.SelectedRanges.SelectMany(range => Enumerable.Range(range.FirstIndex, (int)range.Length)))
            picks.Add(new PdfTablePick(page, index, current.Candidates[index].Region));
        message.Text = $"已選 {picks.Count} 個表格。";
    }
}
