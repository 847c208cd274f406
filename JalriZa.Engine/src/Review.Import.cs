/*
 * Turns a .docx, .xlsx or .pptx into a raster-only review PDF and keeps one JSON receipt per
 * source hash and extension under the store's OfficeImports folder, so later calls can resume,
 * relocate or trace that PDF. Convert checks the package, hashes it and opens a work scope, then
 * tries Resume before rendering anything. Only if no receipt exists does it render an intermediate
 * layout in a scratch folder, pass it to Rasterize, and then Remember and link the result. Resume,
 * Relocate and ExistingWorkingCopy all read the same receipt; Origins scans receipts in reverse,
 * from PDF to originals. Receipt paths are resolved and written inside work.Lease.Access for the
 * source hash.
 */
using System.IO.Compression;
using System.Text.Json;
using JalriZa.Core;
using SkiaSharp;

namespace JalriZa.Engine;

/// <summary>把原檔走同一條本機渲染路線轉成唯一會被審查的 PDF；不重做權威文字／座標，不儲存原始標記。</summary>
public static class OfficeReviewImport
{
    /// <summary>
    /// Compared after ToLowerInvariant, so ".DOCX" is accepted as well.
    /// </summary>
    static readonly string[] Supported = [".docx", ".xlsx", ".pptx"];

    /// <summary>
    /// With an explicit destination, resume is skipped and no receipt or project link is written;
    /// the PDF is only produced.
    /// </summary>
    public static async Task<OfficeReviewImportResult> Convert(
        string source, string? destination = null, CancellationToken token = default, Action<int, int>? progress = null)
    {
        // Normalized so the Source stored in the receipt and the comparisons in Resume use the
        // same full path string.
        source = Path.GetFullPath(source);
        if (!Supported.Contains(Path.GetExtension(source).ToLowerInvariant()))
        {
            throw new InvalidDataException("請選擇 Word、Excel 或 PowerPoint 文件。");
        }
        var bytes = Documents.ReadTextBytes(source);
        // Runs before any hashing or store work, so a rejected package leaves nothing behind.
        ValidateMedia(bytes);
        var hash = Recovery.Hash(bytes);
        var store = new LocalStore();
        // The work scope is keyed by the source hash and disposed in the outer finally on every
        // path.
        var work = store.BeginWork(hash);
        try
        {
            // Resume returns null only when no receipt exists; a damaged receipt or a missing copy
            // throws instead of silently converting again.
            if (destination is null
                && await Resume(source, hash, work, token) is { } previous)
            {
                await new Projects(store)
                    .LinkOfficeWorkingCopy(source, previous, token: token);
                return previous;
            }
            // Stamped onto the result below, so Remember records which text extraction version
            // this PDF belongs to.
            var version = TextCoordinateOwnership.Resolve(
                work.Store, source, hash, work.Store.Load(hash));
            // A fresh folder per call under the store root, removed in the inner finally even when
            // rendering or rasterizing fails.
            var scratch = Path.Combine(store.Root,
                "office-import-" + Guid.NewGuid().ToString("N"));
            try
            {
                var intermediate = await OfficeDocumentRenderer.Render(
                    bytes, Path.GetExtension(source), scratch, token,
                    version: version, visualOnly: false);
                // Rasterize does not set ExtractionVersion, so it is filled in here with the
                // resolved version.
                var result = await Rasterize(
                    source, hash, intermediate.Path, destination, token, progress) with
                {
                    ExtractionVersion = version
                };
                if (destination is null)
                {
                    Remember(result, source, work);
                    await new Projects(store)
                        .LinkOfficeWorkingCopy(source, result, token: token);
                }
                return result;
            }
            finally
            {
                if (Directory.Exists(scratch))
                {
                    Directory.Delete(scratch, true);
                }
            }
        }
        finally
        {
            work?.Dispose();
        }
    }

    /// <summary>
    /// Lookup only: returns null for an unsupported extension or when no receipt exists, and never
    /// renders. The path is hashed as given, without GetFullPath.
    /// </summary>
    public static async Task<OfficeReviewImportResult?> ExistingWorkingCopy(
        string source, CancellationToken token = default)
    {
        if (!Supported.Contains(Path.GetExtension(source).ToLowerInvariant()))
        {
            return null;
        }
        var hash = Recovery.Hash(Documents.ReadTextBytes(source));
        var work = new LocalStore().BeginWork(hash);
        try
        {
            return await Resume(source, hash, work, token);
        }
        finally
        {
            work?.Dispose();
        }
    }

    /// <summary>僅接受先前由此入口產生、路徑與指紋皆仍吻合的待遮蔽 PDF；不做模糊配對或重新匯入。</summary>
    public static async Task<OfficeReviewImportResult> Relocate(
        string source, string workingCopy, CancellationToken token = default,
        LocalStore? store = null)
    {
        source = Path.GetFullPath(source);
        workingCopy = Path.GetFullPath(workingCopy);
        if (!Supported.Contains(Path.GetExtension(source).ToLowerInvariant())
            || Path.GetExtension(workingCopy).ToLowerInvariant() != ".pdf")
        {
            throw new InvalidDataException("請選擇原 Office 文件與先前的待遮蔽 PDF。");
        }
        var hash = Recovery.Hash(Documents.ReadTextBytes(source));
        // A caller-supplied store lets the project link and the receipt go to the same store.
        store ??= new LocalStore();
        var work = store.BeginWork(hash);
        try
        {
            // locatedAt limits Resume to the chosen file, and beforeRelink links the project
            // before the receipt is rewritten. A null result (no receipt) becomes an exception, so
            // this path never creates a mapping.
            return await Resume(source, hash, work, token, locatedAt: workingCopy,
                beforeRelink: async copy =>
                    await new Projects(store).LinkOfficeWorkingCopy(
                        source, copy, token: token))
                ?? throw new InvalidDataException(
                    "找不到原先的 Office 轉換紀錄；請直接開啟 PDF 接續。未建立新的檔案對應。");
        }
        finally
        {
            work?.Dispose();
        }
    }

    /// <summary>
    /// The Office originals a working-copy PDF was converted from, read from at most limit
    /// receipts; an original counts as available only while its bytes still match the receipt.
    /// </summary>
    public static async Task<OfficeWorkingCopyOrigin[]> Origins(LocalStore store, string copy, int limit, CancellationToken token = default)
    {
        // Each receipt's Fingerprint is compared with this value to find the conversions that
        // produced the given PDF.
        var fingerprint = await LocalStore.Fingerprint(copy, token);
        var directory = Path.Combine(store.Root, "OfficeImports");
        List<OfficeWorkingCopyOrigin> origins = [];
        // limit caps the receipt files read, not the matches returned, and the order comes from
        // the file system; a limit of 0 yields an empty array.
        foreach (var file in Directory.Exists(directory) ? Directory.EnumerateFiles(directory, "*.json").Take(limit) : [])
        {
            Receipt receipt;
            // Unreadable or malformed receipts are skipped so that one bad file does not hide the
            // others.
            try { receipt = Json.Decode<Receipt>(File.ReadAllText(file)); }
            catch (Exception error) when (error is IOException or JsonException) { continue; }
            // Receipts with no recorded Source cannot name an original and are skipped.
            if (receipt.Fingerprint != fingerprint || receipt.Source is not { } source) continue;
            bool available;
            // An original is available only when its current bytes hash to the recorded value;
            // read failures mark it unavailable instead of aborting the scan.
            try { available = Recovery.Hash(Documents.ReadTextBytes(source)) == receipt.SourceFingerprint; }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException) { available = false; }
            origins.Add(new(source, receipt.SourceFingerprint, available));
        }
        return [.. origins];
    }

    /// <summary>
    /// Stored shape of a receipt. Version 1 pairs with a null or Legacy extraction version; version
    /// 2 carries an explicit non-Legacy version.
    /// </summary>
    sealed record Receipt(
        int Version, string SourceFingerprint, string Fingerprint, string Output,
        int Pages, string? Source = null, TextExtractionVersion? ExtractionVersion = null)
    {
        /// <summary>
        /// For example, Version 1 with a null ExtractionVersion is valid. Version 2 with Legacy is
        /// not, and neither is version 2 with a version that TextExtractionVersions does not
        /// support for this extension.
        /// </summary>
        internal bool ValidVersion(string ext)
            => Version == 1 && ExtractionVersion is null or TextExtractionVersion.Legacy
                || (Version == 2
                    && ExtractionVersion is { } version
                    && version != TextExtractionVersion.Legacy
                    && TextExtractionVersions.Supports(version, ext));
    }

    /// <summary>
    /// The hash must be exactly 64 hex characters before it becomes part of a file name. A .docx
    /// yields "&lt;hash&gt;-docx.json", giving one receipt per content hash and extension.
    /// </summary>
    static string ReceiptPath(string source, string hash, DocumentWorkScope work)
    {
        if (hash.Length != 64 || !hash.All(Uri.IsHexDigit)
            || !Supported.Contains(Path.GetExtension(source).ToLowerInvariant()))
        {
            throw new InvalidDataException("Office 工作識別無效。");
        }
        var directory = Path.Combine(work.Store.Root, "OfficeImports");
        Directory.CreateDirectory(directory);
        // A linked folder is refused rather than followed.
        if (File.GetAttributes(directory).HasFlag(FileAttributes.ReparsePoint))
        {
            throw new IOException("Office 工作索引不能使用連結。");
        }
        // On non-Windows systems the folder is reset to owner-only read, write and execute on
        // every call.
        if (!OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(directory,
                UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead);
        }
        return Path.Combine(directory,
            hash + "-" + Path.GetExtension(source).TrimStart('.').ToLowerInvariant() + ".json");
    }

    /// <summary>
    /// Runs under the lease for the source fingerprint, so resolving, checking and writing the
    /// receipt do not interleave with other work on the same hash.
    /// </summary>
    internal static void Remember(
        OfficeReviewImportResult result, string source, DocumentWorkScope work)
        => work.Lease.Access(work.Store.Root, result.SourceFingerprint, () =>
        {
            var file = ReceiptPath(source, result.SourceFingerprint, work);
            // 每個 Office 原件與轉換器介面只保留一個 PDF 身分；既有索引不可被更新版本覆寫，
            // 否則人工判定會孤立在舊 session，而登錄檔仍指向原件（畸變一·SDD §53.4）。
            if (File.Exists(file))
            {
                throw new IOException("Office 工作索引已存在，未覆寫既有進度。");
            }
            // Refuses to record a version that is not supported for this extension, which keeps
            // later ValidVersion checks passing.
            if (!TextExtractionVersions.Supports(
                result.ExtractionVersion, Path.GetExtension(source)))
            {
                throw new InvalidDataException("工作副本與文字版本不符。");
            }
            // Legacy is stored as version 1 with a null extraction version. Any other
            // version is stored as version 2 with the version written out.
            int receiptVersion = result.ExtractionVersion
                == TextExtractionVersion.Legacy ? 1 : 2;
            // Source is saved so that Resume can detect a moved original and Origins can report
            // it.
            LocalStore.Write(file, new Receipt(
                receiptVersion,
                result.SourceFingerprint, result.Fingerprint, result.Output,
                result.Pages, source, result.ExtractionVersion
                    != TextExtractionVersion.Legacy
                    ? result.ExtractionVersion : null));
            return true;
        });

    internal static async Task<OfficeReviewImportResult?> Resume(
        string source, string hash, DocumentWorkScope work, CancellationToken token = default,
        string? locatedAt = null,
        Func<OfficeReviewImportResult, Task>? beforeRelink = null)
    {
        token.ThrowIfCancellationRequested();
        // Resolving the path also creates the OfficeImports folder, so this runs under the lease
        // as well.
        var file = work.Lease.Access(work.Store.Root, hash,
            () => ReceiptPath(source, hash, work));
        if (!File.Exists(file))
        {
            return null;
        }
        Receipt receipt;
        try
        {
            var info = new FileInfo(file);
            // A receipt larger than 64 KiB or stored as a link is treated like a corrupt one. This
            // IOException is caught below and replaced with the corrupted-index message.
            if (info.Length > 65536 || info.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                throw new IOException();
            }
            receipt = Json.Decode<Receipt>(File.ReadAllText(file));
        }
        catch (Exception x) when (x is IOException or JsonException)
        {
            throw new IOException("Office 工作索引損壞，未重建或覆寫；請直接開啟先前的待遮蔽 PDF。");
        }
        // Every field is checked before use. The 1 to 2000 page range matches the limit Rasterize
        // enforces when it creates the PDF.
        if (!receipt.ValidVersion(Path.GetExtension(source))
            || receipt.SourceFingerprint != hash || receipt.Fingerprint?.Length != 64
            || !receipt.Fingerprint.All(Uri.IsHexDigit)
            || string.IsNullOrEmpty(receipt.Output)
            || !Path.IsPathFullyQualified(receipt.Output)
            || Path.GetExtension(receipt.Output).ToLowerInvariant() != ".pdf"
            || receipt.Pages is < 1 or > 2000)
        {
            throw new InvalidDataException("Office 工作索引不符，未變更既有文件。");
        }
        // Without locatedAt, it tries the recorded path first, then a file with the same name
        // beside the source. For example, a recorded C:\a\report.pdf with the source now at
        // D:\b\x.docx also tries D:\b\report.pdf.
        var candidates = locatedAt is null
            ? new[] { receipt.Output, Path.Combine(Path.GetDirectoryName(source)!,
                Path.GetFileName(receipt.Output)) }
            : new[] { locatedAt };
        foreach (var candidate in candidates)
        {
            token.ThrowIfCancellationRequested();
            try
            {
                var info = new FileInfo(candidate);
                // A candidate is skipped if it is missing, a link, over 256 MB, unreadable, or its
                // content no longer matches the recorded fingerprint.
                if (!info.Exists || info.Attributes.HasFlag(FileAttributes.ReparsePoint)
                    || info.Length > 256L * 1024 * 1024
                    || await LocalStore.Fingerprint(candidate, token) != receipt.Fingerprint)
                {
                    continue;
                }
            }
            catch (IOException) { continue; }
            catch (UnauthorizedAccessException) { continue; }
            // The source is checked again once a match is found; a change since it was hashed
            // stops the resume.
            if (await LocalStore.Fingerprint(source, token) != hash)
            {
                throw new IOException("Office 原件已變更，未接續舊工作。");
            }
            // A receipt without an extraction version is reported as Legacy, the same way Remember
            // writes Legacy as a null.
            var result = new OfficeReviewImportResult(candidate, hash, receipt.Fingerprint,
                receipt.Pages, true, false, true, true,
                receipt.ExtractionVersion ?? TextExtractionVersion.Legacy);
            token.ThrowIfCancellationRequested();
            // If the hook throws, the receipt is left unchanged.
            if (beforeRelink is not null)
            {
                await beforeRelink(result);
            }
            work.Lease.Access(work.Store.Root, hash, () =>
            {
                // Rewritten only when the copy or the source has moved, so a resume in place
                // performs no write.
                if (receipt.Output != candidate || receipt.Source != source)
                {
                    LocalStore.Write(file, receipt with { Output = candidate, Source = source });
                }
                return true;
            });
            return result;
        }
        // Separate messages tell a wrong user-chosen PDF apart from a copy that was moved or
        // changed.
        if (locatedAt is not null)
        {
            throw new IOException("所選 PDF 與先前工作副本的內容不符或無法讀取，未變更對應；請選擇尚未改動內容的原工作副本。");
        }
        throw new IOException("先前待遮蔽 PDF 已搬移或變更；請在文件選單使用「找回 Office 工作副本」。未重新轉換或清除人工決定。");
    }

    /// <summary>拒絕巢狀封裝、媒體或未知內容，避免本機轉換器讀取工作目錄外物件（畸變一·SDD §58.8／
    /// §58.6）。內嵌 JPG／PNG 在 sandbox 與既有記憶體上限內解析；其餘媒體不支援。</summary>
    internal static void ValidateMedia(byte[] bytes)
    {
        // Limits are 2000 entries, 32 MiB per entry and 64 MiB in total by declared length. For
        // example, three 30 MiB entries each pass alone, but the third brings the total to 90 MiB
        // and is rejected.
        using var stream = new MemoryStream(bytes);
        using var archive = new ZipArchive(stream);
        long total = 0;
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (archive.Entries.Count > 2000)
        {
            throw new InvalidDataException("Office 壓縮項目過多。");
        }
        foreach (var entry in archive.Entries)
        {
            var original = entry.FullName;
            // Folder entries are skipped and count toward neither the duplicate check nor the size
            // total.
            if (original.EndsWith('/'))
            {
                continue;
            }
            // Absolute paths, backslashes, "." or ".." segments and duplicate names that differ
            // only in case are all rejected.
            if (original.StartsWith('/') || original.Contains('\\')
                || original.Split('/').Any(p => p is "." or "..")
                || !names.Add(original) || entry.Length > 32L * 1024 * 1024
                || (total += entry.Length) > 64L * 1024 * 1024)
            {
                throw new InvalidDataException("Office 封裝路徑、重複項目或大小無效。");
            }
            var ext = Path.GetExtension(original).ToLowerInvariant();
            // XML, relationship parts and printer-settings .bin parts pass without a content
            // check; every other entry must be an image.
            if (ext == ".xml" || ext == ".rels"
                || (ext == ".bin" && new[] { "word/printerSettings/", "xl/printerSettings/",
                    "ppt/printerSettings/" }.Any(original.StartsWith)))
            {
                continue;
            }
            using var entryStream = entry.Open();
            var header = new byte[8];
            // With throwOnEndOfStream false, a short entry returns fewer than 8 bytes instead of
            // throwing.
            var headerBytes = entryStream.ReadAtLeast(header, header.Length, false);
            // PNG needs all eight bytes to match the fixed signature, while JPG or JPEG needs only
            // the first three. Any other extension counts as not an image and is rejected.
            var image = ext == ".png"
                ? headerBytes >= 8 && header.AsSpan().SequenceEqual(new byte[]
                    { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A })
                : (ext is ".jpg" or ".jpeg" && headerBytes >= 3
                    && header[0] == 0xFF && header[1] == 0xD8 && header[2] == 0xFF);
            if (!image)
            {
                throw new InvalidDataException(
                    "此匯入支援內嵌 JPG／PNG 圖片；其他媒體、嵌入字型或物件請先在 Office 轉成 PDF。");
            }
        }
    }

    /// <summary>
    /// Produces the final PDF only through a temp file and a move. Output is published only after
    /// page count, absence of text and unchanged inputs have all been checked.
    /// </summary>
    internal static async Task<OfficeReviewImportResult> Rasterize(
        string source, string hash, string layout, string? destination,
        CancellationToken token = default, Action<int, int>? progress = null,
        Func<Task>? beforePublish = null)
    {
        token.ThrowIfCancellationRequested();
        // Taken before rendering and compared again just before publishing, so a layout changed
        // mid-run is not saved.
        var layoutHash = await LocalStore.Fingerprint(layout, token);
        var info = Pdfium.Info(layout);
        if (info.Pages is < 1 or > 2000)
        {
            throw new InvalidDataException("Office 超過 2000 頁。");
        }
        // The licensing check gets the layout's page info before any output file is created.
        new Licensing(new LocalStore()).Require(info);
        var output = destination is null
            ? Documents.OutputName(source, "_待遮蔽", ".pdf")
            : Path.GetFullPath(destination);
        // Refuses non-PDF names, the source path itself (compared case-insensitively) and any
        // existing file.
        if (Path.GetExtension(output).ToLowerInvariant() != ".pdf"
            || string.Equals(Path.GetFullPath(source), output, StringComparison.OrdinalIgnoreCase)
            || File.Exists(output))
        {
            throw new IOException("請使用新的 PDF 檔名，不覆寫原件或既有檔案。");
        }
        // Placed beside the output, so the final File.Move stays within one folder.
        var temp = Path.Combine(Path.GetDirectoryName(output)!,
            ".jalriza-office-import-" + Guid.NewGuid().ToString("N") + ".pdf");
        try
        {
            // CreateNew fails if the temp name exists; on Unix the file is created owner read and
            // write only.
            var options = new FileStreamOptions
            {
                Mode = FileMode.CreateNew, Access = FileAccess.Write, Share = FileShare.None
            };
            if (!OperatingSystem.IsWindows()) { options.UnixCreateMode = UnixFileMode.UserWrite | UnixFileMode.UserRead; }
            using (var stream = new FileStream(temp, options))
            using (var pdf = new RasterPdf(stream, false))
            {
                for (var p = 0; p < info.Pages; p++)
                {
                    token.ThrowIfCancellationRequested();
                    pdf.Add(Pdfium.Render(layout, p, 3200), null);
                    progress?.Invoke(p + 1, info.Pages);
                    // Checked after each page, so a document is stopped once it passes the same
                    // 256 MB cap Resume applies to candidates.
                    if (stream.Position > 256L * 1024 * 1024)
                    {
                        throw new InvalidDataException("待遮蔽 PDF 超過 256 MB，請先拆分 Office 文件。");
                    }
                }
                pdf.Finish();
            }
            // Every page must carry no extractable non-whitespace text, so the output holds only
            // raster images.
            if (Pdfium.Info(temp).Pages != info.Pages
                || Enumerable.Range(0, info.Pages).Any(p => Pdfium.Text(temp, p)
                    .Any(l => !string.IsNullOrWhiteSpace(l.Text))))
            {
                throw new IOException("待遮蔽 PDF 驗證失敗，未儲存。");
            }
            token.ThrowIfCancellationRequested();
            // The hook runs after verification but before the final input checks, so changes it
            // causes are still caught.
            if (beforePublish is not null)
            {
                await beforePublish();
            }
            if (await LocalStore.Fingerprint(source, token) != hash
                || await LocalStore.Fingerprint(layout, token) != layoutHash)
            {
                throw new IOException("Office 原件或預覽已變更，未儲存轉換結果。");
            }
            var fingerprint = await LocalStore.Fingerprint(temp, token);
            // File.Move without overwrite throws if the output appeared in the meantime; the temp
            // file is then deleted below.
            File.Move(temp, output);
            return new OfficeReviewImportResult(
                output, hash, fingerprint, info.Pages, true, false, true);
        }
        finally
        {
            // After a successful move the temp name no longer exists, so only failed runs leave
            // something here to delete.
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
        }
    }
}
