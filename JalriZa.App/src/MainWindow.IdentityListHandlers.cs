/*
 * Drives the identity list dialog and the startup recovery dialog. IdentityListPanel fetches rows
 * from the worker, reapplies the filter, switches the selected masks on or off through the
 * workflow, and builds a detail pane with a role picker and a button that jumps to a location in
 * the document. After an edit, the rows are reloaded so the list matches what was stored.
 * RecoveryPanel shows a recovery status, sends its buttons and its load event to RecoverAsync, and
 * refuses to close while work is running.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using JalriZa.Core;

namespace JalriZa.App;

public sealed partial class MainWindow : Window
{
    private sealed partial class IdentityListPanel
    {
        internal async Task ReloadRows()
        {
            // The worker's answer replaces rows outright; ApplyFilter then rebuilds visible from
            // the new rows.
            rows = await mainWindow.worker.Request<IdentityListRow[]>(new WorkerRequest("identity-list", document.Source, 0, null, null, document, 1600,
                null, null, null, null, null, null, null, null, null, false,
                null, null, null, null, null, null, null, null, null, false,
                null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, false,
                null, null, null, null, null, null, null, null, null, true,
                null, null, null, null, null, null, null, null, null, null, null, null, false),
                default, null, null, null);
            ApplyFilter();
        }

        internal async Task SetSelectedMasksEnabled(bool enabled)
        {
            // Keys come from the current selection checked against visible; an empty set returns
            // before any page is edited, reloaded or reported.
            var keys = IdentityListRow.SelectedKeys(visible, list.SelectedItems.Cast<IdentityListRow>());
            if (keys.Count == 0) return;
            // Only pages that are not removed and hold a matching mask are edited. Matching masks
            // get the new Enabled value with Origin "manual", and each edited page is marked
            // unreviewed again.
            mainWindow.workflow.EditPages(document,
                document.Pages.Where(p => !p.Removed && p.Masks.Any(m => keys.Contains(Review.Key(m)))).Select(p => p.Number),
                p => p with { Masks = p.Masks.Select(m => !keys.Contains(Review.Key(m)) ? m : m with { Enabled = enabled, Origin = "manual" }).ToList(), Reviewed = false });
            // Rows are reloaded first, then the window is refreshed, then the text preview, so
            // each step reads the edited pages.
            await ReloadRows();
            mainWindow.Refresh();
            await mainWindow.UpdateTextPreview();
            info.Text = "已更新選取項目；仍需核對文件預覽。";
        }

        /// <summary>
        /// The delegate is built once and cached in redactAction, so every click passes the same
        /// instance to Undoable.
        /// </summary>
        internal async void RedactSelectedClick(object sender, RoutedEventArgs e) => await Undoable(redactAction ??= () => SetSelectedMasksEnabled(true));

        /// <summary>
        /// Same as redact but with enabled false; the delegate is cached in keepAction.
        /// </summary>
        internal async void KeepSelectedClick(object sender, RoutedEventArgs e) => await Undoable(keepAction ??= () => SetSelectedMasksEnabled(false));

        internal void AttentionChecked(object sender, RoutedEventArgs e) => ApplyFilter();

        internal void AttentionUnchecked(object sender, RoutedEventArgs e) => ApplyFilter();

        internal void QueryChanged(object sender, TextChangedEventArgs e) => ApplyFilter();

        internal void CategoryChanged(object sender, SelectionChangedEventArgs e) => ApplyFilter();

        internal void ListSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes raised while filtering is in progress do not rebuild the details.
            if (!filtering) ShowDetails();
        }

        internal void ShowDetails()
        {
            details.Children.Clear();
            ShowCount();
            if (visible.Length == 0) { details.Children.Add(Copy("沒有符合的項目", 12)); return; }
            // A row is shown when exactly one item is selected, or when attention is checked and
            // only one row is visible. For example, two selected rows give null, and the pane
            // keeps only the count.
            var row = list.SelectedItems.Count == 1 ? (IdentityListRow)list.SelectedItems[0] : attention.IsChecked.GetValueOrDefault() && visible.Length == 1 ? visible[0] : null;
            if (row == null) return;
            // Stores the row key for IsAssignedGroup and hides the dialog, letting the caller act
            // on the assignment.
            if (row.IdentityReviewReason != null && document.ProjectId != null) details.Children.Add(Button("指定案件人物…", () =>
            {
                assignmentKey = row.Key;
                dialog.Hide();
                return Task.CompletedTask;
            }));
            if (row.Problem != null) details.Children.Add(Copy(row.Problem, 12));
            // A row that still needs a person blocks the role picker; only name rows get one.
            if (row.NeedsPersonAssignment) details.Children.Add(Copy("請先在案件中確認人物對應，再指定角色。", 12));
            else if (row.Kind == "name")
            {
                var role = new ComboBox { Header = row.ProjectPersonId == null ? "角色（此文件）" : "角色（同案文件共用）" };
                role.ItemsSource = IdentityRole.Choices.Select(s => s.Length == 0 ? "未指定" : s).ToArray();
                // IndexOf gives -1 for a role missing from Choices, and Math.Max turns that into
                // 0, the first choice.
                role.SelectedIndex = Math.Max(0, Array.IndexOf(IdentityRole.Choices, row.Role));
                role.SelectionChanged += async (_, _) => await Undoable(async () =>
                {
                    if (role.SelectedIndex < 0) return;
                    var choice = IdentityRole.Choices[role.SelectedIndex];
                    // On failure the rows are reloaded so the picker reflects stored state, and
                    // the exception is rethrown to Undoable.
                    try
                    {
                        new Projects(mainWindow.store).SetListedRole(document, row, choice);
                    }
                    catch
                    {
                        await ReloadRows();
                        throw;
                    }
                    await ReloadRows();
                    info.Text = "角色已保存，不會因此改變代號或替你確認文件。";
                });
                details.Children.Add(role);
            }
            var places = new ComboBox { Header = "出現位置", ItemsSource = row.Locations.Select(l => l.Label).ToArray(), SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
            details.Children.Add(places);
            details.Children.Add(Button("在文件查看", () => Undoable(async () =>
            {
                // Does nothing if no location is chosen or another document has been opened since.
                if (places.SelectedIndex < 0 || document != mainWindow.job) return;
                var location = row.Locations[places.SelectedIndex];
                CaseSearchHit? hit = null;
                if (mainWindow.info?.Kind == "text")
                {
                    // Text documents load their units first; the check is repeated after the await
                    // because the window may have closed or the job changed.
                    await mainWindow.LoadTextUnits();
                    if (mainWindow.windowClosed || document != mainWindow.job) return;
                    var unit = mainWindow.textUnits.FirstOrDefault(u => u.Number == location.Page) ?? throw new InvalidDataException("找不到這筆資料的原文。");
                    hit = location.LocateText(document, unit.Text);
                }
                dialog.Hide();
                await mainWindow.Guard(async () =>
                {
                    await mainWindow.Show(location.Page);
                    // Show is awaited, so the job and page are checked again before anything is
                    // selected.
                    if (document != mainWindow.job || mainWindow.current != location.Page)
                        return;
                    // Without a text hit the mask is selected and redrawn; Office layout uses its
                    // own search; otherwise the page's paragraph editor, or textPreview as a
                    // fallback, gets the hit range selected.
                    if (hit == null) { mainWindow.selectedMask = location.MaskId; mainWindow.Draw(); return; }
                    if (mainWindow.ShowOfficeLayout) { await mainWindow.LocateOfficeSearch(hit); return; }
                    var editor = mainWindow.originalParagraphs.GetValueOrDefault(mainWindow.current) as TextBox ?? mainWindow.textPreview;
                    editor.Focus(FocusState.Programmatic);
                    editor.Select(hit.Offset, hit.Length);
                    editor.StartBringIntoView();
                });
            })));
            ShowCount();
        }

        internal bool IsAssignedGroup(ReviewGroup g) => g.Key == assignmentKey;
    }

    private sealed partial class RecoveryPanel
    {
        public InitializationRecoveryStatus current;
        public TextBlock detail;
        public TextBlock files;
        public Button restore;
        public bool working;
        public MainWindow mainWindow;
        public Button inspect;
        public Button reveal;
        public TextBlock error;

        internal void ShowStatus(InitializationRecoveryStatus value)
        {
            current = value;
            detail.Text = value.Message;
            files.Text = string.Join("\n", value.Files);
            // The label offers a restore from backup only when the status allows it.
            restore.Content = value.CanRestoreBackup ? "保留損壞紀錄，從本機副本恢復" : "重試恢復";
        }

        /// <summary>
        /// Restore passes true to RecoverAsync; inspect and panel load pass false.
        /// </summary>
        internal async void RestoreClick(object sender, RoutedEventArgs e) => await RecoverAsync(true);

        internal async void InspectClick(object sender, RoutedEventArgs e) => await RecoverAsync(false);

        internal void RevealClick(object sender, RoutedEventArgs e) => Reveal(mainWindow.store.Root);

        internal void DialogClosing(ContentDialog sender, ContentDialogClosingEventArgs args)
        {
            // Closing is cancelled while recovery is running.
            if (working) args.Cancel = true;
        }

        internal async void PanelLoaded(object sender, RoutedEventArgs e) => await RecoverAsync(false);
    }
}
