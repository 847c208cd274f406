/*
 * Drives three dialog workflows of the main window: initialization recovery, Bates numbering
 * setup, and browsing and editing case references. Recovery runs an inspection or a retry on a
 * worker thread while the main window's busy flag is set. The Bates dialog rebuilds a
 * BatesNumbering on every field change and enables its primary button only when that succeeds. The
 * reference dialog holds a journal snapshot, sends each reference request through RunAsync so only
 * one runs at a time, and refilters the list locally. Add, edit and jumping picks leave their
 * intent in fields and hide the dialog instead of acting themselves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using JalriZa.Core;
using Windows.System;

namespace JalriZa.App;

public sealed partial class MainWindow : Window
{
    private sealed partial class RecoveryPanel
    {
        /// <summary>
        /// Runs one recovery pass: with repair set and a status on hand it retries from that
        /// status's snapshot, otherwise it only inspects the store.
        /// </summary>
        internal async Task RecoverAsync(bool repair)
        {
            // The working flag drops re-entrant calls, such as a second click, while a pass is
            // still in flight.
            if (this.working)
                return;
            this.working = true;
            // Marks the main window busy and disables all three buttons before the first await, so
            // the Refresh below already shows the locked state.
            this.mainWindow.busy = true;
            ((Control) this.restore).IsEnabled = ((Control) this.inspect).IsEnabled = ((Control) this.reveal).IsEnabled = false;
            this.error.Text = "";
            this.mainWindow.Refresh();
            try
            {
                // Captured into a local so the worker-thread lambda uses the status as it stood at
                // the start, not whatever current holds later.
                InitializationRecoveryStatus selected = this.current;
                InitializationRecoveryStatus recoveryStatus = await Task.Run(() => repair && selected != null
                    ? DocumentInitialization.Retry(this.mainWindow.store, selected.Snapshot, selected.CanRestoreBackup)
                    : DocumentInitialization.Inspect(this.mainWindow.store));
                this.ShowStatus(recoveryStatus);
                // State "none" after a repair is treated as success, so only then is the detail
                // text replaced with the completion message.
                if (repair && recoveryStatus.State == "none")
                    this.detail.Text = "已恢復完成，可重新開啟文件接續處理。損壞原檔（如有）保存在本機 InitializationRecovery 資料夾。";
            }
            catch (Exception ex)
            {
                // On failure the stale status is dropped, which also leaves the restore button
                // disabled in the finally block.
                this.current = (InitializationRecoveryStatus) null;
                this.error.Text = UiOperation.ErrorMessage(ex);
                this.detail.Text = "未完成恢復，現有文件與紀錄已保留。請排除提示中的衝突後重新檢查。";
            }
            finally
            {
                this.working = false;
                // Restore is re-enabled only when a status exists and it allows either a retry or
                // a backup restore; inspect and reveal always come back.
                this.mainWindow.busy = false;
                ((Control) this.restore).IsEnabled = this.current != null && (this.current.CanRetry || this.current.CanRestoreBackup);
                ((Control) this.inspect).IsEnabled = ((Control) this.reveal).IsEnabled = true;
                this.mainWindow.Refresh();
            }
        }
    }

    /// <summary>
    /// Holds the Bates dialog's controls plus the case context: next is the first number the case
    /// expects, count is the page count used to resolve the range, and a non-null owner turns on
    /// the minimum start-number rule in Validate.
    /// </summary>
    private sealed class BatesDialog
    {
        public StackPanel body;
        public TextBox start;
        public int next;
        public TextBox digits;
        public TextBox size;
        public TextBox prefix;
        public TextBox suffix;
        public TextBox pages;
        public ComboBox position;
        public ComboBox font;
        public string owner;
        public int count;
        public TextBlock preview;
        /// <summary>
        /// Last successfully validated numbering, or null while the input is invalid.
        /// </summary>
        public BatesNumbering numbering;
        public ContentDialog dialog;

        /// <summary>
        /// Creates a headed text box, appends it to body in call order, and returns it so the
        /// caller can keep a reference and wire events.
        /// </summary>
        internal TextBox AddTextBox(string title, string value)
        {
            TextBox textBox = new TextBox();
            textBox.Header = title;
            textBox.Text = value;
            this.body.Children.Add((UIElement) textBox);
            return textBox;
        }

        /// <summary>
        /// Like AddTextBox but for a combo box; Validate indexes its own arrays by the selection,
        /// so initial must be a valid index.
        /// </summary>
        internal ComboBox AddComboBox(string title, string[] labels, int initial)
        {
            ComboBox comboBox = new ComboBox();
            comboBox.Header = title;
            comboBox.ItemsSource = labels;
            comboBox.SelectedIndex = initial;
            this.body.Children.Add((UIElement) comboBox);
            return comboBox;
        }

        /// <summary>
        /// Rebuilds the numbering from the current fields and updates the preview; any
        /// InvalidDataException raised inside the try becomes the preview text instead of escaping.
        /// </summary>
        internal void Validate()
        {
            try
            {
                // A blank start field means continuing the case numbering, so first keeps the
                // value of next and parsing is skipped.
                bool continueCase = string.IsNullOrWhiteSpace(this.start.Text);
                int first = this.next;
                // With a blank start only digits and size are parsed; otherwise all three must be
                // integers.
                if (!continueCase && !int.TryParse(this.start.Text, out first) || (!int.TryParse(this.digits.Text, out int digitCount) || !int.TryParse(this.size.Text, out int fontSize)))
                    throw new InvalidDataException("請輸入整數起號、位數及字級。");
                // Indexed by the position combo's selection, so this order must match the order of
                // its labels.
                string[] positions = new string[6]
                {
                    "topLeft",
                    "topCenter",
                    "topRight",
                    "bottomLeft",
                    "bottomCenter",
                    "bottomRight"
                };
                // Likewise indexed by the font combo's selection.
                string[] fonts = new string[3] { "sans", "serif", "mono" };
                BatesNumbering batesNumbering = new BatesNumbering(this.prefix.Text, this.suffix.Text, first, digitCount, this.pages.Text, positions[this.position.SelectedIndex], fonts[this.font.SelectedIndex], fontSize, continueCase);
                // For a case, an explicit start below next is refused: with next 5, a start of 3
                // fails. The one exception is a start of 0 when next is 1.
                if (this.owner != null && !continueCase && first < this.next && (first != 0 || this.next != 1))
                    throw new InvalidDataException($"案件起號應從 {this.next} 起。");
                (int firstPage, int lastPage) = batesNumbering.Resolve(this.count);
                // Label takes an offset from the first number, so the last label uses lastPage -
                // firstPage; a resolved range of 3–7 shows labels at offsets 0 and 4.
                this.preview.Text = string.Format("第 {0}–{1} 頁 · 首號 {2} · 末號 {3}", firstPage, lastPage, batesNumbering.Label(0), batesNumbering.Label(lastPage - firstPage));
                this.numbering = batesNumbering;
            }
            catch (InvalidDataException ex)
            {
                this.preview.Text = ex.Message;
                this.numbering = null;
            }
            // The primary button follows the outcome, so the dialog cannot be confirmed with an
            // invalid numbering.
            this.dialog.IsPrimaryButtonEnabled = this.numbering != null;
        }

        /// <summary>
        /// All three handlers revalidate on any change, which keeps the preview and the button
        /// state current.
        /// </summary>
        internal void OnTextChanged(object sender, TextChangedEventArgs e) => this.Validate();

        internal void OnPositionChanged(object sender, SelectionChangedEventArgs e) => this.Validate();

        internal void OnFontChanged(object sender, SelectionChangedEventArgs e) => this.Validate();
    }

    /// <summary>
    /// Shared filter and selection state for the reference list, plus the window and project used
    /// when sending reference requests.
    /// </summary>
    private sealed class ReferenceFilter
    {
        public string selectedId;
        public string filter;
        public MainWindow window;
        public string project;

        /// <summary>
        /// An empty filter matches everything. Otherwise the text is searched case-insensitively as
        /// a substring of the label, the note, both source names and both quotes, and one hit is
        /// enough.
        /// </summary>
        internal bool Matches(CaseReference link)
        {
            if (!string.IsNullOrEmpty(this.filter))
            {
                IEnumerable<string> strings = new string[6]
                {
                    link.Label,
                    link.Note,
                    link.From.SourceName,
                    link.To.SourceName,
                    link.From.Quote,
                    link.To.Quote
                };
                return strings.Any<string>(v => v.Contains(this.filter, StringComparison.OrdinalIgnoreCase));
            }

            return true;
        }

        /// <summary>
        /// Compares by Id so the remembered selection can be found again among freshly built rows.
        /// </summary>
        internal bool IsSelected(MainWindow.ReferenceRow r) => r.Value.Id == this.selectedId;
    }

    /// <summary>
    /// State of the reference dialog: the latest journal snapshot and the running and closed flags
    /// that gate every action. It also holds next, edit and jump, which carry the chosen follow-up
    /// out after the dialog hides.
    /// </summary>
    private sealed class ReferenceDialog
    {
        public ListView list;
        public TextBox query;
        /// <summary>
        /// True while a RunAsync action is in flight; most controls are disabled then and the
        /// dialog refuses to close.
        /// </summary>
        public bool running;
        public Button reload;
        public Button add;
        public CaseReferenceJournal snapshot;
        public Button undo;
        public Button redo;
        public Button start;
        public Button end;
        public Button change;
        public Button remove;
        public TextBlock title;
        public TextBlock note;
        public TextBlock @from;
        public TextBlock to;
        /// <summary>
        /// Set while Rebuild replaces the list, so the selection-changed handler ignores updates
        /// that Rebuild makes itself.
        /// </summary>
        public bool rebuilding;
        public TextBlock summary;
        /// <summary>
        /// Set once the dialog has closed; RunAsync then neither starts new actions nor writes to
        /// the UI.
        /// </summary>
        public bool closed;
        public TextBlock message;
        public CancellationToken token;
        public CaseSearchHit jump;
        public string next;
        public ContentDialog dialog;
        public CaseReference edit;
        public CancellationTokenSource lifetime;
        public Task loading;
        public MainWindow.ReferenceFilter filterState;

        internal CaseReference SelectedReference() => (this.list.SelectedItem as MainWindow.ReferenceRow)?.Value;

        /// <summary>
        /// While running, every control is disabled except the detail text. Undo needs the journal
        /// cursor above zero and redo needs it below the edit count; with the cursor at 2 of 3
        /// edits, both are enabled.
        /// </summary>
        internal void UpdateButtons()
        {
            CaseReference caseReference = this.SelectedReference();
            ((Control) this.query).IsEnabled = !this.running;
            ((Control) this.list).IsEnabled = !this.running;
            ((Control) this.reload).IsEnabled = !this.running;
            ((Control) this.add).IsEnabled = !this.running && this.snapshot != null;
            ((Control) this.undo).IsEnabled = !this.running && this.snapshot != null && this.snapshot.Cursor > 0;
            ((Control) this.redo).IsEnabled = !this.running && this.snapshot != null && this.snapshot.Cursor < this.snapshot.Edits.Length;
            bool canEdit = !this.running && caseReference != null;
            ((Control) this.remove).IsEnabled = canEdit;
            ((Control) this.change).IsEnabled = canEdit;
            ((Control) this.end).IsEnabled = canEdit;
            ((Control) this.start).IsEnabled = canEdit;
        }

        /// <summary>
        /// Remembers the selected reference's Id (an empty selection keeps the old one) and fills
        /// the detail panel, showing a prompt title when nothing is selected.
        /// </summary>
        internal void ShowSelection()
        {
            CaseReference caseReference = this.SelectedReference();
            if (caseReference != null)
                this.filterState.selectedId = caseReference.Id;
            this.title.Text = caseReference?.Label ?? "選取引用查看兩端內容";
            this.note.Text = caseReference?.Note ?? "";
            this.from.Text = caseReference == null ? "" : string.Format("引用起點 · {0} · {1}\n{2}", caseReference.From.SourceName, caseReference.From.Location, caseReference.From.Quote);
            this.to.Text = caseReference == null ? "" : string.Format("引用終點 · {0} · {1}\n{2}", caseReference.To.SourceName, caseReference.To.Location, caseReference.To.Quote);
            this.UpdateButtons();
        }

        /// <summary>
        /// Refilters the snapshot with the current query and rebinds the list. It reselects the
        /// previously chosen reference if it is still visible, otherwise the first row.
        /// </summary>
        internal void Rebuild()
        {
            this.filterState.filter = this.query.Text;
            CaseReference[] references = this.snapshot?.References() ?? Array.Empty<CaseReference>();
            MainWindow.ReferenceRow[] rows = references.Where<CaseReference>(this.filterState.Matches).Select<CaseReference, MainWindow.ReferenceRow>(MainWindow.PastedPageLabels.Instance.ToReferenceRow).ToArray<MainWindow.ReferenceRow>();
            // Without this flag, each assignment below would fire OnSelectionChanged and run
            // ShowSelection on a half-updated list.
            this.rebuilding = true;
            this.list.ItemsSource = rows;
            this.list.SelectedItem = rows.FirstOrDefault<MainWindow.ReferenceRow>(this.filterState.IsSelected) ?? rows.FirstOrDefault<MainWindow.ReferenceRow>();
            this.rebuilding = false;

            // Five references with two matching show "5 則引用 · 顯示 2 則". When nothing matches, an
            // empty journal gets a hint to add a reference; a non-empty one gets a no-match note.
            this.summary.Text = $"{references.Length} 則引用" + (rows.Length != 0 ? $" · 顯示 {rows.Length} 則" : (references.Length == 0 ? " · 先新增引用，選擇起點與終點。" : " · 沒有符合的引用。"));
            // ShowSelection runs once here, after the rebuild, because the handler was suppressed
            // during it.
            this.ShowSelection();
        }

        /// <summary>
        /// Runs one action at a time, showing progress and turning a cancellation or any other
        /// exception into message text.
        /// </summary>
        internal async Task RunAsync(Func<Task> action)
        {
            // Calls that arrive while another action runs, or after the dialog has closed, are
            // dropped rather than queued.
            if (this.running | this.closed)
                return;
            this.running = true;
            this.message.Text = "處理中…";
            this.UpdateButtons();
            try
            {
                await action();
                // Every UI write after the await checks closed, because the action may finish
                // after the dialog has gone.
                if (!this.closed)
                    this.message.Text = "";
            }
            catch (OperationCanceledException)
            {
                if (!this.closed)
                    this.message.Text = "已取消，請重新讀取已保存的引用。";
            }
            catch (Exception ex)
            {
                if (!this.closed)
                    this.message.Text = UiOperation.ErrorMessage(ex);
            }
            finally
            {
                this.running = false;
                if (!this.closed)
                    this.UpdateButtons();
            }
        }

        internal Task ReloadAsync() => this.RunAsync(new Func<Task>(this.LoadAsync));

        /// <summary>
        /// Fetches the full journal with a list command and replaces the snapshot.
        /// </summary>
        internal async Task LoadAsync()
        {
            CaseReferenceJournal journal = await this.filterState.window.ReferenceRequest<CaseReferenceJournal>(this.filterState.project, new CaseReferenceCommand("list", null, null, null, null, null, null), this.token, null);
            // Called before the assignment, so if it throws, the previous snapshot stays in place.
            journal.References();
            this.snapshot = journal;
            this.Rebuild();
        }

        /// <summary>
        /// Sends the named command with the snapshot's revision and the selected reference's Id
        /// (null if none), then replaces the snapshot with the returned journal.
        /// </summary>
        internal Task ApplyAsync(string action)
        {
            return this.RunAsync(async () =>
            {
                // There is nothing to act on until the first load has produced a snapshot.
                if (this.snapshot == null)
                    return;
                CaseReferenceJournal journal = await this.filterState.window.ReferenceRequest<CaseReferenceJournal>(this.filterState.project, new CaseReferenceCommand(action, this.snapshot.Revision, null, this.SelectedReference()?.Id, null, null, null), this.token, null);
                journal.References();
                this.snapshot = journal;
                this.Rebuild();
            });
        }

        /// <summary>
        /// Runs a pick for the given side inside RunAsync. If the pick leaves next as "jump" with a
        /// hit in jump, the dialog hides.
        /// </summary>
        internal async Task PickAsync(string side)
        {
            MainWindow.ReferencePick pick = new MainWindow.ReferencePick();
            pick.owner = this;
            pick.side = side;
            await this.RunAsync(new Func<Task>(pick.ResolveAsync));
            if (this.next == "jump" && this.jump != null)
                this.dialog.Hide();
        }

        /// <summary>
        /// RunAsync catches what the actions throw, so these async void handlers let little escape.
        /// </summary>
        internal async void OnReload(object sender, RoutedEventArgs e) => await this.ReloadAsync();

        internal async void OnUndo(object sender, RoutedEventArgs e) => await this.ApplyAsync("undo");

        internal async void OnRedo(object sender, RoutedEventArgs e) => await this.ApplyAsync("redo");

        internal async void OnRemove(object sender, RoutedEventArgs e) => await this.ApplyAsync("remove");

        internal async void OnPickFrom(object sender, RoutedEventArgs e) => await this.PickAsync("from");

        internal async void OnPickTo(object sender, RoutedEventArgs e) => await this.PickAsync("to");

        /// <summary>
        /// Add changes nothing here: it records next and hides the dialog, so the value remains
        /// readable on this object after it closes.
        /// </summary>
        internal void OnAdd(object sender, RoutedEventArgs e)
        {
            if (this.running || this.snapshot == null)
                return;
            this.next = "new";
            this.dialog.Hide();
        }

        internal void OnEdit(object sender, RoutedEventArgs e)
        {
            if (this.running)
                return;
            CaseReference caseReference = this.SelectedReference();
            if (caseReference == null)
                return;
            // Edit stores the reference selected at click time alongside next before hiding.
            this.edit = caseReference;
            this.next = "edit";
            this.dialog.Hide();
        }

        internal void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.rebuilding)
                return;
            this.ShowSelection();
        }

        /// <summary>
        /// Typing refilters locally. This is skipped while running, so the list is not swapped in
        /// the middle of an action.
        /// </summary>
        internal void OnQueryChanged(object sender, TextChangedEventArgs e)
        {
            if (this.running)
                return;
            this.Rebuild();
        }

        /// <summary>
        /// Registers Ctrl plus the key on the dialog and hands the action name to a
        /// ReferenceShortcut that handles the invocation.
        /// </summary>
        internal void AddShortcut(VirtualKey key, string action)
        {
            MainWindow.ReferenceShortcut shortcut = new MainWindow.ReferenceShortcut();
            shortcut.referenceDialog = this;
            shortcut.action = action;
            KeyboardAccelerator keyboardAccelerator = new KeyboardAccelerator();
            keyboardAccelerator.Key = key;
            keyboardAccelerator.Modifiers = VirtualKeyModifiers.Control;
            keyboardAccelerator.Invoked += shortcut.ShortcutInvoked;
            this.dialog.KeyboardAccelerators.Add(keyboardAccelerator);
        }

        /// <summary>
        /// Cancels any close request while an action runs, so the dialog stays open until the
        /// action ends.
        /// </summary>
        internal void OnClosing(ContentDialog sender, ContentDialogClosingEventArgs e)
        {
            if (!this.running)
                return;
            e.Cancel = true;
        }

        /// <summary>
        /// Sets closed before cancelling lifetime, so RunAsync stops touching the UI.
        /// </summary>
        internal void OnClosed(ContentDialog sender, ContentDialogClosedEventArgs e)
        {
            this.closed = true;
            this.lifetime.Cancel();
        }

        /// <summary>
        /// Starts the first load when the dialog opens; the task is kept in loading rather than
        /// awaited.
        /// </summary>
        internal void OnOpened(ContentDialog sender, ContentDialogOpenedEventArgs e) => this.loading = this.ReloadAsync();
    }

    private sealed partial class ReferencePick
    {
        /// <summary>
        /// Which end of a reference is being picked, "from" or "to", set by PickAsync.
        /// </summary>
        public string side;
        public MainWindow.ReferenceDialog owner;
    }
}
