/*
 * Scans a PDF page by page to collect outline suggestions, and refuses to run if the file differs
 * from the job's fingerprint or changes during the scan. Pages the job marks as removed are
 * skipped. Text for each page comes from the job's stored lines when it has them, and otherwise
 * from Pdfium. Whitespace-only pages are listed as blank, and suggestions are capped at 2000 with
 * a truncation flag.
 */
using JalriZa.Core;

namespace JalriZa.Engine;

public static class PdfOutlineScan
{
    public static async Task<OutlineScanResult> Run(string source, Job? job, CancellationToken token)
    {
        if (!Path.GetExtension(source).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("卷證目錄適用 PDF。");
        var first = await LocalStore.Fingerprint(source, token);
        if (job is not null && job.Fingerprint != first) throw new InvalidDataException("原文件已變更，請重新開啟。");
        var count = Pdfium.Info(source).Pages;
        var candidates = new List<OutlineCandidate>();
        var blank = new List<int>();
        var truncated = false;
        for (var page = 0; page < count; page++)
        {
            token.ThrowIfCancellationRequested();
            var state = job?.Pages.FirstOrDefault(p => p.Number == page);
            if (state?.Removed == true) continue;
            var lines = state?.Lines ?? Pdfium.Text(source, page);
            var text = string.Join('\n', lines.Select(l => l.Text));
            if (string.IsNullOrWhiteSpace(text)) blank.Add(page);
            // The limit of 2001 minus the current count lets at most one extra candidate through,
            // so going past 2000 signals truncation; for example, with 1990 already gathered, this
            // page may add 11.
            candidates.AddRange(OutlineSuggestions.Page(text, page, 2001 - candidates.Count));
            if (candidates.Count > 2000)
            {
                candidates = candidates.Take(2000).ToList();
                truncated = true;
                break;
            }
        }
        if (await LocalStore.Fingerprint(source, token) != first)
            throw new InvalidDataException("原文件已變動，請重新開啟再建立目錄。");
        return new(first, count, candidates.ToArray(), blank.ToArray(), truncated);
    }
}
