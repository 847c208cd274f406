/*
 * Runs a modal revision dialog for the open document. A local worker proposes proofreading,
 * polishing or translation, either for a passage selected in the original text or for the whole
 * file in saved batches, and the user accepts, rejects, removes, undoes, redoes or exports these
 * choices in a saved draft. The method resets the window's revision fields, builds the controls,
 * wires their handlers to local functions, and loads the draft through LoadAsync once the dialog
 * opens. Every worker call runs inside RunAsync, whose running flag makes the other handlers
 * ignore input until it finishes. Replies pass through ApplyDraft, which stores the snapshot whose
 * fingerprint and revision later commands send back.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Windows.Graphics;

namespace JalriZa.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// at picks the document position and defaults to the current page. offset and length give a
    /// selection that is applied on the first load only. hit is checked against the first loaded
    /// draft.
    /// </summary>
    async System.Threading.Tasks.Task ShowRevisionAsync(int? at = null, int offset = 0, int? length = null, CaseSearchHit? hit = null)
    {
        // Without an open job there is no source to revise, so no dialog is shown.
        if (job is null) return;
        // The dialog works on the open document at the given position, else the current page; its
        // controls and state are the window's revision fields, set afresh for each opening.
        source = job.Source; position = at ?? current; initialHit = hit; closed = running = false; firstLoad = true; batch = null; snapshot = null; proposal = null;
        // The original box is read-only, so selection offsets taken from it always index the text
        // that was loaded or shown for a suggestion.
        original = new TextBox { Header = "原文", IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap };
        edited = new TextBox { Header = "建議文字", IsReadOnly = true, AcceptsReturn = true };
        acceptedText = new TextBox { IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap };
        message = new TextBlock { TextWrapping = TextWrapping.Wrap }; replacement = new TextBlock { TextWrapping = TextWrapping.Wrap }; reason = new TextBlock { TextWrapping = TextWrapping.Wrap }; changes = new TextBlock { TextWrapping = TextWrapping.Wrap };
        // A ContentDialog must be given the window's XamlRoot before it can be shown.
        var dialog = new ContentDialog
        {
            Title = "本機改稿建議",
            CloseButtonText = "關閉",
            XamlRoot = Content.XamlRoot,
            FullSizeDesired = true
        };
        // The item order 0, 1, 2 must match the mode arrays in GenerateAsync and LoadAsync, where
        // index 2 means translate.
        var mode = Picker(dialog, "改稿模式", "校稿", "潤飾", "翻譯");
        // The target language field is only shown while translation is picked.
        var language = Dialogs.Field(dialog, "翻譯目標語言", "繁體中文");
        language.Visibility = Visibility.Collapsed;
        // Index 1 of this picker switches the dialog into whole-file mode, as tested by
        // UsesWholeFile.
        scope = Picker(dialog, "處理範圍", "選取文字", "整份文件");
        // The handlers below reach these controls through UpdateActionButtons before they are built.
        Button confirmButton = null!, rejectButton = null!, removeButton = null!, undoButton = null!, redoButton = null!, exportButton = null!;
        // UpdateActionButtons reads accepted.SelectedIndex, so this local is declared here and
        // assigned once the list is built.
        ListView accepted = null!;
        var suggestions = new ListView { Height = 170 };
        // Saved batches are requested per mode and target, so changing either one drops the shown
        // batch and any proposal.
        mode.SelectionChanged += (_, _) => { language.Visibility = mode.SelectedIndex == 2 ? Visibility.Visible : Visibility.Collapsed; InvalidateBatch(); };
        language.TextChanged += (_, _) => InvalidateBatch();
        // In selection mode a proposal belongs to the passage it was made for, so moving the
        // selection discards it. In whole-file mode the proposal comes from a batch item and is
        // kept.
        original.SelectionChanged += (_, _) => { if (!UsesWholeFile()) ResetAction(); };
        // Changing scope clears the batch and reloads the draft, and in whole-file mode this reads
        // the saved batches. The change is ignored while a request is running.
        scope.SelectionChanged += async (_, _) =>
        {
            if (running) return;
            batch = null;
            ResetAction();
            ShowBatch(false);
            await LoadAsync();
        };
        var generation = 0;
        // Produces either one proposal for the selected passage or a whole-file batch. It needs a
        // loaded snapshot and does nothing while another request runs.
        async System.Threading.Tasks.Task GenerateAsync()
        {
            if (running || snapshot is null) return;
            var modeIndex = mode.SelectedIndex;
            var selectedMode = new[] { "proofread", "polish", "translate" }[modeIndex];
            var target = selectedMode == "translate" ? language.Text.Trim() : "";
            // With nothing selected the whole shown text is used. A selection of 30 characters at
            // 100 gives offset 100 and length 30. No selection over 1200 characters gives offset 0
            // and length 1200.
            var offset = original.SelectionLength > 0 ? original.SelectionStart : 0;
            var length = original.SelectionLength > 0 ? original.SelectionLength : original.Text.Length;
            // The 4800-character limit applies only in selection mode. A 6000-character text with
            // no selection is refused there but accepted in whole-file mode.
            if (!UsesWholeFile() && length > 4800)
            {
                message.Text = "請在原文反白選取最多4800字元，再產生建議。";
                return;
            }
            // The fingerprint and the exact passage go with the request, so the reply can be tied
            // to the file state and text the user saw.
            var expectedHash = snapshot.Draft.Fingerprint;
            var expectedText = original.Text[offset..(offset + length)];
            Core.Settings? configured;
            // Settings are read fresh for every generation. If reading fails, the message shows
            // the error and the earlier proposal is left in place.
            try { configured = store.LoadSettings(); }
            catch (Exception error) { message.Text = UiOperation.ErrorMessage(error); return; }
            // The old proposal is cleared before the request, so after a failure nothing stale can
            // be accepted.
            proposal = null;
            replacement.Text = reason.Text = changes.Text = "";
            var attempt = generation + 1;
            if (UsesWholeFile())
            {
                // The whole-file run has a recovery read. If it fails or is stopped, the batches
                // already saved for this fingerprint, mode and target are read back and shown.
                await RunAsync("準備本機全文改稿…", ct => GenerateWholeFileAsync(expectedHash, selectedMode, target, configured, ct), value =>
                {
                    batch = value;
                    ShowBatch(true);
                    message.Text = value.Changed.Length == 0 ? "全文處理完成；模型未提出修改。" : "全文建議已保存；尚未自動採用。";
                }, ct => LoadWholeFileAsync(expectedHash, selectedMode, target, configured, ct, null));
                return;
            }
            // In the applied result, the changes line pairs the Before span of the original with
            // the After span of the replacement. For an original "abc def" with Before offset 4
            // and length 3, the left side is "def".
            await RunAsync("準備本機改稿…", ct => {
                progress.Value = 0; progress.Visibility = Visibility.Visible;
                // The passage is read back by the worker and checked before the proposal is made.
                return new RevisionProposalRequest { panel = new RevisionPanel { window = this, source = source!, position = position, progress = progress, message = message, running = true, generation = attempt }, attempt = attempt, expectedHash = expectedHash, expectedText = expectedText, offset = offset, length = length, selectedMode = selectedMode, target = target }.RequestProposalAsync(ct);
            }, value => { proposal = value; replacement.Text = value.Proposal.Replacement; reason.Text = value.Proposal.Reason; var item = value.Proposal; changes.Text = item.Changed ? $"變動範圍：{item.Original[item.Before.Offset..(item.Before.Offset + item.Before.Length)]} → {item.Replacement[item.After.Offset..(item.After.Offset + item.After.Length)]}" : "模型未提出修改。"; message.Text = "請比較原意、金額與日期，再決定是否採用。"; });
        }
        // Asks the worker to revise every batch and then reads the saved batches back. Progress is
        // reported as a percentage: 3 of 12 batches completed gives 25.
        async System.Threading.Tasks.Task<RevisionBatchOutput> GenerateWholeFileAsync(string expectedHash, string selectedMode, string target, Core.Settings? configured, System.Threading.CancellationToken ct)
        {
            progress.Value = 0; progress.Visibility = Visibility.Visible;
            var receipt = await worker.Request<RevisionBatchReceipt>(new("document-revise-all", source, 0) { Settings = configured, WritingBatch = new(expectedHash, selectedMode, target, null) }, ct, value => progress.Value = 100 * value.Completed / value.Total, TimeSpan.FromHours(6), TimeSpan.FromMinutes(5));
            // A receipt for a different fingerprint belongs to another file state and is refused.
            if (receipt.Fingerprint != expectedHash) throw new InvalidDataException("全文改稿回應來源不符。");
            // The read-back passes the receipt's model identity, so only batches from that model
            // are asked for.
            var result = await LoadWholeFileAsync(expectedHash, selectedMode, target, configured, ct, receipt.ModelIdentity);
            // The saved record must agree with the receipt on identity, total, completed and
            // changed counts, and every batch must be complete. Otherwise the exception goes to
            // RunAsync, which then shows whatever batches were saved.
            if (result.Identity != receipt.Identity || result.Total != receipt.Total || result.Completed != receipt.Completed || result.Changed.Length != receipt.Changed || result.Completed != result.Total) throw new InvalidDataException("全文改稿紀錄與回應不符，請重新接續。");
            return result;
        }
        var mainPanel = new StackPanel { Spacing = 10, Children = { message, replacement, reason, changes } };
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        // While a request runs, this is a no-op so its result is not wiped. Otherwise it clears
        // the shown proposal and refreshes the buttons.
        void ResetAction()
        {
            if (running) return;
            proposal = null;
            replacement.Text = "";
            reason.Text = "";
            changes.Text = "";
            UpdateActionButtons();
        }
        void InvalidateBatch() { if (!running) { batch = null; ResetAction(); ShowBatch(false); } }
        var generateButton = Button("生成改稿", async (_, _) => await GenerateAsync());
        var refreshButton = Button("重新載入", async (_, _) => await LoadAsync());
        confirmButton = Button("採用目前項目", async (_, _) => await ActAsync("accept"));
        // Rejecting never calls the worker, and the saved draft is unchanged.
        rejectButton = Button("這項不採用", (_, _) => {
            // When a whole-file batch has a single suggestion, rejecting only explains this and
            // keeps the proposal.
            if (UsesWholeFile() && batch?.Changed.Length == 1 && proposal is not null) { message.Text = "只有這一項建議；可採用或保留未採用狀態。"; return; }
            // With more suggestions, rejecting moves to the next one and wraps: of 3 suggestions,
            // index 2 moves to 0. If the current one is not found (-1), it moves to 0. Setting
            // SelectedIndex lets the list's handler show that suggestion.
            if (UsesWholeFile() && batch?.Changed.Length > 1 && proposal is not null) { var index = Array.FindIndex(batch.Changed, x => x.Source == proposal.Source); suggestions.SelectedIndex = (index + 1) % batch.Changed.Length; message.Text = "先看下一項；尚未採用的建議仍保留。"; return; }
            proposal = null;
            replacement.Text = reason.Text = changes.Text = "";
            message.Text = "未採用這次建議，已保存的草稿不變。";
            UpdateActionButtons();
        });
        actions.Children.Add(rejectButton);
        actions.Children.Add(confirmButton);
        removeButton = Button("移除已採用", async (_, _) => await ActAsync("remove"));
        undoButton = Button("恢復前版本", async (_, _) => await ActAsync("undo"));
        redoButton = Button("還原撤銷", async (_, _) => await ActAsync("redo"));
        exportButton = Button("另存整份改稿原文…", async (_, _) => await ActAsync("export"));
        actions.Children.Add(generateButton);
        actions.Children.Add(refreshButton);
        mainPanel.Children.Add(actions);

        var bulkConfirmation = new StackPanel { Visibility = Visibility.Collapsed, Spacing = 8 };
        // The accept-many command collects the unadopted suggestions when it is sent, not when
        // this label was written.
        var confirmAllButton = Button("確認採用 0 處", async (_, _) => {
            bulkConfirmation.Visibility = Visibility.Collapsed;
            await ActAsync("accept-many");
        });
        // The updatingSuggestions flag keeps list rebuilds from showing a proposal. With no
        // selection (-1), ElementAtOrDefault yields null and nothing happens.
        suggestions.SelectionChanged += (_, _) => { if (!updatingSuggestions && !running && batch?.Changed.ElementAtOrDefault(suggestions.SelectedIndex) is { } item) { ShowProposal(item); UpdateActionButtons(); } };
        bulkConfirmation.Children.Add(new TextBlock { TextWrapping = TextWrapping.Wrap, Text = "這會一次把所有目前建議採用到草稿，尚未寫回原檔。" });
        bulkConfirmation.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { confirmAllButton, Button("取消", (_, _) => bulkConfirmation.Visibility = Visibility.Collapsed) } });
        // This only reveals the confirmation and labels it with the current count of suggestions
        // not yet adopted.
        actions.Children.Add(Button("採用目前建議", (_, _) => {
            bulkConfirmation.Visibility = Visibility.Visible;
            confirmAllButton.Content = $"確認採用 {BatchAliases().Length} 處";
        }));
        mainPanel.Children.Add(bulkConfirmation);
        mainPanel.Children.Add(suggestions);
        accepted = new ListView { Height = 170 };
        // Selecting an accepted item shows its original and accepted text. Clearing the selection
        // (-1) hides the box.
        accepted.SelectionChanged += (_, _) => {
            var item = snapshot?.Draft.Accepted.ElementAtOrDefault(accepted.SelectedIndex);
            acceptedText.Visibility = item is null ? Visibility.Collapsed : Visibility.Visible;
            acceptedText.Text = item is null ? "" : $"原文\n{item.Proposal.Original}\n\n採用文字\n{item.Proposal.Replacement}";
            UpdateActionButtons();
        };
        acceptedText.MinHeight = 0;
        acceptedText.MaxHeight = 130;
        acceptedText.Visibility = Visibility.Collapsed;
        mainPanel.Children.Add(new TextBlock { Text = "所有已採用建議", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        mainPanel.Children.Add(accepted);
        mainPanel.Children.Add(acceptedText);
        var acceptedActions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        acceptedActions.Children.Add(removeButton);
        acceptedActions.Children.Add(undoButton);
        acceptedActions.Children.Add(redoButton);
        acceptedActions.Children.Add(exportButton);
        mainPanel.Children.Add(acceptedActions);
        // Each action button needs no running request. Accept and reject also need a proposal, and
        // remove needs a selected accepted item. Undo and redo follow the draft's flags. Export
        // needs at least one accepted item or decision.
        void UpdateActionButtons()
        {
            confirmButton.IsEnabled = rejectButton.IsEnabled = !running && proposal is not null;
            var acceptedItem = snapshot?.Draft.Accepted.ElementAtOrDefault(accepted.SelectedIndex);
            removeButton.IsEnabled = !running && acceptedItem is not null;
            undoButton.IsEnabled = !running && snapshot?.Draft.CanUndo == true;
            redoButton.IsEnabled = !running && snapshot?.Draft.CanRedo == true;
            exportButton.IsEnabled = !running && (snapshot?.Draft.Accepted.Length ?? 0) + (snapshot?.Draft.Decisions.Length ?? 0) > 0;
            // The status text is checked in this order: a conflict first, then a draft without
            // text coordinates, then no accepted changes, then the count of accepted changes.
            if (dialog.Content is Grid grid && grid.Children.OfType<TextBlock>().LastOrDefault() is { } status)
                status.Text = "● " + (snapshot?.Draft.Conflict == true ? "檔案已更新；請重新接續草稿" : snapshot is { Draft.TextCoordinates: null } ? "本機文字草稿" : (snapshot?.Draft.Accepted.Length ?? 0) == 0 ? "尚未採用修改" : $"待確認修改 {snapshot?.Draft.Accepted.Length}");
        }
        // Loads the saved draft for the source and position. In whole-file mode it also loads the
        // saved batches for the current mode and target, and only then needs the settings.
        async System.Threading.Tasks.Task LoadAsync()
        {
            if (running) return;
            var whole = UsesWholeFile();
            var selectedMode = new[] { "proofread", "polish", "translate" }[mode.SelectedIndex];
            var target = selectedMode == "translate" ? language.Text.Trim() : "";
            Core.Settings? configured = null;
            if (whole)
            {
                try { configured = store.LoadSettings(); }
                catch (Exception error) { message.Text = UiOperation.ErrorMessage(error); return; }
            }
            await RunAsync("正在載入保存的改稿草稿…", async ct =>
            {
                // Only the first load passes the fingerprint of the hit the dialog was opened
                // with, and only then is the hit checked against the loaded draft.
                var value = await worker.Request<RevisionDraftReply>(new("document-revision-draft", source, position) { WritingDraft = new("show", firstLoad ? initialHit?.Fingerprint : null) }, ct, null, TimeSpan.FromMinutes(5));
                if (firstLoad && initialHit is not null) JalriZa.Core.OfficeRevisionSelection.ValidateHit(initialHit, value.Draft.Fingerprint, value.Position, value.Original);
                RevisionBatchOutput? saved = null; string? warning = null;
                if (whole)
                {
                    // Cancelling still stops the whole load. Any other failure to read the batches
                    // becomes a warning, and the draft stays loaded.
                    try { saved = await LoadWholeFileAsync(value.Draft.Fingerprint, selectedMode, target, configured, ct, null); }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception error) { warning = "已載入草稿；讀取已保存建議未完成：" + UiOperation.ErrorMessage(error) + "。可按開始全文處理準備模型或接續。"; }
                }
                return (Value: value, Saved: saved, Warning: warning);
            }, result => {
                // The batch is replaced before ApplyDraft, so its call to ShowBatch lists the
                // newly loaded suggestions.
                updatingSuggestions = true;
                batch = result.Saved;
                ApplyDraft(result.Value, true);
                updatingSuggestions = false;
                if (result.Warning is not null) message.Text = result.Warning;
                ResetAction();
            });
        }
        // Sends one draft action together with the fingerprint and revision of the draft as last
        // loaded. Accept carries the shown proposal, remove carries the key of the selected
        // accepted item, and accept-many carries the unadopted batch items.
        async System.Threading.Tasks.Task ActAsync(string action)
        {
            if (snapshot is null) return;
            var state = snapshot.Draft;
            var expected = accepted.SelectedIndex;
            var selected = state.Accepted.ElementAtOrDefault(expected);
            var command = new RevisionDraftCommand(action, state.Fingerprint, state.Revision, action == "accept" ? proposal : null, action == "remove" && selected is not null ? RevisionDraftKey.From(selected) : null, action == "accept-many" ? BatchAliases() : null);
            await RunAsync(action == "export" ? "另存整份改稿原文…" : "保存改稿決定…", ct => worker.Request<RevisionDraftReply>(new("document-revision-draft", source, position) { WritingDraft = command }, ct, null, TimeSpan.FromMinutes(5)), value => ApplyDraft(value, false));
        }
        // Four equal star rows and one auto row. The original text fills rows 0 and 1, the
        // suggested text fills rows 2 and 3, and the panel of controls sits in row 4. Each spans
        // both columns.
        var content = new Grid { RowDefinitions = { new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }, new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }, new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }, new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }, new RowDefinition { Height = GridLength.Auto } }, ColumnDefinitions = { new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }, new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) } }, Width = 920, Height = 680 };
        original.Visibility = Visibility.Visible;
        edited.Visibility = Visibility.Visible;
        edited.TextWrapping = TextWrapping.Wrap;
        // All actions stay disabled until the first draft load calls UpdateActionButtons.
        rejectButton.IsEnabled = confirmButton.IsEnabled = removeButton.IsEnabled = undoButton.IsEnabled = redoButton.IsEnabled = exportButton.IsEnabled = false;
        Grid.SetColumnSpan(original, 2);
        Grid.SetRowSpan(original, 2);
        Grid.SetColumnSpan(edited, 2);
        Grid.SetRow(edited, 2);
        Grid.SetRowSpan(edited, 2);
        Grid.SetColumnSpan(mainPanel, 2);
        Grid.SetRow(mainPanel, 4);
        content.Children.Add(original);
        content.Children.Add(edited);
        content.Children.Add(mainPanel);
        void Select(Windows.System.VirtualKey key, bool forward)
        {
            var accelerator = new Microsoft.UI.Xaml.Input.KeyboardAccelerator { Key = key, Modifiers = Windows.System.VirtualKeyModifiers.Control };
            // With a batch, navigation moves through the batch's suggestions, else through accepted
            // items, and wraps around: of 5 items, forward from 4 gives 0 and back from 0 gives 4.
            // With nothing selected (-1) forward lands on 0. A count of zero does nothing.
            accelerator.Invoked += (_, invokeArgs) => { invokeArgs.Handled = true; var count = batch?.Changed.Length ?? snapshot?.Draft.Accepted.Length ?? 0; if (count == 0) return; var index = ((batch is null ? accepted.SelectedIndex : suggestions.SelectedIndex) + (forward ? 1 : -1) + count) % count; if (batch is not null) suggestions.SelectedIndex = index; else accepted.SelectedIndex = index; }; dialog.KeyboardAccelerators.Add(accelerator);
        }
        // Ctrl+Left steps back and Ctrl+Right steps forward.
        Select(Windows.System.VirtualKey.Left, false);
        Select(Windows.System.VirtualKey.Right, true);
        // The first call replaces the dialog's string title with a panel that holds that title.
        // Later calls find the panel and append to it, so the pickers appear under the title in
        // the order they were created.
        ComboBox Picker(ContentDialog owner, string header, params string[] items)
        {
            if (owner.Title is not StackPanel head)
                owner.Title = head = new StackPanel { Spacing = 8, Children = { new TextBlock { Text = owner.Title?.ToString() ?? "" } } };
            var picker = new ComboBox { Header = header, ItemsSource = items, SelectedIndex = 0 };
            head.Children.Add(picker);
            return picker;
        }
        // The second scope entry works on the whole file through saved batches.
        bool UsesWholeFile() => scope.SelectedIndex == 1;
        // One request at a time: Stop or closing cancels it, and after a failure the saved batches
        // are read back when a recovery read is given.
        async System.Threading.Tasks.Task RunAsync<T>(string label, Func<System.Threading.CancellationToken, System.Threading.Tasks.Task<T>> action, Action<T> apply, Func<System.Threading.CancellationToken, System.Threading.Tasks.Task<RevisionBatchOutput>>? recover = null)
        {
            // A call made while another request runs, or after closing, is dropped rather than
            // queued. The pending field exposes the token, so closing the dialog can cancel it.
            if (running || closed) return;
            using var cancellation = new System.Threading.CancellationTokenSource();
            pending = cancellation; running = true; message.Text = label; UpdateActionButtons();
            var failed = false;
            try
            {
                var value = await action(cancellation.Token);
                // A result that arrives after cancellation is thrown away instead of applied.
                cancellation.Token.ThrowIfCancellationRequested();
                if (!closed) apply(value);
            }
            catch (OperationCanceledException) { failed = true; if (!closed) message.Text = "已停止操作；已完成批次保留，可接續處理。"; }
            catch (Exception error) { failed = true; if (!closed) message.Text = UiOperation.ErrorMessage(error); }
            if (failed && !closed && recover is not null)
            {
                // Recovery uses its own token because the first one may already be cancelled, and
                // it becomes pending so that closing can still cancel the read.
                using var recovery = new System.Threading.CancellationTokenSource();
                pending = recovery; var failure = message.Text;
                // Showing the batch can select a suggestion and rewrite the message, so the
                // failure text is restored after it.
                try { var value = await recover(recovery.Token); if (!closed) { batch = value; ShowBatch(true); message.Text = failure; } }
                catch (Exception error) { if (!closed) message.Text = failure + "\n讀回已保存建議未完成：" + UiOperation.ErrorMessage(error); }
            }
            // running is cleared only after both the action and any recovery have ended, so
            // handlers stay blocked across both.
            running = false; pending = null;
            if (!closed) { progress.Visibility = Visibility.Collapsed; UpdateActionButtons(); }
        }
        // Reads the saved batch results for the whole file under this fingerprint, mode, target
        // and optional model identity.
        System.Threading.Tasks.Task<RevisionBatchOutput> LoadWholeFileAsync(string hash, string selectedMode, string target, Core.Settings? configured, System.Threading.CancellationToken ct, string? modelIdentity) =>
            worker.Request<RevisionBatchOutput>(new("document-revision-batches", source!, 0, configured, WritingBatch: new(hash, selectedMode, target, modelIdentity)), ct, null, TimeSpan.FromMinutes(5));
        // A batch result counts as adopted when the draft holds the same key and replacement.
        bool Adopted(RevisionResult item) => snapshot?.Draft.Accepted.Any(x => RevisionDraftKey.From(x) == RevisionDraftKey.From(item) && x.Proposal.Replacement == item.Proposal.Replacement) == true;
        // Lists the changed batch items not yet in the draft. With no batch the list is empty.
        RevisionResult[] BatchAliases() => batch?.Changed.Where(x => !Adopted(x)).ToArray() ?? [];
        // Rebuilds the suggestion list, marking adopted items with a check and numbering them from
        // 1. Line breaks are flattened so each entry stays on one line. With selectFirst, the
        // first unadopted item is shown and selected. If every item is adopted, nothing is
        // selected.
        void ShowBatch(bool selectFirst)
        {
            updatingSuggestions = true;
            try
            {
                suggestions.Visibility = UsesWholeFile() ? Visibility.Visible : Visibility.Collapsed;
                suggestions.ItemsSource = batch?.Changed.Select((v, i) => (Adopted(v) ? "✓" : "○") + $" 修改 {i + 1} · " + v.Proposal.Original.Replace("\n", " ").Replace("\r", " ")).ToArray() ?? [];
                if (selectFirst && BatchAliases().FirstOrDefault() is { } first)
                {
                    ShowProposal(first);
                    suggestions.SelectedIndex = Array.FindIndex(batch!.Changed, x => x.Source == first.Source);
                }
            }
            finally { updatingSuggestions = false; }
        }
        void ShowProposal(RevisionResult value)
        {
            // In whole-file mode the passage of the suggestion replaces the original shown.
            if (UsesWholeFile()) { position = value.Source.Position; original.Text = value.Proposal.Original; }
            proposal = value;
            replacement.Text = value.Proposal.Replacement;
            reason.Text = value.Proposal.Reason;
            var item = value.Proposal;
            changes.Text = item.Changed ? $"變動範圍：{item.Original[item.Before.Offset..(item.Before.Offset + item.Before.Length)]} → {item.Replacement[item.After.Offset..(item.After.Offset + item.After.Length)]}" : "模型未提出修改。";
            // The message depends on whether the draft already holds this exact replacement.
            message.Text = Adopted(value) ? "這項建議已採用；可從已採用清單移除或使用復原。" : "請比較原意、金額與日期，再決定是否採用。";
        }
        void ApplyDraft(RevisionDraftReply value, bool load)
        {
            // The reply becomes the snapshot that later commands and button states read, and any
            // shown proposal is dropped.
            snapshot = value;
            proposal = null;
            replacement.Text = reason.Text = changes.Text = "";
            if (load)
            {
                original.Text = value.Original;
                // The selection the dialog was opened with is applied on the first load only, when
                // it fits inside the loaded text.
                if (firstLoad && length is > 0 && offset >= 0 && offset <= original.Text.Length - length.Value) original.Select(offset, length.Value);
                firstLoad = false;
            }
            // The accepted list is rebuilt from the reply, so the selection is cleared and the
            // accepted text box is hidden.
            accepted.ItemsSource = value.Draft.Accepted.Select((v, i) => $"修改 {i + 1} · {v.Proposal.Replacement}").ToArray();
            acceptedText.Visibility = Visibility.Collapsed;
            if (value.Output is { } file) { Reveal(file); message.Text = "已另存整份改稿原文副本，尚未套用個資遮蔽。"; }
            else message.Text = load ? "已載入原文與保存的草稿。" : "已保存草稿及復原紀錄；原文件未變更。";
            // Showing the batch may select a suggestion and rewrite the message, so it is put back.
            if (UsesWholeFile()) { var text = message.Text; ShowBatch(true); message.Text = text; }
            UpdateActionButtons();
        }
        // closed is set before cancelling, so continuations in RunAsync skip every later change to
        // the dialog.
        dialog.Closed += (_, _) => { closed = true; pending?.Cancel(); };
        dialog.Content = content;
        // The draft is loaded only after the dialog opens. ShowAsync then waits until the dialog
        // is closed.
        dialog.Opened += async (_, _) => await LoadAsync();
        await dialog.ShowAsync();
    }
}
