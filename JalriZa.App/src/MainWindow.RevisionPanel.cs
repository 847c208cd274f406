using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace JalriZa.App;

public sealed partial class MainWindow
{
    /// <summary>
    /// The state of the revision-draft panel of one document: its controls, the last draft reply,
    /// and whether a draft command is running. A reply is applied only by the newest command.
    /// </summary>
    private sealed class RevisionPanel
    {
        public MainWindow window = null!;
        public string source = "";
        public int position;
        public ProgressBar progress = new() { Visibility = Visibility.Collapsed };
        public TextBlock message = new() { TextWrapping = TextWrapping.Wrap };
        public bool running, closed;
        public int generation;
        public RevisionDraftReply? snapshot;

        /// <summary>Sends one draft action (undo, redo, …) against the draft revision last shown.</summary>
        internal async Task RunDraftCommandAsync(string action)
        {
            if (running || closed || snapshot is null) return;
            running = true;
            var attempt = ++generation;
            progress.IsIndeterminate = true;
            progress.Visibility = Visibility.Visible;
            try
            {
                var draft = snapshot.Draft;
                var reply = await window.worker.Request<RevisionDraftReply>(new WorkerRequest("document-revision-draft", source, position,
                    WritingDraft: new RevisionDraftCommand(action, draft.Fingerprint, draft.Revision)));
                if (closed || attempt != generation) return;
                snapshot = reply;
                message.Text = action == "undo" ? "已復原上一個改稿決定。" : action == "redo" ? "已重做改稿決定。" : "已更新改稿草稿。";
            }
            catch (Exception error) { if (!closed) message.Text = ProcessingErrors.Describe(error); }
            finally
            {
                running = false;
                if (!closed) { progress.IsIndeterminate = false; progress.Visibility = Visibility.Collapsed; }
            }
        }
    }
}
