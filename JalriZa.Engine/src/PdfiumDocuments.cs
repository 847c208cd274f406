/*
 * Assembles new PDFs by importing selected zero-based pages from one or more source files into a
 * fresh PDFium document and saving it non-incrementally through a managed write callback, and
 * writes a re-saved copy of a source after rendering each requested page. All native work runs
 * under the shared Gate lock. When optional-content layers are present, the saved copy passes
 * through a bounded temporary stream and the layer helper finishes the output; otherwise bytes go
 * straight to the caller's stream. Cancellation is checked before each source file or page.
 */
using System.Runtime.InteropServices;

namespace JalriZa.Engine;

public static partial class Pdfium
{
    public static void CopyPages(
        IEnumerable<(string path, int[] pages)> inputs, Stream output, CancellationToken token)
    {
        // The inputs are materialised once, so validation, layer preparation and copying all see
        // the same sequence even if it is lazily produced.
        var selections = inputs.ToArray();
        token.ThrowIfCancellationRequested();
        if (selections.Length == 0 || selections.Any(s => s.pages.Length == 0 || s.pages.Any(p => p < 0)))
            throw new InvalidDataException("請選擇有效的 PDF 頁面。");
        // Layer state is prepared from every input path and disposed once the copy returns or
        // throws.
        using var layers = PdfOptionalContentCopy.Prepare(selections.Select(s => s.path), token);
        CopyPages(selections, output, token, layers);
    }

    internal static void CopyPages(
        (string path, int[] pages)[] selections, Stream output,
        CancellationToken token, PdfOptionalContentCopy layers)
    {
        token.ThrowIfCancellationRequested();
        // Validation is repeated so this overload rejects an empty selection list, an empty page
        // array or a negative index on its own.
        if (selections.Length == 0 || selections.Any(s => s.pages.Length == 0 || s.pages.Any(p => p < 0)))
            throw new InvalidDataException("請選擇有效的 PDF 頁面。");
        lock (Gate)
        {
            var destination = Native.FPDF_CreateNewDocument();
            if (destination == IntPtr.Zero) throw new IOException("無法建立 PDF。");
            try
            {
                foreach (var (path, pages) in selections)
                {
                    token.ThrowIfCancellationRequested();
                    // When the layer helper has a prepared replacement for this path, that input
                    // is loaded instead of the file on disk.
                    var replacement = layers.PreparedInput(path);
                    using var source = replacement is null ? Open(path) : new LoadedDocument(replacement);
                    // Only the upper bound is checked here because negative indices were rejected
                    // above.
                    if (pages.Any(i => i >= Native.FPDF_GetPageCount(source)))
                        throw new InvalidDataException("PDF 頁碼超過來源範圍。");
                    // Zero-based indices become PDFium's one-based comma list, e.g. [0, 2, 5]
                    // becomes "1,3,6".
                    var spec = string.Join(',', pages.Select(i => i + 1));
                    // The destination index is the current page count, so each accepted selection is appended
                    // immediately after the previous one, preserving source order.
                    if (Native.FPDF_ImportPages(destination, source, spec,
                        Native.FPDF_GetPageCount(destination)) == 0) throw new InvalidDataException("PDF 頁面匯入失敗。");
                }
                // With layers, the copy goes through a bounded temporary stream first.
                // Without layers, it is written directly to the caller's sink.
                if (layers.HasLayers)
                {
                    using var temporary = new PdfOptionalContentCopy.BoundedStream();
                    SaveCopy(destination, temporary, token);
                    layers.Complete(temporary, output);
                }
                else SaveCopy(destination, output, token);
            }
            finally { Native.FPDF_CloseDocument(destination); }
        }
    }

    /// <summary>
    /// The callback delegate type depends on the OS, and every block PDFium writes goes to
    /// WriteOutput with the token, the target stream and a shared failure slot.
    /// </summary>
    private static void SaveCopy(IntPtr document, Stream output, CancellationToken token)
    {
        Exception? failure = null;
        var pinned = OperatingSystem.IsWindows()
            ? (Delegate)new WriteWindows((_, data, count) =>
                WriteOutput(data, count, token, output, ref failure))
            : new WriteUnix((_, data, count) => WriteOutput(data, count, token, output, ref failure));
        // PDFium's write interface requires version 1.
        var stream = new FileWrite
        {
            Version = 1,
            WriteBlock = Marshal.GetFunctionPointerForDelegate(pinned)
        };
        // Flag 2 is PDFium's FPDF_NO_INCREMENTAL, so a full file is written rather than an
        // incremental update.
        var ok = Native.FPDF_SaveAsCopy(document, ref stream, 2);
        // The native side holds only a function pointer, so the delegate must stay reachable until
        // the save returns or the collector could reclaim it mid-write.
        GC.KeepAlive(pinned);
        // failure is passed by reference into each callback invocation, so an exception stored
        // there by WriteOutput is rethrown ahead of the generic save error.
        if (failure is not null) throw failure;
        if (ok == 0) throw new IOException("PDF 儲存失敗。");
    }

    /// <summary>
    /// Renders each listed page into a throwaway 1×1 bitmap and then saves the whole document to a
    /// new file; the pixels are discarded, so only the effect of rendering on the document matters.
    /// </summary>
    internal static void GenerateAnnotationAppearances(
        string source, string destination, int[] pages, CancellationToken token, bool forms = false)
    {
        lock (Gate)
        {
            using var document = Open(source);
            // Four pinned bytes back one BGRA pixel, matching format 4 and stride 4 below.
            var pin = GCHandle.Alloc(new byte[4], GCHandleType.Pinned);
            try
            {
                var bitmap = Native.FPDFBitmap_CreateEx(1, 1, 4, pin.AddrOfPinnedObject(), 4);
                if (bitmap == IntPtr.Zero) throw new IOException("無法準備批註外觀。");
                try
                {
                    foreach (var index in pages)
                    {
                        token.ThrowIfCancellationRequested();
                        var page = Page(document, index);
                        try
                        {
                            // Render flag 1 is FPDF_ANNOT, so annotations are drawn.
                            if (forms) RenderWithForm(document, page, index, bitmap, 0, 0, 1, 1);
                            else Native.FPDF_RenderPageBitmap(
                                bitmap, page, 0, 0, 1, 1, 0, 1);
                        }
                        finally { Native.FPDF_ClosePage(page); }
                    }
                }
                finally { Native.FPDFBitmap_Destroy(bitmap); }
                // CreateNew fails if the destination already exists; the save runs only after
                // every page has rendered and the bitmap is destroyed.
                using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                SaveCopy(document, output, token);
                // Flush(true) also asks the OS to write buffered data to disk before returning.
                output.Flush(true);
            }
            finally { pin.Free(); }
        }
    }
}
