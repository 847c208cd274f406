/*
 * Two dialogs on the main window: one builds printable signature art and places it on a PDF page,
 * and the other marks chosen text segments of the current job as reviewed or turns on their
 * detected masks. In the signature dialog, the mode picker, name box, ink pad and image picker all
 * feed RefreshArt, which asks the worker to render PNG art. PlaceArt records the dragged box and
 * its page, and Redraw pushes the art, box and page into the preview. The local functions share
 * the captured page, box, png and stroke state, and every worker call uses one cancellation source
 * that is cancelled when the dialog closes. A successful save sets the output path, which is
 * opened only after the dialog has gone.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Shapes;
using JalriZa.Core;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.AccessCache;
using Windows.Graphics;
using System.IO.Compression;
using WinRT.Interop;

namespace JalriZa.App;

public sealed partial class MainWindow : Window
{
    async Task SigMark()
    {
        // A job that already holds a PDF is reused; otherwise the user picks a PDF, and cancelling
        // the picker ends the command.
        var source = info?.Kind=="pdf" ? job?.Source : await Choose(".pdf");
        if(source==null) return;
        // placedPage starts at -1, meaning no box has been placed yet; pageReady stays false until
        // Show has set up the page.
        var state = await worker.Request<SignatureDocument>(new WorkerRequest("pdf-signature-read", source)); int page=0,placedPage=-1; bool pageReady=false;
        // Handed to every worker request so that pending renders and saves are cancelled once the
        // dialog closes.
        using var lifetime=new CancellationTokenSource();
        byte[]? pendingArt=null; int? pendingPage=null;
        byte[] png=null; Box box=null; Microsoft.UI.Xaml.Media.Imaging.BitmapImage picture=null; string imagePath=null, output=null;
        // points counts ink points across all strokes and is reset only by ClearStrokes; pointer
        // holds the id of the one pointer that is drawing, or null.
        var strokes=new List<List<SignaturePoint>>(); Polyline stroke=null; uint? pointer=null; Polyline line=null;int points=0;
        var modes=new Microsoft.UI.Xaml.Controls.ComboBox{Header="簽名方式",ItemsSource=new[]{"鍵入姓名","手寫","匯入圖檔"}, SelectedIndex=0};
        var name=new TextBox{PlaceholderText="輸入簽名姓名",MaxLength=80};
        var choose=new Button{Content="選擇 PNG 或 JPEG…"}; var pad=new Canvas{Height=100,Background=new SolidColorBrush(Colors.White)}; var clearHand=new Button{Content="清除筆跡"}; var hand=new StackPanel{Spacing=4,Children={pad,clearHand}};
        var saveArt=new Button{Content="將簽名圖樣另存 PNG…",IsEnabled=false}; var example=new Microsoft.UI.Xaml.Controls.Image{Height=52,Stretch=Microsoft.UI.Xaml.Media.Stretch.Uniform};
        var sample=new Border{Background=new SolidColorBrush(Colors.White),Child=example,Visibility=Visibility.Collapsed};
        var prev=new Button{Content="上一頁"}; var next=new Button{Content="下一頁"}; var label=Copy("",12); var placement=Copy("",12);
        var returnToMark = new Button { Content = "回到簽名位置", Visibility = Visibility.Collapsed };
        var nav=new QueueActionPanel(); nav.Children.Add(prev); nav.Children.Add(label); nav.Children.Add(next); nav.Children.Add(returnToMark);
        var view=new PdfDesignPage{Height=300,Placing=true};view.AddField=(box)=>PlaceArt(box); returnToMark.Click += (_,_) => { if(view.TryProject(new PageRotation(0, false), 1, false, zoom: null, notify: true)) label.Text = "已跳回目前簽名草稿。"; };var note=Copy("",12);
        var panel=new StackPanel{Spacing=8,Children={Copy("此工具放置可列印的簽名圖樣。憑證簽署與身分驗證需另行辦理。",12),modes,name,hand,choose,sample,saveArt,Copy("在 PDF 上拖出簽名位置，重新框選即可移動或縮放。",12),nav,view,placement,note}};
        var body=WindowLayout.Scroll(panel);
        // Keeps the scrolling body at least 160 high: a root 700 high gives 480, and a root 300
        // high still gives 160.
        body.MaxHeight=Math.Max(160,root.ActualHeight-220);
        var dialog=new ContentDialog{Title="加入簽名圖樣",Content=body,PrimaryButtonText="另存簽名原文",CloseButtonText="取消",IsPrimaryButtonEnabled=false,XamlRoot=root.XamlRoot};
        void Show()
        {
            // Moving to another page drops the art, box, chosen image, output and recorded
            // strokes, so the signature is built again for each page.
            label.Text = $"第 {page+1} / {state.Pages} 頁"; view.RenderPdf(source!); pageReady = false; png=null; box=null; picture=null; imagePath=null; output=null; strokes=new();
            // When the worker reports no page sizes, a single default size is used, and page is
            // clamped into the known pages.
            var pages = state.Sizes is {Count:>0} ? state.Sizes : new[]{new SignaturePage(612,792,2167,2756,true)};page = Math.Clamp(page,0,pages.Count-1);
            pageReady=true;            Redraw();
            var obligation = state.Obligations.FirstOrDefault(o=>o.Page==page);
            // An obligation box arrives as fractions with Y measured from the other edge, so it is
            // flipped and scaled: X 0.1, Y 0.2, W 0.3, H 0.05 on a 612 by 792 page gives 61.2,
            // 594, 183.6, 39.6. A signed or invalid obligation locks the page.
            if(obligation!=null) { box=new Box(obligation.Box.X*pages[page].Width,(1-obligation.Box.Y-obligation.Box.Height)*pages[page].Height,obligation.Box.Width*pages[page].Width,obligation.Box.Height*pages[page].Height); view.Protected=obligation.State is SignatureObligationState.Signed or SignatureObligationState.Invalid; placedPage = view.Protected?page:-1; } else { view.Protected=false; view.EndField(); }
        }
        // The art, its box and the page state decide what the page shows and whether the signed
        // copy can be saved; the box must sit on the page being shown.
        void Redraw()
        {
            example.Source = picture; sample.Visibility = picture == null ? Visibility.Collapsed : Visibility.Visible; saveArt.IsEnabled = png != null;
            view.Signature = picture != null && box != null ? (placedPage, box, picture) : null; view.Draw();
            placement.Text = box == null ? "" : $"簽名位置在第 {placedPage + 1} 頁。";
            returnToMark.Visibility = box != null && page != placedPage ? Visibility.Visible : Visibility.Collapsed;
        }
        // Saving checks the box itself, so the button follows the art alone.
        void UpdateSave() => dialog.IsPrimaryButtonEnabled = pageReady && png != null && !view.Protected;
        // Called by the preview when the user drags out a box; a locked or unready page ignores
        // it.
        void PlaceArt(Box placed)
        {
            if (!pageReady || view.Protected) return;
            // A box that is too small leaves the earlier box and page in place.
            if (!view.FitsField(placed)) { placement.Text = "簽名範圍太小，請重新框選。"; return; }
            box = placed; placedPage = page; Redraw();
        }
        void ShowPreviousPage() { if (page > 0) { page--; Show(); } }
        void ShowNextPage() { if (page + 1 < state.Pages) { page++; Show(); } }
        void ChangeMode()
        {
            name.Visibility = modes.SelectedIndex == 0 ? Visibility.Visible : Visibility.Collapsed;
            hand.Visibility = modes.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
            choose.Visibility = modes.SelectedIndex == 2 ? Visibility.Visible : Visibility.Collapsed;
            _ = RefreshArt();
        }
        void UpdateTypedName() { if (modes.SelectedIndex == 0) _ = RefreshArt(); }
        async void ChooseImage()
        {
            var path = await Choose(new[] { ".png", ".jpeg", ".jpg" });
            if (path == null) return;
            imagePath = path; await RefreshArt();
        }
        // Art is rendered by the worker; a newer request makes an older result stale.
        var artRequest = 0;
        async Task RefreshArt()
        {
            // Taking a new ticket and clearing png at once disables saving until this render
            // finishes.
            var ticket = ++artRequest; png = null; picture = null; Redraw(); UpdateSave();
            var mode = modes.SelectedIndex;
            // When the current mode has no input, the art stays cleared and no request is sent.
            if (mode == 0 && string.IsNullOrWhiteSpace(name.Text) || mode == 1 && strokes.Count == 0 || mode == 2 && imagePath == null) return;
            try
            {
                // Typed names wait 250 ms first: typing A then Ab quickly gives tickets 1 and 2,
                // and ticket 1 returns here because artRequest is already 2.
                if (mode == 0) await Task.Delay(250, lifetime.Token);
                if (ticket != artRequest) return;
                var spec = mode switch { 0 => new SignatureInput("typed", name.Text, null), 1 => new SignatureInput("ink", null, strokes.Select(s => s.ToArray()).ToArray()), _ => new SignatureInput("image", null, null) };
                // Imported images are read from the chosen file; the other modes pass the PDF path
                // and carry their input in Artwork.
                var bytes = await worker.Request<byte[]>(new("signature-art", mode == 2 ? imagePath! : source!, MaxEdge: 1600, Artwork: spec), lifetime.Token);
                var image = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage();
                using (var memory = new MemoryStream(bytes)) await image.SetSourceAsync(memory.AsRandomAccessStream());
                // Decoding is awaited as well, so the ticket is checked again before a stale image
                // can replace a newer one.
                if (ticket != artRequest) return;
                png = bytes; picture = image; note.Text = ""; Redraw(); UpdateSave();
            }
            catch (OperationCanceledException) { }
            catch (Exception error) { if (ticket == artRequest) note.Text = ProcessingErrors.Describe(error); }
        }
        void StartStroke(PointerRoutedEventArgs e)
        {
            // Only one pointer draws at a time, it must report a left-button press, and no stroke
            // starts once 100000 points are recorded.
            if (pointer != null || !e.GetCurrentPoint(pad).Properties.IsLeftButtonPressed || points >= 100000) return;
            // Capturing the pointer keeps move and release events coming when the pen leaves the
            // pad.
            pointer = e.Pointer.PointerId; pad.CapturePointer(e.Pointer);
            strokes.Add(new List<SignaturePoint>());
            stroke = new Polyline { Stroke = new SolidColorBrush(Colors.Black), StrokeThickness = 2, IsHitTestVisible = false };
            pad.Children.Add(stroke);
            // Records the press position as the stroke's first point.
            ExtendStroke(e); e.Handled = true;
        }
        void ExtendStroke(PointerRoutedEventArgs e)
        {
            if (pointer != e.Pointer.PointerId || stroke == null || points >= 100000) return;
            var point = e.GetCurrentPoint(pad).Position;
            // Points are clamped into the pad: with a pad 100 high, a pointer at (-5, 120) is
            // stored as (0, 100).
            float x = (float)Math.Clamp(point.X, 0d, pad.ActualWidth), y = (float)Math.Clamp(point.Y, 0d, pad.ActualHeight);
            strokes[^1].Add(new SignaturePoint(x, y)); stroke.Points.Add(new Windows.Foundation.Point(x, y)); points++;
        }
        void FinishStroke(PointerRoutedEventArgs e)
        {
            if (pointer != e.Pointer.PointerId) return;
            // pointer is cleared before the capture is released, so a capture-lost event raised by
            // the release finds no match in DropStroke and does not refresh a second time.
            pointer = null; stroke = null; pad.ReleasePointerCapture(e.Pointer);
            _ = RefreshArt();
        }
        // A lost capture ends the stroke but keeps the points already recorded and renders them.
        void DropStroke(PointerRoutedEventArgs e) { if (pointer == e.Pointer.PointerId) { pointer = null; stroke = null; _ = RefreshArt(); } }
        // The only place the point counter is reset, which lifts the 100000-point limit again.
        void ClearStrokes() { pointer = null; stroke = null; points = 0; strokes.Clear(); pad.Children.Clear(); _ = RefreshArt(); }
        async void SaveArtAsPng()
        {
            if (png is not { } bytes) return;
            try
            {
                var picker = new FileSavePicker { SuggestedFileName = "簽名圖樣" };
                picker.FileTypeChoices.Add("PNG 圖檔", new List<string> { ".png" });
                // A desktop window must hand its handle to the picker before the picker can be
                // shown.
                InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
                if (await picker.PickSaveFileAsync() is not { } file) return;
                await File.WriteAllBytesAsync(file.Path, bytes);
                note.Text = "簽名圖樣已儲存。";
            }
            catch (Exception error) { note.Text = ProcessingErrors.Describe(error); }
        }
        // The deferral keeps the dialog open while the signed copy is written; a failure keeps it
        // open with the reason.
        async void SaveSigned(ContentDialogButtonClickEventArgs args)
        {
            var wait = args.GetDeferral(); body.IsEnabled = false;
            try
            {
                // Throwing here sends the missing box or art through the same catch, so the reason
                // appears in note and the dialog stays open.
                if (box == null || png == null) throw new InvalidOperationException("請建立簽名並確認位置。");
                // The box goes with placedPage, the page it was drawn on, which may differ from
                // the page on screen.
                output = await worker.Request<string>(new("pdf-signature-save", source!, Signature: new(state.Fingerprint, placedPage, box, png)), lifetime.Token);
            }
            catch (Exception error) { args.Cancel = true; note.Text = ProcessingErrors.Describe(error); }
            finally { body.IsEnabled = true; wait.Complete(); }
        }
        // Runs once the dialog opens, setting which input panel shows and starting the first art
        // render.
        void OnOpened() => ChangeMode();
        prev.Click += (_,_)=>ShowPreviousPage();
        next.Click += (_,_)=>ShowNextPage();
        modes.SelectionChanged += (_,_)=>ChangeMode();
        name.TextChanged += (_,_)=>UpdateTypedName();
        choose.Click += (_,_)=>ChooseImage();
        pad.PointerPressed += (_,e)=>StartStroke(e);
        pad.PointerMoved += (_,e)=>ExtendStroke(e);
        pad.PointerReleased += (_,e)=>FinishStroke(e);
        pad.PointerCaptureLost += (_,e)=>DropStroke(e);
        clearHand.Click += (_,_)=>ClearStrokes();
        saveArt.Click += (_,_)=>SaveArtAsPng();
        dialog.PrimaryButtonClick += (_,e)=>SaveSigned(e);
        // Show runs before the dialog opens so the first page and its obligation are already
        // loaded.
        Show();
        dialog.Opened += (_,_)=>OnOpened();
        // Cancelling in finally stops pending requests however the dialog closes.
        try { await dialog.ShowAsync(); } finally { lifetime.Cancel(); }
        // output is set only by a successful save, so cancelling or a failed save opens nothing.
        if(output!=null) await Open(output,null,null,true,null);
    }
    /// <summary>
    /// Lists every segment of the job with its review state and mask count, then applies the chosen
    /// action to the selected segments.
    /// </summary>
    async Task ReviewSegments()
    {
        if(job==null) return;
        var items=job.Pages.Select(p=>$"區段 {p.Number+1} · {(p.Reviewed?"已確認":"待確認")} · {p.Masks.Count} 處標記").ToArray();
        var list=new ListView{ItemsSource=items,SelectionMode=ListViewSelectionMode.Multiple,MaxHeight=450};
        var action=new ComboBox(); action.Items.Add("標記檢查完成"); action.Items.Add("啟用已偵測的所有遮蔽"); action.SelectedIndex=0;
        var panel=new StackPanel{Spacing=10,Children={new TextBlock{Text="Office 的區段代表段落、儲存格或投影片文字；不等於印刷頁數。請先逐區段核對內容。",TextWrapping=TextWrapping.Wrap},list,action}};
        var dialog=new ContentDialog{XamlRoot=root.XamlRoot,Title="批次檢查文字區段",Content=panel,PrimaryButtonText="套用",CloseButtonText="取消"};
        // Any result other than the primary button leaves the job untouched.
        if(await dialog.ShowAsync()!=ContentDialogResult.Primary) return;
        // Indices are positions in job.Pages, found by matching the selected text back to items;
        // an empty selection yields an empty array.
        var selected=list.SelectedItems.Cast<string>().Select(s=>Array.IndexOf(items,s)).ToArray();
        // Action 0 marks the selection as reviewed; action 1 edits each selected page to turn on
        // its detected masks.
        if(action.SelectedIndex==0) Review.Confirm(workflow,job,selected);
        else workflow.EditPages(job,selected,p=>EnableDetectedMasks(p));
    }
}
