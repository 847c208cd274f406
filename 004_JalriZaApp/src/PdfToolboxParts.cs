using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace JalriZa.App;

/// <summary>A worker request passed as a method, e.g. <c>worker.Request&lt;JobResult&gt;</c>.</summary>
internal delegate Task<T> WorkerCall<T>(WorkerRequest request, CancellationToken token = default,
    Action<WorkerProgress>? progress = null, TimeSpan? timeout = null, TimeSpan? inactivityTimeout = null);

internal sealed record PdfTableCandidateResult(PdfTableInspection[] Candidates);

internal sealed record PdfToolboxCandidateResult(PdfTableInspection[] Candidates);

/// <summary>A running read of the chosen table; cancelling Operation stops it.</summary>
internal sealed record PdfTableVisibleRead(CancellationTokenSource Operation, Task<PdfTableInspection> Task);

/// <summary>
/// The table candidates of a PDF in a list; the confirmed picks are marked. The selected
/// candidate is the one a save re-reads and confirms.
/// </summary>
internal sealed class PdfToolboxSelectionViewer : IDisposable
{
    private readonly ListView list = new() { SelectionMode = ListViewSelectionMode.Single };
    private readonly CancellationTokenSource lifetime = new();
    private PdfTableInspection[] candidates = [];
    private PdfTablePick[] selections = [];

    public PdfToolboxSelectionViewer(ScrollViewer scroll, WorkerCall<PdfTableCandidateResult> request)
    {
        scroll.Content = list;
        list.SelectionChanged += (_, _) => ValueChanged?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? ValueChanged;
    public CancellationToken CancellationToken => lifetime.Token;
    public Func<Task<PdfTablePick[]?>>? Capture { get; set; }

    public PdfTablePick[] Selections { get => selections; set { selections = value; Show(); } }

    public PdfTablePick? SelectedValue => list.SelectedIndex is int i && i >= 0 && i < candidates.Length ? Pick(i) : null;

    public void SetCandidates(PdfTableInspection[] found) { candidates = found; Show(); }

    /// <summary>The selected candidate as last read; cancelling the operation cancels the read.</summary>
    public Task<PdfTableVisibleRead> ReadVisibleRegionAsync()
    {
        var index = list.SelectedIndex;
        var operation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        return Task.FromResult(new PdfTableVisibleRead(operation, operation.IsCancellationRequested || index < 0 || index >= candidates.Length
            ? Task.FromCanceled<PdfTableInspection>(operation.Token) : Task.FromResult(candidates[index])));
    }

    private PdfTablePick Pick(int index) =>
        new(candidates[index].Page, candidates.Take(index).Count(other => other.Page == candidates[index].Page),
            [candidates[index].Left, candidates[index].Top, candidates[index].Right - candidates[index].Left, candidates[index].Bottom - candidates[index].Top]);

    private void Show()
    {
        var selected = list.SelectedIndex;
        list.Items.Clear();
        for (var i = 0; i < candidates.Length; i++)
        {
            var pick = Pick(i);
            var confirmed = selections.Any(s => s.Page == pick.Page && s.TableIndex == pick.TableIndex);
            list.Items.Add($"{(confirmed ? "✓ " : "")}第 {candidates[i].Page + 1} 頁 · {candidates[i].Candidate.Rows.Length} 列");
        }
        list.SelectedIndex = selected < list.Items.Count ? selected : -1;
    }

    public void Dispose() => lifetime.Cancel();
}

/// <summary>A pick found again in a list, with its position there.</summary>
internal readonly record struct TablePickMatch(int Index, int Page, PdfTablePick Pick);

internal static class CanonicalTablePick
{
    /// <summary>One pick per page and table; a later pick of the same table replaces an earlier one.</summary>
    public static PdfTablePick[] Canonical(IEnumerable<PdfTablePick> picks) =>
        [.. picks.GroupBy(pick => (pick.Page, pick.TableIndex)).Select(group => group.Last()).OrderBy(pick => pick.Page).ThenBy(pick => pick.TableIndex)];

    public static TablePickMatch? Find(IReadOnlyList<PdfTablePick> picks, PdfTablePick pick)
    {
        for (var i = picks.Count - 1; i >= 0; i--)
            if (picks[i].Page == pick.Page && picks[i].TableIndex == pick.TableIndex) return new(i, picks[i].Page, picks[i]);
        return null;
    }
}

/// <summary>A table side of a comparison, as its assistant restructured it.</summary>
internal sealed record ComparisonSide(int Page, bool PrivacyGuarded, bool Reprocessed, string[] Header, string[][] Rows);

/// <summary>A table's cell texts as read, with its header row count; Local marks one read only on this machine.</summary>
internal sealed record TableObservation(string[][] Rows, int HeaderRows, ComparisonSide? Side)
{
    public bool Local { get; }
    public TableObservation(string[][] rows, int headerRows, bool local) : this(rows, headerRows, (ComparisonSide?)null) => Local = local;
}

/// <summary>A table modelled as a header line and data rows of equal width.</summary>
internal sealed record TableInspection(string[] Header, string[][] Rows, int Columns);

internal static class CaseTableTransform
{
    /// <summary>Joins the header rows column by column and pads every row to the widest one.</summary>
    public static TableInspection Model(TableObservation table)
    {
        var columns = table.Rows.Length == 0 ? 0 : table.Rows.Max(row => row.Length);
        string[] Pad(string[] row) => [.. row, .. Enumerable.Repeat("", columns - row.Length)];
        var header = Enumerable.Range(0, columns).Select(c => string.Join(" ", table.Rows.Take(table.HeaderRows).Select(row => c < row.Length ? row[c] : "").Where(text => text.Length > 0))).ToArray();
        return new(header, [.. table.Rows.Skip(table.HeaderRows).Select(Pad)], columns);
    }

    /// <summary>The two sides' tables, once both are read.</summary>
    public static Task<TableObservation?[]> DeclaredCells(Task<TableObservation?> left, Task<TableObservation?> right) => Task.WhenAll(left, right);
}

/// <summary>
/// STAND-IN: the local table summariser is not part of this build. Opening it fails with an
/// explanation, which the table picker reports without confirming anything.
/// </summary>
internal sealed class LocalTableAdvisor
{
    private LocalTableAdvisor() { }

    public static Task<Task> OpenService(WorkerClient worker, LocalStore store, string source, string fingerprint, string[][] rows, int headerRows,
        TableInspection model, string message, CancellationToken token, Action<LocalTableAdvisor> ready) =>
        Task.FromException<Task>(new InvalidOperationException("此版本未提供本機表格摘要元件。"));

    public Task<PdfTablePick[]?> SelectionAsync() => Task.FromException<PdfTablePick[]?>(new InvalidOperationException("此版本未提供本機表格摘要元件。"));
}

/// <summary>The output file a PDF session edits, and the source state it was made from.</summary>
internal sealed record PdfOutputPair(string FilePath, int OutputEpoch, string SourceFingerprint)
{
    /// <summary>Checks again that the output still comes from the same source state, then claims it for editing.</summary>
    public async Task<PdfOutputPairSnapshot> EditSession(WorkerCall<JobResult> request)
    {
        var current = await request(new WorkerRequest("output-source-fingerprints", FilePath, 0));
        if (current.OutputFingerprint != SourceFingerprint) throw new InvalidOperationException("目前成果已由其他操作更新，請重新開啟 PDF 工作區。");
        return new(FilePath, OutputEpoch, SourceFingerprint);
    }
}

internal static class PdfOutputEpochGuard
{
    /// <summary>Reads the job's output and the source fingerprint it was made from.</summary>
    public static async Task<PdfOutputPair> Begin(Job job, Func<Job, Task<JobResult>> run)
    {
        var result = await run(job);
        return new(job.LastOutput ?? job.Source, job.Revision, result.OutputFingerprint);
    }
}

/// <summary>An edit of one claimed output; applying it takes the worker's new job and info.</summary>
internal sealed class JobSession(string filePath, Job job, PdfOutputPairSnapshot claim)
{
    public string FilePath { get; private set; } = filePath;
    public int OutputEpoch => claim.OutputEpoch;
    public Job Job { get; private set; } = job;

    public Task Apply(DocumentInfo info, Job saved)
    {
        if (saved.Fingerprint != Job.Fingerprint) throw new InvalidDataException("表單輸出屬於另一份文件，未套用。");
        Job = saved;
        return Task.CompletedTask;
    }
}

internal static class PdfFormPage
{
    /// <summary>Names one state of a form document: its source fingerprint at an output epoch.</summary>
    public static string Token(string sourceFingerprint, int outputEpoch) =>
        PdfToolboxPage.RecoveryToken(sourceFingerprint + "@" + outputEpoch);

    public static void SetRecoveryViews(string[] files, string token) => PdfToolboxPage.SetRecoveryViews(files, token);
}

/// <summary>One form request of the form window: what to do and with which texts.</summary>
internal sealed record PdfFormWorkRequest(string Protocol, string[]? TextOperations, string? SearchText, string[]? SearchTexts, Job Job);

/// <summary>The values a person filled in: one "name=value" operation per field.</summary>
internal sealed record PdfFormChange(string[] Operations, PdfFormPageLayouts? Layouts);

/// <summary>Progress of a form request that may leave part of its work saved.</summary>
internal sealed record WorkerProgressSettings(string Title, Action<WorkerProgress> Progress, bool Partial, Action<string> Saved);

/// <summary>A write that stopped after part of it was saved, left with the worker to finish.</summary>
internal sealed record BatchPartialWriteRequest(string Source, string Record);

internal static class PdfFormPartialWrite
{
    public const string Protocol = "pdf-form-partial-write";
}

/// <summary>
/// The fields of a PDF form with a text box each. Saving completes <see cref="Result"/> with the
/// changed values; closing completes it with null.
/// </summary>
internal sealed class PdfFormWindow : Window
{
    private readonly TaskCompletionSource<PdfFormChange?> result = new();

    public Task<PdfFormChange?> Result => result.Task;

    public PdfFormWindow(Job job, int pages, IReadOnlyList<FormFieldSetting> fields, WorkerCall<RedactionRegion[]> regions,
        Func<string, Task<string>> complete, string?[] recovery, WorkerCall<PdfFormPageLayouts> layouts,
        Func<string, Task<string>>? storeFormValues = null,
        Func<WorkerClient, PdfFormWorkRequest, CancellationToken, bool, Action<WorkerProgress>, TimeSpan, Task<object>>? formWork = null)
    {
        Title = "JalriZa · PDF 表單";
        AppWindow.Resize(new Windows.Graphics.SizeInt32(720, 760));
        var boxes = fields.Select(field => (field, box: new TextBox { Header = $"{field.Name}（第 {field.Page + 1} 頁）", Text = field.Value ?? "" })).ToArray();
        var panel = new StackPanel { Padding = new Thickness(24), Spacing = 10 };
        panel.Children.Add(new TextBlock { Text = Path.GetFileName(job.Source) + $"（共 {pages} 頁）", FontSize = 20, TextWrapping = TextWrapping.Wrap });
        foreach (var (_, box) in boxes) panel.Children.Add(box);
        var actions = new StackPanel { Spacing = 10 };
        var save = new Button();
        var cancel = new Button();
        WindowLayout.Wrap(save, "填入表單");
        WindowLayout.Wrap(cancel, "取消");
        actions.Children.Add(save);
        actions.Children.Add(cancel);
        save.Click += (_, _) =>
        {
            var changed = boxes.Where(item => item.box.Text != (item.field.Value ?? "")).Select(item => item.field.Name + "=" + item.box.Text).ToArray();
            result.TrySetResult(changed.Length == 0 ? null : new PdfFormChange(changed, null));
            Close();
        };
        cancel.Click += (_, _) => Close();
        Content = WindowLayout.WithActions(panel, actions);
        Closed += (_, _) => result.TrySetResult(null);
    }

    /// <summary>Shows the form as the one window to answer before work goes on.</summary>
    public Task HideForModalAsync() { Activate(); return Task.CompletedTask; }

    public Task RestoreAfterModalAsync() { if (!result.Task.IsCompleted) result.TrySetResult(null); Close(); return Task.CompletedTask; }
}

/// <summary>The outcome of checking two PDF states against each other.</summary>
internal sealed record PdfIdentityCertificate(bool SourceSegmentsIdentical, bool Equal, bool LocalOnly, string Summary);

internal static class ComparisonPipeline
{
    /// <summary>Prepares both sides as comparison sources in the worker, then runs the caller's comparison on them.</summary>
    public static async Task<PdfIdentityCertificate> Run(string before, string after,
        Func<WorkerClient, ComparisonSource[], CancellationToken, Task<PdfIdentityCertificate>> compare,
        Func<int, double[]?, string, bool, bool, Task<TextCoordinateContext>> context, CancellationToken token)
    {
        var inputs = await AppWorker.Client.Request<ComparisonSource[]>(new WorkerRequest("comparison-prepare", before, 0, Sources: [before, after]), token);
        return await compare(AppWorker.Client, inputs, token);
    }
}

/// <summary>One page of a rebuilt Office review: the image it is viewed from and its own package file.</summary>
internal sealed record OfficeReviewPage(int Index, string ViewerPath, SavedReply? Package);

internal sealed record OfficeReviewPackage(string? Path, OfficeReviewPage[] Pages, object? Record);

/// <summary>A rebuilt Office review: the job it opens, its document and package.</summary>
internal sealed record OfficeReview(Job Job, DocumentInfo SessionInfo, string DocumentPath, string Object, OfficeReviewPackage Package);

internal static class RestoreOfficePageView
{
    /// <summary>
    /// This build has no rebuild of an Office page review from a PDF output, so the answer is
    /// always the documented null: the review and the output could not both be built.
    /// </summary>
    public static Task<OfficeReview?> RebuildAndOpen(Job job, string current, Window owner, CancellationTokenSource operation,
        WorkerCall<JobResult> request, bool preserveOutput, bool reopen, bool verify) => Task.FromResult<OfficeReview?>(null);
}

/// <summary>The SHA-256 of every part of an OOXML package, taken before a session edits it.</summary>
internal sealed record OfficeOoxmlSourceSnapshot(string Path, IReadOnlyDictionary<string, string> Parts);

internal static class OfficeOoxmlIntegrity
{
    public const string ReviewReason = "Office 原檔只供核對；修改請回到原程式。";

    public static Task<OfficeOoxmlSourceSnapshot> Capture(string path, CancellationToken token) => Task.Run(() =>
    {
        using var zip = ZipFile.OpenRead(path);
        var parts = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var entry in zip.Entries)
        {
            token.ThrowIfCancellationRequested();
            using var stream = entry.Open();
            parts[entry.FullName] = Convert.ToHexStringLower(SHA256.HashData(stream));
        }
        return new OfficeOoxmlSourceSnapshot(path, parts);
    }, token);
}

/// <summary>One Office page: its number, the image it is viewed from and its own package.</summary>
internal sealed record OfficePagePackage(int Number, string ViewerPath, string? Package);

/// <summary>The page order of a workspace design: output position i shows source page Order[i].</summary>
internal sealed record Design(int[] Order)
{
    public Design(int pageCount) : this(Enumerable.Range(0, pageCount).ToArray()) { }
}

internal static class Plan
{
    public static bool RecoveryHasPageOrder(object? record) => record is Design { Order.Length: > 0 };

    public static Design? RecoveryDesign(object? record) => record as Design;
}

/// <summary>The claim a restore goes back to: the source, its output claim and the source that replaced it.</summary>
internal sealed record RevisionRestoreInput(string Source, string OutputClaim, string? SuccessorSource);

/// <summary>The output a restore replaces: its durable recovery record and the file now current.</summary>
internal sealed record PriorPdfOutputIdentity(string RecoveryId, string Current);

/// <summary>A restore left with the worker after a failed session.</summary>
internal sealed record RevisionRestoreRequest(RevisionRestoreInput Input, string Source, string Record, Job? PartialJob, string SessionId, PriorPdfOutputIdentity Prior);

/// <summary>What a restore must bring back: the output file, its backup and the session record.</summary>
internal sealed record DurableRestoreIntent(string Kind, string FilePath, string BackupPath, string Record)
{
    public static DurableRestoreIntent ForPdf(object? record, string filePath, string backupPath) =>
        new("pdf", filePath, backupPath, Json.Encode(record));
}

/// <summary>A restore intent written to disk before the restore starts; the same intent loads the same record.</summary>
internal sealed record DurableRestoreRecovery(string Id, DurableRestoreIntent Intent)
{
    public static DurableRestoreRecovery CreateOrLoad(DurableRestoreIntent intent)
    {
        var id = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(Json.Encode(intent))))[..32];
        var folder = Path.Combine(new LocalStore().Root, "InitializationRecovery", "restores");
        var path = Path.Combine(folder, id + ".json");
        if (File.Exists(path)) return Json.Decode<DurableRestoreRecovery>(File.ReadAllText(path));
        Directory.CreateDirectory(folder);
        var created = new DurableRestoreRecovery(id, intent);
        LocalStore.Write(path, created);
        return created;
    }
}
