using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using JalriZa.Core;
using Windows.System;

namespace JalriZa.App;
public sealed partial class MainWindow : Window
{
/// <summary>
/// Opens a separate review window for the PDF's existing comments and replies, and returns only
/// after that window closes. Edits go to a draft keyed by the source fingerprint; the source file
/// is never written.
/// </summary>
async Task ShowPdfSourceAnnotations(string source, string? selectedID = null) {
        using var lifetime = new CancellationTokenSource();
        var token = lifetime.Token;
        var original = await worker.Request<PdfAnnotationIndex>(new WorkerRequest("pdf-annotations", source, MaxEdge: 1600), token);
        var hash = original.Fingerprint;
        var drafts = new PdfMarkupDraftStore(store);
        var draft = await Task.Run(() => drafts.Load(hash), token);
        var index = draft.ReviewIndex(original);
        var preview = await PdfSourcePreview.Prepare(source, draft, store,
            (r, ct) => worker.Request<PdfMarkupResult>(r, ct), token);
        try {
        var document = await worker.Request<PdfMarkupDocument>(new WorkerRequest("pdf-markup-layout",
            source, 0, null, null, null, 1600, null, null, null, null, null, null, null, null, null, false, null, null, null, null, null, null, null, null, null,
            false, null, null, null, null, null, null, null, null, hash), token);
        var window = new Window { Title="批註與回覆 · JalriZa" };
        var closed=false; var busy=false; var filtering=false; var number=0;
        using var reader = new PdfMarkupReader(document, (p, w, ct) => preview.RenderPage(p, w, ct),
            r => Bitmap(r), token);
        // The reader is used only for viewing here; all changes go through the sidebar controls.
        reader.SetEditingEnabled(false);
        var note = Copy("原檔不變；修改內容需按儲存，刪除立即保存。另存的批註副本仍含原文及作者資訊。",12);
        note.IsTextSelectionEnabled = true;
        var search=new TextBox { PlaceholderText="搜尋評論、作者或主旨" };
        var hidden=new CheckBox { Content="包含隱藏批註" };
        var count=Copy("",12);
        var list=new ListView { Height=230, SelectionMode=ListViewSelectionMode.Multiple };
        list.ItemTemplate=(DataTemplate)Microsoft.UI.Xaml.Markup.XamlReader.Load(
            "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"><TextBlock Text=\"{Binding Text}\" TextWrapping=\"Wrap\" Margin=\"4,6\"/></DataTemplate>");
        var contents=new TextBox { Header="評論", AcceptsReturn=true, TextWrapping=TextWrapping.Wrap, Height=110, MaxLength=4000 };
        var author=new TextBox { Header="作者（不自動填入）", MaxLength=128 };
        var subject=new TextBox { Header="主旨", MaxLength=256 };
        var replyText=new TextBox { Header="回覆此則批註", AcceptsReturn=true, TextWrapping=TextWrapping.Wrap, Height=90, MaxLength=4000 };
        var replyAuthor=new TextBox { Header="回覆作者（選填，不自動填入）", MaxLength=128 };
        var reply=new Button { Content="新增回覆" };
        var parentText=Copy("",12);
        var parentButton=new Button { Content="查看所回覆的批註", Visibility=Visibility.Collapsed };
        var save = new Button { Content="儲存內容" };
        var reset=new Button { Content="恢復此則原始內容" };
        var remove=new Button { Content="刪除選取批註" };
        var all=new Button { Content="選取清單" };
        var group=new Button { Content="選取整組（含隱藏回覆）" };
        var undo=new Button { Content="復原" };
        var redo=new Button { Content="重做" };
        var reload=new Button { Content="重新讀取" };
        var export=new Button { Content="另存批註 PDF" };
        var previous=new Button { Content="上一頁" };
        var next=new Button { Content="下一頁" };
        var pageLabel=Copy("",12);
        var jump=new TextBox { Width=75, PlaceholderText="頁碼" };
        var go=new Button { Content="前往" };
        var zoomOut=new Button { Content="−" };
        var zoomIn=new Button { Content="＋" };
        var fit=new Button { Content="適合寬度" };
        var controls=new StackPanel { Spacing=8 };
        foreach (var c in new FrameworkElement[] { search, hidden, count, list, all, group,
            remove, parentText, parentButton, contents, author, subject, save, reset, replyText, replyAuthor, reply,
            Copy("藍框提示選取位置，不是遮蔽。多選可批次刪除；文字編輯請只選一則。尚未儲存的輸入不會寫入紀錄。復原與其他批註工具共用同一份歷程。",12) }) controls.Children.Add(c);
        var sidebar=WindowLayout.Scroll(controls);
        var grid=new Grid { ColumnSpacing=14 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width=new GridLength(1,GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width=new GridLength(330) });
        grid.Children.Add(reader);
        Grid.SetColumn(sidebar,1);
        grid.Children.Add(sidebar);
        var toolbar=new StackPanel { Orientation=Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing=8 };
        foreach (var c in new FrameworkElement[] { previous, pageLabel, next, jump, go, zoomOut, zoomIn, fit }) toolbar.Children.Add(c);
        var utilities=new Grid { ColumnSpacing=8 };
        var utilityButtons=new Button[] { undo,redo,reload,export };
        for (var i=0; i<utilityButtons.Length; i++) {
            utilities.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});
            WindowLayout.Wrap(utilityButtons[i],utilityButtons[i].Content.ToString());
            Grid.SetColumn(utilityButtons[i],i);
            utilities.Children.Add(utilityButtons[i]);
        }
        var panel=new Grid { Padding=new Thickness(18), RowSpacing=10 };
        foreach (var height in new[] { GridLength.Auto, GridLength.Auto, new GridLength(1,GridUnitType.Star), GridLength.Auto, GridLength.Auto })
            panel.RowDefinitions.Add(new RowDefinition{Height=height});
        var noteScroll=WindowLayout.Scroll(note);
        noteScroll.MaxHeight=110;
        var toolbarScroll=new ScrollViewer { Content=toolbar, HorizontalScrollBarVisibility=ScrollBarVisibility.Auto, VerticalScrollBarVisibility=ScrollBarVisibility.Disabled };
        foreach (var (element,position) in new (FrameworkElement,int)[] {
            (Copy(System.IO.Path.GetFileName(source),12),0), (toolbarScroll,1), (grid,2), (noteScroll,3), (utilities,4) }) {
            Grid.SetRow(element,position);
            panel.Children.Add(element);
        }
        window.Content=panel;
        WindowLayout.Size(window,this,1120,780);
        IReadOnlyList<PdfAnnotationListRow> rows = Array.Empty<PdfAnnotationListRow>();
        void ApplyDetail() {
            var row=CurrentAnnotation();
            contents.Text=row?.Cached?.Contents??"";
            author.Text=row?.Cached?.Author??"";
            subject.Text=row?.Cached?.Subject??"";
            replyText.Text=""; replyAuthor.Text="";
            var target=row==null?null:original.Items.FirstOrDefault(i=>i.Key==row.Key);
            var parent=target?.ParentKey==null?null:original.Items.FirstOrDefault(i=>i.Key==target.ParentKey);
            parentText.Text=parent==null?"這是主批註；最多保留兩層回覆。":$"這是第 {target!.Depth} 層回覆，原批註：第{parent.Page+1}頁｜{parent.Author}｜{parent.Contents}";
            // A reply is allowed only below depth 2. A top-level comment and its first-level
            // replies can take replies; second-level replies cannot.
            reply.IsEnabled=target!=null && target.Depth<2;
            parentButton.Tag=target?.ParentKey;
            parentButton.Visibility=parent==null?Visibility.Collapsed:Visibility.Visible;
        }
        void Bind(string[]? keep=null, bool detail=true)  {
            // Suppresses SelectionChanged while the list is repopulated. Without this, changing
            // ItemsSource and selection here would jump the reader and overwrite the detail fields
            // partway through.
            filtering=true;
            // List items are anonymous objects, so the Key is read by reflection. This captures
            // the current selection so it survives the rebind.
            var old=list.SelectedItems.Select(s=>s.GetType().GetProperty("Key")!.GetValue(s) as string).ToHashSet();
            // An explicit keep list replaces the current selection; an empty array clears it.
            if (keep!=null) old=keep.ToHashSet();
            rows=index.Filter(search.Text,hidden.IsChecked==true);
            var visible=rows.Select(r=>new {r.Key,Text=r.Label==null?$"{r.PageNumber}｜{r.Author}｜{r.Contents}":$"{r.PageNumber}｜{r.Label}｜{r.Header}｜{r.Contents}"}).ToArray();
            list.ItemsSource=visible;
            var selected=visible.Select((r,i)=>new {r.Key,i}).Where(r=>old.Contains(r.Key)).Select(r=>r.i).ToArray();
            // The first match is set through SelectedIndex, which also clears any earlier
            // selection. The remaining matches are then added. If nothing matches, the index is -1
            // and the list has no selection.
            list.SelectedIndex=selected.FirstOrDefault(-1);
            foreach (var old_index in selected.Skip(1)) list.SelectedItems.Add(visible[old_index]);
            count.Text=$"{visible.Length} 則" + (hidden.IsChecked==true ? "；已包含隱藏回覆。" : "；與所有下層回覆資格相同的隱藏回覆未顯示。");
            filtering=false;
            if (detail) ApplyDetail();
        }
        void Rebuild(string? selected=null) {
            // Recreates the draft from the index's markup records so the draft and the list come
            // from the same data.
            draft=new PdfMarkupDraft(original,index.MarkupRecords);
            document=BuildMarkupDocument(source,draft,selected);
            // Reloads the rendered document but keeps the reader on its current page.
            reader.Reload(document,reader.Current);
            Bind(selected==null?null:new[]{selected});
        }
        async Task<bool> Replace(Func<CancellationToken,Task<PdfMarkupDraft?>> edit,string? selected) {
            // Only one edit may run at a time. A second click while a save is pending returns
            // false, so callers such as undo and redo do not move their history step.
            if (busy) return false;
            busy=true;
            try {
                var edited=await edit(token);
                // A null draft means the edit produced nothing to save; no draft is stored and the
                // view is not rebuilt.
                if (edited==null) return false;
                draft=edited;
                await Task.Run(()=>drafts.Save(draft));
                // The index is rebuilt from the saved draft so that filtering and row lookups see
                // the new markup.
                await Task.Run(() => index = draft.ReviewIndex(original), token);
                Rebuild(selected);
                message="批註已儲存；原檔未改寫，且保留作者身分的副本需另存個別確認";
                return true;
            }
            catch (Exception e) { message=ProcessingErrors.Describe(e); return false; }
            finally { busy=false; }
        }
        // Returns null when nothing is selected, or when the selected item's key is no longer
        // among the filtered rows.
        PdfAnnotationListRow? CurrentAnnotation() => list.SelectedItem is {} selected && rows.FirstOrDefault(r=>r.Key==selected.GetType().GetProperty("Key")!.GetValue(selected) as string) is {} row ? row : null;
        void Shortcut(VirtualKey key, VirtualKeyModifiers modifiers, string action) {
            var accelerator=new KeyboardAccelerator { Key=key, Modifiers=modifiers };
            // Runs the undo or redo button through its automation peer, so the shortcut goes
            // through exactly the same click handler and busy check as the button.
            accelerator.Invoked += (_,e)=>{ e.Handled=true; new ButtonAutomationPeer(action=="undo"?undo:redo).Invoke(); };
            panel.KeyboardAccelerators.Add(accelerator);
        }
        list.SelectionChanged += (_, __)=>{
            if (filtering || busy) return;
            var row=CurrentAnnotation(); if (row==null) { ApplyDetail(); return; }
            var item=index.Items.First(i=>i.Key==row.Key);
            var selection=list.SelectedItems.Select(s=>s.GetType().GetProperty("Key")!.GetValue(s) as string).ToHashSet();
            var keys=rows.Where(r=>selection.Contains(r.Key)).Select(r=>r.Key).ToHashSet();
            reader.Jump(item.Page,true);
            // With several items selected, the detail fields are refreshed but the reader does not
            // focus a single markup, since text editing works on one item only.
            if (list.SelectedItems.Count!=1) { ApplyDetail(); return; }
            ApplyDetail();
            reader.FocusMarkup(keys,false);
            message=$"第{item.Page+1}頁｜{item.Subject ?? "批註"}｜不透明度{Math.Round(item.Opacity*100)}%";
            reader.ClearMarkupEditing();
        };
        search.TextChanged += (_,_)=>Bind();
        hidden.Checked += (_,_)=>Bind();
        hidden.Unchecked += (_,_)=>Bind();
        parentButton.Click += (_,_)=>{ if (parentButton.Tag is string parent) {
                var item=original.Items.First(i=>i.Key==parent);
                // The search is cleared and hidden items are included so the parent is sure to
                // appear in the list before it is selected.
                search.Text=""; hidden.IsChecked=true; Bind(new[]{parent}); reader.Jump(item.Page,true); ApplyDetail();
            }};
        all.Click += async(_,_)=> { if (CurrentAnnotation() is not {} row) return; await Replace(t=>Task.Run(()=>draft.WithDescendants(new[]{row.Key},original),t),row.Key); };
        // Collects the whole reply tree under the selected comment, including hidden replies. The
        // loop keeps adding children whose parent is already in the set until a pass adds nothing,
        // so replies at any depth are found whatever order the items come in.
        group.Click += async(_,_)=> { if (CurrentAnnotation() is not {} row) return; await Replace(t=>Task.Run(()=>{var ids=new HashSet<string>{row.Key};bool changed;do{changed=false;var children=original.Items.Where(i=>i.ParentKey!=null && ids.Contains(i.ParentKey)).Select(i=>i.Key).ToArray();foreach(var key in children)changed|=ids.Add(key);foreach(var item in original.Items)if(item.ParentKey !=null && ids.Contains(item.ParentKey))changed|=ids.Add(item.Key);}while(changed);return draft.WithDescendants(ids,original);},t),row.Key); };
        save.Click += async(_,_)=> { if (CurrentAnnotation() is not {} row) return; await Replace(t=>Task.Run(()=>draft.WithContents(row.Key,contents.Text,author.Text,subject.Text),t),row.Key); };
        reset.Click += async(_,_)=> { if (CurrentAnnotation() is not {} row) return; await Replace(t=>Task.Run(()=>draft.RestoreOriginal(row.Key,original),t),row.Key); };
        remove.Click += async(_,_)=> { if (CurrentAnnotation() is not {} row) return; await Replace(t=>Task.Run(()=>draft.Without(row.Key),t),row.Key); };
        // Keeps the reply button off until the target allows another level and the reply text is
        // not blank or whitespace.
        replyText.TextChanged += (_,_)=>reply.IsEnabled=CurrentAnnotation() is {} row && original.Items.FirstOrDefault(i=>i.Key==row.Key)?.Depth<2 && !string.IsNullOrWhiteSpace(replyText.Text);
        reply.Click += async(_,_)=> { if (CurrentAnnotation() is not {} row) return; await Replace(t=>Task.Run(()=>draft.ReplyTo(row.Key,replyText.Text,replyAuthor.Text,original),t),row.Key); };
        // Undo reads the step with argument 1 and rebuilds the draft from its BeforeMarkups. The
        // step moves to the redo side only after Replace reports success, so a failed or busy save
        // leaves the history where it was.
        undo.Click += async(_,_)=> { var step=await store.MarkupsAfter(1,token); if (step==null) return; var restore=new PdfMarkupDraft(original,step.BeforeMarkups);
            if (await Replace(t=>Task.FromResult<PdfMarkupDraft?>(restore),CurrentAnnotation()?.Key)) await store.MoveMarkupRedo(step.Id,1,token); };
        // Redo mirrors undo: it reads with argument 0, applies AfterMarkups, and moves the step
        // back only after a successful Replace.
        redo.Click += async(_,_)=> { var step=await store.MarkupsAfter(0,token); if (step==null) return; var restore=new PdfMarkupDraft(original,step.AfterMarkups);
            if (await Replace(t=>Task.FromResult<PdfMarkupDraft?>(restore),CurrentAnnotation()?.Key)) await store.MoveMarkupRedo(step.Id,0,token); };
        // Fetches the annotations again and takes the new fingerprint, so the draft loaded next
        // matches the current file contents.
        reload.Click += async(_,_)=> { await Task.Run(()=>{original=worker.Request<PdfAnnotationIndex>(new WorkerRequest("pdf-annotations",source,MaxEdge:1600),token).Result;hash=original.Fingerprint;});
            await Task.Run(()=>{draft=new PdfMarkupDraftStore(store).Load(hash);index=draft.ReviewIndex(original);});
            Rebuild(CurrentAnnotation()?.Key); message="已以較新的原文重新讀取；尚未儲存的輸入已捨棄。";
        };
        export.Click += async(_,_)=>{
            var output=await worker.Request<WorkerOutput?>(new WorkerRequest("save-pdf-markups",source,Format:"pdf",MarkupEdits:draft.CloudEdits),token);
            if (output!=null)await NativeSave.Announce(output.Output,$"已另存：{System.IO.Path.GetFileName(output.Output)}",s=>message=s,win=>WindowSharing.Open(win,output.Output),token,win=>WindowSharing.Show(win,output.Output));
        };
        previous.Click += (_,_)=>reader.Jump(number-1);
        next.Click += (_,_)=>reader.Jump(number+1);
        // The typed page number is 1-based and checked against the page count. For example,
        // entering 3 jumps to index 2; 0 or a value above PageCount is ignored.
        go.Click += (_,_)=> { if (int.TryParse(jump.Text,out var p) && p>=1 && p<=document.PageCount) reader.Jump(p-1); };
        // Each step scales zoom by 1.16. For example, 1.0 zoomed in twice gives about 1.346, and
        // zooming out twice divides it back to 1.0.
        zoomOut.Click += (_,_)=>reader.Zoom(reader.ZoomFactor/1.16);
        zoomIn.Click += (_,_)=>reader.Zoom(reader.ZoomFactor*1.16);
        fit.Click += async(_,_)=>{ if (await reader.FitWidth()) reader.Zoom(); };
        reader.PageLoaded += page=>{
            number=page.DocumentPage;
            pageLabel.Text=$"第 {number+1} 頁";
            reader.ClearMarkupEditing();
            var row=CurrentAnnotation();
            var item=row==null?null:index.Items.FirstOrDefault(i=>i.Key==row.Key);
            if (item==null) ApplyDetail();
            // Focuses the selected markup only when it sits on the page just loaded. If it sits on
            // another page, the selection is cleared and a message points to its page instead.
            if (item?.Page==page.PageIndex) reader.FocusMarkup(new[]{item.Key},false);
            else if (item!=null && item.Page!=page.PageIndex)
            {
                var parent=item.ParentKey==null?null:original.Items.FirstOrDefault(i=>i.Key==item.ParentKey);
                message=item.Hidden?"此回覆因主批註隱藏而未顯示；顯示主批註後可檢視或編輯。"
                    :$"此批註位於第{item.Page+1}頁｜{parent?.Author ?? item.Author}｜{parent?.Contents ?? item.Contents}";
                list.SelectedIndex=-1; ApplyDetail();
            }
            else message=draft.ExportedPages.Contains(page.PageIndex)?"這頁呈現已儲存的作者標記與回覆":"這頁的程式內容已鎖定機密遮蔽與元素";
        };
        reader.CurrentChanged += page=>{
            number=page;pageLabel.Text=$"第 {page+1} 頁";
            var visible=CurrentAnnotation();
            // Moving to a page that does not hold the selected item clears the selection, except
            // while an edit is running, when the rebuild itself may change pages.
            if (!busy && visible?.Page!=page) list.SelectedIndex=-1;
        };
        reader.Message += text=>message=text;
        Shortcut(VirtualKey.Z, VirtualKeyModifiers.Control, "undo");
        Shortcut(VirtualKey.Y, VirtualKeyModifiers.Control, "redo");
        // Ctrl+Shift+Z is a second redo binding alongside Ctrl+Y.
        Shortcut(VirtualKey.Z, VirtualKeyModifiers.Control | VirtualKeyModifiers.Shift, "redo");
        var done=new TaskCompletionSource();
        window.Closed+=(_,_)=>{ closed=true; done.TrySetResult(); };
        // A hidden target would be filtered out of the list, so hidden items are included before
        // the first bind.
        if (selectedID != null && index.Items.FirstOrDefault(i=>i.Key==selectedID)?.Hidden == true) {
            hidden.IsChecked = true;
        }
        Bind(selectedID == null ? Array.Empty<string>() : new[]{selectedID}, true);
        window.Activate(); reader.Jump(CurrentAnnotation()?.Page ?? 0,true);
        // Keeps this method alive until the window closes, so the using blocks and the finally
        // below do not run early.
        await done.Task;
        } finally {
            // Cancels any worker or render requests still pending before the preview is disposed.
            lifetime.Cancel();
            preview?.Dispose();
        }
    }
}
