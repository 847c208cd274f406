/*
 * Runs the case-project dialog: creating and choosing a case, listing its documents with their
 * status, importing files or folders, setting the processing and sharing scope, and queuing batch
 * work or export. Controls and state are locals captured by closures. Project() rereads the
 * service and store and repaints every list, and most buttons run through the local Button
 * wrapper, which refreshes afterwards or hides the dialog when leave is set. A background task per
 * refresh fills in handoff status, and a generation counter drops stale rows. After the dialog
 * closes, the flags that were set decide which view opens next.
 */
using System.IO;
using System.Numerics;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics.Imaging;
using Windows.Storage;
using WinRT.Interop;
using JalriZa.Core;
namespace JalriZa.App;
public sealed partial class MainWindow
{
    // 案件文件工作台：掛在案件庫上的具體文件範圍、匯入來源報告與人物處理。
    async Task Projects()
    {
        // x is the dialog body. checks maps each document fingerprint to its scope checkbox.
        // selection holds the ticked fingerprints, which can differ from the saved scope until it
        // is stored.
        var x = new StackPanel { Spacing = 12 }; var s = Copy("", 12); var scopeRows = new StackPanel { Spacing = 6 }; var checks = new Dictionary<string, CheckBox>(); var selection = new HashSet<string>();
        CaseProject? displayedProject = null;
        TextBlock scopeSummary = Copy("", 12);
        // Counts the ticked fingerprints against the displayed case's documents; with no case
        // displayed, the total shows 0.
        void UpdateScopeSummary() => scopeSummary.Text = $"已選 {selection.Count}／{displayedProject?.Documents.Count ?? 0} 份。原件與人工紀錄保留；新增文件須另行納入。";
        // Changing IsChecked fires the Checked/Unchecked handlers added in Project(), and those
        // handlers update selection entry by entry. A fingerprint in selected that has no checkbox
        // row is therefore never added.
        void SetSelection(HashSet<string> selected)
        {
            foreach (var row in checks) row.Value.IsChecked = selected.Contains(row.Key);
            UpdateScopeSummary();
        }
        // updating starts true, so projectList's SelectionChanged ignores the index changes
        // Project() makes while refilling the list. Project() resets it to false once the lists
        // are rebuilt.
        string? selectedId = activeProject; var updating = true; List<CaseProject> projects = []; JalriZa.Core.Projects service = new(store);
        // One tuple per document of the displayed case, sorted by path. Its indexes match the rows
        // of documents and are used by every button that acts on the selected row.
        List<(string hash, string path, Job? job)> docs = [];
        // reportEntries is the whole folder-import report. visibleEntries is the filtered subset,
        // and its indexes match the rows of reportList.
        List<FolderImportEntry> visibleEntries = [], reportEntries = [];
        var reportQuery = new TextBox { PlaceholderText = "搜尋匯入報告" }; var reportList = new ListView { Height = 120 }; var reportDetail = Copy("", 12);
        // Holds the source for the latest folder import. Each new import cancels the one held here
        // before replacing it.
        CancellationTokenSource? folderCancellation = null;
        // Uses the static Button, so stopping an import neither refreshes the lists nor sets
        // leave.
        var cancelImport = JalriZa.App.MainWindow.Button("停止匯入", () => { folderCancellation?.Cancel(); return Task.CompletedTask; }); cancelImport.Visibility = Visibility.Collapsed;
        var foldersChoice = new ComboBox { PlaceholderText = "選擇已加入的資料夾" }; var people = new ListView { Height = 120 };
        // statusGeneration rises on every refresh, so row updates queued by older refreshes are
        // dropped. statusLifetime is cancelled when the dialog closes and is linked into every
        // status request.
        long statusGeneration = 0; CancellationTokenSource? statusRequest = null; var statusLifetime = new CancellationTokenSource(); List<Task> statusTasks = []; var statusClosed = false;
        // Record which view to open after the dialog closes; the checks after ShowAsync run in
        // order, so openSource takes precedence.
        var leave = false; string? openSource = null, referenceProject = null, searchProject = null; Guid? batchProject = null;
        var alias = new TextBox { PlaceholderText = "依所選人物新增別名；留空只重新載入名單" };
        var documents = new ListView { Height = 130 }; var selectWorkingCopy = new Button { Content = "選取工作副本" };
        // A user selection reloads the dialog for that case; selections made by Project() itself
        // are ignored while updating is true.
        var projectList = new ListView { Height = 135 }; projectList.SelectionChanged += (_, _) => { if (!updating && projectList.SelectedIndex >= 0) { selectedId = projects[projectList.SelectedIndex].Id; Project(); } };
        // Closing is refused while working is above zero, so the dialog stays open during folder
        // imports. Once it has closed, any status work still running is cancelled.
        var dialog = new ContentDialog { Title = "案件文件與人物", PrimaryButtonText = "關閉", XamlRoot = RootElement, Content = new ScrollViewer { Height = 600, Content = x } }; var working = 0; dialog.Closing += (_, e) => { if (working > 0) e.Cancel = true; }; dialog.Closed += (_, _) => { statusClosed = true; statusLifetime.Cancel(); };
        TextBlock note = Copy("", 12);
        // Folders go to ImportFolder. Any other path is opened through workflow and attached to
        // the selected case. When the opened file has the same fingerprint as the job open in the
        // window, job is replaced by the new instance. The note is written only when no folder was
        // imported, because ImportFolder writes its own note.
        async Task Import(IEnumerable<string> sources)
        {
            if (selectedId == null) throw new InvalidOperationException("請先建立或選擇案件。");
            var importedFolder = false;
            foreach (var source in sources)
            {
                if (Directory.Exists(source)) { await ImportFolder(source); importedFolder = true; continue; }
                var opened = await workflow.Open(source);
                service.Attach(opened, selectedId);
                if (job?.Fingerprint == opened.Fingerprint) job = opened;
            }
            if (!importedFolder) note.Text = "文件已加入案件。選取後開啟處理；內容相同但改名的文件會接續原紀錄。";
        }
        // After the action succeeds, the dialog hides if leave was set and the lists refresh
        // otherwise. A failure shows a redacted message through the dispatcher, and then neither
        // the hide nor the refresh happens.
        Button Button(string title, Func<Task> action) => JalriZa.App.MainWindow.Button(title, async () =>
        {
            try { await action(); if (leave) dialog.Hide(); else Project(); }
            catch (Exception exception) { DispatcherQueue.TryEnqueue(() => note.Text = "完成失敗：" + Redaction.PublicMessage(exception)); }
        });
        x.Children.Add(Copy("案件文件以 JalriZa 工作副本為處理來源，原件必須保留不動。可把新檔或資料夾拖入目前案件；文件可同時屬於多個案件。", 12));
        var name = new TextBox { PlaceholderText = "新案件名稱" }; x.Children.Add(name);
        // The new case's id becomes the selection, so the refresh that follows shows and selects
        // it.
        x.Children.Add(Button("新增案件", () => { selectedId = service.Create(name.Text).Id; name.Text = ""; return Task.CompletedTask; }));
        // Clears both the window's active case and this selection, then closes. With no other flag
        // set, ShowReceipt runs afterwards.
        x.Children.Add(Button("取消目前案件歸屬", () => { this.activeProject = null; selectedId = null; leave = true; return Task.CompletedTask; }));
        x.Children.Add(projectList); documents.SelectionChanged += (_, _) => SelectWorkingCopy(); x.Children.Add(documents);
        // Moves the list selection to the office working document of the selected row. If that
        // fingerprint is not in docs, FindIndex returns -1 and the selection is cleared.
        selectWorkingCopy.Click += (_, _) => { if (documents.SelectedIndex < 0 || documents.SelectedIndex >= docs.Count) return; string? target = displayedProject?.OfficeWorkingDocument(docs[documents.SelectedIndex].hash); if (target != null) documents.SelectedIndex = docs.FindIndex(d => d.hash == target); }; x.Children.Add(selectWorkingCopy);
        // The button appears only for a valid row whose document has an office working document.
        void SelectWorkingCopy() => selectWorkingCopy.Visibility = documents.SelectedIndex >= 0 && documents.SelectedIndex < docs.Count && displayedProject?.OfficeWorkingDocument(docs[documents.SelectedIndex].hash) != null ? Visibility.Visible : Visibility.Collapsed;
        // Matches the query against path or label without regard to case, so an empty query keeps
        // every entry. The detail is cleared because the selected index may now point at a
        // different entry.
        void Filter()
        {
            visibleEntries = reportEntries.Where(e => e.RelativePath.Contains(reportQuery.Text, StringComparison.OrdinalIgnoreCase) || e.Label.Contains(reportQuery.Text, StringComparison.OrdinalIgnoreCase)).ToList();
            reportList.ItemsSource = visibleEntries.Select(e => e.Label + " · " + e.RelativePath).ToArray(); reportDetail.Text = "";
        }
        void Project()
        {
            // The selection is restored by id; FindIndex gives -1 when the selected case no longer
            // exists, which leaves no row selected and displayedProject null.
            updating = true; projects = service.List(); projectList.ItemsSource = projects.Select(p => $"{p.Name}（{p.Documents.Count} 份文件）").ToArray(); projectList.SelectedIndex = projects.FindIndex(p => p.Id == selectedId); var project = projects.FirstOrDefault(p => p.Id == selectedId); displayedProject = project;
            // history must hold each fingerprint only once, because ToDictionary throws on a
            // repeated key. Row adds the relationship label when there is one. A document with an
            // office working document gets a pointer to that copy instead of a state.
            var history = store.History().ToDictionary(j => j.Fingerprint); string Row((string hash, string path, Job? job) item, AgentHandoffStatusItem? handoff = null)
            {
                string? handoffState = displayedProject?.OfficeRelationshipLabel(item.hash);
                string state = displayedProject?.OfficeWorkingDocument(item.hash) != null
                    ? "請選取工作副本查看辨識與遮蔽進度。" : item.job == null ? "尚未辨識" : State(item.job, handoff);
                return Path.GetFileName(item.path) + (handoffState == null ? "" : "\n" + handoffState) + "\n" + state;
            }
            // The path comes from the case's SourcePaths, then from the stored job's Source, and
            // otherwise falls back to the hash itself. A job is looked up only when a path was
            // found. For example, a hash with no recorded path is listed under the hash and shows
            // 尚未辨識.
            docs = project == null ? [] : project.Documents.Select(h => { string? p = project.SourcePaths.GetValueOrDefault(h) ?? store.Load(h)?.Source; return (hash: h, path: p ?? h, job: p != null && history.TryGetValue(h, out var value) ? value : null); }).OrderBy(d => d.path, StringComparer.OrdinalIgnoreCase).ToList();
            // Rebuilding from the saved scope discards ticks that were not saved, on every
            // refresh, including the one after each wrapped button.
            scopeRows.Children.Clear(); checks.Clear(); selection = new HashSet<string>(project?.SelectedWorkingFingerprints ?? []);
            foreach (var doc in docs)
            {
                // Each checkbox captures its own doc, so ticking it adds or removes exactly that
                // fingerprint.
                var source = Path.GetFileName(doc.path); string? relationship = project?.OfficeRelationshipLabel(doc.hash); var label = Copy(source + (relationship == null ? "" : "\n" + relationship), 12); label.TextWrapping = TextWrapping.Wrap; var box = new CheckBox { Content = label, IsChecked = selection.Contains(doc.hash), HorizontalAlignment = HorizontalAlignment.Stretch }; box.Checked += (_, _) => { selection.Add(doc.hash); UpdateScopeSummary(); }; box.Unchecked += (_, _) => { selection.Remove(doc.hash); UpdateScopeSummary(); }; checks.Add(doc.hash, box); scopeRows.Children.Add(box);
            }
            UpdateScopeSummary();
            // Each refresh selects the first registered folder again.
            foldersChoice.ItemsSource = project?.Folders.ToArray(); if (project?.Folders.Count > 0) foldersChoice.SelectedIndex = 0;
            reportEntries = project?.LastFolderImport?.Entries ?? [];
            Filter();
            // Rows are first drawn from saved history alone; the background task below replaces
            // them with handoff detail.
            documents.ItemsSource = docs.Select(j => Row(j)).ToArray(); SelectWorkingCopy(); people.ItemsSource = project?.Identities.Select(i => $"{i.Original} → {i.Token} · 別名 {string.Join('／', i.Aliases)}").ToArray(); updating = false;
            // displayed is a snapshot, so the task finds rows by the indexes set just above even
            // if docs is replaced later. A new linked source replaces the previous request, and
            // the previous one is cancelled.
            var displayed = docs.ToArray(); long generation = ++statusGeneration; statusRequest?.Cancel(); var cancellation = CancellationTokenSource.CreateLinkedTokenSource(statusLifetime.Token); statusRequest = cancellation;
            // Runs off the UI thread: it loads settings and handoff status, builds each row there,
            // and posts only the row assignment to the dispatcher.
            statusTasks.Add(Task.Run(async () =>
            {
                try
                {
                if (project == null) return;
                var settings = store.LoadSettings();
                var handoffs = await new AgentHandoffs(store, worker).Status(project.Id, cancellation.Token);
                foreach (var hash in project.Documents)
                {
                    // Documents with no known path are skipped and keep their first row.
                    var path = project.SourcePaths.GetValueOrDefault(hash) ?? store.Load(hash)?.Source; if (path == null) continue;
                    var handoff = handoffs.FirstOrDefault(item => item.Fingerprint == hash);
                    Job? job = history.TryGetValue(hash, out var saved) ? saved : null;
                    // A review-queue item is looked up only for documents with a handoff, using
                    // the file kind detected from the source path.
                    var queueItem = handoff == null ? null : await store.ReviewQueueItem((await DetectKind(path, cancellation.Token)).Extension, settings, handoff.Summary.PendingIssues, cancellation.Token);
                    // When the lookup finds a queue item, its prioritization line is appended
                    // after the handoff state.
                    var row = Row((hash, path, job), handoff) + (handoff == null ? "" : "\n" + State(job!, handoff)) + (queueItem == null ? "" : AIE.Corrections.LocalCopilot.ReviewQueuePrioritization.Line(queueItem));
                    // The update applies only if this refresh is still the latest, has not been
                    // cancelled, and the same case is still selected. The row is found by
                    // fingerprint in the snapshot, so a document that has since gone is skipped.
                    DispatcherQueue.TryEnqueue(() => { if (cancellation.IsCancellationRequested || generation != statusGeneration || projectList.SelectedIndex < 0 || projects[projectList.SelectedIndex].Id != project.Id) return; int index = Array.FindIndex(displayed, d => d.hash == hash); if (index >= 0) documents.Items[index] = row; });
                }
                }
                catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
            }, statusLifetime.Token));
        }
        // Fills the lists once before the dialog is shown.
        Project();
        x.AllowDrop = true;
        // A drop is accepted only while no folder import is running and a case is selected.
        x.DragOver += (_, e) => { if (working == 0 && selectedId != null && e.DataView.Contains(StandardDataFormats.StorageItems)) e.AcceptedOperation = DataPackageOperation.Copy; };
        x.Drop += async (_, e) =>
        {
            // Drops bypass the Button wrapper, so this handler refreshes the lists and reports
            // failures itself.
            try { var items = await e.DataView.GetStorageItemsAsync(); await Import(items.Select(i => i.Path)); Project(); }
            catch (Exception exception) { note.Text = "完成失敗：" + Redaction.PublicMessage(exception); }
        };
        // Each picked file is imported on its own, so a failure stops the loop, while the files
        // before it stay attached.
        x.Children.Add(Copy("新增檔案或資料夾", 16)); x.Children.Add(Button("選擇檔案加入目前案件", async () => { var picker = new Windows.Storage.Pickers.FileOpenPicker { SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary }; InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this)); picker.FileTypeFilter.Add("*"); foreach (var f in await picker.PickMultipleFilesAsync()) await Import([f.Path]); }));
        async Task ImportFolder(string folder)
        {
            // The manifest is recorded before any file is opened, so a report exists even when the
            // import is stopped or fails partway. working counts the folder imports still running.
            working++;
            try
            {
            // The folder's files are listed first, and the manifest is built from their count and
            // the skipped items. The case named by manifest.ProjectId receives every file in this
            // run.
            var source = await JalriZa.Core.FolderImports.SourceFiles(folder, store); var manifest = JalriZa.Core.FolderImports.Prepare(folder, source.Paths.Length, 128, source.Skipped); await JalriZa.Core.FolderImports.Record(store, manifest);
            // Starting this import cancels any earlier import still running, and the stop button
            // now targets this one.
            var selected = 0; var cancellation = new CancellationTokenSource(); folderCancellation?.Cancel(); folderCancellation = cancellation;
            // Switches the dialog to the manifest's case and shows its fresh report before any
            // file is opened.
            DispatcherQueue.TryEnqueue(() => { selectedId = manifest.ProjectId; visibleEntries = reportEntries = manifest.Entries; reportList.ItemsSource = visibleEntries.Select(e => e.Label + " · " + e.RelativePath).ToArray(); reportDetail.Text = ""; cancelImport.Visibility = Visibility.Visible; Project(); note.Text = $"準備處理 {manifest.PlannedPages} 份可審閱文件；報告已記錄。"; });
            // The loop ends before the next file once cancellation is requested; the file already
            // being opened is still finished.
            for (int i = 0; i < source.Paths.Length && !cancellation.IsCancellationRequested; i++)
            {
                var sourceFile = source.Paths[i];
                try
                {
                    // selected counts only the files that were opened and attached.
                    var opened = await workflow.Open(sourceFile, cancellation.Token); service.Attach(opened, manifest.ProjectId); selected++;
                }
                catch (Exception exception)
                {
                    // EntryIndexes maps a file's position to its report entry. A failed file marks
                    // that entry as blocked with a redacted reason, and the loop continues with
                    // the next file.
                    manifest.Entries[source.EntryIndexes[i]] = manifest.Entries[source.EntryIndexes[i]] with { Status = FolderImportResult.Blocked, Detail = Redaction.PublicMessage(exception) };
                }
                // After every file, a copy of this import's entries is saved as a checkpoint, so a
                // stop keeps the results so far. A refresh may replace reportEntries meanwhile.
                var checkpoint = manifest with { Entries = [.. manifest.Entries] };
                // Checkpoints between files are retried through WaitForStorage. The final record
                // is written directly, so if it fails the exception leaves the method after
                // finally runs.
                if (i + 1 < source.Paths.Length) await JalriZa.Core.FolderImports.WaitForStorage(() => JalriZa.Core.FolderImports.Record(store, checkpoint));
                else await JalriZa.Core.FolderImports.Record(store, checkpoint);
            }
            // The report is reset here, on the UI thread. The note reports a stopped run when
            // cancellation was requested.
            DispatcherQueue.TryEnqueue(() => { visibleEntries = reportEntries; reportList.ItemsSource = visibleEntries.Select(e => e.Label + " · " + e.RelativePath).ToArray(); reportDetail.Text = ""; Project(); note.Text = (cancellation.IsCancellationRequested ? "匯入已停止；" : "") + $"已加入文件 {selected} 份、保留原樣或略過 {source.Skipped} 項；下方報告可查詢，JalriZa 不會建立複本。"; });
            }
            // Every import, finished, stopped or failed, gives up its count; the stop button hides
            // once none is left, after the updates queued above.
            finally { working--; DispatcherQueue.TryEnqueue(() => { if (working == 0) cancelImport.Visibility = Visibility.Collapsed; }); }
        }
        // Nothing happens if the picker is dismissed, because it then returns null.
        x.Children.Add(Button("選擇資料夾", async () => { var picker = new Windows.Storage.Pickers.FolderPicker { SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary }; InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this)); picker.FileTypeFilter.Add("*"); var folder = await picker.PickSingleFolderAsync(); if (folder != null) await ImportFolder(folder.Path); }));
        x.Children.Add(cancelImport);
        x.Children.Add(foldersChoice);
        // Rescans a folder already registered with the case, using the same import path and
        // report.
        x.Children.Add(Button("讀取已登記資料夾的新、改名與刪除項目", async () => { string folder = foldersChoice.SelectedItem as string ?? throw new InvalidOperationException("請先選擇已加入的資料夾。"); await ImportFolder(folder); }));
        reportQuery.TextChanged += (_, _) => Filter();
        // The bounds check is needed because filtering can leave fewer entries than the index that
        // was selected.
        reportList.SelectionChanged += (_, _) => { if (reportList.SelectedIndex >= 0 && reportList.SelectedIndex < visibleEntries.Count) { var entry = visibleEntries[reportList.SelectedIndex]; reportDetail.Text = entry.RelativePath + "\n" + entry.Detail; } };
        x.Children.Add(Copy("資料夾匯入報告", 16)); x.Children.Add(reportQuery); x.Children.Add(reportList); x.Children.Add(reportDetail);
        // Attaches the job currently open in the main window to the selected case.
        x.Children.Add(Button("加入目前開啟的文件", () => { if (job == null || selectedId == null) throw new InvalidOperationException("請先開啟文件並選擇案件。"); service.Attach(job, selectedId); return Task.CompletedTask; }));
        // Only the case's link is removed. With no row or no case selected, the indexing throws,
        // and the wrapper shows that as a failure note.
        x.Children.Add(Button("移除所選文件；原檔保留", () => { string hash = docs[documents.SelectedIndex].hash; service.Detach(projects[projectList.SelectedIndex].Id, hash); return Task.CompletedTask; }));
        // Opening is refused when the source file is missing or its fingerprint no longer equals
        // the stored hash. On success, the case becomes active and Open runs after the dialog
        // closes.
        x.Children.Add(Button("開啟工作副本", async () => { if (documents.SelectedIndex < 0) throw new InvalidOperationException("請選擇案件文件。"); var selected = docs[documents.SelectedIndex]; var sourceOk = !File.Exists(selected.path); if (!sourceOk) sourceOk = await LocalStore.Fingerprint(selected.path) != selected.hash; if (sourceOk) throw new InvalidDataException("原檔已移動或內容已改變，請更新資料夾或重新指定原檔。"); openSource = selected.path; activeProject = selectedId; leave = true; }));
        x.Children.Add(Button("開啟參照頁面", () => { referenceProject = selectedId ?? throw new InvalidOperationException("請先選擇案件。"); leave = true; return Task.CompletedTask; }));
        x.Children.Add(Button("開啟案件內搜尋與比對", () => { searchProject = selectedId ?? throw new InvalidOperationException("請先選擇案件。"); leave = true; return Task.CompletedTask; }));
        // Requires the selected id to parse as a Guid and the ticks to equal the saved scope, so
        // the batch never runs on a scope that was not saved.
        x.Children.Add(Button("依相同人物與處理方式排入批次處理；失敗可重試或回復", () => { if (!Guid.TryParse(selectedId, out var id)) throw new InvalidOperationException("請先選擇案件。"); if (displayedProject != null && !selection.SetEquals(displayedProject.SelectedWorkingFingerprints)) throw new InvalidOperationException("範圍尚未保存，請先套用處理與分享範圍。"); new JalriZa.Core.BatchProcessing(store, worker).Enqueue(id); batchProject = id; leave = true; return Task.CompletedTask; }));
        // Queues only the selected document for the case; it does not check the saved scope.
        x.Children.Add(Button("選定文件後排入批次處理；名單與人工修正仍保留", () => { if (!Guid.TryParse(selectedId, out var id) || documents.SelectedIndex < 0) throw new InvalidOperationException("請先選擇案件文件。"); new JalriZa.Core.BatchProcessing(store, worker).Enqueue(id, [docs[documents.SelectedIndex].hash]); batchProject = id; leave = true; return Task.CompletedTask; }));
        // Queues nothing; it only opens the batch view for the case.
        x.Children.Add(Button("以 Aster 深色高亮檢視批次處理、產生方式與輸出雜湊", () => { if (!Guid.TryParse(selectedId, out var id)) throw new InvalidOperationException("請先選擇案件。"); batchProject = id; leave = true; return Task.CompletedTask; }));
        // The people rows follow the case's Identities order, so the selected index picks the
        // identity. Single throws if the selected id matches no case.
        x.Children.Add(Button("更新人物名單或別名；舊還原可核准沿用", () => { var project = service.List().Single(p => p.Id == selectedId); if (people.SelectedIndex < 0) throw new InvalidOperationException("請選擇人物。"); service.AddAlias(project.Id, project.Identities[people.SelectedIndex].Id, alias.Text); alias.Text = ""; return Task.CompletedTask; }));
        x.Children.Add(alias);
        x.Children.Add(Copy("已選文件會用於本機 AI 審查、後續處理與工作副本分享。未勾選文件、原件與人工紀錄會保留；會改變範圍的變更都會要求重新分析或重新確認。", 12));
        x.Children.Add(scopeSummary); x.Children.Add(scopeRows);
        // Ticks every document of the displayed case; the scope still has to be saved.
        x.Children.Add(JalriZa.App.MainWindow.Button("全選案件文件", () => { SetSelection(new HashSet<string>(displayedProject?.Documents ?? [])); return Task.CompletedTask; }));
        // Clears every tick.
        x.Children.Add(JalriZa.App.MainWindow.Button("僅選所有工作副本", () => { SetSelection([]); return Task.CompletedTask; }));
        // Ticks the fingerprints that the displayed case suggests; the scope still has to be
        // saved.
        x.Children.Add(JalriZa.App.MainWindow.Button("選用 AI 建議的成品副本", () => { SetSelection(displayedProject?.SuggestedWorkingFingerprints() ?? []); return Task.CompletedTask; }));
        x.Children.Add(Button("保存處理與分享範圍", () => {
            var selectedProject = displayedProject ?? throw new InvalidOperationException("請先選擇案件。");
            // Stores a copy of the ticks, so later ticks do not change the saved set, along with a
            // revision derived from the displayed case.
            service.SetWorkingSelection(selectedProject.Id, new HashSet<string>(selection), JalriZa.Core.Projects.WorkingSelectionRevision(selectedProject));
            note.Text = "已保存處理與分享範圍；未選文件與人工處理紀錄仍保留。";
            return Task.CompletedTask;
        }));
        var zip = Button("匯出匿名化文件與代號索引", async () =>
        {
            // Export requires a selected case that has documents, and the scope must be saved.
            if (selectedId == null || docs.Count == 0) throw new InvalidOperationException("案件尚無文件。");
            if (displayedProject != null && !selection.SetEquals(displayedProject.SelectedWorkingFingerprints)) throw new InvalidOperationException("處理與分享範圍尚未保存，請先按「套用處理與分享範圍」。");
            // The folder sits beside the first document in path order. Its name joins a local
            // timestamp with the first six hex digits of a new Guid, so two exports in the same
            // second still get different names.
            string output = Path.Combine(Path.GetDirectoryName(docs[0].path)!, "JalriZa-AI-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..6]);
            // The bundle is built by the worker for the whole case, and the returned path is
            // revealed.
            JalriZa.App.MainWindow.Reveal((await worker.Request<ExportReply>(new("bundle-folder", selectedId, 0, null, output))).Path);
            note.Text = "已匯出匿名檔名的文件與代號索引；沒有附入原檔或還原檔。";
        });
        x.Children.Add(zip);
        // ImportReceipt is not awaited, so it runs while the dialog stays open, and the dialog is
        // passed to it.
        x.Children.Add(Button("匯入 AI 審核或可信還原資料包；繫於單一來源並保留閉環紀錄", async () => { if (selectedId == null) throw new InvalidOperationException("請先建立或選擇案件。"); var picker = new Windows.Storage.Pickers.FileOpenPicker(); InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this)); picker.FileTypeFilter.Add(Exchange.Extension); var file = await picker.PickSingleFileAsync(); if (file != null) _ = ImportReceipt(selectedId, file.Path, dialog); }));
        x.Children.Add(Copy("姓名代號", 16)); x.Children.Add(people);
        await dialog.ShowAsync();
        // Only the first flag that is set in this order is acted on.
        if (openSource != null) await Open(openSource);
        else if (batchProject != null) await ShowBatchQueue(batchProject.Value, null);
        else if (searchProject != null) await OpenCaseSearch(searchProject);
        else if (referenceProject != null) await ShowCaseReferencesAsync(referenceProject);
        else if (leave) ShowReceipt();
    }
}
