/*
 * Opens a comparison between the current document and an output variant and hands the shared
 * comparison state to a DiffWindow. OpenDiff stops early when the two match, can first re-save a
 * working preview PDF, offers an editable review report, and starts a worker session. It then
 * calls Comparison, which checks that the window and session are still the active ones before
 * merging, clearing memory and possibly dropping the document. CommitOutlineIfPossible copies the
 * outline draft into the document only when its fingerprint matches the source and no running job
 * forbids applying.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using JalriZa.Core;

namespace JalriZa.App;

public sealed partial class MainWindow
{
  async Task OpenDiff(Job variant, bool visual, Action? then = null)
  {
    error.Text = "";
    var pairs = new[]
    {
      new ComparisonSource { Label = "A：目前原件", Path = document.Source, PageOrder = ModelPages(document).ToArray() },
      new ComparisonSource { Label = "B：目前輸出預覽", Path = variant.Source, PageOrder = ModelPages(variant).ToArray() }
    };
    var modifiedPath = PreviewPath(pairs[1]);
    // Same source path with equal decision fingerprints means there is nothing to compare.
    var changed = DecisionFingerprint(document) != DecisionFingerprint(variant);
    if (string.Equals(document.Source.Value, variant.Source.Value, native) && !changed)
    {
      await new ContentDialog
      {
        Title = "檔案比較",
        Content = "原始檔與輸出檔完全相同。",
        CloseButtonText = "關閉"
      }.Present(this);
      then?.Invoke();
      return;
    }
    // Reached when the sources differ but the decisions match, so the user must confirm rebuilding
    // the working copy.
    if (!changed)
    {
      var prepare = await new ContentDialog
      {
        Title = "準備形式比較",
        Content = "輸出檔已在磁碟上，但預覽狀態與 PDF 來源不一致。\n重新準備兩份工作用 PDF 會使用目前記憶體狀態，且不會改寫正式輸出檔。",
        CloseButtonText = "取消",
        PrimaryButtonText = "重新準備"
      }.Present(this);
      if (prepare != ContentDialogResult.PrimaryButton)
        return;
      else
      {
        busy.IsIndeterminate = true;
        busy.Visibility = Visibility.Visible;
        // Writes to the preview path through a copy of the variant whose OutputPath is replaced,
        // leaving the formal output file untouched.
        await worker.Request<SavedReply>(Work("save-pdf", variant.Source, new NativePath(modifiedPath), variant with { OutputPath = modifiedPath }, pageArrangement: ReorderedPages(variant), transfer: TransferPages(variant)));
        await RenderPrimaryAsync();
      }
    }
    // A report is produced only when either side has actions, and the edited text is saved only if
    // accepted.
    if (document.Actions.Count > 0 || variant.Actions.Count > 0)
    {
      var report = await worker.Request<ValueReply<string>>(Work("compare-report", document.Source, job: document, variant: variant, sources: pairs));
      var (accept, text) = await Text("比較型審修報告", report.Value);
      if (accept)
        await File.WriteAllTextAsync(report.Path, text, token);
    }
    var session = (await worker.Request<ValueReply<ComparisonSession>>(Work("compare-start", document.Source, variant: variant, sources: pairs, visual: visual))).Value;
    var opened = new DiffWindow(session, worker, this) { Owner = this };
    opened.VariantResult.Content = (await Result(variant)).Content;
    ShowWork(0, "開啟比較…");
    try
    {
      CommitOutlineIfPossible();
      // Set before InitializeAsync so that Comparison's ValidComparison check passes, and throws
      // if a newer comparison replaced them meanwhile.
      differences = opened;
      comparison = session;
      await opened.InitializeAsync();
      Comparison(session, opened);
      then?.Invoke();
    }
    catch (Exception exception)
    {
      opened.Close();
      // Clears shared state only if this window is still the active one, so a newer comparison
      // survives.
      if (ReferenceEquals(opened, differences))
        ClearDifferences();
      throw PublicError.Worded(exception, "開啟比較");
    }
    finally
    {
      HideWork();
    }
  }

  bool ValidComparison(ComparisonSession session, DiffWindow window) =>
    ReferenceEquals(differences, window) &&
    ReferenceEquals(comparison, session) &&
    differences is not null;

  void Comparison(ComparisonSession session, DiffWindow window)
  {
    if (!ValidComparison(session, window))
      throw new InvalidOperationException("比較工作已改變，請重新檢查。");
    var active = Running();
    // active?.CanApply != false holds when no job runs or it can apply; the merge is skipped for
    // redact, white or scan actions and is not awaited.
    if (ValidDocument(document) && active?.CanApply != false && CommitOutlineIfPossible() &&
        !document.Actions.Any(action => action.Type is "redact" or "white" or "scan"))
      _ = MergeRevision(document);
    differences = window;
    comparison = session;
    sessionToken = document.CurrentShareToken;
    if (ReferenceEquals(activeWork, document))
      ClearMemory(document);
    revised = null;
    workVariant = null;
    if (session.Documents.Any(source => !ReferenceEquals(source, document.Source)))
      Finish(document);
    // The document is dropped once the session no longer includes its source.
    if (!session.Documents.Any(source => ReferenceEquals(source, document.Source)))
      document = null;
    ClearWorkDocument();
  }

  bool OutlineApplyAvailable() => Running() is not { } active || active.CanApply;

  bool CommitOutlineIfPossible()
  {
    if (!draft.FingerprintEquals(document.Source) || !OutlineApplyAvailable())
      return false;
    document.Bookmarks = draft;
    return true;
  }
}
