/*
 * Runs a two-stage ONNX text pipeline over a BGRA raster. A detection model produces a probability
 * map, and Boxes groups the above-threshold cells into expanded, normalized line regions. Each
 * region is then resampled to a 48-pixel-high strip for a recognition model, whose per-step scores
 * are greedily CTC-decoded into text. Both sessions and the character table are loaded once in the
 * constructor and shared by every Recognize call. Per-character boxes come from mapping token time
 * steps back onto the crop and cutting between neighbours at the column with the least dark ink.
 */
using JalriZa.Core;

namespace JalriZa.Engine;

/// <summary>Paddle ONNX v2/v3 文字偵測與辨識。</summary>
public sealed class PaddleOcr : IDisposable
{
    readonly Microsoft.ML.OnnxRuntime.InferenceSession detector;
    readonly Microsoft.ML.OnnxRuntime.InferenceSession recognizer;
    /// <summary>
    /// Indexed by recognizer class. Index 0 acts as the CTC blank in decoding, and the array length
    /// must equal the recognizer's last output dimension.
    /// </summary>
    readonly string[] characters;
    public PaddleOcr(Settings settings) : this(settings.ModelDirectory ?? throw new InvalidDataException("尚未準備 OCR 模型。"),
        settings.OcrFamily, settings.OcrLanguage) { }

    /// <summary>
    /// The character list is read from the application's own Models folder, but both models come
    /// from the given directory. The detector file follows the family name, while the recognizer
    /// file and the characters follow the resolved recognizer name.
    /// </summary>
    public PaddleOcr(string directory, string family = "small", string? language = null)
    {
        var rec = Models.RecognizerFamily(family, language);
        characters = Json.Decode<string[]>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Models", rec + "-characters.json")));
        // Thread count is half the processor count, clamped to 1..6. For example, 16 cores give 6
        // and 2 cores give 1.
        using var options = new Microsoft.ML.OnnxRuntime.SessionOptions
        {
            IntraOpNumThreads = Math.Min(6, Math.Max(1, Environment.ProcessorCount / 2)),
            LogSeverityLevel = Microsoft.ML.OnnxRuntime.OrtLoggingLevel.ORT_LOGGING_LEVEL_FATAL
        };
        detector = new Microsoft.ML.OnnxRuntime.InferenceSession(Path.Combine(directory, family + "-det.onnx"), options);
        // The detector is already open here, and Dispose never runs on an object whose constructor
        // threw, so it is released before rethrowing.
        try { recognizer = new Microsoft.ML.OnnxRuntime.InferenceSession(Path.Combine(directory, rec + "-rec.onnx"), options); }
        catch { detector.Dispose(); throw; }
    }
    public void Dispose() { detector.Dispose(); recognizer.Dispose(); }

    /// <summary>
    /// Binds the tensor to the session's first input and reads only the first output. The data is
    /// copied into an array so it outlives the disposed output values.
    /// </summary>
    static (float[] Data, long[] Shape) Run(Microsoft.ML.OnnxRuntime.InferenceSession session, float[] input, long[] shape)
    {
        using var tensor = Microsoft.ML.OnnxRuntime.OrtValue.CreateTensorValueFromMemory(input, shape);
        using var options = new Microsoft.ML.OnnxRuntime.RunOptions();
        using var output = session.Run(options,
            [session.InputNames[0]], [tensor], [session.OutputNames[0]]);
        var info = output[0].GetTensorTypeAndShape();
        var data = output[0].GetTensorDataAsSpan<float>().ToArray();
        // A single NaN or infinite element aborts the whole call instead of yielding boxes or
        // text.
        if (data.Any(v => !float.IsFinite(v))) throw new InvalidDataException("OCR 輸出無效。");
        return (data, info.Shape);
    }

    /// <summary>
    /// Builds a planar tensor of width×height. The crop (left, top, cropWidth, cropHeight) is
    /// mapped onto the first contentWidth columns only, and the remaining columns stay zero as
    /// right padding.
    /// </summary>
    static float[] Pixels(Raster image, int left, int top, int cropWidth, int cropHeight, int width, int height,
        int contentWidth, bool detection)
    {
        int plane = width * height;
        var tensor = new float[3 * plane];
        // PaddleOCR/ImageNet 前處理採中心對齊雙線性重採樣；直接最近鄰縮放
        // 會造成 det 機率圖與模型其餘版本的 fixture 不一致。
        float[] mean = [.485f, .456f, .406f], deviation = [.229f, .224f, .225f];
        // Clamping repeats edge pixels instead of reading outside the crop.
        static double Sample(double value, int limit) => Math.Clamp(value, 0, limit - 1);
        for (int y = 0; y < height; y++) for (int x = 0; x < contentWidth; x++)
        {
            // Uses center-aligned mapping. For a 100-wide crop drawn into 50 columns, x=0 samples
            // source 0.5, which blends columns 0 and 1 equally.
            var sourceX = Sample((x + .5) * cropWidth / contentWidth - .5, cropWidth);
            var sourceY = Sample((y + .5) * cropHeight / height - .5, cropHeight);
            int x0 = (int)sourceX, y0 = (int)sourceY;
            int x1 = Math.Min(cropWidth - 1, x0 + 1), y1 = Math.Min(cropHeight - 1, y0 + 1);
            var fx = (float)(sourceX - x0); var fy = (float)(sourceY - y0);
            for (int c = 0; c < 3; c++)
            {
                // Channel c indexes the BGRA bytes directly, so tensor planes follow the buffer's
                // byte order.
                float At(int px, int py) => image.Bgra[((top + py) * image.Width + left + px) * 4 + c] / 255f;
                float pixel = (At(x0, y0) * (1 - fx) + At(x1, y0) * fx) * (1 - fy) +
                              (At(x0, y1) * (1 - fx) + At(x1, y1) * fx) * fy;
                // Detection applies per-channel mean/deviation normalization, while recognition
                // maps the 0..1 range to -1..1.
                tensor[c * plane + y * width + x] = detection ? (pixel - mean[c]) / deviation[c] : (pixel - .5f) / .5f;
            }
        }
        return tensor;
    }

    public List<TextLine> Recognize(Raster image, int page)
    {
        // Scales so the longer side is at most 1600 without enlarging, and rounds each side to a
        // multiple of 32 (minimum 32). For example, 3200×2400 gives ratio 0.5, so 1600×1200; 37.5
        // rounds to 38, giving a height of 1216.
        var ratio = Math.Min(1.0, 1600.0 / Math.Max(image.Width, image.Height));
        int tensorWidth = Math.Max(32, (int)Math.Round(image.Width * ratio / 32) * 32);
        int tensorHeight = Math.Max(32, (int)Math.Round(image.Height * ratio / 32) * 32);
        var detect = Run(detector, Pixels(image, 0, 0, image.Width, image.Height, tensorWidth, tensorHeight, tensorWidth, true),
            [1, 3, tensorHeight, tensorWidth]);
        // The map must be a single batch with a single channel; its width and height are then read
        // from dimensions 3 and 2.
        if (detect.Shape.Length != 4 || detect.Shape[0] != 1 || detect.Shape[1] != 1)
            throw new InvalidDataException("不支援 OCR 偵測維度。");
        var lines = new List<TextLine>();
        foreach (var region in Boxes(detect.Data, (int)detect.Shape[3], (int)detect.Shape[2]))
        {
            // Regions are normalized, so they are scaled to pixels, rounded outward and clipped to
            // the image.
            var left = (int)Math.Floor(region.X * image.Width);
            var top = (int)Math.Floor(region.Y * image.Height);
            var right = Math.Min(image.Width, (int)Math.Ceiling((region.X + region.Width) * image.Width));
            var bottom = Math.Min(image.Height, (int)Math.Ceiling((region.Y + region.Height) * image.Height));
            int TileGrid = right - left, ch = bottom - top;
            // Scales the crop to height 48 while keeping its aspect ratio; a 300×30 crop gives 480
            // columns. Padded width is at least 320, so short crops get zero columns on the right.
            int contentWidth = Math.Clamp((int)Math.Ceiling(48.0 * TileGrid / ch), 1, 3200);
            int paddedWidth = Math.Max(320, contentWidth);
            // 48px CTC 模型在右側重複複製會把長行偏置到右側。
            // 寬高比不足時採左對齊補零，只變換影像與時間步的對應，不改模型或字元候選。
            var text = Run(recognizer, Pixels(image, left, top, TileGrid, ch, paddedWidth, 48, contentWidth, false),
                [1, 3, 48, paddedWidth]);
            // The recognizer output must be [1, steps, characters].
            if (text.Shape.Length != 3 || text.Shape[0] != 1 || text.Shape[2] != characters.Length)
                throw new InvalidDataException("OCR 字典不相符。");
            int steps = (int)text.Shape[1];
            int previous = -1; string decoded = "";
            var tokens = new List<(int Start, int Length, int FirstStep, int LastStep)>();
            for (int step = 0; step < steps; step++)
            {
                // Greedy CTC decoding: each step takes the highest-scoring class, and ties keep
                // the lower index. A non-blank class different from the previous step starts a
                // token, and a repeat extends the last token's LastStep. A blank resets previous,
                // so steps a, a, blank, a decode to "aa" with tokens covering steps 0–1 and 3.
                // Start and Length count string characters, because one entry may span several.
                int best = 0;
                for (int c = 1; c < characters.Length; c++) if (text.Data[step * characters.Length + c] > text.Data[step * characters.Length + best]) best = c;
                if (best != 0 && best != previous) { tokens.Add((decoded.Length, characters[best].Length, step, step)); decoded += characters[best]; }
                else if (best != 0 && tokens.Count > 0)
                {
                    var last = tokens[^1];
                    tokens[^1] = (last.Start, last.Length, last.FirstStep, step);
                }
                previous = best;
            }
            // Regions decoding to empty or whitespace text produce no line.
            if (string.IsNullOrWhiteSpace(decoded)) continue;
            // 模型通道尺寸可能大於實際文字影像；必須先投影回實際影像，
            // 否則頁尾這類後段字元會被判定在文字外並意外保留文字層。
            var ink = new int[TileGrid];
            // Counts, per crop column, the pixels whose blue+green+red sum is below 500.
            for (int y = top; y < bottom; y++)
                for (int x = left; x < right; x++)
                {
                    int i = (y * image.Width + x) * 4;
                    if (image.Bgra[i] + image.Bgra[i + 1] + image.Bgra[i + 2] < 500) ink[x - left]++;
                }
            // 在相鄰字元中心之間取墨跡最少的欄位做切割，避免窄字被原始
            // 步長誤差切掉一側；整體仍維持 CTC 解碼出的字元數與順序。
            var centers = tokens.Select(token => Math.Clamp((token.FirstStep + token.LastStep + 1) / 2.0 / steps * paddedWidth / contentWidth * TileGrid, 0, TileGrid - 1)).ToArray();
            // Each center takes the token's step midpoint as a fraction of the padded width and
            // rescales it through contentWidth to crop columns. For example, steps 80, padded 640,
            // content 320, crop 160, and token steps 10–11 give 11/80×640/320×160 = 44.
            var boundaries = new List<int> { 0 };
            for (int index = 1; index < centers.Length; index++)
            {
                var mid = (centers[index - 1] + centers[index]) / 2;
                var tolerance = Math.Max(1, (centers[index] - centers[index - 1]) * .4);
                // The search window is mid ± 40% of the center gap (at least 1) and always lies
                // right of the previous cut. The least-ink column wins, with a 0.01-per-column
                // distance penalty favouring mid. If the window is empty, mid is clamped past the
                // previous cut instead.
                int low = Math.Max(boundaries.Last() + 1, (int)(mid - tolerance));
                int high = Math.Min(TileGrid - 1, (int)(mid + tolerance));
                var cut = low <= high ? Enumerable.Range(low, high - low + 1).MinBy(x => ink[x] + Math.Abs(x - mid) * .01)
                    : Math.Clamp((int)mid, Math.Min(TileGrid, boundaries.Last() + 1), TileGrid);
                boundaries.Add(cut);
            }
            boundaries.Add(TileGrid);
            var glyphs = new List<Glyph>();
            for (int index = 0; index < tokens.Count; index++)
            {
                var token = tokens[index];
                // A token with an empty column range gets no glyph, so glyphs may be fewer than
                // tokens. Each glyph spans the full crop height.
                if (boundaries[index + 1] <= boundaries[index]) continue;
                glyphs.Add(new Glyph(token.Start, token.Length,
                    new Box((double)(left + boundaries[index]) / image.Width, (double)top / image.Height,
                        (double)(boundaries[index + 1] - boundaries[index]) / image.Width, (double)ch / image.Height)));
            }
            // Ids number lines in the order they are added for this page.
            lines.Add(new TextLine($"p{page}-o{lines.Count}", decoded, region, glyphs, true, 0, null, null));
        }
        return lines;
    }

    static List<Box> Boxes(float[] map, int w, int h)
    {
        // checked turns w*h overflow into an exception before the length comparison.
        if (map.Length != checked(w * h)) throw new InvalidDataException("OCR 機率圖無效。");
        var visited = new bool[map.Length];
        var result = new List<Box>();
        var queue = new List<int>();
        // Flood fill with 8-connectivity over cells at or above 0.2. The list is walked by index
        // as a breadth-first queue, and the shared visited array puts each cell in at most one
        // component.
        for (int origin = 0; origin < map.Length; origin++)
        {
            if (visited[origin] || map[origin] < .2f) continue;
            queue.Clear(); queue.Add(origin); visited[origin] = true;
            int minX = w, maxX = 0, minY = h, maxY = 0; double score = 0;
            for (int i = 0; i < queue.Count; i++)
            {
                int p = queue[i], x = p % w, y = p / w;
                minX = Math.Min(minX, x); maxX = Math.Max(maxX, x); minY = Math.Min(minY, y); maxY = Math.Max(maxY, y); score += map[p];
                for (int yy = -1; yy <= 1; yy++) for (int xx = -1; xx <= 1; xx++)
                    {
                        int nx = x + xx, ny = y + yy;
                        if (nx < 0 || nx >= w || ny < 0 || ny >= h) continue;
                        int n = ny * w + nx;
                        if (!visited[n] && map[n] >= .2f) { visited[n] = true; queue.Add(n); }
                    }
            }
            // 原始偵測結果不是完整行、或碎筆畫是雜訊；不可憑推測補文字。
            if (queue.Count < 5 || maxX - minX < 2 || maxY - minY < 2 || score / queue.Count < .45) continue;
            // Unclip ratio 1.4 同時作用於寬高並依面積/周長求膨脹量。
            double pixelWidth = maxX - minX + 1, pixelHeight = maxY - minY + 1;
            // For a 100×20 component, 2000×1.4/240 gives about 11.7 map cells of expansion on
            // every side; the minimum is 2.
            double expansion = Math.Max(2, pixelWidth * pixelHeight * 1.4 / (2 * (pixelWidth + pixelHeight)));
            double left = Math.Max(0, (minX - expansion) / w), top = Math.Max(0, (minY - expansion) / h);
            double right = Math.Min(1, (maxX + 1 + expansion) / w), bottom = Math.Min(1, (maxY + 1 + expansion) / h);
            result.Add(new Box(left, top, right - left, bottom - top));
        }
        // Sorting top to bottom, then left to right, sets the order in which Recognize emits lines
        // and their ids.
        return [.. result.OrderBy(b => b.Y).ThenBy(b => b.X)];
    }
}
