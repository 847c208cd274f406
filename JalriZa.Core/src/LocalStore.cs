/*
 * Keeps per-document processing records, settings, small catalogs and lock files as JSON under one
 * root directory, and builds support-report links that show only known error text. The constructor
 * works out the root and an optional shared root; when they differ, the store is isolated, reads
 * settings from the shared root and checks paths and jobs through the case workspace. Each
 * document is keyed by the SHA-256 hex of its bytes, which names its lock file, job file and view
 * file. Public job writes go through a work scope and then take a per-document lock file. A
 * revision counter rejects saves that were made from stale copies.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace JalriZa.Core;

public sealed class LocalStore
{
  private readonly DocumentWorkLease? work;
  public string Root { get; }
  public string SharedRoot { get; }
  /// <summary>
  /// Path comparison ignores case on Windows and is exact elsewhere, so the same folder spelled
  /// with different case is not treated as isolated on Windows.
  /// </summary>
  public bool IsIsolated => !string.Equals(Root, SharedRoot, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
  public PrivateWorkspace? Workspace { get; }
  public string ModelsDirectory => Path.Combine(SharedRoot, "Models");
  /// <summary>
  /// Builds a new store on the shared root each time it is read, so isolated stores read settings
  /// from the shared location.
  /// </summary>
  internal LocalStore SharedResources => IsIsolated ? new LocalStore(SharedRoot) : this;

  public DocumentWorkScope BeginWork(string fingerprint, DocumentWorkLease? lease = null)
    => new(this, fingerprint, lease ?? work);
  internal DocumentWorkScope WorkForInitialization(string fingerprint)
    => new(this, fingerprint, work?.Matches(Root, fingerprint) == true ? work : null);

  /// <summary>
  /// Runs an operation inside a work scope for one fingerprint and passes it the scope's store,
  /// which may be a different instance from this one.
  /// </summary>
  private T Access<T>(string fingerprint, Func<LocalStore, T> operation)
  {
    using var scope = BeginWork(fingerprint);
    return scope.Lease.Access(Root, fingerprint, () => operation(scope.Store));
  }

  public LocalStore(string? root = null, DocumentWorkLease? work = null, string? sharedRoot = null, string? caseRoot = null)
  {
    this.work = work;
    // Root comes from the argument, then the data-directory environment variable, then a folder
    // under local application data. The result is made absolute and has any trailing separator
    // removed so that the comparisons below are exact.
    Root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root
      ?? Environment.GetEnvironmentVariable("JALRIZA_DATA_DIR") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalriZa", "WindowsPreview")));
    var installedRoot = Environment.GetEnvironmentVariable("JALRIZA_DATA_DIR");
    // An explicit root counts as the installed root only when it resolves to JALRIZA_DATA_DIR;
    // only then are the shared-data and case-root variables honoured.
    var isInstalledRoot = root is null || (installedRoot is not null
      && string.Equals(Root, Path.TrimEndingDirectorySeparator(Path.GetFullPath(installedRoot)),
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal));
    // The shared root defaults to Root, which makes the store non-isolated unless a shared root is
    // given directly or through the environment.
    SharedRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(sharedRoot
      ?? ((isInstalledRoot ? Environment.GetEnvironmentVariable("JALRIZA_SHARED_DATA_DIR") : null) ?? Root)));
    // An isolated store needs a case root and existing directories, and it never creates them.
    // Root must also not be a reparse point. A non-isolated store creates Root on demand.
    if (IsIsolated)
    {
      var recordedCase = caseRoot ?? (isInstalledRoot ? Environment.GetEnvironmentVariable("JALRIZA_CASE_ROOT") : null);
      if (recordedCase is null) throw new IOException("案件工作缺少保管範圍，未建立替代儲存位置。");
      Workspace = new(recordedCase, Root, SharedRoot);
      if (!Directory.Exists(Root) || !Directory.Exists(SharedRoot)
        || File.GetAttributes(Root).HasFlag(FileAttributes.ReparsePoint))
        throw new IOException("案件工作或共用資源目錄不可用，未建立替代儲存位置。");
    }
    else Directory.CreateDirectory(Root);
    // On non-Windows systems the root is limited to owner read, write and execute.
    if (!OperatingSystem.IsWindows())
      File.SetUnixFileMode(Root, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
  }

  /// <summary>
  /// Hashes the whole file asynchronously. SHA-256 gives 32 bytes, which become 64 lowercase hex
  /// characters, the exact form that Lock and JobPath accept.
  /// </summary>
  public static async Task<string> Fingerprint(string source, CancellationToken token = default)
  {
    await using var file = new FileStream(source, FileMode.Open, FileAccess.Read,
      FileShare.Read, 65536, true);
    var hash = await SHA256.HashDataAsync(file, token);
    return Convert.ToHexStringLower(hash);
  }

  /// <summary>
  /// Only the literal name settings or a 64-character hex fingerprint can become a lock file name,
  /// which keeps lock paths inside Root.
  /// </summary>
  private FileStream Lock(string name)
  {
    if (name != "settings")
    {
      if (name.Length != 64 || !name.All(char.IsAsciiHexDigit)) throw new InvalidDataException("無效識別碼。");
    }
    return ShortLock(Path.Combine(Root, $"{name}.lock"));
  }

  /// <summary>
  /// Opening the file with FileShare.None acts as a cross-process lock for as long as the handle is
  /// held. Only the listed error codes are retried, every 20 ms, so about 100 attempts fit in the
  /// 2-second limit before the user-facing error is thrown. Any other IOException passes straight
  /// through.
  /// </summary>
  internal static FileStream ShortLock(string path)
  {
    var stopwatch = System.Diagnostics.Stopwatch.StartNew();
    while (true)
    {
      try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
      catch (IOException exception) when ((exception.HResult & 0xFFFF) is 32 or 33 or 35 or 11)
      {
        if (stopwatch.Elapsed >= TimeSpan.FromSeconds(2))
          throw new IOException("此資料正在被另一個程式使用，請稍後再試。", exception);
        Thread.Sleep(20);
      }
    }
  }

  public static void Write<T>(string path, T value)
  {
    WriteAtomicText(path, Json.Encode(value));
  }
  internal static void WriteAtomicText(string path, string text)
  {
    // The temporary file sits beside the target with a random suffix, so the move is a rename
    // within one directory. Readers then see either the old content or the complete new content.
    var temp = $"{path}.{Guid.NewGuid():N}.tmp";
    try
    {
      // Writes UTF-8 without a byte-order mark. On non-Windows the file is limited to owner read
      // and write before it replaces the target.
      File.WriteAllText(temp, text, new System.Text.UTF8Encoding(false));
      if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(temp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
      File.Move(temp, path, true);
    }
    finally { if (File.Exists(temp)) File.Delete(temp); }
  }

  public Settings LoadSettings()
  {
    // An isolated store returns the shared settings with OutputDirectory cleared, so case work
    // never inherits the main output location.
    if (IsIsolated) return SharedResources.LoadSettings() with { OutputDirectory = null };
    using var lockHandle = Lock("settings");
    var path = Path.Combine(Root, "settings.json");
    // A missing file yields built-in defaults. Both loaded and default settings must pass Validate
    // before they are returned.
    var settings = File.Exists(path) ? Json.Decode<Settings>(File.ReadAllText(path))
      : new Settings(true, true, null, 120, null, null, null,
        "low", "small", true, null, null, "standard", "paddle", true, false, null, null, null, null);
    settings.Validate();
    return settings;
  }

  public void SaveSettings(Settings settings)
  {
    if (IsIsolated) throw new InvalidOperationException("請在主程式設定中修改共用設定；案件工作不能覆寫設定。");
    settings.Validate();
    using var lockHandle = Lock("settings");
    Write(Path.Combine(Root, "settings.json"), settings);
  }

  /// <summary>Records the licence's annual batch period and the pages used in it.</summary>
  public void SaveBatchAccount(BatchAccount account)
  {
    using var lockHandle = ShortLock(Path.Combine(Root, "batch-account.lock"));
    Write(Path.Combine(Root, "batch-account.json"), account);
  }

  /// <summary>
  /// Checks the hash form again and, for isolated stores, makes sure the workspace accepts the job
  /// path.
  /// </summary>
  private string JobPath(string hash)
  {
    if (hash.Length != 64 || !hash.All(char.IsAsciiHexDigit)) throw new InvalidDataException("文件識別碼無效。");
    var path = Path.Combine(Root, $"{hash}.job.json");
    Workspace?.RequirePath(path);
    return path;
  }

  public Job? Load(string hash)
  {
    using var initialization = DocumentInitialization.Guard(this);
    using var lockHandle = Lock(hash);
    var path = JobPath(hash);
    if (!File.Exists(path)) return null;
    var job = Json.Decode<Job>(File.ReadAllText(path));
    // Rejects a record whose fingerprint differs from its file name or whose pages are not
    // numbered 0, 1, 2 and so on, in order.
    if (job.Fingerprint != hash || job.Pages.Where((p, i) => p.Number != i).Any()) throw new InvalidDataException("處理紀錄版本或內容不符。");
    ValidateStoredCoordinates(job);
    Workspace?.ValidateJob(job);
    Review.ValidateGroups(job);
    if (job.Version < Review.RequiredVersion(job)) throw new InvalidDataException("此人物群組需要新版工作格式。");
    Review.EnsureOrdinals(job);
    return job;
  }


  private static void ValidateCoordinates(Job job)
  {
    if (!TextExtractionVersions.Supports(job.ExtractionVersion, Path.GetExtension(job.Source))
      || (job.ExtractionVersion == TextExtractionVersion.Legacy && job.Version >= 6))
      throw new InvalidDataException("文字座標版本與文件格式不符，未變更既有紀錄。");
  }

  private static void ValidateStoredCoordinates(Job job)
  {
    ValidateCoordinates(job);
    // Stored records must have version 1 to 7. Version 6 must go with WordControlsV1, and version
    // 7 must go with PowerPointFieldsV1, in both directions.
    var legacySchema = job.Version is >= 1 and <= 7;
    var wordSchema = job.Version == 6;
    var powerPointSchema = job.Version == 7;
    if (!legacySchema || wordSchema != (job.ExtractionVersion == TextExtractionVersion.WordControlsV1)
      || powerPointSchema != (job.ExtractionVersion == TextExtractionVersion.PowerPointFieldsV1))
      throw new InvalidDataException("處理紀錄與文字座標版本不符。");
  }

  /// <summary>
  /// Saves through a work scope so the lease covers the write, then saves on the scope's store.
  /// </summary>
  public void Save(Job job) => Access(job.Fingerprint, scoped => { scoped.SaveOwned(job); return true; });
  private void SaveOwned(Job job)
  {
    using var initialization = DocumentInitialization.Guard(this);
    // Validation runs before the lock is taken, so an invalid job fails without touching disk.
    ValidateCoordinates(job);
    Workspace?.ValidateJob(job);
    Review.ValidateGroups(job);
    Review.EnsureOrdinals(job);
    using var lockHandle = Lock(job.Fingerprint);
    var path = JobPath(job.Fingerprint);
    var existing = File.Exists(path) ? Json.Decode<Job>(File.ReadAllText(path)) : null;
    if (existing is not null) ValidateStoredCoordinates(existing);
    // The first save of a text-capable source must use the extraction version that existing
    // text-coordinate owners resolve to.
    if (existing is null && FolderDiscovery.SupportsText(job.Source)
      && TextCoordinateOwnership.Resolve(this, job.Source, job.Fingerprint, null, job.ExtractionVersion)
        != job.ExtractionVersion)
      throw new IOException("既有改稿或引用使用不同文字版本，未建立新工作。");
    // Optimistic concurrency. The caller's Revision must equal the stored one, or 0 when no file
    // exists. For example, stored 3 and caller 3 writes 4, but caller 2 throws.
    var expectedRevision = existing?.Revision ?? 0;
    if (existing is not null && existing.ExtractionVersion != job.ExtractionVersion)
      throw new InvalidDataException("文件的文字座標版本已變更，未覆寫原有遮蔽與復原紀錄。");
    if (expectedRevision != job.Revision)
      throw new IOException("文件已被另一個視窗或 CLI 修改，請重新開啟以免覆蓋新決定。");
    job.Version = Math.Max(job.Version, Review.RequiredVersion(job));
    job.UpdatedAt = DateTimeOffset.UtcNow;
    var stored = job with { Revision = expectedRevision + 1 };
    // The copy on disk carries the new revision, and the caller's object is updated afterwards so
    // its next Save passes the check.
    Write(path, stored); job.Revision = stored.Revision;
  }

  public async Task<Job> Open(string source, int pages, Settings settings, CancellationToken token = default, TextExtractionVersion? expectedVersion = null)
  {
    // Page counts from 1 to 20000 are accepted.
    if (pages is < 1 or > 20000) throw new InvalidDataException("文件頁數不支援。");
    Workspace?.RequirePath(source);
    Workspace?.ValidateSettings(settings);
    // The file is hashed before the work scope is entered, so the long read happens outside the
    // lease and lock.
    var hash = await Fingerprint(source, token);
    return Access(hash, scoped => scoped.OpenOwned(source, pages, settings, hash, expectedVersion));
  }
  private Job OpenOwned(string source, int pages, Settings settings, string hash,
    TextExtractionVersion? expectedVersion)
  {
    var job = Load(hash);
    if (job is not null)
    {
      // Reopening needs the same page count and, if one is given, the expected extraction version.
      if (job.Pages.Count != pages || (expectedVersion is not null && job.ExtractionVersion != expectedVersion))
        throw new InvalidDataException("文件頁數與紀錄不符。");
      if (!job.Sources.Contains(job.Source)) job.Sources.Add(job.Source);
      var viewPath = Path.Combine(Root, $"{hash}.view.json");
      // Restores the last viewed page, clamped to the page range, so 15 with 10 pages becomes 9. A
      // malformed view file is ignored.
      if (File.Exists(viewPath))
        try { job.CurrentPage = Math.Clamp(Json.Decode<int>(File.ReadAllText(viewPath)), 0, pages - 1); }
        catch (JsonException) { }
      // The current path becomes Source and is added to Sources, and the previous path is kept
      // there too. Save then raises the revision.
      job.Source = Path.GetFullPath(source);
      if (!job.Sources.Contains(job.Source)) job.Sources.Add(job.Source);
      Save(job);
      return job;
    }
    var extractionVersion = FolderDiscovery.SupportsText(source) ? TextCoordinateOwnership.Resolve(this, source, hash, null) : 0;
    if (expectedVersion.HasValue && expectedVersion != extractionVersion)
      throw new IOException("讀取期間文字版本已變更，未建立新工作。");
    // The job version follows the extraction version: Legacy becomes 1, WordControlsV1 becomes 6,
    // and any other version becomes 7. Pages are numbered 0 to pages-1, matching the check in
    // Load.
    var fresh = new Job
    {
      ExtractionVersion = extractionVersion,
      Version = extractionVersion == TextExtractionVersion.Legacy ? 1
        : (extractionVersion == TextExtractionVersion.WordControlsV1 ? 6 : 7),
      ReadableScope = Guid.NewGuid().ToString(),
      RetainNameEnding = settings.RetainNameEnding ?? true,
      Fingerprint = hash, Source = Path.GetFullPath(source),
      Configuration = settings.Signature, AnalysisSettings = settings with { AllowedOrganizations = null },
      PublicOrganizations = [], Reversible = settings.RecoveryDefault,
      Sources = [Path.GetFullPath(source)], Events = [new HistoryEvent(DateTimeOffset.UtcNow, "開啟文件")],
      Pages = [.. Enumerable.Range(0, pages).Select(i => new PageState(i, []))]
    };
    Save(fresh);
    return fresh;
  }

  public static async Task ValidateSource(Job job, CancellationToken token = default)
  { if (await Fingerprint(job.Source, token) != job.Fingerprint) throw new InvalidDataException("原檔內容已變更，請重新開啟，未套用舊標記。"); }

  public List<Job> History()
  {
    using var initialization = DocumentInitialization.Guard(this);
    // Unreadable or invalid job files are skipped silently, but in an isolated store each
    // remaining job must pass workspace validation. Jobs are returned newest first.
    var jobs = Directory.EnumerateFiles(Root, "*.job.json").Select(path =>
    { Workspace?.RequirePath(path); try { var job = Json.Decode<Job>(File.ReadAllText(path)); ValidateStoredCoordinates(job); return job; } catch { return null!; } })
      .OfType<Job>().ToList();
    if (Workspace is not null) foreach (var job in jobs) Workspace.ValidateJob(job);
    return [.. jobs.OrderByDescending(j => j.UpdatedAt)];
  }

  public void RememberPage(Job job, int page)
  {
    if (page < 0 || page >= job.Pages.Count) throw new ArgumentOutOfRangeException(nameof(page));
    // JobPath is called only for its hash and workspace checks; its result is unused.
    JobPath(job.Fingerprint); Write(Path.Combine(Root, $"{job.Fingerprint}.view.json"), page); job.CurrentPage = page;
  }
  public void Restart(Job job) => Access(job.Fingerprint, scoped => { scoped.RestartOwned(job); return true; });
  private void RestartOwned(Job job)
  {
    using var initialization = DocumentInitialization.Guard(this);
    using var lockHandle = Lock(job.Fingerprint);
    // Rereads the record under the lock and requires the same revision and extraction version as
    // the caller's copy before anything is reset.
    var current = LoadUnlocked(JobPath(job.Fingerprint));
    if (current.Revision != job.Revision || current.ExtractionVersion != job.ExtractionVersion)
      throw new IOException("其他視窗已修改文件。");
    // The reset runs inside the table-state store's Resetting callback.
    new PdfTableStateStore(this).Resetting(job.Fingerprint, () =>
    {
    var fresh = new Job
    { ExtractionVersion = job.ExtractionVersion, InitialAssembly = job.InitialAssembly, Version = job.ExtractionVersion == TextExtractionVersion.PowerPointFieldsV1 ? 7
        : (job.ExtractionVersion == TextExtractionVersion.WordControlsV1 ? 6
          : (job.InitialAssembly is null ? 1 : 5)),
      ReadableScope = Guid.NewGuid().ToString(),
      RetainNameEnding = job.RetainNameEnding ?? true,
      Fingerprint = job.Fingerprint,
      Source = job.Source, Configuration = LoadSettings().Signature, AnalysisSettings = LoadSettings(),
      Sources = job.Sources, Events = [.. job.Events, new HistoryEvent(DateTimeOffset.UtcNow, "清除處理紀錄，重新開始")],
      ProjectId = job.ProjectId,
      Reversible = job.Reversible, ReversibleOutput = job.ReversibleOutput, Revision = job.Revision + 1,
      Pages = job.Pages.Select(p => new PageState(p.Number, [])).ToList()
    };
    // Writes directly instead of through Save, because Save takes the per-document lock that is
    // already held here. The revision is raised by one, and the view is reset to page 0.
    Write(JobPath(job.Fingerprint), fresh);
      RememberPage(fresh, 0);
    });
  }

  /// <summary>
  /// Succeeds only if the stored record still exists with the same revision and extraction version.
  /// </summary>
  public void RequireCurrent(Job job)
  {
    var current = Load(job.Fingerprint);
    if (current is null || current.Revision != job.Revision || current.ExtractionVersion != job.ExtractionVersion)
      throw new IOException("文件已被另一個視窗或 CLI 修改，請重新開啟以免使用舊決定。");
  }
  private static Job LoadUnlocked(string path)
  {
    var job = Json.Decode<Job>(File.ReadAllText(path));
    ValidateStoredCoordinates(job);
    return job;
  }

  /// <summary>
  /// Loads one named JSON catalog under its own lock, lets the operation change it, and writes it
  /// back unless readOnly is set. The name may hold only ASCII letters, digits and hyphens.
  /// </summary>
  public T Catalog<T, R>(string name, Func<T, R> operation, out R result, bool repair = false, bool readOnly = false) where T : new()
  {
    if (name.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-')) throw new ArgumentException();
    using var initialization = name == "projects" ? DocumentInitialization.Guard(this) : null;
    using var lockHandle = ShortLock(Path.Combine(Root, $"{name}.catalog.lock"));
    var path = Path.Combine(Root, $"{name}.json");
    T value;
    // Without repair, corrupt JSON throws. With repair, the bad file is copied aside under a
    // random .corrupt name and a new value is used instead.
    try { value = File.Exists(path) ? Json.Decode<T>(File.ReadAllText(path)) : new T(); }
    catch (JsonException) when (repair) { File.Copy(path, $"{path}.{Guid.NewGuid():N}.corrupt"); value = new T(); }
    result = operation(value); if (!readOnly) Write(path, value); return value;
  }
}

public static class SupportReport
{
  public const string UnknownError = "發生未分類錯誤。完整訊息已複製；請檢查是否含個資後貼入。";
  /// <summary>
  /// The list of known errors is read once. Any read or parse failure yields an empty set, which
  /// turns every non-empty error into UnknownError.
  /// </summary>
  private static readonly Lazy<HashSet<string>> Known = new(() => { try { return [.. Json.Decode<string[]>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Models", "support-errors.json")))]; } catch { return []; } });

  /// <summary>
  /// Null or empty gives an empty string. Only an exact match with a known message passes through.
  /// </summary>
  public static string SafeError(string? error)
    => string.IsNullOrEmpty(error) ? "" : Known.Value.Contains(error) ? error : UnknownError;

  public static string Url(string version, string system, string plan, string details = "", string? error = null)
  {
    // Short fields are put on one line and cut to 120 characters. Details are cut to 2000
    // characters and keep their line breaks.
    static string Field(string value) => new([.. value.Replace('\r', ' ').Replace('\n', ' ').Take(120)]);
    var fields = new Dictionary<string, string>
    {
      ["version"] = Field(version),
      ["system"] = Field(system),
      ["plan"] = Field(plan),
      ["details"] = new([.. details.Take(2000)])
    };
    var safe = SafeError(error);
    // The summary and error fields are added only when a non-empty safe error exists.
    if (safe.Length > 0) { fields["summary"] = "JalriZa 操作失敗"; fields["error"] = safe; }
    // Fields are sorted by key and URI-escaped, then placed after the # in the link.
    return "https://support.example/support#" + string.Join("&", fields.OrderBy(x => x.Key)
      .Select(x => $"{Uri.EscapeDataString(x.Key)}={Uri.EscapeDataString(x.Value)}"));
  }
}
