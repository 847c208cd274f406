/*
 * Edits PDF content and form widgets through two libraries: PDFium moves or replaces images,
 * renders pages and reads field data, while PdfSharp rewrites form and annotation dictionaries.
 * Image edits run under Gate on a byte copy whose hash must equal the target's fingerprint. They
 * then reload the saved output and compare pages, object counts, text and every image transform
 * before a revision is returned. The form helpers write each result with CreateNew and flush it to
 * disk. Those that update the staged file write beside it first and move the result over it only
 * after their checks pass. FinalizeFilledAppearances clears NeedAppearances only when every widget
 * passes its checks, and hands unedited non-button widgets to RefreshUneditedAppearances.
 */
using System.Runtime.InteropServices;
using JalriZa.Core;

namespace JalriZa.Engine;

public static partial class Pdfium
{
    /// <summary>
    /// Moves the target image when bounds is given, otherwise replaces its pixels in place, and
    /// returns a revision only after the saved bytes reload with everything except the target's
    /// transform or pixel size unchanged.
    /// </summary>
    private static PdfContentImageRevision EditContentImage(
        byte[] pdf,
        PdfContentImageTarget target,
        Box? bounds,
        Raster? pixels,
        CancellationToken token)
    {
        // The fingerprint is taken from the same bytes that are loaded below, so a target selected
        // against an older copy of the file is rejected before any native work starts.
        byte[] source = ContentSource(pdf, token);
        string fingerprint = Recovery.Hash(source);
        if (target is null || target.Fingerprint != fingerprint)
            throw new InvalidDataException("原件已變更，請重新選取圖片。");
        // All PDFium calls for this edit happen inside Gate, including loading, saving and the
        // verification reload.
        lock (Gate)
        {
            token.ThrowIfCancellationRequested();
            // The stream is read-only over the fingerprinted bytes, so the edit works on PDFium's
            // in-memory copy and the source array is never written.
            using var document = new LoadedDocument(new MemoryStream(source, false));
            ContentPermissions((nint)document);
            // The page is listed again, and the object at the target's index must compare equal to
            // the target; a null lookup also fails this check, so a shifted or altered page is
            // refused.
            var original = ContentImages((nint)document, fingerprint, target.Page, token);
            var selected = original.Images.SingleOrDefault(
                x => x.Object == target.Object);
            if (selected != target)
                throw new InvalidDataException("所選圖片與原件不符，未猜測套用。");
            // The guard matches the operation: with no pixels the image's move restriction
            // applies, with pixels its replace restriction applies.
            string? issue = pixels is null ? selected.MoveIssue
                : selected.ReplaceIssue;
            if (issue is not null)
                throw new InvalidDataException(issue);
            // An edit that leaves the bounds equal to the current ones is refused as a no-op.
            if (bounds == selected.Bounds)
                throw new InvalidDataException("圖片位置與尺寸未變更。");
            // Text is captured before any change so it can be compared with the edited copy
            // afterwards.
            var originalText = ContentInventory(
                (nint)document, fingerprint, target.Page, token);
            nint page = Page((nint)document, target.Page);
            TextMatrix matrix;
            byte[] edited;
            // These handles start at zero so the finally block can tell which native objects were
            // created and still need releasing.
            nint imageObject = IntPtr.Zero, bitmap = IntPtr.Zero;
            nint replacement = IntPtr.Zero;
            GCHandle pin = default;
            try
            {
                // The object index from the target addresses the same object on this freshly
                // loaded page, because the page was listed from this document above.
                nint existing = Native.FPDFPage_GetObject(page, target.Object);
                if (Native.FPDFPageObj_GetMatrix(existing, out matrix) == 0)
                {
                    throw new InvalidDataException("圖片位置無法讀取。");
                }
                // A move only rewrites the existing object's matrix, turning the old and new
                // bounds into a new transform; the image data stays untouched.
                if (bounds is not null)
                {
                    matrix = ReframeContentImage(page, matrix,
                        selected.Bounds, bounds);
                    if (Native.FPDFPageObj_SetMatrix(
                            existing, ref matrix) == 0)
                    {
                        throw new InvalidDataException("無法調整圖片位置。");
                    }
                }
                else
                {
                    // For a replacement, the pixel array is pinned because the bitmap below wraps
                    // its memory directly, with four bytes per pixel and a stride of Width * 4.
                    pin = GCHandle.Alloc(
                        pixels!.Bgra, GCHandleType.Pinned);
                    bitmap = Native.FPDFBitmap_CreateEx(
                        pixels.Width, pixels.Height, 4,
                        pin.AddrOfPinnedObject(), pixels.Width * 4);
                    // The new image object reuses the existing object's matrix, so the replacement
                    // fills the same area on the page.
                    imageObject = Native.FPDFPageObj_NewImageObj((nint)document);
                    if (bitmap == IntPtr.Zero || imageObject == IntPtr.Zero
                        || Native.FPDFImageObj_SetBitmap(
                            IntPtr.Zero, 0, imageObject, bitmap) == 0
                        || Native.FPDFPageObj_SetMatrix(
                            imageObject, ref matrix) == 0)
                    {
                        throw new InvalidDataException("無法建立替換圖片。");
                    }
                    // From here on the page owns the new object, so clearing imageObject stops the
                    // finally block from destroying it a second time.
                    replacement = imageObject;
                    imageObject = IntPtr.Zero;
                    // Inserting at the target index pushes the old object to the next slot, and
                    // removing it puts the replacement at the original index. The verification
                    // below relies on that index.
                    if (Native.FPDFPage_InsertObjectAtIndex(
                            page, replacement, (nuint)target.Object) == 0
                        || Native.FPDFPage_RemoveObject(
                            page, existing) == 0)
                    {
                        throw new InvalidDataException("無法替換選定圖片。");
                    }
                    // PDFium leaves a removed object to the caller, so it is destroyed here once
                    // it is off the page.
                    Native.FPDFPageObj_Destroy(existing);
                }
                token.ThrowIfCancellationRequested();
                // Object changes only reach the saved file after the page content stream has been
                // regenerated.
                if (Native.FPDFPage_GenerateContent(page) == 0)
                    throw new InvalidDataException("無法儲存圖片修改。");
                using var output = new MemoryStream();
                SaveCopy((nint)document, output, token);
                edited = output.ToArray();
            }
            finally
            {
                // The page is closed even when an exception occurs. The bitmap is destroyed before
                // the pin is freed because it still points into the pinned array.
                if (imageObject != IntPtr.Zero) Native.FPDFPageObj_Destroy(imageObject);
                Native.FPDF_ClosePage(page);
                if (bitmap != IntPtr.Zero) Native.FPDFBitmap_Destroy(bitmap);
                if (pin.IsAllocated) pin.Free();
            }
            // The saved bytes are reopened as a new document so the checks see what a reader of
            // the file would see, not the in-memory state.
            using var verification = new LoadedDocument(
                new MemoryStream(edited, false));
            // The new hash becomes the revision's identity, and later edits must present it as
            // their fingerprint.
            string revision = Recovery.Hash(edited);
            var images = ContentImages((nint)verification, revision,
                target.Page, token);
            var text = ContentInventory((nint)verification, revision,
                target.Page, token);
            // Page count, non-image object count, image count and the ordered sequence of text
            // objects with their strings must all survive unchanged.
            if (images.Pages != original.Pages
                || images.OtherObjects != original.OtherObjects
                || images.Images.Length != original.Images.Length
                || !originalText.Text.Select(t => (t.Object, t.Text)).SequenceEqual(
                    text.Text.Select(t => (t.Object, t.Text))))
            {
                throw new InvalidDataException(
                    "修改後的PDF內容無法核對，未交付副本。");
            }
            // Each original image must still exist at the same object index. Only the target may
            // change transform, and only a replacement may change pixel size.
            foreach (var oldTarget in original.Images)
            {
                var newTarget = images.Images.SingleOrDefault(
                    i => i.Object == oldTarget.Object);
                if (newTarget is null)
                    throw new InvalidDataException(
                        "修改後的圖片物件無法核對。");
                var actual = newTarget.Transform;
                // On the replace path, matrix still holds the value read from the existing object,
                // so the expected transform equals the old one.
                var expected = oldTarget.Object == target.Object
                    ? new TextMatrix {
                        A = matrix.A, B = matrix.B, C = matrix.C,
                        D = matrix.D, E = matrix.E, F = matrix.F }
                    : new TextMatrix {
                        A = oldTarget.Transform.A, B = oldTarget.Transform.B,
                        C = oldTarget.Transform.C, D = oldTarget.Transform.D,
                        E = oldTarget.Transform.E, F = oldTarget.Transform.F };
                // For example, replacing a 640x480 image with a 320x200 raster expects 320 by 200
                // at the target index and the old sizes everywhere else.
                uint expectedWidth = oldTarget.Object == target.Object
                    && pixels is not null
                        ? (uint)pixels.Width : oldTarget.PixelWidth;
                uint expectedHeight = oldTarget.Object == target.Object
                    && pixels is not null
                        ? (uint)pixels.Height : oldTarget.PixelHeight;
                if (!ContentImageMatrixMatches(expected, new TextMatrix {
                        A = actual.A, B = actual.B, C = actual.C,
                        D = actual.D, E = actual.E, F = actual.F })
                    || newTarget.PixelWidth != expectedWidth
                    || newTarget.PixelHeight != expectedHeight)
                {
                    throw new InvalidDataException(
                        "修改後的圖片位置或尺寸無法核對。");
                }
            }
            token.ThrowIfCancellationRequested();
            // Only the target page is reported as changed in the revision.
            return FinishImageContentEdit(
                new PdfContentImageRevision(edited, fingerprint,
                revision, new[] { target.Page }, 0),
                target.Page, token);
        }
    }

    /// <summary>
    /// Returns the path the caller should use next: source unchanged when there is no AcroForm or
    /// nothing to alias, otherwise destination holding the rewritten copy.
    /// </summary>
    private static string PrepareIdenticalFormWidgets(
        string source, string destination, CancellationToken token)
    {
        using var document = PdfSharp.Pdf.IO.PdfReader.Open(source,
            PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify);
        var catalog = (PdfSharp.Pdf.PdfDictionary)document.Internals.Catalog;
        var form = catalog.Elements.GetDictionary("/AcroForm");
        // Without an AcroForm there are no fields to reconcile, so no file is written.
        if (form is null) return source;
        // Collects widget annotations from every page. A null or non-widget entry is dropped by
        // the Subtype filter.
        PdfSharp.Pdf.PdfDictionary[] widgets = document.Pages
            .Cast<PdfSharp.Pdf.PdfPage>()
            .SelectMany(page => page.Annotations.Cast<PdfSharp.Pdf.PdfDictionary>())
            .Where(d => d?.Elements.GetName("/Subtype") == "/Widget").ToArray();
        // Both maps compare dictionaries by reference, because the same indirect object reached
        // through different paths must count as one node.
        var aliases = new Dictionary<PdfSharp.Pdf.PdfDictionary,
            PdfSharp.Pdf.PdfDictionary>(
                System.Collections.Generic.ReferenceEqualityComparer.Instance);
        var visited = new HashSet<PdfSharp.Pdf.PdfDictionary>(
            System.Collections.Generic.ReferenceEqualityComparer.Instance);
        // DecodeFormField walks the field tree from depth 0 and fills aliases with dictionaries
        // that must be replaced by another one.
        DecodeFormField(form.Elements.GetArray("/Fields"), 0, widgets,
            aliases, visited, token);
        if (aliases.Count == 0) return source;
        // The calculation-order array references field dictionaries directly, so any entry
        // pointing at an aliased dictionary is redirected to its replacement's reference.
        var fieldOrder = form.Elements.GetArray("/CO");
        if (fieldOrder != null)
        {
            for (int i = 0; i < fieldOrder.Elements.Count; i++)
            {
                var referenced = fieldOrder.Elements.GetDictionary(i);
                if (referenced is not null
                    && aliases.TryGetValue(referenced, out var replacement))
                {
                    fieldOrder.Elements[i] = replacement.Reference;
                }
            }
        }
        // CreateNew fails if destination already exists, so an earlier file is never overwritten.
        // Flush(true) forces the data to disk before the path is returned.
        using var output = new FileStream(destination, FileMode.CreateNew,
            FileAccess.Write, FileShare.None);
        document.Save(output, false);
        output.Flush(true);
        return destination;
    }

    /// <summary>
    /// Restores appearance, rectangle and appearance state of every non-widget annotation in staged
    /// from source, matching annotations by page and position.
    /// </summary>
    private static void PreserveNonWidgetAppearances(
        string source, string staged, CancellationToken token)
    {
        // A random suffix gives a fresh side file for the rewritten copy, so staged stays intact
        // until the final move.
        string retained = staged + "." + Guid.NewGuid().ToString("N") + ".preserve";
        bool createdCopy = false, changed = false;
        try
        {
            using (var original = PdfSharp.Pdf.IO.PdfReader.Open(source,
                PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import))
            using (var formOutput = PdfSharp.Pdf.IO.PdfReader.Open(staged,
                PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify))
            {
                // Matching by position is only valid when both files have the same number of
                // pages, annotations per page and subtypes at each slot; any mismatch throws
                // instead of guessing.
                if (original.PageCount != formOutput.PageCount)
                    throw new InvalidDataException("填表副本頁數不符。");
                var importer = new PdfAppearanceImporter(formOutput, token);
                for (int page = 0; page < original.PageCount; page++)
                {
                    token.ThrowIfCancellationRequested();
                    var originalAnnots = ((PdfSharp.Pdf.PdfDictionary)
                        original.Pages[page]).Elements.GetArray("/Annots");
                    var formAnnots = ((PdfSharp.Pdf.PdfDictionary)
                        formOutput.Pages[page]).Elements.GetArray("/Annots");
                    int originalCount = originalAnnots?.Elements.Count ?? 0;
                    if (originalCount != (formAnnots?.Elements.Count ?? 0))
                        throw new InvalidDataException("填表副本批註數量不符。");
                    // A page without an annotation array is accepted only when the form copy has
                    // none either, which the count check above already ensured.
                    if (originalAnnots is null) continue;
                    for (int index = 0; index < originalCount; index++)
                    {
                        var oldAnnot = originalAnnots.Elements
                            .GetDictionary(index);
                        var newAnnot = formAnnots!.Elements
                            .GetDictionary(index);
                        if (oldAnnot is null || newAnnot is null
                            || oldAnnot.Elements.GetName("/Subtype")
                                != newAnnot.Elements.GetName("/Subtype"))
                            throw new InvalidDataException("填表副本批註類型不符。");
                        // Widgets keep the form copy's values; only other annotation kinds are
                        // reverted.
                        if (oldAnnot.Elements.GetName("/Subtype") == "/Widget")
                            continue;
                        foreach (string key in new[] { "/AP", "/Rect", "/AS" })
                        {
                            // A key missing in the original is removed from the copy rather than
                            // left behind, so the pair ends with exactly the original's set of
                            // these three keys.
                            var value = oldAnnot.Elements[key];
                            if (value is null) newAnnot.Elements.Remove(key);
                            else newAnnot.Elements[key] = importer.Import(value, 0);
                        }
                        // Any non-widget annotation counts as a change even if its values were
                        // already identical, so the file is rewritten whenever one exists.
                        changed = true;
                    }
                }
                // With no non-widget annotations, nothing is written and staged stays as it is.
                if (!changed) return;
                using var output = new FileStream(retained, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None);
                createdCopy = true;
                formOutput.Save(output, false);
                output.Flush(true);
            }
            token.ThrowIfCancellationRequested();
            // The move happens after both documents are disposed, so neither still holds staged
            // open when it is replaced.
            File.Move(retained, staged, true);
        }
        finally
        {
            // After a successful move the side file no longer exists; File.Delete does not throw
            // for a missing file, so this is harmless then.
            if (createdCopy) File.Delete(retained);
        }
    }

    /// <summary>
    /// PDFium's all-page form callback asks viewers to regenerate every
    /// widget. Keep unedited fields' original appearances and clear it only
    /// after again proving every saved widget is covered by exactly its page,
    /// order, and annotation.
    /// </summary>
    private static void FinalizeFilledAppearances(
        string staged, PdfFormEdit[] edits, PdfFormField[] fields,
        CancellationToken token)
    {
        // Unique output path, which also serves as the base name for RefreshUneditedAppearances'
        // scratch files.
        string updated = staged + "." + Guid.NewGuid().ToString("N") + ".pdf";
        bool createdOutput = false;
        int expectedPages = 0;
        try
        {
            using (var document = PdfSharp.Pdf.IO.PdfReader.Open(staged,
                PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify))
            {
                var catalog = (PdfSharp.Pdf.PdfDictionary)
                    document.Internals.Catalog;
                var form = catalog.Elements.GetDictionary("/AcroForm");
                // With NeedAppearances absent or false there is nothing to clear, and no file is
                // written.
                if (form?.Elements.GetBoolean("/NeedAppearances") != true) return;
                expectedPages = document.PageCount;
                // Field and edit lists are keyed by page and annotation index. ToDictionary throws
                // if two fields claim the same position.
                var actual = fields.ToDictionary(
                    f => (f.Page, f.Annotation));
                var edited = edits.Select(e =>
                    (e.Page, e.Annotation)).ToHashSet();
                // Positions of unedited non-button widgets whose appearance will be regenerated
                // before the flag is cleared.
                var preserve = new List<(int Page, int Annotation)>();
                var walk = new FieldCoverage
                {
                    widgets = new HashSet<PdfSharp.Pdf.PdfDictionary>(
                        System.Collections.Generic.ReferenceEqualityComparer
                            .Instance)
                };
                for (int pageIndex = 0; pageIndex < document.PageCount; pageIndex++)
                {
                    var annotations = ((PdfSharp.Pdf.PdfDictionary)
                        document.Pages[pageIndex]).Elements.GetArray("/Annots");
                    if (annotations is null) continue;
                    for (int annotationIndex = 0;
                        annotationIndex < annotations.Elements.Count;
                        annotationIndex++)
                    {
                        token.ThrowIfCancellationRequested();
                        var widget = annotations.Elements
                            .GetDictionary(annotationIndex);
                        // Every early return inside this loop leaves NeedAppearances set and
                        // writes nothing.
                        if (widget?.Elements.GetName("/Subtype") != "/Widget")
                            continue;
                        // A hidden, no-view, or conditional widget can expose
                        // a geometrically equal appearance that PDFium last
                        // regenerated from its prior value but did not draw
                        // (or state-load) during rasterization. Do not encode a
                        // readback heuristic that a different rasterizer
                        // version, locale, font, or rendering flag could
                        // disprove; a visibly unsafe pre-edited field stays on
                        // the PdfSharp save path and remains NeedAppearances so
                        // a conforming form viewer regenerates it.
                        if (!actual.TryGetValue((pageIndex, annotationIndex),
                                out var field)
                            || !field.Editable
                            || (widget.Elements.GetInteger("/F") &
                                (int)(PdfSharp.Pdf.Annotations.PdfAnnotationFlags.Invisible
                                    | PdfSharp.Pdf.Annotations.PdfAnnotationFlags.Hidden
                                    | PdfSharp.Pdf.Annotations.PdfAnnotationFlags.NoZoom
                                    | PdfSharp.Pdf.Annotations.PdfAnnotationFlags.NoRotate
                                    | PdfSharp.Pdf.Annotations.PdfAnnotationFlags.NoView)) != 0
                            || widget.Elements.ContainsKey("/OC"))
                            return;
                        // A widget may be a direct field, merged kid, or
                        // intentionally shared. List membership, not graph
                        // degree, proves that its own widget was edited.
                        if (!walk.widgets.Add(widget)) return;
                        // Unedited buttons still go through the state check below. Unedited
                        // non-button widgets are collected for regeneration instead.
                        bool wasEdited = edited.Contains((pageIndex,
                            annotationIndex));
                        // Checkbox/radio PDFs frequently paint the widget's
                        // inherited non-empty Off state directly in page
                        // content without a widget /AS entry. Keep PDFium's
                        // last appearance after a one-option state edit when
                        // a multi-state button proves that the edited state
                        // and widget agree; state matching identifies which
                        // sibling widgets this option exposes.
                        if (!wasEdited && field.Button is null) {
                            preserve.Add((pageIndex, annotationIndex)); continue;
                        }
                        // For a text-like widget /N must itself be a stream. For a button, /N is a
                        // dictionary keyed by state and the current state's entry is used.
                        var appearances = widget.Elements.GetDictionary("/AP")
                            ?.Elements.GetDictionary("/N");
                        if (field.Button is not null)
                        {
                            // An empty /AS makes appearances null, which fails the stream check
                            // below.
                            string state = widget.Elements.GetName("/AS");
                            if (!ButtonStateMatchesValue(widget, state,
                                field.Button.Option)) return;
                            appearances = state.Length > 0
                                ? appearances?.Elements.GetDictionary(state)
                                : null;
                        }
                        if (appearances?.Stream is null) return;
                    }
                }
                // seen and covered are set up only after every widget on the pages passed, so
                // VisitFormField checks tree coverage against the full widget set.
                walk.seen = new HashSet<PdfSharp.Pdf.PdfDictionary>(
                    System.Collections.Generic.ReferenceEqualityComparer
                        .Instance);
                walk.covered = new HashSet<PdfSharp.Pdf.PdfDictionary>(
                    System.Collections.Generic.ReferenceEqualityComparer
                        .Instance);
                // Requires at least one widget, a successful tree walk, and that the walk covered
                // exactly as many widgets as the pages hold.
                if (walk.widgets.Count == 0
                    || !VisitFormField(form.Elements.GetArray("/Fields"), 0,
                        token, ref walk)
                    || walk.covered.Count != walk.widgets.Count) return;
                // Regeneration patches /AP of the preserved widgets in this open document before
                // it is saved.
                if (preserve.Count > 0)
                    RefreshUneditedAppearances(document, staged, updated,
                        preserve, token);
                form.Elements.SetBoolean("/NeedAppearances", false);
                using var output = new FileStream(updated, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None);
                createdOutput = true;
                document.Save(output, false);
                output.Flush(true);
            }
            token.ThrowIfCancellationRequested();
            // The saved copy must reopen with the same page count and with NeedAppearances
            // explicitly false; a missing AcroForm counts as still set.
            using (var verification = PdfSharp.Pdf.IO.PdfReader.Open(updated,
                PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import))
            {
                var updatedForm = ((PdfSharp.Pdf.PdfDictionary)
                    verification.Internals.Catalog).Elements.GetDictionary("/AcroForm");
                if (verification.PageCount != expectedPages
                    || (updatedForm?.Elements.GetBoolean("/NeedAppearances") ?? true))
                    throw new InvalidDataException(
                        "更新後的表單外觀無法完整讀回；未儲存副本。");
            }
            File.Move(updated, staged, true);
        }
        finally
        {
            // Removes the output only if it still exists on failure; after the move File.Delete
            // finds nothing and does not throw.
            if (createdOutput) File.Delete(updated);
        }
    }

    /// <summary>
    /// Decides whether a button widget's appearance state agrees with its field value, searching
    /// the widget and then its /Parent chain for the nearest /V.
    /// </summary>
    private static bool ButtonStateMatchesValue(
        PdfSharp.Pdf.PdfDictionary widget, string state, string option)
    {
        var visited = new HashSet<PdfSharp.Pdf.PdfDictionary>(
            System.Collections.Generic.ReferenceEqualityComparer.Instance);
        for (var node = widget; node is not null;
            node = node.Elements.GetDictionary("/Parent"))
        {
            // The walk stops at 64 nodes or on the first repeated node, so a looping or very deep
            // parent chain counts as a mismatch.
            if (visited.Count >= 64 || !visited.Add(node))
                return false;
            if (node.Elements.ContainsKey("/V"))
            {
                string value = node.Elements.GetName("/V");
                // Example: option "Yes" with value "/Yes" accepts state "/Yes" and rejects "/Off".
                // With value "/No", state "/Off" is accepted.
                return state == "/Off" ? value != "/" + option
                    : state.Length > 0 && state == value;
            }
        }
        // Without any /V in the chain the field is unset, so only the off state agrees.
        return state == "/Off";
    }

    /// <summary>
    /// PdfSharp's save rebuilds every form widget from mutable value/DA/Q/
    /// border fields. Scratch-save the already validated transform and let
    /// PDFium regenerate only the untouched widgets it understands; PdfSharp
    /// then copies the enclosing holders into the final appearance-preserving
    /// save. The separate scratch path is never exposed to callers.
    /// </summary>
    private static void RefreshUneditedAppearances(
        PdfSharp.Pdf.PdfDocument original, string staged, string scratch,
        List<(int Page, int Annotation)> targets, CancellationToken token)
    {
        // Both scratch names derive from the caller's unique path, so they cannot collide with
        // other runs' files.
        string source = scratch + ".refresh-source",
            appearances = scratch + ".refresh-appearances";
        bool createdSource = false;
        try
        {
            using (var formOutput = PdfSharp.Pdf.IO.PdfReader.Open(staged,
                PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify))
            {
                // Staged is reopened separately so stripping /AP does not touch the document the
                // caller is about to save. Indices are valid because that document was read from
                // the same file and its loop found a widget at each position.
                foreach (var (pageIndex, annotationIndex) in targets)
                {
                    token.ThrowIfCancellationRequested();
                    var page = (PdfSharp.Pdf.PdfDictionary)
                        formOutput.Pages[pageIndex];
                    var annots = page.Elements.GetArray("/Annots")!;
                    var widget = annots.Elements.GetDictionary(annotationIndex)!;
                    // NeedAppearances is PDFium's widget-regeneration cue. Do
                    // not also copy a previously empty, stale, or form-JS
                    // widget dictionary into the AcroForm holder; otherwise a
                    // later viewer or rendering path can paint an older value.
                    widget.Elements.Remove("/AP");
                }
                using var output = new FileStream(source, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None);
                createdSource = true;
                formOutput.Save(output, false);
                output.Flush(true);
            }
            // Appearances are generated only for pages that hold a target, each page once.
            GenerateAnnotationAppearances(source, appearances,
                targets.Select(t => t.Page).Distinct().ToArray(),
                token, true);
            // This document is only imported from; its widgets must still line up page for page
            // with the caller's document.
            using var refreshed = PdfSharp.Pdf.IO.PdfReader.Open(appearances,
                PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
            if (refreshed.PageCount != original.PageCount)
                throw new InvalidDataException("表單外觀頁數不符。");
            // The importer copies streams into original, since objects cannot be shared between
            // two PdfSharp documents.
            var importer = new PdfAppearanceImporter(original, token);
            foreach (var (pageIndex, annotationIndex) in targets)
            {
                token.ThrowIfCancellationRequested();
                var oldWidget = ((PdfSharp.Pdf.PdfDictionary)
                    original.Pages[pageIndex]).Elements.GetArray("/Annots")
                    .Elements.GetDictionary(annotationIndex)!;
                var refreshedWidget = ((PdfSharp.Pdf.PdfDictionary)
                    refreshed.Pages[pageIndex]).Elements.GetArray("/Annots")
                    ?.Elements.GetDictionary(annotationIndex);
                var apStream = refreshedWidget?.Elements.GetDictionary("/AP")
                    ?.Elements.GetDictionary("/N");
                // Each target must come back as a widget with an /N stream. The preserve list
                // holds only non-button fields, so a single stream is the expected form.
                if (refreshedWidget?.Elements.GetName("/Subtype") != "/Widget"
                    || apStream?.Stream is null)
                    throw new InvalidDataException(
                        "無法完整產生未修改欄位的外觀；未儲存副本。");
                // The rectangles are compared as text. A regenerated appearance whose position
                // moved is refused rather than applied.
                if (refreshedWidget.Elements["/Rect"]?.ToString()
                    != oldWidget.Elements["/Rect"]?.ToString())
                    throw new InvalidDataException(
                        "更新後欄位的外觀位置不符；未儲存副本。");
                // A fresh /AP keeps the old entries such as down or rollover appearances, and only
                // /N is replaced by the regenerated stream.
                var newAppearance = new PdfSharp.Pdf.PdfDictionary(original);
                var oldAppearance = oldWidget.Elements.GetDictionary("/AP");
                if (oldAppearance is not null)
                    foreach (var item in oldAppearance.Elements)
                        newAppearance.Elements[item.Key] = item.Value;
                newAppearance.Elements["/N"] = importer.ImportStream(apStream);
                oldWidget.Elements["/AP"] = newAppearance;
            }
        }
        finally
        {
            if (createdSource) File.Delete(source);
            // The appearances file is deleted whenever it exists, since generation may create it
            // before failing.
            if (File.Exists(appearances)) File.Delete(appearances);
        }
    }

    /// <summary>
    /// Draws a page into the bitmap. For AcroForm documents the form fields are then painted over
    /// the page content.
    /// </summary>
    private static void RenderWithForm(
        nint document, nint page, int index, nint bitmap,
        int x, int y, int width, int height)
    {
        // PDFium reports 0 for no form and 1 for AcroForm; higher values are XFA forms, which are
        // refused.
        int form = Native.FPDF_GetFormType(document);
        if (form > 1)
        {
            throw new InvalidDataException(
                "此 PDF 使用 XFA 動態表單，請先另存可顯示完整欄位的普通 PDF。");
        }
        // The form environment exists only for AcroForm documents and is disposed after drawing,
        // once FFLDraw has used it.
        using var environment = form == 1
            ? new FormEnvironment(document, page, index) : null;
        // Page content is drawn first, with rotation 0, so the form layer painted next lands on
        // top of it.
        Native.FPDF_RenderPageBitmap(bitmap, page, x, y, width, height, 0, 1);
        if (environment is not null)
            Native.FPDF_FFLDraw(environment.Handle, bitmap, page, x, y,
                width, height, 0, 1);
    }

    // Nullable UTF-16 read/sizing protocol shared by fields and choice options.
    private static unsafe string FieldString(
        nint form, nint annot, ReadFieldString read)
    {
        // The first call passes no buffer and only returns the required size in bytes, including
        // the two-byte terminator.
        nuint bytes = read(form, annot, 0, default).Value;
        // Valid sizes are even, at least 2 (an empty string is just its terminator) and at most 2
        // MiB.
        if (bytes < 2 || bytes > 2097152
            || bytes % 2 != 0)
            throw new InvalidDataException("表單文字無法讀取或超過上限。");
        // Example: "AB" needs 6 bytes, giving 3 UTF-16 units including the terminator.
        var units = new char[(int)bytes / 2];
        fixed (char* buffer = units)
        {
            // The array stays pinned by fixed while native code writes into it, and the byte count
            // written must equal the size reported before.
            nuint copied = read(form, annot, (nint)buffer, new CULong(bytes)).Value;
            if (copied != bytes || units[^1] != '\0')
                throw new InvalidDataException("表單文字長度不符。");
        }
        // The trailing NUL is dropped, so a 2-byte result yields an empty string.
        return new string(units, 0, units.Length - 1);
    }

    /// <summary>
    /// Returns the widget rectangle in raster coordinates as left, top, width and height.
    /// </summary>
    private static Box FieldBox(nint page, nint annot)
    {
        if (Native.FPDFAnnot_GetRect(annot, out var rect) == 0)
            throw new InvalidDataException("無法定位表單欄位。");
        // PDF lower-left rectangle corners map to PDFium's raster space.
        var first = Transform(page, rect.Left, rect.Top);
        // Opposite corners are transformed. Min and Abs normalise the result, because the y axis
        // flips between PDF and raster space.
        var opposite = Transform(page, rect.Right, rect.Bottom);
        return new Box(
            Math.Min(first.X, opposite.X),
            Math.Min(first.Y, opposite.Y),
            Math.Abs(first.X - opposite.X), Math.Abs(first.Y - opposite.Y));
    }
}
