/*
 * A WinUI grid that lays out every page of a PDF markup document on one tall canvas inside a
 * zoomable ScrollViewer, and keeps renders only for the pages in view. Scrolling and resizing call
 * UpdateVisible, which evicts off-screen slots, creates slots for new visible pages and starts
 * their loads under an eight-way semaphore. Each finished load calls Paint, which redraws the
 * selection, highlight and gesture overlays of every loaded slot. In text mode a drag builds a
 * PdfMarkupRange across pages, with a timer scrolling near the edges. Other modes send pointer
 * events to review gestures that place, move or resize items. Presses do nothing until
 * SetEditingEnabled(true).
 */
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using JalriZa.Core;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.System;
using DispatcherQueueTimer = Microsoft.UI.Dispatching.DispatcherQueueTimer;

namespace JalriZa.App;

/// <summary>Continuous native rendering and selection spanning pages. No WebView; no editor state.</summary>
internal sealed class PdfMarkupReader:Grid,IDisposable
{
 /// <summary>
 /// Per-page visuals plus a token for that page's read. Page stays null until a load succeeds.
 /// Finished is set in Load's finally block so Load and Evict agree on who disposes Cancel:
 /// whichever runs last disposes it.
 /// </summary>
 sealed class PageSlot(Grid view,Image image,Canvas overlay,TextBlock label,CancellationTokenSource cancel){public Grid View=view;public Image Image=image;public Canvas Overlay=overlay;public TextBlock Label=label;public CancellationTokenSource Cancel=cancel;public PdfMarkupPage? Page;public bool Finished;}
 /// <summary>
 /// workers caps concurrent page reads at eight. slots is keyed by zero-based page index.
 /// ClearSelection bumps selectionEpoch so an awaiting Released can tell that its selection was
 /// discarded. current is the page reported through CurrentChanged.
 /// </summary>
 readonly PdfMarkupDocument document;readonly Func<int,int,CancellationToken,Task<PdfMarkupPage>> read;readonly Func<Raster,ImageSource> bitmap;readonly CancellationTokenSource lifetime=new();readonly SemaphoreSlim workers=new(8,8);readonly Dictionary<int,PageSlot> slots=new();readonly Canvas canvas=new();readonly ScrollViewer scroll;readonly DispatcherQueueTimer timer;PdfMarkupReadingLayout layout;PdfMarkupRange? selection;PdfMarkupItem[] highlighted=Array.Empty<PdfMarkupItem>();Point pointer;bool dragging,disposed,enabled,finishing;int selectionEpoch,current;
 public event Action? SelectionChanged;public event Action<int>? CurrentChanged;public event Action<PdfMarkupPage>? PageLoaded;public event Action<string>? Message;
 /// <summary>
 /// At most one of reviewGesture (a new shape being drawn) or transformGesture (moving or resizing
 /// an existing item) is active. reviewPointer holds the id of the pointer that owns the capture.
 /// reviewItems are the items hit-tested in select mode.
 /// </summary>
 PdfReviewGesture? reviewGesture;TransformGesture? transformGesture;PdfMarkupItem? transformPreview;bool transformMoved;uint? reviewPointer;PdfMarkupItem[] reviewItems=[];
 /// <summary>
 /// Pages are read through read at a given edge and shown through bitmap; the token, like Dispose,
 /// stops the reads still pending. The layout starts at a nominal width until the first resize.
 /// </summary>
 public PdfMarkupReader(PdfMarkupDocument document,Func<int,int,CancellationToken,Task<PdfMarkupPage>> read,Func<Raster,ImageSource> bitmap,CancellationToken token)
 {
  // The transparent background, unlike a null one, makes the gaps between pages hit-testable, so
  // presses and moves there still reach the canvas.
  this.document=document;this.read=read;this.bitmap=bitmap;layout=new(document.Sizes,800);canvas.Width=layout.Width;canvas.Height=layout.Height;canvas.Background=new SolidColorBrush(Colors.Transparent);
  scroll=new ScrollViewer{Content=canvas,ZoomMode=ZoomMode.Enabled,MinZoomFactor=.5f,MaxZoomFactor=4,HorizontalScrollBarVisibility=ScrollBarVisibility.Auto,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,IsTabStop=true};Children.Add(scroll);
  // The 50 ms tick drives Repeat, which auto-scrolls while a text drag is near an edge.
  timer=DispatcherQueue.CreateTimer();timer.Interval=TimeSpan.FromMilliseconds(50);timer.Tick+=Repeat;
  SizeChanged+=Resized;scroll.ViewChanged+=View;scroll.KeyDown+=KeyDown;canvas.PointerPressed+=Pressed;canvas.PointerMoved+=Moved;canvas.PointerReleased+=Released;canvas.PointerCaptureLost+=Lost;canvas.PointerCanceled+=Cancelled;
  // The disposed check matters because Dispose disposes lifetime, and Cancel on a disposed source
  // throws.
  token.Register(()=>{if(!disposed)lifetime.Cancel();});
 }
 public PdfMarkupRange? Selection=>selection;public bool Selecting=>dragging||finishing;
 /// <summary>
 /// True when any loaded slot inside the selection's ordered page span holds an estimated glyph
 /// anywhere on that page, not only among the selected glyphs.
 /// </summary>
 public bool VisibleSelectionEstimated=>selection is not null&&slots.Any(pair=>{var(first,last)=selection.Ordered;return pair.Key>=first.Page&&pair.Key<=last.Page&&pair.Value.Page?.Glyphs.Any(g=>g.Estimated)==true;});
 public int CurrentPage=>current;public PdfMarkupPage? CachedPage(int page)=>slots.GetValueOrDefault(page)?.Page;
 /// <summary>
 /// Disabling stops a drag and releases capture but keeps the current selection.
 /// </summary>
 public void SetEditingEnabled(bool value){enabled=value;if(!value){CancelReviewGesture();dragging=false;timer.Stop();canvas.ReleasePointerCaptures();}}
 /// <summary>
 /// Raises SelectionChanged even when nothing was selected. The epoch bump makes a pending Released
 /// drop its result.
 /// </summary>
 public void ClearSelection(){CancelReviewGesture();selectionEpoch++;dragging=finishing=false;timer.Stop();selection=null;canvas.ReleasePointerCaptures();Paint();SelectionChanged?.Invoke();}
 public void Highlight(PdfMarkupItem[] items){highlighted=items;Paint();}
 /// <summary>
 /// Evicting every slot and then refilling the view forces all visible pages to be read again.
 /// </summary>
 public void Invalidate(){ClearSelection();foreach(var p in slots.Keys.ToArray())Evict(p);UpdateVisible();}
 /// <summary>
 /// ChangeView offsets are in zoomed pixels, so the canvas Y is multiplied by the zoom. For
 /// example, page Y 2000 at zoom 2 gives (2000-12)*2 = 3976. Current page and slots update at once
 /// instead of waiting for ViewChanged.
 /// </summary>
 public void Jump(int page,bool resetZoom=true){if(disposed)return;ClearSelection();page=Math.Clamp(page,0,document.Sizes.Length-1);var zoom=resetZoom?1f:scroll.ZoomFactor;scroll.ChangeView(resetZoom?0:null,Math.Max(0,layout.Frames[page].Y-12)*zoom,resetZoom?1:null,true);SetCurrent(page);UpdateVisible();}
 /// <summary>
 /// Zoom clamps to the same 0.5–4 range as the ScrollViewer. Fit resets zoom to 1 and puts the
 /// current page top 12 units below the viewport edge.
 /// </summary>
 public void Zoom(double multiplier=1)=>scroll.ChangeView(null,null,(float)Math.Clamp(scroll.ZoomFactor*multiplier,.5,4));public void Fit()=>scroll.ChangeView(0,Math.Max(0,layout.Frames[current].Y-12),1,true);
 void ResizePages()
 {
  // The reading position is kept as a fraction of the current page. With offset 1500, zoom 1, page
  // Y 1200 and height 1000, ratio is .3, and after relayout the view scrolls to the new Y plus .3
  // times the new height. Widths below 64 are ignored.
  if(disposed||ActualWidth<64)return;CancelReviewGesture();var old=layout.Frames[current];var ratio=(scroll.VerticalOffset/scroll.ZoomFactor-old.Y)/Math.Max(1,old.Height);layout=new(document.Sizes,Math.Max(64,ActualWidth-20));canvas.Width=layout.Width;canvas.Height=layout.Height;
  foreach(var(p,slot) in slots)Position(p,slot);scroll.ChangeView(null,(layout.Frames[current].Y+ratio*layout.Frames[current].Height)*scroll.ZoomFactor,null,true);UpdateVisible();
 }
 /// <summary>
 /// Frames are in unzoomed canvas units; the ScrollViewer applies the zoom.
 /// </summary>
 void Position(int p,PageSlot slot){var f=layout.Frames[p];slot.View.Width=f.Width;slot.View.Height=f.Height;Canvas.SetLeft(slot.View,f.X);Canvas.SetTop(slot.View,f.Y);}
 void SetCurrent(int page){if(current!=page){current=page;CurrentChanged?.Invoke(page);}}
 void UpdateVisible()
 {
  // Everything is converted to unzoomed canvas units by dividing by the zoom. The current page is
  // the one under a probe 35% down the viewport, capped at 180 units. A height of 400 probes at
  // top+140; a height of 800 probes at top+180.
  if(disposed||scroll.ActualHeight<=0)return;var top=scroll.VerticalOffset/scroll.ZoomFactor;var height=scroll.ActualHeight/scroll.ZoomFactor;SetCurrent(layout.PageAt(top+Math.Min(height*.35,180)));var visible=layout.Visible(top,height).ToHashSet();
  // Evicting first cancels off-screen reads so they release their semaphore places.
  foreach(var p in slots.Keys.Where(p=>!visible.Contains(p)).ToArray())Evict(p);
  // Pages nearest the current page get their slots and start loading first.
  foreach(var p in visible.OrderBy(p=>Math.Abs(p-current)))
  {
   if(slots.ContainsKey(p))continue;var img=new Image{Stretch=Stretch.Fill};var ov=new Canvas{IsHitTestVisible=false};var label=new TextBlock{Text=$"第 {p+1} 頁 · 載入中…",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(12)};
   // The overlay sits above the image and label and is not hit-testable, so pointer events fall
   // through to the canvas. The linked token lets Dispose stop the read too. Load handles its own
   // errors, so the task is discarded.
   var view=new Grid{Background=new SolidColorBrush(Colors.White)};view.Children.Add(img);view.Children.Add(label);view.Children.Add(ov);var slot=new PageSlot(view,img,ov,label,CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token));slots[p]=slot;Position(p,slot);canvas.Children.Add(view);_=Load(p,slot);
  }Paint();
 }
 /// <summary>
 /// Cancel is disposed here only if Load has already finished; otherwise Load's finally block
 /// disposes it.
 /// </summary>
 void Evict(int p){if(reviewGesture?.Page==p)CancelReviewGesture();var slot=slots[p];slots.Remove(p);slot.Cancel.Cancel();slot.Image.Source=null;slot.Page=null;canvas.Children.Remove(slot.View);if(slot.Finished)slot.Cancel.Dispose();}
 async Task Load(int p,PageSlot slot)
 {
  // Reads at an edge of 1800. After the await, the result is dropped if the reader was disposed,
  // the slot was cancelled, or the page was evicted and given a new slot. A Check mismatch falls
  // into the error branch and shows on the label. A hint goes out only for the current page, and
  // an ongoing drag re-aims its end because this page's glyphs are now known.
  var entered=false;try{await workers.WaitAsync(slot.Cancel.Token);entered=true;var page=await read(p,1800,slot.Cancel.Token);if(disposed||slot.Cancel.IsCancellationRequested||!slots.TryGetValue(p,out var current)||!ReferenceEquals(current,slot))return;Check(page,p);slot.Page=page;slot.Image.Source=bitmap(page.Raster);slot.Label.Visibility=Visibility.Collapsed;Paint();PageLoaded?.Invoke(page);if(p==this.current)Message?.Invoke(page.Warnings.Length>0?string.Join("\n",page.Warnings):Mode=="text"?"可跨頁拖選文字；靠近上下邊緣會自動捲動。批註不會遮蔽個資。":"頁面已載入；可使用目前批註工具，Esc取消未完成筆畫。");if(dragging)UpdateEnd();}catch(OperationCanceledException){}catch(Exception error){if(!disposed&&slots.TryGetValue(p,out var current)&&ReferenceEquals(current,slot)){slot.Label.Text=$"第 {p+1} 頁：{ProcessingErrors.Describe(error)}";Message?.Invoke(slot.Label.Text);}}
  finally{slot.Finished=true;if(entered)workers.Release();if(!ReferenceEquals(slots.GetValueOrDefault(p),slot))slot.Cancel.Dispose();}
 }
 /// <summary>
 /// The render must match the requested index, the document's page count and its fingerprint, or it
 /// is rejected as coming from another source.
 /// </summary>
 void Check(PdfMarkupPage page,int p){if(page.Page!=p||page.Pages!=document.Sizes.Length||page.Fingerprint!=document.Fingerprint)throw new IOException("文件預覽與來源不符，請重新開啟。");}
 (int page,double x,double y) PointerPage(){var point=scroll.TransformToVisual(canvas).TransformPoint(new(pointer.X,Math.Clamp(pointer.Y,0,scroll.ActualHeight)));var page=layout.PageAt(point.Y);var f=layout.Frames[page];return(page,(point.X-f.X)/f.Width,(point.Y-f.Y)/f.Height);}
 /// <summary>
 /// Sorts every glyph by distance and returns the closest glyph's Order, or null when the page has
 /// no glyphs.
 /// </summary>
 static int? Nearest(PdfMarkupPage page,double x,double y)=>page.Glyphs.OrderBy(g=>PdfMarkupSelection.DistanceSquared(g,x,y)).Select(g=>(int?)g.Order).FirstOrDefault();
 /// <summary>
 /// Only the end moves; the anchor stays. An unchanged end skips the repaint and the event.
 /// </summary>
 void SetEnd(PdfMarkupPage page,double x,double y){if(selection is null)return;var order=Nearest(page,x,y);if(order is null)return;var end=new PdfMarkupPosition(page.Page,order.Value);if(selection.End==end)return;selection=selection with{End=end};Paint();SelectionChanged?.Invoke();}
 /// <summary>
 /// If the page under the pointer is not loaded, the end stays where it was.
 /// </summary>
 void UpdateEnd(){if(selection is null)return;var(p,x,y)=PointerPage();var page=CachedPage(p);if(page is not null)SetEnd(page,x,y);}
 void Pressed(object sender,PointerRoutedEventArgs e)
 {
  // Any mode other than text goes to the review gesture path.
  if(!enabled||disposed||!e.GetCurrentPoint(canvas).Properties.IsLeftButtonPressed)return;if(Mode!="text"){ReviewPressed(e);return;}
  pointer=e.GetCurrentPoint(scroll).Position;var(p,x,y)=PointerPage();var page=CachedPage(p);if(page is null)return;
  // The tolerance is 6 screen pixels as a fraction of the page's shorter side, capped at .05. For
  // a 780×1000 frame, zoom 1 gives about .0077 and zoom .5 about .0154. A press between glyphs
  // starts nothing.
  var frame=layout.Frames[p];var tolerance=Math.Min(.05,6/(Math.Min(frame.Width,frame.Height)*scroll.ZoomFactor));var order=PdfMarkupSelection.Hit(page.Glyphs,x,y,tolerance);if(order is null)return;
  // The old selection is cleared before capture, so a failed capture leaves no selection. A new
  // selection starts collapsed on the hit glyph.
  ClearSelection();highlighted=Array.Empty<PdfMarkupItem>();if(!canvas.CapturePointer(e.Pointer))return;var position=new PdfMarkupPosition(p,order.Value);selection=new(position,position);dragging=true;timer.Start();Paint();SelectionChanged?.Invoke();e.Handled=true;
 }
 void Moved(object sender,PointerRoutedEventArgs e){if(Mode!="text"){ReviewMoved(e);return;}if(!dragging)return;pointer=e.GetCurrentPoint(scroll).Position;UpdateEnd();e.Handled=true;}
 async void Released(object sender,PointerRoutedEventArgs e)
 {
  // finishing keeps Selecting true while the end page may still need a read.
  if(Mode!="text"){ReviewReleased(e);return;}if(!dragging)return;pointer=e.GetCurrentPoint(scroll).Position;var(p,x,y)=PointerPage();dragging=false;timer.Stop();canvas.ReleasePointerCaptures();e.Handled=true;var epoch=selectionEpoch;finishing=true;SelectionChanged?.Invoke();
  // An uncached end page is read at a small edge of 100, just for its glyphs. The epoch check
  // drops the result if a clear or a new drag happened during the await.
  try{var end=CachedPage(p)?? await read(p,100,lifetime.Token);Check(end,p);if(disposed||epoch!=selectionEpoch)return;SetEnd(end,x,y);}catch(OperationCanceledException){}catch(Exception error){if(!disposed&&epoch==selectionEpoch){ClearSelection();Message?.Invoke(ProcessingErrors.Describe(error));}}
  finally{if(!disposed&&epoch==selectionEpoch){finishing=false;SelectionChanged?.Invoke();}}
 }
 /// <summary>
 /// Rebuilds every overlay from scratch on each call.
 /// </summary>
 void Paint()
 {
  foreach(var(p,slot) in slots)
  {
   // Collapsing the label hides a warning left from an earlier paint; it is shown again below if
   // it still applies.
   slot.Overlay.Children.Clear();if(slot.Page is null)continue;slot.Label.Visibility=Visibility.Collapsed;var regions=new List<double[]>();
   try
   {
    if(selection is not null)foreach(var line in selection.Lines(slot.Page))
    {
     // Indices 0, 2, 6, 4 reorder the quad's corners into a ring and map them through the page
     // Transform. Bounds are used as is, already in the same normalized space.
     if(line.Quad is double[] q)regions.Add(new[]{0,2,6,4}.SelectMany(i=>{var v=PdfMarkupSelection.Map(slot.Page.Transform,q[i],q[i+1]);return new[]{v.X,v.Y};}).ToArray());
     else regions.Add([line.Bounds.X,line.Bounds.Y,line.Bounds.X+line.Bounds.Width,line.Bounds.Y,line.Bounds.X+line.Bounds.Width,line.Bounds.Y+line.Bounds.Height,line.Bounds.X,line.Bounds.Y+line.Bounds.Height]);
    }
    else foreach(var item in highlighted.Where(i=>i.Page==p)){var q=item.Points;var v=new[]{0,2,6,4}.Select(i=>PdfMarkupSelection.Map(slot.Page.Transform,q[i],q[i+1])).ToArray();regions.Add(v.SelectMany(v=>new[]{v.X,v.Y}).ToArray());}
   }catch(InvalidDataException){slot.Label.Text="選取含無法精確批註的文字，請縮小範圍。";slot.Label.Visibility=Visibility.Visible;}
   PaintReviewGesture(p,slot);
   // Normalized regions are scaled to frame pixels. Dividing the thickness by the zoom keeps the
   // outline near 1.5 screen pixels.
   foreach(var region in regions){var f=layout.Frames[p];var points=new PointCollection();for(var i=0;i<8;i+=2)points.Add(new(region[i]*f.Width,region[i+1]*f.Height));var shape=new Polygon{Points=points,Stroke=new SolidColorBrush(Colors.DodgerBlue),StrokeThickness=1.5/scroll.ZoomFactor,Fill=new SolidColorBrush(Windows.UI.Color.FromArgb(45,30,144,255)),IsHitTestVisible=false};slot.Overlay.Children.Add(shape);}
  }
 }
 public void Dispose()
 {
  // disposed is set before lifetime is cancelled so the token callback and the loads see it. Slots
  // are evicted after the cancel, and lifetime is disposed last.
  if(disposed)return;CancelReviewGesture();disposed=true;timer.Stop();lifetime.Cancel();canvas.ReleasePointerCaptures();foreach(var p in slots.Keys.ToArray())Evict(p);lifetime.Dispose();
 }

 public event Action<PdfMarkupItem>? Transformed;
 public string Mode { get; private set; } = "text";
 /// <summary>
 /// Called with the page, the start point in page units and the page bounds; returning null ignores
 /// the press.
 /// </summary>
 public Func<int, double[], double[], PdfReviewGesture?>? MakeGesture { get; set; }
 public event Action<PdfMarkupItem>? Placed;
 public event Action<string?>? Picked;
 /// <summary>
 /// Item is a bounds-clamped copy of the selected item. X and Y are the press point in page units.
 /// Corner is 0–3 for a resize and null for a move.
 /// </summary>
 sealed record TransformGesture(PdfMarkupItem Item,double X,double Y,int? Corner,double[] Bounds);
 public void SetItems(PdfMarkupItem[] items){reviewItems=items;}
 public void SetMode(string mode)
 {
  // Changing tools drops any text selection and any highlight.
  if(mode==Mode)return;if(mode is not("text" or "select" or "note" or "rectangle" or "ink" or "stamp"))throw new InvalidDataException("不支援的批註工具。");Mode=mode;ClearSelection();highlighted=Array.Empty<PdfMarkupItem>();Paint();
 }
 public void CancelReviewGesture()
 {
  // All gesture state is reset before Cancel runs. When nothing was active it returns without
  // repainting.
  var transform=transformGesture is not null;var gesture=reviewGesture;reviewGesture=null;reviewPointer=null;transformGesture=null;transformPreview=null;transformMoved=false;if(gesture is null&&!transform)return;gesture?.Cancel();canvas.ReleasePointerCaptures();Paint();
 }
 (double x,double y) ReviewPoint(Point canvasPoint,int page,PdfMarkupPage shown){var f=layout.Frames[page];return PdfReviewInteraction.Unmap(shown.Transform,(canvasPoint.X-f.X)/f.Width,(canvasPoint.Y-f.Y)/f.Height);}
 void ReviewPressed(PointerRoutedEventArgs e)
 {
  if(reviewGesture is not null||transformGesture is not null)return;try
  {
   // Presses in the margins around a page frame are ignored. The press is unmapped from frame
   // pixels into page units.
   var point=e.GetCurrentPoint(canvas).Position;var p=layout.PageAt(point.Y);var f=layout.Frames[p];if(point.X<f.X||point.Y<f.Y||point.X>f.X+f.Width||point.Y>f.Y+f.Height)return;var shown=CachedPage(p);if(shown is null)return;var(x,y)=ReviewPoint(point,p,shown);scroll.Focus(FocusState.Pointer);
   if(Mode=="select")
   {
    // 3 screen pixels expressed in page units at the current zoom.
    var tolerance=3/(PdfReviewInteraction.DisplayScale(shown.Transform,f.Width,f.Height)*scroll.ZoomFactor);
    // Corner grips are checked only when exactly one non-note review shape on this page is
    // highlighted. Their radius is 7/3 of the tolerance, about 7 screen pixels.
    var selected=highlighted.Length==1&&highlighted[0].Page==p&&highlighted[0].IsReviewShape?highlighted[0]:null;int? corner=null;if(selected is not null&&selected.Kind is not "note"){var b=selected.Rect;var corners=new[]{(x:b[0],y:b[1]),(x:b[2],y:b[1]),(x:b[2],y:b[3]),(x:b[0],y:b[3]),};for(var i=0;i<4;i++)if(Math.Sqrt(Math.Pow(x-corners[i].x,2)+Math.Pow(y-corners[i].y,2))<=tolerance*7/3){corner=i;break;}}
    // A grabbed corner keeps the selected id; otherwise the press is hit-tested against
    // reviewItems.
    var id=corner is not null?selected!.Id:PdfReviewGesture.Hit(reviewItems,p,x,y,tolerance);var primary=selected?.Id==id&&id is not null;
    // Picked is raised on every press, with null on empty space. A drag starts only on the item
    // already highlighted, so the first press selects and a later press moves or resizes. A zero
    // Move gives the clamped starting copy.
    Picked?.Invoke(id);if(primary&&selected is not null){var bounds=PdfReviewInteraction.Bounds(shown.Transform);var edit=new TransformGesture(PdfReviewTransform.Move(selected,0,0,bounds),x,y,corner,bounds);if(canvas.CapturePointer(e.Pointer)){transformGesture=edit;reviewPointer=e.Pointer.PointerId;transformMoved=false;}}
    Paint();e.Handled=true;return;
   }
   // In drawing modes the factory starts a gesture. If capture fails, the gesture is cancelled at
   // once.
   ClearSelection();highlighted=Array.Empty<PdfMarkupItem>();var gesture=MakeGesture?.Invoke(p,[x,y],PdfReviewInteraction.Bounds(shown.Transform));if(gesture is null)return;if(!canvas.CapturePointer(e.Pointer)){gesture.Cancel();return;}reviewGesture=gesture;reviewPointer=e.Pointer.PointerId;Paint();e.Handled=true;
  }catch(Exception error){CancelReviewGesture();Message?.Invoke(ProcessingErrors.Describe(error));}
 }
 /// <summary>
 /// Only the capturing pointer counts. If its left button is no longer down, the gesture is
 /// cancelled.
 /// </summary>
 void ReviewMoved(PointerRoutedEventArgs e){if((reviewGesture is null&&transformGesture is null)||reviewPointer!=e.Pointer.PointerId)return;if(!e.GetCurrentPoint(canvas).Properties.IsLeftButtonPressed){CancelReviewGesture();return;}try{AppendReview(e);Paint();e.Handled=true;}catch(Exception error){CancelReviewGesture();Message?.Invoke(ProcessingErrors.Describe(error));}}
 void AppendReview(PointerRoutedEventArgs e)
 {
  // A 3-screen-pixel dead zone must be crossed before anything moves. The preview is always
  // rebuilt from the original item and press point, not from the previous preview.
  if(transformGesture is{} edit){var shown=CachedPage(edit.Item.Page);if(shown is null){CancelReviewGesture();return;}var(x,y)=ReviewPoint(e.GetCurrentPoint(canvas).Position,edit.Item.Page,shown);var f=layout.Frames[edit.Item.Page];var scale=PdfReviewInteraction.DisplayScale(shown.Transform,f.Width,f.Height)*scroll.ZoomFactor;if(!transformMoved&&Math.Sqrt(Math.Pow(x-edit.X,2)+Math.Pow(y-edit.Y,2))*scale<3)return;transformMoved=true;transformPreview=edit.Corner is int corner?PdfReviewTransform.Resize(edit.Item,corner,x,y,edit.Bounds):PdfReviewTransform.Move(edit.Item,x-edit.X,y-edit.Y,edit.Bounds);return;}
  // The spacing passed to Append is .4 screen pixels in page units. Its scale is floored at .001
  // so it never divides by zero.
  var gesture=reviewGesture;if(gesture is null)return;var page=CachedPage(gesture.Page);if(page is null){CancelReviewGesture();return;}var(px,py)=ReviewPoint(e.GetCurrentPoint(canvas).Position,gesture.Page,page);var frame=layout.Frames[gesture.Page];var displayScale=PdfReviewInteraction.DisplayScale(page.Transform,frame.Width,frame.Height)*scroll.ZoomFactor;gesture.Append(px,py,.4/Math.Max(.001,displayScale));
 }
 /// <summary>
 /// The final point is appended first. Transformed fires only if the item moved, its entry in
 /// reviewItems still encodes the same as the starting copy, and the preview differs from that
 /// copy. A finished drawing gesture raises Placed with its completed item.
 /// </summary>
 void ReviewReleased(PointerRoutedEventArgs e){if((reviewGesture is null&&transformGesture is null)||reviewPointer!=e.Pointer.PointerId)return;try{AppendReview(e);var edit=transformGesture;if(edit is not null){var preview=transformPreview;var moved=transformMoved;transformGesture=null;transformPreview=null;transformMoved=false;reviewPointer=null;canvas.ReleasePointerCaptures();Paint();e.Handled=true;var source=reviewItems.FirstOrDefault(i=>i.Id==edit.Item.Id);if(moved&&preview is not null&&source is not null&&Json.Encode(source)==Json.Encode(edit.Item)&&Json.Encode(preview)!=Json.Encode(edit.Item))Transformed?.Invoke(preview);return;}var gesture=reviewGesture;reviewGesture=null;reviewPointer=null;canvas.ReleasePointerCaptures();Paint();e.Handled=true;var completed=gesture?.Complete();if(completed is not null)Placed?.Invoke(completed);}catch(Exception error){CancelReviewGesture();Paint();Message?.Invoke(ProcessingErrors.Describe(error));}}

 void PaintReviewGesture(int p,PageSlot slot)
 {
  if(slot.Page is null)return;
  var f=layout.Frames[p];var matrix=slot.Page.Transform;var grip=new SolidColorBrush(Colors.DodgerBlue);
  // Always-visible resize grips for the single selected shape.
  if(Mode=="select"&&highlighted.Length==1&&highlighted[0] is{IsReviewShape:true,Kind:not"note"} primary&&primary.Page==p){var b=primary.Rect;foreach(var corner in new[]{Map(b[0],b[1]),Map(b[2],b[1]),Map(b[2],b[3]),Map(b[0],b[3])}){var size=6/scroll.ZoomFactor;var knob=new Microsoft.UI.Xaml.Shapes.Rectangle{Width=size,Height=size,Fill=grip,IsHitTestVisible=false};Canvas.SetLeft(knob,corner.X-size/2);Canvas.SetTop(knob,corner.Y-size/2);slot.Overlay.Children.Add(knob);}}
  // Live preview of an in-flight review-shape sketch or resize.
  var preview=transformGesture?.Item.Page==p?transformPreview:reviewGesture?.Page==p?reviewGesture.Preview:null;
  // With no gesture in flight on this page, only the grips are drawn.
  if(preview is null)return;
  // Each stroke is a flat array of x,y pairs in page units.
  var points=preview.Strokes;
  if(points is not null)
  {
   var displayScale=PdfReviewInteraction.DisplayScale(matrix,f.Width,f.Height);
   // The width is in page units and is converted to frame pixels without dividing by the zoom, so
   // it grows with zoom, unlike the outlines.
   var strokeWidth=preview.Width*displayScale;
   foreach(var stroke in points)
   {
    var point=Map(stroke[0],stroke[1]);
    // A stroke of one point is drawn as a dot of the stroke width.
    if(stroke.Length==2){
     var dot=new Ellipse{Width=strokeWidth,Height=strokeWidth,Fill=grip,IsHitTestVisible=false};
     Canvas.SetLeft(dot,point.X-strokeWidth/2);Canvas.SetTop(dot,point.Y-strokeWidth/2);
     slot.Overlay.Children.Add(dot);
    }else{
     var line=new Microsoft.UI.Xaml.Shapes.Polyline{Points=[],Stroke=grip,StrokeThickness=strokeWidth,StrokeStartLineCap=PenLineCap.Round,StrokeEndLineCap=PenLineCap.Round,StrokeLineJoin=PenLineJoin.Round,IsHitTestVisible=false};
     for(var i=0;i<stroke.Length;i+=2)line.Points.Add(Map(stroke[i],stroke[i+1]));
     slot.Overlay.Children.Add(line);
    }
   }
   return;
  }
  // Non-stroke previews draw their Rect, given as x0, y0, x1, y1, as an outline.
  var box=preview.Rect;
  var polygon=new Microsoft.UI.Xaml.Shapes.Polygon{Points=[Map(box[0],box[1]),Map(box[2],box[1]),Map(box[2],box[3]),Map(box[0],box[3])],Stroke=grip,StrokeThickness=1.5/scroll.ZoomFactor,IsHitTestVisible=false};
  slot.Overlay.Children.Add(polygon);
  // Maps page units through the Transform to normalized coordinates, then to frame pixels.
  Point Map(double x,double y){var p=PdfMarkupSelection.Map(matrix,x,y);return new(p.X*f.Width,p.Y*f.Height);}
 }

 /// <summary>
 /// Any scroll or zoom cancels a review gesture, because its screen-based tolerances and spacing no
 /// longer hold.
 /// </summary>
 void Resized(object a,SizeChangedEventArgs b)=>ResizePages();void View(object a,ScrollViewerViewChangedEventArgs b){CancelReviewGesture();UpdateVisible();if(dragging)UpdateEnd();}
 /// <summary>
 /// pointer is in viewport coordinates. Within 40 px of an edge, each tick scrolls by the depth
 /// into that zone, capped at 32. Pointer Y 10 scrolls -30; Y -20 scrolls -32.
 /// </summary>
 void Repeat(DispatcherQueueTimer a,object? b){if(!dragging||!enabled||disposed)return;var delta=pointer.Y<40?-Math.Min(32,40-pointer.Y):pointer.Y>scroll.ActualHeight-40?Math.Min(32,pointer.Y-scroll.ActualHeight+40):0;if(delta!=0){scroll.ChangeView(null,Math.Clamp(scroll.VerticalOffset+delta,0,scroll.ScrollableHeight),null,true);UpdateEnd();}}
 /// <summary>
 /// Losing capture during a text drag discards the selection. A cancelled pointer clears it too.
 /// Escape cancels only review gestures.
 /// </summary>
 void Lost(object a,PointerRoutedEventArgs e){if(reviewPointer==e.Pointer.PointerId)CancelReviewGesture();if(dragging){dragging=false;timer.Stop();ClearSelection();}}void Cancelled(object a,PointerRoutedEventArgs b)=>ClearSelection();void KeyDown(object a,KeyRoutedEventArgs e){if(e.Key==VirtualKey.Escape&&(reviewGesture is not null||transformGesture is not null)){CancelReviewGesture();e.Handled=true;}}
}
