using System.Runtime.InteropServices;

namespace JalriZa.Engine;

public static partial class Pdfium
{
    // One process-wide gate.
    // Document handles are disposed via LoadedDocument resource handles.
    // Page handles are closed before the enclosing document in one locked scope.
    private static readonly object Gate = new();

    /// <summary>
    /// Runs once per process, before any native call from this class.
    /// </summary>
    static Pdfium()
    {
        // Only the "pdfium" import is redirected, and only when JALRIZA_PDFIUM holds a
        // non-empty path. Returning IntPtr.Zero falls back to the default library search.
        NativeLibrary.SetDllImportResolver(typeof(Pdfium).Assembly,
            (name, assembly, path) => name != "pdfium" ? IntPtr.Zero
                : Environment.GetEnvironmentVariable("JALRIZA_PDFIUM") is {Length: > 0} explicitPath
                    ? NativeLibrary.Load(explicitPath) : IntPtr.Zero);
        Native.FPDF_InitLibrary();
    }

    // The native document retains the caller's source stream until disposal. The nullable
    // password overload therefore returns a resource handle instead of freeing memory that
    // PDFium may still read.
    private static LoadedDocument Open(string path) => new(path);

    /// <summary>
    /// Checks the index against the document's page count before loading, so callers get
    /// ArgumentOutOfRangeException rather than a null page. The caller must close the returned
    /// page.
    /// </summary>
    private static IntPtr Page(IntPtr doc, int index)
    {
        if (index < 0 || index >= Native.FPDF_GetPageCount(doc)) throw new ArgumentOutOfRangeException(nameof(index));
        var page = Native.FPDF_LoadPage(doc, index);
        if (page == IntPtr.Zero) throw new InvalidDataException("PDF 頁面損毀。");
        return page;
    }

    internal static int SecurityRevision(string path, string password)
    {
        lock (Gate)
        {
            using var document = new LoadedDocument(path, password);
            return Native.FPDF_GetSecurityHandlerRevision(document);
        }
    }
}
