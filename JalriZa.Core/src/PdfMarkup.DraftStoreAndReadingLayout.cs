/*
 * Keeps one JSON markup draft per document fingerprint under the store root and changes it under a
 * short file lock. Each change must name the revision it started from, so concurrent windows
 * cannot overwrite each other. A selection range reads pages one at a time and turns the glyphs it
 * covers into markup items. The reading layout stacks pages vertically and maps scroll offsets
 * back to page indexes.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalriZa.Core;

/// <summary>驗證草稿的來源身分與草稿修訂，確保多個視窗不互相覆寫編輯。</summary>
public sealed class PdfMarkupDraftStore(LocalStore store)
{
  /// <summary>
  /// Builds the draft path from a validated hash and rejects it if the store root, the drafts
  /// folder or the file itself is a link. Paths that do not exist yet report no link target, so
  /// they pass.
  /// </summary>
  private string Location(string hash)
  {
    if (!PageTransferSnapshot.HashValid(hash)) throw new InvalidDataException("文件指紋無效。");
    var folder = Path.Combine(store.Root, "MarkupDrafts");
    var path = Path.Combine(folder, hash + ".json");
    store.Workspace?.RequirePath(path, false);
    foreach (var item in new[] { store.Root, folder, path })
      if (new FileInfo(item).LinkTarget is not null || new DirectoryInfo(item).LinkTarget is not null)
        throw new IOException("批註草稿不可使用連結。");
    return path;
  }

  public PdfMarkupDraft Load(string fingerprint, int pageCount)
  {
    var path = Location(fingerprint);
    // With no file on disk, an empty draft for this fingerprint and page count is used, and it
    // still goes through the same checks below.
    var result = PdfMarkupDraft.Empty(fingerprint, pageCount);
    if (File.Exists(path))
    {
      if (new FileInfo(path).Length > 16 * 1024 * 1024) throw new InvalidDataException("批註草稿紀錄過大。");
      var text = File.ReadAllText(path);
      using var document = JsonDocument.Parse(text);
      // Rejects a record that lacks any of these keys before decoding it, so a partial file is
      // never accepted with default values.
      var keys = new[] { "version", "fingerprint", "pageCount", "revision", "cursor", "edits" };
      if (keys.Any(key => !document.RootElement.TryGetProperty(key, out _)))
        throw new InvalidDataException("批註草稿缺少欄位，未覆寫紀錄。");
      result = Json.Decode<PdfMarkupDraft>(text);
    }
    result.Validate();
    // A stored draft must belong to exactly the fingerprint and page count requested. Otherwise it
    // throws rather than returning another document's draft.
    if (result.Fingerprint != fingerprint || result.PageCount != pageCount)
      throw new InvalidDataException("批註草稿與來源文件不符。");
    return result;
  }

  /// <summary>
  /// Applies an edit, undo or redo only if the caller's revision still matches the stored one, then
  /// writes the result back.
  /// </summary>
  public PdfMarkupDraft Change(
    string fingerprint, int pageCount, int revision, string action,
    PdfMarkupItem[]? upserts = null, string[]? removing = null,
    PdfSourceAnnotationEdit[]? sourceEdits = null, string[]? revertingSource = null)
  {
    var path = Location(fingerprint);
    var parent = Path.GetDirectoryName(path)!;
    Directory.CreateDirectory(parent);
    if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(parent, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    // Re-checks for links now that the folder exists.
    Location(fingerprint);
    var lockPath = Path.Combine(parent, fingerprint + ".lock");
    if (new FileInfo(lockPath).LinkTarget is not null) throw new IOException("批註草稿鎖不可使用連結。");
    // The lock is held until the method returns, so the load, the revision comparison and the
    // write happen as one step.
    using var _ = LocalStore.ShortLock(lockPath);
    var current = Load(fingerprint, pageCount);
    if (current.Revision != revision) throw new IOException("批註草稿已由另一個視窗修改，請重新載入。");
    var next = action switch
    {
      "edit" => current.Changing(upserts ?? [], removing ?? [], sourceEdits, revertingSource),
      "undo" => current.Stepping(false),
      "redo" => current.Stepping(true),
      _ => throw new InvalidDataException("批註草稿操作無效。"),
    };
    // An unchanged revision means the action changed nothing, so nothing is written.
    if (next.Revision == current.Revision) return next;
    // Uses the same 16 MiB limit that Load enforces, so a written draft can always be read back.
    if (Encoding.UTF8.GetByteCount(Json.Encode(next)) > 16 * 1024 * 1024)
      throw new InvalidDataException("批註草稿紀錄已達上限，未刪除舊復原紀錄。");
    LocalStore.Write(path, next);
    return next;
  }
}

/// <summary>單頁尺寸，寬高單位為 PDF 點。</summary>
public sealed record PdfMarkupPageSize(double Width, double Height);

/// <summary>描述一份 PDF 的頁面尺寸，總頁數等於陣列長度。</summary>
public sealed record PdfMarkupDocument(string Fingerprint, PdfMarkupPageSize[] Sizes);

/// <summary>頁面及文字順序錨點。</summary>
public sealed record PdfMarkupPosition(int Page, int Order);

/// <summary>兩個頁面文字位置之間的完整範圍。</summary>
public sealed record PdfMarkupRange(PdfMarkupPosition Anchor, PdfMarkupPosition End)
{
  /// <summary>
  /// Orders the endpoints by page, then by text order. For example, Anchor (3,10) and End (1,5)
  /// give First (1,5) and Last (3,10).
  /// </summary>
  public (PdfMarkupPosition First, PdfMarkupPosition Last) Ordered
    => Anchor.Page < End.Page || (Anchor.Page == End.Page && Anchor.Order <= End.Order)
      ? (Anchor, End) : (End, Anchor);

  /// <summary>驗證操作前的端點及頁面文字索引。</summary>
  public void Validate(int pages)
  {
    if (pages < 1 || Anchor.Page is < 0 || Anchor.Page >= pages ||
      End.Page is < 0 || End.Page >= pages || Anchor.Order < 0 || End.Order < 0)
      throw new InvalidDataException("選取頁面或文字位置無效，請重新選取。");
  }

  /// <summary>取得目標頁中與此範圍相交的文字行，若有無效頁面或端點則拋出例外。</summary>
  public PdfMarkupLine[] Lines(PdfMarkupPage page)
  {
    Validate(page.Pages);
    var (first, last) = Ordered;
    // Pages outside the range contribute no lines.
    if (page.Page < first.Page || page.Page > last.Page) return [];
    // A page with no glyphs is an error only when it holds an endpoint. A blank middle page is
    // skipped.
    if (page.Glyphs.Length == 0)
      if (page.Page == first.Page || page.Page == last.Page)
        throw new InvalidDataException("選取端點已失效，請重新選取。");
      else return [];
    // Middle pages span from their lowest to their highest glyph order. Endpoint pages start or
    // stop at the selected order.
    var start = page.Page == first.Page ? first.Order : page.Glyphs.Min(g => g.Order);
    var end = page.Page == last.Page ? last.Order : page.Glyphs.Max(g => g.Order);
    return PdfMarkupSelection.Lines(page.Glyphs, start, end);
  }

  /// <summary>逐頁讀取選取範圍並產生批註項目，進度回傳已完成並驗證的頁數。</summary>
  public async Task<PdfMarkupItem[]> Items(
    string fingerprint, int pages, Func<int, CancellationToken, Task<PdfMarkupPage>> read,
    string kind, double[] color, double opacity, double width, CancellationToken token,
    IProgress<int>? progress = null)
  {
    Validate(pages);
    if (!PageTransferSnapshot.HashValid(fingerprint)) throw new InvalidDataException("來源指紋無效。");
    var (first, last) = Ordered;
    var result = new List<PdfMarkupItem>();
    for (var page = first.Page; page <= last.Page; page++)
    {
      token.ThrowIfCancellationRequested();
      var source = await read(page, token);
      token.ThrowIfCancellationRequested();
      // The page that was read must match the requested page, page count and fingerprint.
      // Otherwise the document changed during the read.
      if (source.Page != page || source.Pages != pages || source.Fingerprint != fingerprint)
        throw new IOException("選取文件已變更，未保存批註。");
      var lines = Lines(source);
      // Compares against the remaining budget so the running total never exceeds 5000 lines.
      if (lines.Length > 5000 - result.Count) throw new InvalidDataException("選取超過5000行，請分次批註。");
      if (lines.Length > 0)
        result.AddRange(PdfMarkupSelection.Items(page, lines, kind, color, opacity, width));
      // Reports pages finished, counted from the first selected page.
      progress?.Report(page - first.Page + 1);
    }
    if (result.Count == 0) throw new InvalidDataException("請先選取頁面文字。");
    return [.. result];
  }
}

/// <summary>閱讀頁面排列及捲動位置使用的版面幾何計算。</summary>
public sealed class PdfMarkupReadingLayout
{
  public Frame[] Frames { get; }
  public double Width { get; }
  public double Height { get; }

  /// <summary>建立一份具有上限的幾何描述，頁數與閱讀寬度都不得超過 100000。</summary>
  public PdfMarkupReadingLayout(PdfMarkupPageSize[] sizes, double width)
  {
    if (sizes.Length is < 1 or > 100000 || !double.IsFinite(width) || width is < 64 or > 100000)
      throw new InvalidDataException("文件閱讀尺寸無效。");
    Width = width;
    Frames = new Frame[sizes.Length];
    var y = 16.0;
    for (var index = 0; index < sizes.Length; index++)
    {
      var size = sizes[index];
      if (!double.IsFinite(size.Width + size.Height) || size.Width <= 0 || size.Height <= 0)
        throw new InvalidDataException("PDF 頁面尺寸無效。");
      // Fits the page to the reading width minus 32 points, capped so the height is at most 4000.
      // Width 632 with a 612×792 page gives a ratio of about 0.98: the page is 600×776.5, and X is
      // 16.
      var ratio = Math.Min((width - 32) / size.Width, 4000 / size.Height);
      var pageWidth = size.Width * ratio;
      var pageHeight = size.Height * ratio;
      if (!double.IsFinite(pageWidth + pageHeight) || pageWidth <= 0 || pageHeight <= 0)
        throw new InvalidDataException("PDF 頁面尺寸無效。");
      Frames[index] = new Frame((width - pageWidth) / 2, y, pageWidth, pageHeight);
      // Each page takes at least 64 points of height, then a 24-point gap.
      y += Math.Max(pageHeight, 64.0) + 24.0;
    }
    Height = y;
  }

  /// <summary>回傳指定垂直座標附近的頁面索引。</summary>
  public int PageAt(double y)
  {
    // Binary search for the last frame whose top is at or above y. A y above the first page yields
    // 0.
    var lower = 0;
    var upper = Frames.Length - 1;
    while (lower < upper)
    {
      // Rounding the middle up keeps the loop moving when upper is lower plus one.
      var middle = (lower + upper + 1) / 2;
      if (Frames[middle].Y <= y) lower = middle;
      else upper = middle - 1;
    }
    // In the gap below a page, picks whichever neighbor is nearer to y.
    if (lower + 1 < Frames.Length && y > Frames[lower].Y + Frames[lower].Height &&
      y - (Frames[lower].Y + Frames[lower].Height) > Frames[lower + 1].Y - y) return lower + 1;
    return lower;
  }

  /// <summary>回傳指定可見區域及兩端緩衝區內的頁面索引。</summary>
  public int[] Visible(double top, double height)
  {
    if (!double.IsFinite(top + height) || height < 0) throw new InvalidDataException("閱讀位置無效。");
    // Adds one page of buffer before and after the visible span, clamped to valid indexes.
    var first = Math.Max(0, PageAt(top) - 1);
    var last = Math.Min(Frames.Length - 1, PageAt(top + height) + 1);
    return [.. Enumerable.Range(first, last - first + 1)];
  }

  /// <summary>描述一頁在閱讀座標中的位置及尺寸。</summary>
  public sealed record Frame(double X, double Y, double Width, double Height);
}
