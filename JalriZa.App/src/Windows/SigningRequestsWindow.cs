using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace JalriZa.App;

/// <summary>
/// Local signing requests: a PDF is copied aside for one recipient, a mail draft with it attached
/// is opened in the user's mail program, and the signed return is added and checked by hand.
/// Nothing is sent from here; "sent" is what the user reports.
/// </summary>
public sealed class SigningRequestsWindow : Window
{
    private readonly SigningRequestStore requests;
    private readonly WorkerClient worker;
    private readonly Func<Raster, ImageSource> bitmap;
    private readonly ListView list = new() { SelectionMode = ListViewSelectionMode.Single, Height = 220 };
    private readonly TextBox email = new() { Header = "收件人電子郵件", PlaceholderText = "name@example.com" };
    private readonly TextBlock detail = new() { TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true };
    private readonly TextBlock message = new() { TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true };
    private readonly Image preview = new() { Height = 260, Stretch = Stretch.Uniform };
    private readonly StackPanel actions = new() { Spacing = 8 };
    private SigningRequest[] rows = [];
    private bool acting, closed;

    private SigningRequest? Selected => list.SelectedIndex >= 0 && list.SelectedIndex < rows.Length ? rows[list.SelectedIndex] : null;

    internal SigningRequestsWindow(Window owner, LocalStore store, WorkerClient worker, Func<Raster, ImageSource> bitmap)
    {
        requests = new SigningRequestStore(store);
        this.worker = worker;
        this.bitmap = bitmap;
        Title = "JalriZa · 送簽紀錄";
        WindowLayout.Size(this, owner, 820, 760);
        var panel = new StackPanel { Padding = new Thickness(24), Spacing = 12 };
        panel.Children.Add(new TextBlock { Text = "送簽紀錄", FontSize = 24 });
        panel.Children.Add(new TextBlock { Text = "JalriZa 只準備待簽副本與郵件草稿，不代為寄送；寄出後請自行登記，收到回件後加入並人工核對。", TextWrapping = TextWrapping.Wrap });
        foreach (var child in new UIElement[] { email, list, detail, preview, message }) panel.Children.Add(child);
        list.SelectionChanged += async (_, _) => await ShowSelected();
        Add("準備送簽…", async () =>
        {
            if (await PickPdf() is not { } path) return;
            using var selection = await SigningSelection.Open(path, Inspect);
            var row = await requests.Prepare(selection, email.Text);
            Refresh(row.Id);
            message.Text = "已建立待寄送紀錄；請開啟郵件草稿寄出。";
        });
        Add("開啟郵件草稿", async () =>
        {
            var row = Selected ?? throw new InvalidOperationException("請先選擇一筆送簽紀錄。");
            await requests.Compose(row, _ => Task.FromResult(true), draft =>
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(draft) { UseShellExecute = true }));
            message.Text = "已開啟郵件草稿；寄出後請按「登記已寄出」。";
        });
        Add("登記已寄出", async () => Refresh((await requests.MarkSent(Selected ?? throw new InvalidOperationException("請先選擇一筆送簽紀錄。"))).Id));
        Add("加入回件…", async () =>
        {
            var row = Selected ?? throw new InvalidOperationException("請先選擇一筆送簽紀錄。");
            if (await PickPdf() is not { } path) return;
            using var reply = await SigningSelection.Open(path, Inspect);
            Refresh((await requests.Receive(row, reply)).Id);
            message.Text = "已加入回件；請比對內容後按「已核對回件」。";
        });
        Add("已核對回件", async () => Refresh((await requests.MarkReviewed(Selected ?? throw new InvalidOperationException("請先選擇一筆送簽紀錄。"))).Id));
        Add("關閉", () => { Close(); return Task.CompletedTask; });
        Content = WindowLayout.WithActions(panel, actions);
        Closed += (_, _) => closed = true;
        Activated += (_, _) => { if (rows.Length == 0 && !acting) Safe(() => { Refresh(null); return Task.CompletedTask; }); };
    }

    private Task<DocumentInfo> Inspect(string path) => worker.Request<DocumentInfo>(new WorkerRequest("info", path));

    private void Add(string label, Func<Task> action)
    {
        var button = new Button();
        WindowLayout.Wrap(button, label);
        button.Click += (_, _) => Safe(action);
        actions.Children.Add(button);
    }

    /// <summary>One action at a time; a failure is shown on the message line and leaves the list as it was.</summary>
    private async void Safe(Func<Task> action)
    {
        if (acting) return;
        acting = true;
        try { await action(); }
        catch (Exception error) { if (!closed) message.Text = ProcessingErrors.Describe(error); }
        finally { acting = false; }
    }

    private void Refresh(Guid? select)
    {
        rows = requests.List();
        list.Items.Clear();
        foreach (var row in rows)
            list.Items.Add($"{SigningRequest.Label(row.Step)} · {row.Original.Name} · {row.Email} · {row.Events[^1].LocalTime():yyyy-MM-dd HH:mm}");
        list.SelectedIndex = select is { } id ? Array.FindIndex(rows, row => row.Id == id) : -1;
        if (rows.Length == 0) message.Text = "尚無送簽紀錄。";
    }

    /// <summary>Shows the history and the first page of the request's current file (the return once one arrived).</summary>
    private async Task ShowSelected()
    {
        preview.Source = null;
        if (Selected is not { } row) { detail.Text = ""; return; }
        detail.Text = string.Join("\n", row.Events.Select(e => $"{e.LocalTime():yyyy-MM-dd HH:mm} {SigningRequest.Label(e.Step)}{(e.Document is { } doc ? " · " + doc.Name : "")}"));
        try
        {
            var path = await requests.VerifiedFile(row, row.Returned is not null);
            var page = await worker.Request<Raster>(new WorkerRequest("render", path, 0, MaxEdge: 900));
            if (!closed && Selected == row) preview.Source = bitmap(page);
        }
        catch (Exception error) { if (!closed) message.Text = ProcessingErrors.Describe(error); }
    }

    private async Task<string?> PickPdf()
    {
        var picker = new FileOpenPicker { SuggestedStartLocation = PickerLocationId.DocumentsLibrary };
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
        picker.FileTypeFilter.Add(".pdf");
        return (await picker.PickSingleFileAsync())?.Path;
    }
}
