/*
 * Resolves, and when allowed fetches, the OCR models, tier model and inference runtime that
 * settings refer to, then returns settings filled in with their paths. Prepare reads the
 * dependencies.json catalog beside the application, picks the assets for the tier and language,
 * and passes each one to Get. Get holds a per-file lock file, removes earlier partials, and checks
 * any existing file by SHA-256. Otherwise it streams a fresh copy into a GUID-named partial and
 * moves it into place. The runtime archive is extracted into a GUID-suffixed sibling directory,
 * which is moved into place only once it holds the executable. ReadExistingQwen resolves the same
 * paths without downloading and throws if any is missing.
 */
using System.IO.Compression;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace JalriZa.Core;

public sealed class Models
{
    /// <summary>
    /// Static, so every Models instance and each Get call without a transport argument reuse one
    /// client.
    /// </summary>
    private static readonly HttpClient client = new()
    {
        Timeout = TimeSpan.FromMinutes(60)
    };

    /// <summary>
    /// Supplies the models directory, the saved settings and the isolation flag used by Prepare and
    /// ReadExistingQwen.
    /// </summary>
    private readonly LocalStore store;

    /// <summary>
    /// User-facing text keyed by the same tier names that Prepare compares against, such as low.
    /// </summary>
    public static readonly Dictionary<string, string> Descriptions = new()
    {
        ["low"] = "低階：下載較小、通常較快，複雜內容可能較易漏判。",
        ["medium"] = "中階：品質與速度折衷，通常需要較多時間及記憶體。",
        ["high"] = "高階：較大模型有機會改善複雜內容，但不保證誤判較少，耗時及記憶體需求較高。"
    };

    public Models(LocalStore store)
    {
        this.store = store;
    }

    /// <summary>
    /// Maps the OCR language to a recognizer model prefix: en selects english, null reuses the
    /// detector family (small gives small-rec.onnx), and any other value throws.
    /// </summary>
    public static string RecognizerFamily(string detectorFamily, string language) => language switch
    {
        "en" => "english",
        null => detectorFamily,
        _ => throw new InvalidDataException("不支援此 OCR 語言。")
    };

    /// <summary>
    /// Resolves paths for reading without downloading; with AutoTier, the last tier
    /// Hardware.Inspect lists replaces the configured tier, and the configured tier is kept when
    /// that list is empty.
    /// </summary>
    public Settings ReadExistingQwen(Settings configured)
    {
        configured.Validate();
        var settings = configured.AutoTier ? configured with { Tier = Hardware.Inspect().Tiers.LastOrDefault() ?? configured.Tier } : configured;
        var folder = store.ModelsDirectory;
        var model = settings.QwenModel;
        var runtime = settings.LlamaExecutable;
        // An empty path, or one directly inside the managed models folder, is recomputed from the
        // catalog file name for the current tier, so a changed tier points at its own file; a path
        // elsewhere is kept as a local override.
        if (string.IsNullOrEmpty(model) || Path.GetDirectoryName(Path.GetFullPath(model)) == folder)
        {
            var catalog = Json.Decode<DependencyCatalog>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "dependencies.json")));
            model = Path.Combine(folder, Path.GetFileName(catalog.Tiers[settings.Tier].File));
        }

        if (string.IsNullOrEmpty(runtime))
        {
            // Looks in the same llama-<architecture> layout that Prepare extracts into, for
            // example llama-x64; SingleOrDefault throws if the executable appears more than once.
            var architecture = RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();
            var extracted = Path.Combine(folder, $"llama-{architecture}");
            runtime = Directory.Exists(extracted)
                ? Directory.GetFiles(extracted, "llama-completion.exe", SearchOption.AllDirectories).SingleOrDefault()
                : null;
        }

        // Nothing is fetched here: a missing model or runtime throws, and the message sends the
        // user to full processing to prepare them.
        if (!File.Exists(model) || string.IsNullOrEmpty(runtime) || !File.Exists(runtime))
            throw new InvalidOperationException("所選本機模型尚未準備完成，請按開始全文處理準備模型；讀取建議不會自動下載。");
        return settings with { QwenModel = model, LlamaExecutable = runtime };
    }

    /// <summary>
    /// Brings the assets needed by the requested or saved settings into the models folder; progress
    /// receives a label, the bytes done and the total, which is null when unknown.
    /// </summary>
    public async Task<Settings> Prepare(
        Action<string, long, long?>? progress = null,
        CancellationToken token = default,
        Settings? requested = null,
        bool persist = true)
    {
        token.ThrowIfCancellationRequested();
        var configured = requested ?? store.LoadSettings();
        var settings = configured;
        if (settings.AuditMode == "rules") settings = settings with { UseQwen = false };
        if (settings.OcrMode == "text") settings = settings with { UseOcr = false };
        // When neither feature is needed, the configured settings come back untouched, with no
        // runtime, hardware or catalog checks.
        if (!settings.UseOcr && !settings.UseQwen) return configured;
        if (!RuntimeRequirements.Ready())
            throw new InvalidOperationException("需安裝 Microsoft Visual C++ 運算元件。請到設定與說明 → 安裝 Microsoft 運算元件，完成後重新開啟 JalriZa。");
        var hardware = Hardware.Inspect();
        if (!hardware.Supported) throw new InvalidOperationException(hardware.Message);
        // Auto tier takes the last tier the hardware report lists; a manually chosen tier outside
        // that list is refused below.
        if (settings.AutoTier) settings = settings with { Tier = hardware.Tiers.Last() };
        if (!hardware.Tiers.Contains(settings.Tier))
            throw new InvalidOperationException("此電腦記憶體不足以使用所選等級，請改選較低等級。");
        var catalogPath = Path.Combine(AppContext.BaseDirectory, "dependencies.json");
        var catalog = Json.Decode<DependencyCatalog>(await File.ReadAllTextAsync(catalogPath, token));

        var folder = store.ModelsDirectory;
        Directory.CreateDirectory(folder);
        // The low tier uses the small OCR family and every other tier uses medium; the family is
        // also saved as OcrFamily.
        var family = settings.Tier == "low" ? "small" : "medium";
        // Only default managed downloads are independent of the source PDF. An explicit test/development
        // directory remains a local override and is never rewritten to the data directory.
        var ocrFolder = settings.ModelDirectory;
        // For example, tier low with language en fetches small-det.onnx and english-rec.onnx into
        // the models folder.
        if (settings.UseOcr && (string.IsNullOrEmpty(ocrFolder) || Path.GetFullPath(ocrFolder) == folder))
        {
            var recognizer = RecognizerFamily(family, settings.OcrLanguage);
            // Single requires exactly one catalog OCR entry per file name, so a missing or
            // duplicated entry throws before that file is downloaded.
            foreach (var file in new[] { $"{family}-det.onnx", $"{recognizer}-rec.onnx" })
                await Get(catalog.Ocr.Single(a => a.File == file), folder,
                    settings.AutoDownload, progress, token);
            ocrFolder = folder;
        }

        var gguf = settings.QwenModel;
        var llama = settings.LlamaExecutable;
        if (settings.UseQwen)
        {
            var asset = catalog.Tiers[settings.Tier];
            // As with OCR, an empty or managed-folder GGUF path is replaced by the tier's catalog
            // asset; any other path is used as given.
            if (string.IsNullOrEmpty(gguf) || Path.GetDirectoryName(Path.GetFullPath(gguf)) == folder)
            gguf = await Get(asset, folder, settings.AutoDownload, progress, token);
            if (string.IsNullOrEmpty(llama))
            {
                // Without a configured executable, only Windows can fall back to the downloaded
                // llama-completion.exe runtime.
                if (!OperatingSystem.IsWindows())
                    throw new InvalidOperationException("非 Windows 測試環境須指定 llama-completion 路徑。");
                var architecture = RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();
                var runtime = Path.Combine(folder, $"llama-{architecture}");
                llama = Directory.Exists(runtime) ? Directory.GetFiles(runtime, "llama-completion.exe", SearchOption.AllDirectories).SingleOrDefault() : null;
                if (llama is null)
                {
                    // The archive is saved under the fixed name llama-<architecture>.zip whatever
                    // the catalog file name is, and Get checks its hash like any model; an
                    // architecture missing from the catalog throws.
                    var archive = await Get(catalog.Llama[architecture] with { File = $"llama-{architecture}.zip" }, folder, settings.AutoDownload, progress, token);
                    // Extract privately and swap only after required files exist. A concurrent launch can reuse the complete directory but must never see partial files.
                    var extraction = runtime + "." + Guid.NewGuid().ToString("N");
                    try
                    {
                        ZipFile.ExtractToDirectory(archive, extraction);
                        token.ThrowIfCancellationRequested();
                        if (!Directory.GetFiles(extraction, "llama-completion.exe", SearchOption.AllDirectories).Any())
                            throw new InvalidDataException("推論引擎缺少執行檔。");
                        // Directory.Move throws if the runtime directory already exists, and the
                        // finally block still deletes this private copy.
                        Directory.Move(extraction, runtime);
                    }
                    finally
                    {
                        if (Directory.Exists(extraction)) Directory.Delete(extraction, true);
                    }

                    // Single throws if the moved tree holds more than one executable, whereas the
                    // Any check above only required at least one.
                    llama = Directory.GetFiles(runtime, "llama-completion.exe", SearchOption.AllDirectories).Single();
                }
            }
        }

        // The result carries the resolved paths and family but keeps the user's own UseOcr and
        // UseQwen, so the mode-based overrides above are never saved.
        settings = settings with { ModelDirectory = ocrFolder, QwenModel = gguf, LlamaExecutable = llama, OcrFamily = family, UseOcr = configured.UseOcr, UseQwen = configured.UseQwen };
        token.ThrowIfCancellationRequested();
        // Saving is skipped when persist is false or the store is isolated; the cancellation check
        // just before it means a cancelled call leaves saved settings unchanged.
        if (persist && !store.IsIsolated) store.SaveSettings(settings);
        return settings;
    }

    // Defend the exact parent and final file before sharing a filesystem object with another
    // JalriZa process. File.Open is portable and, unlike platform hard-link APIs, holds an
    // OS-level lock for the complete verify/download/promote operation.
    private static FileStream AcquireDownloadLock(string destination)
    {
        // A parent directory carrying the reparse-point attribute, such as a symbolic link or
        // junction, is refused.
        var parent = Path.GetDirectoryName(destination)!;
        if ((File.GetAttributes(parent) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("模型快取不可使用連結目錄。");
        // The lock file sits beside the destination, so model.gguf is guarded by
        // model.gguf.download-v1.lock, and the file is left in place after the stream closes.
        var path = destination + ".download-v1.lock";
        // File.CreateSymbolicLink names a final-component link while successfully writing through it.
        // Reject any preexisting symbolic link before opening; a real lock file may always be reacquired.
        if (new FileInfo(path).LinkTarget != null) throw new IOException("模型下載鎖不可使用連結。");
        FileStream stream;
        try
        {
            // FileShare.None makes any second opener fail while this stream is open, which
            // serializes preparation of the same file across processes.
            stream = new(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException exception) when ((exception.HResult & 0xffff) is 11 or 32 or 33 or 35)
        {
            // Failures whose low 16 bits of HResult match the listed codes become a busy message;
            // any other IO error propagates unchanged.
            throw new InvalidOperationException("另一個視窗或 CLI 正在準備此模型，請等待完成後重試。", exception);
        }

        try
        {
            // On non-Windows systems the lock file is limited to owner read and write; if that
            // fails, the stream is disposed so the lock is not held.
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            return stream;
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Runs while the lock is held, so any partial it finds was left by an earlier attempt on this
    /// destination rather than by a live download.
    /// </summary>
    private static void CleanOwnedPartials(string destination, CancellationToken token)
    {
        var prefix = Path.GetFileName(destination) + ".download-v1-";
        foreach (var path in Directory.EnumerateFileSystemEntries(Path.GetDirectoryName(destination)!))
        {
            token.ThrowIfCancellationRequested();
            var name = Path.GetFileName(path);
            // The middle must parse as an N-format GUID (32 hex digits), and only plain files that
            // are neither links nor directories are deleted.
            if (!name.StartsWith(prefix, StringComparison.Ordinal)
                || !name.EndsWith(".partial", StringComparison.Ordinal)
                || !Guid.TryParseExact(name[prefix.Length..^".partial".Length], "N", out _))
                continue;
            var info = new FileInfo(path);
            if (info.LinkTarget == null && (info.Attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) == 0)
                File.Delete(path);
        }
    }

    /// <summary>
    /// Returns the path of a hash-verified copy of asset in folder, downloading only when allow is
    /// true; the file name is the last component of the catalog path.
    /// </summary>
    public static async Task<string> Get(
        DownloadAsset asset,
        string folder,
        bool allow,
        Action<string, long, long?>? progress,
        CancellationToken token,
        HttpClient? transport = null)
    {
        token.ThrowIfCancellationRequested();
        var destination = Path.Combine(folder, Path.GetFileName(asset.File));
        // Explicit local override: avoid any HTTP path allocation and transport dependency.
        if (!allow && !File.Exists(destination))
            throw new InvalidOperationException("尚未下載所需模型，請在設定啟用模型下載。");
        // The lock lasts until the method returns, covering the existence check, hash
        // verification, download and final move.
        using var _ = AcquireDownloadLock(destination);
        CleanOwnedPartials(destination, token);
        if (File.Exists(destination))
        {
            progress?.Invoke("驗證已下載模型", 0, null);
            // An existing file is accepted only when its fingerprint equals the catalog SHA-256; a
            // mismatch throws instead of downloading over it.
            if (await LocalStore.Fingerprint(destination, token) == asset.Sha256)
            {
                token.ThrowIfCancellationRequested();
                return destination;
            }
            throw new InvalidDataException($"模型雜湊不符，請移走損壞檔案後重試：{asset.File}");
        }

        // Checked again under the lock because the file may have been removed between the first
        // check and acquiring the lock.
        if (!allow) throw new InvalidOperationException("尚未下載所需模型，請在設定啟用模型下載。");
        // Only absolute HTTPS URLs are accepted.
        if (!Uri.TryCreate(asset.Url, UriKind.Absolute, out var url) || url.Scheme != Uri.UriSchemeHttps)
            throw new InvalidDataException("模型下載位址無效。");
        // Same-directory temporary file keeps the finished move atomic and avoids a public filename
        // that may contain the unsanitized catalog file string. GUID is sufficient isolation;
        // an atomic create deliberately refuses any unexpected occupant rather than truncating it.
        var temporary = $"{destination}.download-v1-{Guid.NewGuid():N}.partial";
        // A full GGUF can legitimately exceed thirty idle minutes on slow links. Track idle time and
        // a generous total budget independently: this token observes active response-body reads only.
        using var totalTimeout = new CancellationTokenSource(TimeSpan.FromHours(24));
        using var waiting = CancellationTokenSource.CreateLinkedTokenSource(token, totalTimeout.Token);
        var idleTimeout = TimeSpan.FromSeconds(30);
        try
        {
            // Header establishment and metadata reads are also bounded without otherwise changing the
            // shared HttpClient. A successful ContentLength header is metadata, not response-body
            // activity: resume ordinary idle measurement for AvailableFreeSpace and the first read.
            waiting.CancelAfter(idleTimeout);
            using var response = await (transport ?? client)
                .GetAsync(url, HttpCompletionOption.ResponseHeadersRead, waiting.Token);
            waiting.CancelAfter(Timeout.InfiniteTimeSpan);
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength;
            // When the length is known, free space must exceed it by 512 MiB, so a 4 GiB file
            // needs at least 4.5 GiB free on the folder's drive; an unknown length skips this
            // check.
            if (total is { } expected && new DriveInfo(Path.GetPathRoot(folder)!).AvailableFreeSpace < expected + 512L * 1024 * 1024)
                throw new IOException("可用空間不足，請釋出模型空間後重試。");
            await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                waiting.CancelAfter(idleTimeout);
                var input = await response.Content.ReadAsStreamAsync(waiting.Token);
                await using var _disposeInput = input;
                waiting.CancelAfter(Timeout.InfiniteTimeSpan);
                var buffer = new byte[128 * 1024];
                long done = 0;
                while (true)
                {
                    // Each read gets a fresh 30-second idle window that is cleared right after, so
                    // time spent writing and hashing does not count as idle.
                    waiting.CancelAfter(idleTimeout);
                    var read = await input.ReadAsync(buffer, waiting.Token);
                    waiting.CancelAfter(Timeout.InfiniteTimeSpan);
                    if (read == 0) break;
                    // Writes observe only the caller's token, so neither timeout can interrupt a
                    // write already under way.
                    await output.WriteAsync(buffer.AsMemory(0, read), token);
                    hash.AppendData(buffer, 0, read);
                    done += read;
                    progress?.Invoke(asset.File, done, total);
                }
                // The hex text is lowercase and compared exactly, so a catalog hash must also be
                // lowercase to match.
                if (Convert.ToHexStringLower(hash.GetHashAndReset()) != asset.Sha256)
                    throw new InvalidDataException("模型下載驗證失敗，未使用此檔案。");
            }
            // A timeout that fires after the last read still aborts before the move, so a file is
            // only promoted within both limits.
            waiting.Token.ThrowIfCancellationRequested();
            File.Move(temporary, destination);
            return destination;
        }
        catch (OperationCanceledException exception) when (!token.IsCancellationRequested && waiting.IsCancellationRequested)
        {
            // Only cancellations caused by the linked timeouts, not by the caller's token, become
            // this exception; whether the total source fired picks the 24-hour or the 30-second
            // message.
            throw new ModelDownloadTimeoutException(
                totalTimeout.IsCancellationRequested ? "模型下載已超過24小時，請稍後重試。" : "模型下載已30秒沒有收到資料，請檢查網路後重試。",
                exception);
        }
        finally
        {
            // The result has either moved successfully or this attempt owns a private partial.
            // Cancellation or verification failure removes that partial before releasing the
            // cross-process lock through the enclosing finally.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}
