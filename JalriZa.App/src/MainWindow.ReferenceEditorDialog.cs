/*
 * Extends the main window with small static helpers that turn fingerprints, pages, files and
 * records into keys, filters or display labels, plus state holders for a reference editor dialog
 * and a case search. In the reference editor, the primary button builds and validates a
 * CaseReference from the scope's two anchors. If the start anchor is unchanged, it rechecks that
 * anchor against its workspace page or table source through owner.ReferenceRequest, then sends a
 * "put" carrying the scope's revision. The shared saving flag keeps the dialog open and its
 * controls disabled until that work settles.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using JalriZa.Core;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;

namespace JalriZa.App;

public sealed partial class MainWindow : Window
{
    private static string HandoffFingerprint(AgentHandoffStatusItem r) => r.Fingerprint;

    private static string JobFingerprint(Job j) => j.Fingerprint;

    /// <summary>
    /// Builds a status item from the job's fingerprint alone, with null and false for the other two
    /// values.
    /// </summary>
    private static AgentHandoffStatusItem PendingHandoff(Job j) => new AgentHandoffStatusItem(j.Fingerprint, null, false);

    /// <summary>
    /// The limit is strict, so a name of exactly 200 characters passes.
    /// </summary>
    private static bool IsOverlongName(string n) => n.Length > 200;

    private static bool IsKept(PageState p) => !p.Removed;

    private static int PageNumber(PageState p) => p.Number;

    /// <summary>
    /// The comparison ignores case, so "scan.PDF" counts; a path without an extension yields an
    /// empty extension and returns false.
    /// </summary>
    private static bool IsPdf(string path) => Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase);

    private static string TableSourceName(TableSessionSource s) => Path.GetFileName(s.Path);

    private static string FilePath(StorageFile f) => f.Path;

    /// <summary>
    /// A null, indeterminate IsChecked counts as unchecked.
    /// </summary>
    private static bool IsChecked(KeyValuePair<string, CheckBox> p) => p.Value.IsChecked.GetValueOrDefault();

    private static string CheckKey(KeyValuePair<string, CheckBox> p) => p.Key;

    /// <summary>
    /// Puts a fixed instruction text on the clipboard, telling a reader to keep the coded tokens
    /// verbatim. The work is synchronous and it returns a completed task, so it fits where a
    /// Task-returning callback is expected.
    /// </summary>
    private static Task CopyAgentInstructions()
    {
        var package = new DataPackage();
        package.SetText("請整理這份已編碼文件。姓名王○頭、王○頭2，以及電○1等資料代號，和舊式〔Rxxxxxxxx〕、〔LR-XXXXXXXX-N〕都是完整代號，請逐字保留，包括圓圈○、括號、大小寫與數字；不得把○改成O或省略序號，不得猜測原文、重新編號、翻譯或拆開代號。可以重新排序、重複引用或省略整個代號。請輸出可選取文字的 ODT、DOCX、XLSX、PPTX、Markdown 或純文字；不要將代號轉成圖片。");
        Clipboard.SetContent(package);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Blank parts are dropped before joining, so an identity with only a token shows just the
    /// token with no separators.
    /// </summary>
    private static string IdentitySummary(Identity i) =>
        string.Join(" · ", new[] { i.Original, i.Token, i.Role }.Where(s => !string.IsNullOrWhiteSpace(s)));

    /// <summary>
    /// A candidate must be complete; an inexact one qualifies only when none of its record's tokens
    /// appears in ReadableIdentities.
    /// </summary>
    private static bool IsRecoverable(RecoveryCandidate c) =>
        c.Complete && (c.Exact || !c.Record.Tokens.Any(ReadableIdentities.Contains));

    private static string RecoveryLabel(RecoveryCandidate c) =>
        c.Record.Label + " · " + c.Reason + (c.Record.Encrypted ? " · 已加密" : "");

    private static string NumberedFileName(StorageFile f, int i) => $"{i + 1}. {f.Name}";

    private static string ExportRecordLabel(WorkspaceExportRecord r) => Path.GetFileName(r.Source) + " · " + r.CreatedAt;

    /// <summary>
    /// Indexes are shown one-based: i = 0 with SourcePage 2 reads output page 1 from source page 3.
    /// A negative SourcePage means no source page, so a null Occurrence is labelled an inserted
    /// blank page and any other value a pasted page. A rotation of 0 adds nothing, while 90 appends
    /// a 90° rotation note.
    /// </summary>
    private static string ExportPageLabel(WorkspaceExportPage p, int i) =>
        $"輸出第 {i + 1} 頁 → "
        + (p.SourcePage >= 0 ? $"原文件第 {p.SourcePage + 1} 頁" : p.Occurrence == null ? "插入空白頁" : "貼入頁")
        + (p.ClockwiseDegrees == 0 ? "" : $"，旋轉 {p.ClockwiseDegrees}°");

    /// <summary>
    /// Holds what the editor works on: both anchors, the project and revision used by the put, and
    /// the workspace target or table selection that the initial start anchor came from.
    /// </summary>
    private sealed class ReferenceEditorScope
    {
        public CaseReferenceAnchor from;
        public CaseReferenceAnchor to;
        public string id;
        public WorkspacePageTarget workspaceTarget;
        public CaseReferenceAnchor initialFrom;
        public MainWindow owner;
        public string project;
        public CaseReferenceTableSelection tableSelection;
        public int revision;

        /// <summary>
        /// Matches only when every identifying field agrees and the digest of the unit's text
        /// equals the start anchor's UnitDigest, so edited text fails the match even at the same
        /// position.
        /// </summary>
        internal bool MatchesFrom(CaseReferenceUnit u) =>
            u.Fingerprint == from.Fingerprint
            && u.Position == from.Position
            && u.Kind == from.Kind
            && u.SourceKey == from.SourceKey
            && u.PdfTable == from.PdfTable
            && DocumentAssistanceProtocol.Digest(u.Text) == from.UnitDigest;
    }

    private sealed class ReferenceEditorDialog
    {
        public StackPanel panel;
        public bool saving;
        public string choice;
        public ContentDialog dialog;
        public TextBox name;
        public TextBlock message;
        public TextBox description;
        public CancellationTokenSource lifetime;
        public bool saved;
        public ReferenceEditorScope scope;

        /// <summary>
        /// Adds a heading, the anchor's source, location and quote (or a search prompt when it is
        /// null), and a pick button. A click records side in choice and hides the dialog so the
        /// caller can run the search; clicks during a save are ignored.
        /// </summary>
        internal void AddAnchorSection(string side, string title, CaseReferenceAnchor anchor)
        {
            panel.Children.Add(MainWindow.Copy(title, 16));
            panel.Children.Add(MainWindow.Copy(anchor == null ? "搜尋案件文字並選取一處結果" : anchor.SourceName + " · " + anchor.Location + "\n" + anchor.Quote, 12));
            panel.Children.Add(MainWindow.Button(anchor == null ? "選擇" + title + "…" : "更換" + title + "…", () =>
            {
                if (!saving)
                {
                    choice = side;
                    dialog.Hide();
                }
                return Task.CompletedTask;
            }));
        }

        internal void UpdatePrimaryButton()
        {
            // Saving needs both anchors and a non-blank name, and the button stays off while a
            // save runs.
            dialog.IsPrimaryButtonEnabled = !saving && scope.from != null && scope.to != null && !string.IsNullOrWhiteSpace(name.Text);
        }

        internal void OnNameChanged(object sender, TextChangedEventArgs args)
        {
            UpdatePrimaryButton();
        }

        internal async void OnPrimaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs e)
        {
            // Cancel is set first so any early return or failure leaves the dialog open; only a
            // successful put clears it.
            e.Cancel = true;
            if (saving || scope.from == null || scope.to == null)
            {
                return;
            }
            // The deferral makes the dialog wait for the awaited requests before acting on Cancel.
            var deferral = e.GetDeferral();
            saving = true;
            foreach (var control in panel.Children.OfType<Control>())
            {
                control.IsEnabled = false;
            }
            UpdatePrimaryButton();
            message.Text = "儲存引用中…";
            try
            {
                try
                {
                    var reference = new CaseReference(scope.id, name.Text.Trim(), description.Text, scope.from, scope.to);
                    reference.Validate();
                    // The source recheck runs only while the start anchor still equals
                    // initialFrom; a newly picked start anchor skips it.
                    if (scope.workspaceTarget != null && scope.initialFrom != null && scope.from == scope.initialFrom)
                    {
                        var unit = await scope.owner.ReferenceRequest<CaseReferenceUnit>(scope.project, new CaseReferenceCommand("workspace-source", null, null, null, null, scope.workspaceTarget, null), lifetime.Token, null);
                        // Compares fingerprint, position and text digest only, fewer fields than
                        // MatchesFrom checks for table sources.
                        if (unit.Fingerprint != scope.from.Fingerprint || unit.Position != scope.from.Position || DocumentAssistanceProtocol.Digest(unit.Text) != scope.from.UnitDigest)
                        {
                            throw new IOException("引用的工作頁來源已變更，請重新選取。");
                        }
                    }
                    if (scope.tableSelection != null && scope.initialFrom != null && scope.from == scope.initialFrom)
                    {
                        var units = await scope.owner.ReferenceRequest<CaseReferenceUnit[]>(scope.project, new CaseReferenceCommand("table-sources", null, null, null, null, null, scope.tableSelection), lifetime.Token, null);
                        if (!units.Any(scope.MatchesFrom))
                        {
                            throw new IOException("表格引用來源已變更，請重新選取。");
                        }
                    }
                    // The returned journal is not used; reaching the next line means the put
                    // succeeded.
                    await scope.owner.ReferenceRequest<CaseReferenceJournal>(scope.project, new CaseReferenceCommand("put", scope.revision, reference, null, null, null, null), lifetime.Token, null);
                    saved = true;
                    e.Cancel = false;
                }
                catch (Exception ex)
                {
                    // The error goes to the message line, and Cancel stays true, so the user can
                    // correct the input and retry.
                    message.Text = UiOperation.ErrorMessage(ex);
                }
            }
            finally
            {
                saving = false;
                // Controls are re-enabled on success as well as failure.
                foreach (var control in panel.Children.OfType<Control>())
                {
                    control.IsEnabled = true;
                }
                UpdatePrimaryButton();
                deferral.Complete();
            }
        }

        internal void OnClosing(ContentDialog sender, ContentDialogClosingEventArgs e)
        {
            if (saving)
            {
                // Blocks every way of closing while a save is in progress.
                e.Cancel = true;
            }
        }
    }

    private sealed partial class CaseSearchHandler
    {
        public bool searching;
        public bool closed;
        public TextBox query;
        public int generation;
        public Button submit;
        public Button rebuildButton;
        public ComboBox mode;
        public Dictionary<CaseSearchHit, int> scores;
        public ContentDialog dialog;
        public ListView list;
        public TextBox context;
        public TextBlock coverage;
        public TextBlock message;
        public ProgressBar progress;
        public MainWindow owner;
        public CancellationToken token;
        public string projectId;
        public CaseSearchHit activated;
        public CancellationTokenSource cancellation;
    }
}
