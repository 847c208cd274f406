/*
 * Returns a PDF's page count plus the first page's width and height, tagged "pdf"; a document with
 * no pages fails because Page rejects index 0.
 */
using JalriZa.Core;

namespace JalriZa.Engine;

public static partial class Pdfium
{
    public static DocumentInfo Info(string path)
    {
        lock (Gate)
        {
            using var doc = Open(path);
            var page = Page(doc, 0);
            try { return new DocumentInfo(Native.FPDF_GetPageCount(doc), Native.FPDF_GetPageWidthF(page), Native.FPDF_GetPageHeightF(page), "pdf"); }
            finally { Native.FPDF_ClosePage(page); }
        }
    }
}
