/*
 * Scores a rendered page for photo-like or coloured content, sparse text and signature words, and
 * returns one whole-page review suggestion joining every hint that applies, or null when none
 * does.
 */
using JalriZa.Core;
namespace JalriZa.Engine;

/// Human-reviewable page clues. It suggests whole-page removal but never edits automatically.
public static class PageAssessment
{
    private static readonly string[] SignWords = ["簽名", "簽章", "蓋章", "手印"];

    public static ReviewIssue? Assess(Raster image, IReadOnlyList<TextLine> lines)
    {
        int image_cells = 0, color_pixels = 0;
        // An 8×8 grid of cells, each sampled 32×32 times, gives a 256×256 sample grid spread
        // evenly over any raster size.
        for (int gy = 0; gy < 8; gy++)
            for (int gx = 0; gx < 8; gx++)
            {
                int lum = 0;
                for (int y = gy * 32; y < (gy + 1) * 32; y++)
                    for (int x = gx * 32; x < (gx + 1) * 32; x++)
                    {
                        // Each sample takes its centre's nearest pixel, clamped to the last row
                        // and column; for height 1000, sample row 0 maps to (0.5×1000/256)=1.95,
                        // pixel row 1. The ×4 steps over BGRA bytes.
                        int i = ((int)Math.Min(image.Height - 1, (y + .5) * image.Height / 256) * image.Width +
                            (int)Math.Min(image.Width - 1, (x + .5) * image.Width / 256)) * 4;
                        // Integer luma with 0.299/0.587/0.114 weights, range 0–255.
                        int b = image.Bgra[i], g = image.Bgra[i + 1], r = image.Bgra[i + 2], y_value = (r * 299 + g * 587 + b * 114) / 1000;
                        // Mid-tones only, so dark text and white paper are not counted.
                        if (y_value is > 35 and < 225) lum++;
                        if (Math.Max(r, Math.Max(g, b)) - Math.Min(r, Math.Min(g, b)) > 45 && y_value < 235) color_pixels++;
                    }
                // A cell is image-like when more than 380 of its 1024 samples are mid-tone.
                if (lum > 380) image_cells++;
            }
        var text = new string([.. string.Concat(lines.Select(l => l.Text)).Where(c => !char.IsWhiteSpace(c))]);
        var hints = new List<string>();
        // Thresholds are a quarter of the 64 cells and about a sixth of the 65536 samples.
        if (image_cells >= 16 || color_pixels > 10922) hints.Add("影像或連續色調占比較高，可能包含照片、圖表或印章。");
        if (text.Length < 24) hints.Add("可辨識文字很少，可能是照片、手寫或空白頁。");
        if (SignWords.Any(text.Contains)) hints.Add("有簽名／簽章欄位，請檢查手寫姓名與印章。");
        return hints.Count == 0 ? null : Review.Issue(new(0, 0, 1, 1), "照片／簽章等頁面檢查",
            string.Join(" ", hints) + " 若整頁不需提供，可標記移除；保留時須人工確認。這是本機版面提示，不是內容判定。", "pageSuggestion");
    }
}
