/*
 * Builds and drives the arrangement dialog's detail actions: identity mapping for pasted pages,
 * page previews, plan edits sent to the worker, page selection, and an ordered queue of documents
 * to merge. Edits go through Save, which runs an editing function on the current plan and passes
 * the result to ApplyArrangement. ApplyArrangement sends the plan and its revision to the worker,
 * replaces the shared state, and trims the selection to pages that still exist. It then
 * re-previews the page or redraws the tiles, and reloads saved state on failure. Most entry points
 * return early while working, after closing, or when no state is loaded.
 */
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using JalriZa.Core;

namespace JalriZa.App;

public sealed partial class MainWindow : Window
{
    private sealed partial class ArrangementDialog
    {
        /// <summary>
        /// Builds one Expander per identity group, each showing the source values, the labels of
        /// shown masks, a decision status line, person and role pickers, and four action buttons.
        /// Small holder objects carry the section and group so that method-group handlers can reach
        /// them.
        /// </summary>
        internal void AddIdentityOptions(StackPanel host, PdfPageArrangementItem item, int revision, CopiedIdentityOptions options)
        { IdentitySection identity=new IdentitySection(); identity.editor=this; identity.options=options; identity.item=item; identity.revision=revision;
          // Returning before the header means an item with no groups adds nothing to the host.
          if (identity.options.Groups.Length==0) return;
          // A null ProjectName means there is no case yet, so the header explains that a role can
          // still be set or the page only blacked out.
          host.Children.Add(Copy(identity.options.ProjectName==null ? "人物對應 · 尚未加入案件，可先指定角色或只遮黑。" : "人物對應 · "+identity.options.ProjectName, 12));
          foreach (CopiedIdentityOptionGroup optionGroup in identity.options.Groups)
          { IdentityGroupEntry grouping=new IdentityGroupEntry(); grouping.section=identity; grouping.group=optionGroup;
            IdentityGroupControls controls=new IdentityGroupControls(); controls.groupEntry=grouping;
            StackPanel body=new StackPanel{Spacing=6};
            body.Children.Add(Copy("來源："+string.Join("／", grouping.group.Values), 12));
            // The labels are deduplicated, so several shown masks with the same label appear once.
            string shown=string.Join("／", identity.item.Copied!.Masks.Where(grouping.IsShownMask).Select(PastedPageLabels.Instance.MaskLabel).Distinct());
            body.Children.Add(Copy("遮蔽時顯示："+shown, 12));
            // The status text follows the decision state: "project" and "detached" each have a
            // message, and any other state depends on whether a recommended person exists.
            body.Children.Add(Copy(grouping.group.Decision?.State switch
            { "project" => "已指定案件人物；本次貼入頁的角色獨立保存。",
              "detached" => "已明確選擇只遮黑，不連結案件人物。",
              _ when grouping.group.RecommendedPersonId==null => "尚未指定人物，不會依相同姓名自行合併。",
              _ => "來源同案人物與輸出相符，已選取推薦項目；套用後才會指定。" }, 12));
            // FindIndex returns -1 when no person matches, which leaves the picker with no
            // selection.
            controls.people=new ComboBox{Header="案件人物", IsTextSearchEnabled=true, HorizontalAlignment=HorizontalAlignment.Stretch, ItemsSource=identity.options.People.Select(PastedPageLabels.Instance.PersonLabel).ToArray(), SelectedIndex=Array.FindIndex(identity.options.People, grouping.IsChosenPerson)};
            TrackDetail(controls.people, identity.HasPeople);
            body.Children.Add(controls.people);
            // The role falls back from the decision's role to the first mask in the group, then to
            // an empty string; First throws if no mask belongs to the group.
            string role=grouping.group.Decision?.Role ?? identity.item.Copied!.Masks.First(grouping.IsGroupMask).Role ?? "";
            // An unknown role gives IndexOf -1, and Math.Max turns that into the first choice.
            controls.role=new ComboBox{Header="此貼入頁的角色", ItemsSource=IdentityRole.Choices.Select(PastedPageLabels.Instance.RoleLabel).ToArray(), SelectedIndex=Math.Max(0, Array.IndexOf(IdentityRole.Choices, role)), HorizontalAlignment=HorizontalAlignment.Stretch};
            TrackDetail(controls.role);
            body.Children.Add(controls.role);
            StackPanel primary=new StackPanel{Orientation=Orientation.Horizontal, Spacing=6}, secondary=new StackPanel{Orientation=Orientation.Horizontal, Spacing=6};
            TrackDetail(addButton(primary, "指定選取人物", controls.BindPerson, false), controls.HasPersonSelected);
            TrackDetail(addButton(primary, "只遮黑，不連結人物", controls.Detach, false));
            TrackDetail(addButton(secondary, "新增同名另一人", controls.CreatePerson, false), identity.InCase);
            TrackDetail(addButton(secondary, "套用局部角色", controls.ApplyRole, false));
            // Re-evaluating on each pick keeps the bind button's availability in step with whether
            // a person is selected.
            controls.people.SelectionChanged+=IdentitySelectionChanged;
            body.Children.Add(new ScrollViewer{Content=primary, HorizontalScrollBarVisibility=ScrollBarVisibility.Auto});
            body.Children.Add(new ScrollViewer{Content=secondary, HorizontalScrollBarVisibility=ScrollBarVisibility.Auto});
            host.Children.Add(new Expander{Header=string.Join("／", grouping.group.Values), Content=body, HorizontalAlignment=HorizontalAlignment.Stretch}); }
          host.Children.Add(Copy("新增人物會保留在案件清單；復原只撤回此頁連結，不會刪除案件人物或重用代號。", 12));
          // Buttons were created disabled; refreshControls re-evaluates their enabled state after all tracked
          // controls exist.
          refreshControls(); }

        /// <summary>
        /// Assigning through the indexer replaces any earlier predicate for the same control; a
        /// control tracked without one is only added to the list.
        /// </summary>
        internal void TrackDetail(Control control, Func<bool>? availability = null)
        { detailControls.Add(control); if (availability!=null) detailAvailability[control]=availability; }

        internal void IdentitySelectionChanged(object sender, SelectionChangedEventArgs e) { refreshControls(); }

        /// <summary>
        /// The state snapshot is taken once, so the render works from one consistent plan even if
        /// state is replaced meanwhile.
        /// </summary>
        internal async Task PreviewPage(int page)
        { DetailPreview preview=new DetailPreview(); preview.editor=this; preview.page=page;
          if (working || closed || state is null) return;
          preview.snapshot=state; preview.item=preview.snapshot.Plan.Pages.SingleOrDefault(preview.IsPreviewedItem);
          if (preview.item is null) return;
          // Zoom is kept only when re-previewing the same page; switching pages resets
          // magnification to 1 and clears the highlighted issue.
          preview.magnification=previewing==page ? zoom.Value : 1; if (previewing!=page) detailHost.HighlightedIssue=null;
          await render(preview.Render); }

        internal async Task RefreshSelectedPreview()
        { TileGrid refresh=new TileGrid(); refresh.editor=this;
          if (closed || working) return;
          refresh.snapshot=state;
          await render(refresh.DrawTiles); }

        /// <summary>
        /// The failure message is saved first, because Refresh may clear it; if Refresh leaves no
        /// error of its own, the old text returns with its reload phrase changed.
        /// </summary>
        internal async Task ReloadAfterFailure()
        { string message=error.Text; await Refresh();
          if (!closed && error.Text.Length==0) error.Text=message.Replace("正在重新載入已儲存的狀態。", "已載入目前保存的狀態。"); }

        internal async Task ApplyArrangement(string action, PdfPageArrangement? plan = null)
        { if (working || closed || state is null) return;
          // The previewed page and the prior state are captured up front, so the request uses the
          // plan and revision as they were when the call began.
          int? previous=previewing; PageArrangementState prior=state;
          bool applied=await run(async delegate(System.Threading.CancellationToken token)
          { PageArrangementState next=await owner.worker.Request<PageArrangementState>(new WorkerRequest("arrangement-"+action, document.Source, Arrangement:plan ?? prior.Plan, ArrangementRevision:prior.Revision), token);
            // IntersectWith drops selected page ids that are absent from the new plan.
            if (!closed) { state=next; selected.IntersectWith(state.Plan.Pages.Select(p=>p.SourcePage)); } });
          if (closed) return;
          refreshControls();
          if (!applied) { await ReloadAfterFailure(); return; }
          // The same page is previewed again if it survived the change; otherwise the tile grid is
          // redrawn.
          if (previous is int page && state.Plan.Pages.Any(p=>p.SourcePage==page)) await PreviewPage(page); else await RefreshSelectedPreview(); }

        internal async Task Save(Func<PdfPageArrangement,PdfPageArrangement> edit)
        { if (working || state is null) return;
          // Exceptions from the edit function, such as the validation errors of InsertionPoint and
          // SetCopiedRemoved, land here and are shown as the error text.
          try { await ApplyArrangement("save", edit(state.Plan)); }
          catch (Exception exception) { if (!closed) error.Text=UiOperation.ErrorMessage(exception); } }

        /// <summary>
        /// Returns the source page id to insert before, or null to append. With three pages, "2"
        /// gives the second page's id and "4" gives null; blank input gives null, or the first
        /// page's id when appendDefault is false.
        /// </summary>
        internal int? InsertionPoint(bool appendDefault = true)
        { if (state is null) return null;
          if (string.IsNullOrWhiteSpace(position.Text)) return appendDefault ? null : state.Plan.Pages[0].SourcePage;
          if (!int.TryParse(position.Text, out int at) || at<1 || at>state.Plan.Pages.Length+1) throw new InvalidOperationException($"請輸入 1～{state.Plan.Pages.Length+1} 的位置。");
          return at>state.Plan.Pages.Length ? null : state.Plan.Pages[at-1].SourcePage; }

        internal async Task SetCopiedRemoved(bool removed)
        { await Save(p =>
          { int[] pages=p.Pages.Where(i=>selected.Contains(i.SourcePage) && i.Copied is not null).Select(i=>i.SourcePage).ToArray();
            if (pages.Length==0) throw new InvalidOperationException("請先選取貼入頁。");
            // Each replacement is applied to the plan returned by the previous one, so all
            // selected pages accumulate in the result.
            foreach (int id in pages) p=PageArrangementEditing.ReplaceCopied(p, id, p.Pages.Single(i=>i.SourcePage==id).Copied! with {Removed=removed});
            return p; }); }

        internal Task Undo() => ApplyArrangement("undo");
        internal Task Redo() => ApplyArrangement("redo");

        internal Task CancelOperation() { operation?.Cancel(); return Task.CompletedTask; }

        internal async Task SelectVisible()
        { if (state is not null) selected.UnionWith(state.Plan.Pages.Skip(first).Take(10).Select(p=>p.SourcePage));
          refreshControls(); await RefreshSelectedPreview(); }

        internal async Task ClearSelection() { selected.Clear(); refreshControls(); await RefreshSelectedPreview(); }

        internal Task UseSelectedAsReference()
        { if (!working && state is not null && (referenceButton?.IsEnabled ?? false))
          { PdfPageArrangementItem item=state.Plan.Pages.Single(p=>selected.Contains(p.SourcePage));
            // The target records the plan fingerprint, page, revision and copied occurrence before
            // the dialog is hidden.
            nextReference=new WorkspacePageTarget(state.Plan.Fingerprint, item.SourcePage, state.Revision, item.Copied?.Occurrence);
            dialog.Hide(); }
          return Task.CompletedTask; }

        /// <summary>
        /// Left is a 270-degree turn and right a 90-degree turn.
        /// </summary>
        internal Task RotateLeft() => Save(p=>PageArrangementEditing.Rotate(p, selected, 270));
        internal Task RotateRight() => Save(p=>PageArrangementEditing.Rotate(p, selected, 90));
        /// <summary>
        /// Blank position text appends the moved pages; an out-of-range position throws inside the
        /// edit and is reported by Save.
        /// </summary>
        internal Task MoveSelected() => Save(p=>PageArrangementEditing.Move(p, selected, InsertionPoint(true)));

        internal void RefreshMergeList()
        { int index=mergeList.SelectedIndex;
          mergeList.ItemsSource=mergeSources.Select((p, i)=>$"{i+1}. {System.IO.Path.GetFileName(p)} · {System.IO.Path.GetDirectoryName(p)}").ToArray();
          // The previous selection is clamped to the last entry; for example, index 4 with three
          // sources becomes 2, and an empty queue gives -1.
          mergeList.SelectedIndex=Math.Min(index, mergeSources.Count-1);
          mergeQueue.Visibility=mergeSources.Count==0 ? Visibility.Collapsed : Visibility.Visible; }

        internal void MoveMergeSource(int delta)
        { int index=mergeList.SelectedIndex;
          // Moving the first entry up or the last entry down does nothing.
          if (index<0 || index+delta<0 || index+delta>=mergeSources.Count) return;
          (mergeSources[index], mergeSources[index+delta])=(mergeSources[index+delta], mergeSources[index]);
          // The selection is set again after RefreshMergeList so the moved entry stays selected.
          RefreshMergeList(); mergeList.SelectedIndex=index+delta; }

        internal Task MoveMergeSourceUp() { MoveMergeSource(-1); return Task.CompletedTask; }
        internal Task MoveMergeSourceDown() { MoveMergeSource(1); return Task.CompletedTask; }

        internal Task RemoveMergeSource()
        { if (mergeList.SelectedIndex>=0) mergeSources.RemoveAt(mergeList.SelectedIndex);
          RefreshMergeList(); return Task.CompletedTask; }

        internal async Task CompleteMerge()
        { ArrangementMerge merge=new ArrangementMerge(); merge.editor=this;
          if (state is null || working || mergeSources.Count==0) return;
          // The sources are copied to an array so that the append and the later count both use the
          // queue as it was at start.
          merge.prior=state; merge.incoming=mergeSources.ToArray();
          mergeProgress.Text="正在準備加入文件…";
          bool merged=await run(merge.AppendAsync);
          if (!closed)
          { refreshControls();
            if (merged) { mergeSources.Clear(); RefreshMergeList(); await RefreshSelectedPreview(); statusLine.Text=$"已加入 {merge.incoming.Length} 份共 {selected.Count} 頁，可一次復原；未辨識頁面仍需處理，來源後續變更不會自動同步。"; }
            else { mergeProgress.Text=error.Text; await ReloadAfterFailure(); } } }

        /// <summary>
        /// Cancels the same running operation that CancelOperation does.
        /// </summary>
        internal Task CancelMerge() { operation?.Cancel(); return Task.CompletedTask; }
    }
}
