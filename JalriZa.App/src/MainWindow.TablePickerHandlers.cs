/*
 * Drives a PDF table picker window. It runs a document-wide table search through a worker and
 * records each page's result as it arrives, lets the user drag a rectangle on an overlay, handles
 * page navigation and zoom, and saves or discards the chosen regions. Handlers share state such as
 * pending, picks, suggestions, scanEntries and the scan flags. After changing it they call the
 * redraw, ledger, control and draft-save helpers so the view stays in step. Small action classes
 * hold a back-reference so per-row buttons can act on the picker. A second partial class reorders
 * and removes dialog sources and fetches cancellable photo previews.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Windows.Foundation;
using Windows.System;
using JalriZa.Core;
namespace JalriZa.App;

public sealed partial class MainWindow : Window
{
    sealed partial class TablePicker
    {
        /// <summary>
        /// Returns at once if the window has ended, a scan or find is already running, or there are
        /// no pages. Each run stores a fresh GUID ticket in scanID. The progress callback and the
        /// completion code compare against it, so a closed window or a newer run drops stale
        /// updates.
        /// </summary>
        internal async Task Search(bool retryFailures = false)
        {
            if(ended || scanning || finding || pageCount == 0)return;
            // CurrentPolicy is called here only to check that it can be read; if it throws, the
            // error is shown and no scan starts.
            try { CurrentPolicy(); } catch(Exception b){searchStatus.Text=ProcessingErrors.Describe(b);return;}
            // The token is linked to the picker's token so ending the picker also cancels the
            // scan, and it is kept in scanWork so StopSearchClicked can reach it. Setting
            // scanRefresh to zero lets the first progress callback pass the 200 ms throttle.
            CancellationTokenSource scanToken=CancellationTokenSource.CreateLinkedTokenSource(token);scanWork=scanToken;var ticket=Guid.NewGuid();scanID=ticket;scanning=true;scanDone=0;scanRefresh=0;searchStatus.Text="正在尋找整份文件的表格…";UpdateControls();
            try{
                // PdfTableSearch.Run issues one worker request per page, is given scanStore and
                // the fingerprint, and receives retryFailures. The callback below runs once per
                // reported page.
                var summary=await PdfTableSearch.Run(source,fingerprint,pageCount,scanStore,
                    (request,ct)=>tableWorker.Request<PdfTableCandidatePage>(new WorkerRequest("pdf-table-candidates",source,request.Page,null,null,null,1600,null,null,null,null,null,null,null,null,null,false,null,null,null,null,null,null,null,null,null,false,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,false,null,null,null,null,null,null,null,null,null,true,null,null,null,null,null,request,null,null,null,null,null,null,false),ct,null,TimeSpan.FromSeconds(60),TimeSpan.FromSeconds(45)),
                    (done,total,entry,_)=>{
                        // Drops the update after the window closes or once a newer scan owns
                        // scanID.
                        if(ended || scanID!=ticket) return;
                        scanDone=done;
                        // Every entry is cached by page, but suggestions is replaced only for the
                        // page on screen and only while the policy retains it, so a page marked
                        // removed shows none.
                        if(entry!=null){scanEntries[entry.Page]=entry;if(page==entry.Page){var current=pagePolicy?.Retains(page)==true;if(current)suggestions=entry.Result;}}
                        if(entry!=null && entry.Page==page){UpdateLedger();DrawOverlay();}
                        // Status text and controls refresh at most once per 200 ms, except the
                        // final callback (done==total), which always refreshes. With refreshes due
                        // at 50, 120 and 260 ms after the last one, only the 260 ms callback
                        // updates.
                        if(Environment.TickCount64-scanRefresh>=200||done==total){scanRefresh=Environment.TickCount64;searchStatus.Text=$"已搜尋 {done}／{total} 頁；結果逐頁儲存。";UpdateControls();}
                    },null,retryFailures,scanToken.Token);
                // Completed results replace the incrementally built dictionary. In the finally
                // block, scanWork is cleared only if it still holds this token, and the scanning
                // flag is reset only while this run is current.
                if(ended || scanID!=ticket)return;scanEntries=summary.Entries.ToDictionary(e=>e.Page);
                // The policy is read again so the suggestions shown for the current page match its
                // retention state after the scan.
                pagePolicy=policies.Read(fingerprint,pageCount);
                suggestions=pagePolicy.Retains(page)?scanEntries.GetValueOrDefault(page)?.Result:null;
                // The summary counts succeeded and failed pages separately. Suggestions are left
                // for the user to add and are never put into picks here.
                searchStatus.Text=$"搜尋完成：{summary.Entries.Count(e=>!e.Failed)} 頁成功、{summary.Entries.Count(e=>e.Failed)} 頁待重試。建議尚未加入。";
            } catch(OperationCanceledException){ if(!ended&&scanID==ticket)searchStatus.Text="已停止；已完成頁面已儲存，下次可接續。";}
            catch(Exception error){ if(!ended&&scanID==ticket)searchStatus.Text="搜尋未完成："+ProcessingErrors.Describe(error);}
            finally{ if(scanWork==scanToken)scanWork=null; scanToken.Dispose(); if(!ended&&scanID==ticket){ scanning=false; UpdateLedger(); DrawOverlay();UpdateControls(); }}
        }
        /// <summary>
        /// Completed tasks are pruned from renders before the new one is tracked, so the list holds
        /// only outstanding work.
        /// </summary>
        internal void RunSearch(bool retryFailures){renders.RemoveAll(t=>t.IsCompleted);renders.Add(Search(retryFailures));}
        internal void SearchClicked(object sender, RoutedEventArgs e)=>RunSearch(false);
        internal void RetryClicked(object sender, RoutedEventArgs e)=>RunSearch(true);
        /// <summary>
        /// Cancelling lands in Search's OperationCanceledException branch.
        /// </summary>
        internal void StopSearchClicked(object sender, RoutedEventArgs e)=>scanWork?.Cancel();
        internal void SearchPageClicked(object sender, RoutedEventArgs e){renders.RemoveAll(t=>t.IsCompleted);renders.Add(FindTablesAsync());}
        /// <summary>
        /// Converts an overlay position to fractions of the canvas size, clamped to 0..1. On an
        /// 800-wide canvas, x=1000 becomes 1 and x=200 becomes 0.25.
        /// </summary>
        internal Point Normalize(Point p)=>new Point(Math.Clamp(p.X/canvas.Width,0,1),Math.Clamp(p.Y/canvas.Height,0,1));
        /// <summary>
        /// A drag starts only on a left-button press with a raster loaded and no page load running.
        /// Capturing the pointer keeps move and release events arriving after the pointer leaves
        /// the overlay.
        /// </summary>
        internal void OverlayPressed(object sender, PointerRoutedEventArgs e){ if(raster==null || loading || !e.GetCurrentPoint(overlay).Properties.IsLeftButtonPressed)return; start=Normalize(e.GetCurrentPoint(overlay).Position); overlay.CapturePointer(e.Pointer); pending=null; e.Handled=true; UpdateControls(); }
        internal void Move(Point point){
            if(start is not {} a)return;
            var b=Normalize(point);
            // pending is [x, y, width, height] built from the smaller corner, so dragging in any
            // direction gives positive sizes. Start (0.6,0.2) to (0.4,0.5) gives
            // [0.4,0.2,0.2,0.3].
            pending=new[]{Math.Min(a.X,b.X),Math.Min(a.Y,b.Y),Math.Abs(a.X-b.X),Math.Abs(a.Y-b.Y)};
            DrawOverlay(); UpdateControls();
        }
        internal void OverlayMoved(object sender, PointerRoutedEventArgs e){if(start!=null)Move(e.GetCurrentPoint(overlay).Position);}
        internal void OverlayReleased(object sender, PointerRoutedEventArgs e){
            if(start==null)return;
            Move(e.GetCurrentPoint(overlay).Position); start=null; overlay.ReleasePointerCapture(e.Pointer);
            // A box whose width or height is at most 0.003 of the canvas counts as a click and is
            // discarded. AddClicked uses the same threshold.
            if(pending is{} finished && (finished[2]<=.003 || finished[3]<=.003))pending=null;
            DrawOverlay(); UpdateLedger(); UpdateControls(); TrySaveDraft(); e.Handled=true;
        }
        /// <summary>
        /// Clearing start makes later move and release events do nothing; the box from the last
        /// move stays in pending.
        /// </summary>
        internal void OverlayCanceled(object sender, PointerRoutedEventArgs e)=>start=null;
        internal void RerenderClicked(object sender, RoutedEventArgs e)=>LoadPage(page,true);
        internal void PreviousClicked(object sender, RoutedEventArgs e)=>LoadPage(page-1,false);
        internal void NextClicked(object sender, RoutedEventArgs e)=>LoadPage(page+1,false);
        internal void ReloadClicked(object sender, RoutedEventArgs e)=>LoadPage(page,true);
        internal void GoToPage(){
            // The entered number is 1-based and checked against pageCount; LoadPage takes a
            // zero-based index.
            if(!int.TryParse(pageInput.Text,out var number) || number<1 || number>pageCount){message.Text=$"請輸入1至{pageCount}的頁碼。";return;}
            LoadPage(number-1,false);
        }
        internal void GoClicked(object sender, RoutedEventArgs e)=>GoToPage();
        internal void PageInputKeyDown(object sender, KeyRoutedEventArgs e){if(e.Key==VirtualKey.Enter){e.Handled=true;GoToPage();}}
        internal void ZoomChanged(object sender, RangeBaseValueChangedEventArgs e){FitCanvas(); TrySaveDraft();}
        internal void PreviewSizeChanged(object sender, SizeChangedEventArgs e)=>FitCanvas();
        internal void ResetZoomClicked(object sender, RoutedEventArgs e)=>zoom.Value=100;
        /// <summary>
        /// Selects the full page as a normalized box.
        /// </summary>
        internal void WholePageClicked(object sender, RoutedEventArgs e){pending=new double[]{0,0,1,1};DrawOverlay();UpdateLedger();UpdateControls();TrySaveDraft();}
        internal void ClearClicked(object sender, RoutedEventArgs e){pending=null;DrawOverlay();UpdateLedger();UpdateControls();TrySaveDraft();}
        internal void AddClicked(object sender, RoutedEventArgs e){
            try{
                // Errors are thrown as exceptions carrying the user message and shown through
                // ProcessingErrors.Describe in the catch.
                if(!CurrentPolicy().Retains(page))throw new IOException("此頁已標記移除，請先回主畫面取消移除。");
                if(pending==null || pending[2]<=.003 || pending[3]<=.003)throw new InvalidDataException("請拖曳框出完整表格範圍。");
                picks=PdfTablePick.Adding(pending,page,picks);
                pending=null; message.Text=""; UpdateLedger(); DrawOverlay(); TrySaveDraft();
            } catch(Exception error){message.Text=ProcessingErrors.Describe(error);}
            UpdateControls();
        }
        internal void SaveClicked(object sender, RoutedEventArgs e){
            try{
                var policy=CurrentPolicy();
                var kept=policy.Retaining(picks);
                // Because && binds tighter than ||, an unadded pending box blocks saving only on a
                // retained page. Saving also needs no load, find or scan in progress, at least one
                // pick kept by the policy, and a successful draft save.
                if(loading || finding || scanning || pending!=null && policy.Retains(page) || kept.Length==0 || !TrySaveDraft())return;
                // done is completed with the kept picks before closing, so the TrySetResult(null)
                // in WindowClosed has no effect.
                done.TrySetResult(kept);
                panel.Close();
            } catch(Exception error){message.Text=ProcessingErrors.Describe(error);}
        }
        internal void CancelClicked(object sender, RoutedEventArgs e)=>panel.Close();
        /// <summary>
        /// Closing is cancelled when the draft cannot be saved, unless the user confirmed
        /// discarding.
        /// </summary>
        internal void WindowClosing(AppWindow sender, AppWindowClosingEventArgs e){if(!discardUnsaved && !TrySaveDraft())e.Cancel=true;}
        /// <summary>
        /// Marking ended and replacing scanID silences late scan callbacks. Every pending operation
        /// is cancelled, the image is released, and a picker closed without saving completes done
        /// with null.
        /// </summary>
        internal void WindowClosed(object sender, WindowEventArgs e){ ended=true; generation++; scanID=Guid.NewGuid(); scanWork?.Cancel();renderWork?.Cancel(); searchWork?.Cancel(); image.Source=null; raster=null; done.TrySetResult(null); }
        /// <summary>
        /// Closing is posted to the dispatcher queue; CloseIfOpen skips it if the window has
        /// already ended.
        /// </summary>
        internal void CloseLater()=>root.DispatcherQueue.TryEnqueue(CloseIfOpen);
        internal void CloseIfOpen(){if(!ended)panel.Close();}
        internal async void DiscardClicked(object sender, RoutedEventArgs e){
            // The button stays disabled while the dialog is open so a second dialog cannot be
            // started.
            discard.IsEnabled=false;
            try{
                var dialog=new ContentDialog{
                    XamlRoot=root.XamlRoot, Title="放棄尚未儲存的框選變更？",
                    Content=MainWindow.Copy("只放棄這個視窗尚未存下的範圍與閱讀位置。已保存的草稿與原文件會保留。",12),
                    PrimaryButtonText="放棄並關閉", CloseButtonText="取消"
                };
                // discardUnsaved is set before Close so WindowClosing skips the draft save and
                // lets the window close.
                if(await dialog.ShowAsync()==ContentDialogResult.Primary){discardUnsaved=true;panel.Close();}
            } catch(Exception error){message.Text=ProcessingErrors.Describe(error);}
            finally{discard.IsEnabled=true;}
        }
    }

    /// <summary>
    /// Button handler for one suggested page, adding all of its candidates through owner.
    /// </summary>
    sealed class SuggestionActions
    {
        public PdfTableCandidatePage suggested;
        public TablePicker owner;
        internal void AddClicked(object sender, RoutedEventArgs e){
            try{
                // Checks retention for the suggested page rather than the page on screen.
                if(!owner.CurrentPolicy().Retains(suggested.Page))throw new IOException("此頁已標記移除。");
                owner.picks=suggested.Adding(owner.picks);
                owner.message.Text="";
                owner.UpdateLedger(); owner.DrawOverlay(); owner.UpdateControls(); owner.TrySaveDraft();
            } catch(Exception error){owner.message.Text=ProcessingErrors.Describe(error);}
        }
    }

    sealed class EntryActions
    {
        public PdfTableSearchEntry entry;
        public SuggestionActions outer;
        internal void ViewClicked(object sender, RoutedEventArgs e)=>outer.owner.LoadPage(entry.Page,false);
    }

    sealed class CandidateActions
    {
        public PdfTableCandidate candidate;
        public SuggestionActions outer;
        internal void PreviewClicked(object sender, RoutedEventArgs e){
            var owner=outer.owner;
            // Shows the candidate as the pending box on the current page for review; it becomes a
            // pick only through AddClicked.
            owner.pending=candidate.Region;
            owner.DrawOverlay(); owner.UpdateLedger(); owner.UpdateControls(); owner.TrySaveDraft();
        }
    }

    sealed class PickActions
    {
        public int index;
        public SuggestionActions outer;
        internal void ViewClicked(object sender, RoutedEventArgs e){
            var owner=outer.owner;
            // The bounds check covers picks having shrunk since this button was built.
            if(index<owner.picks.Length)owner.LoadPage(owner.picks[index].Page,false);
        }
        internal void RemoveClicked(object sender, RoutedEventArgs e){
            var owner=outer.owner;
            // Removes by position; an index past the end removes nothing.
            owner.picks=owner.picks.Where((_,n)=>n!=index).ToArray();
            owner.UpdateLedger(); owner.DrawOverlay(); owner.UpdateControls(); owner.TrySaveDraft();
        }
    }

    sealed partial class PdfToolsDialog
    {
        public MainWindow owner;
        public ComboBox modeChoice;
        public List<string> sources;
        public ListView list;
        public string source;
        public TextBlock file;
        public TextBox textPages;
        public TextBlock note;
        public CancellationTokenSource previewRequest;
        public Image photoPreview;
        public List<string> photos;
        public string captureFolder;
        public bool capturing;
        public ScrollViewer body;
        public ContentDialog dialog;
        public Button changeFolder;
        public CancellationTokenSource scanning;
        public List<string> pdfs;
        public Button choose;
        public StackPanel order;
        public StackPanel captureActions;
        public TextBox range;
        public CheckBox remainder;

        /// <summary>
        /// Swaps the selected source with its neighbour, rebuilds the file-name list and reselects
        /// the moved item. With three items, selecting the last and moving down gives 3 &gt;=
        /// Count, so nothing happens.
        /// </summary>
        internal void MoveSelected(int delta){
            int selected=list.SelectedIndex;
            if(selected<0 || selected+delta<0 || selected+delta>=sources.Count)return;
            (sources[selected],sources[selected+delta])=(sources[selected+delta],sources[selected]);
            list.ItemsSource=sources.Select(s=>Path.GetFileName(s)).ToArray();
            list.SelectedIndex=selected+delta;
        }
        /// <summary>
        /// Both wrappers finish synchronously and return an already completed task.
        /// </summary>
        internal Task MoveUp(){MoveSelected(-1);return Task.CompletedTask;}
        internal Task MoveDown(){MoveSelected(1);return Task.CompletedTask;}
        internal Task RemoveSelected(){
            if(list.SelectedIndex>=0){
                sources.RemoveAt(list.SelectedIndex);
                list.ItemsSource=sources.Select(s=>Path.GetFileName(s)).ToArray();
            }
            return Task.CompletedTask;
        }
        internal async void PhotoSelectionChanged(object sender, SelectionChangedEventArgs e){
            // The previous preview is cancelled and the image cleared so a slower earlier request
            // cannot show the wrong photo.
            previewRequest?.Cancel();
            photoPreview.Source=null;
            int selected=list.SelectedIndex;
            // A preview is requested only when the mode choice's selected index is 4 and the list
            // selection indexes into photos.
            if(modeChoice.SelectedIndex!=4 || selected<0 || selected>=photos.Count)return;
            // This request becomes previewRequest. The finally block clears it only if no newer
            // selection has replaced it.
            using var pending=new CancellationTokenSource();
            previewRequest=pending;
            try{
                var raster=await owner.worker.Request<Raster>(new WorkerRequest("image-assembly-preview",photos[selected],0,null,null,null,700,null,null,null,null,null,null,null,null,null,false,null,null,null,null,null,null,null,null,null,false,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,false,null,null,null,null,null,null,null,null,null,true,null,null,null,null,null,null,null,null,null,null,null,null,false),pending.Token,null,null,null);
                // The bitmap is shown, and errors are reported, only if no newer selection has
                // cancelled this request.
                if(!pending.IsCancellationRequested)photoPreview.Source=Bitmap(raster);
            } catch(Exception error){ if(!pending.IsCancellationRequested)note.Text=ProcessingErrors.Describe(error);}
            finally{ if(previewRequest==pending)previewRequest=null; }
        }
        internal void StopScan()=>scanning?.Cancel();
        internal void AddPhoto(string saved)=>photos.Add(saved);
    }
}
