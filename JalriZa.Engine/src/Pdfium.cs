/*
 * Validates, edits and inspects the content of a PDF page through the native PDFium bindings.
 * Every public or internal entry point shown takes the shared Gate lock around its PDFium calls;
 * the private helpers it calls rely on that lock. Image insertion runs as a fixed chain: clone and
 * fingerprint the input, check permissions, take a text inventory, insert and save, reload the
 * saved copy, and compare it against the inventory. FinishImageContentEdit then strips stale
 * hidden text and checks the result again. Each check throws InvalidDataException, so a copy that
 * cannot be verified is never returned.
 */
using System.Runtime.InteropServices;
using System.Text;
using JalriZa.Core;
using SkiaSharp;

namespace JalriZa.Engine;

public static partial class Pdfium
{
    /// <summary>PDF 批註為寬高皆大於零的矩形陣列。</summary>
    internal static (Box? Bounds, string State) AnnotationBounds(string path, int index, double[] rect, int width, int height)
    {
        // Only four finite values of magnitude up to 1e9 with left < right and bottom < top are
        // accepted; anything else returns "invalid" before the file is opened.
        if (rect.Length != 4 || rect.Any(v => !double.IsFinite(v) || Math.Abs(v) > 1_000_000_000) || rect[0] >= rect[2] || rect[1] >= rect[3])
            return (null, "invalid");
        // PDFium calls are serialized on Gate; the document and page are both released inside the
        // lock.
        lock (Gate)
        {
            using var doc = Open(path);
            var page = Page(doc.Handle, index);
            try
            {
                // The page bounding box gives the visible area in page units; a failed call,
                // non-finite values or an empty box is treated as a broken file rather than as an
                // "outside" result.
                if (Native.FPDF_GetPageBoundingBox(page, out var visible) == 0 || !new[] { visible.Left, visible.Bottom, visible.Right, visible.Top }.All(float.IsFinite) || visible.Right <= visible.Left || visible.Top <= visible.Bottom)
                    throw new InvalidDataException("無法取得 PDF 可見頁面範圍。");
                // These lines intersect the annotation with the visible box. If any edge moves,
                // the rect no longer equals the input and the state at the end becomes "clipped".
                var left = Math.Max(rect[0], visible.Left);
                var bottom = Math.Max(rect[1], visible.Bottom);
                var right = Math.Min(rect[2], visible.Right);
                var top = Math.Min(rect[3], visible.Top);
                // An empty intersection means the annotation lies wholly off the visible page.
                if (left >= right || bottom >= top) return (null, "outside");
                var pixels = new List<(int X, int Y)>();
                // All four corners are mapped because a rotated or mirrored page matrix can make
                // any corner the device minimum. A single pair of opposite corners would not give
                // the true envelope.
                foreach (var (x, y) in new[] { (left, bottom), (left, top), (right, bottom), (right, top) })
                {
                    // PDFium 回傳的是實際影像座標，能保留左右翻轉與其他矩陣。
                    if (Native.FPDF_PageToDevice(page, 0, 0, width, height, 0, x, y, out var px, out var py) == 0) throw new InvalidDataException("無法定位 PDF 批註。");
                    // The clamp keeps rounding overshoot inside the 0..width and 0..height bitmap.
                    pixels.Add((Math.Clamp(px, 0, width), Math.Clamp(py, 0, height)));
                }
                // The axis-aligned envelope of the mapped corners becomes the pixel rectangle.
                var x0 = pixels.Min(p => p.X); var y0 = pixels.Min(p => p.Y); var x1 = pixels.Max(p => p.X); var y1 = pixels.Max(p => p.Y);
                // A rectangle that collapses to under one pixel on either axis after rounding is
                // reported as "subpixel" instead of a zero-size box.
                if (x0 >= x1 || y0 >= y1) return (null, "subpixel");
                // Results are fractions of the bitmap size. For example, x0=61, y0=79, x1=367,
                // y1=277 on a 612×792 bitmap gives (0.0997, 0.0997, 0.5, 0.25).
                return (new(x0 / (double)width, y0 / (double)height, (x1 - x0) / (double)width, (y1 - y0) / (double)height),
                    left != rect[0] || bottom != rect[1] || right != rect[2] || top != rect[3] ? "clipped" : "located");
            }
            finally { Native.FPDF_ClosePage(page); }
        }
    }

    /// <summary>以 PDFium 插入圖片後必須回讀文字與圖片；只有成功輸出完整新副本。</summary>
    public static PdfContentImageRevision InsertContentImage(byte[] pdf, string fingerprint, int pageIndex, byte[] image, Box bounds, CancellationToken token = default)
    {
        // ContentSource enforces the 64 MB limit and clones the input, so the hash and every later
        // load use the same private bytes.
        var source = ContentSource(pdf, token);
        var sourceFingerprint = Recovery.Hash(source);
        // The caller's fingerprint must be the hash of these exact bytes, which ties the selected
        // bounds to the document they were picked on.
        if (sourceFingerprint != fingerprint) throw new InvalidDataException("原件已變更，請重新選取圖片位置。");
        ContentImageBoundsRequired(bounds);
        // The image must be 1 byte to 32 MB; a null image is rejected here too.
        if (image is null || image.Length > 32L * 1024 * 1024 || image.Length == 0) throw new InvalidDataException("請使用32 MB以內的JPG或PNG圖片。");
        var pixels = Imaging.ReadContentImage((byte[])image.Clone());
        token.ThrowIfCancellationRequested();
        lock (Gate)
        {
            // Cancellation is checked again after waiting for Gate, since the wait may have been
            // long.
            token.ThrowIfCancellationRequested();
            using (var doc = new LoadedDocument(new MemoryStream(source, false)))
            {
                // This throws unless the file is unencrypted, unsigned and allows content
                // modification.
                ContentPermissions(doc.Handle);
                // The pre-edit text inventory is the baseline that the saved copy must reproduce
                // exactly.
                var before = ContentInventory(doc.Handle, sourceFingerprint, pageIndex, token);
                var page = Page(doc.Handle, pageIndex);
                TextMatrix matrix;
                int oldCount;
                byte[] edited;
                var bitmap = IntPtr.Zero;
                var imageObject = IntPtr.Zero;
                // The BGRA pixel array is pinned because the PDFium bitmap below wraps this memory
                // instead of copying it. The pin must outlive the bitmap.
                var buffer = GCHandle.Alloc(pixels.Bgra, GCHandleType.Pinned);
                try
                {
                    // A non-finite or non-positive page size is rejected before any coordinate
                    // mapping.
                    if (!float.IsFinite(Native.FPDF_GetPageWidthF(page)) || !float.IsFinite(Native.FPDF_GetPageHeightF(page)) || Native.FPDF_GetPageWidthF(page) <= 0 || Native.FPDF_GetPageHeightF(page) <= 0) throw new InvalidDataException("PDF頁面尺寸無效。");
                    // 這裡使用 PDFium 的座標換算，並在回讀時核對寫入的矩陣。
                    matrix = ContentImageMatrix(page, bounds);
                    // The current object count is both the insertion index and the place where the
                    // image is looked up again after saving.
                    oldCount = Native.FPDFPage_CountObjects(page);
                    // Format 4 is PDFium's BGRA layout, and the stride is four bytes per pixel.
                    // The checked cast throws rather than passing a wrapped stride for very wide
                    // images.
                    bitmap = Native.FPDFBitmap_CreateEx((int)pixels.Width, (int)pixels.Height, 4, buffer.AddrOfPinnedObject(), checked((int)(pixels.Width * 4)));
                    if (bitmap == IntPtr.Zero) throw new InvalidDataException("無法配置圖片。");
                    imageObject = Native.FPDFPageObj_NewImageObj(doc.Handle);
                    // SetBitmap gets a null page handle and a zero page count, so no pages are
                    // passed to it.
                    if (imageObject == IntPtr.Zero || Native.FPDFImageObj_SetBitmap(IntPtr.Zero, 0, imageObject, bitmap) == 0 || Native.FPDFPageObj_SetMatrix(imageObject, ref matrix) == 0) throw new InvalidDataException("無法建立PDF圖片內容。");
                    // Ownership is handed over here. Once imageObject is cleared, the finally
                    // block no longer destroys the object, because after insertion the page owns
                    // it.
                    var handle = imageObject; imageObject = IntPtr.Zero;
                    // Inserting at oldCount appends the image as the last object, so it paints
                    // above existing content. Text object indices stay unchanged for the
                    // comparison below.
                    if (Native.FPDFPage_InsertObjectAtIndex(page, handle, (nuint)oldCount) == 0 || Native.FPDFPage_GenerateContent(page) == 0) throw new InvalidDataException("無法插入PDF圖片內容。");
                    token.ThrowIfCancellationRequested();
                    using var output = new MemoryStream(); SaveCopy(doc.Handle, output, token); edited = output.ToArray();
                }
                finally
                {
                    // The order of release matters: the page closes before the bitmap is
                    // destroyed, and the pin is freed last so PDFium never holds a pointer into
                    // unpinned memory.
                    if (imageObject != IntPtr.Zero) Native.FPDFPageObj_Destroy(imageObject);
                    Native.FPDF_ClosePage(page);
                    if (bitmap != IntPtr.Zero) Native.FPDFBitmap_Destroy(bitmap);
                    buffer.Free();
                }
                // The saved bytes are reloaded from scratch so the checks see what a reader of the
                // file would see, not the in-memory edit.
                using var saved = new LoadedDocument(new MemoryStream(edited, false));
                var after = ContentInventory(saved.Handle, Recovery.Hash(edited), pageIndex, token);
                // The page count must match and exactly one more non-text object must exist. Every
                // text object must keep its index and text.
                if (after.Pages != before.Pages || after.OtherObjects != before.OtherObjects + 1 || !after.Text.Select(t => (t.Object, t.Text)).SequenceEqual(before.Text.Select(t => (t.Object, t.Text)))) throw new InvalidDataException("插入後的PDF內容無法核對，未交付副本。");
                var savedPage = Page(saved.Handle, pageIndex);
                try
                {
                    var inserted = Native.FPDFPage_GetObject(savedPage, oldCount);
                    // The object at the old count must be an image (type 3). Its matrix must match
                    // within tolerance, and its pixel size must equal the decoded image.
                    if (inserted == IntPtr.Zero || Native.FPDFPageObj_GetType(inserted) != 3 || Native.FPDFPageObj_GetMatrix(inserted, out var insertedMatrix) == 0 || !ContentImageMatrixMatches(matrix, insertedMatrix) || Native.FPDFImageObj_GetImagePixelSize(inserted, out var width, out var height) == 0 || width != pixels.Width || height != pixels.Height) throw new InvalidDataException("插入後的圖片位置或尺寸無法核對，未交付副本。");
                }
                finally { Native.FPDF_ClosePage(savedPage); }
                token.ThrowIfCancellationRequested();
                // This still runs under Gate, which FinishImageContentEdit does not take itself.
                // The revision starts with zero removed hidden objects.
                return FinishImageContentEdit(new(edited, sourceFingerprint, Recovery.Hash(edited), [pageIndex], 0), pageIndex, token);
            }
        }
    }

    /// <summary>
    /// Builds the PDF image matrix that maps the unit square onto a display-fraction box (X, Y,
    /// Width, Height with Y measured downward).
    /// </summary>
    static TextMatrix ContentImageMatrix(nint page, Box box)
    {
        var loaded = page;
        (double X, double Y) ToDevice(double x, double y)
        {
            // Display fractions are mapped back to page space through a 1,000,000-unit device and
            // rounded to 6 decimals, so tiny float noise does not reach the matrix.
            if (Native.FPDF_DeviceToPage(loaded, 0, 0, 1_000_000, 1_000_000, 0, (int)Math.Round(x * 1_000_000), (int)Math.Round(y * 1_000_000), out var dx, out var dy) == 0) throw new InvalidDataException("無法定位圖片位置。");
            return (Math.Round(dx, 6), Math.Round(dy, 6));
        }
        // The origin is the box's lower-left on screen, "right" is its lower-right and "down" is
        // its upper-left. The image's unit square therefore runs from bottom to top as it appears
        // on screen.
        var origin = ToDevice(box.X, box.Y + box.Height);
        var right = ToDevice(box.X + box.Width, box.Y + box.Height);
        var down = ToDevice(box.X, box.Y);
        // Worked example for an unrotated 612×792 page and box (0.1, 0.1, 0.5, 0.25). The origin
        // maps to (61.2, 514.8), right to (367.2, 514.8) and down to (61.2, 712.8), giving A=306,
        // B=0, C=0, D=198, E=61.2, F=514.8.
        var matrix = new TextMatrix { A = (float)(right.X - origin.X), B = (float)(right.Y - origin.Y), C = (float)(down.X - origin.X), D = (float)(down.Y - origin.Y), E = (float)origin.X, F = (float)origin.Y };
        // A determinant that is not finite or is under 1e-8 means the box has no usable area. In
        // the example it is 306×198 = 60588.
        if (!Finite(matrix) || !double.IsFinite((double)matrix.A * matrix.D - (double)matrix.B * matrix.C) || Math.Abs((double)matrix.A * matrix.D - (double)matrix.B * matrix.C) < 0.00000001) throw new InvalidDataException("圖片範圍過小或座標無效。");
        // PDFium 的矩陣 y 軸方向與畫面相反；反射仍是有效圖片矩陣，保留其方向。
        return matrix;
    }

    /// <summary>圖片由PDFium以原始浮點矩陣寫入；回讀時以容許誤差比對矩陣。</summary>
    static bool ContentImageMatrixMatches(TextMatrix expected, TextMatrix actual) => Finite(actual)
        && new[] { (expected.A, actual.A), (expected.B, actual.B), (expected.C, actual.C), (expected.D, actual.D), (expected.E, actual.E), (expected.F, actual.F) }
            .All(p => Math.Abs(p.Item1 - p.Item2) <= .001);

    /// <summary>
    /// Collects the top-level page objects that contain text which ContentVisibleText rejects,
    /// counting those hidden text objects through nested forms.
    /// </summary>
    static HiddenContentPlan ContentHiddenPlan(nint page, CancellationToken token)
    {
        var count = Native.FPDFPage_CountObjects(page);
        if (count < 0 || count > 20_000) throw new InvalidDataException("PDF頁面物件數無效。");
        var ids = new HashSet<nint>();
        (int TextCount, bool FormVisible) Inspect(nint obj, int depth)
        {
            token.ThrowIfCancellationRequested();
            // The handle set is shared across the whole page. A form reached twice, or nesting
            // deeper than 64 levels, aborts the scan instead of recursing without end.
            if (depth > 64 || !ids.Add(obj)) throw new InvalidDataException("無法安全檢查隱藏文字。");
            var type = Native.FPDFPageObj_GetType(obj);
            // A hidden text object counts as one and contributes no visibility.
            if (type == 1 && !ContentVisibleText(obj)) return (1, false);
            // Any non-form object contributes no hidden text; it counts as visible unless its type
            // is 7.
            if (type != 5) return (0, type != 7);
            var count = Native.FPDFFormObj_CountObjects(obj);
            if (count < 0 || count > 20_000) throw new InvalidDataException("表單內容物件數無效。");
            int total = 0; var visible = false;
            for (var i = 0; i < count; i++)
            {
                var child = Native.FPDFFormObj_GetObject(obj, new CULong((uint)i));
                if (child == IntPtr.Zero) throw new InvalidDataException("表單物件無效。");
                var value = Inspect(child, depth + 1);
                total += value.TextCount; visible |= value.FormVisible;
            }
            // 同一個Form XObject可能被「隱藏文字」與「可見圖片」同時引用；
            // 只剔除不可見的文字影子，不能刪除外層仍會使用的可見圖片。
            return (total, visible);
        }
        var objects = new List<int>();
        var textCount = 0;
        for (var i = 0; i < count; i++)
        {
            var value = Inspect(Native.FPDFPage_GetObject(page, i), 0);
            // Only top-level indices are recorded, because removal works on page-level objects. A
            // form holding hidden text is listed by its own index.
            if (value.TextCount > 0) { objects.Add(i); textCount += value.TextCount; }
        }
        return new(objects.ToArray(), textCount);
    }

    /// <summary>先前產生的搜尋或OCR快照不得套用到改圖後的新頁面。</summary>
    internal static void RequireContentOCRInvalidated(byte[] pdf, int[] pages, CancellationToken token)
    {
        // An empty page list needs no document load and passes immediately.
        if (pages.Length == 0) return;
        var source = ContentSource(pdf, token);
        lock (Gate)
        using (var doc = new LoadedDocument(new MemoryStream(source, false)))
        {
            var count = Native.FPDF_GetPageCount(doc.Handle);
            foreach (var page in pages)
            {
                token.ThrowIfCancellationRequested();
                // Each requested page must exist in this document; an out-of-range index throws
                // rather than being skipped.
                if (page < 0 || page >= count) throw new InvalidDataException("文字層重查頁碼無效。");
                var handle = Page(doc.Handle, page);
                // Any remaining hidden text on a listed page fails the whole check, and later
                // pages are not examined.
                try { if (ContentHiddenPlan(handle, token).TextCount != 0) throw new InvalidDataException("這份舊草稿仍含改圖前的隱藏文字；請重新處理該頁圖片後再另存。"); }
                finally { Native.FPDF_ClosePage(handle); }
            }
        }
    }

    /// <summary>
    /// Runs with Gate already held by the caller and reuses that lock for its own PDFium calls.
    /// </summary>
    static PdfContentImageRevision FinishImageContentEdit(PdfContentImageRevision revision, int index, CancellationToken token)
    {
        // 插入圖片後移除該頁已過期的隱藏文字；插入動作本身永不丟棄使用者選好的圖片。
        token.ThrowIfCancellationRequested();
        using (var doc = new LoadedDocument(new MemoryStream(revision.Pdf, false)))
        {
            HiddenContentPlan plan;
            var page = Page(doc.Handle, index);
            try { plan = ContentHiddenPlan(page, token); }
            finally { Native.FPDF_ClosePage(page); }
            // With nothing to remove, the revision is returned as it came, including its removed
            // count of zero.
            if (plan.Objects.Length == 0) return revision;
            var before = ContentInventory(doc.Handle, revision.Fingerprint, index, token);
            var beforeImages = ContentImages(doc.Handle, revision.Fingerprint, index, token);
            // Worked reindexing example for oldVisible: with removed indices {2, 5}, a text object
            // at index 7 is expected at 7 − 2 = 5.
            var removed = plan.Objects.ToHashSet();
            // These are the text objects expected to survive, in their original order and at their
            // indices after removal, for the comparison after saving.
            var oldVisible = before.Text.Where(t => !removed.Contains(t.Object)).Select(t => (t.Object - plan.Objects.Count(o => o < t.Object), t.Text)).ToArray();
            byte[] edited;
            page = Page(doc.Handle, index);
            try
            {
                // Removing from the highest index down keeps the lower stored indices valid while
                // earlier objects shift.
                foreach (var i in plan.Objects.Reverse())
                {
                    token.ThrowIfCancellationRequested();
                    var obj = Native.FPDFPage_GetObject(page, i);
                    if (obj == IntPtr.Zero || Native.FPDFPage_RemoveObject(page, obj) == 0) throw new InvalidDataException("無法移除過期的隱藏文字，未交付副本。");
                    // After RemoveObject the page no longer owns the object, so it is destroyed
                    // here.
                    Native.FPDFPageObj_Destroy(obj);
                }
                if (Native.FPDFPage_GenerateContent(page) == 0) throw new InvalidDataException("無法保存更新後的文字層。");
                using var output = new MemoryStream(); SaveCopy(doc.Handle, output, token); edited = output.ToArray();
            }
            finally { Native.FPDF_ClosePage(page); }
            var editedFingerprint = Recovery.Hash(edited);
            using var saved = new LoadedDocument(new MemoryStream(edited, false));
            var savedPage = Page(saved.Handle, index);
            // The rescan must find zero hidden text on the saved page, or no copy is returned.
            try { if (ContentHiddenPlan(savedPage, token).TextCount != 0) throw new InvalidDataException("過期隱藏文字仍存在，未交付副本。"); }
            finally { Native.FPDF_ClosePage(savedPage); }
            var after = ContentInventory(saved.Handle, editedFingerprint, index, token);
            var afterImages = ContentImages(saved.Handle, editedFingerprint, index, token);
            // Removed top-level text objects were counted in Text, not in OtherObjects. So
            // OtherObjects drops only by the removed forms. For example, removing 2 text objects
            // and 1 form lowers it by 1.
            var removedVisibleText = before.Text.Count(t => removed.Contains(t.Object));
            if (before.Pages != after.Pages || after.OtherObjects != before.OtherObjects - plan.Objects.Length + removedVisibleText || !oldVisible.SequenceEqual(after.Text.Select(t => (t.Object, t.Text))) || afterImages.Images.Length != beforeImages.Images.Length) throw new InvalidDataException("移除隱藏文字後，可見內容無法核對。");
            foreach (var image in beforeImages.Images)
            {
                // Each earlier image must have exactly one identical match afterward, with the
                // same transform. SingleOrDefault throws when more than one image matches.
                var match = afterImages.Images.SingleOrDefault(t => t.Page == image.Page && t.OccurrenceFingerprint == image.OccurrenceFingerprint && t.ContentFingerprint == image.ContentFingerprint && t.ColorspaceKind == image.ColorspaceKind && t.RawBitsPerComponent == image.RawBitsPerComponent && t.PixelWidth == image.PixelWidth && t.PixelHeight == image.PixelHeight);
                if (match is null || match.Transform != image.Transform || match.PixelWidth != image.PixelWidth || match.PixelHeight != image.PixelHeight) throw new InvalidDataException("移除隱藏文字後，圖片位置或尺寸變更。");
            }
            token.ThrowIfCancellationRequested();
            // The count reported is the number of hidden text objects found, including nested
            // ones, not the number of page objects removed.
            return revision with { Pdf = edited, Fingerprint = editedFingerprint, RemovedHiddenTextObjects = plan.TextCount };
        }
    }

    /// <summary>
    /// This throws on empty data or data over 64 MB. The returned clone isolates later work from
    /// changes the caller makes to its array.
    /// </summary>
    static byte[] ContentSource(byte[] data, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (data.Length > 64L * 1024 * 1024 || data.Length == 0) throw new InvalidDataException("內容編輯目前支援64 MB以內的PDF。");
        return (byte[])data.Clone();
    }
    static void ContentPermissions(nint doc)
    {
        // An encrypted file (security handler revision of 0 or more), any signature, or a cleared
        // modify-contents permission bit (0x8 in the PDF standard) blocks editing.
        if (Native.FPDF_GetSecurityHandlerRevision(doc) >= 0 || Native.FPDF_GetSignatureCount(doc) != 0 || ((nint)Native.FPDF_GetDocPermissions(doc).Value & 0x8) == 0) throw new InvalidDataException("請使用有修改權限且未簽署的PDF副本進行內容編輯。");
    }
    /// <summary>
    /// Rebuilds each text object's string from the text page's characters, keyed by the owning
    /// object handle.
    /// </summary>
    static Dictionary<nint, string> ContentObjectTexts(nint textPage, CancellationToken token)
    {
        var count = Native.FPDFText_CountChars(textPage);
        if (count < 0 || count > 500_000) throw new InvalidDataException("單頁文字量異常。");
        var values = new Dictionary<nint, StringBuilder>();
        for (var i = 0; i < count; i++)
        {
            token.ThrowIfCancellationRequested();
            // A negative result is not skipped here; it fails the validation two lines below.
            var generated = Native.FPDFText_IsGenerated(textPage, i);
            if (generated == 1) continue; // 略過PDFium合成的字元
            var obj = Native.FPDFText_GetTextObject(textPage, i);
            var code = Native.FPDFText_GetUnicode(textPage, i);
            if (generated < 0 || obj == IntPtr.Zero || code == 0 || code > 0x10FFFF) throw new InvalidDataException("PDF文字來源或字元無法核對。");
            if (!values.TryGetValue(obj, out var value)) values.Add(obj, value = new());
            // BMP code units are appended directly. A surrogate pair therefore arrives as two
            // separate chars and is only checked for pairing afterward.
            if (code <= 0xFFFF) value.Append((char)code); else value.Append(char.ConvertFromUtf32((int)code));
            // Any single object over 65536 UTF-16 units aborts the scan.
            if (value.Length > 65536) throw new InvalidDataException("PDF文字物件過大。");
        }
        var result = new Dictionary<nint, string>();
        // With throwOnInvalidBytes set, GetBytes throws on any unpaired surrogate in the built
        // text.
        var encoding = new UnicodeEncoding(false, false, true);
        foreach (var pair in values)
        {
            var text = pair.Value.ToString();
            // 以嚴格編碼確認文字中沒有落單的代理字元。
            encoding.GetBytes(text); result.Add(pair.Key, text);
        }
        return result;
    }
    /// <summary>
    /// Returns true when every colour the render mode paints with has alpha 0. A failed colour read
    /// counts as not transparent.
    /// </summary>
    static bool ContentTransparentText(nint obj, int mode)
    {
        var visible = Native.FPDFPageObj_GetFillColor(obj, out _, out _, out _, out var fillAlpha) != 0 && fillAlpha == 0;
        var stroke = Native.FPDFPageObj_GetStrokeColor(obj, out _, out _, out _, out var strokeAlpha) != 0 && strokeAlpha == 0;
        // Modes 0/4 use fill, 1/5 use stroke and 2/6 use both; any other mode yields false here.
        return mode == 0 || mode == 4 ? visible : mode == 1 || mode == 5 ? stroke : mode == 2 || mode == 6 ? visible && stroke : false;
    }

    /// <summary>
    /// Lists every top-level object on one page. Text objects become targets with their string,
    /// bounds and editability flags; all other objects are only counted.
    /// </summary>
    static PdfContentTextInventory ContentInventory(nint doc, string fingerprint, int selectedPage, CancellationToken token)
    {
        var count = Native.FPDF_GetPageCount(doc);
        if (selectedPage < 0 || selectedPage >= count) throw new InvalidDataException("內容編輯頁碼無效。");
        var page = Page(doc, selectedPage);
        try
        {
            var textPage = Native.FPDFText_LoadPage(page);
            if (textPage == IntPtr.Zero) throw new InvalidDataException("無法讀取PDF文字。");
            try
            {
                var objects = Native.FPDFPage_CountObjects(page);
                if (objects < 0 || objects > 20_000) throw new InvalidDataException("PDF頁面物件過多或無效。");
                var texts = new List<PdfContentTextTarget>(); var unsupported = 0;
                var locations = new List<PdfContentTextLocation>();
                var lines = ContentObjectTexts(textPage, token);
                for (var i = 0; i < objects; i++)
                {
                    token.ThrowIfCancellationRequested();
                    var obj = Native.FPDFPage_GetObject(page, i);
                    if (obj == IntPtr.Zero) throw new InvalidDataException("PDF頁面物件無效。");
                    // Non-text objects only raise the count that becomes the inventory's
                    // other-objects total, which the edit checks compare.
                    if (Native.FPDFPageObj_GetType(obj) != 1) { unsupported++; continue; }
                    // A text object with no characters on the text page still becomes a target,
                    // with an empty string.
                    texts.Add(new(fingerprint, selectedPage, i, lines.GetValueOrDefault(obj, "")));
                    // 先取原始文字框，再以四角換算後的顯示座標包絡作為文字範圍。
                    Box bounds = null; string reason = null;
                    // Bounds are used only when PDFium returns four finite values with positive
                    // width and height; otherwise they stay null and the object is marked
                    // off-page.
                    if (Native.FPDFPageObj_GetBounds(obj, out var raw0, out var raw1, out var raw2, out var raw3) != 0 && new[] { raw0, raw1, raw2, raw3 }.All(float.IsFinite) && raw2 > raw0 && raw3 > raw1)
                    {
                        var display = new[] { ContentImageDisplayPoint(page, raw0, raw1), ContentImageDisplayPoint(page, raw0, raw3), ContentImageDisplayPoint(page, raw2, raw1), ContentImageDisplayPoint(page, raw2, raw3) };
                        var minX = display.Min(p => p.X); var minY = display.Min(p => p.Y);
                        bounds = new(minX, minY, display.Max(p => p.X) - minX, display.Max(p => p.Y) - minY);
                    }
                    // Each later failing rule overwrites the reason, so the clip reason wins over
                    // inactive, which wins over render mode, which wins over off-page.
                    if (bounds is null || !bounds.Valid) reason = "文字超出可見頁面或無法定位。";
                    var mode = Native.FPDFTextObj_GetTextRenderMode(obj);
                    // Modes 3 and above cover invisible and clipping modes, and all of them are
                    // refused.
                    if (mode < 0 || (int)mode >= 3 || ContentTransparentText(obj, (int)mode)) reason = "隱藏或裁切文字尚不能直接編輯。";
                    if (Native.FPDFPageObj_GetIsActive(obj, out var active) == 0 || active == 0) reason = "文字不是啟用中的內容。";
                    // A clip path with a count other than -1 or 0 makes the text uneditable.
                    var clip = Native.FPDFPageObj_GetClipPath(obj); if (clip != IntPtr.Zero) { var paths = Native.FPDFClipPath_CountPaths(clip); if (paths is not (-1 or 0)) reason = "文字有裁切範圍，尚不能修改。"; }
                    locations.Add(new(i, bounds, reason));
                    // The same rules flag the target itself, so a selection sent back is refused as a whole.
                    texts[^1] = texts[^1] with { OffPage = bounds is null || !bounds.Valid, Hidden = active == 0,
                        Invisible = mode < 0 || (int)mode >= 3 || ContentTransparentText(obj, (int)mode),
                        Uncertain = clip != IntPtr.Zero && Native.FPDFClipPath_CountPaths(clip) is not (-1 or 0) };
                }
                // The first value is the document's page count, which the edit checks compare
                // before and after.
                return new(count, texts.ToArray(), unsupported) { Locations = locations.ToArray() };
            }
            finally { Native.FPDFText_ClosePage(textPage); }
        }
        finally { Native.FPDF_ClosePage(page); }
    }
    public static PdfContentTextInventory InspectContentText(byte[] pdf, int page, CancellationToken token = default)
    {
        // The fingerprint is the hash of the cloned bytes, the value that a later image insertion
        // compares against.
        var source = ContentSource(pdf, token); var fingerprint = Recovery.Hash(source);
        lock (Gate) { token.ThrowIfCancellationRequested(); using var doc = new LoadedDocument(new MemoryStream(source, false)); ContentPermissions(doc.Handle); return ContentInventory(doc.Handle, fingerprint, page, token); }
    }
    /// <summary>
    /// Wraps the single target in a one-element collection and forwards to the overload that takes
    /// several targets.
    /// </summary>
    public static PdfContentTextRevision ReplaceContentText(byte[] pdf, PdfContentTextTarget target, string replacement, CancellationToken token = default, byte[] replacementFont = null) => ReplaceContentText(pdf, [target], replacement, token, replacementFont);
}
