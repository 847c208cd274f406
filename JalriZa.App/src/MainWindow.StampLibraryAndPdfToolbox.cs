/*
 * Collects several MainWindow entry points that open auxiliary windows or switch the main content
 * area. The stamp library builds its own window in code, and local closures over shared flags
 * (`ready`, `busy`, `pendingDelete`) keep its buttons, list and store in step until the window
 * closes. The PDF toolbox asks the worker for candidates and output fingerprints, may render
 * recovery views, and lets the user pick a tool. It then either runs a one-shot tool or installs a
 * resident page and waits on a gate that its callbacks complete. The rest opens a folder picker, a
 * presentation reader over a job snapshot, recent-job dashboards, and analysis runs; all of them
 * honour the window-level `busy` flag.
 */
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
    /// <summary>
    /// Opens a separate window and completes only after that window closes. `capture` receives a
    /// name and the id of the entry to overwrite (null for a new entry) and returns the preset to
    /// store; `apply` hands a chosen preset back to the caller. Every handler below shares the
    /// local state declared here.
    /// </summary>
    private async Task ShowStampLibrary(Window parent, Func<string, string, PdfStampPreset> capture, Action<PdfStampPreset> apply)
    {
        // The store wrapper is disposed in the window's Closed handler, so it lives exactly as
        // long as the window.
        var saved = new PdfStampLibraryStore(store);
        var library = PdfStampLibrary.Empty();
        // Stays false until a load finishes; while false every editing button is disabled, and a
        // failed reload leaves it false.
        var ready = false;
        // Holds the id of the entry that has had its first delete click; a second click on the
        // same entry performs the removal.
        string? pendingDelete = null;
        var busy = false;
        // Cancelled when the window closes, so a load or save that finishes afterwards returns
        // before touching the controls.
        var closing = new CancellationTokenSource();
        var window = new Window { Title = "印章收藏 · JalriZa" };
        var message = Copy("", 12);
        message.IsTextSelectionEnabled = true;
        var list = new ListView { SelectionMode = ListViewSelectionMode.Single, MinHeight = 120 };
        // Each row shows the `Text` of a StampLibraryRow, which can span two lines (name, then
        // details).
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
        // Recomputes button enabling from the current flags. While a delete is waiting for
        // confirmation, only `remove` stays usable, so the second click can confirm it. Adding is
        // also blocked once the library holds `PdfStampLibrary.MaximumEntries` entries.
        void State()
        {
            var item = (list.SelectedItem as StampLibraryRow)?.Preset;
            var idle = ready && !busy;
            // Drops a pending delete whose entry is no longer in the library, for example after a
            // reload.
            while (pendingDelete is not null && library.Entries.All(entry => entry.Id != pendingDelete))
                pendingDelete = null;
            var confirming = pendingDelete is not null;
            add.IsEnabled = idle && !confirming && library.Entries.Count < PdfStampLibrary.MaximumEntries;
            replace.IsEnabled = idle && !confirming && item is not null;
            rename.IsEnabled = idle && !confirming && item is not null;
            remove.IsEnabled = idle && item is not null;
            use.IsEnabled = idle && !confirming && item is not null;
        }
        // Rebuilds the row objects and then reselects by preset id, because assigning a new
        // ItemsSource loses the previous selection.
        void Fill()
        {
            var selected = (list.SelectedItem as StampLibraryRow)?.Preset.Id;
            var rows = library.Entries.Select(entry => {
                var pending = entry.Id == pendingDelete;
                // The pending-delete prefix takes precedence over the sensitive-content prefix, so
                // a row shows at most one prefix.
                var secret = OtherWindowPrivacy.SensitiveCount(WorkspaceAiSafety.InspectText(entry.Preset.Content)) > 0;
                var prefix = pending ? "【確認刪除】 " : secret ? "【含個資】 " : "";
                // "0.##" keeps at most two decimals and drops trailing zeros: a size of [120,
                // 40.456] shows as "120 × 40.46 點".
                var placement = $"{entry.Preset.Size[0]:0.##} × {entry.Preset.Size[1]:0.##} 點";
                // Opacity is stored as a fraction and shown in percent, so a stored 0.6 shows as 60%.
                var opacity = Math.Round(entry.Preset.Opacity * 100);
                var line = " · 線條 " + entry.Preset.Width.ToString("0.##");
                return new StampLibraryRow(entry.Preset, prefix + entry.Name + "\n" + placement + " · 不透明度 " + opacity + "%" + line + " · " + entry.Preset.Content);
            }).ToList();
            list.ItemsSource = rows;
            // If the selected entry is gone, FirstOrDefault yields null and the list ends up with
            // no selection.
            if (selected is not null) list.SelectedItem = rows.FirstOrDefault(row => row.Preset.Id == selected);
        }
        // Same check as the loop in State; it runs before a save so a stale confirmation is not
        // carried into it.
        void Normalize() { while (pendingDelete is not null && library.Entries.All(entry => entry.Id != pendingDelete)) pendingDelete = null; }
        // When `loaded` is given (the library returned by a save), the store is not read again.
        // Read exceptions propagate to the caller: the reload handler and Save both catch them.
        async Task LoadAsync(PdfStampLibrary? loaded = null)
        {
            ready = false; pendingDelete = null; message.Text = "讀取收藏中…"; State();
            library = loaded ?? await saved.Load(closing.Token);
            // After the window closes, this returns early; `ready` stays false and no control is
            // updated.
            if (closing.IsCancellationRequested) return;
            Fill(); ready = true; message.Text = library.Recovered ? "收藏檔已損壞，已停止使用並備份為 .bad-（若原檔仍在本機）。請刪除原檔後再新增目前樣式。" : library.Entries.Count + " 個收藏，最多 100 個；仍受繁體中文 2000 字限制。"; State();
        }
        // Runs without being awaited by the button handlers, so every failure is caught here. On
        // success it reloads from the saved result and then replaces the load message with `text`.
        async void Save(PdfStampLibrary result, string text)
        {
            Normalize(); busy = true; State();
            // The `finally` still clears `busy` when the early return is taken after closing.
            try { var next = await saved.Save(result, closing.Token); if (closing.IsCancellationRequested) return; await LoadAsync(next); message.Text = text; message.IsTextSelectionEnabled = false; message.IsTextSelectionEnabled = true; }
            catch (Exception error) { message.Text = "收藏更新失敗；目前清單未改動。" + LocalErrors.Explain(error); }
            finally { busy = false; State(); }
        }
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(Copy("只保存文字、樣式與尺寸，不保存文件位置、評論或作者。收藏名稱與文字可能含個資，留在目前資料範圍內。", 12));
        panel.Children.Add(reload);
        // The name box, the three edit buttons and the message share one scrollable area in the
        // fixed-height row.
        var fields = new StackPanel { Spacing = 8 }; fields.Children.Add(name); fields.Children.Add(add); fields.Children.Add(replace); fields.Children.Add(rename); fields.Children.Add(message);
        var actions = new Grid { ColumnSpacing = 8 };
        var ordered = new[] { remove, use, done }; int column = 0;
        // Each action button gets its own equal star-sized column, left to right in the order
        // remove, use, done.
        foreach (var button in ordered) { actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); Grid.SetColumn(button, column++); actions.Children.Add(button); }
        var root = new Grid { Padding = new Thickness(20), RowSpacing = 12 };
        // Rows: intro and reload on top, the list taking the remaining height, the edit area fixed
        // at 230, and the action buttons at the bottom.
        foreach (var height in new[] { GridLength.Auto, new GridLength(1, GridUnitType.Star), new GridLength(230), GridLength.Auto })
            root.RowDefinitions.Add(new RowDefinition { Height = height });
        // Pairs each element with its index, and that index becomes its grid row.
        foreach (var (child, row) in new FrameworkElement[] { panel, list, WindowLayout.Scroll(fields), actions }.Select((child, row) => (child, row)))
        { Grid.SetRow(child, row); root.Children.Add(child); }
        window.Content = root; WindowLayout.Size(window, parent, 640, 680);
        // Selecting a different row cancels a delete confirmation that was started on another
        // entry.
        list.SelectionChanged += (_, _) => { if (pendingDelete != (list.SelectedItem as StampLibraryRow)?.Preset.Id) pendingDelete = null; State(); };
        reload.Click += async (_, _) => {
            // Prevents overlapping reads. Setting `busy` before the await disables the buttons
            // through State.
            if (busy) return; busy = true; State();
            try { await LoadAsync(); } catch (Exception error) { ready = false; message.Text = "收藏讀取失敗，原檔不會被改動。" + LocalErrors.Explain(error); } finally { busy = false; State(); }
        };
        done.Click += (_, _) => window.Close();
        add.Click += (_, _) => {
            if (busy || !ready) return;
            // Passing a null id makes `capture` produce a new entry, which is then written as one
            // upsert with no removals.
            try { var preset = capture(name.Text, null!); Save(library.Changing([preset], []), "已新增收藏。請先確認下方允許保存文字預覽是否正確和無個資。"); }
            catch (Exception error) { message.Text = LocalErrors.Explain(error); message.IsTextSelectionEnabled = false; message.IsTextSelectionEnabled = true; }
        };
        replace.Click += (_, _) => {
            if (busy || list.SelectedItem is not StampLibraryRow { Preset: var item }) return;
            // The capture gets the selected preset's id, so the change overwrites that entry.
            try { var preset = capture(item.Name, item.Id); Save(library.Changing([preset], []), "已以目前設定取代「" + item.Name + "」。保存範圍請重新檢查。"); }
            catch (Exception error) { message.Text = LocalErrors.Explain(error); }
        };
        // Rename copies the selected preset with `with`, changing only its trimmed name, so
        // content, size, opacity and width are kept.
        rename.Click += (_, _) => { if (busy || list.SelectedItem is not StampLibraryRow { Preset: var item }) return; try { Save(library.Changing([item with { Name = name.Text.Trim() }], []), "已改名為「" + name.Text.Trim() + "」。"); } catch (Exception error) { message.Text = LocalErrors.Explain(error); } };
        remove.Click += (_, _) => {
            if (busy || list.SelectedItem is not StampLibraryRow { Preset: var item }) return;
            // First click: record the id, explain the second step, and refresh the buttons without
            // saving anything.
            if (pendingDelete != item.Id) { pendingDelete = item.Id; message.Text = "正在詢問第二次確認：「" + item.Name + "」。再次按刪除收藏才會保存；按其他按鈕會取消。"; State(); return; }
            // Second click on the same entry: clear the confirmation and save a change that only
            // removes this id.
            pendingDelete = null; Save(library.Changing([], [item.Id]), "已移除收藏；正式文件狀態不受影響。");
        };
        use.Click += (_, _) => {
            var selected = (list.SelectedItem as StampLibraryRow)?.Preset;
            // Nothing is saved; the selected preset is only handed to the caller's `apply`.
            if (!busy && selected is not null) { apply(selected); message.Text = "已套用到分頁固定工具列。請回該分頁插入／放置，並完成個資檢查。"; }
        };
        // Completed by the Closed handler, so the awaiting caller resumes only after the window is
        // gone.
        var done_task = new TaskCompletionSource();
        // Order matters: cancel before dispose, so pending operations see cancellation instead of
        // a disposed store.
        window.Closed += (_, _) => { ready = false; pendingDelete = null; closing.Cancel(); saved.Dispose(); done_task.TrySetResult(); };
        // The first load is started without waiting on it, so the window is shown while the
        // library is being read.
        _ = LoadAsync(); window.Activate();
        await done_task.Task;
    }

    /// <summary>
    /// Returns the confirmed picks, or null when the selection window is closed. It forwards its
    /// arguments in a different order.
    /// </summary>
    private async Task<PdfTablePick[]?> PickPdfTables(Window owner, WorkerClient tableWorker, LocalStore tableStore,
        string source, string fingerprint, PdfTablePick[] seed, CancellationToken token)
    {
        // The tables are picked in the table selection window, which reads the worker's candidates page
        // by page and hands back the confirmed picks, or null when it is closed.
        return await OwnedTablePick(token, tableWorker, source, seed, tableStore, fingerprint, owner);
    }

    /// <summary>
    /// Entry point of the PDF workspace; `initial` is the tool preselected in the selection window.
    /// The method returns only when a one-shot tool finishes or when the resident page's gate
    /// completes. The `finally` always clears `busy` and `failedPage`.
    /// </summary>
    private async Task PdfToolbox(int initial = 0)
    {
        if (busy || job is null) return;
        if (info?.Kind != "pdf") { await ShowInfo("PDF 工作區", "PDF 欄位、重疊檢查與結構核對只適用 PDF。Word / PowerPoint 已準備完整文件時，請使用上方「Word 剪接」或「PowerPoint 剪接」。"); return; }
        // `busy` is set before the first await and is cleared only by the `finally` at the end.
        busy = true; ShowBusy(new WorkerProgress("working", 0, 12, "正在讀取可編輯 PDF 表格…"), false, 1);
        // The operation token is read once, so every request below uses the same cancellation
        // source.
        var token = operation.Token;
        try {
            var result = await worker.Request<PdfToolboxCandidateResult>(new WorkerRequest("pdf-toolbox-candidates", job.Source, 0), token);
            token.ThrowIfCancellationRequested();
            await ShowProgress(1);
            // `outputPair` supplies the output file path, epoch and source fingerprint that the
            // session binding uses further down.
            var outputPair = await PdfOutputEpochGuard.Begin(job, run => worker.Request<JobResult>(
                new WorkerRequest("output-source-fingerprints", job.Source, 0, Job: run), token));
            StartupDiagnostics.Stage("PDF 工作區：目前成果與來源已核對");
            // Default recovery page tokens with no rendered views; they are replaced only when the
            // remote branch below runs.
            string?[] recovery = PdfToolboxPage.RecoveryPageTokens(token: token);
            string? recoveryToken = null;
            // Runs only when remote assistants exist and at least four recovery views are
            // supported. It renders the first four non-removed pages at a 720-pixel maximum edge;
            // with pages 1–6 and page 2 removed, pages 1, 3, 4 and 5 are rendered.
            if (AiRequestScope.HasRemoteAssistants && PdfToolboxPage.RecoveryViewsAvailable >= 4)
            {
                await ShowProgress(4);
                var render = await worker.Request<RenderedPageResult>(new WorkerRequest("render-set", job.Source, 0, Pages: job.Pages.Where(p => !p.Removed).Take(4).Select(p => p.Number).ToArray(), MaxEdge: 720), token);
                string[] files = render.Pages.Select(p => p.File).ToArray(); recoveryToken = PdfToolboxPage.RecoveryToken(render.Fingerprint);
                PdfToolboxPage.SetRecoveryViews(files, recoveryToken); recovery = PdfToolboxPage.RecoveryPageTokens(files, recoveryToken); token.ThrowIfCancellationRequested();
            }
            await ReclaimMemory(); StartupDiagnostics.Stage("PDF 工作區：縮圖作業已回收記憶體");
            // Ties the page session to this source and to the output snapshot taken above.
            PdfToolboxPage.SessionBinding = new PdfToolboxPage.WorkSessionBinding(job.Source, job.Fingerprint,
                outputPair.FilePath, outputPair.OutputEpoch, outputPair.SourceFingerprint);
            var pickWindow = new SelectionWindow(info, initial);
            // A null result means the selection window was closed, which leaves the workspace
            // without changes.
            var pick = await pickWindow.Result;
            if (pick is null) return;
            // Tool indices: 3 fills forms, 2 only shows a notice, 5 compares identity, 4 rebuilds
            // the review view and continues, and the other indices go straight to the resident
            // page.
            if (pick.ToolIndex == 3)
            {
                // Form filling runs through the form tool: it reads the fields, takes the values and
                // writes the filled copy.
                await FormFields();
                return;
            }
            if (pick.ToolIndex == 1 && info?.Kind != "pdf")
            { await ShowInfo("重疊檢查", "重疊範圍只屬於 PDF。Word 與 PowerPoint 不能按 PDF 版型剪貼。"); return; }
            if (pick.ToolIndex == 2)
            { await ShowInfo("結構核對", "PDF 結構核對只適用 PDF。Word / PowerPoint 已準備完整文件時，請使用上方「Word 剪接」或「PowerPoint 剪接」。"); return; }
            if (pick.ToolIndex == 5)
            {
                status.Text = "正在核對相同的文字座標、字形選擇器與表格列清單…";
                // Both sides of the comparison use the same source. The engine callback requests
                // the identity certificate, and the context callback chooses the left or right
                // command from its `left` flag.
                var identity = await ComparisonPipeline.Run(job.Source, job.Source, async (engine, inputs, cancellation) =>
                {
                    return await engine.Request<PdfIdentityCertificate>(new WorkerRequest("compare-identity-context", job.Source, 0,
                        ComparisonInputs: inputs), cancellation);
                }, (page, region, file, left, right) => worker.Request<TextCoordinateContext>(new WorkerRequest(
                    left ? "compare-text-context-left" : "compare-text-context-right", job.Source, page,
                    MaxEdge: 1300), operation.Token), operation.Token);
                // The record title depends on `SourceSegmentsIdentical`; the detail depends on
                // `Equal`, and then on `LocalOnly`.
                await job.Record(identity.SourceSegmentsIdentical ? "PDF 結構核對與位置證明" : "PDF 結構差異檢查", identity.Equal ? (identity.LocalOnly ? "兩份來源已在本機核對同一段文字座標" : "兩邊均為修復後 PDF") : "比較結果已以保守結果保存",
                    identity.Summary, [], job.Source, operation.Token);
                var toolbox = await AiAssistant.Open(AiAssistantKind.ReflowLayout);
                var pdfAssistant = toolbox.Reflow;
                // A null advice is recorded as skipped, with a fallback explanation.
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
                // Revision 0 uses the already loaded `info`; later revisions ask the worker for
                // info on the last output, or on the source when there is none.
                try { var current = job.Revision == 0 ? info : (await worker.Request<JobResult>(new WorkerRequest("info", job.LastOutput ?? job.Source, 0), token)).Info; if (current is null) throw new InvalidOperationException("目前檢查對象已不存在。"); fingerprint = await LocalStore.Fingerprint(current.FilePath, token); }
                catch { await ShowInfo("企鵝助手區", "目前檢查對象已不存在。"); return; }
                var changes = await worker.Request<OoxmlChangeSummaryResult>(new WorkerRequest("ooxml-change-summary", job.Source, 0, Job: job), token);
                token.ThrowIfCancellationRequested();
                string outputFingerprint = (await worker.Request<JobResult>(new WorkerRequest("output-source-fingerprints", job.Source, 0), token)).OutputFingerprint;
                var completedResult = await worker.Request<JobResult>(new WorkerRequest("progress-load", job.Source, 0, Job: job), token);
                var completedProgress = completedResult.CompletedProgress;
                token.ThrowIfCancellationRequested();
                await RebindPdfOutputContinuationAfterCompletedRebuild(job, preserveOutput: true);
                var editedCurrent = info.FilePath;
                var completedCurrent = completedResult.Info.FilePath;
                // When the rebuild succeeds, control falls through to the shared code that builds
                // the resident page.
                var review = await RestoreOfficePageView.RebuildAndOpen(job, editedCurrent, this, operation, worker.Request<JobResult>, true, false, true);
                if (review is null)
                {
                    await ShowInfo("核對已改變", "PDF 審查視圖與目前待核對成果未能同時建立，因此缺少可核對成果不會開啟；請重新按「開始核對」。");
                    return;
                }
            }
            // The workspace scope and its assistant, replaced as tools open and close.
            var work = WorkScope();
            PdfToolbox? assistant = null;
            // `fillForm` loads the form state only as a request and always returns an empty
            // string.
            var page = new PdfToolboxPage(job, info, pick, recovery: recovery, initialRecovery: recoveryToken,
                restore: async () => worker.Request<JobResult>(new WorkerRequest("pdf-output-session", job.Source, 0, Job: job), token),
                fillForm: async () => { _ = await worker.Request<PdfFormState>(new WorkerRequest("pdf-form-load", job.Source, 0, Job: job), token); return string.Empty; });
            // The previous assistant is null here. For tool 0, an outcome that is cleanup only
            // ends the method before the page is installed.
            var assistantOutcome = await ReplaceAssistant(null, AssistantKind(pick.ToolIndex), page, false); assistant = assistantOutcome.Assistant;
            if (pick.ToolIndex == 0 && assistantOutcome.CleanupOnly) return;
            RemoveWorkspacePage();
            page.NativeLeftTableOpening += async (_, _) => await WhenInactive();
            // Each table pick fingerprints the source again and seeds the picker with the single
            // requested purpose.
            page.NativeLeftTablePicker = async (purpose) => await PickPdfTables(StartWindow ?? this, worker, store, job.Source, await LocalStore.Fingerprint(job.Source, token), [purpose], token);
            // The start window is activated on its dispatcher before the picker opens, so the
            // dialog has a foreground owner.
            page.PickCaptureFolder = async () => { await Dispatch(() => StartWindow!.Activate()); return await PickCaptureFolder(); };
            page.CaptureFolderOwner = () => StartWindow ?? this;
            page.Rail.VerticalScrollMode = ScrollMode.Auto;
            page.Rail.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            Grid.SetColumn(page.Rail, 0);
            page.PageViewer.Padding = new Thickness(16);
            // Static hooks that other code uses to reach the active page and its viewer.
            PdfToolboxPage.Surface = page.PageViewer; PdfToolboxPage.Page = page;
            var toolboxStage = ContentArea.Children[0] as Grid;
            StartupDiagnostics.Stage("PDF 工作區：已建立常駐階段容器");
            // A resident presentation in the second child of the stage must agree to retire;
            // otherwise the throw is reported by the outer catch and the new page is not
            // installed.
            if (toolboxStage?.Children.Count >= 2 && toolboxStage.Children[1] is Grid resident)
            {
                if (!TryRetireResidentPresentation(resident))
                    throw new InvalidOperationException("目前功能仍在處理中，已暫緩進入新功能；結果或取消/恢復狀態沒有被來源較新的功能改寫。");
                if (resident.Parent is Microsoft.UI.Xaml.Controls.Panel residentParent) residentParent.Children.Remove(resident);
                toolboxStage.Children[1] = new Grid();
            }
            // Kept collapsed until the column widths are switched further down, and then made
            // visible.
            var surface = new Grid { Visibility = Visibility.Collapsed };
            foreach (var child in new UIElement[] { page }) surface.Children.Add(child);
            Grid.SetColumn(surface, 1); toolboxStage?.Children.Add(surface);
            // The method's final await waits on this gate. Several callbacks complete it, and
            // TrySetResult makes repeated closes harmless.
            var gate = new TaskCompletionSource();
            WorkSessionGate.GateClosing += Close;
            void Close(object? _) => gate.TrySetResult();
            ResidentPresentationClosing = (Func<Task> close) => page.UnloadAsync(close);
            StartupDiagnostics.Stage("PDF 工作區：核心頁面已建立，導覽列與返回按鈕已啟用；次要資訊與外殼配色稍後顯示");
            // Runs the action only while the work scope is still active.
            void Invoke(Action action, DispatcherQueuePriority priority) { if (WorkSessionGate.IsScopeActive(work)) action(); }
            // Checks the scope, then posts the mutation to the start window's dispatcher through
            // MutateOutsideLayout.
            void Queue(Action action, DispatcherQueuePriority priority = DispatcherQueuePriority.Normal) { Invoke(() => MutateOutsideLayout(action, StartWindow!.DispatcherQueue, priority), priority); }
            await Dispatch(RefreshNavigationBrushes);
            StartupDiagnostics.Stage("PDF 工作區：返回按鈕已由安全的分派佇列重新驗證");
            ToolboxCatalog.SupportCodeContext = new ToolboxSupportContext(page.Work.Id, page.Work.NavigationToken, null);
            ToolboxCatalog.SupportCodeWork = (work, request) => worker.Request<string>(new(request.Protocol, job.Source, 0, Job: job), token);
            // Acts only when limited to unmodified state and the worker has no active request.
            // `previewed` defaults to true, and the resident slot is cleared unless the page is
            // restoring output.
            page.BackToStart = (onlyUnmodified, previewed) =>
            {
                if (!onlyUnmodified || worker.HasActiveRequest) return;
                previewed ??= true;
                Invoke(() => {
                    var overlay = ContentArea.Children[0] as Grid;
                    if (overlay?.Children.Count >= 2 && PdfToolboxPage.Mode != ToolboxPageMode.RestoringOutput) overlay.Children[1] = new Grid();
                    if (!isStartPage) ShowStartPage(false, preview: previewed);
                }, DispatcherQueuePriority.Normal);
            };
            page.NavigationRequested = () => ToolNavigation.BackEnabled;
            // Asks before discarding; the default button keeps the current view, and only the
            // primary button completes the gate.
            void SessionRequest(string message) => _ = StartWindow!.DispatcherQueue.TryEnqueue(async () => {
                var dialog = new ContentDialog { Title = "返回已知操作結果？", PrimaryButtonText = "返回並丟棄下列" + message + "結果",
                    CloseButtonText = "留在目前視圖", DefaultButton = ContentDialogButton.Close, XamlRoot = SettingsRoot.XamlRoot,
                    Content = Copy("返回不合併分支，也不保存列出的人工操作。")
                };
                if (await dialog.ShowAsync() == ContentDialogResult.Primary) Close(null);
            });
            page.TaskClosed = () => Queue(() => Close(null));
            // Ignores closures of an earlier scope: only a token equal to the scope's
            // ClosedByScope (or the operation token when there is no scope) replaces the
            // assistant.
            page.AssistantClosed = (closedToken, cleanupOnly) => Queue(async () => {
                if (closedToken != (work?.ClosedByScope ?? operation.Token)) return;
                var outcome = await ReplaceAssistant(assistant, null, null, false);
                assistant = outcome.Assistant;
                if (outcome.CleanupOnly) Close(null);
            });
            // When the scope ends, the gate is closed through the dispatcher as well.
            if (work is not null)
                work.ClosedByScope.Register(() => Queue(() => Close(null)));
            PdfToolboxPage.BindToolboxClosing(work, () => Queue(() => Close(null), DispatcherQueuePriority.High));
            page.ProgressRequired = () => busy = true;
            page.SessionRequest = SessionRequest;
            // Hides the file preview column and gives the whole width to the workspace surface.
            preview.Visibility = Visibility.Collapsed;
            remove.Visibility = Visibility.Collapsed;
            ContentArea.ColumnDefinitions[0].Width = new GridLength(0);
            ContentArea.ColumnDefinitions[1].Width = new GridLength(1, GridUnitType.Star);
            surface.Visibility = Visibility.Visible;
            StartupDiagnostics.Stage("PDF 工作區：核心視圖已置於主視窗");
            PdfToolboxPage.HideShellToolsChanged = page.ShowShellToolsChanged;
            await page.ShowShellToolsChanged(page.HideShellTools);
            // Loading is started without waiting, so the activation steps below proceed at once.
            _ = page.Load(page.Token);
            StartupDiagnostics.Stage("PDF 工具柱與工具內容已顯示，工具只會在使用者按下開始後讀取 PDF");
            await Dispatch(page.Refresh);
            StartupDiagnostics.Stage("PDF 工作區：動態標記、低發光與中繼資料提示已套用");
            page.ActivateSafely();
            StartupDiagnostics.Stage("PDF 工作區：返回入口已完成由上而下的安全啟動方式");
            _ = Dispatch(() => page.RecoverActiveToolAccent());
            // Blocks here until a callback completes the gate, so the `finally` runs only when the
            // workspace ends.
            await gate.Task;
        } catch (WorkflowNavigationException) { return; } catch (Exception error) { await ShowPipelineError(error); } finally { busy = false; failedPage = null; if (!PdfToolboxPage.ScopeEnded) ShowFile(); }
    }

    /// <summary>
    /// Returns the chosen folder path, or null when there is no window handle, the user cancels, or
    /// the picker throws.
    /// </summary>
    private async Task<string?> PickCaptureFolder(string prompt = "儲存拍攝原文到此資料夾")
    {
        var initializedHandle = WindowNative.GetWindowHandle(StartWindow ?? this);
        // Converts the handle to `nint` through `long` in an unchecked context.
        static nint AsHWnd(IntPtr handle) => unchecked((nint)(long)handle);
        StartupDiagnostics.Write("自選儲存資料夾：窗口句柄 " + (initializedHandle != IntPtr.Zero ? "已視為應用程式視窗" : "無法使用"));
        if (initializedHandle == IntPtr.Zero) return null;
        // Brings the owner window to the front; the return value is ignored.
        _ = SetForegroundWindow(AsHWnd(initializedHandle));
        var folder = new FolderPicker { CommitButtonText = prompt ?? "儲存拍攝原文到此資料夾" };
        // A FolderPicker needs at least one entry in FileTypeFilter, or opening it fails.
        folder.FileTypeFilter.Add("*");
        // Desktop WinUI pickers must be associated with an owner window handle before they are
        // shown.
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

    /// <summary>
    /// Source-generated P/Invoke; the Win32 BOOL result is marshalled to `bool`.
    /// </summary>
    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool SetForegroundWindow(nint window);

    /// <summary>
    /// Opens a new reader after closing any previous one. The reader works on a JSON round-trip
    /// copy of the job, so later edits to `job` do not change what it shows.
    /// </summary>
    private Task ShowPresentationReading()
    {
        if (busy || job is null) return Task.CompletedTask;
        // Plain text can be read only when it belongs to an Office document.
        if (info?.Kind == "text" && !IsOffice) throw new InvalidOperationException("請先準備完整 Office 預覽；一般文字可使用文字重排閱讀。");
        presentationReading?.Close();
        var snapshot = Json.Decode<Job>(Json.Encode(job))!;
        if (IsOffice)
        {
            // Office reading needs the original package to be loaded. Page lists are zero-based
            // ranges, and the masked list is empty while there is no output package.
            var original = officeOriginal ?? throw new InvalidOperationException("請等待完整文件版面載入後再開啟簡報閱讀。");
            var output = officeOutput;
            presentationReading = new(this, Path.GetFileName(snapshot.Source), "依排版頁面顯示；附屬與隱藏文字請回工作區檢查",
                Enumerable.Range(0, original.Pages).ToArray(), output is null ? Array.Empty<int>() : Enumerable.Range(0, output.Pages).ToArray(),
                officePage, officeDisplay.SelectedIndex == 1, async (page, masked, token) =>
                {
                    var package = masked ? output : original;
                    if (package is null) throw new InvalidOperationException("尚無遮蔽預覽。");
                    return await worker.Request<Raster>(new WorkerRequest("render", package.Path, page, MaxEdge: 2400), token);
                });
        }
        else
        {
            // Only kept pages are listed. The masked view is offered only when at least one page
            // has been analyzed.
            var originalPages = snapshot.Pages.Where(p => !p.Removed).Select(p => p.Number).ToArray();
            presentationReading = new(this, Path.GetFileName(snapshot.Source),
                "已略過 " + snapshot.Pages.Count(p => p.Removed) + " 個移除頁；頁碼為保留頁序號", originalPages,
                snapshot.Pages.Any(p => p.Analyzed) ? originalPages : Array.Empty<int>(), current, snapshot.Pages.Any(p => p.Analyzed), async (page, masked, token) =>
                {
                    // Every render first checks that the source still matches the snapshot
                    // fingerprint.
                    if (await LocalStore.Fingerprint(snapshot.Source, token) != snapshot.Fingerprint)
                        throw new InvalidDataException("原件已變更，請離開並重新開啟文件。");
                    // Masked pages use "preview-image" with the snapshot job; unmasked pages are
                    // plain renders.
                    return await worker.Request<Raster>(new WorkerRequest(masked ? "preview-image" : "render",
                        snapshot.Source, page, MaxEdge: 2400, Job: masked ? snapshot : null), token);
                });
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Builds a dashboard of up to eight recent jobs. Before opening it, this closes the worker and
    /// forces garbage collection.
    /// </summary>
    private async Task ProjectDashboard()
    {
        if (busy) return;
        busy = true; ShowStartPage(false);
        try
        {
            // Sorting comes before filtering, so the result is the eight most recent jobs whose
            // source file still exists.
            var recent = store.History().OrderByDescending(j => j.UpdatedAt).Where(j => File.Exists(j.Source)).Take(8).ToArray();
            var statuses = await ReadHandoffStatuses(recent, operation.Token);
            // Two collection passes with pending finalizers run between them.
            worker.Close(); GC.Collect(); GC.WaitForPendingFinalizers(); GC.Collect();
            // A job opens from its recovery path only when it has one and its status says it is
            // recoverable. Recovery rows are ordered first, and OrderBy is stable, so recency is
            // kept inside each group. `First` throws InvalidOperationException when no status
            // matches a fingerprint; that type is in the catch filter.
            var entries = recent.Select(j => (gesture: j.RestoreRecovery is not null && statuses.First(s => s.Fingerprint == j.Fingerprint).Recoverable ? j.RestoreRecovery : j.Source,
                detail: j.RestoreRecovery is not null && statuses.First(s => s.Fingerprint == j.Fingerprint).Recoverable ? "上次離開時的暫存分支" : Path.GetFileName(j.Source),
                state: State(j, statuses.First(s => s.Fingerprint == j.Fingerprint)))).OrderBy(j => j.detail.StartsWith("上次離開", StringComparison.Ordinal) ? 0 : 1).ToArray();
            var dash = new HomeDashboardWindow(entries.Select(e => (e.gesture, e.detail, e.state)).ToArray());
            // Choosing a row resumes from that row's path.
            dash.Choice.SelectionChanged += async (_, _) => { if (dash.Choice.SelectedValue is string value && !string.IsNullOrEmpty(value)) await ResumeAsync(value); };
            ShowStartPage(false);
        }
        catch (Exception error) when (error is OperationCanceledException or WorkflowNavigationException or WorkerUnavailableException
                                       or FileNotFoundException or DirectoryNotFoundException or UnauthorizedAccessException
                                       or InvalidOperationException or IOException or InvalidDataException
                                       or JsonException or ArgumentException or NotSupportedException)
        { await ShowPipelineError(error); }
        finally { busy = false; }
    }

    /// <summary>
    /// Requests handoff status for each distinct fingerprint (compared ordinally) in one call, with
    /// an empty source.
    /// </summary>
    private Task<AgentHandoffStatusItem[]> ReadHandoffStatuses(IEnumerable<Job> jobs, CancellationToken token)
        => worker.Request<AgentHandoffStatusItem[]>(new("agent-handoff-statuses", "", 0,
            Sources: jobs.Select(j => j.Fingerprint).Distinct(StringComparer.Ordinal).ToArray()), token);

    /// <summary>
    /// Precedence: pending issues, then pending identities, then human review, then export state.
    /// For example, zero issues, two pending identities and a current export give the "人物待指定"
    /// state.
    /// </summary>
    private static string State(Job j, AgentHandoffStatusItem? status)
    {
        if (status is null) return "正在核對交付狀態…";
        var summary = status.Summary;
        if (summary is null) return "文件或貼入頁需重新檢查";
        return summary.PendingIssues > 0 ? "有待確認範圍" : summary.PendingIdentities > 0 ? "人物待指定"
            : summary.RequiresHumanReview ? "待人工檢查" : status.CurrentExport ? "已另存去識別化副本" : "待另存最新副本";
    }

    /// <summary>
    /// Same listing as ProjectDashboard, but it shows a busy indicator, leaves the worker open, and
    /// catches a narrower set of exceptions.
    /// </summary>
    private async Task HistoryDashboard()
    {
        if (busy) return;
        busy = true; ShowBusy(new WorkerProgress("working", 4, 6, "正在讀取最近文件…"), false);
        try
        {
            var recent = store.History().OrderByDescending(j => j.UpdatedAt).Where(j => File.Exists(j.Source)).Take(8).ToArray();
            var statuses = await ReadHandoffStatuses(recent, operation.Token);
            // This local function hides the static State and expects a non-null status.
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
    /// Retry covers the failed current page, and analysis covers the pages not yet done.
    /// </summary>
    private Task Retry() => job is null || busy ? Task.CompletedTask : Analyze(AnalysisSelection.Pages(job, AnalysisScope.Failed, current), true);
    /// <summary>
    /// Analyzes from where earlier analysis stopped.
    /// </summary>
    private Task Analyze() => job is null || busy ? Task.CompletedTask
        : Analyze(AnalysisSelection.Pages(job, AnalysisScope.Resume));

    /// <summary>
    /// Lets the user choose pages and a time limit, then runs analysis on the same document object.
    /// </summary>
    private async Task ChooseAnalysis()
    {
        if (job is null || busy || windowClosed) return;
        var document = job;
        // Job-specific settings take precedence over the stored defaults.
        var settings = document.AnalysisSettings ?? store.LoadSettings();
        busy = true;
        AnalysisPlan? plan;
        try
        {
            Refresh();
            StartupDiagnostics.Stage("重新辨識：建立範圍設定視窗");
            analysisOptions = new AnalysisOptionsWindow(document, current, settings.PageTimeoutSeconds, this, info?.Kind == "text");
            analysisOptions.Activate();
            StartupDiagnostics.Stage("重新辨識：範圍設定視窗已啟動");
            plan = await analysisOptions.Selection;
        }
        finally { analysisOptions = null; busy = false; if (!windowClosed) Refresh(); }
        // Closing the options window, or closing the main window, ends the run without saving
        // anything.
        if (plan is null || windowClosed) { StartupDiagnostics.Stage("重新辨識：取消設定"); return; }
        // The job may have been replaced while the dialog was open; the plan applies only to the
        // original document.
        if (!ReferenceEquals(job, document)) throw new InvalidOperationException("文件已變更，請重新選擇辨識範圍。");
        StartupDiagnostics.Stage("重新辨識：確認範圍，頁數 " + plan.Pages.Length + "，時間上限 " + plan.TimeoutSeconds + " 秒");
        // The chosen time limit is stored with the document and saved before analysis starts.
        document.AnalysisSettings = settings with { PageTimeoutSeconds = plan.TimeoutSeconds };
        store.Save(document);
        await Analyze(plan.Pages, plan.Force, plan.Scope == AnalysisScope.Resume);
    }
}
