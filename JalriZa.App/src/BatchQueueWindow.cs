/*
 * Shows and drives one project's batch queue: a window lists every queued document with its state,
 * progress, elapsed time and export copy, and lets the user add files (by picker or
 * drag-and-drop), reorder, include or exclude, retry, convert, cancel conversions and run or pause
 * the queue. All actions go through BatchProcessing, and every change is followed by Refresh,
 * which re-reads the status snapshot and rebuilds rows and button states from it. A one-second
 * timer repeats that refresh, so runs started elsewhere also show. The adding, cancellation and
 * closed flags gate which actions may start and whether async continuations still touch the UI.
 */
using System.Diagnostics;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using JalriZa.Core;
using Windows.ApplicationModel.DataTransfer;

namespace JalriZa.App;

public sealed class BatchQueueWindow : Window
{
    private readonly LocalStore store;
    private readonly string projectName;
    private readonly Button add = new() { Content = "加入檔案到佇列…" };
    /// <summary>
    /// True while either AddFiles overload is in progress; it blocks a second add, disables Start
    /// and auto-export, and makes drag-over refuse drops.
    /// </summary>
    private bool adding;
    private readonly Button latestReport = new() { Content = "查看上次報告" };
    private readonly CheckBox autoExport =
        new() { Content = "辨識後自動另存副本（未檢查也可儲存）" };
    /// <summary>
    /// Set by Refresh while it writes the checkbox state, so SaveAutoExport does not store a value
    /// that only came from the snapshot.
    /// </summary>
    private bool updatingExport;
    private readonly BatchProcessing service;
    private readonly Guid project;
    private readonly Func<BatchItem, Task> open;
    private readonly ListView list =
        new()
        {
            SelectionMode = ListViewSelectionMode.Extended,
            Height = 300,
        };
    private readonly TextBlock summary = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock message =
        new() { TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true };
    private readonly ProgressBar progress = new() { Minimum = 0, Maximum = 100 };
    private readonly Button start = new() { Content = "開始／繼續" };
    private readonly Button pause = new() { Content = "暫停" };
    private readonly Button retry = new() { Content = "將選取文件重新排隊" };
    private readonly Button convert = new() { Content = "轉換選取文件…" };
    private readonly Button cancelConversion = new() { Content = "取消選取的轉檔" };
    private readonly Button selectAttention =
        new() { Content = "選取全部待處理" };
    /// <summary>
    /// Set while code changes the list selection, so SelectionChanged does not call UpdateRetry
    /// once per added item; the caller calls it once afterwards.
    /// </summary>
    private bool updatingSelection;
    private readonly DispatcherTimer timer =
        new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Row cache keyed by item id; rows are reused when the list is rebuilt, so an item keeps its
    /// row and text, and entries are never removed here.
    /// </summary>
    private readonly Dictionary<Guid, ListViewItem> rows = [];
    /// <summary>
    /// Latest result of service.Status; it stays null until the first Refresh at the end of the
    /// constructor.
    /// </summary>
    private BatchSnapshot snapshot;
    /// <summary>
    /// Non-null only while Run executes in this window; Pause cancels it and closing the window
    /// cancels it too.
    /// </summary>
    private CancellationTokenSource cancellation;
    /// <summary>
    /// Set when the window closes; awaited code checks it before writing to controls.
    /// </summary>
    private bool closed;

    /// <summary>
    /// True only for a run started from this window, not for items another runner marks as running.
    /// </summary>
    internal bool IsRunning => cancellation != null;

    public BatchQueueWindow(
        Window owner,
        LocalStore store,
        WorkerClient worker,
        Guid project,
        Func<BatchItem, Task> open
    )
    {
        this.store = store;
        this.project = project;
        this.open = open;
        service = new BatchProcessing(store, worker);
        var projects = new Projects(store).List();
        // Single throws if the project id is missing from the list or appears twice, so the window
        // cannot open for an unknown project.
        var name = projects.Single(p => p.Id == project.ToString()).Name;
        projectName = name;
        Title = "JalriZa · 工作清單";
        WindowLayout.Size(this, owner, 820, 700);
        var content = new StackPanel { Padding = new(24), Spacing = 14 };
        content.Children.Add(new TextBlock
        {
            Text = name,
            FontSize = 24,
            TextWrapping = TextWrapping.Wrap,
        });
        content.Children.Add(new TextBlock
        {
            Text =
                "按「加入檔案到佇列…」或直接拖入檔案 → " +
                "調整順序 → 按「開始／繼續」。" +
                "可一次加入多份文件，暫停後隔日接續。",
            TextWrapping = TextWrapping.Wrap,
        });
        // Despite its use below, this panel ends up holding only the report-save button; the add
        // button itself goes into the bottom actions panel.
        var addPanel = new QueueActionPanel();
        add.Click += async (_, _) =>
        {
            try
            {
                await AddFiles();
            }
            catch (Exception exception)
            {
                message.Text = ProcessingErrors.Describe(exception);
            }
        };
        content.Children.Add(addPanel);
        content.Children.Add(autoExport);
        content.Children.Add(new TextBlock
        {
            Text = "勾選後，已完成辨識但尚無副本的文件也會排隊另存；" +
                "沿用文件遮蔽方式，原檔不覆寫。",
            TextWrapping = TextWrapping.Wrap,
        });
        autoExport.Checked += SaveAutoExport;
        autoExport.Unchecked += SaveAutoExport;
        content.Children.Add(summary);
        // Selects every included item in the attention or failed state. rows[item.Id] relies on
        // Refresh having already created a row for each snapshot item.
        selectAttention.Click += (_, _) =>
        {
            if (snapshot == null) return;
            updatingSelection = true;
            try
            {
                list.SelectedItems.Clear();
                foreach (
                    var item in snapshot.Items.Where(i =>
                        !i.IsExcluded && i.State is "attention" or "failed"
                    )
                )
                    list.SelectedItems.Add(rows[item.Id]);
            }
            finally
            {
                updatingSelection = false;
            }
            UpdateRetry();
        };
        list.SelectionChanged += (_, _) =>
        {
            if (!updatingSelection) UpdateRetry();
        };
        content.Children.Add(selectAttention);
        content.Children.Add(progress);
        content.Children.Add(list);
        content.Children.Add(message);
        content.Children.Add(new TextBlock
        {
            Text =
                "新文件採加入佇列當下的設定；既有文件沿用保存設定。" +
                "已完成文件不重跑，人工標記、移除頁面與復原紀錄保留。" +
                "關閉此視窗會暫停本視窗啟動的工作。",
            TextWrapping = TextWrapping.Wrap,
        });
        var actions = new QueueActionPanel();
        actions.Children.Add(add);
        // Opens the last report with the shell's default handler; when no report exists, the user
        // is told to save one instead.
        latestReport.Click += (_, _) =>
        {
            try
            {
                var path = service.LatestReportPath(project);
                if (path == null)
                {
                    message.Text = "找不到上次報告，請另存處理報告。";
                    return;
                }
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (Exception exception)
            {
                message.Text = ProcessingErrors.Describe(exception);
            }
        };
        actions.Children.Add(latestReport);
        // The report button comes from Action, so a successful save is followed by Refresh and any
        // failure goes to the message line.
        addPanel.Children.Add(
            Action("另存處理報告…", SaveReport)
        );
        // The move buttons send the current selection to service.Move; after each one, Action
        // refreshes the list so the new order appears.
        var moveActions = new QueueActionPanel();
        moveActions.Children.Add(
            Action(
                "優先處理",
                () =>
                {
                    service.Move(project, Selected(), BatchMove.First);
                    return Task.CompletedTask;
                }
            )
        );
        moveActions.Children.Add(
            Action(
                "上移",
                () =>
                {
                    service.Move(project, Selected(), BatchMove.Up);
                    return Task.CompletedTask;
                }
            )
        );
        moveActions.Children.Add(
            Action(
                "下移",
                () =>
                {
                    service.Move(project, Selected(), BatchMove.Down);
                    return Task.CompletedTask;
                }
            )
        );
        moveActions.Children.Add(new TextBlock
        {
            Text = "只調整等待項目；可按 Ctrl 多選",
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        });
        // Places the move and conversion row directly below the list rather than at the end of the
        // content.
        content.Children.Insert(content.Children.IndexOf(list) + 1, moveActions);
        // Builds the menu from the selection at click time: a format is offered only if at least
        // one item is selected and every selected item is not running and has a source the format
        // supports. With no such format the menu is not shown.
        convert.Click += (_, _) =>
        {
            var menu = new MenuFlyout();
            var ids = Selected();
            var items = snapshot.Items.Where(i => ids.Contains(i.Id)).ToArray();
            foreach (
                var format in BatchConversionFormat.Choices.Where(f =>
                    items.Length > 0
                    && items.All(i =>
                        i.State != "running" && f.Supports(i.Source)
                    )
                )
            )
            {
                var choice = new MenuFlyoutItem { Text = format.Title };
                choice.Click += (_, _) =>
                {
                    try
                    {
                        // ids is captured when the menu opens, so a later selection change does
                        // not alter which documents are scheduled.
                        service.ScheduleConversion(project, ids, format.Key);
                        // For example, scheduling three documents while nothing runs here gives
                        // the count, the extra note for the office-pdf-ocr key, and the hint to
                        // press Start.
                        message.Text =
                            $"已將 {ids.Count} 份文件排入{format.Title}轉檔。" +
                            (format.Key == "office-pdf-ocr"
                                ? "會啟用圖片文字辨識並另存 PDF；原件不變，" +
                                    "無法還原成 Office。"
                                : "") +
                            (IsRunning ? "" : " 按「開始／繼續」執行。");
                    }
                    catch (Exception exception)
                    {
                        message.Text = ProcessingErrors.Describe(exception);
                    }
                    Refresh();
                };
                menu.Items.Add(choice);
            }
            if (menu.Items.Count > 0) menu.ShowAt(convert);
        };
        // Sends the cancel request for the selected items; the resulting state shows up through
        // the following Refresh.
        cancelConversion.Click += (_, _) =>
        {
            try
            {
                service.CancelConversion(project, Selected());
                message.Text = "已送出取消要求。";
            }
            catch (Exception exception)
            {
                message.Text = ProcessingErrors.Describe(exception);
            }
            Refresh();
        };
        moveActions.Children.Add(convert);
        moveActions.Children.Add(cancelConversion);
        moveActions.Children.Add(
            Action(
                "加入範圍內文件",
                () =>
                {
                    service.Enqueue(project);
                    return Task.CompletedTask;
                }
            )
        );
        // Run returns at once if an add or a run from this window is already in progress.
        start.Click += async (_, _) =>
        {
            try
            {
                await Run();
            }
            catch (Exception exception)
            {
                if (!closed) message.Text = ProcessingErrors.Describe(exception);
            }
        };
        // Stores the pause for the project first, then cancels this window's run token; the order
        // lets a run started elsewhere also see the pause through the service.
        pause.Click += (_, _) =>
        {
            try
            {
                service.Pause(project);
                cancellation?.Cancel();
                message.Text = "正在暫停，保留已完成進度…";
            }
            catch (Exception exception)
            {
                message.Text = ProcessingErrors.Describe(exception);
            }
        };
        actions.Children.Add(start);
        actions.Children.Add(pause);
        // An empty selection throws here, so the user sees the prompt on the message line instead
        // of a silent no-op.
        retry.Click += (_, _) =>
        {
            try
            {
                var ids = Selected();
                if (ids.Count == 0) throw new InvalidOperationException("請選擇待重試文件。");
                service.Retry(project, ids);
                message.Text = "選取文件已重新排隊。" +
                    "按「開始／繼續」依序處理等待中的文件。";
                Refresh();
            }
            catch (Exception exception)
            {
                message.Text = ProcessingErrors.Describe(exception);
            }
        };
        moveActions.Children.Add(retry);
        moveActions.Children.Add(
            Action(
                "納入處理與分享",
                () =>
                {
                    service.SetIncluded(project, Selected(), true);
                    message.Text = "已納入處理與分享範圍；完成項目不會重跑，" +
                        "等待項目可按「開始／繼續」。";
                    return Task.CompletedTask;
                }
            )
        );
        moveActions.Children.Add(
            Action(
                "排除於處理與分享",
                () =>
                {
                    service.SetIncluded(project, Selected(), false);
                    message.Text =
                        "已排除於處理與分享範圍；順序、結果與人工歷程仍保留。";
                    return Task.CompletedTask;
                }
            )
        );
        // Exactly one selected item is required, and a running item is refused; the open callback
        // is awaited, so its errors reach Action's message handling.
        actions.Children.Add(
            Action(
                "開啟選取文件檢查",
                async () =>
                {
                    var ids = Selected();
                    if (ids.Count != 1) throw new InvalidOperationException("請選擇一份文件。");
                    var item = snapshot.Items.Single(i => ids.Contains(i.Id));
                    if (item.State == "running")
                        throw new InvalidOperationException(
                            "此文件仍在辨識；請先暫停，或選擇其他文件。"
                        );
                    await open(item);
                }
            )
        );
        // Every button in the three panels whose content is a plain label gets word wrapping and
        // the same label as its accessible name.
        foreach (var panel in (QueueActionPanel[])[addPanel, moveActions, actions])
            foreach (
                var button in panel.Children.OfType<Button>()
                    .Where(button => button.Content is string)
            )
            {
                var label = (string)button.Content;
                WindowLayout.Wrap(button, label);
                Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(button, label);
            }
        // The drop target is the whole window root, so files can land anywhere, not only on the
        // list.
        var root = WindowLayout.WithActions(content, actions);
        root.AllowDrop = true;
        // Accepts a copy only for file items and only while no add is underway; otherwise the drop
        // is not offered.
        root.DragOver += (_, e) =>
        {
            if (!adding && e.DataView.Contains(StandardDataFormats.StorageItems))
            {
                e.AcceptedOperation = DataPackageOperation.Copy;
                e.Handled = true;
            }
        };
        // A drop that arrives while an add is underway reaches the throwing AddFiles overload, and
        // its message is shown unless the window has closed.
        root.Drop += async (_, e) =>
        {
            e.Handled = true;
            try
            {
                await AddFiles(await QueueDrop.ReadPaths(e));
            }
            catch (Exception exception)
            {
                if (!closed) message.Text = ProcessingErrors.Describe(exception);
            }
        };
        Content = root;
        // Polling every second keeps progress current while the service runs on a worker thread or
        // in another window.
        timer.Tick += (_, _) =>
        {
            try
            {
                Refresh();
            }
            catch (Exception exception)
            {
                message.Text = ProcessingErrors.Describe(exception);
            }
        };
        // Closing stops polling, cancels this window's run and detaches from the owner so the
        // owner no longer holds this window.
        Closed += (_, _) =>
        {
            closed = true;
            timer.Stop();
            cancellation?.Cancel();
            owner.Closed -= OwnerClosed;
        };
        // Closing the owner closes this window as well, and through that also pauses its run.
        owner.Closed += OwnerClosed;
        Refresh();
        timer.Start();
    }

    /// <summary>
    /// Picker-based add: returns quietly when busy or closed, offers only the extensions listed by
    /// FolderDiscovery, and does nothing if the user picks no files.
    /// </summary>
    public async Task AddFiles()
    {
        if (adding || closed) return;
        adding = true;
        add.IsEnabled = false;
        UpdateStart();
        try
        {
            var picker = new Windows.Storage.Pickers.FileOpenPicker();
            WinRT.Interop.InitializeWithWindow.Initialize(
                picker,
                WinRT.Interop.WindowNative.GetWindowHandle(this)
            );
            foreach (var extension in FolderDiscovery.FileExtensions)
                picker.FileTypeFilter.Add(extension);
            var selected = await picker.PickMultipleFilesAsync();
            if (selected.Count == 0) return;
            await EnqueueFiles(selected.Select(file => file.Path).ToArray());
        }
        finally
        {
            adding = false;
            if (!closed)
            {
                add.IsEnabled = true;
                UpdateStart();
            }
        }
    }

    /// <summary>
    /// Path-based add used by drag-and-drop; unlike the picker overload, it throws when busy so the
    /// drop handler can report it.
    /// </summary>
    public async Task AddFiles(string[] paths)
    {
        if (adding || closed)
            throw new InvalidOperationException("正在加入檔案，請稍候再拖入。");
        adding = true;
        add.IsEnabled = false;
        UpdateStart();
        try
        {
            await EnqueueFiles(paths);
        }
        finally
        {
            adding = false;
            if (!closed)
            {
                add.IsEnabled = true;
                UpdateStart();
            }
        }
    }

    /// <summary>
    /// Adds the paths on a thread pool thread and then selects and scrolls to the inserted rows.
    /// service.AddFiles returns the ids it actually inserted, so paths already in the list are left
    /// out.
    /// </summary>
    private async Task EnqueueFiles(string[] paths)
    {
        if (paths.Length == 0) return;
        message.Text = $"正在加入 {paths.Length} 份檔案至「{projectName}」…";
        // CancellationToken.None means closing the window does not stop an add in progress; the
        // closed check after the await keeps the UI untouched.
        var inserted = await Task.Run(() =>
            service.AddFiles(project, paths, CancellationToken.None)
        );
        if (closed) return;
        Refresh();
        if (inserted.Length == 0)
        {
            message.Text = $"所選的 {paths.Length} 份檔案都已在清單中。";
            return;
        }
        // Replaces the selection with the new items, relying on the Refresh above having created a
        // row for each inserted id.
        updatingSelection = true;
        try
        {
            list.SelectedItems.Clear();
            foreach (var id in inserted) list.SelectedItems.Add(rows[id]);
        }
        finally
        {
            updatingSelection = false;
        }
        UpdateRetry();
        list.ScrollIntoView(rows[inserted[0]]);
        var excluded = snapshot?.Items.Count(item =>
            item.IsExcluded && inserted.Contains(item.Id)
        ) ?? 0;
        // Counts skipped paths as duplicates: five paths with three inserted reports two
        // duplicates.
        var duplicates = paths.Length - inserted.Length;
        // Gives the 1-based list position of the first inserted row, for example 8 when it sits at
        // index 7.
        var firstPosition = list.Items.IndexOf(rows[inserted[0]]) + 1;
        message.Text =
            $"已加入 {inserted.Length} 份檔案。" +
            (duplicates > 0 ? $"另有 {duplicates} 份內容重複。" : "") +
            $" 新增文件從清單第 {firstPosition} 筆開始。" +
            (excluded == 0
                ? ""
                : $" 其中 {excluded} 份在範圍外，不會執行；可選取後按「納入處理與分享」。");
        // Adds the Start hint only when no run from this window is active and no item is running;
        // with a null snapshot the comparison with true still adds the hint.
        if (!IsRunning &&
            snapshot?.Items.Any(item => item.State == "running") != true)
            message.Text += " 按「開始／繼續」執行。";
    }

    /// <summary>
    /// Saves the checkbox state; on failure the following Refresh resets the checkbox to the stored
    /// value.
    /// </summary>
    private void SaveAutoExport(object sender, RoutedEventArgs args)
    {
        if (updatingExport) return;
        try
        {
            service.SetAutoExport(project, autoExport.IsChecked == true);
        }
        catch (Exception exception)
        {
            message.Text = ProcessingErrors.Describe(exception);
        }
        Refresh();
    }

    /// <summary>
    /// Writes an HTML report of the current status to a path the user picks; cancelling the picker
    /// writes nothing.
    /// </summary>
    private async Task SaveReport()
    {
        var picker = new Windows.Storage.Pickers.FileSavePicker
        {
            SuggestedFileName = "JalriZa-工作報告",
        };
        picker.FileTypeChoices.Add("HTML 報告", [".html"]);
        WinRT.Interop.InitializeWithWindow.Initialize(
            picker,
            WinRT.Interop.WindowNative.GetWindowHandle(this)
        );
        var selected = await picker.PickSaveFileAsync();
        if (selected == null) return;
        // Maps each history fingerprint of this project to its last output, so the report can show
        // the saved copy names.
        var names = store
            .History()
            .Where(item => item.ProjectId == project.ToString())
            .ToDictionary(item => item.Fingerprint, item => item.LastOutput);
        await File.WriteAllTextAsync(
            selected.Path,
            BatchReport.Html(service.Status(project), projectName, names)
        );
        message.Text = "報告已儲存（含本機檔名與路徑）；" +
            $"可用瀏覽器開啟或列印：{selected.Path}";
    }

    /// <summary>
    /// Reads the item ids from the row tags, which Refresh always sets to a Guid.
    /// </summary>
    private HashSet<Guid> Selected() =>
        list.SelectedItems.OfType<ListViewItem>().Select(x => (Guid)x.Tag).ToHashSet();

    /// <summary>
    /// Derives the enabled state of Convert, Cancel conversion and Retry from the selection. Retry
    /// needs no run from this window and a non-empty selection whose every item is included and
    /// failed, attention, paused or cancelled; one queued item in the selection disables it.
    /// </summary>
    private void UpdateRetry()
    {
        var ids = Selected();
        var selected = snapshot?.Items.Where(i => ids.Contains(i.Id)).ToArray() ??
            [];
        // Convert needs one format that supports every selected source, with no selected item
        // excluded or running.
        convert.IsEnabled = selected.Length != 0 &&
            BatchConversionFormat.Choices.Any(format =>
                selected.All(i =>
                    !i.IsExcluded && i.State != "running" &&
                    format.Supports(i.Source)
                )
            );
        cancelConversion.IsEnabled = selected.Length != 0 &&
            selected.All(i => i.CanCancelConversion);
        retry.IsEnabled =
            cancellation == null &&
            ids.Count > 0 &&
            snapshot != null &&
            ids.IsSubsetOf(
                snapshot.Items
                    .Where(i =>
                        !i.IsExcluded &&
                        i.State is "failed" or "attention" or "paused" or "cancelled"
                    )
                    .Select(i => i.Id)
            );
    }

    /// <summary>
    /// Re-reads the status, then syncs the checkbox, the list rows, the row text, the summary, the
    /// progress bar and the button states. The list is rebuilt only when its order or set of ids
    /// differs from the snapshot, and the rebuild reselects the rows that were selected before.
    /// </summary>
    private void Refresh()
    {
        snapshot = service.Status(project);
        latestReport.Visibility =
            service.LatestReportPath(project) == null
                ? Visibility.Collapsed
                : Visibility.Visible;
        // Auto-export can only be changed while nothing runs here or elsewhere and no add is
        // underway.
        updatingExport = true;
        autoExport.IsChecked = snapshot.AutoExport == true;
        updatingExport = false;
        autoExport.IsEnabled = cancellation == null && !adding &&
            !snapshot.Items.Any(i => i.State == "running");
        var selected = Selected();
        var ids = snapshot.Items.Select(i => i.Id).ToArray();
        // Compares the row ids in order with the snapshot ids, so a reorder alone also triggers a
        // rebuild.
        if (!list.Items.OfType<ListViewItem>().Select(row => (Guid)row.Tag).SequenceEqual(ids))
        {
            updatingSelection = true;
            list.Items.Clear();
            foreach (var item in snapshot.Items)
            {
                if (!rows.TryGetValue(item.Id, out var row))
                {
                    row = new ListViewItem
                    {
                        Tag = item.Id,
                        Content = new TextBlock { TextWrapping = TextWrapping.Wrap },
                    };
                    rows[item.Id] = row;
                }
                list.Items.Add(row);
                if (selected.Contains(item.Id)) list.SelectedItems.Add(row);
            }
            updatingSelection = false;
        }
        var position = 0;
        foreach (var item in snapshot.Items)
        {
            var status = BatchReport.StateTitle(item);
            if (item.Conversion != null)
            {
                status +=
                    " · " + BatchConversionFormat.Parse(item.Conversion).Title;
            }
            if (!rows.TryGetValue(item.Id, out var row))
            {
                row = new ListViewItem
                {
                    Tag = item.Id,
                    Content = new TextBlock { TextWrapping = TextWrapping.Wrap },
                };
                rows[item.Id] = row;
                list.Items.Add(row);
            }
            // Items with a saved copy get a prefix on the status, placed before the state and
            // conversion titles.
            if (item.Output != null) status = "已另存／" + status;
            // Row text is numbered from 1 in snapshot order, with the fraction as a whole percent
            // and the elapsed time to one decimal.
            var text =
                $"{++position}. " +
                $"{Path.GetFileName(item.Source)} · {status} · " +
                $"{item.Fraction:P0} · {item.ElapsedSeconds:F1} 秒\n" +
                item.Message +
                (item.Output == null ? "" : "\n副本：" + item.Output) +
                (item.ExportError == null ? "" : "\n另存失敗：" + item.ExportError);
            // Text is written only when it changed, so the one-second tick does not reset
            // unchanged rows.
            if (((TextBlock)row.Content).Text != text) ((TextBlock)row.Content).Text = text;
        }
        summary.Text = snapshot.Items.Count == 0
            ? "尚無工作。可直接拖入檔案，或按「加入檔案到佇列…」選擇多份文件。"
            : BatchReport.Summary(snapshot.Items) +
                $" · 累計 {snapshot.Items.Sum(i => i.ElapsedSeconds):F1} 秒";
        var scope = snapshot.Items.Where(i => !i.IsExcluded).ToArray();
        // Averages the fraction over included items only: two included items at 0.5 and 1.0 give
        // 75; with none included the bar shows 0.
        progress.Value = scope.Length == 0 ? 0 : scope.Sum(i => i.Fraction) / scope.Length * 100;
        UpdateStart();
        // Pause stays available when any item is running, even one started elsewhere, so another
        // runner can be paused through the service.
        pause.IsEnabled = cancellation != null ||
            snapshot.Items.Any(i => i.State == "running");
        selectAttention.Visibility = snapshot.Items.Any(i =>
            !i.IsExcluded && i.State is "attention" or "failed"
        ) ? Visibility.Visible : Visibility.Collapsed;
        UpdateRetry();
    }

    /// <summary>
    /// Start needs no add and no run from this window, plus at least one included item that is
    /// queued, paused or running.
    /// </summary>
    private void UpdateStart() =>
        start.IsEnabled = !adding && cancellation == null &&
            (snapshot?.Items.Any(i =>
                !i.IsExcluded && i.State is "queued" or "paused" or "running"
            ) ?? false);

    /// <summary>
    /// Runs the project queue on a thread pool thread with a token that Pause and window closing
    /// cancel. cancellation is set before Refresh so Start, Retry and auto-export are disabled
    /// while it runs.
    /// </summary>
    private async Task Run()
    {
        if (adding || cancellation != null) return;
        using var current = new CancellationTokenSource();
        cancellation = current;
        Refresh();
        message.Text = "正在接續案件文件…";
        try
        {
            // The token goes to service.Run and to Task.Run; if it is already cancelled before the
            // task starts, Task.Run throws OperationCanceledException, which is handled below.
            await Task.Run(
                () => service.Run(project, token: current.Token),
                current.Token
            );
            // A run stopped by the token may end normally or by throwing; both paths show the same
            // paused message.
            if (!closed)
                message.Text = current.IsCancellationRequested
                    ? "已暫停，已完成進度保留。"
                    : "本輪處理已結束，可按「查看上次報告」查看副本及待處理項目。";
        }
        catch (OperationCanceledException)
        {
            if (!closed) message.Text = "已暫停，已完成進度保留。";
        }
        catch (Exception exception)
        {
            if (!closed) message.Text = ProcessingErrors.Describe(exception);
        }
        finally
        {
            // Clearing the source before Refresh re-enables Start and Retry; the using declaration
            // then disposes the token source.
            cancellation = null;
            if (!closed) Refresh();
        }
    }

    /// <summary>
    /// Makes a button whose async action is followed by Refresh on success; any exception is shown
    /// on the message line instead of escaping the click handler.
    /// </summary>
    private Button Action(string label, Func<Task> action)
    {
        var button = new Button { Content = label };
        button.Click += async (_, _) =>
        {
            try
            {
                await action();
                if (!closed) Refresh();
            }
            catch (Exception exception)
            {
                if (!closed) message.Text = ProcessingErrors.Describe(exception);
            }
        };
        return button;
    }

    /// <summary>
    /// Closes this window together with its owner, unless it is already closed.
    /// </summary>
    private void OwnerClosed(object sender, WindowEventArgs args)
    {
        if (!closed) Close();
    }
}
