/*
 * Nested helpers of MainWindow, holding dialog state and one page-state transform. MaskAppend
 * returns a copy of a PageState with one more mask and Reviewed reset. RevisionDialog holds the
 * dialog's controls and state. LoadAsync and ReloadBatchesAsync route work through RunAsync, which
 * blocks overlapping runs, exposes its cancellation source through pending for StopPending, and
 * applies results through ShowLoaded or ShowBatches only while the dialog is open. ShowDraft
 * rebuilds acceptedByKey from the saved draft; IsAdopted, the list labels and UpdateControls all
 * read that map. Scope index 1 means whole-document mode, where the saved batch drives the
 * suggestion list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using JalriZa.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace JalriZa.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Holds the mask that AppendMask adds to a page state.
    /// </summary>
    sealed class MaskAppend
    {
        public Mask mask;

        /// <summary>
        /// Builds a new list one slot longer than p.Masks, copies the old masks in order and puts
        /// mask last, then returns a record copy with that list and Reviewed set to false; p's own
        /// list is left untouched. Example: 3 existing masks give t = 4, the old ones land at
        /// indexes 0 to 2 and the new mask at 3.
        /// </summary>
        internal PageState AppendMask(PageState p)
        {
            var n = p with { };
            var o = p.Masks;
            var t = 1 + o.Count;
            var m = n;
            var combined = new List<Mask>(t);
            // SetCount gives the list a Count of t, so the span from AsSpan covers all t slots;
            // without it the span would be empty and the copy would fail.
            CollectionsMarshal.SetCount(combined, t);
            var target = CollectionsMarshal.AsSpan(combined);
            var pos = 0;
            var sourceSpan = CollectionsMarshal.AsSpan(o);
            sourceSpan.CopyTo(target.Slice(pos, sourceSpan.Length));
            pos += sourceSpan.Length;
            target[pos] = mask;
            n = m with { Masks = combined, Reviewed = false };
            return n;
        }
    }

    sealed partial class RevisionDialog
    {
        /// <summary>
        /// Cancellation source of the operation RunAsync is running; null when nothing is running.
        /// </summary>
        public CancellationTokenSource pending;

        /// <summary>
        /// Cancels the running operation if there is one; with nothing pending it does nothing.
        /// </summary>
        internal Task StopPending()
        {
            pending?.Cancel();
            return Task.CompletedTask;
        }

        public string output;

        internal Task RevealOutput()
        {
            Reveal(output);
            return Task.CompletedTask;
        }

        public StackPanel outputs;
        public Grid body;

        /// <summary>
        /// Stacks the output panels vertically when the body is narrower than 500; for example, a
        /// width of 480 gives Vertical and 640 gives Horizontal.
        /// </summary>
        internal void BodySizeChanged(object a, SizeChangedEventArgs b)
        {
            outputs.Orientation = body.ActualWidth < 500 ? Orientation.Vertical : Orientation.Horizontal;
        }

        public ComboBox scope;
        public ComboBox mode;
        public TextBox language;
        public Dictionary<RevisionDraftKey, RevisionResult> acceptedByKey;

        internal bool IsWholeDocument() { return scope.SelectedIndex == 1; }
        /// <summary>
        /// Index 0 maps to proofread, 1 to polish and 2 to translate; any other index, such as -1
        /// with no selection, throws IndexOutOfRangeException.
        /// </summary>
        internal string SelectedMode() { return new[] { "proofread", "polish", "translate" }[mode.SelectedIndex]; }
        /// <summary>
        /// Only translate mode sends a language, trimmed; every other mode yields an empty string.
        /// </summary>
        internal string TargetLanguage() { return SelectedMode() == "translate" ? language.Text.Trim() : ""; }

        /// <summary>
        /// A result counts as adopted only if an accepted entry has the same key and also the same
        /// original digest and replacement. A new proposal for an already accepted spot therefore
        /// shows as unadopted. acceptedByKey must already be filled by ShowDraft.
        /// </summary>
        internal bool IsAdopted(RevisionResult item)
        {
            if (!acceptedByKey.TryGetValue(RevisionDraftKey.From(item), out var accepted)) return false;
            return accepted.Proposal.OriginalDigest == item.Proposal.OriginalDigest
                && accepted.Proposal.Replacement == item.Proposal.Replacement;
        }

        public RevisionBatchOutput batch;

        internal RevisionResult[] UnadoptedChanges()
        {
            // With no batch loaded this yields an empty array.
            return batch?.Changed.Where(x => !IsAdopted(x)).ToArray() ?? [];
        }

        internal bool IsUnadopted(RevisionResult x) { return !IsAdopted(x); }

        public int position;
        public TextBox original;
        public RevisionResult proposal;
        public TextBox replacement;
        public TextBlock reason;
        public TextBlock changes;
        public TextBlock message;

        /// <summary>
        /// In whole-document mode the position and original text also move to the suggestion's
        /// source, so the editor shows the passage being revised.
        /// </summary>
        internal void ShowSuggestion(RevisionResult value)
        {
            if (IsWholeDocument())
            {
                position = value.Source.Position;
                original.Text = value.Proposal.Original;
            }
            proposal = value;
            replacement.Text = value.Proposal.Replacement;
            reason.Text = value.Proposal.Reason;
            var p = value.Proposal;
            // Before slices Original and After slices Replacement; for example, Original "abc"
            // with Before (1, 1) gives "b".
            changes.Text = p.Changed
                ? "變動範圍：" + p.Original.Substring(p.Before.Offset, p.Before.Length) + " → " + p.Replacement.Substring(p.After.Offset, p.After.Length)
                : "模型未提出修改。";
            message.Text = IsAdopted(value)
                ? "這項建議已採用；可從已採用清單移除或使用復原。"
                : "請比較原意、金額與日期，再決定是否採用。";
        }

        public bool updatingSuggestions;
        public StackPanel batchPanel;
        public StackPanel bulkConfirmation;
        public TextBlock batchSummary;
        public ListView suggestions;
        public Button adoptAll;

        /// <summary>
        /// updatingSuggestions stays true while the list is rebuilt and is reset in finally, even
        /// if something throws.
        /// </summary>
        internal void RefreshSuggestions(bool selectFirst = false)
        {
            updatingSuggestions = true;
            try
            {
                batchPanel.Visibility = IsWholeDocument() ? Visibility.Visible : Visibility.Collapsed;
                bulkConfirmation.Visibility = Visibility.Collapsed;
                batchSummary.Text = batch == null
                    ? "按開始處理，或重新載入相同設定的已保存建議。"
                    : $"已保存 {batch.Completed}／{batch.Total} 批 · {batch.Changed.Length} 處修改 · 尚未採用 {UnadoptedChanges().Length} 處";
                // Each label is ✓ or ○, a 1-based number and at most 45 text elements of the
                // original with line breaks turned into spaces. StringInfo counts text elements,
                // so a combined character is never cut in half. An original of 100 elements shows
                // its first 45; one of 10 shows all 10.
                suggestions.ItemsSource = batch?.Changed.Select((v, i) =>
                {
                    var text = new StringInfo(v.Proposal.Original);
                    return (IsAdopted(v) ? "✓" : "○") + " 修改 " + (i + 1) + " · "
                        + text.SubstringByTextElements(0, Math.Min(45, text.LengthInTextElements))
                            .Replace("\n", " ").Replace("\r", " ");
                }).ToArray() ?? [];
                // With no batch the comparison is null > 0, which is false, so the list is hidden.
                suggestions.Visibility = batch?.Changed.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
                adoptAll.Content = $"採用其餘全部 {UnadoptedChanges().Length} 處…";
                // Shows the first unadopted suggestion and selects its row, found by matching
                // Source within batch.Changed.
                if (selectFirst && UnadoptedChanges().FirstOrDefault() is { } first)
                {
                    ShowSuggestion(first);
                    suggestions.SelectedIndex = Array.FindIndex(batch.Changed, x => x.Source == first.Source);
                }
            }
            finally { updatingSuggestions = false; }
        }

        /// <summary>
        /// Builds the same label as the lambda in RefreshSuggestions.
        /// </summary>
        internal string SuggestionLabel(RevisionResult v, int i)
        {
            var text = new StringInfo(v.Proposal.Original);
            var summary = text.SubstringByTextElements(0, Math.Min(45, text.LengthInTextElements))
                .Replace("\n", " ").Replace("\r", " ");
            return (IsAdopted(v) ? "✓" : "○") + " 修改 " + (i + 1) + " · " + summary;
        }

        public MainWindow mainWindow;
        public string source;

        /// <summary>
        /// Sends a "document-revision-batches" request for source through the main window's worker,
        /// carrying the fingerprint, mode, target language and optional model identity, with a
        /// five-minute timeout.
        /// </summary>
        internal Task<RevisionBatchOutput> RequestBatchesAsync(string hash, string selectedMode, string target, Settings configured, CancellationToken ct, string modelIdentity = null)
        {
            return mainWindow.worker.Request<RevisionBatchOutput>(new WorkerRequest(
                "document-revision-batches", source, 0, configured, null, null, 1600,
                null, null, null, null, null, null, null, null, null, false,
                WritingBatch: new RevisionBatchWork(hash, selectedMode, target, modelIdentity)), ct,
                null, TimeSpan.FromMinutes(5));
        }

        public Button submit;
        public bool running;
        public RevisionDraftReply snapshot;
        public Button stop;
        public Button reload;
        public Button confirmAll;
        public Button cancelAll;
        public Button reject;
        public Button accept;
        public Button undo;
        public Button redo;
        public Button remove;
        public ListView accepted;
        public Button export;

        /// <summary>
        /// Every input is disabled while running. Submit also needs a loaded draft, and accept
        /// needs a changed proposal that is not yet adopted.
        /// </summary>
        internal void UpdateControls()
        {
            submit.IsEnabled = !running && snapshot != null;
            stop.IsEnabled = running;
            reload.IsEnabled = !running;
            mode.IsEnabled = !running;
            language.IsEnabled = !running;
            original.IsEnabled = !running;
            scope.IsEnabled = !running;
            suggestions.IsEnabled = !running;
            adoptAll.IsEnabled = !running && UnadoptedChanges().Length != 0;
            confirmAll.IsEnabled = adoptAll.IsEnabled;
            cancelAll.IsEnabled = !running;
            // The whole-document label becomes continue once at least one batch is completed;
            // outside whole-document mode it asks to generate a suggestion.
            submit.Content = IsWholeDocument() ? batch?.Completed > 0 ? "繼續／讀取已完成" : "開始全文處理" : "產生建議";
            reject.Content = IsWholeDocument() ? "先看下一項" : "不採用";
            accept.IsEnabled = !running && proposal?.Proposal.Changed == true && !IsAdopted(proposal);
            reject.IsEnabled = !running && proposal != null;
            undo.IsEnabled = !running && snapshot?.Draft.CanUndo == true;
            redo.IsEnabled = !running && snapshot?.Draft.CanRedo == true;
            remove.IsEnabled = !running && accepted.SelectedIndex >= 0;
            export.IsEnabled = !running && snapshot?.Draft.Accepted.Length > 0;
        }

        /// <summary>
        /// Replaces the draft snapshot and rebuilds acceptedByKey; ToDictionary throws if two
        /// accepted entries share a key. The shown proposal is cleared, so accept and reject act on
        /// nothing until a new one is shown.
        /// </summary>
        internal void ShowDraft(RevisionDraftReply value, bool load = false)
        {
            snapshot = value;
            acceptedByKey = value.Draft.Accepted.ToDictionary(x => RevisionDraftKey.From(x));
            proposal = null;
            replacement.Text = "";
            reason.Text = "";
            changes.Text = "";
            if (load)
            {
                original.Text = value.Original;
                // The initial selection is applied only on the first load and only if it fits the
                // text. With 100 characters, offset 90 and length 10 pass because 90 <= 90; length
                // 11 is skipped.
                if (firstLoad && selectedLength is > 0 && selectedOffset >= 0 && selectedOffset <= original.Text.Length - selectedLength.Value)
                    original.Select(selectedOffset, selectedLength.Value);
                firstLoad = false;
            }
            // Accepted labels use up to 40 text elements of each replacement.
            accepted.ItemsSource = value.Draft.Accepted.Select((v, i) =>
            {
                var text = new StringInfo(v.Proposal.Replacement);
                return "修改 " + (i + 1) + " · " + text.SubstringByTextElements(0, Math.Min(40, text.LengthInTextElements));
            }).ToArray();
            acceptedText.Visibility = Visibility.Collapsed;
            acceptedHeader.Text = $"已採用 {value.Draft.Accepted.Length} 處修改";
            notes.Text = string.Join("\n", value.Notes);
            notePanel.Visibility = value.Notes.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            // When the reply names an output file, its path is kept for RevealOutput and the
            // reveal button appears.
            if (value.Output is { } file)
            {
                output = file;
                reveal.Visibility = Visibility.Visible;
                message.Text = "已另存整份改稿原文副本，尚未套用個資遮蔽。";
            }
            else message.Text = load ? "已載入原文與保存的草稿。" : "已保存草稿及復原紀錄；原文件未變更。";
            if (IsWholeDocument())
            {
                // RefreshSuggestions(true) can select a suggestion through ShowSuggestion, which rewrites the message. The
                // saved text is restored afterwards so the save or load message stays visible.
                var text = message.Text;
                RefreshSuggestions(true);
                message.Text = text;
            }
        }

        public CaseSearchHit initialHit;
        public bool closed;
        public int generation;
        public bool firstLoad;
        public int? selectedLength;
        public int selectedOffset;
        public TextBox acceptedText;
        public TextBlock acceptedHeader;
        public TextBlock notes;
        public Expander notePanel;
        public Button reveal;
        public ProgressBar progress;
        public ContentDialog dialog;

        /// <summary>
        /// Returns at once if an operation is running or the dialog is closed, so only one run
        /// happens at a time. After it, no UI is touched while closed is true.
        /// </summary>
        internal async Task RunAsync<T>(string label, Func<CancellationToken, Task<T>> action, Action<T> apply,
            Func<CancellationToken, Task<RevisionBatchOutput>> recover = null)
        {
            if (running || closed) return;
            // The source is disposed when the method returns, after finally has already cleared
            // pending.
            using var cancellation = new CancellationTokenSource();
            pending = cancellation;
            running = true;
            var scope = ++generation;
            message.Text = label;
            UpdateControls();
            var failed = false;
            try
            {
                var value = await action(cancellation.Token);
                // A cancel that arrives just after the action finishes still counts as stopped,
                // and apply is skipped.
                cancellation.Token.ThrowIfCancellationRequested();
                if (!closed) apply(value);
            }
            catch (OperationCanceledException)
            {
                failed = true;
                if (!closed) message.Text = "已停止操作；已完成批次保留，可接續處理。";
            }
            catch (Exception e)
            {
                failed = true;
                if (!closed) message.Text = UiOperation.ErrorMessage(e);
            }
            finally
            {
                // After any failure, recover, when given, reloads the saved batches so finished
                // work stays visible.
                if (failed && !closed && recover != null)
                {
                    using var recovery = new CancellationTokenSource();
                    // Pointing pending at the recovery source lets StopPending cancel the reload
                    // as well.
                    pending = recovery;
                    // The failure message is captured because RefreshSuggestions(true) may overwrite it. The
                    // failure is then shown again after the saved batches are reloaded.
                    var failure = message.Text;
                    try
                    {
                        var value = await recover(recovery.Token);
                        if (!closed)
                        {
                            batch = value;
                            RefreshSuggestions(true);
                            message.Text = failure;
                        }
                    }
                    catch (Exception e)
                    {
                        if (!closed) message.Text = failure + "\n讀回已保存建議未完成：" + UiOperation.ErrorMessage(e);
                    }
                }
                running = false;
                pending = null;
                if (!closed) { progress.Visibility = Visibility.Collapsed; UpdateControls(); }
            }
        }

        /// <summary>
        /// Mode, scope and target are read before the run starts, so later changes in the dialog do
        /// not affect this load. If settings fail to load, the error is shown and nothing runs.
        /// </summary>
        internal Task LoadAsync()
        {
            var state = new RevisionLoad();
            state.revisionDialog = this;
            state.whole = IsWholeDocument(); state.selectedMode = SelectedMode(); state.target = TargetLanguage();
            try { state.configured = mainWindow.store.LoadSettings(); }
            catch (Exception e) { message.Text = UiOperation.ErrorMessage(e); return Task.CompletedTask; }
            return RunAsync<(RevisionDraftReply, RevisionBatchOutput, string)>("讀取原文、草稿與已保存建議…", state.LoadAsync, ShowLoaded);
        }

        internal void ShowLoaded((RevisionDraftReply, RevisionBatchOutput, string) value)
        {
            batch = value.Item2;
            ShowDraft(value.Item1, true);
            // A non-null third item replaces the load message set by ShowDraft.
            if (value.Item3 != null) message.Text = value.Item3;
        }

        /// <summary>
        /// The early check avoids loading settings when a run is active or the dialog is closed.
        /// The fingerprint is null when no draft has been loaded.
        /// </summary>
        internal async Task ReloadBatchesAsync()
        {
            if (running || closed) return;
            var selectedMode = SelectedMode();
            string target;
            Settings configured;
            try
            {
                target = TargetLanguage();
                configured = mainWindow.store.LoadSettings();
            }
            catch (Exception e) { message.Text = UiOperation.ErrorMessage(e); return; }
            await RunAsync("讀取最新的已保存全文建議…", token => RequestBatchesAsync(snapshot?.Draft.Fingerprint, selectedMode, target, configured, token),
                value => ShowBatches(value));
        }

        /// <summary>
        /// Replaces the batch, selects the first unadopted suggestion, then sets the message to
        /// report whether any change was proposed.
        /// </summary>
        internal void ShowBatches(RevisionBatchOutput value)
        {
            batch = value;
            RefreshSuggestions(true);
            message.Text = value.Changed.Length == 0
                ? "全文處理完成；模型未提出修改。"
                : "全文建議已保存；尚未自動採用。";
        }

        /// <summary>
        /// Unlike ShowSuggestion, this leaves the position and original text unchanged and always
        /// shows the prompt to compare, whether or not the result is already adopted.
        /// </summary>
        internal void ShowProposal(RevisionResult value)
        {
            proposal = value;
            replacement.Text = value.Proposal.Replacement;
            reason.Text = value.Proposal.Reason;
            var p = value.Proposal;
            changes.Text = p.Changed
                ? "變動範圍：" + p.Original.Substring(p.Before.Offset, p.Before.Length) + " → " + p.Replacement.Substring(p.After.Offset, p.After.Length)
                : "模型未提出修改。";
            message.Text = "請比較原意、金額與日期，再決定是否採用。";
        }
    }
}
