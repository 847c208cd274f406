using JalriZa.Core;

namespace JalriZa.App;

public sealed partial class MainWindow
{
    // The PDF markup window: its draft lives in the editor's store, keyed by the source hash.
    sealed partial class MarkupCommandSheet
    {

        string AnnotationSummary() => list!.SelectedItems.Count switch
        {
            0 => ToolHint(),
            1 => "已選 1 筆批註，可修改內容與樣式。",
            var count => $"已選 {count} 筆批註，可一次套用樣式。"
        };

        // Edits, undo and redo are recorded only while the source still matches the opened file;
        // the list and the pages then show the saved draft.
        async Task ApplyDraft(string action, PdfMarkupItem[]? upserts = null, string[]? removing = null)
        {
            if (saving || closed) return;
            saving = true; Controls();
            try
            {
                if (await LocalStore.Fingerprint(editor!.source, editor!.token) != editor!.hash) throw new IOException("原件已變更，未修改批註紀錄。");
                editor!.draft = editor!.drafts!.Change(editor!.hash!, editor!.document!.Pages, editor!.draft!.Revision, action, upserts ?? [], removing ?? []);
                if (!closed) status!.Text = action switch { "undo" => "已復原上一步。", "redo" => "已重做。", _ => "批註草稿已保存；原件不變。" };
            }
            catch (OperationCanceledException) { }
            catch (Exception error) { if (!closed) status!.Text = ProcessingErrors.Describe(error); }
            finally { saving = false; if (!closed) RefreshList(); }
        }

        // Edits of the original annotations change the draft outside this window, so it is read
        // again and the pages are drawn anew.
        async Task MarkupSource()
        {
            if (closed) return;
            try
            {
                if (await LocalStore.Fingerprint(editor!.source, editor!.token) != editor!.hash) throw new IOException("原件已變更，請關閉後重新開啟批註。");
                editor!.draft = await Task.Run(editor!.ReloadDraft, editor!.token);
                if (closed) return;
                reader!.Invalidate();
                RefreshList(true);
            }
            catch (OperationCanceledException) { }
            catch (Exception error) { if (!closed) status!.Text = ProcessingErrors.Describe(error); }
        }
    }
}
