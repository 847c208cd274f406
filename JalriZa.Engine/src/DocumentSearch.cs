/*
 * Searches a PDF page by page for a query and returns the located hits, the pages whose extracted
 * text is blank, and a flag set when the hits passed 1000. When a job is given, its fingerprint
 * must match the file, its removed pages are skipped, and its stored text lines replace fresh
 * extraction.
 */
using JalriZa.Core;

namespace JalriZa.Engine;

public static class DocumentSearch
{
  public static async Task<DocumentSearchReply> Run(string source, string query, Job? job, CancellationToken token)
  {
    if (!Path.GetExtension(source).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
      throw new InvalidDataException("目前搜尋適用 PDF。");
    int queryLength = query.Trim().Length;
    if (queryLength > 200 || queryLength == 0)
      throw new InvalidDataException("請輸入 1–200 字的搜尋文字。");
    // Checked before any page is read, so stored job lines never stand in for a file that has
    // changed.
    if (job != null && await LocalStore.Fingerprint(source, token) != job.Fingerprint)
      throw new InvalidDataException("原始文件已變更，請重新開啟再搜尋。");
    int pages = Pdfium.Info(source).Pages;
    List<DocumentSearchHit> hits = [];
    List<int> scanned = [];
    for (int page = 0; page < pages; page++)
    {
      token.ThrowIfCancellationRequested();
      PageState? state = job?.Pages.FirstOrDefault(p => p.Number == page);
      if (state?.Removed == true) continue;
      List<TextLine> lines = state?.Lines ?? Pdfium.Text(source, page);
      if (string.IsNullOrWhiteSpace(string.Join('\n', lines.Select(l => l.Text))))
        scanned.Add(page);
      // The limit of 1001 - hits.Count lets one extra hit signal truncation: with 990 hits,
      // Located may add up to 11, and reaching 1001 returns the first 1000 flagged true.
      hits.AddRange(DocumentTextSearch.Located(lines, query, page, 1001 - hits.Count));
      if (hits.Count > 1000)
        return new([.. hits.Take(1000)], [.. scanned], true);
    }
    return new([.. hits], [.. scanned], false);
  }
}
