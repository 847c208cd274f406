/*
 * Runs the case dialog around Refresh, which rebuilds the case list, the sorted document rows, the
 * scope check boxes, the folder choice and the import report for selectedId. Buttons are made by
 * ActionButton, whose action either changes the case through service and the worker, or sets leave
 * together with a field such as openSource, batchProject, searchProject or referenceProject and
 * hides the dialog. Handoff states load on a background task after each Refresh; statusGeneration,
 * statusClosed and statusLifetime let a newer refresh or the closing dialog discard its result.
 * The updating flag keeps selection handlers from running while Refresh sets the lists.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.ApplicationModel.DataTransfer;
using JalriZa.Core;

namespace JalriZa.App;

// The case dialog's lists and actions, as the case workspace (MainWindow.Workspace) runs them: an
// action changes the case or records what follows the dialog, and the lists are read again after it.
public sealed partial class MainWindow
{
    private sealed partial class CaseProjectsDialog
    {
        // After a successful action the dialog hides when the action asked to leave; otherwise the
        // lists are read again. A failure is shown under the lists.
        internal Button ActionButton(string title, Func<Task> action) => Button(title, async () =>
        {
            // leave is read only after the action completes, so an action that throws neither
            // hides the dialog nor refreshes it.
            try { await action(); if (leave) dialog.Hide(); else Refresh(); }
            catch (Exception problem) { note.Text = "完成失敗：" + ProcessingErrors.Describe(problem); }
        });

        internal void Refresh()
        {
            // Setting ItemsSource and SelectedIndex below raises ProjectSelectionChanged; updating
            // makes it return early instead of refreshing again.
            updating = true;
            projects = service.List();
            projectList.ItemsSource = projects.Select(p => $"{p.Name}（{p.Documents.Count} 份文件）").ToArray();
            // FindIndex gives -1 when selectedId is null or no longer listed, leaving no row
            // selected and project null.
            projectList.SelectedIndex = projects.ToList().FindIndex(p => p.Id == selectedId);
            var project = displayedProject = projects.FirstOrDefault(p => p.Id == selectedId);
            // ToDictionary throws if History returns the same fingerprint twice, so each
            // fingerprint is expected to appear once.
            var history = owner.store.History().ToDictionary(j => j.Fingerprint);
            // A document with no stored source path shows its fingerprint as its path and has no job.
            docs = project == null ? [] : [.. project.Documents.Select(hash =>
            {
                // The case's own stored path is preferred; the stored job's Source is used only
                // when the case has none.
                var path = project.SourcePaths.GetValueOrDefault(hash) ?? owner.store.Load(hash)?.Source;
                return (hash, path ?? hash, path != null && history.TryGetValue(hash, out var saved) ? saved : null!);
            }).OrderBy(d => d.Item2, StringComparer.OrdinalIgnoreCase)];
            // Each refresh resets the ticks to the saved scope.
            scopeRows.Children.Clear(); scopeChecks.Clear(); scopeSelection = [.. project?.SelectedWorkingFingerprints ?? []];
            foreach (var (hash, path, _) in docs)
            {
                var relationship = project?.OfficeRelationshipLabel(hash);
                // IsChecked is set before the handlers below are attached, so building a row fires
                // no Checked event and does not add to scopeSelection twice.
                var box = new CheckBox { Content = Copy(Path.GetFileName(path) + (relationship == null ? "" : "\n" + relationship), 12), IsChecked = scopeSelection.Contains(hash), HorizontalAlignment = HorizontalAlignment.Stretch };
                box.Checked += (_, _) => { scopeSelection.Add(hash); UpdateScopeSummary(); };
                box.Unchecked += (_, _) => { scopeSelection.Remove(hash); UpdateScopeSummary(); };
                scopeChecks.Add(hash, box); scopeRows.Children.Add(box);
            }
            UpdateScopeSummary();
            foldersChoice.ItemsSource = project?.Folders.ToArray(); if (project?.Folders.Count > 0) foldersChoice.SelectedIndex = 0;
            reportEntries = project?.LastFolderImport?.Entries ?? [];
            // Re-filters the new report entries with the query already typed and clears the detail
            // text.
            ReportQueryChanged(reportQuery, null!);
            // Rows are first shown without handoff states; the background task replaces them.
            documents.ItemsSource = docs.Select(d => Row(d, null)).ToArray();
            DocumentsSelectionChanged(documents, null!);
            people.ItemsSource = project?.Identities.Select(i => $"{i.Original} → {i.Token} · 別名 {string.Join('／', i.Aliases)}").ToArray();
            updating = false;
            if (project == null) return;
            // The handoff states are read off the UI thread; a newer refresh or a closed dialog
            // drops the rows of this one.
            var displayed = docs.ToArray(); var generation = ++statusGeneration;
            statusRequest = Task.Run(async () =>
            {
                try
                {
                    var handoffs = await new AgentHandoffs(owner.store, owner.worker).Status(project.Id, statusLifetime.Token);
                    // The result comes back off the UI thread, so the list is updated through the
                    // window's dispatcher queue.
                    owner.DispatcherQueue.TryEnqueue(() =>
                    {
                        if (statusClosed || generation != statusGeneration) return;
                        // Replacing ItemsSource clears the selection, so the index is saved and
                        // set again.
                        var selected = documents.SelectedIndex;
                        documents.ItemsSource = displayed.Select(d => Row(d, handoffs.FirstOrDefault(h => h.Fingerprint == d.Item1))).ToArray();
                        documents.SelectedIndex = selected;
                    });
                }
                catch (OperationCanceledException) when (statusLifetime.IsCancellationRequested) { }
            });
            statusTasks.Add(statusRequest);
        }

        void RefreshView() => Refresh();

        string Row((string, string, Job) item, AgentHandoffStatusItem? handoff)
        {
            var (hash, path, job) = item;
            var relationship = displayedProject?.OfficeRelationshipLabel(hash);
            // A document with an Office working copy always shows the prompt; otherwise one
            // without a job shows the not-yet-processed text, and only the rest use the job and
            // handoff state.
            var state = displayedProject?.OfficeWorkingDocument(hash) != null ? "請選取工作副本查看辨識與遮蔽進度。" : job == null ? "尚未辨識" : State(job, handoff);
            return Path.GetFileName(path) + (relationship == null ? "" : "\n" + relationship) + "\n" + state;
        }

        void UpdateScopeSummary() => scopeSummary.Text = $"已選 {scopeSelection.Count}／{displayedProject?.Documents.Count ?? 0} 份。原件與人工紀錄保留；新增文件須另行納入。";

        // Ticking a row updates the selection through its Checked and Unchecked handlers.
        void SetScope(HashSet<string> selected) { foreach (var row in scopeChecks) row.Value.IsChecked = selected.Contains(row.Key); UpdateScopeSummary(); }

        CaseProject Selected() => displayedProject ?? throw new InvalidOperationException("請先選擇案件。");

        /// <summary>
        /// selectedId must parse as a Guid; null or any other text gives the same "choose a case"
        /// error.
        /// </summary>
        Guid CaseId() => Guid.TryParse(selectedId, out var id) ? id : throw new InvalidOperationException("請先選擇案件。");

        // Batches and exports run only on the saved scope.
        void RequireSavedScope()
        {
            // SetEquals ignores order: ticks {b, a} match a saved scope {a, b}, while {a} does
            // not.
            if (displayedProject != null && !scopeSelection.SetEquals(displayedProject.SelectedWorkingFingerprints)) throw new InvalidOperationException("範圍尚未保存，請先套用處理與分享範圍。");
        }

        (string, string, Job) SelectedDocument() => documents.SelectedIndex >= 0 && documents.SelectedIndex < docs.Count ? docs[documents.SelectedIndex] : throw new InvalidOperationException("請選擇案件文件。");

        async Task Import(IEnumerable<string> sources)
        {
            if (selectedId == null) throw new InvalidOperationException("請先建立或選擇案件。");
            var importedFolder = false;
            foreach (var source in sources)
            {
                // Folders are scanned into the case and write their own note.
                if (Directory.Exists(source)) { await ImportScanningAppFolder(source); importedFolder = true; continue; }
                var opened = await owner.workflow.Open(source);
                service.Attach(opened, selectedId);
                // When the imported file is the document already open, the main window takes the
                // job just returned by Open.
                if (owner.job?.Fingerprint == opened.Fingerprint) owner.job = opened;
            }
            if (!importedFolder) note.Text = "文件已加入案件。選取後開啟處理；內容相同但改名的文件會接續原紀錄。";
        }

        void ShowImportReport() => ReportQueryChanged(reportQuery, null!);

        internal void ReportQueryChanged(object sender, TextChangedEventArgs e)
        {
            // Contains with an empty query is true, so a blank search lists every entry.
            visibleEntries = [.. reportEntries.Where(entry => entry.RelativePath.Contains(reportQuery.Text, StringComparison.OrdinalIgnoreCase) || entry.Label.Contains(reportQuery.Text, StringComparison.OrdinalIgnoreCase))];
            reportList.ItemsSource = visibleEntries.Select(entry => entry.Label + " · " + entry.RelativePath).ToArray();
            reportDetail.Text = "";
        }

        internal void ReportSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (reportList.SelectedIndex < 0 || reportList.SelectedIndex >= visibleEntries.Count) return;
            var entry = visibleEntries[reportList.SelectedIndex];
            reportDetail.Text = entry.RelativePath + "\n" + entry.Detail;
        }

        internal Task CancelImportAsync() { folderCancellation?.Cancel(); return Task.CompletedTask; }

        internal Task CreateCaseAsync() { selectedId = service.Create(name.Text).Id; name.Text = ""; return Task.CompletedTask; }

        internal Task UseSingleFileModeAsync() { owner.activeProject = null; selectedId = null; leave = true; return Task.CompletedTask; }

        // The jump button shows only for a row that has an Office working copy.
        internal void DocumentsSelectionChanged(object sender, SelectionChangedEventArgs e) =>
            selectWorkingCopy.Visibility = WorkingCopyOf(documents.SelectedIndex) != null ? Visibility.Visible : Visibility.Collapsed;

        string? WorkingCopyOf(int index) => index >= 0 && index < docs.Count ? displayedProject?.OfficeWorkingDocument(docs[index].Item1) : null;

        internal void SelectWorkingCopyClick(object sender, RoutedEventArgs e)
        {
            // FindIndex gives -1 if the working copy is not among the rows, which clears the
            // selection.
            if (WorkingCopyOf(documents.SelectedIndex) is { } target) documents.SelectedIndex = docs.FindIndex(d => d.Item1 == target);
        }

        internal Task AddDocumentsAsync() => ImportFiles();

        internal Task AddFolderAsync() => ImportScanningApp();

        internal Task RefreshSelectedFolderAsync() => ImportScanningAppFolder(foldersChoice.SelectedItem as string ?? throw new InvalidOperationException("請先選擇已加入的資料夾。"));

        internal Task AddCurrentDocumentAsync()
        {
            if (owner.job == null || selectedId == null) throw new InvalidOperationException("請先開啟文件並選擇案件。");
            service.Attach(owner.job, selectedId);
            return Task.CompletedTask;
        }

        // The source must still be where it was and hold the same content before it is opened.
        internal async Task OpenAndProcessAsync()
        {
            var (hash, path, _) = SelectedDocument();
            // The fingerprint is recomputed from the file, so a renamed or edited file at the old
            // path is refused.
            if (!File.Exists(path) || await LocalStore.Fingerprint(path) != hash) throw new InvalidDataException("原檔已移動或內容已改變，請更新資料夾或重新指定原檔。");
            openSource = path; leave = true;
        }

        internal Task ShowReferencesAsync() { referenceProject = Selected(); leave = true; return Task.CompletedTask; }

        internal Task SearchCaseAsync() { searchProject = Selected(); leave = true; return Task.CompletedTask; }

        internal Task BatchWholeCaseAsync()
        {
            // CaseId runs first, so a missing case is reported before an unsaved scope.
            var id = CaseId(); RequireSavedScope();
            new BatchProcessing(owner.store, owner.worker).Enqueue(id);
            batchProject = id; leave = true;
            return Task.CompletedTask;
        }

        internal Task AddSelectedToBatchAsync()
        {
            var id = CaseId(); var (hash, _, _) = SelectedDocument();
            new BatchProcessing(owner.store, owner.worker).Enqueue(id, [hash]);
            batchProject = id; leave = true;
            return Task.CompletedTask;
        }

        internal Task ShowBatchProgressAsync() { batchProject = CaseId(); leave = true; return Task.CompletedTask; }

        internal Task AddAliasAsync()
        {
            // The case is read again from service; the people index matches Identities because
            // Refresh filled that list in the same order.
            var project = service.List().Single(p => p.Id == selectedId);
            if (people.SelectedIndex < 0) throw new InvalidOperationException("請選擇人物。");
            service.AddAlias(project.Id, project.Identities[people.SelectedIndex].Id, alias.Text);
            alias.Text = "";
            return Task.CompletedTask;
        }

        internal Task SelectAllScopeAsync() { SetScope([.. displayedProject?.Documents ?? []]); return Task.CompletedTask; }

        internal Task SelectNoScopeAsync() { SetScope([]); return Task.CompletedTask; }

        internal Task UseWorkingPdfAsync() { SetScope(displayedProject?.SuggestedWorkingFingerprints() ?? []); return Task.CompletedTask; }

        internal Task ApplyScopeAsync()
        {
            var project = Selected();
            // The revision of the case as displayed is passed along with the chosen fingerprints.
            service.SetWorkingSelection(project.Id, [.. scopeSelection], JalriZa.Core.Projects.WorkingSelectionRevision(project));
            note.Text = "已保存處理與分享範圍；未選文件與人工處理紀錄仍保留。";
            return Task.CompletedTask;
        }

        // The folder sits beside the first listed document; its name carries the time and a short
        // random part, so two exports in the same second differ.
        internal async Task ExportAiFolderAsync()
        {
            if (selectedId == null || docs.Count == 0) throw new InvalidOperationException("案件尚無文件。");
            RequireSavedScope();
            // The folder name is the local time as yyyyMMdd-HHmmss followed by the first six hex
            // digits of a new GUID.
            var output = Path.Combine(Path.GetDirectoryName(docs[0].Item2)!, "JalriZa-AI-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..6]);
            Reveal((await owner.worker.Request<ExportReply>(new WorkerRequest("bundle-folder", selectedId, 0, null, output))).Path);
            note.Text = "已匯出匿名檔名的文件與代號索引；沒有附入原檔或還原檔。";
        }

        internal Task RestoreAiDocumentsAsync() => ExportCase();

        internal void ProjectSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignored while Refresh fills the list or when nothing is selected.
            if (updating || projectList.SelectedIndex < 0) return;
            selectedId = projects[projectList.SelectedIndex].Id;
            Refresh();
        }

        internal void DragOverDocuments(object sender, DragEventArgs e)
        {
            // A drop is accepted only as a copy of storage items, and only while no import runs
            // and a case is selected.
            if (!working && selectedId != null && e.DataView.Contains(StandardDataFormats.StorageItems)) e.AcceptedOperation = DataPackageOperation.Copy;
        }

        internal void DropDocuments(object sender, DragEventArgs e) => ImportDrop(sender, e);

        // Closing waits while an import runs.
        internal void DialogClosing(ContentDialog sender, ContentDialogClosingEventArgs e) { if (working) e.Cancel = true; }

        /// <summary>
        /// Marks the dialog closed before cancelling, so a queued handoff result finds statusClosed
        /// set and leaves the list alone.
        /// </summary>
        internal void DialogClosed(ContentDialog sender, ContentDialogClosedEventArgs e) { statusClosed = true; statusLifetime.Cancel(); }
    }
}
