/*
 * Builds the main window's menu bar and implements the commands behind it. These include the
 * installer handoff for updates, small input and file-picker dialogs, and collision-free output
 * paths. A settings dialog and per-document output mode, restart, AI bundle and PDF split commands
 * are also here. Every menu entry is a Func<Task> routed through Run. Long jobs go through
 * RunOperation, which sets the shared busy flag, owns the processing cancellation source and
 * scopes store access to one document. InstallUpdate also takes busy, and checks windowClosed at
 * each step, so an update cannot start during another job or after closing.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using JalriZa.Core;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Storage.Pickers;
using WinRT.Interop;
using UiImage = Microsoft.UI.Xaml.Controls.Image;

namespace JalriZa.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Passes three callbacks to InstallerHandoff.Run: preparing the installer through the service,
    /// launching it, and closing the update window and then this window. The order in which they
    /// run is decided by InstallerHandoff.
    /// </summary>
    private async Task InstallUpdate(UpdateService service, string path, UpdateRelease release, CancellationToken token)
    {
        // This check runs before busy is set and before the try, so a refusal leaves the flag
        // untouched and skips the finally block.
        if (busy || windowClosed) throw new InvalidOperationException("請先完成或停止目前工作，再安裝更新；下載檔已保留。");
        // Setting busy here makes RunOperation return early while the handoff is in progress. The
        // finally block always clears it.
        busy = true;
        try
        {
            // Redraws the window so controls reflect the busy state before the long await.
            Refresh();
            await InstallerHandoff.Run(
                async () => await service.OpenInstaller(path, release, token),
                () =>
                {
                    // A close request made after the prepared-file step must not
                    // start the setup. Once this final check succeeds the
                    // installer owns replacing this process.
                    if (windowClosed) throw new OperationCanceledException();
                    // Cancelling the update token also stops the launch at this last point, not
                    // only during preparation.
                    token.ThrowIfCancellationRequested();
                    // Shell execution lets Windows start the setup file by its path. The working
                    // directory is the folder the installer was downloaded to.
                    var startInfo = new ProcessStartInfo(path) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(path)! };
                    // Passes this process id so the installer can wait for JalriZa to exit
                    // before replacing its files.
                    startInfo.ArgumentList.Add("/WAITPID=" + Environment.ProcessId);
                    // Publish the pending marker immediately before the
                    // installer starts. It is not proof that setup succeeded:
                    // starting the executable only began the user-confirmed
                    // handoff, and JalriZa must remain open if launching fails.
                    InstallationStatus.MarkPending(release.Version);
                    // With shell execution, Process.Start may return null; that case becomes an
                    // IOException so the launch is treated as failed. The using statement only
                    // releases the Process handle; the installer keeps running.
                    using var _ = Process.Start(startInfo) ?? throw new IOException("無法啟動安裝程式；目前版本保持開啟，可選擇顯示安裝檔後重試。");
                    // Recorded only after Process.Start returned a process, so the diagnostic
                    // stage means the launch itself went through.
                    StartupDiagnostics.Stage("已啟動使用者確認的更新安裝程式");
                },
                () => { updateWindow?.Close(); Close(); });
        }
        finally { busy = false; if (!windowClosed) Refresh(); }
    }

    /// <summary>
    /// Keeps at most one update window. A second call only activates the existing one. The
    /// completed task matches the Func&lt;Task&gt; signature that menu entries need.
    /// </summary>
    private Task ShowUpdates()
    {
        if (updateWindow is null)
        {
            // Keep the update window independent of its parent so it can be
            // closed and opened again on its own.
            updateWindow = new UpdateWindow(store, this, InstallUpdate);
            // Clearing the field when the window closes lets the next call build a fresh window
            // instead of activating a closed one.
            updateWindow.Closed += (_, _) => updateWindow = null;
        }
        updateWindow.Activate();
        return Task.CompletedTask;
    }
    /// <summary>
    /// The local helper D creates a top-level item, fills it and adds it to the bar right away.
    /// Menus therefore appear in the order of the D calls: file, case, edit, settings and help.
    /// </summary>
    private MenuBar BuildMenu() {
        var menu = new MenuBar();
        MenuBarItem D(string title, params (string Text, Func<Task> Click)[] items) {
            var root = new MenuBarItem { Title = title };
            foreach (var item in items) {
                var menuItem = new MenuFlyoutItem { Text = item.Text };
                // foreach gives each iteration its own item variable, so every click runs its own
                // delegate through Run.
                menuItem.Click += async (_, _) => await Run(item.Click);
                root.Items.Add(menuItem);
            }
            menu.Items.Add(root);
            return root;
        }
        // Entries that wrap synchronous calls in a lambda returning Task.CompletedTask do so only
        // to fit the Func<Task> shape D requires.
        var file = D("文件",
            ("Office 轉成 PDF 繼續遮蔽…", ImportOfficePdf),
            ("找回 Office 工作副本…", RelocateOfficePdf),
            ("Office 原件與工作副本…", ShowOfficeOrigins),
            ("編輯 PDF 文字與圖片…", ShowPdfContent),
            ("PDF 批註／便箋／手寫…", ShowPdfMarkup),
            ("註釋總覽…", ShowPdfAnnotations),
            ("比較文件版本…", ShowPdfComparison), ("萃取表格…", ShowTableExtraction), ("固定 PDF 表單與批註…", Flatten), ("另存受保護 PDF…", ProtectPdf), ("送簽與回件…", ShowSigningRequests), ("加入簽名圖樣…", SignPdf), ("設計 PDF 表單…", DesignPdfForm), ("設計 PDF 單選群組…", DesignPdfRadioGroup), ("填寫 PDF 表單…", FormFields), ("卷證目錄…", EditOutline), ("搜尋文件文字…", SearchDocument), ("本機校稿與翻譯…", async () => await ShowRevisionAsync()), ("文字重排閱讀…", ReflowFile), ("全螢幕／簡報閱讀…", ShowPresentationReading),
            ("本機摘要與用語檢查…", ShowDocumentReadingAsync),
            ("處理歷程", History),
            ("匯出歸檔…", ShowExportArchive),
            ("另存待檢查草稿 PDF", Draft), ("查看上次輸出", () => { OpenPrevious(ExportKind.Normal); return Task.CompletedTask; }), ("查看待檢查草稿", () => { OpenPrevious(ExportKind.Draft); return Task.CompletedTask; }), ("匯出 Markdown", () => { OpenPrevious(ExportKind.Markdown); return Task.CompletedTask; }), ("拆分／合併 PDF…", Split), ("圖片合成 PDF…", () => Tools(4)),
            ("返回拆分前的工作…", ShowWorkspaceOrigins),
            ("排列／旋轉頁面…", ArrangePages), ("另存可搜尋 PDF…", ShowSearchablePdf), ("另存卷證編號副本…", SaveBatesCopy), ("頁首、頁尾與浮水印…", EditHeaderFooter), ("壓縮遮蔽 PDF…", ExportCompressedAsync), ("原始 PDF 轉 Markdown…", () => Tools(2)), ("文字 PDF 轉文字後編碼…", () => Tools(3)), ("還原文件", Restore), ("重新開始這份文件", Restart));
        // Built outside D because it calls Open with no arguments, which is not a method group of
        // the required shape.
        var addFile = new MenuFlyoutItem { Text = "加入檔案到佇列…" };
        addFile.Click += async (_, _) => await Run(() => Open());
        // Inserting at index 0 puts this entry above every item D already added to the file menu.
        file.Items.Insert(0, addFile);
        D("案件",
            ("轉換清單", ChooseReview), ("案件與跨文件對應", ProjectManager),
            ("輸出方式：編碼／永久遮蔽", Reversible), ("匯出 AI 資料夾", Bundle));
        D("編輯",
            ("一次檢查 10 頁", Multi),
            ("修正整份零碎補標", DocumentOcrCleanup),
            ("修正本頁零碎補標", CurrentPageOcrCleanup),
            ("全文件啟用已偵測遮蔽", EnableAll),
            ("全部待確認範圍加黑框", RedactAllIssues),
            ("貼上文字補標", ManualText), ("同原文批次遮蔽／取消", BulkText),
            ("復原", Undo), ("重做", Redo));
        D("設定與說明",
            ("檢查中斷工作…", ShowInitializationRecovery),
            ("準備完整 Office 預覽", ShowOfficeSetup),
            ("檢查新版", ShowUpdates),
            ("設定", Settings), ("本文件的公開機構保留名單", EditPublicOrganizations),
            ("安裝 Microsoft 運算元件", () => { Process.Start(new ProcessStartInfo(RuntimeRequirements.DownloadUrl) { UseShellExecute = true }); return Task.CompletedTask; }),
            ("試用與註冊", License), ("問題回報", Report), ("關於 JalriZa", About));
        return menu;
    }
    /// <summary>
    /// Returns the trimmed text when the primary button is pressed, or null on cancel. An empty box
    /// confirmed with OK yields an empty string, not null, so callers must handle both.
    /// </summary>
    private async Task<string?> Input(string title, string label, string initial = "") {
        var box = new TextBox { Header = label, Text = initial };
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(box);
        // A ContentDialog in WinUI 3 needs a XamlRoot to know which window to show over; it uses
        // this window's content.
        var dialog = new ContentDialog { Title = title, Content = panel, PrimaryButtonText = "確定", CloseButtonText = "取消", XamlRoot = Content.XamlRoot };
        return await dialog.ShowAsync() == ContentDialogResult.Primary ? box.Text.Trim() : null;
    }
    private async Task<string?> Choose(string[] types) {
        var picker = new FileOpenPicker();
        // In a desktop WinUI 3 app the picker must be tied to a window handle before it is shown.
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
        foreach (var type in types) picker.FileTypeFilter.Add(type);
        // Returns null when the user dismisses the picker without choosing a file.
        return (await picker.PickSingleFileAsync())?.Path;
    }
    /// <summary>
    /// Uses the configured output folder, or else the source file's folder, and creates it if
    /// needed. For source report.pdf with suffix "_還原" and extension ".pdf", it tries
    /// report_還原.pdf, then report_還原_2.pdf, then report_還原_3.pdf, and returns the first that does
    /// not exist.
    /// </summary>
    private string NewPath(string source, string suffix, string? extension = null) {
        string directory = store.LoadSettings().OutputDirectory ?? Path.GetDirectoryName(source)!;
        Directory.CreateDirectory(directory);
        string baseName = Path.GetFileNameWithoutExtension(source) + suffix;
        // A null extension keeps the source file's own extension.
        extension ??= Path.GetExtension(source);
        for (int counter = 1; ; counter++) {
            string candidate = Path.Combine(directory, baseName + (counter == 1 ? "" : "_" + counter) + extension);
            if (!File.Exists(candidate)) return candidate;
        }
    }
    /// <summary>
    /// Unlike InstallUpdate, a busy window makes this return silently. That happens before the try,
    /// so the finally block does not run. A new cancellation source is created per operation; its
    /// token reaches both the worker and RecordExport.
    /// </summary>
    private async Task RunOperation(WorkerRequest request, bool record = false) {
        if (busy) return;
        busy = true; processing = new(); Refresh();
        var watch = Stopwatch.StartNew();
        try {
            status.Text = "處理中；文件內容僅留在本機…";
            progress.IsIndeterminate = true;
            // Scope every Store access in the worker to the current document
            // so out-of-order UI events cannot touch another document's table,
            // file, or history.
            Job? workerJob = request.Job ?? (record ? job : null);
            using var workerWork = workerJob is null
                ? null
                : store.BeginWork(workerJob.Fingerprint);
            // RequireCurrent runs on the scoped store before the worker request is sent.
            workerWork?.Store.RequireCurrent(workerJob!);
            var result = await worker.Request<ExportReply>(request, processing.Token);
            var archive = result.Archive;
            // When record is true and job is set, workerJob is also set, so workerWork exists and
            // its lease can be passed on. The recorded archive replaces the worker's.
            if (record && job is not null)
                archive = await workflow.RecordExport(job, result.Path, processing.Token, workerWork!.Lease, result.Proof);
            Reveal(result.Path);
            foreach (var extra in result.ExtraPaths ?? Array.Empty<string>()) Reveal(extra);
            // Uses the worker's archive list when present, otherwise the single archive, otherwise
            // none. Null warnings are dropped and duplicates merged, so two archives both warning
            // "X" give just "X".
            var warnings = string.Join(" · ", (result.Archives ?? (archive is null ? Array.Empty<ExportArchiveCompletion>() : new[] { archive })).Select(a => a.Warning).Where(w => w is not null).Distinct());
            // Merge and split outputs are labelled as unredacted originals, and restore outputs as
            // containing personal data. A split taking 2.34 seconds reads "原文 PDF（未遮蔽） · 已完成 · 2.3
            // 秒 · " followed by the path.
            status.Text = (request.Operation is "merge" or "split" or "split-pair" ? "原文 PDF（未遮蔽） · " : "") + (request.Operation is "restore" or "restore-project" or "recovery-restore" ? "已還原含個資，請在本機核對。 · " : "") + $"已完成 · {watch.Elapsed.TotalSeconds:F1} 秒 · {result.Path}" + (warnings.Length > 0 ? " · " + warnings : "");
        } finally {
            progress.IsIndeterminate = false; busy = false;
            // The source is disposed and cleared even on failure, so no stale token survives into
            // the next operation.
            processing.Dispose();
            processing = null;
            Refresh();
        }
    }
    /// <summary>
    /// Does nothing without an open document, and never records the export.
    /// </summary>
    private Task OutputOperation(string op) =>
        job is null ? Task.CompletedTask : RunOperation(new(op, job.Source, 0, null, null, job, 1600), false);
    /// <summary>
    /// Each combo box's starting index is derived from the saved settings, and Apply maps the
    /// indices back.
    /// </summary>
    private async Task ExportSettings() {
        var settings = store.LoadSettings();
        bool automaticExport = settings.AutomaticExportMode;
        string fastExport = settings.AutomaticGenericRedactionExport
            ? "自動遮蔽"
            : "人工確認後遮蔽";
        bool originalCopies = settings.AutomaticOriginalCopies;
        var choice = new ComboBox { Header = "完成遮蔽後", ItemsSource = new[] { "自動匯出遮蔽副本並開啟檢視", "先人工確認所有遮蔽後匯出" }, SelectedIndex = automaticExport ? 0 : 1 };
		var fast = new ComboBox { Header = "一般遮蔽 PDF", ItemsSource = new[] { "自動遮蔽", "人工確認後遮蔽" }, SelectedIndex = fastExport == "人工確認後遮蔽" ? 1 : 0 };
        // Index 2 maps to AutomaticOriginalCopies true, so a true setting shows "不匯出" and a false
        // one shows "自動匯出". Index 1 saves as false.
        var originals = new ComboBox { Header = "一般遮蔽 PDF", ItemsSource = new[] { "自動匯出", "另存新檔", "不匯出" }, SelectedIndex = originalCopies ? 2 : 0 };
        bool generateEncoded = settings.GenerateEncodedCopy;
        var encoded = new ComboBox { Header = "編碼副本", ItemsSource = new[] { "匯出編碼副本", "只匯出永久遮蔽 PDF" }, SelectedIndex = generateEncoded ? 0 : 1 };
        string casePdfScope = settings.CasePdfScope == CasePdfScope.Every ? "逐份、或全案一次" : "只逐份匯出";
        // Comparing with true treats a null ExportAllAsSeries like false, so null shows index 1.
        string exportScope = settings.ExportAllAsSeries == true ? "歸檔、或當前模式" : "只用當前模式匯出";
        // Only an explicit false selects the second entry. Null or true shows index 0 and saves as
        // true.
        string mixedMerge = settings.MergeAtCompletion == false ? "尚未產生原文或遮蔽後 PDF" : "同步產生原文與遮蔽後 PDF";
        // Any scope other than Every shows index 1, which saves as AskEach.
        var classic = new ComboBox { Header = "一般遮蔽 PDF", ItemsSource = new[] { "逐份｜全案一次", "只逐份匯出" }, SelectedIndex = casePdfScope == "逐份、或全案一次" ? 0 : 1 };
        var restored = new ComboBox { Header = "相同比對格式", ItemsSource = new[] { "歸檔｜當前模式", "當前模式" }, SelectedIndex = exportScope == "歸檔、或當前模式" ? 0 : 1 };
        var mixed = new ComboBox { Header = "混合比對格式", ItemsSource = new[] { "同步產生原文與遮蔽後 PDF", "尚未產生原文或遮蔽後 PDF" }, SelectedIndex = mixedMerge == "同步產生原文與遮蔽後 PDF" ? 0 : 1 };
        // After saving, the open document is opened again so the new settings take effect on
        // it.
        async Task<bool> Apply() { store.SaveSettings(settings with { AutomaticExportMode = choice.SelectedIndex == 0, AutomaticGenericRedactionExport = fast.SelectedIndex == 0, AutomaticOriginalCopies = originals.SelectedIndex == 2, GenerateEncodedCopy = encoded.SelectedIndex == 0, CasePdfScope = classic.SelectedIndex == 0 ? CasePdfScope.Every : CasePdfScope.AskEach, ExportAllAsSeries = restored.SelectedIndex == 0, MergeAtCompletion = mixed.SelectedIndex == 0 }); if (job is not null) await Open(job.Source); return true; }
        var grid = new StackPanel { Width = 420, Spacing = 8 };
        foreach (var element in new[] { choice, fast, originals, encoded, classic, restored, mixed } as UIElement[]) grid.Children.Add(element);
        // Apply always returns true, and the dialog's result is discarded.
        _ = await DialogSafety.ShowAsync(Content.XamlRoot, DefaultSize, "設定", "PDF 比對格式", grid, Apply, previewFirst: false, step: 170);
    }
    private Task History() {
        return HistoryDashboard();
    }
    /// <summary>
    /// Does nothing without an open document or without confirmation. The source path is read first
    /// because the later Open call needs it after the store has reset this job. Analysis runs only
    /// after the reopen completes.
    /// </summary>
    private async Task Restart() {
        if (job is null) return;
        if (!await Ask("重新處理文件", "會清除這份文件的辨識、人工標記、移除頁面、復原歷程、PDF表格框選草稿與搜尋進度，從頭開始。原檔及已匯出副本保留；PDF文字與圖片編輯草稿及其復原紀錄亦保留。", "清除歷程並重新開始")) return;
        string source = job.Source;
        // Restarting clears the document's recognition, marks, removals and
        // history; the document is then opened again and re-analyzed.
        store.Restart(job);
        await Open(source);
        await Analyze();
    }
    /// <summary>
    /// Each button sets this document's output flag directly and closes the dialog. The dialog's
    /// own confirm callback changes nothing.
    /// </summary>
    private async Task Reversible() {
        var row = new Button { Content = job?.UsesReversible == true ? "目前是編碼模式：只更改此文件的輸出方式，已完成的匯出不會被改寫" : "改用編碼模式：檢視區仍遮蔽／縮小；編碼副本可無損還原" };
        row.Click += async (_, _) => await Set(Mode.Reversible);
        var row2 = new Button { Content = "改回遮蔽模式：原本刪除的文字點陣化並塗黑" };
        row2.Click += async (_, _) => await Set(Mode.Auto);
        // The panel is at most 620 wide, and narrower in a small window, leaving 80 units of
        // margin.
        var panel = new StackPanel { Width = Math.Min(620, Content.ActualSize.X - 80), Spacing = 8 }; panel.Children.Add(row); panel.Children.Add(row2);
        // The job is rechecked at click time. After saving, the view reloads at the current page
        // so it reflects the new mode.
        async Task Set(Mode mode) { if (job is null) return; job.ReversibleOutput = mode == Mode.Reversible; store.Save(job); LoadView(current); Refresh(); _ = DialogSafety.CloseCurrent(); }
        _ = await DialogSafety.ShowAsync(Content.XamlRoot, DefaultSize, "輸出方式", "逐一設定每份文件", panel, () => Task.FromResult(true), previewFirst: false, step: 150);
    }
    private Task ProjectManager() {
        return ProjectDashboard();
    }
    /// <summary>
    /// Throws when no document is open, so Bind is never reached without one.
    /// </summary>
    private async Task AssignIdentity(Mask mask, string? groupKey = null) {
        if (job is null) throw new InvalidOperationException("請先開啟文件。");
        // The mask, or its whole group, is bound to one of the case's people through Bind.
        await Bind(mask, groupKey);
    }
    /// <summary>
    /// The folder name combines local time to the second with the first six hex characters of a new
    /// GUID, so two bundles made in the same second get different folders. The operation takes the
    /// project id as its source and is not recorded.
    /// </summary>
    private Task Bundle() {
        if (job?.ProjectId is null) throw new InvalidOperationException("請先加入案件。");
        string directory = Path.Combine(store.LoadSettings().OutputDirectory ?? Path.GetDirectoryName(job.Source)!, "JalriZa-AI-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..6]);
        return RunOperation(new("bundle-folder", job.ProjectId, 0, null, directory));
    }
    private async Task RestoreCurrent() {
        // The restored copy always gets a .pdf name with the "_還原" suffix, whatever the source's
        // extension.
        if (job is not null) await ConfirmAndRestore(NewPath(job.Source, "_還原", ".pdf"));
    }
    /// <summary>
    /// The page prompt defaults to the current page as a 1-based number. A cancelled prompt ends
    /// quietly. Pages are parsed against the document's page count before the confirmation dialog,
    /// and the output gets a fresh "_拆分原始頁面" name.
    /// </summary>
    private async Task Split() {
        if (job is null || info?.Kind != "pdf") throw new InvalidOperationException("請先開啟 PDF。");
        string? pages = await Input("拆分 PDF", "保留的頁碼，可輸入 1-3,5,8-10", $"{current + 1}");
        if (pages is null) return;
		int[] indices = ParsePages(pages, job.Pages.Count);
		if (!await Ask("拆分原始 PDF", "此功能只拆分原始頁面，尚未套用遮蔽。若要匯出去識別化文件，請使用主畫面的匯出新檔。", "拆分原始頁面")) return;
		await RunOperation(new("split", job.Source, 0, Pages: indices, Output: NewPath(job.Source, "_拆分原始頁面", ".pdf")));
    }
}
