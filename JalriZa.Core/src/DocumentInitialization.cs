/*
 * Creates a new document job (or a group of one or two jobs sharing a folder) from a staged PDF as
 * a crash-recoverable transaction. Commit and CommitGroup copy each PDF to a hidden asset in the
 * store root and take the gate and per-fingerprint work scopes. They then check every precondition
 * and publish an intent record; Finish replays from that record, writing the PDF, job file,
 * catalog and archive in that order. A crash leaves the pending record in place, so Guard, the
 * next commit or Retry runs Recover, which repeats Finish and skips steps already done. Inspect
 * and Retry report an unfinished record and can restore it from its recovery copy.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace JalriZa.Core;

public static class DocumentInitialization {
	/// <summary>
	/// Intent record whose presence marks an unfinished initialization; Guard, Recover and
	/// InspectLocked all key off this file.
	/// </summary>
	private const string Pending = "new-document.pending.json";
	/// <summary>
	/// Lock file held open as a barrier: ordinary work holds it shared, while commits, recovery and
	/// Retry hold it exclusively.
	/// </summary>
	private const string Gate = "new-document.gate";
	/// <summary>
	/// Copy of the intent written before the pending record, so Retry can restore the pending
	/// record from it when it is unreadable.
	/// </summary>
	private const string Recovery = "new-document.recovery.json";
	/// <summary>
	/// 512 × 1024 × 1024 = 536,870,912 bytes; the cap is checked before an intent is published and
	/// before one is read back.
	/// </summary>
	private const long IntentLimit = 512L * 1024 * 1024;

	/// <summary>
	/// Single-document intent (Version 1). CatalogBefore and CatalogAfter are exact catalog texts;
	/// Finish proceeds only while the live catalog equals one of them.
	/// </summary>
	private sealed record Intent(int Version, string Id, Job Job,
		string? CatalogBefore, string? CatalogAfter, ExportArchiveRecord? Archive = null);
	/// <summary>
	/// Decoded first only to read Version, which decides whether the text is parsed as Intent or
	/// GroupIntent.
	/// </summary>
	private sealed record Header(int Version);
	/// <summary>
	/// One document of a group; Id names that document's staged asset, independently of the group
	/// Id.
	/// </summary>
	private sealed record GroupPart(string Id, Job Job, ExportArchiveRecord? Archive = null);
	/// <summary>
	/// Group intent (Version 2); Folder is the final directory that will hold every part's Source
	/// file.
	/// </summary>
	private sealed record GroupIntent(int Version, string Id, string Folder, GroupPart[] Parts,
		string? CatalogBefore, string? CatalogAfter);
	/// <summary>
	/// Caller input for CommitGroup: a prepared job, the path of its staged PDF and its assembly.
	/// </summary>
	public sealed record Part(Job Prepared, string StagedPdf, InitialDocumentAssembly Assembly,
		ExportArchiveRecord? Archive = null);

	/// <summary>
	/// The job file is named by the content fingerprint, so two documents with identical bytes map
	/// to the same job path.
	/// </summary>
	private static string JobPath(LocalStore store, string hash) =>
		Path.Combine(store.Root, hash + ".job.json");
	/// <summary>
	/// Hidden staged copy named by the intent or part Id; it outlives the commit call until the
	/// intent completes, so a replay can copy it again.
	/// </summary>
	private static string Asset(LocalStore store, string id) =>
		Path.Combine(store.Root, ".new-document-" + id + ".pdf");

	/// <summary>
	/// A path that does not exist has no link target and passes; only an existing link is refused.
	/// </summary>
	private static void NotLink(string path) {
		if (new FileInfo(path).LinkTarget is not null)
			throw new IOException("新工作紀錄不可使用連結。");
	}
	/// <summary>
	/// An exclusive handle conflicts with any other handle on the gate, so one exclusive holder
	/// excludes both readers and other writers.
	/// </summary>
	private static FileStream Barrier(LocalStore store, bool exclusive) {
		var path = Path.Combine(store.Root, Gate);
		NotLink(path);
		return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite,
			exclusive ? FileShare.None : FileShare.ReadWrite);
	}
	/// <summary>
	/// Returns a shared gate when nothing is pending; otherwise it swaps to an exclusive gate and
	/// recovers first, and the caller then holds that exclusive handle.
	/// </summary>
	internal static IDisposable Guard(LocalStore store) {
		var gate = Barrier(store, false);
		if (!File.Exists(Path.Combine(store.Root, Pending))) return gate;
		gate.Dispose();
		// Another process may finish recovery between the dispose and this reopen; Recover then
		// finds no pending file and simply returns.
		gate = Barrier(store, true);
		// On a failed recovery the handle is released before the exception propagates, so the gate
		// is not left locked.
		try { Recover(store); return gate; }
		catch { gate.Dispose(); throw; }
	}

	private static void Durable(string path, string text, bool replace) {
		DurableBytes(path, Encoding.UTF8.GetBytes(text), replace);
	}

	/// <summary>
	/// Writes to a uniquely named sibling, flushes it to storage, then renames it, so readers see
	/// either no file or a complete one. With replace false the move throws if the path already
	/// exists, making the write create-only.
	/// </summary>
	private static void DurableBytes(string path, byte[] bytes, bool replace) {
		NotLink(path);
		var temporary = path + "." + Guid.NewGuid().ToString("N") + ".partial";
		try {
			using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
				// Owner read/write only (0600), applied before any content is written.
				if (!OperatingSystem.IsWindows())
					File.SetUnixFileMode(temporary, UnixFileMode.UserRead | UnixFileMode.UserWrite);
				output.Write(bytes);
				output.Flush(true);
			}
			File.Move(temporary, path, replace);
		} finally {
			// After a successful move the temporary name is gone, so this only removes leftovers
			// of a failed write or move.
			if (File.Exists(temporary)) File.Delete(temporary);
		}
	}
	/// <summary>
	/// Null means the file is absent, which callers keep distinct from any text, including empty
	/// text.
	/// </summary>
	private static string? Read(string path) {
		NotLink(path);
		return File.Exists(path) ? File.ReadAllText(path) : null;
	}
	/// <summary>
	/// Lowercase hex SHA-256 of the file, the same form the job Fingerprint is compared in.
	/// </summary>
	private static string Hash(string path) {
		NotLink(path);
		using var stream = File.OpenRead(path);
		return Convert.ToHexStringLower(SHA256.HashData(stream));
	}
	/// <summary>
	/// Checks the shape every committed job must have: Version 5, Revision 1, empty undo and redo,
	/// and 1 to 20,000 pages numbered from zero in order, so 0,1,2 passes and 1,2,3 fails. Source
	/// must be an absolute, already normalized .pdf path; group and assembly checks follow.
	/// </summary>
	private static void ValidateJob(Job job, string id) {
		if (!Guid.TryParseExact(id, "D", out _) || job is null || job.Version != 5 ||
			job.Revision != 1 || !PageTransferSnapshot.HashValid(job.Fingerprint) ||
			job.InitialAssembly is null || job.Undo.Count != 0 || job.Redo.Count != 0 ||
			job.Pages.Count is < 1 or > 20_000 ||
			job.Pages.Where((p, i) => p.Number != i).Any() || !Path.IsPathFullyQualified(job.Source) ||
			Path.GetFullPath(job.Source) != job.Source ||
			!Path.GetExtension(job.Source).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
			throw new InvalidDataException("新工作交易格式無效。");
		Review.ValidateGroups(job); job.InitialAssembly.Validate(job);
	}
	/// <summary>
	/// All jobs must share one ProjectId, which may be null for all of them. With a project, the
	/// expected after-text is rebuilt from the before-text by adding each fingerprint and its
	/// source path, then compared with CatalogAfter. Any other catalog difference is therefore
	/// rejected.
	/// </summary>
	private static void ValidateCatalog(Job[] jobs, string? beforeText, string? afterText) {
		if (jobs.Select(j => j.ProjectId).Distinct().Count() != 1)
			throw new InvalidDataException("拆分工作必須沿用同一案件歸屬。");
		var projectId = jobs[0].ProjectId;
		if (projectId is not null) {
			var before = Json.Decode<CaseCatalog>(beforeText ?? throw new InvalidDataException("缺少原案件目錄。"));
			var project = before.Projects.SingleOrDefault(p => p.Id == projectId) ??
				throw new InvalidDataException("原案件不存在。");
			foreach (var job in jobs) {
				// Checks the unmodified before catalog, so a document already assigned to any
				// project, including the target, is refused.
				if (before.Projects.Any(p => p.Documents.Contains(job.Fingerprint)))
					throw new InvalidDataException("文件已有案件歸屬。");
				project.Documents.Add(job.Fingerprint); project.SourcePaths[job.Fingerprint] = job.Source;
			}
			// The comparison is on exact text, so Json.Encode must produce identical output here
			// and when the commit built the after-text.
			if (Json.Encode(before) != afterText) throw new InvalidDataException("新工作交易包含其他案件變更。");
		} else if (beforeText != afterText) {
			throw new InvalidDataException("無案件的新工作不能修改案件目錄。");
		}
	}
	/// <summary>
	/// Shared by the commit, Recover, DescribeIntent and Finish, so the same checks are applied
	/// when an intent is published and when it is replayed.
	/// </summary>
	private static void Validate(Intent intent) {
		if (intent.Version != 1) throw new InvalidDataException("新工作交易版本無效。");
		ValidateJob(intent.Job, intent.Id);
		ValidateArchive(intent.Job, intent.Archive);
		ValidateCatalog([intent.Job], intent.CatalogBefore, intent.CatalogAfter);
	}
	private static void Validate(GroupIntent group) {
		// A group holds one or two parts with distinct ids, fingerprints and file names, file
		// names compared case-insensitively. Folder must be absolute, normalized and have a parent
		// directory.
		if (group.Version != 2 || !Guid.TryParseExact(group.Id, "D", out _) ||
			group.Parts is not { Length: 1 or 2 } || group.Parts.Any(p => p is null || p.Job is null) ||
			group.Parts.Select(p => p.Id).Distinct().Count() != group.Parts.Length ||
			group.Parts.Select(p => p.Job.Fingerprint).Distinct().Count() != group.Parts.Length ||
			group.Parts.Select(p => Path.GetFileName(p.Job.Source)).Distinct(StringComparer.OrdinalIgnoreCase)
				.Count() != group.Parts.Length ||
			!Path.IsPathFullyQualified(group.Folder) || Path.GetFullPath(group.Folder) != group.Folder ||
			Path.GetDirectoryName(group.Folder) is null)
			throw new InvalidDataException("拆分工作交易格式無效。");
		var archives = group.Parts.Where(p => p.Archive is not null)
			.Select(p => p.Archive!).ToArray();
		// Parts without a receipt are skipped; only the receipts that are present must have
		// distinct ids.
		if (archives.Select(r => r.Id).Distinct().Count() != archives.Length)
			throw new InvalidDataException("拆分工作歸檔識別碼重複。");
		NotLinkPath(group.Folder);
		foreach (var part in group.Parts) {
			ValidateJob(part.Job, part.Id); ValidateArchive(part.Job, part.Archive); NotLink(part.Job.Source);
			// Each Source must sit directly in Folder, not in a subfolder, compared
			// case-insensitively on Windows and case-sensitively elsewhere.
			if (!string.Equals(Path.TrimEndingDirectorySeparator(Path.GetDirectoryName(part.Job.Source)!),
				Path.TrimEndingDirectorySeparator(group.Folder), OperatingSystem.IsWindows()
					? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
				throw new InvalidDataException("拆分工作不在指定資料夾內。");
		}
		ValidateCatalog(group.Parts.Select(p => p.Job).ToArray(), group.CatalogBefore, group.CatalogAfter);
	}
	/// <summary>
	/// Walks from the full path up to the root, refusing a link at any level. macOS /tmp and /var,
	/// which link into /private, are the only exceptions.
	/// </summary>
	private static void NotLinkPath(string path) {
		for (var current = Path.GetFullPath(path); current is not null; current = Path.GetDirectoryName(current)) {
			var target = new FileInfo(current).LinkTarget ??
				new DirectoryInfo(current).LinkTarget;
			if (target is null || (OperatingSystem.IsMacOS() &&
				((current == "/tmp" && target == "private/tmp") ||
					(current == "/var" && target == "private/var"))))
				continue;
			throw new IOException("拆分資料夾不可使用連結。");
		}
	}

	/// <summary>
	/// Must run under the exclusive gate. The record size is checked before the text is read, then
	/// the record is parsed by version and validated. Work scopes are taken in ordinal fingerprint
	/// order, as the commit paths do, and Finish is replayed without checkpoints.
	/// </summary>
	private static void Recover(LocalStore store) {
		var intentPath = Path.Combine(store.Root, Pending);
		if (!File.Exists(intentPath)) return;
		NotLink(intentPath);
		if (new FileInfo(intentPath).Length > IntentLimit)
			throw new InvalidDataException("新工作交易紀錄過大。");
		var text = File.ReadAllText(intentPath);
		if (Json.Decode<Header>(text).Version == 2) {
			var group = Json.Decode<GroupIntent>(text); Validate(group);
			var scopes = new List<DocumentWorkScope>();
			try {
				foreach (var hash in group.Parts.Select(p => p.Job.Fingerprint).Order(StringComparer.Ordinal))
					scopes.Add(store.WorkForInitialization(hash));
				Finish(store, group, null);
			} finally { foreach (var scope in scopes.AsEnumerable().Reverse()) scope.Dispose(); }
		} else {
			var intent = Json.Decode<Intent>(text); Validate(intent);
			using var scope = store.WorkForInitialization(intent.Job.Fingerprint);
			Finish(store, intent, null);
		}
	}
	/// <summary>
	/// A receipt, when present, must describe an original export of exactly this job's source path,
	/// fingerprint and project.
	/// </summary>
	private static void ValidateArchive(Job job, ExportArchiveRecord? receipt) {
		if (receipt is null) return;
		receipt.Validate();
		if (receipt.Kind != "original" || receipt.ReviewStatus != "notApplicable" ||
			receipt.Proof is not null || receipt.Output != job.Source ||
			receipt.OutputHash != job.Fingerprint ||
			receipt.ProjectId != job.ProjectId)
			throw new InvalidDataException("新工作歸檔收據與輸出不符。");
	}
	private static void Archive(LocalStore store, Job job, ExportArchiveRecord? receipt,
		Action<string>? checkpoint) {
		if (receipt is null) return;
		// The source's byte count must match the receipt before the archive step runs.
		if (new FileInfo(job.Source).Length != receipt.Bytes)
			throw new InvalidDataException("新工作歸檔大小與原文不符。");
		checkpoint?.Invoke("archive-before");
		// Runs the asynchronous archiver on the thread pool and blocks until it finishes, because
		// Finish is synchronous.
		Task.Run(() => new ExportArchiver(store.Root).Finish(true, () => Task.FromResult(receipt)))
			.GetAwaiter().GetResult();
		checkpoint?.Invoke("archive");
	}

	/// <summary>
	/// Replays the steps in order: PDF, job file, catalog, archive, intent removal, asset removal.
	/// Each step first checks whether an earlier run already did it, so a replay after a crash at
	/// any point resumes rather than duplicates. Every mismatch throws and leaves the pending
	/// record for inspection.
	/// </summary>
	private static void Finish(LocalStore store, Intent intent, Action<string>? checkpoint) {
		Validate(intent);
		var catalogPath = Path.Combine(store.Root, "projects.json");
		var jobPath = JobPath(store, intent.Job.Fingerprint);
		var asset = Asset(store, intent.Id);
		var catalogLock = Path.Combine(store.Root, "projects.catalog.lock");
		NotLink(catalogLock);
		// Held exclusively for the whole sequence, so writers that use this lock file cannot
		// change the catalog between the check and the write.
		using var serialized = new FileStream(catalogLock, FileMode.OpenOrCreate,
			FileAccess.ReadWrite, FileShare.None);
		var current = Read(catalogPath);
		// Catalog equal to before means not yet applied, equal to after means already applied;
		// anything else means another change and nothing is overwritten.
		if (current != intent.CatalogBefore && current != intent.CatalogAfter)
			throw new IOException("案件目錄已變更，未覆寫中斷的工作；請保留交易紀錄以便核對。");
		var persisted = Json.Encode(intent.Job);
		var existing = Read(jobPath);
		// Identical text is a job file written by an earlier run of this same intent; different
		// text is never replaced.
		if (existing is not null && existing != persisted)
			throw new IOException("同內容的工作已存在，未覆寫既有人工決定。");
		var target = intent.Job.Source;
		NotLink(target);
		// An existing target with the expected hash is treated as the PDF already moved into place
		// by an earlier run.
		if (File.Exists(target)) {
			if (Hash(target) != intent.Job.Fingerprint)
				throw new IOException("輸出位置已有其他文件，未覆寫。");
		} else {
			if (!File.Exists(asset) || Hash(asset) != intent.Job.Fingerprint)
				throw new IOException("新工作的原文暫存遺失或變更，未套用標記。");
			// The partial name includes the intent id, and FileMode.Create overwrites a partial
			// left by an interrupted run of the same intent.
			var output = target + ".jalriza-" + intent.Id + ".partial";
			NotLink(output);
			using (var input = File.OpenRead(asset))
			using (var destination = new FileStream(output, FileMode.Create, FileAccess.Write, FileShare.None)) {
				if (!OperatingSystem.IsWindows())
					File.SetUnixFileMode(output, UnixFileMode.UserRead | UnixFileMode.UserWrite);
				input.CopyTo(destination); destination.Flush(true);
			}
			if (Hash(output) != intent.Job.Fingerprint) throw new IOException("新文件寫入校驗失敗。");
			// Move without overwrite fails if a file appeared at the target after the existence
			// check.
			File.Move(output, target);
			checkpoint?.Invoke("pdf");
		}
		if (existing is null) Durable(jobPath, persisted, false);
		checkpoint?.Invoke("job");
		// Written only when the catalog is not yet at its after state; a null after-text occurs
		// only when the before-text is also null, so there is nothing to write.
		if (current != intent.CatalogAfter && intent.CatalogAfter is not null)
			Durable(catalogPath, intent.CatalogAfter, true);
		checkpoint?.Invoke("catalog");
		Archive(store, intent.Job, intent.Archive, checkpoint);
		// The asset is deleted only after the pending record is gone, so a crash before this point
		// still leaves the asset for the next replay.
		CompleteIntent(store);
		if (File.Exists(asset)) File.Delete(asset);
	}

	/// <summary>
	/// Creates one new document. Staging and checks run first; nothing outside the hidden asset is
	/// written until the intent is published. After that, Finish applies the steps, and any failure
	/// is left for Recover.
	/// </summary>
	public static async Task<Job> Commit(LocalStore store, Job prepared, string stagedPdf,
		InitialDocumentAssembly assembly, CaseProject? expectedProject = null,
		CancellationToken token = default, Action<string>? checkpoint = null,
		Func<Task>? validateSource = null, ExportArchiveRecord? archive = null) {
		token.ThrowIfCancellationRequested();
		// Prepared must be a fresh job whose ProjectId equals the expected project's Id, or is
		// null when no project is expected.
		if (prepared.Revision != 0 || prepared.Undo.Count != 0 || prepared.Redo.Count != 0 ||
			prepared.LastOutput is not null || prepared.ProjectId != expectedProject?.Id)
			throw new InvalidDataException("只接受尚未建立的新原文工作。");
		// The JSON round trip builds separate job and assembly objects, so adding the event below
		// does not change the caller's prepared instance.
		var job = Json.Decode<Job>(Json.Encode(prepared)) with {
			Version = 5, Revision = 1,
			InitialAssembly = Json.Decode<InitialDocumentAssembly>(Json.Encode(assembly)),
			UpdatedAt = DateTimeOffset.UtcNow
		};
		job.Events.Add(new(DateTimeOffset.UtcNow, "從原始PDF整理建立工作，沿用來源決定", null));
		assembly.Validate(job); Review.ValidateGroups(job);
		var id = Guid.NewGuid().ToString("D"); var asset = Asset(store, id);
		// Stays false until the intent is durable; only then must the asset survive a failure so
		// recovery can use it.
		bool durableIntent = false;
		try {
			await using (var input = new FileStream(stagedPdf, FileMode.Open, FileAccess.Read,
				FileShare.Read, 65536, true))
			await using (var output = new FileStream(asset, FileMode.CreateNew, FileAccess.Write,
				FileShare.None, 65536, true)) {
				if (!OperatingSystem.IsWindows())
					File.SetUnixFileMode(asset, UnixFileMode.UserRead | UnixFileMode.UserWrite);
				await input.CopyToAsync(output, token); output.Flush(true);
			}
			// The staged bytes must hash to the fingerprint the job was prepared for.
			if (await LocalStore.Fingerprint(asset, token) != job.Fingerprint) throw new IOException("新原文PDF與已準備的遮蔽紀錄不符。");
			checkpoint?.Invoke("staged"); token.ThrowIfCancellationRequested();
			// Any earlier unfinished intent is completed first, since PublishIntent creates the
			// pending record create-only and would otherwise fail.
			using var gate = Barrier(store, true); Recover(store);
			var scopes = new List<DocumentWorkScope>();
			try {
				// Locks the new fingerprint and every source document an assembled page comes
				// from, distinct and in ordinal order.
				foreach (var hash in assembly.Pages.Select(p => p.Fingerprint).Append(job.Fingerprint)
					.Distinct().Order(StringComparer.Ordinal))
					scopes.Add(store.WorkForInitialization(hash));
				if (File.Exists(JobPath(store, job.Fingerprint)) || File.Exists(job.Source) ||
					Directory.Exists(job.Source))
					throw new IOException("文件或同內容工作已存在，請沿用既有工作，不會覆寫。");
				// Pages that record a source revision must agree on one revision per source, and
				// it must equal that source job's stored Revision. For example, revisions 3 and 3
				// with a stored 3 pass; revisions 3 and 4 fail.
				foreach (var group in assembly.Pages.Where(p => p.Revision is not null)
					.GroupBy(p => p.Fingerprint)) {
					var revisions = group.Select(p => p.Revision).Distinct().ToArray();
					var path = JobPath(store, group.Key);
					if (revisions.Length != 1 || !File.Exists(path) ||
						Json.Decode<Job>(File.ReadAllText(path)).Revision != revisions[0]!.Value)
						throw new IOException("來源工作已變更，請重新整理。");
				}
				// This text becomes CatalogBefore; when the catalog file is absent it is null and
				// an empty catalog is used for the checks.
				var oldCatalogText = Read(Path.Combine(store.Root, "projects.json"));
				var newCatalogText = oldCatalogText;
				var catalog = oldCatalogText is null ? new CaseCatalog() : Json.Decode<CaseCatalog>(oldCatalogText);
				if (catalog.Projects.Any(p => p.Documents.Contains(job.Fingerprint)))
					throw new IOException("同內容文件已登記在案件中，未重新建立。");
				if (expectedProject is not null) {
					var bound = catalog.Projects.SingleOrDefault(p => p.Id == expectedProject.Id);
					// A changed bundle signature means the project changed after the document was
					// prepared.
					if (bound is null || Projects.BundleSignature(bound) != Projects.BundleSignature(expectedProject))
						throw new IOException("案件已變更，請重新準備文件。");
					bound.Documents.Add(job.Fingerprint); bound.SourcePaths[job.Fingerprint] = job.Source;
					newCatalogText = Json.Encode(catalog);
				}
				var intent = new Intent(1, id, job, oldCatalogText, newCatalogText, archive);
				Validate(intent);
				// The caller's source check runs after all locks and checks and before the intent
				// is published; a failure here still deletes the asset.
				if (validateSource is not null) await validateSource();
				token.ThrowIfCancellationRequested();
				// From here on a failure leaves the pending record and asset in place for
				// recovery.
				PublishIntent(store, Json.Encode(intent)); durableIntent = true;
				checkpoint?.Invoke("intent"); Finish(store, intent, checkpoint);
				return job;
			} finally { foreach (var scope in scopes.AsEnumerable().Reverse()) scope.Dispose(); }
		} finally { if (!durableIntent && File.Exists(asset)) File.Delete(asset); }
	}

	/// <summary>
	/// Group replay with the same step order as the single-document Finish. An existing folder is
	/// accepted only if it holds exactly the expected names with matching hashes. Otherwise the
	/// files are built in a hidden sibling directory and moved into place in one Directory.Move, so
	/// the folder appears already filled.
	/// </summary>
	private static void Finish(LocalStore store, GroupIntent group, Action<string>? checkpoint) {
		Validate(group);
		var catalogPath = Path.Combine(store.Root, "projects.json");
		var catalogLock = Path.Combine(store.Root, "projects.catalog.lock");
		NotLink(catalogLock);
		using var serialized = new FileStream(catalogLock, FileMode.OpenOrCreate,
			FileAccess.ReadWrite, FileShare.None);
		var current = Read(catalogPath);
		if (current != group.CatalogBefore && current != group.CatalogAfter)
			throw new IOException("案件目錄已變更，未覆寫拆分工作；請保留交易紀錄以便核對。");
		foreach (var part in group.Parts) {
			var existing = Read(JobPath(store, part.Job.Fingerprint));
			if (existing is not null && existing != Json.Encode(part.Job))
				throw new IOException("拆分工作已有其他人工決定，未覆寫。");
		}
		if (Directory.Exists(group.Folder)) {
			var expected = group.Parts.Select(p => Path.GetFileName(p.Job.Source))
				.ToHashSet(StringComparer.Ordinal);
			// Ordinal set equality: any extra or missing entry refuses the folder.
			if (!Directory.EnumerateFileSystemEntries(group.Folder).Select(Path.GetFileName)
				.ToHashSet(StringComparer.Ordinal).SetEquals(expected))
				throw new IOException("拆分資料夾已有其他內容，未覆寫。");
			foreach (var part in group.Parts)
				if (Hash(part.Job.Source) != part.Job.Fingerprint)
					throw new IOException("拆分文件已變更，未覆寫。");
		} else {
			if (File.Exists(group.Folder)) throw new IOException("拆分資料夾位置已有檔案，未覆寫。");
			var parent = Path.GetDirectoryName(group.Folder)!;
			// The work directory is named by the group id, so a replay reuses what an interrupted
			// run left there.
			var work = Path.Combine(parent, ".new-document-group-" + group.Id);
			NotLinkPath(work); Directory.CreateDirectory(work);
			if (!OperatingSystem.IsWindows())
				File.SetUnixFileMode(work, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
			// Only the final names and their .partial leftovers from an earlier run may already be
			// in the work directory.
			var allowed = group.Parts.SelectMany(p => new[] { Path.GetFileName(p.Job.Source),
				Path.GetFileName(p.Job.Source) + ".partial" })
				.ToHashSet(StringComparer.Ordinal);
			if (Directory.EnumerateFileSystemEntries(work).Any(p => !allowed.Contains(Path.GetFileName(p))))
				throw new IOException("拆分暫存含有其他檔案，未覆寫。");
			foreach (var part in group.Parts) {
				var asset = Asset(store, part.Id);
				var output = Path.Combine(work, Path.GetFileName(part.Job.Source));
				var temporary = output + ".partial"; NotLink(output); NotLink(temporary);
				if (!File.Exists(asset) || Hash(asset) != part.Job.Fingerprint)
					throw new IOException("拆分原文暫存遺失或變更。");
				// A stale partial is removed first because the copy below uses CreateNew.
				if (File.Exists(temporary)) File.Delete(temporary);
				if (!File.Exists(output)) {
					using (var input = File.OpenRead(asset))
					using (var destination = new FileStream(temporary, FileMode.CreateNew,
						FileAccess.Write, FileShare.None)) {
						if (!OperatingSystem.IsWindows())
							File.SetUnixFileMode(temporary, UnixFileMode.UserRead | UnixFileMode.UserWrite);
						input.CopyTo(destination); destination.Flush(true);
					}
					if (Hash(temporary) != part.Job.Fingerprint)
						throw new IOException("拆分原文寫入校驗失敗。");
					File.Move(temporary, output);
				}
				// Checked even when the output came from an earlier run, since it was not copied
				// now.
				if (Hash(output) != part.Job.Fingerprint)
					throw new IOException("拆分原文暫存內容已變更。");
				checkpoint?.Invoke("part");
			}
			Directory.Move(work, group.Folder); checkpoint?.Invoke("pdf");
		}
		foreach (var part in group.Parts) {
			var path = JobPath(store, part.Job.Fingerprint);
			// Create-only; job files already present were checked above to match exactly.
			if (Read(path) is null) Durable(path, Json.Encode(part.Job), false);
			checkpoint?.Invoke("job");
		}
		if (current != group.CatalogAfter && group.CatalogAfter is not null)
			Durable(catalogPath, group.CatalogAfter, true);
		checkpoint?.Invoke("catalog");
		foreach (var part in group.Parts)
			Archive(store, part.Job, part.Archive, checkpoint);
		CompleteIntent(store);
		foreach (var part in group.Parts) {
			var asset = Asset(store, part.Id);
			if (File.Exists(asset)) File.Delete(asset);
		}
	}

	/// <summary>
	/// Group version of Commit for one or two parts. Every part is prepared and staged before the
	/// gate is taken, and the intent is published only after every check passes.
	/// </summary>
	public static async Task<Job[]> CommitGroup(LocalStore store, Part[] parts, string folder,
		CaseProject? expectedProject = null, CancellationToken token = default,
		Action<string>? checkpoint = null, Func<Task>? validateSource = null) {
		// Normalized here because Validate requires Folder to equal its own full path.
		token.ThrowIfCancellationRequested(); folder = Path.GetFullPath(folder);
		if (parts.Length is < 1 or > 2 ||
			parts.Select(p => p.Prepared.Fingerprint).Distinct().Count() != parts.Length)
			throw new InvalidDataException("請提供一或兩份不同內容的拆分工作。");
		// ToArray forces the projection, so a rejected part throws before any asset is staged.
		var prepared = parts.Select(part => {
			var source = part.Prepared;
			if (source.Revision != 0 || source.Undo.Count != 0 || source.Redo.Count != 0 ||
				source.LastOutput is not null || source.ProjectId != expectedProject?.Id)
				throw new InvalidDataException("只接受尚未建立的新原文工作。");
			var job = Json.Decode<Job>(Json.Encode(source)) with {
				Version = 5, Revision = 1, InitialAssembly =
				Json.Decode<InitialDocumentAssembly>(Json.Encode(part.Assembly)),
				UpdatedAt = DateTimeOffset.UtcNow
			};
			job.Events.Add(new(DateTimeOffset.UtcNow, "從選取原文頁面建立工作，沿用來源決定", null));
			return new GroupPart(Guid.NewGuid().ToString("D"), job, part.Archive);
		}).ToArray();
		var durableIntent = false;
		try {
			// Parts are staged one after another; each is validated, copied and checked against
			// its fingerprint before the next starts.
			for (var index = 0; index < parts.Length; index++) {
				ValidateJob(prepared[index].Job, prepared[index].Id);
				var asset = Asset(store, prepared[index].Id); NotLink(asset);
				await using (var input = new FileStream(parts[index].StagedPdf, FileMode.Open,
					FileAccess.Read, FileShare.Read, 65536, true))
				await using (var output = new FileStream(asset, FileMode.CreateNew,
					FileAccess.Write, FileShare.None, 65536, true)) {
					if (!OperatingSystem.IsWindows())
						File.SetUnixFileMode(asset, UnixFileMode.UserRead | UnixFileMode.UserWrite);
					await input.CopyToAsync(output, token); output.Flush(true);
				}
				if (await LocalStore.Fingerprint(asset, token) != prepared[index].Job.Fingerprint)
					throw new IOException("拆分原文PDF與工作紀錄不符。");
				checkpoint?.Invoke("staged"); token.ThrowIfCancellationRequested();
			}
			using var gate = Barrier(store, true); Recover(store);
			var scopes = new List<DocumentWorkScope>();
			try {
				// Locks every new and every source fingerprint across all parts, distinct and in
				// ordinal order.
				foreach (var hash in prepared.SelectMany(p => p.Job.InitialAssembly!.Pages.Select(o => o.Fingerprint)
					.Append(p.Job.Fingerprint)).Distinct().Order(StringComparer.Ordinal))
					scopes.Add(store.WorkForInitialization(hash));
				// The folder must not exist yet, while its parent directory must exist.
				if (File.Exists(folder) || Directory.Exists(folder) ||
					!Directory.Exists(Path.GetDirectoryName(folder)))
					throw new IOException("請選擇尚未存在的拆分資料夾。");
				foreach (var part in prepared)
					if (File.Exists(JobPath(store, part.Job.Fingerprint)))
						throw new IOException("同內容工作已存在，未覆寫。");
				foreach (var group in prepared.SelectMany(p => p.Job.InitialAssembly!.Pages)
					.Where(p => p.Revision is not null).GroupBy(p => p.Fingerprint)) {
					var revisions = group.Select(p => p.Revision).Distinct().ToArray();
					var path = JobPath(store, group.Key);
					if (revisions.Length != 1 || !File.Exists(path) ||
						Json.Decode<Job>(Read(path)!).Revision != revisions[0]!.Value)
						throw new IOException("來源工作已變更，請重新整理。");
				}
				var oldText = Read(Path.Combine(store.Root, "projects.json")); var newText = oldText;
				var catalog = oldText is null ? new CaseCatalog() : Json.Decode<CaseCatalog>(oldText);
				// Refuses the group if any part's fingerprint is already registered in any
				// project.
				if (catalog.Projects.Any(p => prepared.Any(q => p.Documents.Contains(q.Job.Fingerprint))))
					throw new IOException("同內容文件已登記在案件中，未重新建立。");
				if (expectedProject is not null) {
					var bound = catalog.Projects.SingleOrDefault(p => p.Id == expectedProject.Id);
					if (bound is null || Projects.BundleSignature(bound) != Projects.BundleSignature(expectedProject))
						throw new IOException("案件已變更，請重新準備文件。");
					foreach (var part in prepared) {
						bound.Documents.Add(part.Job.Fingerprint);
						bound.SourcePaths[part.Job.Fingerprint] = part.Job.Source;
					}
					newText = Json.Encode(catalog);
				}
				var intent = new GroupIntent(2, Guid.NewGuid().ToString("D"), folder, prepared,
					oldText, newText);
				Validate(intent);
				// Size is checked before validateSource runs, so an oversized intent fails before
				// the caller's source check.
				var intentText = Json.Encode(intent);
				if (Encoding.UTF8.GetByteCount(intentText) > IntentLimit)
					throw new InvalidDataException("拆分工作交易紀錄過大。");
				if (validateSource is not null) await validateSource();
				token.ThrowIfCancellationRequested();
				PublishIntent(store, intentText); durableIntent = true;
				checkpoint?.Invoke("intent"); Finish(store, intent, checkpoint);
				return prepared.Select(p => p.Job).ToArray();
			} finally { foreach (var scope in scopes.AsEnumerable().Reverse()) scope.Dispose(); }
		} finally {
			// Before publication, every asset that was created is removed; parts that never got an
			// asset are skipped by the existence check.
			if (!durableIntent) foreach (var part in prepared) {
				var asset = Asset(store, part.Id);
				if (File.Exists(asset)) File.Delete(asset);
			}
		}
	}
	/// <summary>
	/// The recovery copy is written (replacing any old one) before the pending record, so a pending
	/// record is written only after its copy is on disk. Pending is create-only, so a second
	/// unfinished intent cannot be published over the first.
	/// </summary>
	private static void PublishIntent(LocalStore store, string text) {
		if (Encoding.UTF8.GetByteCount(text) > IntentLimit)
			throw new InvalidDataException("新工作交易紀錄過大。");
		Durable(Path.Combine(store.Root, Recovery), text, true);
		Durable(Path.Combine(store.Root, Pending), text, false);
	}
	/// <summary>
	/// Deleting the pending record marks completion; a recovery copy left by a crash right after is
	/// ignored, because InspectLocked looks at the pending file first.
	/// </summary>
	private static void CompleteIntent(LocalStore store) {
		var recovery = Path.Combine(store.Root, Recovery); NotLink(recovery);
		File.Delete(Path.Combine(store.Root, Pending));
		if (File.Exists(recovery)) File.Delete(recovery);
	}
	/// <summary>
	/// Returns null when the file is absent. Reads exactly the length seen at open time, and a
	/// further readable byte means the file grew during the read, which throws.
	/// </summary>
	private static byte[]? RecoveryBytes(string path) {
		NotLink(path); if (!File.Exists(path)) return null;
		using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
		if (stream.Length > IntentLimit) throw new InvalidDataException(
			"新工作交易紀錄過大，請保留本機檔案以便檢查。");
		var bytes = new byte[checked((int)stream.Length)]; stream.ReadExactly(bytes);
		if (stream.ReadByte() != -1) throw new IOException("工作紀錄已變更，請重新檢查。");
		return bytes;
	}
	/// <summary>
	/// "missing" stands for an absent file, so an absent file and an empty one produce different
	/// digests.
	/// </summary>
	private static string Digest(byte[]? bytes) => bytes is null ? "missing" :
		Convert.ToHexStringLower(SHA256.HashData(bytes));
	/// <summary>
	/// Decodes strictly as UTF-8 and validates fully; any failure except running out of memory
	/// yields null, meaning unreadable.
	/// </summary>
	private static (string Id, string[] Files)? DescribeIntent(byte[]? bytes) {
		if (bytes is null) return null;
		try {
			var text = new UTF8Encoding(false, true).GetString(bytes);
			if (Json.Decode<Header>(text).Version == 2) {
				var group = Json.Decode<GroupIntent>(text); Validate(group);
				return (group.Id, group.Parts.Select(p => Path.GetFileName(p.Job.Source)).ToArray());
			}
			var single = Json.Decode<Intent>(text); Validate(single);
			return (single.Id, [Path.GetFileName(single.Job.Source)]);
		} catch (Exception ex) when (ex is not OutOfMemoryException) { return null; }
	}
	/// <summary>
	/// Reports none when no pending record exists. Otherwise it reports pending if the record is
	/// valid, damaged if only the recovery copy is valid, and unrecoverable if neither is. Each
	/// report carries the snapshot and the file names of the readable record.
	/// </summary>
	private static InitializationRecoveryStatus InspectLocked(LocalStore store) {
		var pending = RecoveryBytes(Path.Combine(store.Root, Pending));
		if (pending is null) return new("none", Digest(null), false, false, [],
			"沒有待恢復的新工作。", true, false);
		var backup = RecoveryBytes(Path.Combine(store.Root, Recovery));
		var live = DescribeIntent(pending); var copy = DescribeIntent(backup);
		// Hashes "pendingDigest:backupDigest", so the snapshot changes whenever either file
		// changes, appears or disappears.
		var snapshot = Digest(Encoding.ASCII.GetBytes(Digest(pending) + ":" + Digest(backup)));
		var backupIsRecoverable = copy is not null && (live is null || live.Value.Id == copy.Value.Id);
		if (live is not null) return new("pending", snapshot, true, false, live.Value.Files,
			"有一筆尚未完成的新工作。可重試恢復；若輸出或案件資料已變更，不會覆寫。", true, false);
		if (backupIsRecoverable) return new("damaged", snapshot, false, true, copy!.Value.Files,
			"工作交易紀錄無法讀取，但有有效的本機恢復副本。請核對下列文件，修復前會保留損壞原檔。",
			true, false);
		return new("unrecoverable", snapshot, false, false, [],
			"工作交易紀錄無法讀取，且沒有有效恢復副本。請保留資料夾供人工檢查；不會刪除紀錄或重新覆寫文件。",
			true, false);
	}
	/// <summary>
	/// Read-only status under the shared gate.
	/// </summary>
	public static InitializationRecoveryStatus Inspect(LocalStore store) {
		using var gate = Barrier(store, false); return InspectLocked(store);
	}
	/// <summary>
	/// Acts only if the files still match the snapshot the caller inspected. With restoreBackup,
	/// the damaged pending record is saved to the history folder and replaced by the recovery copy.
	/// Recovery then runs and the new status is returned.
	/// </summary>
	public static InitializationRecoveryStatus Retry(LocalStore store, string snapshot,
		bool restoreBackup = false) {
		using var gate = Barrier(store, true); var before = InspectLocked(store);
		if (before.Snapshot != snapshot) throw new IOException("工作紀錄已變更，請重新檢查後再恢復。");
		if (restoreBackup) {
			if (!before.CanRestoreBackup) throw new InvalidOperationException(
				"目前沒有可用來修復這筆工作紀錄的副本。");
			var pending = RecoveryBytes(Path.Combine(store.Root, Pending));
			var backup = RecoveryBytes(Path.Combine(store.Root, Recovery));
			// Re-reads both files and recomputes the digest immediately before they are replaced.
			if (Digest(Encoding.ASCII.GetBytes(Digest(pending) + ":" + Digest(backup))) != snapshot)
				throw new IOException("工作紀錄已變更，請重新檢查。");
			var history = Path.Combine(store.Root, "InitializationRecovery");
			NotLinkPath(history); Directory.CreateDirectory(history);
			if (!OperatingSystem.IsWindows())
				File.SetUnixFileMode(history, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
			// The damaged record is stored under a random name, create-only, before the pending
			// file is overwritten.
			DurableBytes(Path.Combine(history, "damaged-" + Guid.NewGuid().ToString("N") + ".json"), pending!, false);
			DurableBytes(Path.Combine(store.Root, Pending), backup!, true);
		} else if (!before.CanRetry) throw new InvalidOperationException("目前沒有可直接重試的新工作。");
		// A Recover failure propagates and leaves all records in place.
		Recover(store); return InspectLocked(store);
	}
}
