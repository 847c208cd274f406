/*
 * Logic of the outline dialog, which edits a document outline, offers section starts found by the
 * worker and shows level proposals from the local model. Any pending edit is committed into items
 * and validated through CommittedDraft before a request reads it. SetWorking and the working flag
 * keep these requests from overlapping. OnClosed sets closed and cancels the tokens, and every
 * handler checks closed after an await before touching the UI.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using JalriZa.Core;

namespace JalriZa.App;

public sealed partial class MainWindow
{
    // The outline dialog: the outline itself, candidate starts found in the text, and level
    // proposals from the local model.
    private sealed partial class OutlineDialog
    {
        // The pending edit is kept and the outline as it now stands is checked.
        DocumentOutline CommittedDraft()
        {
            // CommitEdit writes the field edit into items first. Validate throws on an invalid
            // outline, and each caller's catch turns that into the error text.
            CommitEdit();
            var value = draft with { Items = items };
            value.Validate();
            return value;
        }

        /// <summary>
        /// Both buttons share the saveOutline delegate and differ only in the flag passed to it.
        /// </summary>
        internal Task Save() => saveOutline(false);
        internal Task SaveAndGo() => saveOutline(true);

        internal void OnModeChanged(object sender, SelectionChangedEventArgs e)
        {
            // Index 1 shows the candidate panel; any other index, including no selection, shows
            // the edit panel.
            var candidatesShown = choice.SelectedIndex == 1;
            editPanel.Visibility = candidatesShown ? Visibility.Collapsed : Visibility.Visible;
            candidatePanel.Visibility = candidatesShown ? Visibility.Visible : Visibility.Collapsed;
        }

        // A pending edit of the previous entry is kept before the selection moves.
        internal void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The updating flag skips selection changes made in code, and a selection that is not
            // an OutlineRow is ignored.
            if (updating || list.SelectedItem is not OutlineRow row) return;
            // If committing the previous entry fails, the error is shown but the selection still
            // moves to the new row.
            try { CommitEdit(); error.Text = ""; }
            catch (Exception failure) { error.Text = UiOperation.ErrorMessage(failure); }
            selected = row.Item.Id;
            ShowSelected();
        }

        internal void OnClosed(ContentDialog sender, ContentDialogClosedEventArgs args)
        {
            // The flag is set before cancelling, so handlers that finish after the dialog closes
            // leave its controls alone.
            closed = true;
            inference?.Cancel();
            cancellation.Cancel();
        }

        // Starts of sections found in the text are offered, never added by themselves.
        internal async Task FindCandidates()
        {
            if (working) return;
            SetWorking(true); error.Text = ""; note.Text = "尋找卷證起點…";
            try
            {
                var reply = await owner.worker.Request<OutlineScanResult>(new WorkerRequest("outline-scan", document.Source, Job: document), token);
                // The scan is discarded when its fingerprint no longer matches the draft's,
                // because its candidates would refer to a different file.
                if (reply.Fingerprint != draft.Fingerprint) throw new InvalidDataException("原文件已變動，請重新開啟。");
                candidates = reply.Candidates;
                candidateList.ItemsSource = candidates.Select(x => new CandidateRow(x)).ToArray();
                // The note adds a notice when the worker cut the list short, and a count of pages
                // that still have no text.
                note.Text = $"找到 {candidates.Length} 個候選，勾選後才加入。" + (reply.Truncated ? "已達 2000 筆上限。" : "")
                    + (reply.UnsearchablePages.Length == 0 ? "" : $"另有 {reply.UnsearchablePages.Length} 頁尚無文字，請先完成 OCR。");
            }
            catch (OperationCanceledException) { }
            catch (Exception failure) { if (!closed) error.Text = UiOperation.ErrorMessage(failure); }
            finally { if (!closed) SetWorking(false); }
        }

        internal Task SelectAllCandidates() { candidateList.SelectAll(); return Task.CompletedTask; }

        internal Task ClearCandidates() { candidateList.SelectedItems.Clear(); return Task.CompletedTask; }

        internal Task AddCheckedCandidates() => Edit(() =>
        {
            // Chosen candidates are identified by item Id, and the set removes duplicates before
            // OutlineEditing.Adding merges them into items.
            var chosen = candidateList.SelectedItems.OfType<CandidateRow>().Select(row => row.Candidate.Item.Id).ToHashSet();
            if (chosen.Count == 0) throw new InvalidOperationException("請先勾選候選起點。");
            items = OutlineEditing.Adding(items, candidates, chosen);
        });

        // The local model proposes levels; the proposal is shown beside the outline until it is
        // kept or applied.
        internal async Task InferLevels()
        {
            if (working) return;
            // The linked source stops the request either when the dialog's token is cancelled or
            // when the cancel button cancels inference.
            using var operation = CancellationTokenSource.CreateLinkedTokenSource(token);
            try
            {
                var value = CommittedDraft();
                // The check runs after CommittedDraft, so a pending edit counts toward the two
                // items needed.
                if (items.Length < 2) throw new InvalidDataException("請先加入至少兩筆書籤。");
                inference = operation;
                SetWorking(true);
                cancelInference.Visibility = Visibility.Visible;
                note.Text = "正在準備本機模型…"; error.Text = "";
                // Progress stages arrive off the UI thread and are posted through the
                // DispatcherQueue, and dropped once the dialog has closed.
                var levels = await owner.worker.Request<int[]>(new WorkerRequest("outline-hierarchy", document.Source, 0, owner.store.LoadSettings(), Outline: value), operation.Token,
                    p => owner.DispatcherQueue.TryEnqueue(() => { if (!closed) note.Text = p.Stage; }), TimeSpan.FromHours(6), TimeSpan.FromMinutes(10));
                operation.Token.ThrowIfCancellationRequested();
                // Levels are matched to items by position, so three items need exactly three
                // levels.
                if (levels.Length != items.Length) throw new InvalidDataException("建議筆數與目錄不符。");
                // The proposal is a validated copy; items stays unchanged until the proposal is
                // kept or applied elsewhere.
                var proposed = items.Select((x, i) => x with { Level = levels[i] }).ToArray();
                (value with { Items = proposed }).Validate();
                previewList.ItemsSource = proposed.Select(DescribeProposal).ToArray();
                proposal = proposed;
                // The editing panel, footer and mode choice are hidden while the preview is up, so
                // the draft cannot change under the proposal.
                editPanel.Visibility = footer.Visibility = choice.Visibility = Visibility.Collapsed;
                previewPanel.Visibility = Visibility.Visible;
                note.Text = $"層級建議預覽 · {proposed.Where(LevelChanged).Count()} 筆變更。";
            }
            catch (OperationCanceledException) { if (!closed) note.Text = "已取消整理，草稿已保留。"; }
            catch (Exception failure) { if (!closed) { note.Text = "可繼續編輯目錄。"; error.Text = UiOperation.ErrorMessage(failure); } }
            finally { inference = null; if (!closed) { cancelInference.Visibility = Visibility.Collapsed; SetWorking(false); } }
        }

        // The copy carries the outline but no masking, and leaves out pages marked for removal.
        internal async Task SaveCopyWithOutline()
        {
            if (working) return;
            try
            {
                var value = CommittedDraft();
                SetWorking(true); error.Text = "";
                // The source file is fingerprinted again just before export, so a file changed
                // after the dialog opened is refused.
                if (await LocalStore.Fingerprint(document.Source, token) != draft.Fingerprint) throw new InvalidDataException("來源已變更。");
                // Only page numbers not marked removed are sent, and the target name comes from
                // NewPath with a suffix beside the source.
                var archive = await owner.worker.Request<ExportReply>(new WorkerRequest("outline-export", document.Source, 0, null, owner.NewPath(document.Source, "_原文含目錄", ".pdf"),
                    Pages: [.. document.Pages.Where(p => !p.Removed).Select(p => p.Number)], Outline: value), token);
                // A warning carried by the archive, if there is one, is appended on its own line
                // of the note.
                if (!closed) { note.Text = "已另存原文含目錄副本，未套用遮蔽。" + (archive.Archive?.Warning is { } warning ? "\n" + warning : ""); Reveal(archive.Path); }
            }
            catch (OperationCanceledException) { }
            catch (Exception failure) { if (!closed) error.Text = UiOperation.ErrorMessage(failure); }
            finally { if (!closed) SetWorking(false); }
        }

        // The draft is saved as a portable file beside the document for a sandboxed reader; nothing
        // is applied to the document.
        internal async Task SaveExchangeDraft()
        {
            if (working) return;
            try
            {
                var value = CommittedDraft();
                SetWorking(true); error.Text = "";
                // Only the committed outline is sent; the worker writes the file and returns its
                // path, which is then revealed.
                var created = await owner.worker.Request<OutlineReply>(new WorkerRequest("outline-exchange-export", document.Source, Outline: value), token);
                if (!closed) { Reveal(created.Path); note.Text = "已儲存可攜目錄草稿，未套用遮蔽。"; }
            }
            catch (OperationCanceledException) { }
            catch (Exception failure) { if (!closed) error.Text = UiOperation.ErrorMessage(failure); }
            finally { if (!closed) SetWorking(false); }
        }
    }
}
