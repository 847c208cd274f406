/*
 * Writes a password-protected copy of a PDF next to the original and returns its path. Save opens
 * the source with any existing administration password and applies the new passwords and
 * permissions. It writes a staged file, then reopens it to check the page count, the security
 * revision and the permissions, and that the two passwords give different access. It confirms the
 * source fingerprint is unchanged before moving the staged file to the first free name, and it
 * removes a staged file it created if any step fails.
 */
using PdfSharp.Pdf.IO;
using JalriZa.Core;

namespace JalriZa.Engine;

public static class PdfProtection
{
    public static async Task<string> Save(string source, PdfProtectionOptions options, CancellationToken token)
    {
        options.Validate();
        if (!Path.GetExtension(source).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("請選擇 PDF。");
        // The full path makes GetDirectoryName return the source folder, which later receives the
        // output file.
        source = Path.GetFullPath(source);
        var directory = Path.GetDirectoryName(source)!;
        // This fingerprint is taken before any work and compared again at the end, so changes to
        // the source during the run are caught.
        var found = await LocalStore.Fingerprint(source, token);
        // When the variable is unset, staging happens in the source folder.
        var jobFolder = Environment.GetEnvironmentVariable("JALRIZA_JOB_TEMP") ?? directory;
        var staged = Path.Combine(jobFolder, ".protect-" + Guid.NewGuid() + ".pdf");
        // This flag becomes true only after CreateNew succeeds, so the finally block never deletes
        // a file that already existed under the staged name.
        var created = false;
        try
        {
            int pages;
            using (var input = OpenForChange(source, options.ExistingOwner))
            {
                PdfVisualSignature.RequireUnsignedDocument(input, token);
                pages = input.PageCount;
                // A zero page count would make the later page-count comparison meaningless.
                if (pages <= 0) throw new InvalidDataException("無法核對原始 PDF 頁數。");
                new Licensing(new LocalStore()).Require(
                    new DocumentInfo(pages, 0, 0, "pdf", 0, 0));
                var security = input.SecuritySettings;
                security.UserPassword = options.Reader;
                security.OwnerPassword = options.Owner;
                // The protected copy uses the current standard encryption.
                input.SecurityHandler.SetEncryptionToV5(true);
                // The chained assignment sets both print flags from the single Printing option.
                security.PermitPrint = security.PermitFullQualityPrint = options.Printing;
                var mutable = options.Editing;
                security.PermitModifyDocument = security.PermitAnnotations =
                    security.PermitFormsFill = security.PermitAssembleDocument = mutable;
                // Content extraction stays allowed.
                security.PermitExtractContent = true;
                // This is the last cancellation point before the file is written.
                token.ThrowIfCancellationRequested();
                using (var stream = new FileStream(staged, FileMode.CreateNew,
                           FileAccess.Write, FileShare.None))
                {
                    created = true;
                    // Passing false keeps the stream open, so Flush(true) can push the bytes to
                    // disk before the file is reopened.
                    input.Save(stream, false);
                    stream.Flush(true);
                }
            }
            // The copy must reopen with both passwords and keep the page count,
            // the security revision and the requested permissions.
            using (var fullAccess = PdfSharp.Pdf.IO.PdfReader.Open(staged, options.Reader, PdfDocumentOpenMode.Import))
            using (var administration = PdfSharp.Pdf.IO.PdfReader.Open(staged, options.Owner, PdfDocumentOpenMode.Modify))
            {
                var saved = fullAccess.SecuritySettings;
                // Revision 6 is what V5 encryption writes; any other value means the requested
                // handler was not applied.
                if (fullAccess.PageCount != pages || administration.PageCount != pages ||
                    Pdfium.SecurityRevision(staged, options.Reader) != 6 ||
                    saved.PermitPrint != options.Printing ||
                    saved.PermitFullQualityPrint != options.Printing ||
                    saved.PermitFormsFill != options.Editing ||
                    saved.PermitModifyDocument != options.Editing ||
                    saved.PermitAnnotations != options.Editing ||
                    saved.PermitAssembleDocument != options.Editing)
                    throw new IOException("受保護副本的頁數或權限核對失敗。");
            }
            // If the reader password can also open the copy for modification, the two passwords do
            // not separate reading from administration.
            RejectCredential(staged, options.Reader, PdfDocumentOpenMode.Modify);
            if (options.Reader.Length > 0)
                RejectCredential(staged, "", PdfDocumentOpenMode.Import);
            if (found != await LocalStore.Fingerprint(source, token))
                throw new IOException("處理期間原檔已變更，請重新選取。");
            // Names are tried in order: report.pdf becomes report_受保護.pdf, then report_受保護_2.pdf
            // if that name exists, and so on.
            for (var n = 1; ; n++)
            {
                token.ThrowIfCancellationRequested();
                var name = Path.GetFileNameWithoutExtension(source) + "_受保護" +
                    (n == 1 ? "" : "_" + n) + ".pdf";
                var path = Path.Combine(directory, name);
                try
                {
                    File.Move(staged, path);
                    return path;
                }
                catch (IOException) when (File.Exists(path)) { }
            }
        }
        finally
        {
            if (created && File.Exists(staged)) File.Delete(staged);
        }
    }

    /// <summary>
    /// The method returns normally only when the open throws PdfReaderException; a successful open
    /// is treated as the error.
    /// </summary>
    private static void RejectCredential(string path, string password,
        PdfDocumentOpenMode mode)
    {
        try
        {
            using var _ = PdfSharp.Pdf.IO.PdfReader.Open(path, password, mode);
        }
        catch (PdfReaderException) { return; }
        throw new InvalidDataException("請改用可區分的開啟與管理密碼。");
    }

    private static PdfSharp.Pdf.PdfDocument OpenForChange(string source,
        string existingOwner)
    {
        // An already protected source may only be changed with its
        // administration password.
        if (existingOwner.Length == 0 && Pdfium.SecurityRevision(source, existingOwner) >= 0)
            throw new InvalidDataException("請輸入原管理密碼。");
        // A wrong or missing owner password surfaces as PdfReaderException, which is rethrown with
        // a hint.
        try
        {
            return PdfSharp.Pdf.IO.PdfReader.Open(
                source, existingOwner, PdfDocumentOpenMode.Modify);
        }
        catch (PdfReaderException)
        {
            throw new InvalidDataException("無法開啟 PDF；若原檔已受保護，請輸入原管理密碼。");
        }
    }
}
