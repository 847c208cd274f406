/*
 * Turns one copy of an Office document into a cached PDF preview, with page layout and an optional
 * source map for the text. Render chooses the cache root and may prepare PowerPoint fields first,
 * mapping the result back to the original bytes. RenderPrepared finds or publishes a cache
 * generation for the content hash through a small JSON pointer file, and uses an exclusive lock
 * file to serialize rebuilds. RenderSnapshot does the actual conversion, or reads back a finished
 * snapshot, inside a directory named by the hash. Throughout, inputs are cloned, reparse points
 * are rejected and files are read under size limits.
 */
using System.Diagnostics;
using System.Text.Json;
using JalriZa.Core;

namespace JalriZa.Engine;

/// <summary>Materializes the complete user copy before any source-dependent decoder handles it.</summary>
internal static class OfficeDocumentRenderer
{
    /// <summary>
    /// Caps proof.json at 128 MiB, both when it is serialized after rendering and when ReadSnapshot
    /// reads it back.
    /// </summary>
    internal const int MaximumSnapshotBytes = 128 * 1024 * 1024;

    /// <summary>
    /// Evaluates to "office-document-v2", the same suffix RenderSnapshot gives its cache directory
    /// when layoutVersion is 2.
    /// </summary>
    internal static string CacheVersion => "office-document-v" + 2;

    /// <summary>
    /// Contents of the "-current.json" pointer: Source must equal the content hash and Id must be a
    /// 32-hex GUID naming the generation directory; Activate treats a null LayoutVersion as 1.
    /// </summary>
    internal sealed record Generation(
        int Version,
        string Source,
        string Extension,
        string Id,
        string Fingerprint,
        int Pages,
        int? LayoutVersion = null);

    /// <summary>
    /// Every cache inconsistency raises this same exception, so callers get one recoverable message
    /// whichever check failed.
    /// </summary>
    private static InvalidDataException Invalid()
        => new("Office 預覽快取不完整或已變更，請重新建立預覽；原檔與工作紀錄仍保留。");

    private static void NoLink(string path)
    {
        // Only the last path component is checked, and File.GetAttributes throws on a missing
        // path, so callers test existence first where the path may be absent.
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw Invalid();
    }

    /// <summary>
    /// Buffers a whole file in memory; replaceable adds FileShare.Delete so the pointer file can
    /// still be replaced or removed while it is open for reading.
    /// </summary>
    private static async Task<byte[]> Read(
        string path,
        int limit,
        CancellationToken token,
        bool replaceable = false)
    {
        NoLink(path);
        await using var input = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read | (replaceable ? FileShare.Delete : FileShare.None));
        // Empty files are rejected as well as oversized ones, so a zero-length pointer or proof
        // never reaches the deserializer.
        if (input.Length < 1 || input.Length > limit) throw Invalid();
        using var data = new MemoryStream();
        var buffer = new byte[65536];
        int count;
        while ((count = await input.ReadAsync(buffer, token)) > 0)
        {
            // The length check is repeated while reading because the file can grow after Length
            // was sampled.
            if (data.Length + count > limit) throw Invalid();
            data.Write(buffer, 0, count);
        }
        return data.ToArray();
    }

    /// <summary>Creates or reuses an atomic cache generation for one immutable Office copy.</summary>
    internal static async Task<OfficeRenderedLayout> Render(
        byte[] source,
        string extension,
        string root,
        CancellationToken token = default,
        string? executable = null,
        Action<int, int>? progress = null,
        bool rebuild = false,
        TextExtractionVersion version = TextExtractionVersion.Legacy,
        bool visualOnly = false)
    {
        token.ThrowIfCancellationRequested();
        // Works on its own copy, so changes the caller makes to the array later cannot alter the
        // bytes being hashed or rendered.
        source = (byte[])source.Clone();
        // Visual-only results go under a separate subdirectory, keeping them apart from full
        // results for the same hash.
        if (visualOnly) root = Path.Combine(root, "visual-only");
        if (!TextExtractionVersions.Supports(version, extension))
            throw new InvalidDataException("文字版本與預覽格式不符。");
        if (version == TextExtractionVersion.PowerPointFieldsV1)
        {
            // The prepared bytes are what gets rendered and cached; the source map is then
            // translated back onto the original bytes through the preparation.
            var prepared = PowerPointFieldPreparation.Create(source, token);
            var result = await RenderPrepared(
                prepared.Data,
                extension,
                root,
                token,
                executable,
                progress,
                rebuild,
                visualOnly);
            token.ThrowIfCancellationRequested();
            return result with
            {
                SourceMap = result.SourceMap?.ForOriginal(source, prepared, token),
                ExtractionVersion = version
            };
        }
        return await RenderPrepared(
            source,
            extension,
            root,
            token,
            executable,
            progress,
            rebuild,
            visualOnly) with { ExtractionVersion = version };
    }

    private static async Task<OfficeRenderedLayout> RenderPrepared(
        byte[] source,
        string extension,
        string root,
        CancellationToken token,
        string? executable,
        Action<int, int>? progress,
        bool rebuild,
        bool visualOnly)
    {
        token.ThrowIfCancellationRequested();
        source = (byte[])source.Clone();
        // Normalizes input such as ".DOCX" to "docx" before the allowlist check and before the
        // value becomes part of the cache key.
        extension = extension.TrimStart('.').ToLowerInvariant();
        if (extension is not ("docx" or "pptx" or "xlsx" or "odt")) throw Invalid();
        // The retention handle lives until the method returns, covering both the lock wait and the
        // publish.
        using var retained = OfficePreviewCache.Retain(root);
        Directory.CreateDirectory(root);
        NoLink(root);
        // Restricts the cache root to the owning user (read, write, execute) on Unix-like systems.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(root,
            UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var hash = Recovery.Hash(source);
        var key = hash + "-" + extension;
        // With key "<hash>-pptx", the pointer is "<hash>-pptx-current.json" and generations are
        // "<hash>-pptx-generation-<guid>".
        var pointer = Path.Combine(root, key + "-current.json");
        if (File.Exists(pointer)) NoLink(pointer);

        async Task<Generation?> ReadGeneration()
        {
            if (!File.Exists(pointer)) return null;
            var value = JsonSerializer.Deserialize<Generation>(
                await Read(pointer, 4096, token, true),
                Json.Options) ?? throw Invalid();
            // The pointer is accepted only if its version pair is known, it matches this hash and
            // extension, and its page count is between 1 and 2000.
            if (!OfficePreviewCache.KnownGeneration(value.Version, value.LayoutVersion)
                || value.Source != hash
                || value.Extension != extension
                || !Guid.TryParseExact(value.Id, "N", out _)
                || value.Pages is < 1 or > 2000) throw Invalid();
            return value;
        }

        async Task<OfficeRenderedLayout> Activate(Generation active)
        {
            var cache = Path.Combine(root, key + "-generation-" + active.Id);
            if (!Directory.Exists(cache)) throw Invalid();
            NoLink(cache);
            // Opens the generation in cached-only mode, so a missing snapshot throws instead of
            // rendering, and the snapshot must then match the pointer's fingerprint and page
            // count.
            var cached = await RenderSnapshot(
                source,
                extension,
                cache,
                token,
                executable,
                progress,
                active.LayoutVersion ?? 1,
                true,
                visualOnly);
            if (cached.Fingerprint != active.Fingerprint || cached.Pages != active.Pages) throw Invalid();
            return cached;
        }

        // Lock-free path: with no pointer, the snapshot is built straight in root; a layout-2
        // pointer is served as is; an older layout falls through to the locked upgrade.
        if (!rebuild)
        {
            var current = await ReadGeneration();
            if (current is null)
                return await RenderSnapshot(source, extension, root, token, executable, progress, 2, false, visualOnly);
            // A miss must never rewrite a valid atomic pointer; stale cores instead wait for the
            // required recognition generation. Unknown future data remains fail-closed immediately.
            if (current.LayoutVersion == 2)
                return await Activate(current);
        }

        var leasePath = Path.Combine(root, key + "-rebuild.lock");
        var timer = Stopwatch.StartNew();
        FileStream? lease = null;
        while (lease is null)
        {
            token.ThrowIfCancellationRequested();
            if (File.Exists(leasePath)) NoLink(leasePath);
            try
            {
                // Opening the lock file with FileShare.None is the cross-process mutex, and it is
                // released when the using block disposes the stream.
                lease = new FileStream(
                    leasePath,
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    FileShare.None);
            }
            catch (IOException ex)
            {
                // A forced rebuild gives up on the first conflict; other callers poll every 100 ms
                // for up to 180 seconds.
                if (rebuild || timer.Elapsed >= TimeSpan.FromSeconds(180))
                    throw new IOException("此文件預覽正在重新建立，請稍後再試。", ex);
                await Task.Delay(100, token);
            }
        }
        using (lease)
        {
            if (!rebuild)
            {
                // Re-read under the lock because the previous holder may already have published a
                // layout-2 generation, which is then returned without rendering again.
                var current = await ReadGeneration() ?? throw Invalid();
                var waited = await Activate(current);
                if (current.LayoutVersion == 2) return waited;
            }
            // Each rebuild renders into a new GUID-named directory, so readers of the current
            // generation never see partial files.
            var generationId = Guid.NewGuid().ToString("N");
            var fresh = Path.Combine(root, key + "-generation-" + generationId);
            var published = false;
            try
            {
                var result = await RenderSnapshot(
                    source,
                    extension,
                    fresh,
                    token,
                    executable,
                    progress,
                    2,
                    false,
                    visualOnly);
                token.ThrowIfCancellationRequested();
                // The generation binds both complete proof data and page-ordered PDF bytes.
                NoLink(root);
                NoLink(fresh);
                if (File.Exists(pointer)) NoLink(pointer);
                // The pointer is written only after the generation is complete and registered;
                // that switch is what makes the new generation visible.
                OfficePreviewCache.RegisterGeneration(root, fresh, hash, extension, generationId);
                LocalStore.Write(
                    pointer,
                    new Generation(
                        2,
                        hash,
                        extension,
                        generationId,
                        result.Fingerprint,
                        result.Pages,
                        2));
                published = true;
                return result;
            }
            finally
            {
                // If rendering, checks or the pointer write fail or are cancelled, the unpublished
                // generation directory is removed.
                if (!published && Directory.Exists(fresh)) Directory.Delete(fresh, true);
            }
        }
    }

    /// <summary>Produces the fixed PDF proof and native site layout from one isolated service.</summary>
    private static async Task<OfficeRenderedLayout> RenderSnapshot(
        byte[] source,
        string extension,
        string root,
        CancellationToken token,
        string? executable,
        Action<int, int>? progress,
        int layoutVersion = 2,
        bool cachedOnly = false,
        bool visualOnly = false)
    {
        token.ThrowIfCancellationRequested();
        source = (byte[])source.Clone();
        extension = extension.TrimStart('.').ToLowerInvariant();
        // The package is validated before NeedsDocumentPreview inspects it.
        if (extension == "pptx") OfficeRenderer.ValidatePackage(source);
        // All non-PowerPoint formats, and PowerPoint files that need no document preview, go
        // through OfficeRenderer and carry no source map.
        if (extension != "pptx" || !PowerPointTextFlow.NeedsDocumentPreview(source, token))
        {
            // OOXML, static PDF-only PowerPoint and ODT retain the existing official LibreOffice
            // renderer and cache without running cancellable callouts or animated exports.
            var pdf = await OfficeRenderer.Render(
                source,
                extension,
                root,
                token,
                executable,
                layoutVersion,
                cachedOnly);
            NoLink(pdf);
            var info = Pdfium.Info(pdf);
            if (info.Pages > 2000) throw new InvalidDataException("Office 預覽超過 2000 頁。");
            var fingerprint = await OfficeRevisionWorker.Hash(pdf, token);
            return new OfficeRenderedLayout(pdf, info.Pages, fingerprint, null);
        }
        var hash = Recovery.Hash(source);
        Directory.CreateDirectory(root);
        NoLink(root);
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(root, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // The directory name depends only on the hash and layout version, e.g.
        // "<hash>-office-document-v2", so any renderer of the same bytes targets the same place.
        var cache = Path.Combine(root, hash + "-office-document-v" + layoutVersion);
        if (Directory.Exists(cache)) return await ReadSnapshot();
        // In cached-only mode, a missing snapshot is a cache inconsistency rather than a cue to
        // render.
        if (cachedOnly) throw Invalid();

        // Each attempt writes into its own dot-prefixed scratch directory under the same root.
        var work = Path.Combine(root, ".document-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(work,
            UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Exception? failure = null;
        try
        {
            // A bounded owner proves the whole child process tree reaches platform cleanup rather
            // than relying only on PDFium's separate decoder limits.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            // The linked token cancels after 180 seconds or when the caller cancels, whichever
            // comes first.
            deadline.CancelAfter(TimeSpan.FromSeconds(180));
            var result = await PowerPointDocumentPreview.Render(
                source,
                work,
                deadline.Token,
                executable,
                progress);
            // The source map is checked before anything is written; ReadSnapshot derives it again
            // from the stored proof.
            if (visualOnly) OfficeNativeSourceMap.ValidateVisual(result, source, deadline.Token);
            else OfficeNativeSourceMap.Build(result, source, deadline.Token);
            var metadata = JsonSerializer.SerializeToUtf8Bytes(result, Json.Options);
            if (metadata.Length > MaximumSnapshotBytes) throw Invalid();
            var complete = Path.Combine(work, "complete");
            Directory.CreateDirectory(complete);
            await File.WriteAllBytesAsync(Path.Combine(complete, "proof.json"), metadata, deadline.Token);
            await File.WriteAllBytesAsync(Path.Combine(complete, "preview.pdf"), result.Data, deadline.Token);
            deadline.Token.ThrowIfCancellationRequested();
            try
            {
                // Both files are written to "complete" first and then moved in one rename, so the
                // cache directory appears with the proof and the PDF together.
                Directory.Move(complete, cache);
            }
            catch (IOException) when (Directory.Exists(cache))
            {
                // A competing renderer won the validated digest; use that single cache winner.
            }
            // Even a fresh result is re-read from the cache, so callers get the same verified path
            // and fingerprint as on a cache hit.
            return await ReadSnapshot();
        }
        catch (OperationCanceledException ex) when (!token.IsCancellationRequested)
        {
            failure = ex;
            throw new TimeoutException("Office 預覽處理超時，已停止；原檔與工作紀錄仍保留。", ex);
        }
        catch (Exception ex)
        {
            failure = ex;
            throw;
        }
        finally
        {
            // On success, a failed scratch cleanup is an error; after a failure, it is attached to
            // the original exception's Data instead of hiding it.
            try { Directory.Delete(work, true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                if (failure is null) throw new IOException("Office 預覽已完成，但私有暫存清理未完成。", ex);
                failure.Data["OfficePreviewCleanupError"] = ex;
            }
        }

        // A hit counts only if proof.json deserializes, the PDF (at most 16 MiB) hashes to the
        // stored fingerprint and PDFium's page count equals the plan's page count.
        async Task<OfficeRenderedLayout> ReadSnapshot()
        {
            token.ThrowIfCancellationRequested();
            NoLink(cache);
            var metadataFile = Path.Combine(cache, "proof.json");
            var bytes = await Read(metadataFile, MaximumSnapshotBytes, token);
            var result = JsonSerializer.Deserialize<OfficeDocumentPreviewResult>(
                bytes,
                Json.Options) ?? throw Invalid();
            OfficeNativeSourceMap? map = null;
            if (visualOnly) OfficeNativeSourceMap.ValidateVisual(result, source, token);
            else map = OfficeNativeSourceMap.Build(result, source, token);
            var pdf = Path.Combine(cache, "preview.pdf");
            var pdfBytes = await Read(pdf, 16 * 1024 * 1024, token);
            if (Recovery.Hash(pdfBytes) != result.Fingerprint) throw Invalid();
            map?.Validate(source, pdfBytes, token);
            var info = Pdfium.Info(pdf);
            if (info.Pages != result.Plan.Pages.Length) throw Invalid();
            token.ThrowIfCancellationRequested();
            return new OfficeRenderedLayout(
                pdf,
                info.Pages,
                result.Fingerprint,
                map?.Pages.Count > 0 ? map : null);
        }
    }
}
