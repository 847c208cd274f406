/*
 * Builds and runs a window that edits the text and pictures of one PDF as a draft, by sending
 * requests to the worker. ShowPdfContent picks the source and creates a PdfContentEditorWindow. It
 * lays out the controls, connects them to the editor's handlers, starts loading the first page,
 * and then waits until the editor completes its done task. Inside the editor, LoadPage and
 * RunCommand share the generation counter, the busy flags and two cancellation sources. Each load
 * or command bumps the counter, and a reply is shown only while its ticket is still current.
 * UpdateControls derives the enabled states and visibilities from those fields and is called after
 * they change.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using JalriZa.Core;
using Windows.System;

namespace JalriZa.App;

public sealed partial class MainWindow
{
    // The PDF content editor: text and pictures of a PDF are edited as a draft in the worker; the
    // original is never written, and an export saves an edited copy.
    async Task ShowPdfContent()
    {
        // An open PDF job supplies its own source; otherwise the person picks a .pdf file, and a
        // cancelled pick (null) ends here without a window.
        var source = info?.Kind == "pdf" ? job?.Source : await Choose([".pdf"]);
        if (source is null) return;
        // The editor holds all state for this window; the controls built below are stored on it,
        // so its handlers reach them directly.
        var editor = new PdfContentEditorWindow { owner = this, source = source, window = new Window { Title = "編輯 PDF 文字與圖片 · JalriZa" } };
        // The five entries match the five action names in ToolAction by index; adding or
        // reordering an entry here needs the same change there.
        editor.tool = new ComboBox { Header = "工具", HorizontalAlignment = HorizontalAlignment.Stretch, ItemsSource = new[] { "修改文字", "加入文字", "加入圖片", "移動圖片", "替換圖片" }, SelectedIndex = 0 };
        editor.text = new TextBox { Header = "文字內容", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 80 };
        // Font size for inserted text, limited to 4 through 96; UpdateControls shows it only for
        // the insert-text tool.
        editor.size = new NumberBox { Header = "字級", Minimum = 4, Maximum = 96, Value = 12, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact };
        editor.fontLabel = Copy("尚未選擇字型", 12); editor.pictureLabel = Copy("尚未選擇圖片", 12);
        editor.selected = Copy("尚未選取", 12); editor.message = Copy("", 12); editor.hint = Copy("", 12); editor.pageLabel = Copy("", 12);
        editor.jump = new TextBox { Width = 70, PlaceholderText = "頁碼" };
        editor.previous = Tool("上一頁", editor.PreviousPageClick); editor.next = Tool("下一頁", editor.NextPageClick); editor.go = Tool("前往", editor.GoClick);
        editor.reload = Tool("重新讀取", editor.ReloadClick); editor.undo = Tool("復原", editor.UndoClick); editor.redo = Tool("重做", editor.RedoClick);
        editor.cancel = Tool("停止", editor.StopClick); editor.export = Tool("另存編輯副本", editor.ExportClick); editor.openCopy = Tool("開啟副本", editor.OpenCopyClick);
        editor.reveal = Tool("在資料夾顯示", editor.RevealClick); editor.fontButton = Tool("選擇字型…", editor.ChooseFontClick); editor.pictureButton = Tool("選擇圖片…", editor.ChoosePictureClick);
        editor.apply = Tool("套用並儲存草稿", editor.ApplyClick);
        var clearSelection = Tool("清除選取", editor.ClearSelectionClick);
        // Open-copy and reveal stay hidden until an export succeeds.
        editor.reveal.Visibility = editor.openCopy.Visibility = Visibility.Collapsed;
        editor.tool.SelectionChanged += editor.ToolChanged;
        editor.text.TextChanged += editor.TextEdited;
        editor.jump.KeyDown += editor.JumpKeyDown;
        // A region picked on the canvas is handed to SelectRegion.
        editor.page = new PdfContentCanvas { Selected = editor.SelectRegion };
        var side = new StackPanel { Spacing = 8, Width = 320 };
        // The order of this array is the visual order from top to bottom: tool, hint, selection,
        // text, font, size and picture, then the command rows and the message.
        foreach (var element in new UIElement[] { editor.tool, editor.hint, editor.selected, editor.text, Row(editor.fontButton, editor.fontLabel), editor.size, Row(editor.pictureButton, editor.pictureLabel), Row(editor.apply, clearSelection), Row(editor.undo, editor.redo, editor.reload), Row(editor.export, editor.cancel), Row(editor.openCopy, editor.reveal), editor.message })
            side.Children.Add(element);
        var tools = Row(editor.previous, editor.pageLabel, editor.next, editor.jump, editor.go, Tool("縮小", editor.ZoomOutClick), Tool("放大", editor.ZoomInClick), Tool("符合頁面", editor.FitClick));
        // Two rows (the toolbar, then content filling the rest) and two columns (the page
        // stretching, the side panel sized to its content); the toolbar stays in row 0, column 0
        // by default.
        editor.panel = new Grid { Padding = new Thickness(16), ColumnSpacing = 16, RowSpacing = 8 };
        editor.panel.RowDefinitions.Add(new() { Height = GridLength.Auto });
        editor.panel.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
        editor.panel.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        editor.panel.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        editor.panel.Children.Add(tools);
        editor.panel.Children.Add(editor.page); Grid.SetRow(editor.page, 1);
        var sideScroll = WindowLayout.Scroll(side);
        editor.panel.Children.Add(sideScroll); Grid.SetRow(sideScroll, 1); Grid.SetColumn(sideScroll, 1);
        editor.panel.KeyDown += editor.PanelKeyDown;
        foreach (var action in new[] { "undo", "redo" })
        {
            // Ctrl+Z maps to undo and Ctrl+Y to redo; each accelerator gets its own
            // ContentEditorShortcut carrying the action name and the editor.
            var accelerator = new KeyboardAccelerator { Key = action == "undo" ? VirtualKey.Z : VirtualKey.Y, Modifiers = VirtualKeyModifiers.Control };
            accelerator.Invoked += new ContentEditorShortcut { action = action, editorWindow = editor }.ShortcutInvoked;
            editor.panel.KeyboardAccelerators.Add(accelerator);
        }
        editor.window.Content = editor.panel;
        WindowLayout.Size(editor.window, this, 1180, 820);
        // Quitting the application asks this window first, so a running command can finish.
        editor.quit = pendingToolShutdown.Register(editor.BeginQuit, editor.CanQuitAsync, editor.EndQuit);
        editor.window.Activated += editor.WindowActivated;
        editor.window.Closed += editor.WindowClosed;
        editor.window.Activate();
        // The first load starts at page 0 with refresh, so the draft status is fetched before the
        // page; Track keeps the task so a close can wait for it.
        editor.Track(editor.LoadPage(0, true));
        // Nothing below runs until the editor completes its done task.
        await editor.done.Task;
        // A copy asked for from the editor opens once the window has closed.
        if (editor.requestedCopy is { } copy) await Open(copy.Output, contentCopy: copy);
    }

    sealed partial class PdfContentEditorWindow
    {
        public MainWindow owner = null!;
        public string source = "";
        public Window window = null!;
        public Grid panel = null!;
        public PdfContentCanvas page = null!;
        public ComboBox tool = null!;
        public TextBox text = null!, jump = null!;
        public NumberBox size = null!;
        public TextBlock fontLabel = null!, pictureLabel = null!, selected = null!, message = null!, hint = null!, pageLabel = null!;
        public Button previous = null!, next = null!, go = null!, reload = null!, undo = null!, redo = null!, cancel = null!, export = null!, openCopy = null!, reveal = null!, fontButton = null!, pictureButton = null!, apply = null!;
        /// <summary>
        /// Latest draft status from the worker; it is null until a status arrives. Its fingerprint
        /// and revision go into every command.
        /// </summary>
        public PdfContentStatus? state;
        /// <summary>
        /// Objects of the shown page; set to null at the start of each load and filled only while
        /// that load is still current, so a null value blocks editing.
        /// </summary>
        public PdfContentInspection? inventory;
        /// <summary>
        /// Selection fields: texts for replace-text, image for the image tools, and bounds for a
        /// dragged region; ClearSelection resets all of them.
        /// </summary>
        public int[] texts = [];
        public int? image;
        public Box? bounds;
        public string selectedText = "";
        public string? fontPath, imagePath, output;
        /// <summary>
        /// Zero-based index of the shown page.
        /// </summary>
        public int number;
        /// <summary>
        /// Bumped by each load and each command; a load keeps its value as a ticket and drops its
        /// replies once the two differ.
        /// </summary>
        public long generation;
        /// <summary>
        /// loading is set during LoadPage and working during RunCommand; any of these flags set
        /// makes CanEdit false.
        /// </summary>
        public bool loading, working, choosing, closed, quitting;
        /// <summary>
        /// rendering belongs to the current load and operation to the current command; both are
        /// linked to lifetime, so cancelling lifetime stops either one.
        /// </summary>
        public CancellationTokenSource? rendering, operation;
        public CancellationTokenSource lifetime = new();
        public readonly List<Task> tasks = [];
        /// <summary>
        /// Completing it releases ShowPdfContent, which may then open requestedCopy.
        /// </summary>
        public readonly TaskCompletionSource done = new();
        /// <summary>
        /// Handle returned by pendingToolShutdown.Register.
        /// </summary>
        public Guid quit;
        /// <summary>
        /// exportedCopy is the last successful export and is cleared by any new command;
        /// requestedCopy is the copy ShowPdfContent opens after the window closes.
        /// </summary>
        public PdfContentExportResult? exportedCopy, requestedCopy;

        /// <summary>
        /// Editing needs both a status and a loaded page, with no load, command, file pick, close
        /// or quit in progress.
        /// </summary>
        internal bool CanEdit() => state is not null && inventory is not null && !loading && !working && !choosing && !closed && !quitting;

        // The tool index is clamped, so no selection still maps to a tool.
        internal string ToolAction() => new[] { "replace-text", "insert-text", "insert-image", "move-image", "replace-image" }[Math.Clamp(tool.SelectedIndex, 0, 4)];

        internal void UpdateControls()
        {
            // ready is looser than CanEdit: it ignores loading and inventory, so page navigation
            // and jumping still work while a slow page loads.
            var ready = state is not null && !working && !choosing && !closed && !quitting;
            openCopy.Visibility = exportedCopy is null ? Visibility.Collapsed : Visibility.Visible;
            openCopy.IsEnabled = CanEdit() && exportedCopy is not null;
            previous.IsEnabled = ready && number > 0;
            // When state is null, ready is false and the && stops before state is read.
            next.IsEnabled = ready && number + 1 < state!.PageCount;
            go.IsEnabled = jump.IsEnabled = ready;
            // Reload stays available while loading and before any status arrives, so a failed
            // first load can be retried.
            reload.IsEnabled = !working && !choosing && !closed && !quitting;
            undo.IsEnabled = ready && !loading && state!.CanUndo;
            redo.IsEnabled = ready && !loading && state!.CanRedo;
            // Stop is enabled only while a load or a command can be cancelled.
            cancel.IsEnabled = loading || working;
            export.IsEnabled = ready && !loading && inventory is not null;
            tool.IsEnabled = text.IsEnabled = fontButton.IsEnabled = pictureButton.IsEnabled = size.IsEnabled = CanEdit();
            page.IsHitTestVisible = CanEdit();
            var action = ToolAction();
            text.Visibility = fontLabel.Visibility = fontButton.Visibility = action is "replace-text" or "insert-text" ? Visibility.Visible : Visibility.Collapsed;
            size.Visibility = action == "insert-text" ? Visibility.Visible : Visibility.Collapsed;
            pictureButton.Visibility = pictureLabel.Visibility = action is "insert-image" or "replace-image" ? Visibility.Visible : Visibility.Collapsed;
            // Each tool needs its own inputs before it can apply. For example, insert-text needs a
            // dragged region, a chosen font and non-blank text, and move-image needs a picked
            // image and a new region.
            apply.IsEnabled = CanEdit() && action switch
            {
                "replace-text" => texts.Length > 0 && !string.IsNullOrWhiteSpace(text.Text),
                "insert-text" => bounds is not null && fontPath is not null && !string.IsNullOrWhiteSpace(text.Text),
                "insert-image" => bounds is not null && imagePath is not null,
                "move-image" => image is not null && bounds is not null,
                "replace-image" => image is not null && imagePath is not null,
                _ => false
            };
            // The page is shown one-based: number 0 of a 5-page draft at revision 3 reads "1 / 5",
            // followed by revision 3.
            pageLabel.Text = state is null ? "" : $"{number + 1} / {state.PageCount} · 草稿 {state.Revision}";
            hint.Text = action switch
            {
                "replace-text" => "在頁面上點選或框選同一行文字，再修改右方內容。",
                "move-image" => "先點圖片，再拖曳框出新位置與尺寸。",
                "replace-image" => "點選圖片後選擇替換檔，保留原位置與尺寸。",
                _ => "在頁面上拖曳框出位置，再按「套用並儲存草稿」。"
            };
        }

        // A new tool or page starts without a selection.
        internal void ClearSelection()
        {
            // Resets the fields that the apply rules in UpdateControls check, together with the
            // text box and the canvas highlight.
            texts = []; image = null; bounds = null; selectedText = "";
            text.Text = ""; selected.Text = "尚未選取";
            page.Selection([], null, null!);
            UpdateControls();
        }

        // Finished work is pruned, so the list holds only what the close still has to wait for.
        internal void Track(Task work)
        {
            // Finished tasks are pruned before the new one is added, so the list never grows with
            // completed loads.
            tasks.RemoveAll(t => t.IsCompleted);
            tasks.Add(work);
        }

        /// <summary>
        /// Every command carries the fingerprint, revision and current fingerprint from the last
        /// status; only inspect and preview send the page number, and all other actions send 0.
        /// </summary>
        internal PdfContentCommand Command(string action, PdfContentChange? change = null) =>
            new(action, state!.Fingerprint, state.Revision, state.CurrentFingerprint, action is "inspect" or "preview" ? number : 0, change);

        // Loads a page of the draft: its objects and its rendered preview, checked against the
        // draft revision they were asked for. A newer load or command makes this one stale.
        internal async Task LoadPage(int target, bool refresh)
        {
            // Nothing loads while a command, file pick, close or quit is in progress.
            if (closed || working || choosing || quitting) return;
            // Cancelling the previous load's source ends its pending worker requests early.
            rendering?.Cancel();
            // Linked to lifetime, so closing the window also cancels this load; it is disposed
            // when the method returns.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            rendering = cts;
            var ticket = ++generation;
            // Clearing inventory first keeps CanEdit false for the whole load, so no edit can
            // target objects of the previous page.
            loading = true; number = Math.Max(0, target); inventory = null;
            ClearSelection();
            try
            {
                if (refresh || state is null)
                {
                    // The show command carries no fingerprint or revision, because it asks for the
                    // draft's current status.
                    var status = await owner.worker.Request<PdfContentStatus>(new WorkerRequest("pdf-content", source, Content: new PdfContentCommand("show", null, null, null, 0, null)), cts.Token);
                    // A close or a newer load during the await discards this status; the finally
                    // block then leaves the loading flag to the newer load.
                    if (closed || ticket != generation) return;
                    state = status;
                }
                // A target past the end lands on the last page: 9 on a 4-page draft becomes 3.
                number = Math.Clamp(number, 0, state.PageCount - 1);
                // The status and page are captured before the two requests, so the replies can be
                // compared with what was asked for.
                var expectedState = state; var expectedPage = number;
                UpdateControls();
                var objects = await owner.worker.Request<PdfContentInspection>(new WorkerRequest("pdf-content", source, Content: Command("inspect")), cts.Token);
                var rendered = await owner.worker.Request<PdfContentPreview>(new WorkerRequest("pdf-content", source, 0, null, null, null, 2000, Content: Command("preview")), cts.Token);
                // The replies are checked against the captured status and page before anything
                // reaches the canvas.
                PdfContentSelection.RequireCurrent(expectedState, expectedPage, rendered, objects);
                if (closed || ticket != generation) return;
                inventory = objects;
                page.Show(rendered.Raster, Bitmap(rendered.Raster), objects);
                // Reports how many pages the draft has changed and, separately, how many had
                // pictures changed and so need recognition again after export.
                message.Text = $"草稿已讀取；已修改 {state.ChangedPages.Length} 頁。" + (state.OCRPages.Length == 0 ? "" : $"其中 {state.OCRPages.Length} 頁改過圖片，另存後須重新辨識。");
            }
            catch (OperationCanceledException) { if (!closed && ticket == generation) message.Text = "已停止載入；可切換頁面或重新讀取。"; }
            catch (Exception exception) { if (!closed && ticket == generation) message.Text = ProcessingErrors.Describe(exception); }
            finally
            {
                // A newer load may already have replaced rendering; only this load's own source is
                // cleared.
                if (ReferenceEquals(rendering, cts)) rendering = null;
                // Only the current load clears loading; a stale load leaves the flag to the newer
                // one.
                if (!closed && ticket == generation) { loading = false; UpdateControls(); }
            }
        }

        // Edits, undo and redo change the draft; an export writes the edited copy beside the
        // original. The page is read again afterwards, so it shows what was saved.
        internal async Task RunCommand(string action, PdfContentChange? change)
        {
            if (!CanEdit()) return;
            // A new command drops the last export, so open-copy and reveal stay hidden until
            // another export succeeds.
            working = true; exportedCopy = null; output = null; reveal.Visibility = Visibility.Collapsed;
            // Cancelling the load and bumping generation makes any LoadPage still in flight
            // discard its replies.
            rendering?.Cancel(); ++generation;
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            operation = cts;
            UpdateControls();
            var result = "";
            try
            {
                if (action == "export")
                {
                    // The copy goes to the configured output folder, or beside the source when no
                    // folder is set.
                    var folder = owner.store.LoadSettings().OutputDirectory ?? Path.GetDirectoryName(source)!;
                    // The name is the source name, a fixed suffix, a local time stamp to the
                    // second and the first six hex digits of a new Guid, so two exports in the
                    // same second still get different names.
                    output = Path.Combine(folder, Path.GetFileNameWithoutExtension(source) + "_編輯副本_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + Guid.NewGuid().ToString("N")[..6] + ".pdf");
                    var copy = await owner.worker.Request<PdfContentExportResult>(new WorkerRequest("pdf-content", source, Content: Command(action), Output: output), cts.Token);
                    exportedCopy = copy;
                    result = "已另存編輯副本；原件未變動。請重新開啟副本辨識及檢查遮蔽。" + (copy.Archive.Warning is null ? "" : " " + copy.Archive.Warning);
                    if (!closed) reveal.Visibility = Visibility.Visible;
                }
                else
                {
                    // Edits, undo and redo return the new draft status, which replaces state.
                    state = await owner.worker.Request<PdfContentStatus>(new WorkerRequest("pdf-content", source, Content: Command(action, change)), cts.Token);
                    result = "草稿已保存，可跨日復原。";
                }
            }
            catch (OperationCanceledException) { result = "已停止工作；正在核對草稿。若剛才正在另存，請一併確認輸出位置。"; }
            catch (Exception exception) { result = ProcessingErrors.Describe(exception) + " 已重新讀取草稿，請核對後再操作。"; }
            finally
            {
                // working is cleared before the reload below, because LoadPage returns at once
                // while working is set.
                operation = null; working = false;
                if (!closed)
                {
                    UpdateControls();
                    // The page is reloaded with refresh after success, failure or cancel alike, so
                    // the view and controls match the stored draft.
                    await LoadPage(number, true);
                    // The command's result replaces the load message only when the reload produced
                    // a page; otherwise the load's own error stays shown.
                    if (inventory is not null) message.Text = result;
                }
            }
        }
    }
}
