using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using JalriZa.Core;

namespace JalriZa.App;

public sealed partial class MainWindow
{
    sealed partial class hh
    {
        internal async void cwj(ContentDialog a, ContentDialogOpenedEventArgs b)
        {
            try
            {
                snapshot = await cvr.worker.Request<ReflowSnapshot>(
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
                // The dialog may have been closed while the request was in flight; the close
                // handler sets this flag, so nothing is written into the controls after that.
                if (closed)
                {
                    return;
                }

                // An empty section list means no page had readable text, so the counts of missing
                // and incomplete pages are shown only when some text exists.
                message.Text = snapshot.Sections.Length == 0
                    ? "目前沒有可讀文字；掃描文件請先完成 OCR。"
                    : $"{snapshot.Missing.Length} 頁沒有可讀文字；{snapshot.Incomplete.Length} 頁辨識未完成。圖片與版面請回原頁確認。";
                sections.ItemsSource = snapshot.Sections
                    .Select(s => s.Title)
                    .ToArray();
                var index = Array.FindIndex(snapshot.Sections, cvt ?? (cvt = cwk));
                // FindIndex gives -1 when no section matches the starting page, so Math.Max falls
                // back to the first section; with no sections nothing is selected.
                sections.SelectedIndex = snapshot.Sections.Length == 0
                    ? -1
                    : Math.Max(0, index);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exception)
            {
                if (!closed)
                {
                    message.Text = UiOperation.ErrorMessage(exception);
                }
            }
        }

        /// <summary>
        /// A section matches the starting page if its target page is that page or any of its blocks
        /// comes from that position.
        /// </summary>
        internal bool cwk(ReflowSection s)
        {
            return s.Target?.SourcePage == initial
                   || s.Blocks.Any(cvs ?? (cvs = cwl));
        }

        internal bool cwl(ReflowBlock b)
        {
            return b.Source.Position == initial;
        }

        internal void cwm(ContentDialog a, ContentDialogClosedEventArgs b)
        {
            // Set before cancelling so that the opened handler, resuming after its await, sees the
            // flag and leaves the controls untouched.
            closed = true;
            speech.Stop();
            // Cancelling the token ends the reflow request; the opened handler swallows the
            // resulting OperationCanceledException silently.
            cancel.Cancel();
        }
    }

    sealed class hk
    {
        public string[] names;

        internal PageState cwr(PageState p)
        {
            return Review.PublicOrganizations(p, names);
        }
    }

    sealed class hl
    {
        public Job document;
        public MainWindow cws;
        public (int Page, ReviewIssue Issue)[] issues;
        public Func<ReviewOccurrence, bool> cwt;
        public Func<string, bool> cwu;
        public Func<ReviewOccurrence, bool> cwv;
        public Func<ReviewOccurrence, bool> cww;

        internal bool cwx(CaseProject p)
        {
            return p.Id == document.ProjectId;
        }

        internal bool cwy(PageState p)
        {
            // Outside reader mode every page qualifies; in reader mode only pages in the reader
            // set do.
            return !cws.IsReader
                   || cws.ReaderIDs.Contains(p.Number);
        }

        internal string cwz((int Page, ReviewIssue Issue) x)
        {
            // Page numbers are stored zero-based and shown one-based; a removed page overrides the
            // issue's own resolution in the label.
            return $"第 {x.Page + 1} {cws.UnitNoun} · {(document.Pages[x.Page].Removed ? "已移除" : x.Issue.Resolution == "pending" ? "待確認" : "已處理")} · {x.Issue.Text}";
        }

        internal bool cxa((int Page, ReviewIssue Issue) x)
        {
            // An issue is selected only when both its id and its page match, so the same id on
            // another page is not highlighted.
            return x.Issue.Id == cws.selectedIssueId && x.Page == cws.current;
        }

        internal Task cxb()
        {
            cws.mode.SelectedIndex = 1;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Only pending issues on pages that are still present count as open.
        /// </summary>
        internal bool cxc((int Page, ReviewIssue Issue) x)
        {
            return !document.Pages[x.Page].Removed
                   && x.Issue.Resolution == "pending";
        }

        /// <summary>
        /// A group is hidden when the current-page filter is on and none of its occurrences lie in
        /// the current reading, or its kind fails the kind filter.
        /// </summary>
        internal bool cxd(ReviewGroup g)
        {
            if (cws.currentPageOnly.IsChecked == true
                && !g.Occurrences.Any(cwt ?? (cwt = cxe)))
            {
                return false;
            }

            if (!MatchesReviewKind(cws.filter, g.Kind))
            {
                return false;
            }

            // A blank search keeps every group; otherwise any raw value, the canonical value or
            // the displayed label may match, ignoring case.
            return string.IsNullOrWhiteSpace(cws.search.Text)
                   || g.Values.Append(g.Canonical)
                       .Append(cws.DisplayGroup(g))
                       .Any(cwu ?? (cwu = cxf));
        }

        internal bool cxe(ReviewOccurrence o)
        {
            return cws.InCurrentReading(o.Page);
        }

        internal bool cxf(string s)
        {
            return s.Contains(cws.search.Text, StringComparison.OrdinalIgnoreCase);
        }

        internal bool cxg(ReviewOccurrence o)
        {
            return cws.currentPageOnly.IsChecked != true
                   || cws.InCurrentReading(o.Page);
        }

        internal bool cxh(ReviewOccurrence o)
        {
            return o.Mask.Id == cws.selectedMask;
        }
    }

    sealed class hn
    {
        public ListView list;
        public (int Page, ReviewIssue Issue) selected;
        public hl cxj;

        internal async void cxk(object a, SelectionChangedEventArgs b)
        {
            // A negative index means the selection was cleared, so there is no issue to open.
            if (list.SelectedIndex < 0)
            {
                return;
            }

            var scope = new ho
            {
                cxl = this,
                item = cxj.issues[list.SelectedIndex]
            };
            await cxj.cws.Guard(scope.cxm);
        }
    }

    sealed class ho
    {
        public (int Page, ReviewIssue Issue) item;
        public hn cxl;

        internal async Task cxm()
        {
            // The page is switched only when needed, before the selection is stored, so drawing
            // uses the selected issue's page.
            if (cxl.cxj.cws.current != item.Page)
            {
                await cxl.cxj.cws.Show(item.Page);
            }

            cxl.cxj.cws.selectedIssueId = item.Issue.Id;
            cxl.cxj.cws.Draw();
            cxl.cxj.cws.RefreshMasks();
        }
    }

    sealed class hp
    {
        public ReviewIssue issue;
        public hn cxn;
    }

    sealed class hq
    {
        public string resolution;
        public hp cxo;
        public Func<PageState, PageState> cxp;
        public Action cxq;

        internal Task cxr()
        {
            return cxo.cxn.cxj.cws.Change(cxq ?? (cxq = cxs));
        }

        internal void cxs()
        {
            cxo.cxn.cxj.cws.workflow.Edit(cxo.cxn.cxj.document, cxo.cxn.selected.Page, cxp ?? (cxp = cxt));
        }

        internal PageState cxt(PageState p)
        {
            return Review.Resolve(p, cxo.issue.Id, resolution);
        }
    }

    sealed class hr
    {
        public ReviewGroup group;
        public hl cxu;
        public Action cxv;
        public Action cxw;
        public Func<Task> cxx;

        internal Task cxy()
        {
            return cxu.cws.Change(cxv ?? (cxv = cxz));
        }

        internal void cxz()
        {
            Review.ToggleGroup(
                cxu.cws.workflow,
                cxu.document,
                group.Key,
                true);
        }

        internal Task cya()
        {
            return cxu.cws.Change(cxw ?? (cxw = cyb));
        }

        internal void cyb()
        {
            Review.ToggleGroup(
                cxu.cws.workflow,
                cxu.document,
                group.Key,
                false);
        }

        internal Task cyc()
        {
            return cxu.cws.Guard(cyd);
        }

        internal Task cyd()
        {
            return cxu.cws.MergeGroupIntoAnother(group);
        }

        internal void cye(Expander a, ExpanderCollapsedEventArgs b)
        {
            cxu.cws.expandedGroups.Remove(group.Key);
        }
    }

    sealed class hs
    {
        public CheckBox toggle;
        public StackPanel body;
        public int visible;
        public hr cyf;
        public Action cyg;

        internal async void cyh(object a, RoutedEventArgs b)
        {
            await cyf.cxu.cws.Change(cyg ?? (cyg = cyi));
        }

        internal void cyi()
        {
            Review.ToggleGroup(
                cyf.cxu.cws.workflow,
                cyf.cxu.document,
                cyf.group.Key,
                toggle.IsChecked == true);
        }

        internal void cyj()
        {
            // Rebuilt from scratch on each expand or show-more, so the rows always reflect the
            // current mask states.
            body.Children.Clear();
            body.Children.Add(Button(
                "本文件全部遮蔽此項",
                cyf.cxy));
            body.Children.Add(Button(
                "本文件全部保留此項",
                cyf.cya));
            // Person-merge actions exist only for name groups; the label depends on whether the
            // document belongs to a case project.
            if (cyf.group.Kind == "name")
            {
                body.Children.Add(Button(
                    cyf.cxu.document.ProjectId == null
                        ? "合併為同一人…"
                        : "指定案件人物…",
                    cyf.cyc));
            }

            // When the current-page filter is on, only occurrences in the current reading count
            // toward the list and the remaining total.
            var occurrences = cyf.group.Occurrences
                .Where(cyf.cxu.cwv ?? (cyf.cxu.cwv = cyf.cxu.cxg))
                .ToArray();
            // At most the visible count of occurrences is rendered; the button below raises it by
            // SheetColumns and rebuilds the body.
            foreach (var occurrence in occurrences.Take(visible))
            {
                var scope = new ht
                {
                    cym = this,
                    page = occurrence.Page,
                    mask = occurrence.Mask
                };
                var row = new StackPanel { Spacing = 4 };
                scope.check = new CheckBox
                {
                    Content = $"第 {scope.page + 1} {cyf.cxu.cws.UnitNoun} · {(cyf.cxu.document.Pages[scope.page].Removed ? "已移除" : scope.mask.Enabled ? "遮蔽" : "保留原文")}",
                    IsChecked = scope.mask.Enabled,
                    IsEnabled = !cyf.cxu.cws.busy && !cyf.cxu.document.Pages[scope.page].Removed
                };
                scope.check.Click += scope.cys;
                row.Children.Add(scope.check);
                // Shows the first page line that contains the mask text, falling back to the mask
                // text itself when no line contains it or the page has no lines.
                var source = cyf.cxu.document.Pages[scope.page].Lines?.FirstOrDefault(scope.cyw)?.Text ?? scope.mask.Text;
                // Long source lines are cut to 160 characters plus an ellipsis; for example, a
                // 200-character line shows its first 160.
                row.Children.Add(Copy(source.Length > 160 ? source[..160] + "…" : source, 12));
                // The label follows the mask origin first; only automatic masks are split by their
                // current state into candidates needing review and kept public-organization names.
                row.Children.Add(Copy(scope.mask.Origin == "manual" ? "人工決定" : scope.mask.Origin == "inherited" ? "沿用來源決定" : scope.mask.Enabled ? "自動候選，需核對" : "公開機構保留名單", 12));
                var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
                actions.Children.Add(Button("定位", scope.cyx));
                if (scope.mask.Kind == "name")
                {
                    actions.Children.Add(Button("另列人物", scope.cyz));
                }
                row.Children.Add(actions);
                body.Children.Add(new Border
                {
                    Child = row,
                    Padding = new(6),
                    Background = cyf.cxu.cws.selectedMask == scope.mask.Id ? Ink(220, 239, 231) : Ink(247, 249, 248),
                    CornerRadius = new(4)
                });
            }

            // For example, with 25 occurrences and a visible count of 10, the button reports 15
            // remaining.
            if (occurrences.Length > visible)
            {
                body.Children.Add(Button(
                    $"顯示更多（尚有 {occurrences.Length - visible} 處）",
                    () =>
                    {
                        visible += SheetColumns;
                        cyj();
                        return Task.CompletedTask;
                    }));
            }
        }

        internal Task cyk()
        {
            visible += SheetColumns;
            cyj();
            return Task.CompletedTask;
        }

        /// <summary>
        /// The group key is recorded as expanded before the body is built, so the expansion state
        /// is kept for later refreshes.
        /// </summary>
        internal void cyl(Expander a, ExpanderExpandingEventArgs b)
        {
            cyf.cxu.cws.expandedGroups.Add(cyf.group.Key);
            cyj();
        }
    }

    sealed partial class ht
    {
        public int page;
        public Mask mask;
        public CheckBox check;
        public hs cym;
        public Func<Mask, Mask> cyn;
        public Func<PageState, PageState> cyo;
        public Action cyp;
        public Func<Task> cyq;
        public Func<Task> cyr;

        internal async void cys(object a, RoutedEventArgs b)
        {
            await cym.cyf.cxu.cws.Change(cyp ?? (cyp = cyt));
        }

        internal void cyt()
        {
            cym.cyf.cxu.cws.workflow.Edit(
                cym.cyf.cxu.document,
                page,
                cyo ?? (cyo = cyu));
        }

        /// <summary>
        /// Any manual change clears the page's reviewed flag, so the page needs review again.
        /// </summary>
        internal PageState cyu(PageState p)
        {
            return p with
            {
                Masks = p.Masks.Select(cyn ?? (cyn = cyv)).ToList(),
                Reviewed = false
            };
        }

        /// <summary>
        /// Only the clicked mask changes; it takes the checkbox state and is marked as a manual
        /// decision so later labels show it that way.
        /// </summary>
        internal Mask cyv(Mask m)
        {
            if (!(m.Id == mask.Id))
            {
                return m;
            }

            return m with
            {
                Enabled = check.IsChecked == true,
                Origin = "manual"
            };
        }

        internal bool cyw(TextLine l)
        {
            // An empty mask text would be contained in every line, so it is rejected here to avoid
            // picking an unrelated first line.
            return mask.Text.Length > 0 && l.Text.Contains(mask.Text);
        }

        internal Task cyx()
        {
            return cym.cyf.cxu.cws.Guard(cyq ?? (cyq = cyy));
        }

        internal async Task cyy()
        {
            // The page is shown first so the mask refresh applies to the page holding the selected
            // mask.
            if (cym.cyf.cxu.cws.current != page)
            {
                await cym.cyf.cxu.cws.Show(page);
            }
            cym.cyf.cxu.cws.selectedMask = mask.Id;
            cym.cyf.cxu.cws.RefreshMasks();
        }

        internal Task cyz()
        {
            return cym.cyf.cxu.cws.Guard(cyr ?? (cyr = cza));
        }
    }
}
