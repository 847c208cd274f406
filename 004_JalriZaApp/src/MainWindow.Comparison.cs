using Microsoft.UI.Xaml;
using JalriZa.Core;

namespace JalriZa.App;

// The comparison state shared by the history window and the comparison view.
public sealed partial class MainWindow
{
    // Comparison work reports its progress while it is the current request.
    Task<T> WorkAsync<T>(WorkerRequest request, CancellationToken token) =>
        worker.Request<T>(request, token, ReportProgress(generation), TimeSpan.FromMinutes(10));

    // Stops the page search of the visual comparison; a reset also forgets the prepared sources,
    // which belong to the search's pair.
    void CancelImageSearch(bool reset)
    {
        pending?.Cancel();
        pending = null;
        if (reset) preparedBefore = preparedAfter = null;
    }

    void CancelComparison()
    {
        comparison?.Cancel();
        comparison = null;
        running = false;
        start.Content = "開始比較";
    }

    // The visual result lists one entry per page pair; the selection survives the rebuild.
    void RefreshVisualList()
    {
        if (visual is null) return;
        var selectedIndex = visual.SelectedIndex ?? -1;
        list.ItemsSource = visual.Pages.Select((difference, index) =>
            $"{index + 1}. {ComparisonKindLabel(difference.Kind)}\n原版頁 {(difference.Pair.Before is { } before ? (before + 1).ToString() : "無")} → 新版頁 {(difference.Pair.After is { } after ? (after + 1).ToString() : "無")}").ToArray();
        list.SelectedIndex = selectedIndex;
        RefreshState();
    }

    // The counter and the start button follow the comparison on screen.
    void RefreshState()
    {
        var total = list.Items.Count;
        count.Text = total == 0 ? "沒有差異。" : list.SelectedIndex >= 0 ? $"第 {list.SelectedIndex + 1}／{total} 處差異" : $"共 {total} 處差異";
        start.IsEnabled = !running && beforeSource is not null && afterSource is not null;
    }
}
