/*
 * Opens a separate window for reviewing and editing the annotations and replies of one PDF source,
 * and returns only after that window's session ends. The worker first supplies the annotation
 * index. Its fingerprint keys the saved draft and the page preview, and a markup controller holds
 * all of these. Once the worker returns a page layout, the method builds a page reader, a sidebar
 * of detail fields, a toolbar and utility buttons, and hands every control to a reader controller.
 * It then waits on that controller's completion, and afterwards cancels the shared token and
 * disposes the preview.
 */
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
/// selectedID names an annotation to open on; when it is null, or the reader controller finds no
/// selected item, the reader starts at page 0.
/// </summary>
async Task ShowPdfSourceAnnotations(string source, string? selectedID = null) {
        // One token covers every worker call, the draft load and all page rendering through the
        // markup controller, so cancelling it in finally stops work still running for this window.
        using var lifetime = new CancellationTokenSource();
        var token = lifetime.Token;
        // MaxEdge 1600 matches the 1600 passed positionally in the layout request below.
        var original = await worker.Request<PdfAnnotationIndex>(new WorkerRequest("pdf-annotations", source, MaxEdge: 1600), token);
        // The fingerprint keys the draft store and is also the last argument of the layout
        // request.
        var hash = original.Fingerprint;
        var drafts = new PdfMarkupDraftStore(store);
        // Loading runs on the thread pool off the UI thread; a token passed to Task.Run only stops
        // a task that has not started yet.
        var draft = await Task.Run(() => drafts.Load(hash, original.Pages), token);
        var index = draft.ReviewIndex(original);
        // Prepare receives a delegate that forwards its requests to the worker as PdfMarkupResult
        // calls under the caller's token.
        var preview = await PdfSourcePreview.Prepare(source, draft, store,
            (r, ct) => worker.Request<PdfMarkupResult>(r, ct), token);
        // The preview controller holds the draft, its index and the page preview for the window.
        var markup = new MarkupPreviewController { drafts = drafts, hash = hash, original = original, owner = this, preview = preview, source = source, draft = draft, index = index, token = token, lifetime = lifetime, selectedID = selectedID };
        // From here on, the finally block cancels the token and disposes the preview whether the
        // layout request, window building or the session itself fails or ends normally.
        try {
        // This positional request sends mostly nulls; the 1600 and the fingerprint hash are the
        // values that tie it to the index loaded above.
        var document = await worker.Request<PdfMarkupDocument>(new WorkerRequest("pdf-markup-layout",
            source, 0, null, null, null, 1600, null, null, null, null, null, null, null, null, null, false, null, null, null, null, null, null, null, null, null,
            false, null, null, null, null, null, null, null, null, hash), token);
        var window = new Window { Title="批註與回覆 · JalriZa" };
        // The reader draws pages through the markup controller and converts the results with
        // Bitmap; the using disposes it only after the session completes.
        using var reader = new PdfMarkupReader(document, (p, w, ct) => markup.RenderPageAsync(p, w, ct),
            r => Bitmap(r), token);
        reader.SetEditingEnabled(false);
        var note = Copy("原檔不變；修改內容需按儲存，刪除立即保存。另存的批註副本仍含原文及作者資訊。",12);
        note.IsTextSelectionEnabled = true;
        var search=new TextBox { PlaceholderText="搜尋評論、作者或主旨" };
        var hidden=new CheckBox { Content="包含隱藏批註" };
        var count=Copy("",12);
        // Multiple selection supports deleting several annotations at once, while the on-screen
        // note asks for a single selection when editing text.
        var list=new ListView { Height=230, SelectionMode=ListViewSelectionMode.Multiple };
        // The template binds each list item's Text property, so items must expose Text.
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
        // Controls stack in this order, with the explanatory note last.
        foreach (var c in new FrameworkElement[] { search, hidden, count, list, all, group,
            remove, parentText, parentButton, contents, author, subject, save, reset, replyText, replyAuthor, reply,
            Copy("藍框提示選取位置，不是遮蔽。多選可批次刪除；文字編輯請只選一則。尚未儲存的輸入不會寫入紀錄。復原與其他批註工具共用同一份歷程。",12) }) controls.Children.Add(c);
        var sidebar=WindowLayout.Scroll(controls);
        var grid=new Grid { ColumnSpacing=14 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width=new GridLength(1,GridUnitType.Star) });
        // The sidebar keeps a fixed 330-pixel width and the reader takes the rest.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width=new GridLength(330) });
        grid.Children.Add(reader);
        Grid.SetColumn(sidebar,1);
        grid.Children.Add(sidebar);
        var toolbar=new StackPanel { Orientation=Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing=8 };
        foreach (var c in new FrameworkElement[] { previous, pageLabel, next, jump, go, zoomOut, zoomIn, fit }) toolbar.Children.Add(c);
        var utilities=new Grid { ColumnSpacing=8 };
        var utilityButtons=new Button[] { undo,redo,reload,export };
        // Each utility button gets an equal star column, so all four share the width evenly.
        for (var i=0; i<utilityButtons.Length; i++) {
            utilities.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});
            WindowLayout.Wrap(utilityButtons[i],utilityButtons[i].Content.ToString());
            Grid.SetColumn(utilityButtons[i],i);
            utilities.Children.Add(utilityButtons[i]);
        }
        var panel=new Grid { Padding=new Thickness(18), RowSpacing=10 };
        // There are five rows: file name, toolbar, reader with sidebar (the star row taking the
        // remaining height), note and utilities.
        foreach (var height in new[] { GridLength.Auto, GridLength.Auto, new GridLength(1,GridUnitType.Star), GridLength.Auto, GridLength.Auto })
            panel.RowDefinitions.Add(new RowDefinition{Height=height});
        var noteScroll=WindowLayout.Scroll(note);
        // Capping the height makes a long note scroll instead of squeezing the reader row.
        noteScroll.MaxHeight=110;
        var toolbarScroll=new ScrollViewer { Content=toolbar, HorizontalScrollBarVisibility=ScrollBarVisibility.Auto, VerticalScrollBarVisibility=ScrollBarVisibility.Disabled };
        foreach (var (element,position) in new (FrameworkElement,int)[] {
            (Copy(System.IO.Path.GetFileName(source),12),0), (toolbarScroll,1), (grid,2), (noteScroll,3), (utilities,4) }) {
            Grid.SetRow(element,position);
            panel.Children.Add(element);
        }
        window.Content=panel;
        WindowLayout.Size(window,this,1120,780);
        // The list, the detail fields, the history and the pages run through the window's controller.
        var controller = new MarkupReaderController { markup = markup, reader = reader, list = list, save = save, reset = reset, remove = remove, all = all, group = group,
            contents = contents, author = author, subject = subject, replyText = replyText, replyAuthor = replyAuthor, reply = reply, undo = undo, redo = redo, reload = reload,
            export = export, previous = previous, next = next, pageLabel = pageLabel, count = count, parentText = parentText, parentButton = parentButton, search = search,
            hidden = hidden, note = note, jump = jump, panel = panel, done = new() };
        void Shortcut(VirtualKey key, VirtualKeyModifiers modifiers, string action) {
            var accelerator=new KeyboardAccelerator { Key=key, Modifiers=modifiers };
            // Shortcuts invoke the button through its automation peer, so keyboard undo and redo
            // go through the same click handling as the buttons; any action other than "undo" maps
            // to redo.
            accelerator.Invoked += (_,e)=>{ e.Handled=true; new ButtonAutomationPeer(action=="undo"?undo:redo).Invoke(); };
            panel.KeyboardAccelerators.Add(accelerator);
        }
        Shortcut(VirtualKey.Z, VirtualKeyModifiers.Control, "undo");
        Shortcut(VirtualKey.Y, VirtualKeyModifiers.Control, "redo");
        // Ctrl+Shift+Z is a second binding for redo.
        Shortcut(VirtualKey.Z, VirtualKeyModifiers.Control | VirtualKeyModifiers.Shift, "redo");
        // When the requested annotation is flagged hidden, hidden annotations are included before
        // wiring; an unknown ID or a visible annotation leaves the box unchecked.
        if (selectedID != null && index.Items.FirstOrDefault(i=>i.Id==selectedID)?.Hidden == true) {
            hidden.IsChecked = true;
        }
        // Page jump, zoom and fit buttons are not controller fields, so they are passed to Wire
        // directly.
        controller.Wire(window, selectedID, go, zoomOut, zoomIn, fit);
        window.Activate(); reader.Jump(controller.SelectedItem()?.Page ?? 0,true);
        // The method stays suspended here until the controller completes done; then the reader is
        // disposed and finally runs.
        await controller.done.Task;
        } finally {
            // Cancelling happens before the using declaration disposes the token source at method
            // exit.
            lifetime.Cancel();
            markup.preview?.Dispose();
        }
    }
}
