/*
 * Declares the P/Invoke entry points that the enclosing Pdfium class uses to reach the native
 * pdfium library. The calls cover opening, creating and saving documents, rendering pages to
 * bitmaps, reading text, fonts, page objects, paths and clip paths, and reading and driving form
 * fields. Handles pass as nint and must be released with their matching close, destroy or exit
 * call, in reverse order of opening. Functions whose C signature uses unsigned long either take
 * CULong, which follows the platform's width, or come as paired Windows and Unix declarations of
 * one export, and the caller must pick the pair member that matches the running OS.
 */
using System.Runtime.InteropServices;

namespace JalriZa.Engine;
public static partial class Pdfium
{
    /// <summary>
    /// Nested and private, so only members of the Pdfium partial class can call these externs.
    /// </summary>
    private static class Native
    {
        /// <summary>
        /// The bare library name lets the .NET loader add the platform prefix and suffix when it
        /// probes for the native file.
        /// </summary>
        private const string D = "pdfium";
        /// <summary>FPDF_GetDocPermissions bits (PDF permission flags).</summary>
        [Flags] internal enum FPdfPermissions : uint { ExtractText = 0x10 }
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern nint FPDF_CreateNewDocument();
        /// <summary>
        /// The range string is marshaled as null-terminated UTF-8, and index is the position in the
        /// destination document where imported pages are inserted.
        /// </summary>
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int FPDF_ImportPages(nint destination, nint source, [MarshalAs(UnmanagedType.LPUTF8Str)] string range, int index);
        /// <summary>
        /// The writer is passed by ref, so native code receives a pointer to the caller's struct
        /// only for the duration of this call.
        /// </summary>
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int FPDF_SaveAsCopy(nint document, ref FileWrite writer, uint flags);
        /// <summary>
        /// pdfium requires this initialisation before any other call in this class.
        /// </summary>
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern void FPDF_InitLibrary();
        /// <summary>
        /// The password is marshaled as UTF-8 and may be null; the access structure must stay valid
        /// until FPDF_CloseDocument, because pdfium reads from it lazily.
        /// </summary>
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern nint FPDF_LoadCustomDocument(nint access, [MarshalAs(UnmanagedType.LPUTF8Str)] string? password);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern void FPDF_CloseDocument(nint doc);
        /// <summary>
        /// C unsigned long is 32 bits on Windows and 64 bits on 64-bit Unix, hence two declarations
        /// of one export; calling with a null buffer returns the required byte count for a second
        /// call.
        /// </summary>
        [DllImport(D, EntryPoint = "FPDFText_GetFontInfo", CallingConvention = CallingConvention.Cdecl)] internal static extern uint FPDFText_GetFontInfoWindows(nint text, int index, [Out] byte[]? buffer, uint length, out int flags);
        [DllImport(D, EntryPoint = "FPDFText_GetFontInfo", CallingConvention = CallingConvention.Cdecl)] internal static extern ulong FPDFText_GetFontInfoUnix(nint text, int index, [Out] byte[]? buffer, ulong length, out int flags);
        /// <summary>
        /// The tag is marshaled as an ANSI string, while the buffer receives UTF-16 and the return
        /// value counts bytes including the terminator; a five-character value returns 12, which
        /// fills 6 ushorts.
        /// </summary>
        [DllImport(D, EntryPoint = "FPDF_GetMetaText", CallingConvention = CallingConvention.Cdecl)] internal static extern uint FPDF_GetMetaTextWindows(nint doc, [MarshalAs(UnmanagedType.LPStr)] string tag, [Out] ushort[]? buffer, uint length);
        [DllImport(D, EntryPoint = "FPDF_GetMetaText", CallingConvention = CallingConvention.Cdecl)] internal static extern ulong FPDF_GetMetaTextUnix(nint doc, [MarshalAs(UnmanagedType.LPStr)] string tag, [Out] ushort[]? buffer, ulong length);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int FPDF_GetPageCount(nint doc);
        /// <summary>
        /// Page indexes are zero-based, and a returned zero handle means the page could not be
        /// loaded.
        /// </summary>
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern nint FPDF_LoadPage(nint doc, int index);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern void FPDF_ClosePage(nint page);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern float FPDF_GetPageWidthF(nint page);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern float FPDF_GetPageHeightF(nint page);
        /// <summary>
        /// Passing zero as buffer makes pdfium allocate the pixel memory itself, and
        /// FPDFBitmap_Destroy then frees it.
        /// </summary>
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern nint FPDFBitmap_CreateEx(int w, int h, int format, nint buffer, int stride);
        /// <summary>
        /// The color is packed as 0xAARRGGBB.
        /// </summary>
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern void FPDFBitmap_FillRect(nint bitmap, int x, int y, int w, int h, uint color);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern void FPDF_RenderPageBitmap(nint bitmap, nint page, int x, int y, int w, int h, int rotation, int flags);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern void FPDFBitmap_Destroy(nint bitmap);
        /// <summary>
        /// The text page depends on its page, so FPDFText_ClosePage must run before FPDF_ClosePage.
        /// </summary>
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern nint FPDFText_LoadPage(nint page);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern void FPDFText_ClosePage(nint text);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int FPDFText_CountChars(nint text);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern uint FPDFText_GetUnicode(nint text, int index);
        /// <summary>
        /// Character indexes run from zero to FPDFText_CountChars minus one.
        /// </summary>
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int FPDFText_GetCharOrigin(nint text, int index, out double x, out double y);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern double FPDFText_GetFontSize(nint text, int index);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern float FPDFText_GetCharAngle(nint text, int index);
        /// <summary>
        /// The out parameters come in left, right, bottom, top order, unlike FPDFPageObj_GetBounds,
        /// which uses left, bottom, right, top.
        /// </summary>
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int FPDFText_GetCharBox(nint text, int index, out double left, out double right, out double bottom, out double top);
        /// <summary>
        /// The rectangle and rotation must match the ones used for rendering, or the device pixel
        /// returned will not line up with the bitmap; FPDF_DeviceToPage is the inverse mapping.
        /// </summary>
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int FPDF_PageToDevice(nint page, int x, int y, int w, int h, int rotation, double px, double py, out int dx, out int dy);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int FPDF_GetPageBoundingBox(nint page, out RectF rect);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern nint FPDFPageObj_NewImageObj(nint doc);
        /// <summary>
        /// pages points to an array of count page handles; zero with count zero is accepted when no
        /// page needs refreshing.
        /// </summary>
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int FPDFImageObj_SetBitmap(nint pages, int count, nint obj, nint bitmap);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int FPDFImageObj_GetImagePixelSize(nint obj, out uint width, out uint height);
        /// <summary>
        /// Returns the byte length of the still-encoded image stream; a null buffer asks for it.
        /// </summary>
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern CULong FPDFImageObj_GetImageDataRaw(nint obj, [Out] byte[]? buffer, CULong length);
        /// <summary>
        /// The page handle is needed for metadata that depends on the page's resources, such as the
        /// colorspace.
        /// </summary>
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int FPDFImageObj_GetImageMetadata(nint obj, nint page, out ImageMetadata metadata);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int FPDF_DeviceToPage(nint page, int x, int y, int width, int height, int rotation, int dx, int dy, out double px, out double py);
        /// <summary>
        /// The returned font handle must be released with FPDFFont_Close.
        /// </summary>
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern nint FPDFText_LoadFont(nint doc, byte[] data, uint size, int type, int SaveItem);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern void FPDFFont_Close(nint font);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern nint FPDFPageObj_CreateTextObj(nint doc, nint font, float size);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int FPDFPageObj_SetFillColor(nint obj, uint r, uint g, uint b, uint a);
        /// <summary>
        /// Once inserted, the page owns the object, so the caller must not destroy it separately.
        /// </summary>
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int FPDFPage_InsertObjectAtIndex(nint page, nint obj, nuint index);
        /// <summary>
        /// pdfium reads this buffer as a wide string, so the bytes must be UTF-16LE ending in two
        /// zero bytes.
        /// </summary>
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int FPDFText_SetText(nint obj, byte[] text);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int FPDFTextObj_GetFontSize(nint obj, out float size);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int FPDFPageObj_GetFillColor(nint obj, out uint r, out uint g, out uint b, out uint a);
        /// <summary>
        /// A removed object is no longer owned by the page and must be freed with
        /// FPDFPageObj_Destroy.
        /// </summary>
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int FPDFPage_RemoveObject(nint page, nint obj);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern void FPDFPageObj_Destroy(nint obj);
        /// <summary>
        /// Edits to page objects reach the saved file only after this regenerates the page content
        /// stream.
        /// </summary>
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int FPDFPage_GenerateContent(nint page);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int FPDFPageObj_GetIsActive(nint obj, out int active);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int FPDFPageObj_CountMarks(nint obj);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int FPDFAnnot_GetOptionCount(nint form, nint annot);
        /// <summary>
        /// Like the other form text getters here, this fills a UTF-16LE buffer and returns the byte
        /// count including the terminator, so a call with a zero buffer gives the size for the
        /// second call.
        /// </summary>
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern CULong FPDFAnnot_GetOptionLabel(nint form, nint annot, int index, nint buffer, CULong bytes);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int FPDFAnnot_IsOptionSelected(nint form, nint annot, int index);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int FORM_SetIndexSelected(nint form, nint page, int index, int selected);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern CULong FPDFAnnot_GetFormFieldExportValue(nint form, nint annot, nint buffer, CULong bytes);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int FPDFAnnot_IsChecked(nint form, nint annot);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int FORM_OnChar(nint form, nint page, int character, int modifiers);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int FPDF_GetFormType(nint doc);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int FPDF_GetSecurityHandlerRevision(nint doc);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int FPDF_GetSignatureCount(nint doc);
        /// <summary>
        /// callbacks points to the form fill info structure, which must stay alive until
        /// FPDFDOC_ExitFormFillEnvironment, and that exit must come before FPDF_CloseDocument.
        /// </summary>
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern nint FPDFDOC_InitFormFillEnvironment(nint doc, nint callbacks);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern void FPDFDOC_ExitFormFillEnvironment(nint form);
        /// <summary>
        /// Call this after FPDF_LoadPage and FORM_OnBeforeClosePage before FPDF_ClosePage, so the
        /// form layer tracks which pages are open.
        /// </summary>
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern void FORM_OnAfterLoadPage(nint page, nint form);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern void FORM_OnBeforeClosePage(nint page, nint form);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern void FPDF_FFLDraw(nint form, nint bitmap, nint page, int x, int y, int width, int height, int rotate, int flags);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int FPDFPage_GetAnnotCount(nint page);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern nint FPDFPage_GetAnnot(nint page, int index);
        /// <summary>
        /// Every handle from FPDFPage_GetAnnot needs this call.
        /// </summary>
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern void FPDFPage_CloseAnnot(nint annot);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int FPDFAnnot_GetSubtype(nint annot);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int FPDFAnnot_GetFlags(nint annot);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int FPDFAnnot_GetRect(nint annot, out RectF rect);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int FPDFAnnot_GetFormFieldType(nint form, nint annot);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int FPDFAnnot_GetFormFieldFlags(nint form, nint annot);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern CULong FPDFAnnot_GetFormFieldName(nint form, nint annot, nint buffer, CULong bytes);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern CULong FPDFAnnot_GetFormFieldValue(nint form, nint annot, nint buffer, CULong bytes);
        /// <summary>
        /// Setting a text field's value takes this sequence: focus the annotation,
        /// FORM_SelectAllText, FORM_ReplaceSelection, then FORM_ForceToKillFocus, because
        /// replacement only affects the selected text of the focused field and losing focus commits
        /// it.
        /// </summary>
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int FORM_SetFocusedAnnot(nint form, nint annot);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int FORM_SelectAllText(nint form, nint page);
        /// <summary>
        /// The value is marshaled as null-terminated UTF-16, matching pdfium's wide string on every
        /// platform.
        /// </summary>
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern void FORM_ReplaceSelection(nint form, nint page, [MarshalAs(UnmanagedType.LPWStr)] string value);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int FORM_ForceToKillFocus(nint form);
        /// <summary>
        /// The ascent and descent are returned already scaled to the given font size.
        /// </summary>
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int FPDFFont_GetAscent(nint font, float size, out float ascent);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int FPDFFont_GetDescent(nint font, float size, out float descent);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int FPDFPageObj_GetBounds(nint obj, out float left, out float bottom, out float right, out float top);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern nint FPDF_GetNamedDestByName(nint document, [MarshalAs(UnmanagedType.LPUTF8Str)] string name);
        /// <summary>
        /// A destination that does not resolve gives -1 rather than a page index.
        /// </summary>
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int FPDFDest_GetDestPageIndex(nint document, nint destination);
        /// <summary>
        /// The new page is inserted at index with its size given in points.
        /// </summary>
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern nint FPDFPage_New(nint doc, int index, double width, double height);
        /// <summary>
        /// The resulting template can produce form objects through FPDF_NewFormObjectFromXObject
        /// and is released with FPDF_CloseXObject once those objects exist.
        /// </summary>
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern nint FPDF_NewXObjectFromPage(nint destination, nint source, int index);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern nint FPDF_NewFormObjectFromXObject(nint template);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern void FPDF_CloseXObject(nint template);
        /// <summary>
        /// The matrix maps x to a*x + c*y + e and y to b*x + d*y + f; for example 0.5, 0, 0, 0.5,
        /// 100, 0 halves the object and moves it 100 points right.
        /// </summary>
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern void FPDFPageObj_Transform(nint obj, double a, double b, double c, double d, double e, double f);
        /// <summary>
        /// The result is a count of clockwise quarter turns, zero to three.
        /// </summary>
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int FPDFPage_GetRotation(nint page);
        /// <summary>
        /// Returns zero when the page has no such box, leaving the out values unusable.
        /// </summary>
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int FPDFPage_GetMediaBox(nint page, out float left, out float bottom, out float right, out float top);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int FPDFPage_GetCropBox(nint page, out float left, out float bottom, out float right, out float top);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern nint FPDFPageObj_GetMark(nint obj, CULong index);
        /// <summary>
        /// A call with a null buffer reports the required byte length through required.
        /// </summary>
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int FPDFPageObjMark_GetName(nint mark, [Out] ushort[]? buffer, CULong length, out CULong required);
        /// <summary>
        /// The managed name differs from the exported function named in EntryPoint; a text page
        /// handle is needed to produce the text, and the result counts bytes.
        /// </summary>
        [DllImport(D, EntryPoint = "FPDFTextObj_GetText", CallingConvention = CallingConvention.Cdecl)] internal static extern CULong FPDFTextObj_GetOfficeText(nint obj, nint text, [Out] ushort[]? buffer, CULong length);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int FPDFPageObj_SetIsActive(nint obj, int active);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern CULong FPDF_GetDocPermissions(nint doc);
        /// <summary>
        /// Object indexes run from zero to the count minus one for FPDFPage_GetObject.
        /// </summary>
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int FPDFPage_CountObjects(nint page);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern nint FPDFPage_GetObject(nint page, int index);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int FPDFPageObj_GetType(nint obj);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int FPDFPageObj_GetStrokeColor(nint obj, out uint r, out uint g, out uint b, out uint a);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int FPDFPageObj_HasTransparency(nint obj);
        /// <summary>
        /// fill receives the fill mode and stroke a flag for whether the path is stroked.
        /// </summary>
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int FPDFPath_GetDrawMode(nint obj, out int fill, out int stroke);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int FPDFPath_CountSegments(nint obj);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern nint FPDFPath_GetPathSegment(nint obj, int index);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int FPDFPathSegment_GetPoint(nint segment, out float x, out float y);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int FPDFPathSegment_GetType(nint segment);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int FPDFPathSegment_GetClose(nint segment);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int FPDFFormObj_CountObjects(nint obj);
        /// <summary>
        /// Child objects belong to their form object and are not destroyed separately.
        /// </summary>
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern nint FPDFFormObj_GetObject(nint obj, CULong index);
        /// <summary>
        /// The clip path belongs to the object and has no release call here.
        /// </summary>
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern nint FPDFPageObj_GetClipPath(nint obj);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int FPDFClipPath_CountPaths(nint clip);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int FPDFClipPath_CountPathSegments(nint clip, int index);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern nint FPDFClipPath_GetPathSegment(nint clip, int path, int segment);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int FPDFTextObj_GetTextRenderMode(nint obj);
        /// <summary>
        /// The font handle belongs to the text object, so FPDFFont_Close is not called on it.
        /// </summary>
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern nint FPDFTextObj_GetFont(nint obj);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int FPDFFont_GetGlyphWidth(nint font, uint glyph, float size, out float width);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern nint FPDFText_GetTextObject(nint text, int index);
        /// <summary>
        /// Nonzero marks a character that pdfium inserted while building the text page rather than
        /// one drawn by the content.
        /// </summary>
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int FPDFText_IsGenerated(nint text, int index);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int FPDFPageObj_GetMatrix(nint obj, out TextMatrix matrix);
        /// <summary>
        /// The matrix is passed by ref so native code reads the caller's struct directly.
        /// </summary>
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int FPDFPageObj_SetMatrix(nint obj, ref TextMatrix matrix);
        /// <summary>
        /// Reads a page size by index without loading the page.
        /// </summary>
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int FPDF_GetPageSizeByIndexF(nint document, int index, out MarkupSize size);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int FPDFText_GetMatrix(nint page, int index, out TextMatrix matrix);
    }
}
