/*
 * Shows two modal dialogs over the main window. The first lists the case's cross-references from a
 * journal the worker returns, filters them by text and runs list, undo, redo, remove and resolve
 * requests one at a time. When that dialog is hidden for a jump, a new reference or an edit, the
 * method first awaits the last request and then opens the passage, or runs the metadata editor and
 * shows the dialog again. The second runs a local reading request on the current job's source with
 * progress and a stop button, and opens the chosen point's source when the primary button closes
 * it. Both dialogs set a closed flag on Closed so late results leave their controls alone.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using JalriZa.Core;
using Windows.System;

namespace JalriZa.App;

public sealed partial class MainWindow
{
    /// <summary>
    /// Each pass of the loop builds a fresh dialog. selectedId and filter sit outside the loop, so
    /// the search text and the selection survive an edit. For example, after the metadata editor
    /// returns, the next pass reloads the journal, reapplies the old filter and reselects the
    /// returned id.
    /// </summary>
    private async Task ShowCaseReferencesAsync(string project)
    {
        if (busy) return;
        string? selectedId = null;
        var filter = "";
        // windowClosed is checked on every pass, so no dialog reopens after the main window has
        // closed.
        while (!windowClosed)
        {
            // There is one token source per pass. It is disposed when the pass ends and cancelled
            // only when the dialog closes without a follow-up.
            using var lifetime = new CancellationTokenSource();
            var token = lifetime.Token;
            CaseReferenceJournal? snapshot = null;
            var running = false;
            var closed = false;
            var rebuilding = false;
            // Holds the follow-up chosen before the dialog was hidden: "jump", "new" or "edit". It
            // stays null when the user closes the dialog.
            string? next = null;
            CaseReference? edit = null;
            CaseSearchHit? jump = null;
            // Holds the last started request, so the code after ShowAsync can wait for it before
            // acting on next.
            var loading = Task.CompletedTask;
            var query = new TextBox { PlaceholderText = "搜尋引用名稱、檔名或內容", Text = filter };
            var list = new ListView
            {
                Height = Math.Max(130, Math.Min(240, root.ActualHeight * 0.25)),
                SelectionMode = ListViewSelectionMode.Single
            };
            var summary = Copy("正在讀取引用…", 12);
            var title = Copy("選取引用查看兩端內容", 18);
            var note = Copy("", 12);
            var from = Copy("", 12);
            var to = Copy("", 12);
            var message = Copy("", 12);
            var content = new StackPanel { Spacing = 12 };
            content.Children.Add(Copy("把條款、證詞與其他原文位置連起來。引用只存於本機案件，原件不變；此處仍含未遮蔽文字。", 12));
            var tools = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            content.Children.Add(tools);
            content.Children.Add(summary);
            content.Children.Add(query);
            content.Children.Add(list);
            content.Children.Add(title);
            content.Children.Add(note);
            // Width is the window width less 40, kept between 320 and 900. A 700-wide window gives
            // 660.
            var dialog = new ContentDialog
            {
                XamlRoot = root.XamlRoot, Title = "案件引用", CloseButtonText = "關閉",
                MaxWidth = Math.Max(320, Math.Min(900, root.ActualWidth - 40)),
                Content = new ScrollViewer
                {
                    Content = content,
                    MaxHeight = Math.Max(200, root.ActualHeight - 170),
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
                }
            };
            // Each button starts with a no-op action; the Click handlers attached near the end of
            // the pass give it its work.
            var reload = Button("重新讀取", () => Task.CompletedTask);
            var add = Button("新增引用…", () => Task.CompletedTask);
            var undo = Button("復原 Ctrl+Z", () => Task.CompletedTask);
            var redo = Button("重做 Ctrl+Y", () => Task.CompletedTask);
            var start = Button("前往引用起點原文", () => Task.CompletedTask);
            var end = Button("前往引用終點原文", () => Task.CompletedTask);
            var change = Button("編輯引用…", () => Task.CompletedTask);
            var remove = Button("移除引用", () => Task.CompletedTask);
            tools.Children.Add(reload);
            tools.Children.Add(add);
            var history = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            history.Children.Add(undo);
            history.Children.Add(redo);
            // Index 0 is the intro text and index 1 is the tools row, so the undo and redo row
            // lands directly under the tools, above the summary.
            content.Children.Insert(2, history);
            content.Children.Add(from);
            content.Children.Add(start);
            content.Children.Add(to);
            content.Children.Add(end);
            var edits = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            edits.Children.Add(change);
            edits.Children.Add(remove);
            content.Children.Add(edits);
            content.Children.Add(Copy("操作自動保存，可跨日復原。移除只影響連結，不刪除文件或遮蔽決定。檔名為建立時的名稱，跳轉會核對案件中的目前原件。", 12));
            content.Children.Add(message);
            // The journal on screen, and the references the filter leaves in the list.
            CaseReference[] references = [], shown = [];
            // Returns null when nothing is selected (index -1) or when the index falls outside the
            // filtered array.
            CaseReference? Selected() => list.SelectedIndex >= 0 && list.SelectedIndex < shown.Length ? shown[list.SelectedIndex] : null;
            void RefreshCaseReferenceControls()
            {
                var selected = Selected();
                title.Text = selected?.Label ?? "選取引用查看兩端內容";
                note.Text = selected?.Note ?? "";
                from.Text = selected is null ? "" : $"起點：{selected.From.SourceName} · {selected.From.Location}\n{selected.From.Quote}";
                to.Text = selected is null ? "" : $"終點：{selected.To.SourceName} · {selected.To.Location}\n{selected.To.Quote}";
                reload.IsEnabled = !running;
                add.IsEnabled = !running && snapshot != null;
                // Undo needs at least one applied edit, and redo needs the cursor to be short of
                // the edit count. With cursor 3 of 5 edits both are on; with cursor 5, redo is
                // off.
                undo.IsEnabled = !running && snapshot is { Cursor: > 0 };
                redo.IsEnabled = !running && snapshot != null && snapshot.Cursor < snapshot.Edits.Length;
                start.IsEnabled = end.IsEnabled = change.IsEnabled = remove.IsEnabled = !running && selected != null;
            }
            void ShowCaseReferenceList()
            {
                // The list is rebuilt under this flag so its selection events do not move selectedId.
                rebuilding = true;
                // An empty term after trimming matches every reference.
                var term = query.Text.Trim();
                bool Has(string? text) => text?.Contains(term, StringComparison.OrdinalIgnoreCase) == true;
                shown = references.Where(r => term.Length == 0 || Has(r.Label) || Has(r.Note) || Has(r.From.SourceName) || Has(r.To.SourceName) || Has(r.From.Quote) || Has(r.To.Quote)).ToArray();
                list.ItemsSource = shown.Select(r => $"{r.Label} · {r.From.SourceName} → {r.To.SourceName}").ToArray();
                // FindIndex gives -1 when the remembered id is null or filtered out, which clears
                // the list selection without touching selectedId.
                list.SelectedIndex = Array.FindIndex(shown, r => r.Id == selectedId);
                // For example, "共 12 則引用，符合 3 則" when a filter is active, or only the total when
                // it is not.
                summary.Text = term.Length == 0 ? $"共 {references.Length} 則引用" : $"共 {references.Length} 則引用，符合 {shown.Length} 則";
                rebuilding = false;
                RefreshCaseReferenceControls();
            }
            // One request at a time; the buttons stay off while it runs.
            async Task RunCaseReference(string label, Func<Task> work)
            {
                // A second request, or one after closing, is dropped rather than queued.
                if (running || closed) return;
                running = true; message.Text = label; RefreshCaseReferenceControls();
                // Cancellation comes only from closing the dialog, so it is swallowed without a
                // message.
                try { await work(); if (!closed) message.Text = ""; }
                catch (OperationCanceledException) { }
                catch (Exception error) { if (!closed) message.Text = UiOperation.ErrorMessage(error); }
                finally { running = false; if (!closed) RefreshCaseReferenceControls(); }
            }
            // Every edit answers with the journal as saved, which replaces the one on screen.
            async Task ApplyCaseReference(CaseReferenceCommand command)
            {
                // Uses this pass's token, so closing without a follow-up cancels the wait.
                var journal = await ReferenceRequest<CaseReferenceJournal>(project, command, token);
                if (closed) return;
                // snapshot and references are always replaced together, keeping the undo/redo
                // state and the list from the same journal.
                snapshot = journal; references = journal.References();
                ShowCaseReferenceList();
            }
            // Every request is stored in loading, so the last one is the one awaited after the
            // dialog hides.
            void LoadCaseReferences() => loading = RunCaseReference("正在讀取引用…", () => ApplyCaseReference(new("list")));
            void ReloadCaseReferences(object sender, RoutedEventArgs e) => LoadCaseReferences();
            // The revision of the journal on screen goes with undo, redo and remove; nothing is
            // sent before the first load fills snapshot.
            void UndoCaseReference(object sender, RoutedEventArgs e) { if (snapshot is { } current) loading = RunCaseReference("正在復原…", () => ApplyCaseReference(new("undo", current.Revision))); }
            void RedoCaseReference(object sender, RoutedEventArgs e) { if (snapshot is { } current) loading = RunCaseReference("正在重做…", () => ApplyCaseReference(new("redo", current.Revision))); }
            void RemoveCaseReference(object sender, RoutedEventArgs e) { if (snapshot is { } current && Selected() is { } reference) loading = RunCaseReference("正在移除引用…", () => ApplyCaseReference(new("remove", current.Revision, Id: reference.Id))); }
            // The worker checks the cited passage against the case's current original before the
            // dialog closes and the passage opens.
            void JumpToCaseReference(string side)
            {
                if (Selected() is not { } reference) return;
                loading = RunCaseReference("正在核對原文位置…", async () =>
                {
                    // Revision is null if no journal has loaded yet, and Side is "from" or "to"
                    // from the two jump buttons.
                    var hit = await ReferenceRequest<CaseSearchHit>(project, new("resolve", snapshot?.Revision, Id: reference.Id, Side: side), token);
                    if (closed) return;
                    // next is set before Hide, so the Closing handler sees a follow-up and does
                    // not cancel the token.
                    jump = hit; next = "jump"; dialog.Hide();
                });
            }
            void JumpToCaseReferenceStart(object sender, RoutedEventArgs e) => JumpToCaseReference("from");
            void JumpToCaseReferenceEnd(object sender, RoutedEventArgs e) => JumpToCaseReference("to");
            // A null edit tells the metadata editor to create a reference rather than change one.
            void AddCaseReference(object sender, RoutedEventArgs e) { if (running || snapshot == null) return; edit = null; next = "new"; dialog.Hide(); }
            void ChangeCaseReference(object sender, RoutedEventArgs e) { if (running || Selected() is not { } reference) return; edit = reference; next = "edit"; dialog.Hide(); }
            // Ignored during a rebuild, so filtering away the selected row does not forget which
            // reference was chosen.
            void CaseReferenceSelected(object sender, SelectionChangedEventArgs e) { if (rebuilding) return; selectedId = Selected()?.Id; RefreshCaseReferenceControls(); }
            // Saved outside the loop so the next pass starts with the same search.
            void CaseReferenceFilterChanged(object sender, TextChangedEventArgs e) { filter = query.Text; ShowCaseReferenceList(); }
            void AddCaseReferenceShortcut(VirtualKey key, string action)
            {
                var accelerator = new Microsoft.UI.Xaml.Input.KeyboardAccelerator { Key = key, Modifiers = VirtualKeyModifiers.Control };
                // Both shortcuts route through the same handlers as the buttons, so
                // RunCaseReference still refuses them while a request runs.
                accelerator.Invoked += (_, args) =>
                {
                    // A focused text box keeps its own undo.
                    if (Microsoft.UI.Xaml.Input.FocusManager.GetFocusedElement(dialog.XamlRoot) is TextBox) return;
                    args.Handled = true;
                    if (action == "undo") UndoCaseReference(dialog, new RoutedEventArgs()); else RedoCaseReference(dialog, new RoutedEventArgs());
                };
                content.KeyboardAccelerators.Add(accelerator);
            }
            // Closing without a follow-up stops the request still running.
            void CaseReferencesClosing(ContentDialog sender, ContentDialogClosingEventArgs args) { if (next is null) lifetime.Cancel(); }
            // Set after Closing, so work that finishes later skips all UI updates.
            void CaseReferencesClosed(ContentDialog sender, ContentDialogClosedEventArgs args) => closed = true;
            void CaseReferencesOpened(ContentDialog sender, ContentDialogOpenedEventArgs args) => query.Focus(FocusState.Programmatic);
            reload.Click += ReloadCaseReferences;
            undo.Click += UndoCaseReference;
            redo.Click += RedoCaseReference;
            remove.Click += RemoveCaseReference;
            start.Click += JumpToCaseReferenceStart;
            end.Click += JumpToCaseReferenceEnd;
            add.Click += AddCaseReference;
            change.Click += ChangeCaseReference;
            list.SelectionChanged += CaseReferenceSelected;
            query.TextChanged += CaseReferenceFilterChanged;
            AddCaseReferenceShortcut(VirtualKey.Z, "undo");
            AddCaseReferenceShortcut(VirtualKey.Y, "redo");
            dialog.Closing += CaseReferencesClosing;
            dialog.Closed += CaseReferencesClosed;
            dialog.Opened += CaseReferencesOpened;
            // The first list request starts before the dialog shows, and its result fills the list
            // once it arrives.
            LoadCaseReferences();
            // Returns when the user closes the dialog or a handler hides it.
            await dialog.ShowAsync();
            // After a jump this waits for the resolve request that hid the dialog; otherwise it
            // waits for whatever request was last started.
            await loading;
            if (next == "jump" && jump != null)
            {
                // The project is recorded before Open, so the opened passage belongs to this case.
                activeProject = project;
                await Open(jump.Source, jump, null, true, null);
                return;
            }
            if ((next is "new" or "edit") && snapshot != null)
            {
                // A null result from the editor keeps the previous selection. continue then
                // reshows the dialog, which reloads the journal.
                selectedId = await EditReferenceMetadata(project, null!, null!, null!, snapshot.Revision, edit) ?? selectedId;
                continue;
            }
            // A plain close, or a follow-up without a journal, ends the loop.
            return;
        }
    }

    /// <summary>
    /// Needs a current job and captures its source once, so every run in this dialog reads the same
    /// file.
    /// </summary>
    private async Task ShowDocumentReadingAsync()
    {
        if (busy || job == null) return;
        var source = job.Source;
        // Index 0 asks for points and answers, and index 1 sets ReviewTerms for the term check.
        var mode = new ComboBox { ItemsSource = new[] { "摘要與問答", "疑慮用語檢查" }, SelectedIndex = 0 };
        var question = new TextBox { PlaceholderText = "留空整理重點，或輸入想詢問的問題", MaxLength = 1000 };
        var message = Copy("只在本機閱讀原文與已保存 OCR，略過已移除頁面。摘要可能含個資，不能直接當成匿名文件交付 AI。", 12);
        var progress = new ProgressBar { Visibility = Visibility.Collapsed };
        // Items display their Text property; the selection handler reads the full AssistancePoint.
        var points = new ListView
        {
            SelectionMode = ListViewSelectionMode.Single, DisplayMemberPath = "Text",
            MaxHeight = Math.Max(100, Math.Min(230, root.ActualHeight * 0.25))
        };
        var quote = new TextBox
        {
            IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 80, MaxHeight = 170
        };
        var location = Copy("", 12);
        var notice = Copy("引用已對回原文，不代表 AI 解讀必然正確。尚不納入排列工具新增的頁面。", 12);
        var running = false;
        var closed = false;
        // Counts runs, so a progress update from an older run can be told apart from the current
        // one.
        var generation = 0;
        CancellationTokenSource? pending = null;
        // Cancels only the run in progress; with nothing pending it does nothing.
        Task StopDocumentReadingAsync() { pending?.Cancel(); return Task.CompletedTask; }
        var submit = Button("整理重點", () => Task.CompletedTask);
        var stop = Button("停止", StopDocumentReadingAsync);
        stop.IsEnabled = false;
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        actions.Children.Add(submit);
        actions.Children.Add(stop);
        var content = new StackPanel { Spacing = 12 };
        foreach (var element in new UIElement[]
                 {
                     Copy(Path.GetFileName(source), 12), message, mode, question, actions, progress, points, location,
                     quote, notice
                 })
            content.Children.Add(element);
        // The primary button stays off until a point is selected and no run is active.
        var dialog = new ContentDialog
        {
            XamlRoot = root.XamlRoot, Title = "本機文件閱讀", PrimaryButtonText = "查看來源", CloseButtonText = "關閉",
            IsPrimaryButtonEnabled = false,
            MaxWidth = Math.Max(320, Math.Min(800, root.ActualWidth - 40)),
            Content = new ScrollViewer { Content = content, MaxHeight = Math.Max(160, root.ActualHeight - 180) }
        };
        // Reading runs in the worker on the local text; a newer run makes an older one stale.
        async void SubmitDocumentReading(object sender, RoutedEventArgs e)
        {
            if (running || closed) return;
            // Disposed when this handler returns; pending is cleared in finally first, so Stop
            // never reaches a disposed source.
            using var cancellation = new CancellationTokenSource();
            pending = cancellation;
            var attempt = ++generation;
            running = true;
            submit.IsEnabled = question.IsEnabled = mode.IsEnabled = dialog.IsPrimaryButtonEnabled = false;
            stop.IsEnabled = true;
            // Clears the previous results, so a failed or stopped run leaves nothing stale on
            // screen.
            points.ItemsSource = null; quote.Text = ""; location.Text = "";
            progress.Value = 0; progress.Visibility = Visibility.Visible;
            message.Text = "準備本機摘要…";
            try
            {
                // The trimmed question and the ReviewTerms flag from the mode box are the only
                // inputs taken from the dialog.
                var result = await worker.Request<AssistanceResult>(
                    new WorkerRequest("document-assist", source, 0, store.LoadSettings(), null, null, 1600, null, null, null, null, null, null, question.Text.Trim(), ReviewTerms: mode.SelectedIndex == 1),
                    cancellation.Token,
                    update => DispatcherQueue.TryEnqueue(() =>
                    {
                        // Updates are marshalled to the UI thread and dropped after closing, after
                        // stopping, or when a newer run has begun.
                        if (closed || !running || generation != attempt || cancellation.IsCancellationRequested) return;
                        // Maximum is at least 1, so a zero Total still gives a valid range. For
                        // example, 3 completed of 10 fills 30%.
                        progress.Maximum = Math.Max(1L, update.Total); progress.Value = update.Completed; message.Text = update.Stage;
                    }),
                    TimeSpan.FromHours(6), TimeSpan.FromMinutes(5));
                // A stop pressed after the result arrived still discards it and shows the stopped
                // message.
                cancellation.Token.ThrowIfCancellationRequested();
                if (closed) return;
                points.ItemsSource = result.Points;
                // Picks one of four messages from two facts: whether any points came back and
                // whether this was a term check.
                message.Text = result.Points.Length == 0
                    ? result.ReviewTerms ? "本次未提出候選；不代表已排除所有風險。" : "這份可讀取內容中沒有找到可引用的答案。"
                    : result.ReviewTerms ? $"已列出 {result.Points.Length} 個待核對候選；選取後查看原文與理由。" : $"已整理 {result.Points.Length} 個重點；選取後查看來源引用。";
                if (result.CoverageWarnings.Length != 0) message.Text += "\n" + string.Join("\n", result.CoverageWarnings);
                // Selecting the first point fills the quote and location through the selection
                // handler.
                if (result.Points.Length != 0) points.SelectedIndex = 0;
            }
            catch (OperationCanceledException) { if (!closed) message.Text = "已停止整理；原文件與遮蔽進度未變更。"; }
            catch (Exception failure) { if (!closed) message.Text = UiOperation.ErrorMessage(failure); }
            finally
            {
                // Reset even after closing, so the flags stay consistent.
                running = false; pending = null;
                if (!closed)
                {
                    submit.IsEnabled = question.IsEnabled = mode.IsEnabled = true;
                    stop.IsEnabled = false; progress.Visibility = Visibility.Collapsed;
                    // Re-enabled only if a point is selected, since the selection handler kept it
                    // off while running.
                    dialog.IsPrimaryButtonEnabled = points.SelectedItem is AssistancePoint;
                }
            }
        }
        void DocumentReadingModeChanged(object sender, SelectionChangedEventArgs e) =>
            submit.Content = mode.SelectedIndex == 1 ? "檢查用語" : "整理重點";
        void DocumentReadingQuestionChanged(object sender, TextChangedEventArgs e) =>
            submit.Content = mode.SelectedIndex == 1 ? "檢查用語" : question.Text.Trim().Length == 0 ? "整理重點" : "詢問";
        // Enter in the question box starts the run.
        void DocumentReadingQuestionKeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
        {
            // Enter is left alone while running, so the text box still receives it.
            if (e.Key != VirtualKey.Enter || running) return;
            e.Handled = true;
            // Goes through the same checks as the button, including the closed flag.
            SubmitDocumentReading(sender, new RoutedEventArgs());
        }
        void DocumentReadingPointSelected(object sender, SelectionChangedEventArgs e)
        {
            // Null when the list was cleared for a new run, which empties the quote and location.
            var point = points.SelectedItem as AssistancePoint;
            quote.Text = point?.Quote ?? "";
            location.Text = point is null ? "" : $"{Path.GetFileName(point.Source.Source)} · {point.Source.Location}";
            dialog.IsPrimaryButtonEnabled = !running && point is not null;
        }
        // Closing also cancels any running request so the worker stops.
        void DocumentReadingClosed(ContentDialog sender, ContentDialogClosedEventArgs args) { closed = true; pending?.Cancel(); }
        submit.Click += SubmitDocumentReading;
        mode.SelectionChanged += DocumentReadingModeChanged;
        question.TextChanged += DocumentReadingQuestionChanged;
        question.KeyDown += DocumentReadingQuestionKeyDown;
        points.SelectionChanged += DocumentReadingPointSelected;
        dialog.Closed += DocumentReadingClosed;
        // Only the primary button, which needs a selected point, leads on to opening a source.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        if (points.SelectedItem is not AssistancePoint point) return;
        // Opens the file named by the point's source at the cited location.
        await Open(point.Source.Source, point.Source, null, true, null);
    }
}
