using System.Text.Json;
using System.Threading;
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Input;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using WinRT.Interop;
using JalriZa.App.Assistants;
using JalriZa.Core;

namespace JalriZa.App;

public sealed partial class MainWindow : Window
{
    private async Task ShowStampLibrary(Window parent, Func<string, string, PdfStampPreset> capture, Action<PdfStampPreset> apply)
    {
        var saved = new PdfStampLibraryStore(store);
        var library = PdfStampLibrary.Empty();
        var ready = false;
        string? pendingDelete = null;
        var busy = false;
        var closing = new CancellationTokenSource();
        var window = new Window { Title = "印章收藏 · JalriZa" };
        var message = Copy("", 12);
        message.IsTextSelectionEnabled = true;
        var list = new ListView { SelectionMode = ListViewSelectionMode.Single, MinHeight = 120 };
        list.ItemTemplate = (DataTemplate)Microsoft.UI.Xaml.Markup.XamlReader.Load(
            "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"><TextBlock Text=\"{Binding Text}\" TextWrapping=\"Wrap\" Margin=\"4,8\"/></DataTemplate>");
        var name = new TextBox { Header = "收藏名稱（最多80字元）", MaxLength = 80 };
        var reload = new Button { Content = "重新讀取" };
        var done = new Button { Content = "完成" };
        var add = new Button { Content = "新增目前樣式" };
        var replace = new Button { Content = "以目前樣式取代" };
        var rename = new Button { Content = "只改名稱" };
        var remove = new Button { Content = "刪除收藏" };
        var use = new Button { Content = "使用選取印章" };
        foreach (var button in new[] { reload, done, add, replace, rename, remove, use })
            WindowLayout.Wrap(button, button.Content!.ToString()!);
        void State()
        {
            var item = list.SelectedItem as PdfStampLibraryEntry;
            // Every editing action needs a finished load and no save in flight. While a delete
            // waits for its second press, the other actions stay disabled.
            var idle = ready && !busy;
            // Clears a pending delete whose entry vanished after a reload or save, so no stale id
            // keeps every edit button disabled.
            while (pendingDelete is not null && library.Entries.All(entry => entry.Id != pendingDelete))
                pendingDelete = null;
            var confirming = pendingDelete is not null;
            // Adding stops once the library holds `PdfStampLibrary.MaximumEntries` entries.
            // Replace and rename still work at the limit.
            add.IsEnabled = idle && !confirming && library.Entries.Count < PdfStampLibrary.MaximumEntries;
            replace.IsEnabled = idle && !confirming && item is not null;
            rename.IsEnabled = idle && !confirming && item is not null;
            remove.IsEnabled = idle && !confirming && item is not null;
            use.IsEnabled = idle && !confirming && item is not null;
        }
        void Fill()
        {
            // Remember the selected id before rebuilding. The new rows are new objects, so the
            // selection is found again by id.
            var selected = (list.SelectedItem as PdfStampLibraryEntry)?.Id;
            var rows = library.Entries.Select(entry => {
                var pending = entry.Id == pendingDelete;
                var secret = OtherWindowPrivacy.SensitiveCount(WorkspaceAiSafety.InspectText(entry.Preset.Content)) > 0;
                var prefix = pending ? "【確認刪除】 " : secret ? "【含個資】 " : "";
                var placement = $"{entry.Preset.Size[0]:0.##} × {entry.Preset.Size[1]:0.##} 點";
                // Opacity is stored as a fraction and shown in percent, so a stored 0.6 shows as 60%.
                var opacity = Math.Round(entry.Preset.Opacity * 100);
                var line = " · 線條 " + entry.Preset.Width.ToString("0.##");
                return new { Id = entry.Id, Text = prefix + entry.Name + "\n" + placement + " · 不透明度 " + opacity + "%" + line + " · " + entry.Preset.Content };
            }).ToList();
            list.ItemsSource = rows;
            if (selected is not null) list.SelectedItem = rows.FirstOrDefault(row => row.Id == selected);
        }
        void Normalize() { while (pendingDelete is not null && library.Entries.All(entry => entry.Id != pendingDelete)) pendingDelete = null; }
        async Task LoadAsync(PdfStampLibrary? loaded = null)
        {
            // `ready` drops to false for the whole load, so the buttons stay disabled until the
            // entries are shown.
            ready = false; pendingDelete = null; message.Text = "讀取收藏中…"; State();
            library = loaded ?? await saved.Load(closing.Token);
            // The window may have closed while the load was awaited. Stop here so nothing writes
            // to a closed window or its disposed store.
            if (closing.IsCancellationRequested) return;
            // A recovered library means the stored file could not be read. The message asks the
            // user to remove it before adding again.
            Fill(); ready = true; message.Text = library.Recovered ? "收藏檔已損壞，已停止使用並備份為 .bad-（若原檔仍在本機）。請刪除原檔後再新增目前樣式。" : library.Entries.Count + " 個收藏，最多 100 個；仍受繁體中文 2000 字限制。"; State();
        }
        async void Save(PdfStampLibrary result, string text)
        {
            Normalize(); busy = true; State();
            // The library returned by the save is shown directly instead of reading the file
            // again. A save that finishes after closing is not shown.
            try { var next = await saved.Save(result, closing.Token); if (closing.IsCancellationRequested) return; await LoadAsync(next); message.Text = text; message.IsTextSelectionEnabled = false; message.IsTextSelectionEnabled = true; }
            catch (Exception error) { message.Text = "收藏更新失敗；目前清單未改動。" + LocalErrors.Explain(error); }
            finally { busy = false; State(); }
        }
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(Copy("只保存文字、樣式與尺寸，不保存文件位置、評論或作者。收藏名稱與文字可能含個資，留在目前資料範圍內。", 12));
        panel.Children.Add(reload);
        var fields = new StackPanel { Spacing = 8 }; fields.Children.Add(name); fields.Children.Add(add); fields.Children.Add(replace); fields.Children.Add(rename); fields.Children.Add(message);
        var actions = new Grid { ColumnSpacing = 8 };
        var ordered = new[] { remove, use, done }; int column = 0;
        foreach (var button in ordered) { actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); Grid.SetColumn(button, column++); actions.Children.Add(button); }
        var root = new Grid { Padding = new Thickness(20), RowSpacing = 12 };
        foreach (var height in new[] { GridLength.Auto, new GridLength(1, GridUnitType.Star), new GridLength(230), GridLength.Auto })
            root.RowDefinitions.Add(new RowDefinition { Height = height });
        foreach (var (child, row) in new FrameworkElement[] { panel, list, WindowLayout.Scroll(fields), actions }.Select((child, row) => (child, row)))
        { Grid.SetRow(child, row); root.Children.Add(child); }
        window.Content = root; WindowLayout.Size(window, parent, 640, 680);
        // Moving the selection to a different entry cancels a half-confirmed delete. Reselecting
        // the same entry keeps it pending.
        list.SelectionChanged += (_, _) => { if (pendingDelete != (list.SelectedItem as PdfStampLibraryEntry)?.Id) pendingDelete = null; State(); };
        reload.Click += async (_, _) => {
            // `busy` blocks a second reload or a save from overlapping this one. A failed read
            // leaves `ready` false, so edits stay disabled.
            if (busy) return; busy = true; State();
            try { await LoadAsync(); } catch (Exception error) { ready = false; message.Text = "收藏讀取失敗，原檔不會被改動。" + LocalErrors.Explain(error); } finally { busy = false; State(); }
        };
        done.Click += (_, _) => window.Close();
        add.Click += (_, _) => {
            // Adding needs a loaded library. Without one, the save would be based on an empty
            // library.
            if (busy || !ready) return;
            try { var preset = capture(name.Text, null!); Save(library.Changing([preset], []), "已新增收藏。請先確認下方允許保存文字預覽是否正確和無個資。"); }
            catch (Exception error) { message.Text = LocalErrors.Explain(error); message.IsTextSelectionEnabled = false; message.IsTextSelectionEnabled = true; }
        };
        replace.Click += (_, _) => {
            if (busy || list.SelectedItem is not PdfStampLibraryEntry item) return;
            // The capture gets the selected preset's id, so the change overwrites that entry.
            try { var preset = capture(item.Name, item.Id); Save(library.Changing([preset], []), "已以目前設定取代「" + item.Name + "」。保存範圍請重新檢查。"); }
            catch (Exception error) { message.Text = LocalErrors.Explain(error); }
        };
        rename.Click += (_, _) => { if (busy || list.SelectedItem is not PdfStampLibraryEntry item) return; try { Save(library.Changing([item.Preset with { Name = name.Text.Trim() }], []), "已改名為「" + name.Text.Trim() + "」。"); } catch (Exception error) { message.Text = LocalErrors.Explain(error); } };
        remove.Click += (_, _) => {
            if (busy || list.SelectedItem is not PdfStampLibraryEntry item) return;
            // Deleting takes two presses. The first press only marks the entry and shows the
            // warning. The second press on the same entry saves the removal.
            if (pendingDelete != item.Id) { pendingDelete = item.Id; message.Text = "正在詢問第二次確認：「" + item.Name + "」。再次按刪除收藏才會保存；按其他按鈕會取消。"; State(); return; }
            pendingDelete = null; Save(library.Changing([], [item.Id]), "已移除收藏；正式文件狀態不受影響。");
        };
        use.Click += (_, _) => {
            var selected = (list.SelectedItem as PdfStampLibraryEntry)?.Preset;
            // Applying a preset writes nothing to the library, so it only waits for a running
            // save.
            if (!busy && selected is not null) { apply(selected); message.Text = "已套用到分頁固定工具列。請回該分頁插入／放置，並完成個資檢查。"; }
        };
        var done_task = new TaskCompletionSource();
        // Closing cancels every pending load and save, disposes the store and releases the
        // awaiting caller. `ready = false` makes late clicks return early.
        window.Closed += (_, _) => { ready = false; pendingDelete = null; closing.Cancel(); saved.Dispose(); done_task.TrySetResult(); };
        _ = LoadAsync(); window.Activate();
        // The caller resumes only after the window closes.
        await done_task.Task;
    }

    private async Task<PdfTablePick[]?> PickPdfTables(Window owner, WorkerClient tableWorker, LocalStore tableStore,
        string source, string fingerprint, PdfTablePick[] seed, CancellationToken token)
    {
        var window = new Window { Title = "選擇 PDF 表格 · JalriZa" };
        var scroll = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(8) };
        var viewer = new PdfToolboxSelectionViewer(scroll, tableWorker.Request<PdfTableCandidateResult>);
        var force = new CheckBox { Content = "存疑候選也保存為完整表格（仍需人工檢查，用途選定後會刷新）" };
        var message = LocalErrors.Copy("選擇一般文字表格並確認它屬於同一用途。無框線文書若無法可靠判斷，會說明列出的保守範圍；後續資料操作不會自動信任結果。"
            + (AiRequestScope.HasRemoteAssistants ? "" : " 核心流程不需要任何 AI。"), true);
        var save = new Button { Content = "保存候選狀態", IsEnabled = false };
        var cancel = new Button { Content = "取消" };
        foreach (var button in new[] { save, cancel }) WindowLayout.Wrap(button, (string)button.Content!);
        // `result` holds the picks handed back to the caller. It is completed at most once, by
        // `Accept` or after the window closes.
        var result = new TaskCompletionSource<PdfTablePick[]?>();
        // Starts from the caller's existing picks, so closing without changes returns them
        // unchanged.
        var accepted = new List<PdfTablePick>(seed);
        // The viewer always shows the canonical form of `accepted`, so duplicate ranges appear
        // once.
        void Render() => viewer.Selections = CanonicalTablePick.Canonical(accepted);
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(message);
        panel.Children.Add(force);
        var actions = new Grid { ColumnSpacing = 8 };
        foreach (var button in new[] { save, cancel })
            actions.Children.Add(button);
        InformationWindow.SetColumns(actions, 1, 1);
        var root = new Grid { Padding = new Thickness(20), RowSpacing = 12 };
        root.RowDefinitions.Add(new RowDefinition());
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition());
        foreach (var child in new FrameworkElement[] { panel, scroll, actions }) root.Children.Add(child);
        Grid.SetRow(panel, 0); Grid.SetRow(scroll, 1); Grid.SetRow(actions, 2);
        window.Content = root;
        WindowLayout.Size(window, owner, 900, 640);
        var done = new TaskCompletionSource<bool>();
        // The viewer is disposed on close, and `done` lets the method go on to build the return
        // value.
        window.Closed += (_, _) => { viewer.Dispose(); done.TrySetResult(false); };
        cancel.Click += (_, _) => window.Close();
        InformationWork? pending = null;
        save.Click += async (_, _) => {
            // `pending` blocks a second save while an inspection or analysis runs. A save also
            // needs a selected table in the viewer.
            if (pending is not null || viewer.SelectedValue is not PdfTablePick value)
                return;
            var visible = await viewer.ReadVisibleRegionAsync();
            // Tracks the child process of the visible-region read, so cancelling the token stops
            // that process too.
            pending = new InformationWork(token);
            pending.TrackChildProcess(visible.Operation);
            message.Text = "重新檢查選取範圍…";
            // Both buttons stay disabled until each branch below re-enables them. Every early
            // return must set `pending` back to null and re-enable them.
            save.IsEnabled = cancel.IsEnabled = false;
            PdfTableInspection inspection;
            try
            {
                inspection = await visible.Task.ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                pending = null;
                save.IsEnabled = cancel.IsEnabled = true;
                message.Text = LocalErrors.Copy("已取消檢查；表格尚未確認。");
                return;
            }
            catch (Exception error)
            {
                pending = null;
                save.IsEnabled = cancel.IsEnabled = true;
                // Any failure other than cancellation is treated as a range that no longer fits
                // the table bounds loaded with this window.
                message.Text = LocalErrors.Copy("目前範圍不符合本視窗載入時的可編輯表格邊界；請重新選取，未確認任何內容。" + LocalErrors.Explain(error));
                return;
            }
            PdfTableCell FromCandidate(PdfTableInspectionCell cell) => new(inspection.Page, cell.Row, cell.Column,
                cell.RowSpan, cell.ColumnSpan, LocalErrors.ForAi(cell.Text));
            PdfTablePick selected = new(inspection.Page, inspection.Left, inspection.Top, inspection.Right,
                inspection.Bottom, inspection.Candidate.Rows.Select(row => row.Select(FromCandidate).ToArray()).ToArray(),
                inspection.Candidate.HeaderRows, force.IsChecked == true, inspection.RowBoundaries, value.Purpose);
            var previous = CanonicalTablePick.Find(accepted, selected);
            // A new range needs no confirmation. An existing range with the same page and bounds
            // needs the dialog's primary button.
            var replaceConfirmed = previous is null;
            if (previous is not null)
            {
                var replace = new ContentDialog { Title = "覆蓋已確認表格方案？", PrimaryButtonText = "使用這個範圍",
                    CloseButtonText = "保留原方案", DefaultButton = ContentDialogButton.Close, Content = CopyRich(
                        "目前已有一個相同第 " + (previous.Value.Page + 1).ToString() + " 頁與範圍的已確認表格方案。覆蓋後，同範圍舊方案不會再隨草稿同步；同頁其他表格方案仍會保留。請重新核對。", true) };
                // A ContentDialog needs the window's XamlRoot to show in this secondary window.
                replace.XamlRoot = window.Content.XamlRoot;
                if (await replace.ShowAsync() == ContentDialogResult.Primary)
                    replaceConfirmed = true;
            }
            if (!replaceConfirmed)
            {
                pending = null;
                save.IsEnabled = cancel.IsEnabled = true;
                message.Text = LocalErrors.Copy("已保留原需求方案；任何表格均未被改成已確認。");
                return;
            }
            // With no remote assistants, the table is modelled and reordered on this machine only.
            if (!AiRequestScope.HasRemoteAssistants)
            {
                message.Text = LocalErrors.Copy("正在本機脫敏重排表格…");
                TableInspection model;
                try
                {
                    model = CaseTableTransform.Model(new TableObservation(inspection.Candidate.Rows.Select(
                        row => row.Select(cell => cell.Text).ToArray()).DefaultIfEmpty(Array.Empty<string>()).ToArray(),
                        inspection.Candidate.HeaderRows, true));
                }
                catch (Exception error)
                {
                    pending = null;
                    save.IsEnabled = cancel.IsEnabled = true;
                    message.Text = LocalErrors.Copy("本機表格分析暫時無法完成；未確認任何內容。" + LocalErrors.Explain(error));
                    return;
                }
                // From here, closing the window completes the result with the current `accepted`
                // list.
                window.Closed += Accept;
                try
                {
                    await (await LocalTableAdvisor.OpenService(tableWorker, tableStore, source, fingerprint,
                        inspection.Candidate.Rows.Select(row => row.Select(cell => cell.Text).ToArray()).ToArray(),
                        inspection.Candidate.HeaderRows, model, "正在脫敏重排僅限本次使用的表格本機摘要…", pending.Token,
                        service => viewer.Capture = service.SelectionAsync));
                    // On success the local advisor takes over selection capture through
                    // `viewer.Capture`, and the button state is left as it is.
                    return;
                }
                catch (OperationCanceledException)
                {
                    pending = null;
                    save.IsEnabled = cancel.IsEnabled = true;
                    message.Text = LocalErrors.Copy("已取消表格分析；該表格尚未確認。");
                    return;
                }
                catch (Exception error)
                {
                    pending = null;
                    save.IsEnabled = cancel.IsEnabled = true;
                    // The handler is removed and added again. It stays subscribed exactly once
                    // after this failure.
                    window.Closed -= Accept;
                    message.Text = LocalErrors.Copy("本機表格分析暫時無法完成；未確認任何內容。" + LocalErrors.Explain(error));
                    window.Closed += Accept;
                    return;
                }
            }
            AiToolbox toolbox;
            try
            {
                toolbox = await AiAssistant.Open(AiAssistantKind.TranslateImprove);
            }
            catch (InvalidOperationException)
            {
                pending = null;
                window.Closed -= Accept;
                // Each fallback path still adds the detected table, so the user keeps the draft
                // without the assistant's version.
                accepted.Add(selected);
                Render();
                save.IsEnabled = true;
                cancel.IsEnabled = true;
                message.Text = LocalErrors.Copy("表格草稿已保留；尚未建立企鵝助手區。保存前按重新核對。");
                window.Closed += Accept;
                return;
            }
            using var toolboxScope = new AiToolboxActivity(toolbox);
            var assistant = toolbox.Translation;
            window.Closed += Accept;
            message.Text = LocalErrors.Copy("正在請企鵝助手區預覽表格可保留的語意；送出層會連同表格可選內容再次審查。");
            try
            {
                var reprocess = await assistant.ReprocessTable(inspection.Candidate.Rows.Select(
                    row => row.Select(cell => cell.Text).ToArray()).ToArray(), inspection.Candidate.HeaderRows,
                    selected.ForceNonNative, pending.Token);
                // The assistant's privacy verdict is copied onto the pick before it can be stored.
                selected = selected with { PrivacyGuarded = reprocess.PrivacyGuarded };
                await assistant.Dispose();
                pending = null;
                window.Closed -= Accept;
                // A guarded table is never added to `accepted`. The code falls through to the
                // closing message and keeps save disabled.
                if (reprocess.PrivacyGuarded)
                    message.Text = LocalErrors.Copy("內容可能需要去識別化；已加入「需要隱私處理」區帶，結構仍可人工檢查。");
                else
                {
                    accepted.Add(selected);
                    Render();
                    save.IsEnabled = true;
                    cancel.IsEnabled = true;
                    message.Text = LocalErrors.Copy("已加入 " + accepted.Count + " 個檢查後方案；重複第二個範圍會壓縮為一個方案。重排只存在選定用途，建議切換按鈕可重新取得其他建議。保存前請向下捲動確認結構。");
                    window.Closed += Accept;
                    return;
                }
            }
            catch (OperationCanceledException)
            {
                pending = null;
                window.Closed -= Accept;
                accepted.Add(selected);
                Render();
                save.IsEnabled = true;
                cancel.IsEnabled = true;
                message.Text = LocalErrors.Copy("已取消重新建議；偵測表格已加入。保存前按重新核對，或另選範圍。");
                window.Closed += Accept;
                return;
            }
            catch (Exception error)
            {
                pending = null;
                window.Closed -= Accept;
                accepted.Add(selected);
                Render();
                save.IsEnabled = true;
                cancel.IsEnabled = true;
                message.Text = LocalErrors.Copy("企鵝助手區暫時無法保護性改寫；已保留「偵測表格」建議。保存前請再核對，或另選範圍。" + LocalErrors.Explain(error));
                window.Closed += Accept;
                return;
            }
            message.Text = LocalErrors.Copy("企鵝助手區保留項目是建議；偵測表格仍是基準選擇。" + (selected.PrivacyGuarded ? "表格已隱藏，不能被保存。" : "沒有需要隱私處理的項目；請再切換一次或按重新核對。"));
            // Save is enabled only when the table was not privacy-guarded.
            save.IsEnabled = !selected.PrivacyGuarded;
            cancel.IsEnabled = true;
        };
        // Selection changes re-enable save only when no check is in progress.
        viewer.ValueChanged += (_, _) => save.IsEnabled = pending is null && viewer.SelectedValue is not null;
        // The continuation runs on the thread pool. The UI work is queued back to the window's
        // dispatcher.
        _ = tableWorker.Request<PdfTableCandidateResult>(new WorkerRequest("pdf-toolbox-candidates", source, 0), viewer.CancellationToken).ContinueWith(response => window.DispatcherQueue.TryEnqueue(() => {
            // The viewer is disposed on close, and its token is cancelled then. A late candidate
            // list is dropped.
            if (viewer.CancellationToken.IsCancellationRequested) return;
            // `response.Result` throws here if the request failed. The catch turns that into the
            // message.
            try { viewer.SetCandidates(response.Result.Candidates); Render(); message.Text = LocalErrors.Copy("選擇一般表格；保存程式會在應用前重新核對其文字。" + (AiRequestScope.HasRemoteAssistants ? "可用企鵝助手區比較另外的結構建議。" : "")); }
            catch (Exception error) { message.Text = LocalErrors.Copy("表格候選讀取失敗。" + LocalErrors.Explain(error)); }
        }), TaskScheduler.Default);
        window.Activate();
        await done.Task;
        // If `Accept` already completed the result with picks, return them as they are.
        if (result.Task.IsCompletedSuccessfully && result.Task.Result is not null)
            return result.Task.Result;
        // Closing with no picks returns null, not an empty array.
        result.TrySetResult(accepted.Count == 0 ? null : accepted.ToArray());
        window.Closed -= Accept;
        return await result.Task;
        // Removes itself so a later close cannot complete the result again.
        void Accept(object? sender, WindowEventArgs args) { result.TrySetResult(accepted.ToArray()); window.Closed -= Accept; }
    }

    private async Task PdfToolbox(int initial = 0)
    {
        // Only one workspace operation runs at a time. Nothing runs without a loaded job.
        if (busy || job is null) return;
        if (info?.Kind != "pdf") { await ShowInfo("PDF 工作區", "PDF 欄位、重疊檢查與結構核對只適用 PDF。Word / PowerPoint 已準備完整文件時，請使用上方「Word 剪接」或「PowerPoint 剪接」。"); return; }
        busy = true; ShowBusy(new WorkerProgress("working", 0, 12, "正在讀取可編輯 PDF 表格…"), false, 1);
        // One token covers every worker request below. Cancelling the current operation stops the
        // whole setup.
        var token = operation.Token;
        try {
            var result = await worker.Request<PdfToolboxCandidateResult>(new WorkerRequest("pdf-toolbox-candidates", job.Source, 0), token);
            token.ThrowIfCancellationRequested();
            await ShowProgress(1);
            // The output and its source fingerprints are checked before anything is bound to the
            // session.
            var outputPair = await PdfOutputEpochGuard.Begin(job, run => worker.Request<JobResult>(
                new WorkerRequest("output-source-fingerprints", job.Source, 0, Job: run), token));
            StartupDiagnostics.Stage("PDF 工作區：目前成果與來源已核對");
            string?[] recovery = PdfToolboxPage.RecoveryPageTokens(token: token);
            string? recoveryToken = null;
            // Recovery views are rendered only when remote assistants exist and at least four
            // views are available.
            if (AiRequestScope.HasRemoteAssistants && PdfToolboxPage.RecoveryViewsAvailable >= 4)
            {
                await ShowProgress(4);
                // Renders at most the first four non-removed pages, with the longest edge capped
                // at 720 pixels.
                var render = await worker.Request<RenderedPageResult>(new WorkerRequest("render-set", job.Source, 0, Pages: job.Pages.Where(p => !p.Removed).Take(4).Select(p => p.Number).ToArray(), MaxEdge: 720), token);
                string[] files = render.Pages.Select(p => p.File).ToArray(); recoveryToken = PdfToolboxPage.RecoveryToken(render.Fingerprint);
                PdfToolboxPage.SetRecoveryViews(files, recoveryToken); recovery = PdfToolboxPage.RecoveryPageTokens(files, recoveryToken); token.ThrowIfCancellationRequested();
            }
            // Memory is reclaimed after rendering, before the page is built.
            await ReclaimMemory(); StartupDiagnostics.Stage("PDF 工作區：縮圖作業已回收記憶體");
            // Binds the session to the source and the verified output epoch. Later writes are
            // checked against this pair.
            PdfToolboxPage.SessionBinding = new PdfToolboxPage.WorkSessionBinding(job.Source, job.Fingerprint,
                outputPair.FilePath, outputPair.OutputEpoch, outputPair.SourceFingerprint);
            var pickWindow = new SelectionWindow(info, initial);
            var pick = await pickWindow.Result;
            // A null pick means the selection window was dismissed.
            if (pick is null) return;
            if (pick.ToolIndex == 3)
            {
                IReadOnlyList<FormFieldSetting> fields;
                if (info?.HasForm != true)
                {
                    await ShowInfo("PDF 表單", "此 PDF 沒有可編輯的表單欄位。文字表單作業僅處理 AcroForm 欄位；XFA 相容表單會保持唯讀。", job);
                    return;
                }
                await ShowProgress(3, "正在載入 PDF 表單數值…");
                var loadedFields = await worker.Request<PdfFormState>(new(
                    "pdf-form-load", job.Source, 0, Job: job), token);
                // `HasForm` comes from the file info, and the worker can still report no editable
                // fields. Both cases show the same notice.
                if (!loadedFields.Editable)
                {
                    await ShowInfo("PDF 表單", "此 PDF 沒有可編輯的表單欄位。文字表單作業僅處理 AcroForm 欄位；XFA 相容表單會保持唯讀。", job);
                    return;
                }
                fields = loadedFields.Fields;
                // The form token is built from the current source fingerprint and output epoch, so
                // recovery views cannot mix with other versions.
                string sourceFingerprint = await LocalStore.Fingerprint(job.Source, token);
                string documentToken = PdfFormPage.Token(sourceFingerprint, job.Revision);
                await ShowProgress(4, "正在準備目前表單可見區域…");
                var formRender = await worker.Request<RenderedPageResult>(new(
                    "render-set", job.Source, 0,
                    Pages: Enumerable.Range(0, Math.Min(info.Pages, 6)).ToArray(), MaxEdge: 720), token);
                token.ThrowIfCancellationRequested();
                await ReclaimMemory();
                PdfFormPage.SetRecoveryViews(formRender.Pages.Select(page => page.File).ToArray(), documentToken);
                var formWindow = new PdfFormWindow(job, info.Pages, fields, worker.Request<RedactionRegion[]>,
                    async data => await (await AiAssistant.Open(AiAssistantKind.PdfForm)).CompleteForm(data, CancellationToken.None), recovery,
                    worker.Request<PdfFormPageLayouts>, storeFormValues: async changes => await (await AiAssistant.Open(AiAssistantKind.PdfForm)).CompleteForm(changes, CancellationToken.None),
                    formWork: (engine, request, cancellation, online, progress, partialBudget) => {
                        // An offline store request must pass the published-text check before it is
                        // sent. It uses the operations when present and the search text otherwise.
                        if (request.Protocol == "pdf-form-values-store" && !online)
                        {
                            AiRequestScope.EnsureCanSendPublishedText(request.TextOperations is null ? request.SearchText ?? "" : string.Join('\n', request.TextOperations));
                            cancellation.ThrowIfCancellationRequested();
                        }
                        return engine.Request<object>(new WorkerRequest(request.Protocol, job.Source, 0, Job: job,
                            SearchText: request.SearchText, SearchTexts: request.SearchTexts, ProjectionId: request.SearchTexts is null ? null : "agent-visible-form-values:" + request.Job.Fingerprint),
                            cancellation, null, online ? null : new WorkerProgressSettings("PDF 文字表單", progress, true, savedValues => {
                                // A partial write is recorded only when a workspace binding exists
                                // to name the base file and source fingerprint.
                                var binding = PdfToolboxPage.Binding;
                                if (binding is not null)
                                    worker.AbandonCancelableRequestAfterPartialCompletion(cancellation, new InformationWork(cancellation),
                                        new BatchPartialWriteRequest(job.Source, JsonSerializer.Serialize(new {
                                            Schema = 1, Protocol = PdfFormPartialWrite.Protocol, Source = job.Source, SourceFingerprint = binding.SourceFingerprint,
                                            BaseFile = binding.BaseFile, OutputEpoch = job.Revision, ValuesSave = savedValues,
                                            Reason = "已保存文字表單實際輸出；本機管理旗標需要重試", CompletedAt = DateTimeOffset.UtcNow
                                        })), partialBudget, owningWork: PdfToolboxPage.Work);
                            }));
                    });
                // The form window is hidden while modal, and its result is awaited before it is
                // restored.
                token.ThrowIfCancellationRequested(); await formWindow.HideForModalAsync();
                var formChange = await formWindow.Result;
                await formWindow.RestoreAfterModalAsync();
                if (formChange is null) return;
                bool localForm = await LocalHelpers.ConfirmAsync(StartWindow ?? this, "本機表單填寫原則",
                    LocalErrors.Copy("填答正文與操作記錄只在本機保存或在本機 OCR 記憶體中比對；不會連線或傳送表單內容。"),
                    "確認已知悉", "返回工作區");
                // Nothing is written unless the user confirms the local-only form policy.
                if (!localForm) return;
                await PrepareOutputAsync(new(token), "正在寫入文字表單與欄位外觀…");
                // The edit session comes from the verified output pair. The save goes to its path
                // and expected epoch.
                JobSession session = new(info.FilePath, job, await outputPair.EditSession(worker.Request<JobResult>));
                var formResult = await worker.Request<JobResult>(new(
                    "pdf-form-save", job.Source, 0, Job: job, TextOperations: formChange.Operations,
                    PageLayoutPreview: formChange.Layouts, DestinationPath: session.FilePath, ExpectedOutputEpoch: session.OutputEpoch, LocalOnly: true), token);
                token.ThrowIfCancellationRequested(); RemoveWorkspacePage();
                // The session is applied before the job is stored and the save request is sent, so
                // the stored path points at the new output.
                await session.Apply(formResult.Info, formResult.Job); await store.Save(job, session.FilePath); await worker.Request<JobResult>(new("save", session.FilePath, 0, Job: job), token);
                ShowResult("已輸出文字表單 PDF", "已將文字欄位與勾選項加入新 PDF；PDF 9–12 唯讀、日期／簽章保持停用。");
                return;
            }
            if (pick.ToolIndex == 1 && info?.Kind != "pdf")
            { await ShowInfo("重疊檢查", "重疊範圍只屬於 PDF。Word 與 PowerPoint 不能按 PDF 版型剪貼。"); return; }
            if (pick.ToolIndex == 2)
            { await ShowInfo("結構核對", "PDF 結構核對只適用 PDF。Word / PowerPoint 已準備完整文件時，請使用上方「Word 剪接」或「PowerPoint 剪接」。"); return; }
            if (pick.ToolIndex == 5)
            {
                var identity = await ComparisonPipeline.Run(job.Source, job.Source, async (engine, inputs, cancellation) =>
                {
                    async Task<TableObservation?> TableModel(int page, NativePdfTableSelection selection)
                    {
                        if (!AiRequestScope.HasRemoteAssistants) return null;
                        var reprocess = await (await AiAssistant.Open(AiAssistantKind.TranslateImprove)).ReprocessTable(selection.Inspection.Candidate.Rows.Select(
                            row => row.Select(cell => cell.Text).ToArray()).ToArray(),
                            selection.Inspection.Candidate.HeaderRows, selection.Page.ForceNonNative, cancellation);
                        return new TableObservation(selection.Inspection.Candidate.Rows.Select(row => row.Select(cell => cell.Text).ToArray()).ToArray(),
                            selection.Inspection.Candidate.HeaderRows,
                            new ComparisonSide(page, reprocess.PrivacyGuarded, reprocess.PrivacyGuarded,
                                reprocess.Reprocessed.Header, reprocess.Reprocessed.Rows));
                    }
                    var certificates = CaseTableTransform.DeclaredCells(TableModel(inputs[0].Page, inputs[0].Table!), TableModel(inputs[1].Page, inputs[1].Table!));
                    return await engine.Request<PdfIdentityCertificate>(new WorkerRequest("compare-identity-context", job.Source, 0,
                        ComparisonSources: inputs, TableCertificates: certificates), cancellation, "正在核對相同的文字座標、字形選擇器與表格列清單…");
                }, (page, region, file, left, right) => worker.Request<TextCoordinateContext>(new WorkerRequest(
                    left ? "compare-text-context-left" : "compare-text-context-right", job.Source, page,
                    MaxEdge: 1300, Region: region, TextCoordinatePreviewPath: file), operation.Token), operation.Token);
                // The record title depends on whether the source segments were identical. The
                // detail depends on equality and on whether the check was local only.
                await job.Record(identity.SourceSegmentsIdentical ? "PDF 結構核對與位置證明" : "PDF 結構差異檢查", identity.Equal ? (identity.LocalOnly ? "兩份來源已在本機核對同一段文字座標" : "兩邊均為修復後 PDF") : "比較結果已以保守結果保存",
                    identity.Summary, [], job.Source, operation.Token);
                var toolbox = await AiAssistant.Open(AiAssistantKind.ReflowLayout);
                var pdfAssistant = toolbox.Reflow;
                var advice = await pdfAssistant.DescribeIdentity(identity, false, operation.Token);
                await job.Record($"PDF 結構核對AI：{ToolboxCatalog.Find(AiToolKind.ReflowLayout).Title}（{((LocalAssistant)pdfAssistant).State}）",
                    advice is null ? "已跳過" : "已完成", advice?.Explanation ?? "找不到可歸因位置；未傳送 PDF", [], job.Source, operation.Token);
                await ShowIdentityAdvice(null, "PDF 結構核對摘要", advice);
                ShowResult(identity.Equal ? "PDF 內容核對完成" : "PDF 結構已核對", BuildSummary());
                return;
            }
            if (pick.ToolIndex == 4)
            {
                var kind = info?.Kind; var sourceWork = job; var sourceVersion = job.Revision; string fingerprint;
                // Epoch 0 uses the info already loaded. Later epochs ask the worker about the
                // current output. Any failure is reported as a missing target.
                try { var current = job.Revision == 0 ? info : (await worker.Request<JobResult>(new WorkerRequest("info", job.LastOutput ?? job.Source, 0), token)).Info; if (current is null) throw new InvalidOperationException("目前檢查對象已不存在。"); fingerprint = await LocalStore.Fingerprint(current.FilePath, token); }
                catch { await ShowInfo("企鵝助手區", "目前檢查對象已不存在。"); return; }
                var changes = await worker.Request<OoxmlChangeSummaryResult>(new WorkerRequest("ooxml-change-summary", job.Source, 0, Job: job), token);
                token.ThrowIfCancellationRequested();
                string outputFingerprint = (await worker.Request<JobResult>(new WorkerRequest("output-source-fingerprints", job.Source, 0), token)).OutputFingerprint;
                var completedResult = await worker.Request<JobResult>(new WorkerRequest("progress-load", job.Source, 0, Job: job), token);
                var completedProgress = completedResult.CompletedProgress;
                token.ThrowIfCancellationRequested();
                // The output continuation is rebound before the review rebuild, and the existing
                // output is kept.
                await RebindPdfOutputContinuationAfterCompletedRebuild(job, preserveOutput: true);
                var editedCurrent = info.FilePath;
                var completedCurrent = completedResult.Info.FilePath;
                var review = await RestoreOfficePageView.RebuildAndOpen(job, editedCurrent, this, operation, worker.Request<JobResult>, true, false, true);
                // A null review means the review view and the current output could not both be
                // built. Nothing is opened then.
                if (review is null)
                {
                    await ShowInfo("核對已改變", "PDF 審查視圖與目前待核對成果未能同時建立，因此缺少可核對成果不會開啟；請重新按「開始核對」。");
                    return;
                }
                var restored = review.Package;
                token.ThrowIfCancellationRequested();
                external = [editedCurrent, completedCurrent, review.DocumentPath, review.Object];await ReclaimMemory();
                string? sessionRecovery = null; PdfToolbox? assistant = null;
                OfficeOoxmlSourceSnapshot? officeOriginalSnapshot = kind is "word" or "powerpoint" && restored.Path is not null
                    ? await OfficeOoxmlIntegrity.Capture(restored.Path, token) : null;
                PdfToolboxPage.SessionBinding = new PdfToolboxPage.WorkSessionBinding(sourceWork.Source, sourceWork.Fingerprint, job.Source, sourceVersion, outputFingerprint);
                PdfToolboxPage.WorkspaceSession? pdfOriginalSession = kind == "pdf"
                    ? new(job.Source, await worker.Request<JobResult>(new("pdf-output-capability", job.Source, 0, Job: job), token), true) : null;
                // Ownership moves to `retiredOriginalSession`. The catch disposes it, and the
                // success path sets it to null without disposing.
                var retiredOriginalSession = pdfOriginalSession; pdfOriginalSession = null;
                var work = WorkScope();
                var officePages = restored.Pages.Select(entry => new OfficePagePackage(entry.Index + 1, entry.ViewerPath, entry.Package?.Path)).ToArray();
                // Every Office page needs its own OOXML package. Otherwise the method throws
                // before a session exists.
                if (officePages.Any(package => package.Package is null))
                    throw new InvalidDataException("Office 頁序缺少可驗證的完整 OOXML 封包，已保留原頁。");
                var session = new PdfToolboxPage.WorkspaceSession(job.Source, sourceVersion, sourceWork.Fingerprint,
                    review.SessionInfo, await store.LoadPrepared(review.Job, review.Job.Source), review.Job,
                    kind == "pdf", null, fingerprint, 0, completedProgress, changes.Changes, PdfRecord(restored.Record), work,
                    completedBaseline: true, persistedOutput: job.LastOutput is not null && PathsEqual(job.Source, job.LastOutput))
                {
                    ReviewOnly = true, ReviewReason = OfficeOoxmlIntegrity.ReviewReason,
                    OfficeSource = restored.Path, OfficeSnapshot = officeOriginalSnapshot, OfficePages = officePages,
                    ShowOnlyVisibleChanges = changes.Changes, OriginalSource = retiredOriginalSession?.Source,
                    OriginalOverlayImage = retiredOriginalSession?.OverlayImage, OriginalBottomPadding = retiredOriginalSession?.BottomPadding,
                    OriginalCommentSnapshot = kind == "pdf" ? (await worker.Request<JobResult>(new("pdf-review-display", job.Source, 0, Job: job,
                        Restore: new RestoreReviewSession(true, true)), token)).Info.CommentSnapshot : null
                };
                XWord? clipboard = null;
                try
                {
                    switch (kind) {
                        case "pdf": assistant = await AiAssistant.Open(AiAssistantKind.ReflowLayout); ShowPdf(session, assistant, work); break;
                        case "word": clipboard = new XWord(); RunOfficeClipboard(work, app => ShowWord(session, clipboard, app, work)); break;
                        case "powerpoint": clipboard = new XWord(); RunOfficeClipboard(work, app => ShowPowerPoint(session, app, work)); break;
                    }
                    twoSided = null; state = "detected"; design = new Design(session.Info.Pages);
                    if (Plan.RecoveryHasPageOrder(session.RecoveryRecord) && Plan.RecoveryDesign(session.RecoveryRecord) is { } restoredDesign)
                        design = restoredDesign; else await store.SaveDesign(session.Job, session.Source, design);
                    current = 0; faces = null; if (work is not null) work.Surface = this.preview; ApplyPageThumbnailPreview(null);
                    if (work is not null) work.Completed = true;
                    retiredOriginalSession = null;
                    return;
                }
                catch (Exception error)
                {
                    // Clipboard cleanup errors are ignored so the restore request below still
                    // runs.
                    if (clipboard is not null) try { await CleanupOfficeClipboard(work, session, clipboard, false, true); } catch { }
                    retiredOriginalSession?.Dispose(); assistant?.Dispose();
                    sessionRecovery = session.RecoveryToken;
                    // A restore request is left with the worker before the wrapped error is
                    // thrown.
                    worker.AbandonCancelableRequestAfterPartialCompletion(work.Cancellation,
                        new InformationWork(work.Cancellation), new RevisionRestoreRequest(
                            new RevisionRestoreInput(session.Source, JalriZa.Core.Json.Encode<JalriZa.Core.PdfOutputPairSnapshot>(session.OutputClaim), session.SuccessorSource),
                            job.Source, JalriZa.Core.Json.Encode(session.RecoveryRecord), session.PartialJob, work.SessionId,
                            new PriorPdfOutputIdentity(DurableRestoreRecovery.CreateOrLoad(DurableRestoreIntent.ForPdf(session.RecoveryRecord, job.Source, backupPath)).Id, editedCurrent)), work);
                    throw new InvalidOperationException("PDF 階段核對已完成並輸出最後狀態；較新頁面預覽或剪貼板交換失敗，沿用原頁並收合此分支。頁數、來源、書籤與取消狀態都沒有被改寫。" + LocalErrors.Explain(error), error);
                }
                finally { if (!PdfToolboxPage.ScopeEnded && sessionRecovery is not null) PdfToolboxPage.Bind(work.Surface, work.ClosedByScope, sessionRecovery); else if (!PdfToolboxPage.ScopeEnded && clipboard is not null) ShowOfficeClipboard(work, clipboard, pick.ToolIndex == 0 ? "①" : "②", CloseOfficeClipboard(work)); }
            }
            var page = new PdfToolboxPage(job, info, pick, recovery: recovery, initialRecovery: recoveryToken,
                restore: async () => worker.Request<JobResult>(new WorkerRequest("pdf-output-session", job.Source, 0, Job: job), token),
                fillForm: async () => { _ = await worker.Request<PdfFormState>(new WorkerRequest("pdf-form-load", job.Source, 0, Job: job), token); return string.Empty; });
            var assistantOutcome = await ReplaceAssistant(null, AssistantKind(pick.ToolIndex), page, false); assistant = assistantOutcome.Assistant;
            if (pick.ToolIndex == 0 && assistantOutcome.CleanupOnly) return;
            RemoveWorkspacePage();
            page.NativeLeftTableOpening += async (_, _) => await WhenInactive();
            page.NativeLeftTablePicker = async (purpose) => await PickPdfTables(StartWindow ?? this, worker, store, job.Source, await LocalStore.Fingerprint(job.Source, token), [purpose], token);
            page.PickCaptureFolder = async () => { await Dispatch(() => StartWindow!.Activate()); return await PickCaptureFolder(); };
            page.CaptureFolderOwner = () => StartWindow ?? this;
            page.Rail.VerticalScrollMode = ScrollMode.Auto;
            page.Rail.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            Grid.SetColumn(page.Rail, 0);
            page.PageViewer.Padding = new Thickness(16);
            PdfToolboxPage.Surface = page.PageViewer; PdfToolboxPage.Page = page;
            var toolboxStage = ContentArea.Children[0] as Grid;
            StartupDiagnostics.Stage("PDF 工作區：已建立常駐階段容器");
            if (toolboxStage?.Children.Count >= 2 && toolboxStage.Children[1] is Grid resident)
            {
                // The method does not take over the stage while the resident presentation refuses
                // to retire.
                if (!TryRetireResidentPresentation(resident))
                    throw new InvalidOperationException("目前功能仍在處理中，已暫緩進入新功能；結果或取消/恢復狀態沒有被來源較新的功能改寫。");
                if (resident.Parent is Microsoft.UI.Xaml.Controls.Panel residentParent) residentParent.Children.Remove(resident);
                // The stage's second slot is replaced by an empty grid, so later code can index
                // it.
                toolboxStage.Children[1] = new Grid();
            }
            // The surface stays collapsed until the shell columns are switched, then it is shown
            // in one step.
            var surface = new Grid { Visibility = Visibility.Collapsed };
            foreach (var child in new UIElement[] { page }) surface.Children.Add(child);
            Grid.SetColumn(surface, 1); toolboxStage?.Children.Add(surface);
            // `gate` keeps this method, and so `busy`, active until the workspace closes. The
            // finally block runs only after that.
            var gate = new TaskCompletionSource();
            WorkSessionGate.GateClosing += Close;
            void Close(object? _) => gate.TrySetResult();
            ResidentPresentationClosing = (Func<Task> close) => page.UnloadAsync(close);
            StartupDiagnostics.Stage("PDF 工作區：核心頁面已建立，導覽列與返回按鈕已啟用；次要資訊與外殼配色稍後顯示");
            // Actions run only while the work scope is active. Callbacks after the scope ends do
            // nothing.
            void Invoke(Action action, DispatcherQueuePriority priority) { if (WorkSessionGate.IsScopeActive(work)) action(); }
            void Queue(Action action, DispatcherQueuePriority priority = DispatcherQueuePriority.Normal) { Invoke(() => MutateOutsideLayout(action, StartWindow!.DispatcherQueue, priority), priority); }
            await Dispatch(RefreshNavigationBrushes);
            StartupDiagnostics.Stage("PDF 工作區：返回按鈕已由安全的分派佇列重新驗證");
            ToolboxCatalog.SupportCodeContext = new ToolboxSupportContext(page.Work.Id, page.Work.NavigationToken, null);
            ToolboxCatalog.SupportCodeWork = (work, request) => worker.Request<string>(new(request.Protocol, job.Source, 0, Job: job, TextOperations: request.TextOperations,
                StrictPrivacyMarkers: request.StrictPrivacyMarkers, ProjectionId: request.ProjectionId), cancellation.Token);
            page.BackToStart = (onlyUnmodified, previewed) =>
            {
                // Returning to the start page happens only for an unmodified session with no
                // worker request in flight.
                if (!onlyUnmodified || worker.HasActiveRequest) return;
                previewed ??= true;
                Invoke(() => {
                    var overlay = ContentArea.Children[0] as Grid;
                    if (overlay?.Children.Count >= 2 && PdfToolboxPage.Mode != ToolboxPageMode.RestoringOutput) overlay.Children[1] = new Grid();
                    if (!isStartPage) ShowStartPage(false, preview: previewed);
                }, DispatcherQueuePriority.Normal);
            };
            page.NavigationRequested = () => ToolNavigation.BackEnabled;
            void SessionRequest(string message) => _ = StartWindow!.DispatcherQueue.TryEnqueue(async () => {
                var dialog = new ContentDialog { Title = "返回已知操作結果？", PrimaryButtonText = "返回並丟棄下列" + message + "結果",
                    CloseButtonText = "留在目前視圖", DefaultButton = ContentDialogButton.Close, XamlRoot = SettingsRoot.XamlRoot,
                    Content = Copy("返回不合併分支，也不保存列出的人工操作。")
                };
                if (await dialog.ShowAsync() == ContentDialogResult.Primary) Close(null);
            });
            page.TaskClosed = () => Queue(() => Close(null));
            page.AssistantClosed = (closedToken, cleanupOnly) => Queue(async () => {
                // A close from an earlier scope carries a different token and is ignored.
                if (closedToken != (work?.ClosedByScope ?? operation.Token)) return;
                var outcome = await ReplaceAssistant(assistant, null, null, false);
                assistant = outcome.Assistant;
                // If replacing the assistant only cleaned up, the workspace closes.
                if (outcome.CleanupOnly) Close(null);
            });
            if (work is not null)
                work.ClosedByScope.Register(() => Queue(() => Close(null)));
            PdfToolboxPage.BindToolboxClosing(work, () => Queue(() => Close(null), DispatcherQueuePriority.High));
            page.ProgressRequired = () => busy = true;
            page.SessionRequest = SessionRequest;
            preview.Visibility = Visibility.Collapsed;
            remove.Visibility = Visibility.Collapsed;
            // Column 0 is collapsed so the workspace fills the main window.
            ContentArea.ColumnDefinitions[0].Width = new GridLength(0);
            ContentArea.ColumnDefinitions[1].Width = new GridLength(1, GridUnitType.Star);
            surface.Visibility = Visibility.Visible;
            StartupDiagnostics.Stage("PDF 工作區：核心視圖已置於主視窗");
            PdfToolboxPage.HideShellToolsChanged = page.ShowShellToolsChanged;
            await page.ShowShellToolsChanged(page.HideShellTools);
            // Loading is not awaited, so the shell finishes activating while the page loads.
            _ = page.Load(page.Token);
            StartupDiagnostics.Stage("PDF 工具柱與工具內容已顯示，工具只會在使用者按下開始後讀取 PDF");
            await Dispatch(page.Refresh);
            StartupDiagnostics.Stage("PDF 工作區：動態標記、低發光與中繼資料提示已套用");
            page.ActivateSafely();
            StartupDiagnostics.Stage("PDF 工作區：返回入口已完成由上而下的安全啟動方式");
            _ = Dispatch(() => page.RecoverActiveToolAccent());
            await gate.Task;
        } catch (WorkflowNavigationException) { return; } catch (Exception error) { await ShowPipelineError(error); } finally { busy = false; failedPage = null; if (!PdfToolboxPage.ScopeEnded) ShowFile(); }
    }

    private async Task<string?> PickCaptureFolder(string prompt = "儲存拍攝原文到此資料夾")
    {
        var initializedHandle = WindowNative.GetWindowHandle(StartWindow ?? this);
        // Widens the handle to `nint` for the Win32 call.
        static nint AsHWnd(IntPtr handle) => unchecked((nint)(long)handle);
        StartupDiagnostics.Write("自選儲存資料夾：窗口句柄 " + (initializedHandle != IntPtr.Zero ? "已視為應用程式視窗" : "無法使用"));
        // Without a window handle the picker cannot be owned, so no folder is returned.
        if (initializedHandle == IntPtr.Zero) return null;
        // Brings the owner to the front so the picker does not open behind it. The result is
        // ignored.
        _ = SetForegroundWindow(AsHWnd(initializedHandle));
        var folder = new FolderPicker { CommitButtonText = prompt ?? "儲存拍攝原文到此資料夾" };
        // The folder picker needs at least one filter entry. `"*"` is used here.
        folder.FileTypeFilter.Add("*");
        // In a desktop WinUI app, a picker must be tied to a window handle before it is shown.
        InitializeWithWindow.Initialize(folder, initializedHandle);
        try
        {
            var picked = await folder.PickSingleFolderAsync();
            return picked?.Path;
        }
        catch (Exception error)
        {
            StartupDiagnostics.Write("自選儲存資料夾失敗：" + error);
            return null;
        }
    }

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool SetForegroundWindow(nint window);

    private Task ShowPresentationReading()
    {
        if (busy || job is null) return Task.CompletedTask;
        if (info?.Kind == "text" && !IsOffice) throw new InvalidOperationException("請先準備完整 Office 預覽；一般文字可使用文字重排閱讀。");
        // Only one reader window is open at a time.
        presentationReading?.Close();
        // The JSON round trip gives a separate copy. Later changes to `job` do not reach the
        // reader's pages.
        var snapshot = Json.Decode<Job>(Json.Encode(job))!;
        if (IsOffice)
        {
            var original = officeOriginal ?? throw new InvalidOperationException("請等待完整文件版面載入後再開啟簡報閱讀。");
            var output = officeOutput;
            presentationReading = new(this, Path.GetFileName(snapshot.Source), "依排版頁面顯示；附屬與隱藏文字請回工作區檢查",
                Enumerable.Range(0, original.Pages).ToArray(), output is null ? Array.Empty<int>() : Enumerable.Range(0, output.Pages).ToArray(),
                officePage, officeDisplay.SelectedIndex == 1, async (page, masked, token) =>
                {
                    // Masked pages render from the output package and plain pages from the
                    // original. With no output yet, a masked request throws.
                    var package = masked ? output : original;
                    if (package is null) throw new InvalidOperationException("尚無遮蔽預覽。");
                    return await worker.Request<Raster>(new WorkerRequest("render", package.Path, page, MaxEdge: 2400), token);
                });
        }
        else
        {
            var originalPages = snapshot.Pages.Where(p => !p.Removed).Select(p => p.Number).ToArray();
            // Page numbers are the positions among kept pages. For pages 1, 2 and 3 with page 2
            // removed, the reader shows 1 and 3.
            presentationReading = new(this, Path.GetFileName(snapshot.Source),
                "已略過 " + snapshot.Pages.Count(p => p.Removed) + " 個移除頁；頁碼為保留頁序號", originalPages,
                snapshot.Pages.Any(p => p.Analyzed) ? originalPages : Array.Empty<int>(), current, snapshot.Pages.Any(p => p.Analyzed), async (page, masked, token) =>
                {
                    // Every page render checks the source fingerprint again. A source changed
                    // since opening stops the reader.
                    if (await LocalStore.Fingerprint(snapshot.Source, token) != snapshot.Fingerprint)
                        throw new InvalidDataException("原件已變更，請離開並重新開啟文件。");
                    return await worker.Request<Raster>(new WorkerRequest(masked ? "preview-image" : "render",
                        snapshot.Source, page, MaxEdge: 2400, Job: masked ? snapshot : null), token);
                });
        }
        return Task.CompletedTask;
    }

    private async Task ProjectDashboard()
    {
        // The same `busy` flag guards every workflow, so the dashboard cannot open during other
        // work.
        if (busy) return;
        busy = true; ShowStartPage(false);
        try
        {
            // Shows the eight most recent saved jobs whose source file still exists.
            var recent = store.History().OrderByDescending(j => j.UpdatedAt).Where(j => File.Exists(j.Source)).Take(8).ToArray();
            var statuses = await ReadHandoffStatuses(recent, operation.Token);
            // The worker is closed and a full collection with finalizers is forced before the
            // dashboard opens.
            worker.Close(); GC.Collect(); GC.WaitForPendingFinalizers(); GC.Collect();
            // A job with a recoverable branch opens that branch instead of the source. The
            // ordering puts those entries first.
            var entries = recent.Select(j => (gesture: j.RestoreRecovery is not null && statuses.First(s => s.Fingerprint == j.Fingerprint).Recoverable ? j.RestoreRecovery : j.Source,
                detail: j.RestoreRecovery is not null && statuses.First(s => s.Fingerprint == j.Fingerprint).Recoverable ? "上次離開時的暫存分支" : Path.GetFileName(j.Source),
                state: State(j, statuses.First(s => s.Fingerprint == j.Fingerprint)))).OrderBy(j => j.detail.StartsWith("上次離開", StringComparison.Ordinal) ? 0 : 1).ToArray();
            var dash = new HomeDashboardWindow(entries.Select(e => (e.gesture, e.detail, e.state)).ToArray());
            dash.Choice.SelectionChanged += async (_, _) => { if (dash.Choice.SelectedValue is string value && json is null) await ResumeAsync(value); };
            ShowStartPage(false);
        }
        catch (Exception error) when (error is OperationCanceledException or WorkflowNavigationException or WorkerUnavailableException
                                       or FileNotFoundException or DirectoryNotFoundException or UnauthorizedAccessException
                                       or InvalidOperationException or IOException or InvalidDataException
                                       or JsonException or ArgumentException or NotSupportedException)
        { await ShowPipelineError(error); }
        finally { busy = false; }
    }

    private Task<AgentHandoffStatusItem[]> ReadHandoffStatuses(IEnumerable<Job> jobs, CancellationToken token)
        => worker.Request<AgentHandoffStatusItem[]>(new("agent-handoff-statuses", "", 0,
            Sources: jobs.Select(j => j.Fingerprint).Distinct(StringComparer.Ordinal).ToArray()), token);

    private static string State(Job j, AgentHandoffStatusItem? status)
    {
        if (status is null) return "正在核對交付狀態…";
        var summary = status.Summary;
        if (summary is null) return "文件或貼入頁需重新檢查";
        // Pending issues win over pending identities, then human review, then the export state.
        return summary.PendingIssues > 0 ? "有待確認範圍" : summary.PendingIdentities > 0 ? "人物待指定"
            : summary.RequiresHumanReview ? "待人工檢查" : status.CurrentExport ? "已另存去識別化副本" : "待另存最新副本";
    }

    private async Task HistoryDashboard()
    {
        if (busy) return;
        busy = true; ShowBusy(new WorkerProgress("working", 4, 6, "正在讀取最近文件…"), false);
        try
        {
            var recent = store.History().OrderByDescending(j => j.UpdatedAt).Where(j => File.Exists(j.Source)).Take(8).ToArray();
            var statuses = await ReadHandoffStatuses(recent, operation.Token);
            string State(Job j, AgentHandoffStatusItem status)
            {
                var summary = status.Summary;
                if (summary is null) return "文件或貼入頁需重新檢查";
                return summary.PendingIssues > 0 ? "有待確認範圍" : summary.PendingIdentities > 0 ? "人物待指定"
                    : summary.RequiresHumanReview ? "待人工檢查" : status.CurrentExport ? "已另存去識別化副本" : "待另存最新副本";
            };
            var rows = recent.Select(j => (gesture: j.RestoreRecovery is not null && statuses.First(s => s.Fingerprint == j.Fingerprint).Recoverable ? j.RestoreRecovery : j.Source,
                detail: j.RestoreRecovery is not null && statuses.First(s => s.Fingerprint == j.Fingerprint).Recoverable ? "上次離開時的暫存分支" : Path.GetFileName(j.Source),
                state: State(j, statuses.First(s => s.Fingerprint == j.Fingerprint)))).OrderBy(j => j.detail.StartsWith("上次離開", StringComparison.Ordinal) ? 0 : 1).ToArray();
            var history = new HomeDashboardWindow(rows.Select(j => (j.gesture, j.detail, j.state)).ToArray());
            // Empty selections are ignored, so clearing the list does not try to resume.
            history.Choice.SelectionChanged += async (_, _) => { if (history.Choice.SelectedValue is string selected && !string.IsNullOrEmpty(selected)) await ResumeAsync(selected); };
            ShowStartPage(false);
        }
        catch (Exception error) when (error is OperationCanceledException or WorkerUnavailableException or JsonException
                                       or FileNotFoundException or DirectoryNotFoundException or UnauthorizedAccessException
                                       or InvalidDataException or InvalidOperationException or IOException)
        { await ShowPipelineError(error); }
        finally { busy = false; }
    }

    /// <summary>
    /// Retry covers the failed current page, and analysis starts from page 0.
    /// </summary>
    private Task Retry() => job is null || busy ? Task.CompletedTask : Analyze(AnalysisSelection.Pages(job, AnalysisScope.Failed, current), true);
    private Task Analyze() => job is null || busy ? Task.CompletedTask
        : Analyze(AnalysisSelection.Pages(job, AnalysisScope.Current, 0));

    private async Task ChooseAnalysis()
    {
        if (job is null || busy || windowClosed) return;
        var document = job;
        var settings = document.AnalysisSettings ?? store.LoadSettings();
        busy = true;
        AnalysisPlan? plan;
        try
        {
            Refresh();
            StartupDiagnostics.Stage("重新辨識：建立範圍設定視窗");
            // `analysisOptions` is cleared in finally on every path, and `busy` is released before
            // analysis starts.
            analysisOptions = new AnalysisOptionsWindow(document, current, settings.PageTimeoutSeconds, this, info?.Kind == "text");
            analysisOptions.Activate();
            StartupDiagnostics.Stage("重新辨識：範圍設定視窗已啟動");
            plan = await analysisOptions.Selection;
        }
        finally { analysisOptions = null; busy = false; if (!windowClosed) Refresh(); }
        if (plan is null || windowClosed) { StartupDiagnostics.Stage("重新辨識：取消設定"); return; }
        // If another document loaded while the dialog was open, the chosen pages belong to the old
        // one, so the method stops.
        if (!ReferenceEquals(job, document)) throw new InvalidOperationException("文件已變更，請重新選擇辨識範圍。");
        StartupDiagnostics.Stage("重新辨識：確認範圍，頁數 " + plan.Pages.Length + "，時間上限 " + plan.TimeoutSeconds + " 秒");
        // The chosen timeout is saved with the document before analysis, so a later run uses it.
        document.AnalysisSettings = settings with { PageTimeoutSeconds = plan.TimeoutSeconds };
        store.Save(document);
        await Analyze(plan.Pages, plan.Force, plan.Scope == AnalysisScope.Resume);
    }
}
