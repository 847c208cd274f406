/*
 * Handles three window-level interactions: confirmation prompts, linking a redaction mark's text
 * to a project identity, and turning masks on or off by exact text across pages. Bind reads a
 * project snapshot and asks the user for a target. Before writing inside a store work lease, it
 * checks again that the same document is open, nothing is busy and the revision is unchanged. Both
 * edit paths share the window's job, current page and store state.
 */
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using JalriZa.Core;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.UI.Text;
using WinRT.Interop;

namespace JalriZa.App;

public sealed partial class MainWindow : Window
{
    private async Task<bool> Ask(string title,string message,string yes="好")
    {
        // Returns true only for the primary button; closing or cancelling the dialog yields false.
        var dialog=new ContentDialog{XamlRoot=root.XamlRoot,Title=title,Content=new TextBlock{Text=message,TextWrapping=TextWrapping.Wrap},PrimaryButtonText=yes,CloseButtonText="取消"};
        return await dialog.ShowAsync()==ContentDialogResult.Primary;
    }
    /// <summary>Separate same-surface occurrences into people/objects and reuse the established identity.</summary>
    private async Task Bind(Mask mask,string? groupKey=null)
    {
        // Documents without a project skip binding entirely, so the method does nothing for them.
        if(job?.ProjectId!=null){
            var projects=new Projects(store);var document=job;var expectedRevision=document.Revision;var returnPage=current;
            var selectedProject=projects.Snapshot().Single(p=>p.Id==job.ProjectId);
            // Only identities of the mask's own kind are offered, and the one it already uses is
            // left out; combo box indices map one-to-one onto this array.
            var candidates=selectedProject.Identities.Where(i=>i.Kind==mask.Kind&&i.Id!=mask.Identity).ToArray();
            var list=new ComboBox{Header="既有人物／對象",ItemsSource=candidates.Select(i=>string.Join(" · ",new[]{i.Original,i.Token,i.Role}.Where(s=>!string.IsNullOrWhiteSpace(s)))).ToArray(),HorizontalAlignment=HorizontalAlignment.Stretch};
            var separate=new CheckBox{Content="這是同名的另一位，建立獨立代號"};
            var box=new StackPanel{Spacing=10};box.Children.Add(new TextBlock{Text=mask.Text});box.Children.Add(list);box.Children.Add(separate);
            var dialog=new ContentDialog{XamlRoot=root.XamlRoot,Title="指定對應",Content=box,PrimaryButtonText="套用",CloseButtonText="取消",IsPrimaryButtonEnabled=false};
            // Checking the separate box clears any chosen candidate, so the two choices are never
            // both active.
            list.SelectionChanged+=(_,_)=>dialog.IsPrimaryButtonEnabled=true;separate.Checked+=(_,_)=>{list.SelectedIndex=-1;dialog.IsPrimaryButtonEnabled=true;};
            // Unchecking "separate" leaves nothing selected, so apply stays off until a
            // candidate is chosen.
            separate.Unchecked+=(_,_)=>dialog.IsPrimaryButtonEnabled=list.SelectedIndex>=0;
            // The dialog waits on the user, so the open document may have changed meanwhile; the
            // captured document is compared with the live job before it is used.
            if(await dialog.ShowAsync()!=ContentDialogResult.Primary||document!=job||busy)return;
            var target=separate.IsChecked==true?null:candidates[list.SelectedIndex];var occurrences=groupKey==null?new[]{mask.Text}:Review.Groups(document).Single(g=>g.Key==groupKey).Values.ToArray();
            if(target!=null){
                // Only texts not yet known as aliases need confirmation; for example, occurrences
                // {A, B} with aliases {A} give extras {B}, which triggers one prompt.
                var extras=occurrences.Except(target.Aliases).ToArray();
                if(extras.Length>0&&!await Ask("加入同一人的別名",$"將「{string.Join("、",extras)}」視為「{target.Original}」的別名？","確認"))return;
            }
            // Another await has passed, so the revision taken before the dialogs is compared as
            // well; a mismatch throws instead of writing stale choices.
            if(document!=job||busy||expectedRevision!=document.Revision)throw new IOException("文件已變更，請重新開啟人物清單。");
            // The lease lives until the method ends, so it covers both the identity write and the
            // mask reassignment below.
            using var writeLease=store.BeginWork(document.Fingerprint);writeLease.Store.RequireCurrent(document);var identity=new Projects(writeLease.Store).BindChoice(selectedProject.Id,mask.Kind,mask.Text,target?.Id,occurrences,JalriZa.Core.Projects.BundleSignature(selectedProject),document.Fingerprint);var editing=new Workflow(writeLease.Store,worker);
            if(groupKey==null)Review.AssignOccurrence(editing,document,returnPage,mask.Id,identity);else Review.AssignGroup(editing,document,groupKey,identity);
        }
    }
    private async Task TuneBatch()
    {
        // An empty or missing input stops the method before the action dialog is shown.
        if(job==null)return;var value=await Input("跨頁批次調整","完整原文（僅影響相同原文標記）","");if(string.IsNullOrEmpty(value))return;
        var action=new ComboBox();action.Items.Add("啟用所有相同原文遮蔽");action.Items.Add("保留所有相同原文（公開資訊）");action.SelectedIndex=0;
        var dialog=new ContentDialog{XamlRoot=root.XamlRoot,Title="批次決定",Content=action,PrimaryButtonText="套用",CloseButtonText="取消"};
        if(await dialog.ShowAsync()!=ContentDialogResult.Primary)return;
        // The match is exact and ordinal, so case or spacing differences are not touched. Index 1
        // means keep as public, so those masks are turned off.
        workflow.EditPages(job,job.Pages.Where(p=>p.Masks.Any(m=>string.Equals(m.Text,value,StringComparison.Ordinal))).Select(p=>p.Number),p=>p with{Masks=p.Masks.Select(m=>string.Equals(m.Text,value,StringComparison.Ordinal)?m with{Enabled=action.SelectedIndex!=1}:m).ToList()});await Show(current);
    }
    private async Task<string?> PickAsync(params string[] types)
    {
        // Desktop WinUI pickers need the owning window handle before they can be shown.
        var picker=new FileOpenPicker();InitializeWithWindow.Initialize(picker,WinRT.Interop.WindowNative.GetWindowHandle(this));
        foreach(var type in types)picker.FileTypeFilter.Add(type);
        // Yields null when the user cancels the picker.
        return (await picker.PickSingleFileAsync())?.Path;
    }
}
