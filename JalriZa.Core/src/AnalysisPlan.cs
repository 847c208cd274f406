using System.Globalization;

namespace JalriZa.Core;

/// <summary>The STEP 3 run scope and timeout without menus or progress.</summary>
public sealed record AnalysisPlan(
    int[] Pages,
    int TimeoutSeconds,
    AnalysisScope Scope)
{
    /// <summary>
    /// Resume and Failed only pick pages that still need work, so they do not force a rerun.
    /// </summary>
    public bool Force => Scope is
        AnalysisScope.Current or AnalysisScope.Range or AnalysisScope.All;

    /// <summary>Validates the complete STEP 3 request.</summary>
    public static AnalysisPlan Create(
        Job job,
        AnalysisScope scope,
        int current,
        string range,
        string timeout)
    {
        int Integer(string input, string label)
        {
            // NumberStyles.None rejects signs, separators and inner spaces; Trim lets surrounding
            // whitespace through.
            if (!int.TryParse(input.Trim(), NumberStyles.None,
                    CultureInfo.InvariantCulture, out var value))
                throw new ArgumentException(label + "請輸入整數。");
            return value;
        }
        if (!Enum.IsDefined(scope)) throw new ArgumentException("請選擇辨識範圍。");
        var seconds = Integer(timeout, "每頁時間上限");
        if (seconds is < 10 or > 600)
            throw new ArgumentException("每頁時間上限須為 10～600 秒。");
        // Removed pages are dropped here as well, so a range over removed pages ends up empty.
        var pages = scope == AnalysisScope.Range
            ? PdfSourcePages.Parse(range, job.Pages.Count)
                .Where(i => !job.Pages[i].Removed).ToArray()
            : AnalysisSelection.Pages(job, scope, current);
        // Empty selections fail here rather than starting a run with nothing to do.
        if (pages.Length == 0)
            throw new ArgumentException("所選範圍沒有需要辨識的頁面（已移除頁面不會重跑）。");
        return new(pages, seconds, scope);
    }
}

/// <summary>Pure page selection and non-destructive analysis result merge rules.</summary>
public static class AnalysisSelection
{
    /// <summary>
    /// Reviewed pages are never retried; otherwise a page retries when flagged or when its issue,
    /// line text or mask text holds U+FFFD.
    /// </summary>
    public static bool NeedsRetry(PageState page) => !page.Reviewed &&
        !(!page.NeedsRetry &&
          !(page.Issue?.Contains('�') ?? false) &&
          !(page.Lines?.Any(l => l.Text.Contains('�')) ?? false) &&
          !page.Masks.Any(m => m.Text.Contains('�')));

    public static int[] Pages(
        Job job,
        AnalysisScope scope,
        int current = 0,
        int first = 1,
        int last = 1)
    {
        // current is compared directly with the zero-based Page.Number.
        if (scope == AnalysisScope.Current &&
            (current < 0 || current >= job.Pages.Count))
            throw new ArgumentOutOfRangeException(nameof(current));
        if (scope == AnalysisScope.Range &&
            (first < 1 || last < first || last > job.Pages.Count))
            throw new ArgumentException("頁碼範圍無效。");
        // Page.Number is zero-based, while first and last are one-based inclusive; first=2, last=4
        // selects Numbers 1, 2 and 3.
        return job.Pages.Where(p => !p.Removed && scope switch
        {
            AnalysisScope.Resume => (!p.Analyzed && !p.Reviewed) || NeedsRetry(p),
            AnalysisScope.Failed => NeedsRetry(p),
            AnalysisScope.Current => p.Number == current,
            AnalysisScope.Range => p.Number >= first - 1 && p.Number < last,
            _ => true
        }).Select(p => p.Number).ToArray();
    }

    /// <summary>
    /// Whether two masks of the same kind and text overlap substantially, so a
    /// re-run mask is not added a second time on top of one the reviewer kept.
    /// </summary>
    public static bool SameOccurrence(Mask a, Mask b)
    {
        if (a.Kind != b.Kind || a.Text != b.Text) return false;
        double ow = Math.Max(0, Math.Min(a.Bounds.X + a.Bounds.Width, b.Bounds.X + b.Bounds.Width) -
                                Math.Max(a.Bounds.X, b.Bounds.X));
        double oh = Math.Max(0, Math.Min(a.Bounds.Y + a.Bounds.Height, b.Bounds.Y + b.Bounds.Height) -
                                Math.Max(a.Bounds.Y, b.Bounds.Y));
        // Overlap must cover half the smaller box; two 10×10 boxes offset 5 horizontally overlap
        // 50, exactly enough.
        return ow * oh >= 0.5 * Math.Min(a.Bounds.Width * a.Bounds.Height,
                                         b.Bounds.Width * b.Bounds.Height);
    }

    public static List<Mask> Merge(PageState previous, AnalysisResult result,
        IEnumerable<Mask>? known = null)
    {
        var merged = (result.NeedsRetry
            // A failed rerun leaves the previous automatic masks untouched.
            ? previous.Masks
            // Re-running never erases the reviewer's protected work:
            // manual masks and held identities survive the new result.
            : previous.Masks.Where(m => m.Origin is "manual" or "inherited" ||
                m.GroupKey != null)).ToList();
        foreach (var mask in result.Masks)
        {
            // Already represented by a mask the user kept — including a held
            // identity, whose continuation is in this very result and must
            // stay protected.
            if (merged.Any(old => SameOccurrence(old, mask))) continue;
            // Falls back to the previous masks when no known set is passed.
            merged.Add(Review.ProtectNewIdentity(mask, known ?? previous.Masks));
        }
        return merged;
    }
}

/// <summary>User-facing messages for recoverable local processing failures.</summary>
public static class ProcessingErrors
{
    /// <summary>Exception.Data key used when heterogeneous Office workers and
    /// cleanup both fail. Conversion is the primary failure; cleanup leftovers
    /// are diagnostic context rather than a replacement for the cause.</summary>
    public const string OfficePreviewCleanupError = nameof(OfficePreviewCleanupError);

    public static string Describe(Exception error)
    {
        var message = error switch
        {
            DllNotFoundException => "缺少本機運算元件。請安裝對應架構的 Microsoft Visual C++ 元件後重試。",
            BadImageFormatException => "運算元件架構不符，請使用與電腦相符的完整 x64 或 ARM64 測試包。",
            System.Text.DecoderFallbackException => "工作程序回傳的文字編碼無效；請使用新版重試本頁。",
            ModelDownloadTimeoutException => error.Message,
            TimeoutException => "處理超過時間上限，可在重新辨識時延長時間。",
            _ => error.Message.Length <= 1200 ? error.Message : error.Message[..1200],
        };
        // The cleanup note is appended only when the Data entry is an Exception; the primary
        // message stays first.
        return error.Data[OfficePreviewCleanupError] is Exception
            ? message + "\nOffice 暫存清理未完成；請關閉占用檔案的程式或確認資料夾權限後重試。"
            : message;
    }
}
