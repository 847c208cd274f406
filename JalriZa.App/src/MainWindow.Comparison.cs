/*
 * Opens a separate window that compares two document versions, either by page appearance or by
 * extracted text, and keeps a saved reading position. The constructor lays out the controls and
 * wires the handlers. A move in the list or on a page goes through Go and ShowSelection to the two
 * page panes; in text mode, ShowText also works out the word-level changes in the background.
 * Shared fields decide what each step may do: running, closing, visual and state. An inline
 * generation counter lets late background results be dropped. SaveState either arms a two-second
 * timer or writes at once through a session writer, and SaveCompletion reports how that write
 * ended.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using JalriZa.Core;

namespace JalriZa.App;

public sealed partial class MainWindow
{
    // Each comparison window keeps its own sources, results and private workspace.
    private async Task ShowPdfComparison() => await new ComparisonWindowContext(this).Closed;

    private sealed partial class ComparisonWindowContext
    {
        /// <summary>
        /// Supplies the store root for the workspace folder, the worker that every request goes
        /// through, and the file chooser.
        /// </summary>
        readonly MainWindow owner;
        readonly Window window = new() { Title = "比較文件版本" };
        readonly Grid root = new();
        readonly ContentControl contentHost = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch };
        readonly ListView list = new() { SelectionMode = ListViewSelectionMode.Single, Width = 260 };
        readonly ComboBox mode = new() { Items = { "外觀比較", "文字比較" }, SelectedIndex = 0 };
        readonly Button start = new() { Content = "開始比較", IsEnabled = false }, history = new() { Content = "比較紀錄…" },
            resetPairs = new() { Content = "還原自動配對" }, comparePair = new() { Content = "比較目前兩頁" },
            retrySave = new() { Content = "重試保存", Visibility = Visibility.Collapsed }, discardClose = new() { Content = "不保存並關閉", Visibility = Visibility.Collapsed };
        readonly TextBlock leftName = new() { Text = "原版本：未選擇" }, rightName = new() { Text = "新版本：未選擇" },
            note = new() { TextWrapping = TextWrapping.Wrap }, count = new() { Text = "選擇兩份文件後開始比較。" }, saveNote = new() { TextWrapping = TextWrapping.Wrap };
        readonly ProgressBar progress = new() { IsIndeterminate = true, Visibility = Visibility.Collapsed };
        readonly ComparisonPagePane left = new(true), right = new(false);
        readonly ComparisonWorkspace workspace;
        /// <summary>
        /// Renders run under this token, and ShowText links its own cancellation source to it, so
        /// cancelling either one stops the inline work.
        /// </summary>
        readonly CancellationTokenSource lifetime = new();
        /// <summary>
        /// ShowPdfComparison awaits this task, so the caller resumes only when it completes.
        /// </summary>
        readonly TaskCompletionSource closed = new();
        /// <summary>
        /// SaveState(false) restarts this timer on every call. In a burst of moves, only the last
        /// one leads to a write, two seconds after the moves stop.
        /// </summary>
        readonly DispatcherTimer saveTimer = new() { Interval = TimeSpan.FromSeconds(2) };
        readonly List<Window> historyWindows = [];
        /// <summary>
        /// Each is null when no comparison or inline computation of its kind is in flight.
        /// </summary>
        CancellationTokenSource? comparison, inlineWork;
        /// <summary>
        /// CancelImageSearch increments inlineGeneration. ShowText compares the value it captured
        /// with the current one after its await and discards its result on a mismatch.
        /// </summary>
        int generation, inlineGeneration;
        int? restoringModeIndex;
        /// <summary>
        /// Incremented for each immediate save and handed to the session writer along with the
        /// reading state.
        /// </summary>
        long saveSequence;
        bool running, closing, allowClose, savingClose, changingList, visualMode = true;
        string? beforeSource, afterSource;
        /// <summary>
        /// Only one of visual and state is used at a time. Go, ShowSelection and SaveState all try
        /// visual first and fall back to the text navigation.
        /// </summary>
        ComparisonSource? preparedBefore, preparedAfter;
        ComparisonNavigation? state;
        VisualComparisonNavigation? visual;
        /// <summary>
        /// inlineFor is the difference that inline and inlineFailed describe. inline stays null
        /// while that difference's computation is pending.
        /// </summary>
        ComparisonDifference? inlineFor;
        ComparisonInlineResult? inline;
        bool inlineFailed;
        /// <summary>
        /// Created lazily on the first immediate save. SetResultsStale drops it, so the next
        /// results are written as a new session.
        /// </summary>
        ComparisonSessionWriter? sessionWriter;
        /// <summary>
        /// The most recent save task; SaveCompletion reports success only while it is still this
        /// one.
        /// </summary>
        Task? latestSave;

        internal Task Closed => closed.Task;

        public ComparisonWindowContext(MainWindow owner)
        {
            this.owner = owner;
            workspace = new(Path.Combine(owner.store.Root, "ComparisonTemp"));
            var pickBefore = new Button { Content = "選擇原版本…" };
            var pickAfter = new Button { Content = "選擇新版本…" };
            var previous = new Button { Content = "上一處" };
            var next = new Button { Content = "下一處" };
            var sources = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
                Children = { pickBefore, leftName, pickAfter, rightName, mode, start, history } };
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
                Children = { previous, next, resetPairs, comparePair, saveNote, retrySave, discardClose } };
            var body = new Grid { ColumnSpacing = 8, RowSpacing = 8, Padding = new Thickness(16) };
            // Five rows: sources, status, progress, a stretching row for the list and both panes,
            // and actions.
            foreach (var height in new[] { GridLength.Auto, GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto })
                body.RowDefinitions.Add(new() { Height = height });
            body.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            body.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            body.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            var status = new StackPanel { Spacing = 4, Children = { note, count } };
            // Each tuple is (element, row, column, column span). The list takes the auto-width
            // first column, and the two panes share the rest equally.
            foreach (var (element, row, column, span) in new (FrameworkElement, int, int, int)[] {
                (sources, 0, 0, 3), (status, 1, 0, 3), (progress, 2, 0, 3), (list, 3, 0, 1), (left.Root, 3, 1, 1), (right.Root, 3, 2, 1), (actions, 4, 0, 3) })
            {
                Grid.SetRow(element, row); Grid.SetColumn(element, column); Grid.SetColumnSpan(element, span);
                body.Children.Add(element);
            }
            contentHost.Content = body;
            root.Children.Add(contentHost);
            window.Content = root;
            note.Text = AvailabilityText();
            // visual is still null here, so UpdateSaveState leaves the pair buttons disabled until
            // a visual comparison exists.
            left.Clear(); right.Clear(); UpdateSaveState();
            pickBefore.Click += PickBeforeClicked;
            pickAfter.Click += PickAfterClicked;
            start.Click += Compare_Click;
            history.Click += async (_, _) => await OpenHistoryAsync();
            mode.SelectionChanged += ModeChanged;
            list.SelectionChanged += ListSelectionChanged;
            previous.Click += PreviousClicked;
            next.Click += NextClicked;
            resetPairs.Click += ResetPairsClicked;
            comparePair.Click += ComparePairClicked;
            retrySave.Click += RetrySaveClicked;
            discardClose.Click += DiscardCloseClicked;
            // Each pane reports a page number; the flag tells Go whether the page belongs to the
            // original (left) or the new version (right).
            left.Navigate = page => Go(page, true);
            right.Navigate = page => Go(page, false);
            // SaveState(true) stops the timer first, so each tick writes once and does not repeat.
            saveTimer.Tick += (_, _) => { SaveState(true); SaveCompletion(); };
            window.AppWindow.Closing += AppWindowClosing;
            window.Closed += WindowClosed;
            WindowLayout.Size(window, owner, 1280, 860);
            window.Activate();
        }

        Task<string?> Choose(string[] types) => owner.Choose(types);

        Task<T> WorkAsync<T>(WorkerRequest request, CancellationToken token) => owner.worker.Request<T>(request, token);

        // Work that reads or writes the private workspace is counted by it, so closing never
        // deletes files a worker is still using.
        Task<T> RunWorkerAsync<T>(WorkerRequest request, CancellationToken token, Action<WorkerProgress>? progress = null, TimeSpan? timeout = null) =>
            workspace.Run(() => owner.worker.Request<T>(request, token, progress, timeout));

        /// <summary>
        /// Progress can arrive off the UI thread, so the update is queued on the dispatcher. It is
        /// ignored once closing has begun or when no comparison is running. A stage of "比對" with 3
        /// of 10 done shows "比對：3／10 · 可取消".
        /// </summary>
        void Progress(WorkerProgress p) => root.DispatcherQueue.TryEnqueue(() =>
        {
            if (!closing && running) count.Text = $"{p.Stage}：{p.Completed}／{p.Total} · 可取消";
        });

        /// <summary>
        /// Renders through RunWorkerAsync so the workspace counts the work, with the longest edge
        /// capped at 1600.
        /// </summary>
        Task<Raster> Render(string source, int page, string hash, CancellationToken token) =>
            RunWorkerAsync<Raster>(new WorkerRequest("render", source, page, MaxEdge: 1600), token);

        /// <summary>
        /// Adds the format warning only when both sources are chosen and their extensions differ,
        /// ignoring case. For example, a.pdf against b.docx warns, while a.PDF against b.pdf does
        /// not.
        /// </summary>
        string AvailabilityText() =>
            (visualMode ? "外觀比較逐頁比對版面，可手動指定配對頁。" : "文字比較比對可擷取的文字，掃描頁需先辨識文字。")
            + (beforeSource != null && afterSource != null && !string.Equals(Path.GetExtension(beforeSource), Path.GetExtension(afterSource), StringComparison.OrdinalIgnoreCase)
                ? " 兩份文件格式不同，排版差異未必是內容變更。" : "");

        // No deletion countdown is started in this window, so there is nothing to stop.
        void CancelDeletionCountdown() { }

        // Replaced results are saved as they stood; the next result starts a new record.
        void SetResultsStale(bool stale)
        {
            // The results being replaced are written at once, and the writer is cleared. The list
            // stays disabled while results are stale.
            if (stale) { SaveState(true); SaveCompletion(); sessionWriter = null; }
            list.IsEnabled = !stale;
        }

        void CancelImageSearch(bool reset)
        {
            // The counter is bumped before cancelling, so a ShowText that is resuming discards its
            // result even if cancellation arrives late.
            ++inlineGeneration; inlineWork?.Cancel(); inlineWork = null; inlineFor = null; inline = null;
            if (reset) { left.Clear(); right.Clear(); }
        }

        void CancelComparison()
        {
            // Restores the start button and hides progress; UpdateSaveState then re-enables the
            // mode and history controls.
            comparison?.Cancel(); comparison = null; running = false;
            start.Content = "開始比較"; progress.Visibility = Visibility.Collapsed; UpdateSaveState();
        }

        void UpdateSaveState()
        {
            // The pair tools apply only to visual comparisons, and are off while a comparison runs
            // or a close is saving.
            resetPairs.IsEnabled = comparePair.IsEnabled = !running && !savingClose && visual != null;
            mode.IsEnabled = history.IsEnabled = !running && !savingClose;
        }

        void Go(int page, bool before)
        {
            // The navigation returns true only when the selection moved. A false result, or null
            // when there is no navigation, leaves the panes as they are.
            if ((visual != null ? visual.Go(page, before) : state?.Go(page, before)) == true) ShowSelection();
        }

        void ShowSelection()
        {
            UpdateSaveState();
            // Without both prepared sources and a navigation there is nothing to show, so the
            // panes and inline state are cleared.
            if (preparedBefore is not { } before || preparedAfter is not { } after || (visual == null && state == null)) { CancelImageSearch(true); return; }
            if (visual != null) { _ = left.ShowVisual(visual, before.Pdf, Render, lifetime.Token); _ = right.ShowVisual(visual, after.Pdf, Render, lifetime.Token); }
            else ShowText(state!, before, after);
            var index = visual?.SelectedIndex ?? state?.SelectedIndex;
            // While a comparison runs, the progress text is left in place. Otherwise, selected
            // index 2 of 5 items reads "第 3／5 處差異".
            if (!running) count.Text = list.Items.Count == 0 ? "沒有找到差異。" : index is int i ? $"第 {i + 1}／{list.Items.Count} 處差異" : $"共 {list.Items.Count} 處差異";
            // Saves are deferred here, so stepping quickly through differences writes only once.
            SaveState(false);
        }

        // The word-level changes of the selected difference are worked out once, off the UI thread,
        // and shown when they arrive.
        async void ShowText(ComparisonNavigation navigation, ComparisonSource before, ComparisonSource after)
        {
            // Draws both panes with whatever inline result is current, each side measuring text
            // geometry from its own source.
            void Present() =>
                (_, _) = (left.Show(navigation, before.Pdf, inline, inlineFailed, Render, (page, token) => TextGeometry(before, page, token), lifetime.Token),
                    right.Show(navigation, after.Pdf, inline, inlineFailed, Render, (page, token) => TextGeometry(after, page, token), lifetime.Token));
            var selected = navigation.Selected;
            // The same difference is already computed or pending, so the panes are only redrawn.
            if (selected == null || ReferenceEquals(selected, inlineFor)) { Present(); return; }
            // Clears the old inline state and bumps the generation without blanking the panes.
            CancelImageSearch(false);
            inlineFor = selected; inlineFailed = false;
            // Draws the selection right away, before its word-level marks are available.
            Present();
            var version = inlineGeneration;
            var cancel = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            inlineWork = cancel;
            try
            {
                // Joins each side's unit texts with newlines and compares them on a thread-pool
                // thread.
                var result = await Task.Run(() => ComparisonInline.Compare(string.Join("\n", selected.Before.Select(u => u.Text)), string.Join("\n", selected.After.Select(u => u.Text)), cancel.Token), cancel.Token);
                if (closing || version != inlineGeneration) return;
                inline = result;
            }
            catch (OperationCanceledException) { return; }
            catch (Exception) { if (closing || version != inlineGeneration) return; inlineFailed = true; }
            finally { if (ReferenceEquals(inlineWork, cancel)) inlineWork = null; cancel.Dispose(); }
            // Redraws only if neither the navigation nor its selection changed during the await.
            if (ReferenceEquals(state, navigation) && ReferenceEquals(navigation.Selected, selected)) Present();
        }

        // Reading progress is written through the session writer; a later save supersedes an
        // earlier one. Without now, the save waits for the timer so quick moves write once.
        void SaveState(bool now)
        {
            saveTimer.Stop();
            if (preparedBefore is not { } before || preparedAfter is not { } after || (visual == null && state == null)) return;
            if (!now) { saveTimer.Start(); return; }
            // The first immediate save creates the writer from whichever navigation is active.
            sessionWriter ??= new(visual != null ? ComparisonSession.Create(before, after, visual) : ComparisonSession.Create(before, after, state!), false);
            var reading = visual != null ? ComparisonReadingState.From(visual) : ComparisonReadingState.From(state!);
            // A session that already exists is saved against its revision; otherwise it is created
            // with both inputs. CancellationToken.None keeps these writes independent of the
            // window's tokens.
            latestSave = sessionWriter.Save(reading, ++saveSequence, (session, exists) => WorkAsync<ComparisonSession>(exists
                ? new WorkerRequest("comparison-session-save", "", ComparisonSession: session, ComparisonRevision: session.Revision, ComparisonBefore: true)
                : new WorkerRequest("comparison-session-create", "", ComparisonInputs: [before, after], ComparisonSession: session), CancellationToken.None));
        }

        async void SaveCompletion()
        {
            // Nothing has been saved yet, so there is nothing to report.
            if (latestSave is not { } save) return;
            // A success message is shown only for the latest save, so an older save that finishes
            // late does not report for a newer one.
            try { await save; if (!closing && ReferenceEquals(save, latestSave)) saveNote.Text = "比較進度已保存。"; }
            catch (Exception exception) { if (!closing) saveNote.Text = $"比較進度未保存：{ProcessingErrors.Describe(exception)}"; }
        }
    }
}
