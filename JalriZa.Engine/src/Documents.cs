/*
 * Loads, inspects, exports, restores and reassembles documents. Text and Office files pass a 32 MB
 * byte cap into a TextDocument, which is checked against saved coordinates; images go through
 * Imaging and PDFs through Pdfium. Export renders each arranged page with masks painted from a
 * ReplacementPlan and writes to a hidden .partial file. It can then seal a recovery vault, and it
 * commits BATES numbers and moves the partial file into place while holding the project ledger
 * lock. Restore either swaps tokens back in edited text or returns the sealed original, and
 * records an archive entry. Merge, Split and Bundle stage their output beside the destination,
 * re-check source fingerprints before publishing, and delete staging files when a step fails.
 */
namespace JalriZa.Engine;

using JalriZa.Core;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Security;
using System.Buffers.Binary;
using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;

using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

public static class Documents
{
    /// <summary>
    /// Reads the file under the 32 MB cap and then parses it. When coordinates are given, ReadText
    /// rejects content or unit counts that no longer match them.
    /// </summary>
    public static TextDocument LoadText(string path, TextCoordinateContext? coordinates = null) => ReadText(ReadTextBytes(path), path, coordinates);
    /// <summary>
    /// Reads the bytes once and passes their hash to TextCoordinateContext.ForSource, so the
    /// context is built from the same content that is then parsed rather than from a second read of
    /// the file.
    /// </summary>
    internal static TextDocument LoadOwnedText(string source, LocalStore store, Job job)
    { var bytes = ReadTextBytes(source); return ReadText(bytes, source, TextCoordinateContext.ForSource(store, source, Recovery.Hash(bytes), job)); }
    /// <summary>
    /// Takes both the source path and the saved coordinate context from the job, so the job's mask
    /// positions are checked against the file as it is now.
    /// </summary>
    public static TextDocument LoadText(Job job) => LoadText(job.Source, TextCoordinateContext.For(job));
    internal static TextDocument LoadTextForReview(Job job) => LoadText(job);
    internal static TextDocument LoadTextForReview(string path, TextCoordinateContext? coordinates = null) => LoadText(path, coordinates);
    /// <summary>
    /// The order matters: path validation first, then the content hash, then parsing with the saved
    /// extraction version, then the unit count. Saved mask positions are offsets into units, so
    /// applying them to changed bytes or to a different unit split would mask the wrong text.
    /// </summary>
    internal static TextDocument ReadText(byte[] bytes, string path, TextCoordinateContext? coordinates = null)
    {
        coordinates?.Validate(path);
        // A hash mismatch means the source changed after the coordinates were saved, so old mask
        // positions are refused rather than applied.
        if (coordinates is not null && Recovery.Hash(bytes) != coordinates.Fingerprint)
            throw new InvalidDataException("文字來源已變更，未套用舊遮蔽位置。");
        // Without coordinates the Legacy extraction version is used, which keeps unit numbering
        // the same as for documents loaded with no saved job.
        var document = new TextDocument(bytes, Path.GetExtension(path), coordinates?.Version ?? TextExtractionVersion.Legacy);
        // When the saved context has no unit count (Units is null), only the hash check applies.
        if (coordinates is not null && coordinates.Units is {} expected && document.Units.Count != expected)
            throw new InvalidDataException("文字範圍與保存的工作不符。");
        return document;
    }
    /// <summary>
    /// The length is checked before reading, so an oversized file is never loaded. 32 * 1024 * 1024
    /// is 33,554,432 bytes, and a file of exactly that size is accepted.
    /// </summary>
    internal static byte[] ReadTextBytes(string path)
        => new FileInfo(path).Length <= 32 * 1024 * 1024
            ? File.ReadAllBytes(path)
            : throw new InvalidDataException("文字與 Office 文件上限 32 MB，請拆分或轉 PDF。");
    public static DocumentInfo Info(string path) => Info(path, null);
    /// <summary>
    /// Dispatches by format in a fixed order: supported text formats first, then images, then .pdf
    /// by extension (case-insensitive). Any other file throws.
    /// </summary>
    public static DocumentInfo Info(string path, TextCoordinateContext? coordinates)
    {
        if (TextDocument.Supports(path)) return LoadText(path, coordinates).Info;
        if (Imaging.Supports(path))
        {
            // Only the page size is needed, so the image is read with a 100-pixel maximum edge,
            // and it is reported as one page of kind "image".
            var image = Imaging.Read(path, 100);
            return new DocumentInfo(1, image.PageWidth, image.PageHeight, "image", 0, 0);
        }
        return Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase) ? Pdfium.Info(path) :
           throw new InvalidDataException("請開啟 PDF、JPG、PNG、ODT、DOCX、XLSX、PPTX 或 UTF-8 文字文件。");
    }
    /// <summary>
    /// For images the page index is ignored. Everything else is rendered by Pdfium with no
    /// compression settings.
    /// </summary>
    public static Raster Render(string path, int page, int maxEdge) => Imaging.Supports(path) ? Imaging.Read(path, maxEdge) :
        Pdfium.Render(path, page, maxEdge, null);
    /// <summary>
    /// The folder is chosen in this order: the argument, then the saved output directory setting,
    /// then the source file's own folder; it is created if missing. The extension defaults to the
    /// source's extension.
    /// </summary>
    public static string OutputName(string source, string suffix, string? extension = null, string? folder = null)
    {
        folder ??= new LocalStore().LoadSettings().OutputDirectory ?? Path.GetDirectoryName(Path.GetFullPath(source))!; Directory.CreateDirectory(folder);
        extension ??= Path.GetExtension(source); var stem = Path.GetFileNameWithoutExtension(source) + suffix;
        // Tries unsuffixed first, then _2, _3 and so on. For example, source a.pdf with suffix _x
        // gives a_x.pdf, then a_x_2.pdf, skipping any name already taken by a file or a directory.
        for (var serial = 1; ; serial++)
        {
            var direct = Path.Combine(folder, stem + (serial == 1 ? "" : "_" + serial) + extension);
            if (!File.Exists(direct) && !Directory.Exists(direct)) return direct;
        }
    }
    /// <summary>
    /// FileMode.CreateNew makes the call throw when the path already exists, so this never replaces
    /// a file.
    /// </summary>
    public static void WriteNew(string path, byte[] bytes)
    {
        using var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        // Flush(true) pushes the bytes to disk before returning. On failure the stream is closed
        // before deletion so that no truncated file is left behind.
        try { file.Write(bytes); file.Flush(true); }
        catch { file.Dispose(); File.Delete(path); throw; }
    }

    /// <summary>
    /// Picks the pixel source for one arranged item: a copied page from the arrangement at 2400
    /// pixels, a blank page, or the source PDF page. Without compression a blank page is 1600
    /// pixels. With compression its edge is ceil(max(width, height) * dpi / 72), clamped to
    /// 1..4000; for example, 792 points at 150 dpi gives 1650.
    /// </summary>
    internal static Raster RedactedPage(Job job, RedactedPageArrangement arrangement,
        PdfPageArrangementItem item, ReplacementPlan plan, CancellationToken token,
        PdfCompression? compression = null)
    {
        var page = item.Copied is { } copied ? arrangement.Copies.Render(copied, 2400, true, token, compression)
            : item.Blank is { } blank ? Imaging.Blank(blank, compression is null ? 1600 : (int)Math.Clamp(
                Math.Ceiling(Math.Max(blank.Width, blank.Height) * compression.Dpi / 72d), 1, 4000))
            : Pdfium.Render(job.Source, item.SourcePage, 2400, compression);
        // Job masks are painted only on items that map to a source page. The scale is the rendered
        // long edge divided by 2400, so mask geometry defined at 2400 pixels fits smaller renders;
        // a 1200-pixel page gives 0.5.
        if (item.SourcePage >= 0)
            Imaging.Paint(page, job.Pages[item.SourcePage],
                mask => plan.For(mask, false), null, Math.Max(page.Width, page.Height) / 2400d);
        return page;
    }

    /// <summary>
    /// Validates the option combination, takes the project's BATES lock when numbering is
    /// requested, and writes the output to a temporary partial file by source type. It then
    /// re-validates the source, optionally seals a recovery vault, commits numbers and moves the
    /// partial file into place. The partial file is deleted on every path.
    /// </summary>
    public static async Task<ExportResult> Export(Job job, string? output, string? password, CancellationToken token,
        string? recoveryOutput = null, PDFWorkspaceSelection? selection = null,
        BatesNumbering? numbering = null, PdfPageMarkings? markings = null,
        PdfCompression? compression = null, string? previewProof = null)
    {
        var store = new LocalStore();
        compression?.Validate();
        // Compression excludes both markings and numbering, and markings exclude numbering, so at
        // most one of the three applies to an export.
        if (compression is not null && (markings is not null || numbering is not null))
            throw new InvalidDataException("請分別另存壓縮或標示副本。");
        markings = markings?.Validated(); if (markings is not null && numbering is not null)
            throw new InvalidDataException("請分別另存卷證編號或頁面標示副本。");
        // Any of the three options needs a PDF source, no workspace selection, and either no
        // output path or a .pdf output path.
        if ((numbering is not null || markings is not null || compression is not null) &&
            (!Path.GetExtension(job.Source).Equals(".pdf", StringComparison.OrdinalIgnoreCase) ||
             selection is not null || output is not null && !Path.GetExtension(output).Equals(".pdf", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("請使用 PDF 文件及 PDF 輸出。");
        if (selection is not null && !Path.GetExtension(job.Source).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("工作區選頁只適用 PDF。");
        var projects = new Projects(store);
        // The project owner is looked up only for numbered exports. A job already tied to a
        // different project is refused so that numbers are not drawn from the wrong case.
        var owner = numbering is null ? null : projects.Owner(job.Fingerprint);
        if (numbering is not null && job.ProjectId is not null && owner != job.ProjectId)
            throw new InvalidDataException("文件案件已變更，請重新開啟。");
        // A ledger exists only when numbering is requested and the fingerprint has an owner.
        // Guid.Parse throws if the stored owner is not a GUID.
        var ledger = owner is null ? null : new ProjectBatesLedger(store.Root, Guid.Parse(owner!));
        // Keep a BATES range contiguous throughout output write and number commit.
        using var caseLock = ledger is null ? null : await ledger.Lock(token);
        // The licence check uses document info computed under the job's own coordinates, so a
        // changed text source fails here before any output is made.
        new Licensing(store).Require(Info(job.Source, TextCoordinateContext.For(job)));
        job.ValidateExport(false, store); await LocalStore.ValidateSource(job, token);
        var settings = store.LoadSettings();
        // The default suffix is chosen in precedence order: compression, page markings, numbering,
        // reversible text coding, then plain redaction.
        output ??= OutputName(job.Source, compression is not null ? "_去識別化_壓縮" :
            markings is not null ? "_去識別化_頁面標示" :
            numbering is not null ? "_去識別化_卷證編號" :
            TextDocument.Supports(job.Source) && job.UsesReversible ? "_AI編碼" : "_去識別化", null, settings.OutputDirectory);
        output = Path.GetFullPath(output);
        // The path comparison ignores case, so the same source path written with different casing
        // is still refused as the output.
        if (File.Exists(output) || output.Equals(Path.GetFullPath(job.Source), StringComparison.OrdinalIgnoreCase))
            throw new IOException("不覆寫原檔或既有文件。");
        var entries = new List<RecoveryEntry>();
        // Only text documents whose job uses reversible tokens produce a recovery vault. For all
        // other sources the vault path is computed but never written.
        var reversible = TextDocument.Supports(job.Source) && job.UsesReversible;
        var plan = new ReplacementPlan(job, store); entries = plan.Entries;
        // The default vault path is a random file under the store's Recovery folder, so repeated
        // exports do not collide.
        var vault = Path.GetFullPath(recoveryOutput ?? Path.Combine(store.Root, "Recovery", "JalriZa-" + Guid.NewGuid().ToString("N") + ".lrrestore"));
        // The vault may not coincide with either the output or the source. Otherwise writing it
        // would destroy one of them.
        if (reversible && (vault.Equals(output, StringComparison.OrdinalIgnoreCase) ||
                           vault.Equals(Path.GetFullPath(job.Source), StringComparison.OrdinalIgnoreCase)))
            throw new IOException("還原檔不能覆寫原檔或去識別化副本。");
        if (reversible) Directory.CreateDirectory(Path.GetDirectoryName(vault)!);
        if (reversible && File.Exists(vault)) throw new IOException("還原檔已存在。");
        // The partial file goes into the JALRIZA_JOB_TEMP folder when that variable is set, and
        // into the output folder otherwise. It has a random name and is removed in the finally
        // block.
        var tmp = Path.Combine(Environment.GetEnvironmentVariable("JALRIZA_JOB_TEMP") ?? Path.GetDirectoryName(output)!,
            ".jalriza-" + Guid.NewGuid().ToString("N") + ".partial");
        try
        {
            byte[]? recovery = null;
            // A page arrangement exists only for PDF sources. Text and image exports have none.
            var arrangement = Path.GetExtension(job.Source).Equals(".pdf", StringComparison.OrdinalIgnoreCase)
                ? new RedactedPageArrangement(job, selection) : null;
            // The preview proof ties the export to what the user last previewed. For non-PDF
            // sources the proof is null, so passing any preview proof there throws.
            if (previewProof is not null && previewProof != arrangement?.Proof)
                throw new InvalidDataException("預覽後頁面安排或遮蔽已變更，請更新預覽。");
            Action? commitNumbers = null;
            // Prepare returns the resolved numbering and a commit action. Numbers are reserved
            // under the lock but only committed after every check, just before the output is
            // moved.
            if (ledger is not null)
                (numbering, commitNumbers) = ledger.Prepare(caseLock!, numbering, arrangement!.Pages.Length, job.Fingerprint);
            if (TextDocument.Supports(job.Source))
            {
                var document = LoadText(job);
                // Text and Office sources are rewritten through TextDocument with the plan's
                // replacements and written in one piece with WriteNew.
                WriteNew(tmp, document.Write(OutputPreview.OfficeChanges(document, job, plan), false));
            }
            else if (Imaging.Supports(job.Source))
            {
                // The image is read with a maximum edge of 10000 pixels, painted with the masks of
                // page 0, and encoded by the output extension.
                var page = Imaging.Read(job.Source, 10000);
                Imaging.Paint(page, job.Pages[0], m => plan.For(m, TextDocument.Supports(job.Source)));
                WriteNew(tmp, Imaging.Encode(page, Path.GetExtension(output).ToLowerInvariant()));
            }
            else
            {
                // Write pages incrementally so a long output need not sit in memory.
                using var stream = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                using var raster = new RasterPdf(stream);
                // numbers is an inclusive range of 1-based page positions. For example, Item1 = 3
                // and Item2 = 5 stamps pages 3, 4 and 5 with labels 0, 1 and 2, because the label
                // index is number - Item1.
                var numbers = numbering?.Resolve(arrangement!.Pages.Length);
                var number = 0;
                foreach (var item in arrangement!.Pages)
                {
                    token.ThrowIfCancellationRequested();
                    var page = RedactedPage(job, arrangement, item, plan, token, compression);
                    // Compressed pages skip the numbering counter entirely. This is consistent
                    // because numbering and markings were rejected together with compression
                    // earlier.
                    if (compression is not null)
                        raster.AddCompressed(PdfCompressionRenderer.Encode(page, item.ClockwiseDegrees, compression));
                    else
                    {
                        number++;
                        // For pages rotated by 90 or 270 degrees the stamp width comes from the
                        // page height, so the band spans the page as it is displayed.
                        var stamp = numbers is null || number < numbers.Value.Item1 || number > numbers.Value.Item2 ? null :
                            BatesStamp.Create(numbering!, numbering!.Label(number - numbers.Value.Item1),
                                item.ClockwiseDegrees is 90 or 270 ? page.PageHeight : page.PageWidth);
                        // With markings, PageMarkingRenderer paints the page and supplies the
                        // bands. Otherwise the single BATES stamp is used, or none.
                        List<BatesStamp>? markers = markings is null
                            ? stamp is null ? null : [stamp]
                            : PageMarkingRenderer.Paint(page, item.ClockwiseDegrees, markings, number, arrangement.Pages.Length);
                        raster.Add(page, clockwiseDegrees: item.ClockwiseDegrees, bands: markers);
                    }
                }
                // Finish completes the PDF, and Flush(true) forces it to disk before the
                // validations that follow.
                raster.Finish();
                stream.Flush(true);
            }
            // The source and arrangement are checked again after writing, so an output built from
            // a file that changed mid-export is not published.
            await LocalStore.ValidateSource(job, token); arrangement?.ValidateCurrent();
            if (reversible)
            {
                var original = await File.ReadAllBytesAsync(job.Source, token);
                // The cap is 256 * 1024 * 1024 = 268,435,456 bytes, checked after reading.
                if (original.Length > 256 * 1024 * 1024)
                    throw new InvalidDataException("可逆原檔上限 256 MB，請改用純遮蔽或分割。");
                var edited = await File.ReadAllBytesAsync(tmp, token);
                // The payload holds format version 1, the lower-case extension without its dot,
                // the original bytes, hashes of the original and of the written partial file, and
                // the plan entries. It is sealed with the given password.
                recovery = Recovery.Seal(
                    new RecoveryPayload(1, Path.GetExtension(job.Source).TrimStart('.').ToLowerInvariant(), original,
                        Recovery.Hash(original), Recovery.Hash(edited), entries), password);
            }
            token.ThrowIfCancellationRequested();
            if (recovery is not null)
            {
                // The vault is written before the output is published. It is reopened with the
                // same password and registered, and the vault file is deleted if either step
                // throws.
                WriteNew(vault, recovery);
                try { new RecoveryIndex(store).Register(vault, Recovery.Open(recovery, password), Path.GetFileName(job.Source), job.ProjectId); }
                catch { File.Delete(vault); throw; }
            }
            try
            {
                // The owner is checked again under the lock, just before the numbers are
                // committed.
                if (numbering is not null && projects.Owner(job.Fingerprint) != owner)
                    throw new IOException("文件案件已變更，請重新開啟。");
                commitNumbers?.Invoke();
                // File.Move without the overwrite flag throws if a file appeared at the output
                // path after the earlier check, and the vault is then removed.
                File.Move(tmp, output);
            }
            catch { if (recovery is not null) File.Delete(vault); throw; }
            var committedOutput = output;
            var committedRecovery = reversible ? vault : null;
            // No proof is recorded for workspace selections. PDFs use the arrangement proof, and
            // other sources capture one from the job.
            var committedProof = selection is null ? arrangement?.Proof ?? ExportProof.Capture(job, store) : null;
            // Label(0) is the label given to the first stamped page, reported back to the caller.
            var committedNumberLabel = numbering?.Label(0);
            return new ExportResult(committedOutput, committedRecovery, Proof: committedProof, FirstLabel: committedNumberLabel);
        }
        finally
        { if (File.Exists(tmp)) File.Delete(tmp); }
    }
    /// <summary>
    /// Sorts spans by start, longer first when starts tie, and compares each span only with the
    /// last span kept. A span inside it is dropped; a span that crosses its end throws. For
    /// example, (0,5) then (2,2) keeps (0,5); (0,5) then (3,4) ends at 7 and throws; (0,5) then
    /// (5,2) only touches it, so both are kept.
    /// </summary>
    public static List<SpanEdit> Coalesce(IEnumerable<SpanEdit> spans)
    {
        var result = new List<SpanEdit>();
        foreach (var span in spans.OrderBy(e => e.Start).ThenByDescending(e => e.Length))
        {
            if (result.Count > 0 && result[^1].Start + result[^1].Length > span.Start)
            {
                if (span.Start + span.Length > result[^1].Start + result[^1].Length) throw new InvalidDataException("遮蔽範圍交錯，請先取消其中一個。");
                continue;
            }
            result.Add(span);
        }
        return result;
    }
    public static async Task<string> RestoreProject(string edited, string projectId, string output, CancellationToken token, LocalStore? store = null)
        => (await RestoreProjectDetailed(edited, projectId, output, token, store)).Path;
    /// <summary>
    /// Restores using the project's own identity table instead of a vault. The project must appear
    /// exactly once, or Single throws. The optional signature and hash bind the call to the mapping
    /// and the file the user confirmed.
    /// </summary>
    public static async Task<ExportResult> RestoreProjectDetailed(string edited, string projectId, string output,
        CancellationToken token, LocalStore? store = null,
        string? expectedHash = null, string? expectedProjectSignature = null)
    {
        store ??= new LocalStore();
        // When the archive setting is unset, archiving is treated as enabled.
        var enabled = store.LoadSettings().ArchiveExports ?? true;
        var project = new Projects(store).List().Single(p => p.Id == projectId);
        if (expectedProjectSignature is not null &&
            RestoreApproval.ProjectBinding(project) != expectedProjectSignature)
            throw new IOException("案件對照已變更，請重新確認。");
        var input = await ReadRestoreText(edited, token);
        var digest = Recovery.Hash(input);
        if (expectedHash is not null && digest != expectedHash)
            throw new IOException("來源已變更，請重新選擇還原對照。");
        // Every project identity becomes a candidate token, so any project token in the edited
        // text is replaced by its original.
        var entries = project.Identities.Select(i => new RecoveryEntry(i.Token, i.Original)).ToArray();
        var bytes = RestoreEdited(ReadRecoveryText(input, edited), entries, token);
        output ??= OutputName(edited, "_已還原含個資");
        return await CommitRestored(store, enabled, edited, digest, output, bytes, project.Id, project.Name, token);
    }

    public static async Task<string> Restore(string edited, string? vault, string? output, string? password, bool exact, CancellationToken token)
        => (await RestoreDetailed(edited, vault, output, password, exact, token)).Path;
    /// <summary>
    /// In exact mode the file's fingerprint must equal the redacted hash stored in the vault, and
    /// the sealed original is returned unchanged. Otherwise the edited text is parsed and its
    /// tokens are replaced with the vault entries.
    /// </summary>
    public static async Task<ExportResult> RestoreDetailed(string edited, string? vault, string? output, string? password,
        bool exact, CancellationToken token, LocalStore? store = null,
        string? expectedHash = null, string? expectedVaultHash = null, string? projectId = null)
    {
        store ??= new LocalStore();
        var enabled = store.LoadSettings().ArchiveExports ?? true;
        // An unknown project id leaves the project null, and the restore is archived without
        // project details.
        var project = projectId is null ? null : new Projects(store).List().SingleOrDefault(p => p.Id == projectId);
        // Text is read only for token restoration. Exact mode hashes the file directly with
        // LocalStore.Fingerprint.
        var input = exact ? null : await ReadRestoreText(edited, token);
        var sourceHash = exact ? await LocalStore.Fingerprint(edited, token) : Recovery.Hash(input);
        if (expectedHash is not null && sourceHash != expectedHash)
            throw new IOException("來源已變更，請重新選擇還原對照。");
        var vaultBytes = await File.ReadAllBytesAsync(vault!, token);
        // The optional vault hash makes sure the vault is the one the user selected before it is
        // decrypted.
        if (expectedVaultHash is not null && Recovery.Hash(vaultBytes) != expectedVaultHash) throw new IOException("還原檔已變更，請重新選擇。");
        var payload = Recovery.Open(vaultBytes, password);
        byte[] restored;
        if (exact)
        {
            if (sourceHash != payload.RedactedHash) throw new InvalidDataException("文件與還原檔不符，停止完整還原。");
            restored = payload.Original; output ??= OutputName(edited, "_還原原檔", "." + payload.FileExtension);
        }
        else
        {
            restored = RestoreEdited(ReadRecoveryText(input!, edited), payload.Entries, token);
            output ??= OutputName(edited, "_已還原含個資");
        }
        // This also applies to a caller-supplied output path, so an exact restore always keeps the
        // original format's extension.
        if (exact && !Path.GetExtension(output).Equals("." + payload.FileExtension, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("副檔名須與原檔格式一致。");
        return await CommitRestored(store, enabled, edited, sourceHash, output!, restored, project?.Id, project?.Name, token);
    }

    /// <summary>
    /// Builds a token-to-original lookup (ToDictionary throws on duplicate tokens) and a regex that
    /// matches the listed tokens. For each unit it counts restorable tokens through
    /// Recovery.RestoreText and records each match as a span keyed by unit id. It throws when
    /// nothing was restorable, then writes the document with the spans applied.
    /// </summary>
    internal static byte[] RestoreEdited(TextDocument document, IReadOnlyList<RecoveryEntry> entries, CancellationToken token)
    {
        document = document.ForRecovery();
        var lookup = entries.ToDictionary(e => e.Token, e => e.Original);
        var pattern = RecoveryTokens.MatchingPattern(entries.Select(e => e.Token));
        var selected = new Dictionary<int, List<SpanEdit>>();
        var restored = 0;
        foreach (var unit in document.Units)
        {
            token.ThrowIfCancellationRequested(); Recovery.RestoreText(unit.Text, entries, ref restored);
            // The lookup by m.Value assumes the pattern matches only tokens present in the
            // entries; any other match would throw KeyNotFoundException.
            var spans = Regex.Matches(unit.Text, pattern).Select(m => new SpanEdit(m.Index, m.Length, m.Value, lookup[m.Value])).ToList();
            if (spans.Count > 0) selected[unit.Id] = spans;
        }
        if (restored == 0) throw new InvalidDataException("文件沒有可還原的代號。");
        token.ThrowIfCancellationRequested(); return document.Write(selected, false);
    }
    /// <summary>
    /// The size is checked from file metadata before any bytes are read.
    /// </summary>
    private static async Task<byte[]> ReadRestoreText(string source, CancellationToken token)
        => new FileInfo(source).Length > 32 * 1024 * 1024
            ? throw new InvalidDataException("文字與 Office 文件上限 32 MB，請拆分或轉 PDF。") :
            await File.ReadAllBytesAsync(source, token);
    /// <summary>
    /// Checks the byte length again because the caller may pass bytes from anywhere. .docx files
    /// are parsed with the WordControlsV1 version and all other formats with Legacy, and the result
    /// is converted to its recovery form.
    /// </summary>
    internal static TextDocument ReadRecoveryText(byte[] input, string source)
        => input.Length > 32 * 1024 * 1024
            ? throw new InvalidDataException("文字與 Office 文件上限 32 MB，請拆分或轉 PDF。")
            : new TextDocument(input, Path.GetExtension(source),
                Path.GetExtension(source).Equals(".docx", StringComparison.OrdinalIgnoreCase)
                    ? TextExtractionVersion.WordControlsV1 : TextExtractionVersion.Legacy).ForRecovery();
    /// <summary>
    /// Re-fingerprints the source and refuses to write if it differs from the hash taken when the
    /// input was read. It then creates the output with WriteNew and asks the archiver to record it,
    /// passing the settings flag.
    /// </summary>
    private static async Task<ExportResult> CommitRestored(LocalStore store, bool enabled, string source,
        string sourceHash, string output, byte[] bytes, string? projectId, string? projectName, CancellationToken token)
    {
        if (await LocalStore.Fingerprint(source, token) != sourceHash)
            throw new IOException("來源已變更，請重新還原。");
        token.ThrowIfCancellationRequested(); WriteNew(output, bytes);
        // The record holds version 1, a new GUID, a UTC timestamp with milliseconds, full paths,
        // the source hash, the project details, and the hash and length of the restored bytes.
        var archive = await new ExportArchiver(store.Root).Finish(enabled, () => Task.FromResult(new ExportArchiveRecord(
            1, Guid.NewGuid().ToString("D"),
            DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture),
            Path.GetFullPath(source), sourceHash, projectId, projectName, Path.GetFullPath(output), Recovery.Hash(bytes), bytes.LongLength,
            "restored", "notApplicable", null)));
        return new ExportResult(output, Archive: archive);
    }

    /// <summary>
    /// Rebuilds each kept source page line by line, replacing mask text with tokens or
    /// placeholders. Every enabled mask must be found on its page, or the export stops. An optional
    /// unencrypted recovery file is written first and is deleted if the Markdown write fails.
    /// </summary>
    public static async Task<string> Markdown(Job job, string? output, CancellationToken token,
        Action? validateBeforeWrite = null)
    {
        new Licensing(new LocalStore()).Require(Info(job.Source));
        job.ValidateExport(false, null);
        // Pasted pages have no text mapping, and a selection of only blank pages has nothing to
        // convert, so both are refused for PDFs.
        if (Path.GetExtension(job.Source).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            var selected = OutputPageSelection.Resolve(job, null);
            if (selected.Any(p => p.Copied is not null))
                throw new InvalidOperationException("貼入頁面的文字尚未接入 Markdown；請先匯出 PDF，避免遺漏內容。");
            if (!selected.Any(p => p.SourcePage >= 0))
                throw new InvalidOperationException("保留的空白頁沒有可轉換成 Markdown 的文字。");
        }
        await LocalStore.ValidateSource(job, token);
        var projects = new Projects(new LocalStore());
        var entries = new List<RecoveryEntry>();
        var builder = new StringBuilder();
        // Only items that map to a source page are converted, in the selection's output order.
        foreach (var page in OutputPageSelection.Resolve(job, null).Where(item => item.SourcePage >= 0).Select(item => job.Pages[item.SourcePage]))
        {
            if (page.Lines is null || page.Lines.Count == 0)
                throw new InvalidOperationException($"第 {page.Number + 1} 頁沒有辨識文字，請先辨識或移除。");
            var locatedMasks = new HashSet<string>();
            builder.AppendLine($"<!-- 第 {page.Number + 1} 頁 -->");
            foreach (var line in page.Lines)
            {
                var spans = new List<SpanEdit>();
                foreach (var mask in page.Masks.Where(m => m.Enabled))
                {
                    // A mask with no text cannot be matched against OCR lines, so it aborts the
                    // export rather than leave that content unmasked.
                    if (string.IsNullOrEmpty(mask.Text))
                        throw new InvalidOperationException("含有人工影像補框，無法可靠對應 Markdown 原文，請先以文字標記確認。");
                    var start = 0;
                    // Searches ordinally and resumes after each hit. Because the mask text is
                    // never empty here, the loop always advances.
                    while ((start = line.Text.IndexOf(mask.Text, start, StringComparison.Ordinal)) >= 0)
                    {
                        // A text hit counts only where its located box overlaps the mask's box, so
                        // the same word elsewhere on the page is left alone.
                        if (Overlaps(Detection.Locate(line, start, mask.Text.Length, mask.Kind).Bounds, mask.Bounds))
                        {
                            locatedMasks.Add(mask.Id);
                            string replacement;
                            if (TextDocument.Supports(job.Source) && job.UsesReversible)
                            {
                                var identity = projects.Resolve(job, mask);
                                replacement = identity.Token;
                                if (!entries.Any(e => e.Token == identity.Token))
                                    entries.Add(new RecoveryEntry(identity.Token, identity.Original));
                            }
                            else replacement = mask.Kind == "name" ? Review.DisplayName(job, mask) : "〔已遮蔽〕";
                            spans.Add(new SpanEdit(start, mask.Text.Length, mask.Text, replacement));
                        }
                        start += mask.Text.Length;
                    }
                }
                // Spans are applied from the highest start down, so earlier offsets stay valid
                // after each replacement changes the line's length.
                var text = line.Text; foreach (var span in Coalesce(spans).OrderByDescending(e => e.Start))
                    text = text.Remove(span.Start, span.Length).Insert(span.Start, span.Replacement);
                builder.AppendLine(text);
            }
            // Each enabled mask must have matched at least one line on this page. Otherwise some
            // masked content would appear in clear text.
            if (page.Masks.Any(m => m.Enabled && !locatedMasks.Contains(m.Id)))
                throw new InvalidOperationException("有標記無法對應 Markdown 原文，請先檢查或改匯出 PDF。");
            builder.AppendLine();
        }
        output ??= OutputName(job.Source, "_去識別化", ".md");
        var exportedText = builder.ToString();
        var data = Encoding.UTF8.GetBytes(exportedText);
        await LocalStore.ValidateSource(job, token);
        token.ThrowIfCancellationRequested(); validateBeforeWrite?.Invoke();
        // The recovery file is written only when reversible tokens were used. It is sealed without
        // a password, and the original is checked against the job fingerprint first.
        if (entries.Count > 0)
        {
            var originalBytes = await File.ReadAllBytesAsync(job.Source, token);
            if (Recovery.Hash(originalBytes) != job.Fingerprint)
                throw new IOException("原文件已變更，未輸出文字。");
            var payload = new RecoveryPayload(1, Path.GetExtension(job.Source).TrimStart('.'),
                originalBytes, Recovery.Hash(originalBytes), Recovery.Hash(data), entries);
            WriteNew(output + ".lrrestore", Recovery.Seal(payload, null));
        }
        try
        {
            // The source is validated once more right before the Markdown file is created, after
            // the recovery file already exists.
            await LocalStore.ValidateSource(job, token); token.ThrowIfCancellationRequested();
            validateBeforeWrite?.Invoke(); WriteNew(output, data);
        }
        catch { if (entries.Count > 0) File.Delete(output + ".lrrestore"); throw; }
        return output;
    }
    /// <summary>
    /// The inequalities are strict, so boxes that only share an edge do not overlap: a box at X = 0
    /// with width 10 and a box at X = 10 give 10 &lt; 10, which is false.
    /// </summary>
    public static bool Overlaps(Box a, Box b) => a.X < b.X + b.Width && b.X < a.X + a.Width && a.Y < b.Y + b.Height && b.Y < a.Y + a.Height;

    public static async Task<string> Merge(string[] sources, string output, CancellationToken token,
        string[]? expectedFingerprints = null)
    {
        // Needs at least two sources and a new output path that matches none of the sources,
        // comparing full paths without regard to case.
        if (sources.Length < 2 || File.Exists(output) || sources.Any(s => Path.GetFullPath(s).Equals(Path.GetFullPath(output), StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("請選擇至少兩份來源與新輸出檔名。");
        // Sources are fingerprinted in order, and the optional expected list must match that order
        // exactly.
        var fingerprints = new List<string>(); foreach (var source in sources) fingerprints.Add(await LocalStore.Fingerprint(source, token));
        if (expectedFingerprints is not null && !expectedFingerprints.SequenceEqual(fingerprints)) throw new IOException("來源已變更，未合併。");
        var infos = sources.Select(Info).ToArray();
        if (infos.Any(i => i.Kind != "pdf")) throw new InvalidOperationException("合併只接受 PDF。");
        // The licence is checked against the total page count of all sources together.
        new Licensing(new LocalStore()).Require(new DocumentInfo(infos.Sum(i => i.Pages), 0, 0, "pdf"));
        var items = new List<OutlineItem>(); var snapshots = new Dictionary<string, DocumentOutline>(); var offset = 0;
        for (var i = 0; i < sources.Length; ++i)
        {
            token.ThrowIfCancellationRequested();
            var fingerprint = fingerprints[i];
            // Outlines are cached by fingerprint, so a file listed twice is read once. Each copy
            // of its entries still gets fresh ids.
            if (!snapshots.TryGetValue(fingerprint, out var outline))
                snapshots.Add(fingerprint, outline = await PdfBookmarks.ForAssembly(sources[i], fingerprint, infos[i].Pages, token));
            // Bookmark pages are shifted by the pages of the sources before them. For a 3-page
            // file followed by a 5-page file, the second file's page 0 becomes page 3.
            items.AddRange(outline.Entries.Select(x => x with { Id = Guid.NewGuid().ToString(), Page = x.Page + offset }));
            offset += infos[i].Pages; if (items.Count > 2000) throw new InvalidDataException("合併後目錄超過 2000 筆，請分批處理。");
        }
        return await Assemble(sources.Select((source, i) => (source, Enumerable.Range(0, infos[i].Pages).ToArray())).ToArray(), fingerprints.ToArray(), items.ToArray(), output, token);
    }

    public static async Task<string> Split(string source, int[] pages, string output, CancellationToken token,
        DocumentOutline? snapshot = null)
    {
        var fingerprint = await LocalStore.Fingerprint(source, token); var info = Info(source);
        new Licensing(new LocalStore()).Require(info);
        // Pages must be non-empty, distinct and within 0..Pages-1. Their order is kept, so the
        // split can also reorder pages.
        if (info.Kind != "pdf" || pages.Length < 1 || pages.Distinct().Count() != pages.Length ||
            pages.Any(p => p < 0 || p >= info.Pages) || File.Exists(output) ||
            Path.GetFullPath(output).Equals(Path.GetFullPath(source), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("拆分頁碼或新檔名無效。");
        var current = snapshot ?? await PdfBookmarks.ForAssembly(source, fingerprint, info.Pages, token);
        // A supplied outline snapshot must describe the current file's fingerprint and page count
        // before it is remapped.
        if (current.Fingerprint != fingerprint || current.PageCount != info.Pages) throw new IOException("來源已變更，未拆分。");
        var remapped = current.Remapped(pages, fingerprint);
        return await Assemble([(source, pages)], [fingerprint], remapped.Entries, output, token);
    }

    /// <summary>
    /// Reads the page labels of the chosen pages, copies those pages into a partial file with
    /// Pdfium, and validates the outline against that file. When there are bookmarks or labels, it
    /// rewrites the file through PdfSharp. It then reads the result back, verifies labels and
    /// bookmarks, re-checks the sources and moves the file into place. Both temporary files are
    /// removed in every case.
    /// </summary>
    private static async Task<string> Assemble((string Source, int[] Pages)[] sources, string[] fingerprints,
        OutlineItem[] items, string output, CancellationToken token)
    {
        var temporary = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(output))!,
            ".jalriza-" + Guid.NewGuid().ToString("N") + ".partial");
        var tagged = temporary + ".pdf";
        try
        {
            var labels = sources.SelectMany(input =>
            {
                var original = PdfPageLabels.Read(input.Source, token);
                // Labels are indexed by 0-based source page, in the order the pages will appear in
                // the output.
                return input.Pages.Select(page => original[page]);
            }).ToArray();
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            { Pdfium.CopyPages(sources, stream, token); stream.Flush(true); }
            var count = sources.Sum(s => s.Pages.Length);
            var result = new DocumentOutline(await LocalStore.Fingerprint(temporary, token), count, 1, 0, items);
            result.Validate();
            var ready = temporary;
            // When there are no bookmarks and no labels, the Pdfium copy is published as is.
            if (items.Length > 0 || labels.Any(l => l is not null))
            {
                using (var document = PdfReader.Open(temporary, PdfDocumentOpenMode.Modify))
                {
                    PdfBookmarks.Apply(document, items, token); PdfPageLabels.Apply(document, labels, token);
                    using var stream = new FileStream(tagged, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                    document.Save(stream, false); stream.Flush(true);
                }
                ready = tagged;
            }
            using (var reopened = PdfReader.Open(ready, PdfDocumentOpenMode.Import)) PdfPageLabels.Verify(reopened, labels, token);
            var readback = await PdfBookmarks.Read(ready, token);
            // Bookmarks are compared by title, page and level in order; ids are not compared.
            if (readback.Outline.PageCount != count ||
                !readback.Outline.Entries.Select(x => (x.Title, x.Page, x.Level)).SequenceEqual(items.Select(x => (x.Title, x.Page, x.Level))))
                throw new InvalidDataException("頁面整理的書籤驗證失敗。");
            // Sources are fingerprinted again after all writing, so a source changed during
            // assembly stops the publish.
            for (var i = 0; i < sources.Length; ++i)
                if (await LocalStore.Fingerprint(sources[i].Source, token) != fingerprints[i])
                    throw new IOException("來源 PDF 已變更，未輸出。");
            token.ThrowIfCancellationRequested(); File.Move(ready, output); return output;
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); if (File.Exists(tagged)) File.Delete(tagged); }
    }


    public static Task<string> Bundle(string projectId, string output, CancellationToken token)
        => CreateBundle(projectId, output, false, token);

    // Hold each selected document's revision lease through scan and copy.
    internal static async Task<string> CreateBundle(string projectId, string output, bool folder,
        CancellationToken token, Func<string, Stream, CancellationToken, Task>? copy = null)
    {
        // Refuses an existing file or folder at the output. The flow leases each selected
        // document, checks every export, builds a ZIP in memory with a token index and the
        // exported files, and verifies each entry's hash. It stages the bundle beside the output,
        // re-validates everything, then publishes inside a catalog update that rejects selection
        // changes.
        token.ThrowIfCancellationRequested(); if (File.Exists(output) || Directory.Exists(output)) throw new IOException("目的位置已存在，請選擇新名稱。");
        var store = new LocalStore();
        var projects = new Projects(store);
        var project = projects.List().Single(p => p.Id == projectId);
        var documentNames = project.SelectedWorkingDocuments();
        if (documentNames.Length == 0) throw new InvalidOperationException("尚未選定打包文件，請先選擇至少一份文件。");
        // The selection revision is captured now and compared inside the catalog callback, so a
        // bundle is published only for the selection it was built from.
        var contract = Projects.WorkingSelectionRevision(project);
        var held = new Dictionary<string, DocumentWorkScope>();
        var outputDirectory = Path.GetDirectoryName(Path.GetFullPath(output))!;
        // The same stage path becomes the ZIP file or, in folder mode, the extraction folder
        // before it is moved to the output.
        var stage = Path.Combine(outputDirectory, ".jalriza-bundle-" + Guid.NewGuid());
        var published = false;
        try
        {
            // Leases are taken in ordinal name order so every bundle acquires them in the same
            // order.
            foreach (var documentName in documentNames.Order(StringComparer.Ordinal))
            {
                token.ThrowIfCancellationRequested();
                // Hold each immutable work file's revision until scan and copy finish.
                held.Add(documentName, store.BeginWork(documentName));
            }
            // Jobs keep the selection's order, which sets the 001, 002 entry numbers. Leases are
            // keyed by document name, while the later check looks them up by job fingerprint, so
            // the two must be equal.
            var jobs = documentNames.Select(h => held[h].Store.Load(h) ?? throw new InvalidOperationException("案件有文件尚未完成處理。")).ToArray();
            // usedTokens collects every token listed in the index. sourceUsedTokens holds those
            // from a document's own masks, and sourceDisplays holds how tokens on pasted pages are
            // shown.
            var usedTokens = new HashSet<string>(); var sourceUsedTokens = new HashSet<string>(); var sourceDisplays = new Dictionary<string, string>(StringComparer.Ordinal);
            var handoffs = new Dictionary<string, AgentHandoff>();
            foreach (var j in jobs)
            {
                token.ThrowIfCancellationRequested();
                if (j.ProjectId != projectId) throw new InvalidDataException("文件與案件不符，未打包。");
                // Only enabled masks with text on kept source pages contribute tokens.
                foreach (var mask in OutputPageSelection.Resolve(j, store).Where(p => p.SourcePage >= 0)
                    .SelectMany(p => j.Pages[p.SourcePage].Masks)
                    .Where(mask => mask.Enabled && !string.IsNullOrEmpty(mask.Text)))
                {
                    var maskToken = projects.Resolve(j, mask).Token;
                    usedTokens.Add(maskToken); sourceUsedTokens.Add(maskToken);
                }
                new Licensing(store).Require(Info(j.Source));
                var handoff = AgentHandoff.Require(j, store, token);
                handoffs.Add(j.Fingerprint, handoff);
                usedTokens.UnionWith(handoff.CopiedTokens);
                foreach (var pair in handoff.CopiedDisplays)
                {
                    // A token shown two different ways across documents' pasted pages is refused,
                    // since the index can list only one display for it.
                    if (sourceDisplays.TryGetValue(pair.Key, out var existing) && existing != pair.Value)
                        throw new InvalidDataException("貼入頁人物代號顯示不一致。");
                    sourceDisplays[pair.Key] = pair.Value;
                }
                await LocalStore.ValidateSource(j, token);
                // Each document needs an existing last output whose fingerprint still matches and
                // whose export signature matches its current marks.
                if (j.LastOutput is not { } lastOutput || !File.Exists(lastOutput)
                    || j.LastOutputHash != await LocalStore.Fingerprint(lastOutput, token)
                    || !ExportProof.Matches(j, j.ExportSignature, store)) throw new InvalidOperationException("案件有未匯出或標記已改變的文件，請重新匯出。");
            }
            // The ZIP is built in memory so that every entry can be verified before anything is
            // written next to the output.
            using var zip = new MemoryStream();
            using (var archive = new System.IO.Compression.ZipArchive(zip, System.IO.Compression.ZipArchiveMode.Create, true))
            {
                using (var index = new StreamWriter(archive.CreateEntry("代號索引.md").Open(), new UTF8Encoding(false)))
                {
                    index.WriteLine("# 匿名代號索引\n請 AI 保留所有圓圈○、括號、序號與大小寫，不得把王○頭2改成王○頭或王O頭。短碼可能保留部分真名線索；只在此案件使用，供本機還原。此索引不包含完整原名對照。\n");
                    index.WriteLine($"本次包含案件選定的 {documentNames.Length} 份文件，另有 {project.Documents.Count - documentNames.Length} 份未納入；本資料夾不代表完整案卷。\n");
                    // Identities are listed in project order. Tokens found only on pasted pages
                    // use the handoff display and are listed alone when that display equals the
                    // token.
                    foreach (var identity in project.Identities.Where(i => usedTokens.Contains(i.Token)))
                    {
                        if (!sourceUsedTokens.Contains(identity.Token))
                        {
                            var display = sourceDisplays[identity.Token];
                            index.WriteLine(display == identity.Token ? $"- {identity.Token}" : $"- {display}：{identity.Token}");
                        }
                        else
                        {
                            // Names use the project's index display; other kinds get a generic
                            // label, so the index holds no full originals.
                            var display = identity.Kind == "name" ? Projects.IndexDisplay(project, identity) : "個資";
                            index.WriteLine($"- {display}：{identity.Token}");
                        }
                    }
                }
                for (var index = 0; index < jobs.Length; index++)
                {
                    token.ThrowIfCancellationRequested();
                    var outputEntry = archive.CreateEntry($"文件-{index + 1:D3}" + Path.GetExtension(jobs[index].LastOutput));
                    using var source = outputEntry.Open();
                    // A caller-supplied copy delegate replaces the plain file copy for each entry.
                    if (copy is not null)
                        await copy(jobs[index].LastOutput!, source, token);
                    else
                    {
                        using var expected = File.OpenRead(jobs[index].LastOutput!);
                        await expected.CopyToAsync(source, token);
                    }
                }
            }
            // Rewinding and reading the archive back lets each entry's SHA-256, as lower-case hex,
            // be compared with the recorded output hash. This catches an output that changed
            // between the check and the copy.
            zip.Position = 0;
            using (var archive = new System.IO.Compression.ZipArchive(zip, System.IO.Compression.ZipArchiveMode.Read, true))
            {
                for (var index = 0; index < jobs.Length; index++)
                {
                    using var entry = archive.GetEntry($"文件-{index + 1:D3}" + Path.GetExtension(jobs[index].LastOutput))!.Open();
                    if (Convert.ToHexStringLower(await SHA256.HashDataAsync(entry, token)) != jobs[index].LastOutputHash)
                        throw new IOException("複製時輸出文件發生變更，停止打包。");
                }
                Directory.CreateDirectory(outputDirectory);
                if (folder) System.IO.Compression.ZipFileExtensions.ExtractToDirectory(archive, stage);
            }
            // In ZIP mode the staged file is created with WriteNew, so an existing stage path
            // would throw rather than be replaced.
            if (!folder) WriteNew(stage, zip.ToArray());
            // After copying, each source, lease revision, handoff and export proof is checked
            // again before publishing.
            foreach (var job in jobs)
            {
                token.ThrowIfCancellationRequested(); await LocalStore.ValidateSource(job, token);
                held[job.Fingerprint].Store.RequireCurrent(job); handoffs[job.Fingerprint].ValidateCurrent(token);
                if (!ExportProof.Matches(job, job.ExportSignature, store)) throw new IOException("打包時頁面安排已變更，請重新匯出。");
            }
            // Publish the exact snapshot, not the case's later-mutable latest selection state.
            var changed = false;
            // The move happens inside the catalog callback after the revision check. The published
            // flag lets the catch block remove the output if a later step throws.
            store.Catalog("projects", (CaseCatalog catalog) =>
            {
                if (Projects.WorkingSelectionRevision(catalog.Projects.Single(p => p.Id == projectId)) != contract)
                    throw new IOException("打包時案件標記發生變更，請重新匯出。");
                token.ThrowIfCancellationRequested();
                if (folder) Directory.Move(stage, output); else File.Move(stage, output);
                published = true;
                return true;
            }, out changed);
            return output;
        }
        catch { if (published) { if (folder) Directory.Delete(output, true); else File.Delete(output); } throw; }
        finally
        {
            // The stage is removed whether it is a file or a folder, and the leases are released
            // even if that cleanup throws.
            try { if (File.Exists(stage)) File.Delete(stage); if (Directory.Exists(stage)) Directory.Delete(stage, true); }
            finally { foreach (var scope in held.Values) scope.Dispose(); }
        }
    }

}
