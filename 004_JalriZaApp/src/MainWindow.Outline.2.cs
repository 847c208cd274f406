using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using JalriZa.Core;

namespace JalriZa.App;

public sealed partial class MainWindow
{
  async Task EditOutlineAsync()
  {
    if (this.document is not { } document)
      return;
    // The linked source lets the dialog's Closed handler cancel every operation started here
    // without cancelling the window-wide token.
    var cancellation = CancellationTokenSource.CreateLinkedTokenSource(this.token);
    var token = cancellation.Token;
    var draft = this.draft;
    // Keeps the draft as it was on entry so "放棄" can restore both the items and the root
    // selection.
    var previous = draft;
    // Works on a copy; the draft is rebuilt from this array only when an operation or the dialog
    // close needs it.
    var items = draft.Items.ToArray();
    string? selected = draft.Root?.Id;
    var working = false;
    // Set while the list's ItemsSource or SelectedItem is changed in code, so the SelectionChanged
    // handler does not treat that as a user pick.
    var updating = false;
    // Set once the dialog has closed; late async work checks it before writing to controls that
    // are no longer shown.
    var closed = false;
    // Non-null while a level suggestion is in preview; apply, export and another suggestion are
    // refused until it is accepted or discarded.
    OutlineItem[]? proposal = null;
    CancellationTokenSource? inference = null;
    var candidates = Array.Empty<OutlineCandidate>();
    var list = new ListView
    {
      MinHeight = 360,
      SelectionMode = ListViewSelectionMode.Extended,
      AllowDrop = true,
      CanDragItems = true
    };
    var titleBox = new TextBox { Header = "標題" };
    var levelBox = new NumberBox { Header = "層級 1-9", Minimum = 1, Maximum = 9, Value = 1 };
    var titlePanel = new StackPanel { Children = { titleBox, levelBox } };
    titlePanel.Visibility = Visibility.Collapsed;
    var note = new TextBlock { TextWrapping = TextWrapping.Wrap };
    var error = new TextBlock { TextWrapping = TextWrapping.Wrap };
    var choice = new ComboBox { ItemsSource = new[] { "編輯目錄", "掃描候選" }, SelectedIndex = 0 };
    var candidateList = new ListView
    {
      MinHeight = 240,
      SelectionMode = ListViewSelectionMode.Multiple
    };
    var previewList = new ListView { MinHeight = 360, SelectionMode = ListViewSelectionMode.None };
    void SetBusy(bool value)
    {
      working = value;
    }
    // Rebuilds the rows from the current items and reselects the selected id, then reloads the
    // title and level boxes from that item.
    void Rows()
    {
      var rows = items.Select(x => new OutlineRow(x)).ToArray();
      updating = true;
      list.ItemsSource = rows;
      list.SelectedItem = rows.FirstOrDefault(x => x.Item.Id == selected);
      updating = false;
      Select(selected);
    }
    void Move(int from, int to)
    {
      (items[from], items[to]) = (items[to], items[from]);
    }
    // Copies the title and level boxes back into the selected item. This must run before any step
    // that reads items, or unsaved typing is lost. It does nothing when no row is selected or the
    // panel is hidden.
    void Sync()
    {
      var index = Array.FindIndex(items, x => x.Id == selected);
      if (index < 0 || titlePanel.Visibility != Visibility.Visible)
        return;
      items[index] = items[index] with
      {
        Title = titleBox.Text,
        Level = (int)levelBox.Value
      };
    }
    void Select(string? id)
    {
      selected = id;
      var item = items.FirstOrDefault(x => x.Id == id);
      titlePanel.Visibility = item == null ? Visibility.Collapsed : Visibility.Visible;
      if (item == null)
        return;
      titleBox.Text = item.Title;
      levelBox.Value = item.Level;
    }
    // Order matters: save pending typing, apply the change, then redraw. An exception from the
    // edit skips the redraw and goes to the button's error handling.
    Task Edit(Action edit)
    {
      Sync();
      edit();
      Rows();
      return Task.CompletedTask;
    }
    var editPanel = new StackPanel { Spacing = 8, Children = { list } };
    var candidatePanel = new StackPanel
    {
      Spacing = 8,
      Children =
      {
        Horizontal(new Button { Content = "掃描候選" }.Run(ScanAsync), new Button { Content = "全選" }.Run(() =>
        {
          candidateList.SelectAll();
          return Task.CompletedTask;
        }), new Button { Content = "全不選" }.Run(() =>
        {
          candidateList.SelectedItems.Clear();
          return Task.CompletedTask;
        }), new Button { Content = "加入選取" }.Run(() => Edit(() =>
        {
          // Only candidates whose item ids are checked are added; the selection is then cleared so
          // a second click does not add them again.
          items = OutlineEditing.Adding(items, candidates, candidateList.SelectedItems.Cast<CandidateRow>().Select(x => x.Candidate.Item.Id).ToHashSet());
          candidateList.SelectedItems.Clear();
          // Selects the last item, which is taken to be the newest addition, and switches back to
          // the edit view.
          selected = items.LastOrDefault()?.Id;
          choice.SelectedIndex = 0;
        }))),
        candidateList
      },
      Visibility = Visibility.Collapsed
    };
    var previewPanel = new StackPanel
    {
      Spacing = 8,
      Children = { previewList },
      Visibility = Visibility.Collapsed
    };
    var footer = Horizontal(
      new Button { Content = "套用並顯示", IsEnabled = draft.CanApplyTo(document) }.Run(() => ApplyToAsync(true)),
      new Button { Content = "另存原文含目錄", IsEnabled = draft.CanApplyTo(document) }.Run(ExportArchiveAsync),
      new Button { Content = "放棄" }.Run(() => Edit(() =>
      {
        // Restores the entry draft even after earlier applies in this dialog, because previous is
        // never reassigned.
        draft = previous;
        items = previous.Items.ToArray();
        selected = previous.Root?.Id;
      })));
    // A null argument discards the proposal and keeps the items as they are. In both cases the
    // normal edit controls come back.
    void ClosePreview(OutlineItem[]? accepted)
    {
      if (accepted != null)
        items = accepted;
      proposal = null;
      previewPanel.Visibility = Visibility.Collapsed;
      choice.Visibility = footer.Visibility = Visibility.Visible;
      editPanel.Visibility = choice.SelectedIndex == 0 ? Visibility.Visible : Visibility.Collapsed;
    }
    var cancelInference = Horizontal(new Button { Content = "取消整理" }.Run(() =>
    {
      inference?.Cancel();
      return Task.CompletedTask;
    }));
    cancelInference.Visibility = Visibility.Collapsed;
    editPanel.Children.Add(Horizontal(new Button { Content = "上移" }.Run(() => Edit(() =>
    {
      var index = Array.FindIndex(items, x => x.Id == selected);
      if (index < 0)
        throw new InvalidOperationException("請先選取目錄列。");
      // At the first row moving up does nothing; it is not an error.
      if (index > 0)
        Move(index, index - 1);
    })), new Button { Content = "下移" }.Run(() => Edit(() =>
    {
      var index = Array.FindIndex(items, x => x.Id == selected);
      if (index < 0)
        throw new InvalidOperationException("請先選取目錄列。");
      if (index + 1 < items.Length)
        Move(index, index + 1);
    })), new Button { Content = "新增" }.Run(() => Edit(() =>
    {
      var index = Array.FindIndex(items, x => x.Id == selected);
      // With no selection the new item goes at the end on page 1; otherwise it goes right after
      // the selection on the same page. Example: if row 3 of 5 on page 12 is selected, the new
      // item goes in at index 3 with page 12.
      var at = index < 0 ? items.Length : index + 1;
      var item = new OutlineItem { Level = 1, Title = "新增書籤", Page = index < 0 ? 1 : items[index].Page };
      items = [.. items[..at], item, .. items[at..]];
      selected = item.Id;
    })), new Button { Content = "建議層級" }.Run(RefineAsync),
      new Button { Content = "套用", IsEnabled = draft.CanApplyTo(document) }.Run(() => ApplyToAsync(false)),
      new Button { Content = "儲存供沙箱讀取" }.Run(ExportToSandboxAsync)));
    editPanel.Children.Add(titlePanel);
    previewPanel.Children.Add(Horizontal(new Button { Content = "接受層級建議" }.Run(() => Edit(() => ClosePreview(proposal))), new Button { Content = "不採用" }.Run(() =>
    {
      ClosePreview(null);
      return Task.CompletedTask;
    })));
    var panel = new StackPanel { Spacing = 12, Children = { choice, editPanel, candidatePanel, previewPanel, footer, cancelInference, note, error } };
    choice.SelectionChanged += (_, _) =>
    {
      editPanel.Visibility = choice.SelectedIndex == 0 ? Visibility.Visible : Visibility.Collapsed;
      candidatePanel.Visibility = choice.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
    };
    list.SelectionChanged += (_, _) =>
    {
      // Skips changes made in code by Rows and by the rollback below.
      if (updating)
        return;
      var id = (list.SelectedItem as OutlineRow)?.Item.Id;
      try
      {
        Sync();
        Select(id);
        error.Text = "";
      }
      catch (Exception exception)
      {
        error.Text = UiOperation.ErrorMessage(exception);
        // If saving the previous row fails, the list selection is put back on the row still being
        // edited, so the boxes and the selection agree.
        updating = true;
        list.SelectedItem = list.Items.Cast<OutlineRow>().FirstOrDefault(x => x.Item.Id == selected);
        updating = false;
      }
    };
    async Task RefineAsync()
    {
      // Blocks a second request while busy or while a preview is open.
      if (working || proposal != null)
        return;
      using var operation = CancellationTokenSource.CreateLinkedTokenSource(token);
      try
      {
        Sync();
        var value = draft with { Items = items };
        // Validation runs before the model call so that an invalid outline is never sent to the
        // worker.
        value.Validate();
        if (items.Length < 2)
          throw new InvalidDataException("請先加入至少兩筆書籤。");
        // Published so "取消整理" can cancel only this request. It is cleared in finally.
        inference = operation;
        SetBusy(true);
        cancelInference.Visibility = Visibility.Visible;
        note.Text = "正在準備本機模型…";
        error.Text = "";
        // The long timeout covers preparing the local model; the progress timeout fails the
        // request if no progress arrives for ten minutes.
        var levels = await worker.Request<int[]>(new WorkerRequest("outline-hierarchy", document.Source, 0, store.LoadSettings(), Outline: value), operation.Token, progress: p =>
        {
          if (!closed)
            note.Text = p.Stage;
        }, timeout: TimeSpan.FromHours(6), inactivityTimeout: TimeSpan.FromMinutes(10));
        operation.Token.ThrowIfCancellationRequested();
        // The reply must hold exactly one level per item, in the same order, because levels are
        // matched by index.
        if (levels.Length != items.Length)
          throw new InvalidDataException("建議筆數與目錄不符。");
        var proposed = items.Select((x, i) => x with { Level = levels[i] }).ToArray();
        (value with { Items = proposed }).Validate();
        // Each preview row shows the level change when it differs. Example: level 1 becoming 2
        // adds "（第 1 → 2 層）".
        previewList.ItemsSource = proposed.Select((item, index) => $"{new OutlineRow(item)}{(item.Level == items[index].Level ? "" : $"（第 {items[index].Level} → {item.Level} 層）")}").ToArray();
        proposal = proposed;
        // Hides editing while the preview is shown so items cannot change under the index-matched
        // proposal.
        editPanel.Visibility = footer.Visibility = choice.Visibility = Visibility.Collapsed;
        previewPanel.Visibility = Visibility.Visible;
        note.Text = $"層級建議預覽 · {proposed.Where((item, i) => item.Level != items[i].Level).Count()} 筆變更。";
      }
      catch (OperationCanceledException)
      {
        if (!closed)
          note.Text = "已取消整理，草稿已保留。";
      }
      catch (Exception exception)
      {
        if (!closed)
        {
          note.Text = "可繼續編輯目錄。";
          error.Text = UiOperation.ErrorMessage(exception);
        }
      }
      finally
      {
        inference = null;
        if (!closed)
        {
          cancelInference.Visibility = Visibility.Collapsed;
          SetBusy(false);
        }
      }
    }
    async Task ExportArchiveAsync()
    {
      if (working)
        return;
      try
      {
        Sync();
        var value = draft with { Items = items };
        value.Validate();
        SetBusy(true);
        error.Text = "";
        // The source file is fingerprinted again right before export, so an outline built for an
        // older file is not written.
        var observed = await LocalStore.Fingerprint(document.Source, token);
        if (observed != draft.Fingerprint)
          throw new InvalidDataException("來源已變更。");
        // Maps the items through SelectOutlineEditor.Original before export; the result also
        // becomes the dialog's draft.
        draft = await Task.Run(() => value with { Items = SelectOutlineEditor.Original(items, document) }, token);
        token.ThrowIfCancellationRequested();
        // Only pages not marked Removed are sent. The copy gets the outline but not the redaction.
        var archive = await worker.Request<ExportReply>(new WorkerRequest("outline-export", document.Source, 0, null, NewPath(document.Source, "_原文含目錄", ".pdf"), Pages: [.. document.Pages.Where(p => !p.Removed).Select(p => p.Number)], Outline: draft), token);
        if (!closed)
        {
          note.Text = "已另存原文含目錄副本，未套用遮蔽。" + (archive.Archive?.Warning is { } warning ? "\n" + warning : "");
          Reveal(archive.Path);
        }
      }
      catch (OperationCanceledException) { }
      catch (Exception exception)
      {
        if (!closed)
          error.Text = UiOperation.ErrorMessage(exception);
      }
      finally
      {
        if (!closed)
          SetBusy(false);
      }
    }
    async Task ApplyToAsync(bool navigate)
    {
      if (working || proposal != null)
        return;
      SetBusy(true);
      error.Text = "";
      try
      {
        Sync();
        var value = draft with { Items = items };
        await Task.Run(() =>
        {
          // Validates against the draft's fingerprint before the bookmarks are replaced, so a
          // failed check leaves the document's bookmarks unchanged.
          OutlineEditing.ValidateProject(value, draft.Fingerprint);
          document.Bookmarks = value;
        }, token);
        token.ThrowIfCancellationRequested();
        ResetReveal(document);
        SelectTreeItems(items.FirstOrDefault(item => item.Id == selected));
        document.Changed = true;
        // Navigating re-renders the whole view; otherwise only the open viewer's table of contents
        // is replaced.
        if (navigate)
          await RenderPrimaryAsync();
        else if (activeViewer != null)
        {
          var definition = DocumentOutline.Definition(value);
          await Object<object>("setTableOfContents", definition);
        }
        await SaveAndRenderAsync();
        note.Text = "已套用至記憶體目前狀態；可繼續另存 package。";
      }
      catch (Exception exception)
      {
        error.Text = UiOperation.ErrorMessage(exception);
      }
      finally
      {
        SetBusy(false);
      }
    }
    void Request(ContentDialog dialog, ContentDialogClosedEventArgs args)
    {
      // Marks the dialog closed before cancelling, so handlers that resume from the cancellation
      // see closed = true.
      closed = true;
      cancellation.Cancel();
    }
    var dialog = new ContentDialog
    {
      Title = "目錄編輯",
      CloseButtonText = "關閉",
      PrimaryButtonText = "另存",
      Content = new ScrollViewer { Content = panel }
    };
    dialog.PrimaryButtonClick += (d, a) =>
    {
      // Keeps the dialog open; saving runs in the background and reports in the note.
      a.Cancel = true;
      _ = ExportToSandboxAsync();
    };
    dialog.Closed += Request;
    Rows();
    try
    {
      await ShowAsync(dialog);
    }
    finally
    {
      // Runs however the dialog ends, so edits made in the dialog are kept in the window's draft
      // even when they were not applied.
      Sync();
      this.draft = draft with { Items = items };
      await SaveAndRenderAsync();
    }
    async Task ExportToSandboxAsync()
    {
      if (working || proposal != null)
        return;
      SetBusy(true);
      error.Text = "";
      try
      {
        Sync();
        var value = draft with { Items = items };
        await Task.Run(() => value.Validate(), token);
        token.ThrowIfCancellationRequested();
        var created = await worker.Request<OutlineReply>(new WorkerRequest("outline-exchange-export", document.Source, Outline: value), token);
        if (!closed)
        {
          Reveal(created.Path);
          note.Text = "已儲存可攜目錄草稿，未套用遮蔽。";
        }
      }
      catch (OperationCanceledException) { }
      catch (Exception exception)
      {
        if (!closed)
          error.Text = UiOperation.ErrorMessage(exception);
      }
      finally
      {
        if (!closed)
          SetBusy(false);
      }
    }
    async Task ScanAsync()
    {
      if (working)
        return;
      SetBusy(true);
      error.Text = "";
      note.Text = "尋找卷證起點…";
      try
      {
        var reply = await worker.Request<OutlineScanResult>(new WorkerRequest("outline-scan", document.Source, Job: document), token);
        token.ThrowIfCancellationRequested();
        // Candidates are refused when they come from a file other than the one the draft was made
        // for.
        if (reply.Fingerprint != draft.Fingerprint)
          throw new InvalidDataException("原文件已變動，請重新開啟。");
        candidates = reply.Candidates;
        candidateList.ItemsSource = candidates.Select(x => new CandidateRow(x)).ToArray();
        note.Text = $"找到 {candidates.Length} 個候選，勾選後才加入。"
          + (reply.Truncated ? "已達 2000 筆上限。" : "")
          + (reply.UnsearchablePages.Length == 0 ? "" : $"另有 {reply.UnsearchablePages.Length} 頁尚無文字，請先完成 OCR。");
      }
      catch (OperationCanceledException) { }
      catch (Exception exception)
      {
        if (!closed)
          error.Text = UiOperation.ErrorMessage(exception);
      }
      finally
      {
        if (!closed)
          SetBusy(false);
      }
    }
  }

  /// <summary>
  /// With nothing running, apply is allowed.
  /// </summary>
  bool OutlineApplyAvailable() => Running() is not { } active || active.CanApply;

  bool CommitOutlineIfPossible()
  {
    // Commits only when the draft still matches the source file and the running work allows apply;
    // it returns whether it committed.
    if (!draft.FingerprintEquals(document.Source) || !OutlineApplyAvailable())
      return false;
    document.Bookmarks = draft;
    return true;
  }
}
