/*
 * Per-item helper objects for the main window's review sheet and reading-order dialog, whose
 * methods are attached as UI event handlers or passed along as callbacks. GroupCard, GroupBody and
 * OccurrenceRow each link upward, and every chain ends at a shared ReviewSheetState that holds the
 * document and main window. Page edits are wrapped in an action handed to mainWindow.Change, which
 * calls workflow.Edit with a PageState transform. Navigation goes through mainWindow.Guard. Many
 * delegates are created on first use and cached in a field with the `x ?? (x = Method)` pattern,
 * so later calls reuse the same instance.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using JalriZa.Core;

namespace JalriZa.App;

public sealed partial class MainWindow
{
    sealed partial class ReadingOrderDialog
    {
        /// <summary>
        /// Requests a "document-reflow" snapshot for the source from the worker, using the dialog's
        /// cancel token. It then fills the message, section list and selection. Because this is
        /// async void, every failure is caught here. Cancellation is ignored because DialogClosed
        /// cancels the token on purpose.
        /// </summary>
        internal async void DialogOpened(ContentDialog a, ContentDialogOpenedEventArgs b)
        {
            try
            {
                snapshot = await mainWindow.worker.Request<ReflowSnapshot>(
                    new WorkerRequest(
                        "document-reflow", source, 0, null, null, null, 1600,
                        null, null, null, null, null, null, null, null, null,
                        false, null, null, null, null, null, null, null, null, null,
                        false, null, null, null, null, null, null, null, null, null,
                        null, null, null, null, null, null, null, null, null, null,
                        false, null, null, null, null, null, null, null, null, null,
                        true, null, null, null, null, null, null, null, null, null,
                        null, null, null, false),
                    cancel.Token,
                    null,
                    null,
                    null);
                // DialogClosed may run while the request is pending; once closed, the dialog's
                // controls are left untouched.
                if (closed)
                {
                    return;
                }

                // With no sections, the message asks for OCR first. Otherwise it reports how many
                // pages have no readable text and how many are still being recognized.
                message.Text = snapshot.Sections.Length == 0
                    ? "目前沒有可讀文字；掃描文件請先完成 OCR。"
                    : $"{snapshot.Missing.Length} 頁沒有可讀文字；{snapshot.Incomplete.Length} 頁辨識未完成。圖片與版面請回原頁確認。";
                sections.ItemsSource = snapshot.Sections
                    .Select(s => s.Title)
                    .ToArray();
                // FindIndex returns -1 when no section contains the initial page or position.
                var index = Array.FindIndex(snapshot.Sections, initialSectionMatch ?? (initialSectionMatch = IsInitialSection));
                // With sections present, -1 becomes 0, so the first section is selected (3
                // sections, no match → index 0). With no sections, the selection is cleared.
                sections.SelectedIndex = snapshot.Sections.Length == 0
                    ? -1
                    : Math.Max(0, index);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exception)
            {
                // The error is shown only while the dialog is still open.
                if (!closed)
                {
                    message.Text = UiOperation.ErrorMessage(exception);
                }
            }
        }

        /// <summary>
        /// A section matches if its target's SourcePage equals initial, or if any of its blocks has
        /// a source position equal to initial.
        /// </summary>
        internal bool IsInitialSection(ReflowSection s)
        {
            return s.Target?.SourcePage == initial
                   || s.Blocks.Any(initialBlockMatch ?? (initialBlockMatch = IsInitialBlock));
        }

        internal bool IsInitialBlock(ReflowBlock b)
        {
            return b.Source.Position == initial;
        }

        /// <summary>
        /// The closed flag is set first, so a DialogOpened continuation that resumes afterwards
        /// returns without touching the UI. The cancellation that follows surfaces there as
        /// OperationCanceledException, which is swallowed.
        /// </summary>
        internal void DialogClosed(ContentDialog a, ContentDialogClosedEventArgs b)
        {
            closed = true;
            speech.Stop();
            cancel.Cancel();
        }
    }

    sealed class PublicOrganizationEdit
    {
        public string[] names;

        /// <summary>
        /// Page transform that passes the stored names to Review.PublicOrganizations; it is meant
        /// to be handed to workflow.Edit.
        /// </summary>
        internal PageState KeepPublicOrganizations(PageState p)
        {
            return Review.PublicOrganizations(p, names);
        }
    }

    /// <summary>
    /// Shared by every card, body and row built for one review sheet. The delegate fields stay null
    /// until first use and then hold the cached method delegates.
    /// </summary>
    sealed class ReviewSheetState
    {
        public Job document;
        public MainWindow mainWindow;
        public (int Page, ReviewIssue Issue)[] issues;
        public Func<ReviewOccurrence, bool> occurrenceInReading;
        public Func<string, bool> matchesSearch;
        public Func<ReviewOccurrence, bool> occurrenceShown;
        public Func<ReviewOccurrence, bool> isSelectedOccurrence;

        internal bool IsDocumentProject(CaseProject p)
        {
            return p.Id == document.ProjectId;
        }

        /// <summary>
        /// Outside reader mode every page passes; in reader mode only pages whose Number is in
        /// ReaderIDs pass.
        /// </summary>
        internal bool IsReaderPage(PageState p)
        {
            return !mainWindow.IsReader
                   || mainWindow.ReaderIDs.Contains(p.Number);
        }

        /// <summary>
        /// Page indexes are zero-based and shown plus one. A removed page is labelled removed
        /// whatever its resolution. Otherwise "pending" reads as awaiting confirmation and any
        /// other resolution as handled. Example: page 0, pending → "第 1 … · 待確認 · text".
        /// </summary>
        internal string IssueLabel((int Page, ReviewIssue Issue) x)
        {
            return $"第 {x.Page + 1} {mainWindow.UnitNoun} · {(document.Pages[x.Page].Removed ? "已移除" : x.Issue.Resolution == "pending" ? "待確認" : "已處理")} · {x.Issue.Text}";
        }

        /// <summary>
        /// Both the issue id and the page must match, so a selected id counts only on the page
        /// currently shown.
        /// </summary>
        internal bool IsSelectedIssue((int Page, ReviewIssue Issue) x)
        {
            return x.Issue.Id == mainWindow.selectedIssueId && x.Page == mainWindow.current;
        }

        /// <summary>
        /// Switches the mode selector to its second entry. It returns a completed task so it fits
        /// callers that expect a Task.
        /// </summary>
        internal Task StartManualMask()
        {
            mainWindow.mode.SelectedIndex = 1;
            return Task.CompletedTask;
        }

        /// <summary>
        /// An issue is open only when its page is not removed and its resolution is still
        /// "pending".
        /// </summary>
        internal bool IsOpenIssue((int Page, ReviewIssue Issue) x)
        {
            return !document.Pages[x.Page].Removed
                   && x.Issue.Resolution == "pending";
        }

        /// <summary>
        /// A group must pass three filters in order: the current-page-only option, the kind filter,
        /// then the search text. A blank search passes every group. A non-blank one must match a
        /// value, the canonical form or the displayed label.
        /// </summary>
        internal bool IsGroupVisible(ReviewGroup g)
        {
            if (mainWindow.currentPageOnly.IsChecked == true
                && !g.Occurrences.Any(occurrenceInReading ?? (occurrenceInReading = IsInCurrentReading)))
            {
                return false;
            }

            if (!MatchesReviewKind(mainWindow.filter, g.Kind))
            {
                return false;
            }

            return string.IsNullOrWhiteSpace(mainWindow.search.Text)
                   || g.Values.Append(g.Canonical)
                       .Append(mainWindow.DisplayGroup(g))
                       .Any(matchesSearch ?? (matchesSearch = MatchesSearch));
        }

        internal bool IsInCurrentReading(ReviewOccurrence o)
        {
            return mainWindow.InCurrentReading(o.Page);
        }

        /// <summary>
        /// Ordinal, case-insensitive substring test against the search box text.
        /// </summary>
        internal bool MatchesSearch(string s)
        {
            return s.Contains(mainWindow.search.Text, StringComparison.OrdinalIgnoreCase);
        }

        internal bool IsOccurrenceShown(ReviewOccurrence o)
        {
            // An unchecked or indeterminate (null) option shows every occurrence.
            return mainWindow.currentPageOnly.IsChecked != true
                   || mainWindow.InCurrentReading(o.Page);
        }

        internal bool IsSelectedMask(ReviewOccurrence o)
        {
            return o.Mask.Id == mainWindow.selectedMask;
        }
    }

    /// <summary>
    /// Ties a ListView to the sheet's issues array. SelectedIndex is used directly as an index into
    /// sheet.issues, so the list items must be in the same order.
    /// </summary>
    sealed class IssueListSelection
    {
        public ListView list;
        public (int Page, ReviewIssue Issue) selected;
        public ReviewSheetState sheet;

        internal async void IssueSelectionChanged(object a, SelectionChangedEventArgs b)
        {
            // SelectedIndex is -1 when the selection is cleared; nothing opens then.
            if (list.SelectedIndex < 0)
            {
                return;
            }

            // Captures the issue that was selected at this moment, so the guarded open works on
            // that item.
            var scope = new IssueOpen
            {
                selection = this,
                item = sheet.issues[list.SelectedIndex]
            };
            await sheet.mainWindow.Guard(scope.OpenIssue);
        }
    }

    sealed class IssueOpen
    {
        public (int Page, ReviewIssue Issue) item;
        public IssueListSelection selection;

        /// <summary>
        /// Switches pages only when needed. It sets the selected issue after Show and then redraws,
        /// so the highlight applies to the new page.
        /// </summary>
        internal async Task OpenIssue()
        {
            if (selection.sheet.mainWindow.current != item.Page)
            {
                await selection.sheet.mainWindow.Show(item.Page);
            }

            selection.sheet.mainWindow.selectedIssueId = item.Issue.Id;
            selection.sheet.mainWindow.Draw();
            selection.sheet.mainWindow.RefreshMasks();
        }
    }

    sealed class IssueRow
    {
        public ReviewIssue issue;
        public IssueListSelection selection;
    }

    sealed class IssueResolution
    {
        public string resolution;
        public IssueRow cxo;
        public Func<PageState, PageState> resolveIssue;
        public Action editPage;

        /// <summary>
        /// Wraps EditPage for mainWindow.Change and caches the action on first use.
        /// </summary>
        internal Task ApplyResolution()
        {
            return cxo.selection.sheet.mainWindow.Change(editPage ?? (editPage = EditPage));
        }

        internal void EditPage()
        {
            // Edits the page at selection.selected.Page, resolving this row's issue id with the
            // stored resolution through Review.Resolve.
            cxo.selection.sheet.mainWindow.workflow.Edit(cxo.selection.sheet.document, cxo.selection.selected.Page, resolveIssue ?? (resolveIssue = ResolveIssue));
        }

        internal PageState ResolveIssue(PageState p)
        {
            return Review.Resolve(p, cxo.issue.Id, resolution);
        }
    }

    /// <summary>
    /// Applies group-wide decisions. RedactAll and KeepAll call Review.ToggleGroup with true or
    /// false for the whole document under the group key.
    /// </summary>
    sealed class GroupCard
    {
        public ReviewGroup group;
        public ReviewSheetState sheet;
        public Action enableGroup;
        public Action disableGroup;
        public Func<Task> cxx;

        internal Task RedactAll()
        {
            return sheet.mainWindow.Change(enableGroup ?? (enableGroup = EnableGroup));
        }

        internal void EnableGroup()
        {
            Review.ToggleGroup(
                sheet.mainWindow.workflow,
                sheet.document,
                group.Key,
                true);
        }

        internal Task KeepAll()
        {
            return sheet.mainWindow.Change(disableGroup ?? (disableGroup = DisableGroup));
        }

        internal void DisableGroup()
        {
            Review.ToggleGroup(
                sheet.mainWindow.workflow,
                sheet.document,
                group.Key,
                false);
        }

        internal Task Merge()
        {
            return sheet.mainWindow.Guard(MergeIntoAnother);
        }

        internal Task MergeIntoAnother()
        {
            return sheet.mainWindow.MergeGroupIntoAnother(group);
        }

        /// <summary>
        /// Removes the group key from expandedGroups; GroupExpanding adds it back.
        /// </summary>
        internal void GroupCollapsed(Expander a, ExpanderCollapsedEventArgs b)
        {
            sheet.mainWindow.expandedGroups.Remove(group.Key);
        }
    }

    sealed class GroupBody
    {
        public CheckBox toggle;
        public StackPanel body;
        /// <summary>
        /// Number of occurrence rows rendered; it grows by SheetColumns on each "show more".
        /// </summary>
        public int visible;
        public GroupCard card;
        public Action applyToggle;

        internal async void ToggleClick(object a, RoutedEventArgs b)
        {
            // ApplyToggle reads toggle.IsChecked when the edit runs, so the value after the click
            // is used.
            await card.sheet.mainWindow.Change(applyToggle ?? (applyToggle = ApplyToggle));
        }

        internal void ApplyToggle()
        {
            Review.ToggleGroup(
                card.sheet.mainWindow.workflow,
                card.sheet.document,
                card.group.Key,
                toggle.IsChecked == true);
        }

        internal void BuildBody()
        {
            // The body is rebuilt from scratch, so calling this again after "show more" or an
            // expand does not duplicate rows.
            body.Children.Clear();
            body.Children.Add(Button(
                "本文件全部遮蔽此項",
                card.RedactAll));
            body.Children.Add(Button(
                "本文件全部保留此項",
                card.KeepAll));
            // Only name groups can be merged. The label offers linking to a case person when the
            // document has a ProjectId, and merging into one person when it does not.
            if (card.group.Kind == "name")
            {
                body.Children.Add(Button(
                    card.sheet.document.ProjectId == null
                        ? "合併為同一人…"
                        : "指定案件人物…",
                    card.Merge));
            }

            // Materialized into an array so its Length can drive the remaining-count button below.
            var occurrences = card.group.Occurrences
                .Where(card.sheet.occurrenceShown ?? (card.sheet.occurrenceShown = card.sheet.IsOccurrenceShown))
                .ToArray();
            foreach (var occurrence in occurrences.Take(visible))
            {
                var scope = new OccurrenceRow
                {
                    groupBody = this,
                    page = occurrence.Page,
                    mask = occurrence.Mask
                };
                var row = new StackPanel { Spacing = 4 };
                scope.check = new CheckBox
                {
                    Content = $"第 {scope.page + 1} {card.sheet.mainWindow.UnitNoun} · {(card.sheet.document.Pages[scope.page].Removed ? "已移除" : scope.mask.Enabled ? "遮蔽" : "保留原文")}",
                    IsChecked = scope.mask.Enabled,
                    IsEnabled = !card.sheet.mainWindow.busy && !card.sheet.document.Pages[scope.page].Removed
                };
                scope.check.Click += scope.CheckClick;
                row.Children.Add(scope.check);
                // Shows the first page line that contains the mask text. It falls back to the mask
                // text when Lines is null or no line matches.
                var source = card.sheet.document.Pages[scope.page].Lines?.FirstOrDefault(scope.ContainsMaskText)?.Text ?? scope.mask.Text;
                // Long context is cut to 160 characters plus an ellipsis; a 200-character line
                // shows its first 160.
                row.Children.Add(Copy(source.Length > 160 ? source[..160] + "…" : source, 12));
                // The origin label checks manual, then inherited. Otherwise it reads the enabled
                // flag: enabled means an automatic candidate to check, disabled means the
                // public-organization keep list.
                row.Children.Add(Copy(scope.mask.Origin == "manual" ? "人工決定" : scope.mask.Origin == "inherited" ? "沿用來源決定" : scope.mask.Enabled ? "自動候選，需核對" : "公開機構保留名單", 12));
                var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
                actions.Children.Add(Button("定位", scope.Locate));
                if (scope.mask.Kind == "name")
                {
                    actions.Children.Add(Button("另列人物", scope.SplitOut));
                }
                row.Children.Add(actions);
                body.Children.Add(new Border
                {
                    Child = row,
                    Padding = new(6),
                    Background = card.sheet.mainWindow.selectedMask == scope.mask.Id ? Ink(220, 239, 231) : Ink(247, 249, 248),
                    CornerRadius = new(4)
                });
            }

            // Example: 25 shown occurrences with visible = 10 gives "尚有 15 處". A click adds
            // SheetColumns to visible and rebuilds.
            if (occurrences.Length > visible)
            {
                body.Children.Add(Button(
                    $"顯示更多（尚有 {occurrences.Length - visible} 處）",
                    () =>
                    {
                        visible += SheetColumns;
                        BuildBody();
                        return Task.CompletedTask;
                    }));
            }
        }

        internal Task ShowMore()
        {
            visible += SheetColumns;
            BuildBody();
            return Task.CompletedTask;
        }

        internal void GroupExpanding(Expander a, ExpanderExpandingEventArgs b)
        {
            // Records the group as expanded and builds its rows only when it opens.
            card.sheet.mainWindow.expandedGroups.Add(card.group.Key);
            BuildBody();
        }
    }

    sealed partial class OccurrenceRow
    {
        public int page;
        public Mask mask;
        public CheckBox check;
        public GroupBody groupBody;
        public Func<Mask, Mask> applyCheck;
        public Func<PageState, PageState> updateMasks;
        public Action editPage;
        public Func<Task> locateMask;
        public Func<Task> splitOut;

        internal async void CheckClick(object a, RoutedEventArgs b)
        {
            await groupBody.card.sheet.mainWindow.Change(editPage ?? (editPage = EditPage));
        }

        internal void EditPage()
        {
            groupBody.card.sheet.mainWindow.workflow.Edit(
                groupBody.card.sheet.document,
                page,
                updateMasks ?? (updateMasks = UpdateMasks));
        }

        internal PageState UpdateMasks(PageState p)
        {
            // Marks the page as not reviewed again, since a mask decision changed.
            return p with
            {
                Masks = p.Masks.Select(applyCheck ?? (applyCheck = ApplyCheck)).ToList(),
                Reviewed = false
            };
        }

        internal Mask ApplyCheck(Mask m)
        {
            // Only the mask with this row's id changes; every other mask is returned as is.
            if (!(m.Id == mask.Id))
            {
                return m;
            }

            // Takes the checkbox state and records the decision as manual.
            return m with
            {
                Enabled = check.IsChecked == true,
                Origin = "manual"
            };
        }

        internal bool ContainsMaskText(TextLine l)
        {
            // Empty mask text is excluded, because Contains("") would match every line.
            return mask.Text.Length > 0 && l.Text.Contains(mask.Text);
        }

        internal Task Locate()
        {
            return groupBody.card.sheet.mainWindow.Guard(locateMask ?? (locateMask = LocateMask));
        }

        /// <summary>
        /// Moves to the occurrence's page only if it is not already shown, then selects the mask
        /// and refreshes the mask display.
        /// </summary>
        internal async Task LocateMask()
        {
            if (groupBody.card.sheet.mainWindow.current != page)
            {
                await groupBody.card.sheet.mainWindow.Show(page);
            }
            groupBody.card.sheet.mainWindow.selectedMask = mask.Id;
            groupBody.card.sheet.mainWindow.RefreshMasks();
        }

        internal Task SplitOut()
        {
            // Runs SplitFromGroup through Guard and caches the delegate on first use.
            return groupBody.card.sheet.mainWindow.Guard(splitOut ?? (splitOut = SplitFromGroup));
        }
    }
}
