/*
 * Edits a PDF's page content in place: replacing the text of a run of adjacent text objects, and
 * listing, moving or replacing image objects. Each public entry point hashes the source bytes,
 * loads them under the shared Gate lock, and checks permissions before touching pages. Text
 * replacement first checks that the selection still matches the document's inventory. It then
 * rewrites or rebuilds the objects and saves a copy. That copy is reloaded and re-inventoried, and
 * it is returned only if every other text object and every non-text count is unchanged. Image
 * positions are handled as boxes in normalised display space, 0 to 1 across the visible page.
 */
using System.Text;
using JalriZa.Core;

namespace JalriZa.Engine;

public static partial class Pdfium
{
    public static PdfContentTextRevision ReplaceContentText(byte[] pdf, PdfContentTextTarget[] selected, string replacement, CancellationToken token = default, byte[]? replacementFont = null)
    {
        // The selection must hold 1 to 256 objects, and none may be empty, hidden, invisible,
        // off-page or uncertain.
        if (selected == null || selected.Length > 256 || selected.Length == 0 || selected.Any(p => p.Empty || p.Hidden || p.Invisible || p.OffPage || p.Uncertain)) throw new InvalidDataException("請選取同一行的文字物件。");
        // The array is cloned, so later checks and edits work on a copy the caller cannot change
        // meanwhile.
        var targets = (PdfContentTextTarget[])selected.Clone();
        var first = targets[0];
        // Object indices must rise by exactly one, for example 4, 5, 6. The Where skips index 0
        // because it has no predecessor.
        if (targets.Any(p => p.Fingerprint != first.Fingerprint || p.Page != first.Page || p.Empty || p.Hidden || p.Invisible || p.OffPage || p.Uncertain) || targets.Select(p => p.Object).Where((v, i) => i > 0 && v != targets[i - 1].Object + 1).Any()) throw new InvalidDataException("所選文字物件必須依序相鄰且屬於同一頁。");
        if (replacement == null || replacement.Length > 4000 || replacement.Length == 0 || replacement.Any(char.IsControl)) throw new InvalidDataException("請輸入1至4000字的單行替換文字。");
        // The encoding is UTF-16 little-endian without a BOM and throws on invalid surrogates. The
        // appended NUL supplies the terminator that the PDFium wide-string text setter reads up
        // to.
        var replacementBytes = new UnicodeEncoding(false, false, true).GetBytes(replacement + "\0");
        byte[]? fontCopy = replacementFont == null ? null : (byte[])replacementFont.Clone();
        // A supplied font must be 12 bytes to 32 MB long and must begin with the four-byte
        // TrueType signature compared here.
        if (fontCopy != null && (fontCopy.Length < 12 || fontCopy.Length > 33554432 || !((ReadOnlySpan<byte>)fontCopy.AsSpan(0, 4)).SequenceEqual(new byte[] { 0, 1, 0, 0 }))) throw new InvalidDataException("請提供可嵌入的TrueType字型，最大32 MB。");
        var source = ContentSource(pdf, token);
        var before = Recovery.Hash(source);
        // Selections carry the hash of the document they were taken from, so a selection taken
        // from any other bytes is refused.
        if (before != first.Fingerprint) throw new InvalidDataException("原件已變更，請重新選取要編輯的文字。");
        lock (Gate)
        {
            token.ThrowIfCancellationRequested();
            using var doc = new LoadedDocument(new MemoryStream(source, false));
            ContentPermissions(doc);
            using var font = new ContentFont(doc, fontCopy);
            var beforeInventory = ContentInventory(doc, before, first.Page, token);
            // This refuses a selection that is no longer in the freshly built inventory of this
            // page.
            if (targets.Any(p => !beforeInventory.Text.Contains(p))) throw new InvalidDataException("所選文字物件與原件不符，未猜測套用。");
            if (replacement == string.Concat(targets.Select(p => p.Text))) throw new InvalidDataException("替換文字與原文相同。");
            var page = Page(doc, first.Page);
            try
            {
                var obj = Native.FPDFPage_GetObject(page, first.Object);
                var objects = targets.Select(p => Native.FPDFPage_GetObject(page, p.Object)).ToArray();
                var renderMode = Native.FPDFTextObj_GetTextRenderMode(obj);
                var activeFont = Native.FPDFTextObj_GetFont(obj);
                // The first object sets the reference style. Render modes outside 0 to 2 are
                // rejected, as are a missing font, size or matrix.
                if (activeFont == 0 || Native.FPDFTextObj_GetFontSize(obj, out var fontSize) == 0 || Native.FPDFPageObj_GetMatrix(obj, out var origin) == 0 || renderMode < 0 || renderMode > 2) throw new InvalidDataException("此文字是隱藏、裁切或無法核對的內容。");
                var next = origin;
                foreach (var item in objects)
                {
                    token.ThrowIfCancellationRequested();
                    var clip = Native.FPDFPageObj_GetClipPath(item); var clips = clip != 0 ? Native.FPDFClipPath_CountPaths(clip) : -1;
                    // A count of -1 or 0, or no clip path at all, is accepted. Any real clip path
                    // stops the merge.
                    if (clip != 0 && clips is not (-1 or 0)) throw new InvalidDataException("此文字有裁切範圍，尚不能合併修改。");
                }
                // This runs only for multi-object selections, which additionally require fill-only
                // rendering and an unrotated, positively scaled matrix. Each object must follow
                // the previous one on the same baseline (within .01), strictly to its right, with
                // the same font, size, scale and fill colour. The gap is capped at fontSize × A ×
                // 8: size 12 at scale 1 allows at most 96 units.
                for (var i = 1; i < objects.Length; i++)
                {
                    nint other = objects[i]; Pdfium.TextMatrix o2;
                    if (Native.FPDFTextObj_GetFont(other) != activeFont ||
                        Native.FPDFTextObj_GetFontSize(other, out var pairFontSize) == 0 || pairFontSize != fontSize ||
                        Native.FPDFTextObj_GetTextRenderMode(other) != renderMode || Native.FPDFPageObj_GetMatrix(other, out o2) == 0 ||
                        !new[] { next.A, next.B, next.C, next.D, next.E, next.F, o2.A, o2.B, o2.C, o2.D, o2.E, o2.F }.All(float.IsFinite) ||
                        renderMode != 0 || next.A <= 0 || next.D <= 0 || next.B != 0f || next.C != 0f ||
                        o2.A != next.A || o2.B != next.B || o2.C != next.C || o2.D != next.D || Math.Abs(o2.F - next.F) > .01 ||
                        o2.E <= next.E || o2.E - next.E > fontSize * next.A * 8f || Native.FPDFPageObj_GetFillColor(obj, out var fr, out var fg, out var fb, out var fa) == 0 || Native.FPDFPageObj_GetFillColor(other, out var or, out var og, out var ob, out var oa) == 0 || fr != or || fg != og || fb != ob || fa != oa) throw new InvalidDataException("所選文字不是同一行的相同樣式，請縮小選取範圍。");
                    next = o2;
                }
                // With a new font, a fresh text object is built at the first object's origin with
                // its size and fill colour. All the originals are then removed.
                nint replacementObject = 0;
                if (font.Handle != 0)
                {
                    if (renderMode != 0 || Native.FPDFPageObj_GetFillColor(obj, out var r, out var g, out var b, out var a) == 0) throw new InvalidDataException("更換字型目前僅支援一般填色文字。");
                    replacementObject = Native.FPDFPageObj_CreateTextObj(doc, font.Handle, fontSize);
                    if (replacementObject == 0) throw new InvalidDataException("無法建立替換文字。");
                    try
                    {
                        if (Native.FPDFText_SetText(replacementObject, replacementBytes) == 0 || Native.FPDFPageObj_SetMatrix(replacementObject, ref origin) == 0 || Native.FPDFPageObj_SetFillColor(replacementObject, r, g, b, a) == 0) throw new InvalidDataException("無法套用替換字型與文字樣式。");
                        // The local is cleared before insertion, so the finally block destroys the
                        // object only when its setup failed.
                        var ready = replacementObject; replacementObject = 0;
                        // Inserting at the first target's index places the new object where the
                        // first original sits, ahead of the objects that will be removed.
                        if (Native.FPDFPage_InsertObjectAtIndex(page, ready, (nuint)targets[0].Object) == 0) throw new InvalidDataException("無法插入替換文字物件。");
                    }
                    finally { if (replacementObject != 0) Native.FPDFPageObj_Destroy(replacementObject); }
                }
                else if (Native.FPDFText_SetText(obj, replacementBytes) == 0) throw new InvalidDataException("無法修改PDF文字內容。");
                // Without a new font the first object was edited in place and is kept. Removing in
                // reverse order takes later objects out before earlier ones.
                foreach (var item in objects.Skip(font.Handle == 0 ? 1 : 0).Reverse())
                {
                    if (Native.FPDFPage_RemoveObject(page, item) == 0) throw new InvalidDataException("無法整合選取的文字物件。");
                    Native.FPDFPageObj_Destroy(item);
                }
                // Regenerating writes the modified objects back into the page content stream.
                // Without it the save would not contain the edit.
                if (Native.FPDFPage_GenerateContent(page) == 0) throw new InvalidDataException("無法修改PDF文字內容。");
            }
            finally { Native.FPDF_ClosePage(page); }
            using var output = new MemoryStream();
            SaveCopy(doc, output, token); var bytes = output.ToArray();
            using var verify = new LoadedDocument(new MemoryStream(bytes, false));
            var after = ContentInventory(verify, Recovery.Hash(bytes), first.Page, token);
            // Merging n targets leaves n − 1 fewer text objects: 10 text objects with 3 selected
            // must become 8.
            if (after.Pages != beforeInventory.Pages || after.OtherObjects != beforeInventory.OtherObjects || after.Text.Length != beforeInventory.Text.Length - targets.Length + 1) throw new InvalidDataException("修改後的PDF結構無法核對，未交付副本。");
            var removed = targets.Skip(1).Select(p => p.Object).ToHashSet();
            foreach (var original in beforeInventory.Text.Where(p => !removed.Contains(p.Object)))
            {
                // Each surviving object's expected index drops by the number of removed objects
                // before it. With targets 4, 5, 6, object 9 is expected at 7.
                var ordinal = original.Object - removed.Count(p => p < original.Object);
                // This also catches a font that cannot render the replacement, because the
                // read-back text then differs.
                if (after.Text.SingleOrDefault(p => p.Object == ordinal)?.Text != (original.Object == first.Object ? replacement : original.Text)) throw new InvalidDataException("原字型可能缺少替換文字，或其他文字受到影響，未交付副本。");
            }
            token.ThrowIfCancellationRequested();
            return new(bytes, before, Recovery.Hash(bytes), new[] { first.Page }, font.Handle != 0);
        }
    }

    public static PdfContentImageInventory InspectContentImages(byte[] pdf, int page, CancellationToken token = default)
    {
        var source = ContentSource(pdf, token); var hash = Recovery.Hash(source);
        // Loading and inventory happen inside the Gate lock, like every other PDFium use in this
        // class.
        lock (Gate) { token.ThrowIfCancellationRequested(); using var doc = new LoadedDocument(new MemoryStream(source, false)); ContentPermissions(doc); return ContentImages(doc, hash, page, token); }
    }

    private static PdfContentImageInventory ContentImages(nint doc, string hash, int pageIndex, CancellationToken token)
    {
        var pages = Native.FPDF_GetPageCount(doc); if (pageIndex < 0 || pageIndex >= pages) throw new InvalidDataException("圖片編輯頁碼無效。");
        var page = Page(doc, pageIndex);
        try
        {
            // Objects are scanned in page order, and the loop index becomes each image's object
            // number in its target.
            var count = Native.FPDFPage_CountObjects(page); if (count < 0 || count > 20000) throw new InvalidDataException("PDF頁面物件過多或無效。");
            var other = 0; var list = new List<PdfContentImageTarget>(); var identities = new Dictionary<string, int>();
            for (var i = 0; i < count; i++)
            {
                token.ThrowIfCancellationRequested();
                var obj = Native.FPDFPage_GetObject(page, i);
                if (obj == 0) throw new InvalidDataException("PDF圖片物件無效。");
                // Type 3 is PDFium's image page-object type. Every other object is only counted.
                if (Native.FPDFPageObj_GetType(obj) != 3) { other++; continue; }
                if (Native.FPDFPageObj_GetMatrix(obj, out var matrix) == 0 || !Finite(matrix) || Native.FPDFImageObj_GetImagePixelSize(obj, out var width, out var height) == 0 || width == 0 || height == 0) throw new InvalidDataException("PDF圖片位置或尺寸無法讀取。");
                var bounds = ContentImageBounds(page, matrix); string? reason = null;
                // Later checks overwrite reason, so when several apply, the last failing one is
                // reported.
                if (!bounds.Valid || bounds.Width < 1e-6 || bounds.Height < 1e-6 || !Inverse(matrix).HasValue) reason = "圖片超出可見頁面或範圍無效，尚不能調整。";
                var clip = Native.FPDFPageObj_GetClipPath(obj);
                if (clip != 0 && Native.FPDFClipPath_CountPaths(clip) is not (-1 or 0)) reason = "圖片有裁切範圍，尚不能調整。";
                if (Native.FPDFPageObj_GetIsActive(obj, out var active) == 0 || active == 0) reason = "圖片不是啟用中的內容，尚不能調整。";
                var replaceReason = reason;
                // Replacing also needs no content marks and no transparency. Moving does not
                // require these.
                if (Native.FPDFPageObj_CountMarks(obj) != 0 || Native.FPDFPageObj_HasTransparency(obj) != 0) replaceReason = "圖片有圖層標記或特殊混色效果，尚不能替換。";
                list.Add(ContentImageIdentity(new(hash, pageIndex, i, width, height, new(matrix.A, matrix.B, matrix.C, matrix.D, matrix.E, matrix.F), bounds, reason, replaceReason), page, obj, identities));
            }
            return new(pages, list.ToArray(), other);
        }
        finally { Native.FPDF_ClosePage(page); }
    }

    private static (double X, double Y) ContentImageDisplayPoint(nint page, double x, double y)
    {
        // Page coordinates go to a 1,000,000-unit square device with no rotation. Dividing gives a
        // fraction of the page, so the page centre becomes (0.5, 0.5). Inputs are limited to ±1e9
        // before conversion.
        if (!double.IsFinite(x) || !double.IsFinite(y) || Math.Abs(x) > 1_000_000_000 || Math.Abs(y) > 1_000_000_000 || Native.FPDF_PageToDevice(page, 0, 0, 1_000_000, 1_000_000, 0, x, y, out var dx, out var dy) == 0) throw new InvalidDataException("圖片顯示座標無法轉換。");
        return (dx / 1_000_000.0, dy / 1_000_000.0);
    }

    private static Box ContentImageBounds(nint page, TextMatrix m)
    {
        // These are the image's unit square corners (0,0), (1,0), (0,1) and (1,1) mapped through
        // the matrix. The far corner sums in double.
        var rawPoints = new (double X, double Y)[] { (m.E, m.F), (m.E + m.A, m.F + m.B), (m.E + m.C, m.F + m.D), ((double)m.E + m.A + m.C, (double)m.F + m.B + m.D) };
        var points = rawPoints.Select(p => ContentImageDisplayPoint(page, p.X, p.Y)).ToArray();
        var left = points.Min(p => p.X); var top = points.Min(p => p.Y);
        // The result is the axis-aligned box around all four converted corners, so a rotated image
        // gets its enclosing rectangle.
        return new(left, top, points.Max(p => p.X) - left, points.Max(p => p.Y) - top);
    }

    private static void ContentImageBoundsRequired(Box bounds)
    {
        // The right and bottom edges must not pass 1, and both sides must be at least 1e-6.
        if (bounds == null || !bounds.Valid || bounds.X + bounds.Width > 1 || bounds.Y + bounds.Height > 1 || bounds.Width < 1e-6 || bounds.Height < 1e-6) throw new InvalidDataException("圖片範圍必須完整位於可見頁面內。");
    }

    public static PdfContentImageRevision MoveContentImage(byte[] pdf, PdfContentImageTarget target, Box bounds, CancellationToken token = default)
    {
        ContentImageBoundsRequired(bounds);
        return EditContentImage(pdf, target, bounds, null, token);
    }

    public static PdfContentImageRevision ReplaceContentImage(byte[] pdf, PdfContentImageTarget target, byte[] image, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested(); if (image == null || image.Length > 33554432 || image.Length == 0) throw new InvalidDataException("請使用32 MB以內的JPG或PNG圖片。");
        // The caller's bytes are cloned before decoding, so the decoder works on a private copy.
        var replacement = Imaging.ReadContentImage((byte[])image.Clone());
        return EditContentImage(pdf, target, null, replacement, token);
    }

    private static TextMatrix ReframeContentImage(nint page, TextMatrix original, Box old, Box bounds)
    {
        (double X, double Y) P(double x, double y)
        {
            var point = ContentImageDisplayPoint(page, x, y);
            var nx = bounds.X + (point.X - old.X) / old.Width * bounds.Width;
            var ny = bounds.Y + (point.Y - old.Y) / old.Height * bounds.Height;
            // Device coordinates are whole numbers on the 1,000,000 grid, so the new position is
            // rounded to 1e-6 of the page.
            if (Native.FPDF_DeviceToPage(page, 0, 0, 1_000_000, 1_000_000, 0, (int)Math.Round(nx * 1_000_000), (int)Math.Round(ny * 1_000_000), out var px, out var py) == 0) throw new InvalidDataException("圖片新範圍無效。");
            return (px, py);
        }
        // Three corners suffice to fix an affine matrix. Each corner keeps its relative place in
        // the box: with old X 0.1 and width 0.2 and new X 0.5 and width 0.4, display x 0.2 becomes
        // 0.7.
        var a = P(original.E, original.F); var b = P(original.E + original.A, original.F + original.B); var c = P(original.E + original.C, original.F + original.D);
        // A and B come from the mapped x edge, C and D from the mapped y edge, and E and F from
        // the mapped origin.
        var next = new TextMatrix { A = (float)(b.X - a.X), B = (float)(b.Y - a.Y), C = (float)(c.X - a.X), D = (float)(c.Y - a.Y), E = (float)a.X, F = (float)a.Y };
        // A singular or non-finite result, for example from a box collapsed to a line, is rejected
        // rather than written.
        if (!Finite(next) || !Inverse(next).HasValue) throw new InvalidDataException("圖片新範圍無效。");
        return next;
    }
}
