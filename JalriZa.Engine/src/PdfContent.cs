/*
 * Saves, previews and edits a PDF content draft, and rejects any path whose parts are links.
 * PdfContentWorker.Run validates a worker request, fingerprints the source, opens the draft under
 * a work scope and sends the action to inspection, rendering, the editor or PdfContentExport.Save.
 * Save writes the draft bytes to a hidden partial file beside the output and checks source, draft
 * and project again before moving it into place. PdfContentPaths.Check runs before each file
 * touch, and again just before publishing, so a swapped folder or file is caught late as well as
 * early.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Core = JalriZa.Core;
namespace JalriZa.Engine;
static class PdfContentPaths
{
    /// <summary>
    /// Walks from the full path up to the file-system root and checks every component, not just the
    /// leaf. A link anywhere in the chain throws. The one exception is on macOS, where /tmp and
    /// /var may point to /private/tmp or /private/var. Entries with no link target that exist are
    /// still rejected if they carry the reparse-point attribute. Last, the workspace, if present,
    /// must accept the path.
    /// </summary>
    internal static void Check(Core.LocalStore store, string path)
    {
        if (!Path.IsPathFullyQualified(path)) throw new IOException("PDF內容編輯路徑必須完整。");
        for (var item = Path.GetFullPath(path); item is not null; item = Path.GetDirectoryName(item))
        {
            var file = new FileInfo(item);
            var folder = new DirectoryInfo(item);
            var target = file.LinkTarget ?? folder.LinkTarget;
            if (target is not null) { if (!OperatingSystem.IsMacOS() || !((item is "/tmp" && target is "/private/tmp" or "private/tmp") || (item is "/var" && target is "/private/var" or "private/var"))) throw new IOException("PDF內容編輯不可使用連結路徑。"); }
            else if ((file.Exists || folder.Exists) && (File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0) throw new IOException("PDF內容編輯不可使用連結路徑。");
        }
        store.Workspace?.RequirePath(path, false);
    }
}
public static class PdfContentExport
{
    /// <summary>
    /// The revision and currentHash come from the caller's view of the draft. They must still match
    /// the stored draft, or the save is refused as stale.
    /// </summary>
    public static async Task<Core.PdfContentExportResult> Save(
        Core.LocalStore local, string source, string original, int revision, string currentHash,
        string output, CancellationToken token = default, Action<string>? beforePublish = null, bool registerArchive = true)
    {
        token.ThrowIfCancellationRequested();
        foreach (var path in new[] { local.Root, source, output }) PdfContentPaths.Check(local, path);
        source = Path.GetFullPath(source); output = Path.GetFullPath(output);
        // The output must be a new .pdf name in an existing folder. An existing file is never
        // overwritten here.
        if (!output.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) || Path.Exists(output) || !Directory.Exists(Path.GetDirectoryName(output)))
            throw new IOException("請指定資料夾內尚未存在的新PDF檔名。");
        var internalRoot = Path.Combine(local.Root, "PDFContentEdits") + Path.DirectorySeparatorChar;
        // The internal edits folder is compared case-insensitively only on Windows, matching that
        // platform's file names.
        if (output.StartsWith(internalRoot, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
            throw new IOException("請將編輯副本另存至文件資料夾，不能放入內部版本目錄。");
        // The work scope is keyed by the original's fingerprint and stays open until the method
        // returns, covering the draft read, the project lookup and the publish.
        using var work = local.BeginWork(original);
        var store = new PdfContentDraftStore(local);
        var session = store.Read(original);
        if (session.Draft.Revision != revision || session.Draft.CurrentFingerprint != currentHash) throw new IOException("編輯畫面已過期，請重新載入後另存。");
        if (await Core.LocalStore.Fingerprint(source, token) != original) throw new IOException("原件已變更，請選擇相符的原件；未另存舊版本。");
        if (Pdfium.ContentPageCount(session.Pdf, token) != session.Draft.PageCount) throw new InvalidDataException("編輯版本頁數不符。");
        Pdfium.RequireContentOCRInvalidated(session.Pdf, session.Draft.OCRPages, token);
        // Archiving runs only if the caller allows it and the setting is not turned off. A missing
        // setting counts as on.
        var enabled = registerArchive && (local.LoadSettings().ArchiveExports ?? true);
        var projects = new Core.Projects(work.Store);
        // SingleOrDefault throws if more than one project lists the document. The Id and Name pair
        // is kept as a key so a rename or move can be detected before publishing.
        var project = projects.Snapshot().SingleOrDefault(p => p.Documents.Contains(original));
        var projectKey = project is null ? "" : project.Id + "\n" + project.Name;
        // The receipt is built and validated before any bytes are written, so a bad record fails
        // without leaving a file behind.
        var receipt = new Core.ExportArchiveRecord(1, Guid.NewGuid().ToString("D"), DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture),
            source, original, project?.Id, project?.Name, output, currentHash, session.Pdf.Length, "original", "notApplicable", "pdf-content-draft-v1:" + session.JournalDigest);
        receipt.Validate();
        var changedPages = session.Draft.ReviewPages; var ocrPages = session.Draft.OCRPages;
        var parent = Path.GetDirectoryName(output)!;
        // The job temp folder is used only if it is a sibling of the output and has the expected
        // prefix. That keeps the later move within one folder tree.
        if (Environment.GetEnvironmentVariable("JALRIZA_JOB_TEMP") is { } temp && Path.GetDirectoryName(Path.GetFullPath(temp)) == parent && Path.GetFileName(temp).StartsWith(".jalriza-work-", StringComparison.Ordinal))
        {
            PdfContentPaths.Check(local, temp);
            if (!Directory.Exists(temp)) throw new IOException("工作暫存已失效。");
            parent = temp;
        }
        var temporary = Path.Combine(parent, ".jalriza-content-" + Guid.NewGuid().ToString("N") + ".partial");
        PdfContentPaths.Check(local, temporary);
        try
        {
            // CreateNew fails if the random name already exists. On Unix the file is limited to
            // owner read/write, and Flush(true) forces the bytes to disk before the move.
            await using (var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, true))
            {
                if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(temporary, UnixFileMode.UserWrite | UnixFileMode.UserRead);
                await file.WriteAsync(session.Pdf, token);
                file.Flush(true);
            }
            // The hook sees the finished partial file. Everything below re-checks state
            // afterwards, so changes it or anything else makes are caught.
            beforePublish?.Invoke(temporary);
            token.ThrowIfCancellationRequested();
            foreach (var path in new[] { local.Root, source, temporary, output }) PdfContentPaths.Check(local, path);
            // The written file must hash to currentHash. This proves the draft bytes landed
            // intact.
            if (await Core.LocalStore.Fingerprint(source, token) != original || await Core.LocalStore.Fingerprint(temporary, token) != currentHash) throw new IOException("原件或暫存版本已變更，未另存。");
            // A changed journal digest or project key means the draft or its project moved on
            // while writing.
            if (store.Read(original).JournalDigest != session.JournalDigest || (projects.Snapshot().SingleOrDefault(p => p.Documents.Contains(original)) is { } latest ? latest.Id + "\n" + latest.Name : "") != projectKey) throw new IOException("編輯草稿或所屬案件已變更，請重新載入後另存。");
            token.ThrowIfCancellationRequested();
            // overwrite is false, so an output file that appeared since the first check makes the
            // move throw instead of being replaced.
            File.Move(temporary, output, false);
            var archive = await new Core.ExportArchiver(local.Root).Finish(enabled, () => Task.FromResult(receipt));
            return new Core.PdfContentExportResult(output, currentHash, revision, changedPages, archive) { OCRPages = ocrPages, SourceFingerprint = original, ProjectId = project?.Id };
        }
        finally
        {
            // After a successful move the partial file is gone and this does nothing. Cleanup
            // errors are swallowed so they never hide the real result or exception.
            try { if (File.Exists(temporary)) File.Delete(temporary); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
public static class PdfContentWorker
{
    /// <summary>
    /// Builds the client-facing snapshot of the draft: fingerprints, revision, page count, undo and
    /// redo flags, and the review and OCR page lists.
    /// </summary>
    static Core.PdfContentStatus Status(PdfContentDraftSession s) => new(s.Draft.Fingerprint, s.Draft.CurrentFingerprint, s.Draft.Revision, s.Draft.PageCount, s.Draft.CanUndo, s.Draft.CanRedo, s.Draft.ReviewPages, s.Draft.OCRPages);
    /// <summary>
    /// Reads an image or font file whole. Sizes from 1 byte to 32 MiB are accepted.
    /// </summary>
    static byte[] Asset(Core.LocalStore local, string path, CancellationToken token)
    {
        PdfContentPaths.Check(local, path); token.ThrowIfCancellationRequested();
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (file.Length is < 1 or > 33554432) throw new InvalidDataException("圖片或字型必須在32 MB以內。");
        var bytes = new byte[(int)file.Length]; file.ReadExactly(bytes);
        // After ReadExactly has filled the buffer to the length seen at open, any further byte
        // means the file grew during the read.
        if (file.ReadByte() != -1) throw new IOException("圖片或字型在讀取時變更。");
        token.ThrowIfCancellationRequested(); return bytes;
    }
    /// <summary>
    /// Turns a client change into an editor request. It resolves object numbers against a fresh
    /// inspection of the draft page and loads any asset files.
    /// </summary>
    static PdfContentEditRequest Prepare(Core.LocalStore local, PdfContentDraftSession session, Core.PdfContentChange change, CancellationToken token)
    {
        // Pages are zero-based, so with 5 pages only 0 through 4 pass. At most 256 text objects
        // may be selected.
        if (change.Page < 0 || change.Page >= session.Draft.PageCount || change.TextObjects?.Length > 256) throw new InvalidDataException("內容修改的頁碼或選取範圍無效。");
        var text = default(Core.PdfContentTextTarget[]);
        var image = default(Core.PdfContentImageTarget);
        if (change.TextObjects is { } ids)
        {
            if (ids.Length == 0 || ids.Any(i => i < 0) || ids.Distinct().Count() != ids.Length) throw new InvalidDataException("文字物件選取無效。");
            var available = Pdfium.InspectContentText(session.Pdf, change.Page, token).Text.ToDictionary(t => t.Object);
            // Each selected id must match a text object on the page now. A stale id from an
            // earlier inspection fails here rather than editing the wrong object.
            text = ids.Select(id => available.GetValueOrDefault(id) ?? throw new InvalidDataException("文字物件不存在，請重新盤點。")).ToArray();
        }
        if (change.ImageObject is { } ordinal) image = Pdfium.InspectContentImages(session.Pdf, change.Page, token).Images.SingleOrDefault(i => i.Object == ordinal) ?? throw new InvalidDataException("圖片物件不存在，請重新盤點。");
        var style = change.Style is { } value ? new PdfContentTextStyle(value.Size, value.Red, value.Green, value.Blue, value.LineSpacing) : null;
        // Asset paths go through Asset, so each one gets the same link and size checks.
        return new(change.Kind, change.Page, change.Text, change.Bounds, change.ImagePath is null ? null : Asset(local, change.ImagePath, token), change.FontPath is null ? null : Asset(local, change.FontPath, token), style, text, image);
    }
    public static async Task<object> Run(Core.LocalStore local, Core.WorkerRequest request, CancellationToken token = default, bool enforceLicense = true, bool registerArchive = true)
    {
        var command = request.Content ?? throw new InvalidDataException("缺少PDF內容操作。");
        // A change is allowed only with edit, an output only with export, and a nonzero page only
        // with inspect or preview. For example, undo with page 2 is rejected.
        if (request.Operation != "pdf-content" || command.Action is not ("show" or "edit" or "undo" or "redo" or "inspect" or "preview" or "export") || !Path.GetExtension(request.Source).Equals(".pdf", StringComparison.OrdinalIgnoreCase) || command.Page < 0 || (command.Action == "edit") != (command.Change is not null) || (command.Action == "export") != (request.Output is not null) || (command.Action is not ("inspect" or "preview") && command.Page != 0)) throw new InvalidDataException("PDF內容操作參數無效。");
        // show starts a session and must carry no prior state. Every other action must echo the
        // fingerprints and revision that show or the last action returned.
        if (command.Action == "show") { if (command.Fingerprint is not null || command.Revision is not null || command.CurrentFingerprint is not null) throw new InvalidDataException("首次讀取不接受舊版操作參數。"); }
        else if (!Core.RevisionDraft.ValidHash(command.Fingerprint) || !Core.RevisionDraft.ValidHash(command.CurrentFingerprint) || command.Revision is null or < 0) throw new InvalidDataException("請先讀取草稿，提供原件指紋、目前版本指紋與版本號。");
        token.ThrowIfCancellationRequested();
        PdfContentPaths.Check(local, local.Root);
        PdfContentPaths.Check(local, request.Source);
        local.Workspace?.ValidateRequest(request, local);
        var source = await Core.LocalStore.Fingerprint(request.Source, token);
        if (command.Fingerprint is not null && source != command.Fingerprint) throw new IOException("原件已變更，未套用舊內容修改。");
        // The work scope uses the source fingerprint computed just above, not the client's copy.
        using var work = local.BeginWork(source);
        var editor = new PdfContentEditor(work.Store);
        var session = editor.Open(request.Source, token);
        // A revision or current fingerprint that differs from the stored draft means another
        // action ran since the client last read it.
        if (command.Action != "show" && (command.Revision != session.Draft.Revision || command.CurrentFingerprint != session.Draft.CurrentFingerprint)) throw new IOException("草稿已變更，請重新讀取後再操作。");
        // Only edit and export need a license, checked against the draft's page count.
        if (enforceLicense && command.Action is "edit" or "export") new Core.Licensing(work.Store).Status().Require(new Core.DocumentInfo(session.Draft.PageCount, 0, 0, "pdf", 0, 0));
        if (request.ProgressFile is not null) Core.LocalStore.Write(request.ProgressFile, new Core.WorkerProgress("準備PDF內容操作", 0, 1, 0));
        switch (command.Action)
        {
            case "show": return Status(session);
            case "inspect": return new Core.PdfContentInspection(Status(session), Pdfium.InspectContentText(session.Pdf, command.Page, token), Pdfium.InspectContentImages(session.Pdf, command.Page, token));
            case "preview":
                // MaxEdge must lie in 100 to 2400, and the page must exist in the draft.
                if (command.Page >= session.Draft.PageCount || request.MaxEdge is < 100 or > 2400) throw new InvalidDataException("預覽頁碼或尺寸無效。");
                // Render takes a file path, so the draft bytes are written to a temporary PDF in
                // the job temp folder, or the store root if none is set. The file is deleted in
                // the finally block.
                var preview = Path.Combine(Environment.GetEnvironmentVariable("JALRIZA_JOB_TEMP") ?? local.Root, ".content-preview-" + Guid.NewGuid().ToString("N") + ".pdf");
                PdfContentPaths.Check(local, preview);
                try { using (var file = new FileStream(preview, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(preview, UnixFileMode.UserWrite | UnixFileMode.UserRead); file.Write(session.Pdf); file.Flush(true); } token.ThrowIfCancellationRequested(); var r = Pdfium.Render(preview, command.Page, request.MaxEdge); token.ThrowIfCancellationRequested(); return new Core.PdfContentPreview(Status(session), command.Page, r); }
                finally { if (File.Exists(preview)) File.Delete(preview); }
            // Apply and Step get the revision and fingerprint just checked, and return the new
            // session. Its status is what the client must send next.
            case "edit": session = editor.Apply(source, session.Draft.Revision, session.Draft.CurrentFingerprint, Prepare(work.Store, session, command.Change!, token), token); break;
            case "undo" or "redo": session = editor.Step(source, session.Draft.Revision, session.Draft.CurrentFingerprint, command.Action == "redo", token); break;
            // Only export reaches here. Save repeats its own fingerprint and revision checks
            // inside a new work scope.
            default: return await PdfContentExport.Save(work.Store, request.Source, source, session.Draft.Revision, session.Draft.CurrentFingerprint, request.Output!, token, registerArchive: registerArchive);
        }
        return Status(session);
    }
}
