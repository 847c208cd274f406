using JalriZa.Core;
using PdfSharp.Drawing; using PdfSharp.Drawing.Layout; using PdfSharp.Fonts; using PdfSharp.Pdf; using PdfSharp.Pdf.Content; using PdfSharp.Pdf.Content.Objects; using PdfSharp.Pdf.IO;
using System.Collections.Concurrent; using System.Runtime.InteropServices; using System.Runtime.Versioning; using System.Text;
namespace JalriZa.Engine;
public static partial class Pdfium
{
    private sealed partial class FormEnvironment : IDisposable
    {
        public FormEnvironment(nint document, nint page, int index)
        {
            this.page = page;
            // The callback returns the page handle only when both the document and the page index
            // match, and zero otherwise, so the form environment can reach just this one page.
            find = (_, doc, number) => doc == document && index == number ? page : nint.Zero;
            current = (_, doc) => doc == document ? page : nint.Zero;
            var c = new FormCallbacks { Version = 1, GetPage = Marshal.GetFunctionPointerForDelegate(find), CurrentPage = Marshal.GetFunctionPointerForDelegate(current) };
            // The callback struct is copied into unmanaged memory that must outlive the
            // environment; it is freed in Dispose, or on the next line if initialisation fails.
            storage = Marshal.AllocHGlobal(Marshal.SizeOf<FormCallbacks>()); Marshal.StructureToPtr(c, storage, false);
            Handle = Native.FPDFDOC_InitFormFillEnvironment(document, storage);
            // Dispose never runs when the constructor throws, so the unmanaged struct is freed
            // here before throwing.
            if (Handle == nint.Zero) { Marshal.FreeHGlobal(storage); throw new InvalidDataException("無法開啟表單欄位。"); }
            Native.FORM_OnAfterLoadPage(page, Handle);
        }
        public void Dispose()
        {
            // The page is closed before the environment exits, and the memory is freed afterwards;
            // KeepAlive keeps both delegates reachable until native teardown ends, because native
            // code holds only raw function pointers to them.
            Native.FORM_OnBeforeClosePage(page, Handle); Native.FPDFDOC_ExitFormFillEnvironment(Handle); Marshal.FreeHGlobal(storage); GC.KeepAlive(find); GC.KeepAlive(current);
        }
    }

    private sealed class OfficePreviewOutput : MemoryStream
    {
        public override void Write(byte[] buffer, int offset, int count)
        {
            // Current Length plus count is checked against 16777216 bytes, so an oversized write
            // throws before any of it is stored.
            if (Length + count > 16777216) throw OfficePreviewComposition.Invalid();
            base.Write(buffer, offset, count);
        }
    }

    private sealed record OfficeMarkedObject(nint Object, int? Block, int Active);
    private readonly record struct TablePoint(double X, double Y);
    private readonly record struct TableRect(double L, double B, double R, double T)
    {
        /// <summary>
        /// Intersecting disjoint rectangles yields this, e.g. (0,0,1,1) with (2,0,3,1) gives L=2,
        /// R=1.
        /// </summary>
        public bool Empty => R <= L || T <= B;
        public TableRect Intersect(TableRect b) => new(Math.Max(L, b.L), Math.Max(B, b.B), Math.Min(R, b.R), Math.Min(T, b.T));
    }

    private readonly record struct TableMatrix(double A, double B, double C, double D, double E, double F)
    {
        public static TableMatrix Identity => new(1, 0, 0, 1, 0, 0);
        public TablePoint Apply(TablePoint p) => new(A * p.X + C * p.Y + E, B * p.X + D * p.Y + F);
        /// <summary>
        /// Composition order: Child(m).Apply(p) equals Apply(m.Apply(p)), so m is applied first and
        /// this matrix second.
        /// </summary>
        public TableMatrix Child(TableMatrix m) => new(A * m.A + C * m.B, B * m.A + D * m.B, A * m.C + C * m.D, B * m.C + D * m.D, A * m.E + C * m.F + E, B * m.E + D * m.F + F);
    }

    private sealed record MarkupChar(int Index, uint Scalar, double X, double Y, double[] Rect);

    private sealed class MarkupObject(TextMatrix original, TextMatrix effective, double tolerance)
    {
        public TextMatrix Original = original; public TextMatrix Effective = effective;
        public double Tolerance = tolerance; public readonly List<MarkupChar> Characters = [];
        public bool Valid = true;
    }
}
