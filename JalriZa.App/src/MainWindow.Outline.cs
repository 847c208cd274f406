/*
 * Runs several main-window dialogs that hand work to a background worker and keep the UI
 * consistent while requests are in flight. AssistDialog.Ask locks its inputs, sends one
 * document-assist request, posts progress back to the UI thread and restores the controls in its
 * finally block. OfficePreviewProgress and SupplementalTextDialog drop late results by comparing a
 * captured phase, revision, job or token source with the current one before touching the UI.
 * OutlineDialog edits an in-memory array of outline items. Each edit first commits the text fields
 * into the selected item, then applies the operation, then rebuilds the list. An inferred proposal
 * must be accepted or rejected before the dialog can close.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using JalriZa.Core;

namespace JalriZa.App;

public sealed partial class MainWindow : Window
{
    private sealed partial class AssistDialog
    {
        internal async Task Ask()
        {
            // Blocks a second request while one is running, and blocks any request after the
            // dialog has closed.
            if (running || closed) return;
            using var cancellation = new CancellationTokenSource();
            // The source stays reachable through pending so other members can cancel it; finally
            // clears pending before the using disposes the source.
            pending = cancellation;
            // Each attempt gets a new generation number, so progress callbacks that arrive late
            // from an earlier attempt fail the generation check below.
            var attempt = ++generation;
            running = true;
            submit.IsEnabled = false;
            stop.IsEnabled = true;
            question.IsEnabled = false;
            mode.IsEnabled = false;
            dialog.IsPrimaryButtonEnabled = false;
            // Clears the previous answer so old points are never shown beside a new question.
            points.ItemsSource = null;
            quote.Text = "";
            location.Text = "";
            progress.Value = 0;
            progress.Visibility = Visibility.Visible;
            message.Text = "準備本機摘要…";
            try
            {
                // Sends the trimmed question; ReviewTerms is true only when the second mode entry
                // is selected. The progress callback can run off the UI thread, so TryEnqueue
                // posts the UI changes to the window's dispatcher.
                var result = await owner.worker.Request<AssistanceResult>(
                    new WorkerRequest("document-assist", source, 0, owner.store.LoadSettings(),
                        null, null, 1600, null, null, null, null, null, null, question.Text.Trim(),
                        ReviewTerms: mode.SelectedIndex == 1),
                    cancellation.Token,
                    update => owner.DispatcherQueue.TryEnqueue(() =>
                    {
                        // Ignores an update that lands after close, after completion, after a
                        // newer attempt started, or after stop.
                        if (closed || !running || generation != attempt || cancellation.IsCancellationRequested) return;
                        // Math.Max keeps Maximum at least 1; with Total 0 the bar gets Maximum 1
                        // and Value 0 instead of an empty range.
                        progress.Maximum = Math.Max(1L, update.Total);
                        progress.Value = update.Completed;
                        message.Text = update.Stage;
                    }),
                    TimeSpan.FromHours(6), TimeSpan.FromMinutes(5));
                // A stop that races with a finished reply is still treated as a stop, so that
                // result is not shown.
                cancellation.Token.ThrowIfCancellationRequested();
                if (closed) return;
                points.ItemsSource = result.Points;
                // Two flags pick the message: review mode or summary mode, and no points or some.
                // For example, review mode with 3 points gives the count of candidates to check.
                message.Text = result.ReviewTerms
                    ? result.Points.Length == 0
                        ? "本次未提出候選；不代表已排除所有風險。"
                        : $"已列出 {result.Points.Length} 個待核對候選；選取後查看原文與理由。"
                    : result.Points.Length == 0
                        ? "這份可讀取內容中沒有找到可引用的答案。"
                        : $"已整理 {result.Points.Length} 個重點；選取後查看來源引用。";
                // Appends each coverage warning on its own line after the main message.
                if (result.CoverageWarnings.Length != 0)
                    message.Text += "\n" + string.Join("\n", result.CoverageWarnings);
                // Selects the first point, so the finally block finds a selected AssistancePoint
                // and enables the primary button.
                if (result.Points.Length != 0) points.SelectedIndex = 0;
            }
            catch (OperationCanceledException)
            {
                if (!closed) message.Text = "已停止整理；原文件與遮蔽進度未變更。";
            }
            catch (Exception failure)
            {
                if (!closed) message.Text = UiOperation.ErrorMessage(failure);
            }
            finally
            {
                // These reset on every exit path, including failure and cancel. Controls are only
                // touched while the dialog is still open.
                running = false;
                pending = null;
                if (!closed)
                {
                    submit.IsEnabled = true;
                    stop.IsEnabled = false;
                    question.IsEnabled = true;
                    mode.IsEnabled = true;
                    progress.Visibility = Visibility.Collapsed;
                    // The primary button is enabled only when an AssistancePoint is selected.
                    dialog.IsPrimaryButtonEnabled = points.SelectedItem is AssistancePoint;
                }
            }
        }
    }

    /// <summary>
    /// Relays worker progress for an Office preview to the window's message text. It shows an
    /// update only if this preview is still the active one.
    /// </summary>
    private sealed class OfficePreviewProgress
    {
        internal MainWindow owner;
        internal CancellationTokenSource cancellation;
        internal Job document;
        /// <summary>
        /// The phase currently being shown; reports tagged with any other phase are dropped.
        /// </summary>
        internal int previewPhase;

        internal void Report(string label, int phase, WorkerProgress update)
        {
            owner.DispatcherQueue.TryEnqueue(() =>
            {
                // Drops the update if the window has closed, this render was cancelled or
                // replaced, the job changed, or the phase moved on.
                if (owner.windowClosed || cancellation.IsCancellationRequested ||
                    !ReferenceEquals(cancellation, owner.officeRendering) ||
                    !ReferenceEquals(document, owner.job) || phase != previewPhase) return;
                // With Stage "Load", Completed 2 and Total 5, this gives " · Load（步驟 2/5）". When
                // Total is 0 it ends with "…" instead, and the label is empty for both wrappers
                // below.
                owner.officeMessage.Text = label + " · " + update.Stage +
                    (update.Total > 0 ? $"（步驟 {update.Completed}/{update.Total}）" : "…");
            });
        }

        internal void ReportFirstPhase(WorkerProgress update) => Report("", 1, update);

        internal void ReportSecondPhase(WorkerProgress update) => Report("", 2, update);
    }

    private sealed class SupplementalTextDialog
    {
        /// <summary>
        /// Bumped by every filter and every selection change; an awaited preview writes its output
        /// only if this value is unchanged.
        /// </summary>
        internal int selectionRevision;
        internal CancellationTokenSource previewCancellation;
        internal ContentDialog dialog;
        internal TextBox original, output;
        internal MainWindow owner;
        internal CheckBox all;
        internal Job document;
        internal TextBox search;
        internal ListView list;
        internal TextBlock count;
        internal CancellationToken token;
        internal CaseSearchHit focus;
        internal CancellationTokenSource cancellation;

        internal void Filter()
        {
            // Invalidates any preview still loading for the old list, so it cannot fill output
            // after the rows change.
            selectionRevision++;
            previewCancellation?.Cancel();
            dialog.IsPrimaryButtonEnabled = false;
            original.Text = output.Text = "";
            // A unit is kept when "all" is checked or the Includes rule accepts it for this
            // source's extension, and its text or location contains the search text, ignoring
            // case. An empty search matches every unit.
            var rows = owner.textUnits
                .Where(u => (all.IsChecked == true ||
                             OfficeSupplementalText.Includes(u.Location, Path.GetExtension(document.Source), u.VisibilityHint)) &&
                            (u.Text.Contains(search.Text, StringComparison.OrdinalIgnoreCase) ||
                             u.Location.Contains(search.Text, StringComparison.OrdinalIgnoreCase)))
                .Select(u => new SupplementalRow(u))
                .ToArray();
            list.ItemsSource = rows;
            count.Text = $"共 {rows.Length} 筆";
        }

        /// <summary>
        /// An async void event handler, so each exception is caught below rather than left to
        /// escape.
        /// </summary>
        internal async void List_SelectionChanged(object sender, SelectionChangedEventArgs args)
        {
            var revision = ++selectionRevision;
            previewCancellation?.Cancel();
            if (list.SelectedItem is not SupplementalRow row)
            {
                dialog.IsPrimaryButtonEnabled = false;
                return;
            }
            // Linking to token means that cancelling the dialog's token also stops this preview.
            var request = CancellationTokenSource.CreateLinkedTokenSource(token);
            previewCancellation = request;
            dialog.IsPrimaryButtonEnabled = true;
            original.Text = row.Unit.Text;
            output.Text = "載入中…";
            // Highlights the focused hit only when it matches this document's fingerprint, this
            // unit number and this text.
            if (focus?.MatchesText(document.Fingerprint, row.Unit.Number, original.Text) == true)
                original.Select(focus.Offset, focus.Length);
            try
            {
                // The 100 ms delay lets a quick run of selection changes cancel earlier previews
                // before any worker request is sent.
                await Task.Delay(100, request.Token);
                var replies = await owner.worker.Request<List<TextReply>>(
                    new WorkerRequest("preview-texts", document.Source, 0, null, null, document, 1600, null,
                        new[] { row.Unit.Number }),
                    request.Token);
                // Writes the output only if no newer selection or filter has happened since this
                // one began.
                if (!request.IsCancellationRequested && revision == selectionRevision)
                    output.Text = replies.FirstOrDefault()?.Text ?? "尚未產生輸出";
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception failure)
            {
                if (!request.IsCancellationRequested && revision == selectionRevision)
                    output.Text = UiOperation.ErrorMessage(failure);
            }
            finally
            {
                // A newer selection may already have replaced previewCancellation, so it is
                // cleared only if it still holds this request.
                if (ReferenceEquals(previewCancellation, request)) previewCancellation = null;
                request.Dispose();
            }
        }

        internal void Search_TextChanged(object sender, TextChangedEventArgs args) => Filter();

        internal void All_Checked(object sender, RoutedEventArgs args) => Filter();

        internal void All_Unchecked(object sender, RoutedEventArgs args) => Filter();

        internal bool IsFocusRow(SupplementalRow row) => row.Unit.Number == focus.Position;

        internal void Dialog_Closed(ContentDialog sender, ContentDialogClosedEventArgs args) => cancellation.Cancel();
    }

    private sealed partial class OutlineDialog
    {
        /// <summary>
        /// While true, edits are ignored and every control in controls is disabled.
        /// </summary>
        internal bool working;
        internal System.Collections.Generic.List<Control> controls = [];
        internal OutlineItem[] items;
        /// <summary>
        /// Set while fields and the list are filled from code, marking those changes as not coming
        /// from the user.
        /// </summary>
        internal bool updating;
        /// <summary>
        /// An inferred set of items under review; while it is non-null, closing the dialog rejects
        /// it.
        /// </summary>
        internal OutlineItem[] proposal;
        internal string selected;
        internal TextBox title, page;
        internal TextBlock level, error;
        internal ListView list, candidateList, previewList;
        internal StackPanel candidatePanel, previewPanel;
        internal ComboBox choice;
        internal StackPanel editPanel, footer;
        internal TextBlock note;
        internal DocumentOutline draft;
        internal OutlineCandidate[] candidates;
        internal DocumentOutlineStore outlineStore;
        internal MainWindow owner;
        internal ContentDialog dialog;
        internal CancellationToken token;
        internal Button cancelInference;
        internal CancellationTokenSource inference;
        internal Job document;
        internal bool closed;
        internal CancellationTokenSource cancellation;

        internal void SetWorking(bool value)
        {
            working = value;
            foreach (Control control in controls)
                control.IsEnabled = !value;
        }

        internal void ShowSelected()
        {
            updating = true;
            var item = items.FirstOrDefault(x => x.Id == selected);
            // Page is stored zero-based and shown one-based, so a stored Page 0 appears as "1".
            title.Text = item?.Title ?? ""; page.Text = item == null ? "" : (item.Page + 1).ToString();
            level.Text = item == null ? "" : $"第 {item.Level} 層"; updating = false;
        }

        internal void CommitEdit()
        {
            // If no item is selected there is nothing to commit, and the edit continues.
            int index = Array.FindIndex(items, x => x.Id == selected);
            if (index < 0) return;
            // The page must parse and lie in 1 to PageCount; with PageCount 10, an entry of "11"
            // or "0" throws.
            if (!int.TryParse(page.Text, out int p) || p < 1 || p > draft.PageCount)
                throw new InvalidDataException($"頁碼須為 1～{draft.PageCount}。");
            if (string.IsNullOrWhiteSpace(title.Text) || title.Text.Any(char.IsControl))
                throw new InvalidDataException("請輸入有效目錄名稱。");
            items[index] = items[index] with { Title = title.Text, Page = p - 1 };
        }

        internal void Refresh(string id)
        {
            updating = true;
            list.ItemsSource = items.Select(x => new OutlineRow(x)).ToArray();
            // Reselects the row by id; if that id no longer exists, no row is selected.
            list.SelectedItem = list.Items.Cast<OutlineRow>().FirstOrDefault(x => x.Item.Id == id);
            selected = id; updating = false; ShowSelected();
        }

        /// <summary>
        /// Commits the typed values before the action so they are not lost. If validation or the
        /// action throws, the error is shown, the list is not refreshed, and items keep any change
        /// made before the throw.
        /// </summary>
        internal Task Edit(Action action)
        {
            if (working) return Task.CompletedTask;
            try
            {
                CommitEdit(); action(); error.Text = "";
                Refresh(selected);
            }
            catch (Exception failure)
            {
                error.Text = UiOperation.ErrorMessage(failure);
            }
            return Task.CompletedTask;
        }

        internal void AddButton(Panel panel, string label, Func<Task> action)
        {
            var button = MainWindow.Button(label, action);
            controls.Add(button); panel.Children.Add(button);
        }

        internal Task Add() => Edit(AddItem);

        internal void AddItem()
        {
            // Caps the outline at 2000 entries.
            if (items.Length >= 2000) throw new InvalidDataException("目錄最多 2000 筆。");
            // A new entry is a level 1 heading on the window's current page, and it becomes the
            // selection.
            var item = new OutlineItem(Guid.NewGuid().ToString(), "新目錄", owner.current, 1);
            items = [.. items, item];
            selected = item.Id;
        }

        internal Task MoveUp() => Edit(MoveUpItem);

        internal void MoveUpItem()
            => items = OutlineEditing.Move(items, selected, -1);

        internal Task MoveDown() => Edit(MoveDownItem);

        internal void MoveDownItem()
            => items = OutlineEditing.Move(items, selected, 1);

        internal Task Outdent() => Edit(OutdentItem);

        internal void OutdentItem()
            => items = OutlineEditing.ChangeLevel(items, selected, -1);

        internal Task Indent() => Edit(IndentItem);

        internal void IndentItem()
            => items = OutlineEditing.ChangeLevel(items, selected, 1);

        internal Task Delete() => Edit(DeleteItem);

        internal void DeleteItem()
        {
            items = OutlineEditing.Remove(items, selected);
            // After a removal, the first remaining item is selected, or nothing if the list is now
            // empty.
            selected = items.FirstOrDefault()?.Id;
        }

        internal Task CancelInference()
        {
            inference?.Cancel();
            return Task.CompletedTask;
        }

        internal void CloseProposal(bool accept)
        {
            // Does nothing when no proposal is open.
            if (proposal is null) return;
            if (accept) items = proposal;
            proposal = null;
            previewList.ItemsSource = null;
            previewPanel.Visibility = Visibility.Collapsed;
            // Restores the editing controls that are hidden while a proposal is previewed.
            choice.Visibility = editPanel.Visibility = footer.Visibility = Visibility.Visible;
            note.Text = accept ? "已套用建議。按「儲存目錄」保存。" : "已保留原層級。";
            Refresh(selected);
        }

        internal Task RejectProposal()
        {
            CloseProposal(false);
            return Task.CompletedTask;
        }

        internal Task AcceptProposal()
        {
            CloseProposal(true);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Pairs each proposal item with the current item at the same index, and marks a level
        /// change. For example, level 2 becoming 3 appends "（第 2 → 3 層）".
        /// </summary>
        internal string DescribeProposal(OutlineItem item, int index)
        {
            var row = new OutlineRow(item).ToString();
            return row + (item.Level == items[index].Level
                ? "" : $"（第 {items[index].Level} → {item.Level} 層）");
        }

        internal bool LevelChanged(OutlineItem item, int i)
            => item.Level != items[i].Level;

        internal void Dialog_Closing(ContentDialog sender, ContentDialogClosingEventArgs args)
        {
            // While inference runs, closing is refused and the inference is cancelled instead.
            // With a proposal open, a close attempt only rejects the proposal.
            if (inference != null) { args.Cancel = true; inference.Cancel(); return; }
            if (proposal == null) return;
            args.Cancel = true;
            CloseProposal(false);
        }
    }
}
