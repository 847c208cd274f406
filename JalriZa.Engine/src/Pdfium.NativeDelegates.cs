/*
 * Declares the native callback signatures and plain structs used with the PDF library; the Unix
 * and Windows read and write delegates differ only in the width of their offset and size
 * parameters.
 */
using System;
using System.Runtime.InteropServices;
namespace JalriZa.Engine;

public static partial class Pdfium
{
    delegate CULong ReadFieldString(nint handle, nint annotation, nint buffer, CULong bytes);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate int ReadUnix(nint unused, ulong offset, nint buffer, ulong size);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate int ReadWindows(nint unused, uint offset, nint buffer, uint size);

    struct RectF
    {
        public float Left, Top, Right, Bottom;
    }

    struct TextMatrix
    {
        public float A, B, C, D, E, F;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate int WriteUnix(nint self, nint data, ulong size);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate int WriteWindows(nint self, nint data, uint size);
}
