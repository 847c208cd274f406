using Microsoft.UI.Xaml.Controls;
using JalriZa.Core;

namespace JalriZa.App;

// Small helpers the views and dialogs share.
public sealed partial class MainWindow
{
    static readonly Windows.Foundation.Size DefaultSize = new(720, 560);

    static Button Btn(string label, Action click)
    {
        var button = new Button { Content = label };
        button.Click += (_, _) => click();
        return button;
    }

    // A plain button for the code-built tool windows, and a row of controls side by side.
    static Button Tool(string label, Microsoft.UI.Xaml.RoutedEventHandler click) { var button = new Button { Content = label }; button.Click += click; return button; }

    static StackPanel Row(params Microsoft.UI.Xaml.UIElement[] items) { var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 }; foreach (var item in items) row.Children.Add(item); return row; }

    void LoadView(int page) => _ = Guard(() => Show(page));

    // A spreadsheet cell shows its unit, and the unit list follows the choice.
    void UpdateView() => LoadView(current);

    void TextBoxAt(int unit)
    {
        if (textUnits.FirstOrDefault(u => u.Number == unit) is not { } item) return;
        refreshingUnits = true;
        unitList.SelectedItem = item;
        unitList.ScrollIntoView(item);
        refreshingUnits = false;
    }

    static string Short(int page) => $"第 {page + 1} 頁";

    // The start page stands in for the editor; without a document it always shows.
    bool isStartPage;

    void ShowStartPage(bool show, bool? preview = null)
    {
        isStartPage = show || job is null;
        welcome.Visibility = isStartPage ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        editor.Visibility = isStartPage ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;
    }

    // A recent document chosen on the dashboard opens again where its work was left.
    Task ResumeAsync(string path) => Guard(() => Open(path));

    // A PDF is told by its header whatever its name; anything else goes by its extension.
    static async Task<FileInfo> DetectKind(string path, CancellationToken token)
    {
        var header = new byte[5];
        await using (var stream = File.OpenRead(path)) await stream.ReadAtLeastAsync(header, header.Length, false, token);
        return new FileInfo(header.AsSpan().SequenceEqual("%PDF-"u8) ? Path.ChangeExtension(path, ".pdf") : path);
    }

    // A reviewed package is restored through the case's own mapping; the restored copy holds
    // personal data again and is shown where it was written.
    async Task ImportReceipt(string project, string path, ContentDialog dialog)
    {
        try
        {
            var reply = await worker.Request<ExportReply>(new WorkerRequest("restore-project", path, Sources: [project]));
            status.Text = "已還原資料包，含個資，請在本機核對：" + reply.Path;
            Reveal(reply.Path);
        }
        catch (Exception error) { status.Text = "資料包未匯入：" + ProcessingErrors.Describe(error); }
    }

    // Leaving the case window without a follow-up reports which case now applies.
    void ShowReceipt() => status.Text = activeProject is null ? "已改為單檔模式；案件紀錄仍保留。" : "已切換案件。";

    // In a reading view a unit belongs to the section on screen; otherwise only the current page counts.
    bool InCurrentReading(int page) => CurrentReader is { } reader ? reader.Units.Contains(page) : page == current;
}
