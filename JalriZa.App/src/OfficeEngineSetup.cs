/*
 * Runs the one-time preparation of the local document layout engine and displays a rendered PDF
 * page on which regions can be selected. The setup window runs `OfficeEngineSetup.Prepare` on a
 * worker thread and throttles its progress reports before queueing them onto the UI thread. The
 * window's cancellation source marks the run that is in progress, and its `closed` flag keeps late
 * work from touching the window. `PdfContentCanvas` stacks a transparent overlay over the page
 * image, draws outlines for text and image objects, and turns drags or clicks into boxes whose
 * coordinates are fractions of the page.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using JalriZa.Core;
namespace JalriZa.App;
internal static class InstallerHandoff
{
    /// <summary>
    /// The object returned by `verify` is disposed only after `launch` and `close` have both run.
    /// If `verify` throws, neither of them runs.
    /// </summary>
    public static async Task Run(Func<Task<IDisposable>> verify, Action launch, Action close)
    {
        using var installer = await verify();
        launch();
        close();
    }
}
public sealed class OfficeEngineSetupWindow : Window
{
    private readonly TextBlock message = new() { Text = "準備一次後，Word、ODT、Excel 與 PowerPoint 可在本機顯示完整頁面。", TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock amount = new() { TextWrapping = TextWrapping.Wrap };
    private readonly ProgressBar progress = new() { Minimum = 0, Maximum = 100, Visibility = Visibility.Collapsed };
    private readonly Button start = new() { Content = "下載並準備" };
    private readonly Button cancel = new() { Content = "取消準備", Visibility = Visibility.Collapsed };
    private readonly OfficeEngineSetup setup;
    private readonly Func<Task> ready;
    /// <summary>
    /// Non-null only while a run is in progress. It also identifies that run, so progress updates
    /// queued by an earlier run can be told apart and dropped.
    /// </summary>
    private CancellationTokenSource? cancellation;
    /// <summary>
    /// Set once the window closes, so that later progress updates and continuations leave the
    /// controls alone.
    /// </summary>
    private bool closed;
    public OfficeEngineSetupWindow(Window owner, LocalStore store, Func<Task> ready)
    {
        this.ready = ready; setup = new(Path.Combine(store.Root, "OfficeEngine"), null, null);
        Title = "JalriZa · 完整文件預覽"; WindowLayout.Size(this, owner, 560, 420);
        var layout = new StackPanel { Padding = new(26), Spacing = 16 };
        layout.Children.Add(new TextBlock { Text = "完整文件預覽", FontSize = 26 }); layout.Children.Add(message);
        layout.Children.Add(new TextBlock { Text = "首次約下載 361～375 MB，需要 3 GB 可用空間。下載的是 LibreOffice 排版引擎；文件內容留在本機。未完成準備也能辨識及匯出。", TextWrapping = TextWrapping.Wrap });
        layout.Children.Add(progress); layout.Children.Add(amount);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 }; buttons.Children.Add(start); buttons.Children.Add(cancel); layout.Children.Add(buttons);
        Content = WindowLayout.Scroll(layout);
        // The start button checks for an installed engine again on every click. Once the engine
        // exists, the button closes the window instead of preparing again.
        if (setup.InstalledExecutable() is not null) { message.Text = "Office 排版引擎已就緒。"; start.Content = "完成"; }
        start.Click += async (_, _) => { if (setup.InstalledExecutable() is not null) Close(); else await Prepare(); };
        cancel.Click += (_, _) => { message.Text = "正在取消；未完成的引擎不會啟用。"; cancellation?.Cancel(); };
        Closed += (_, _) => { closed = true; cancellation?.Cancel(); };
    }
    private async Task Prepare()
    {
        // Ignores clicks that arrive while a run is already in progress.
        if (cancellation is not null) return;
        // The source is also held in a local, so `finally` disposes the source this run created
        // even after the field has been reset.
        var source = new CancellationTokenSource(); cancellation = source; start.IsEnabled = false; cancel.Visibility = progress.Visibility = Visibility.Visible;
        // Both values are read and written only inside the progress callback on the worker thread
        // and are used for throttling.
        string last = ""; long lastTick = 0;
        try
        {
            await Task.Run(() => setup.Prepare((stage, done, total) =>
            {
                var now = Environment.TickCount64;
                // Drops a report when it repeats the last stage within 150 ms, unless it marks
                // completion (`done == total`). For example, a report 100 ms after the last one
                // with the same stage and `done` below `total` is skipped, while a new stage
                // always goes through.
                if (stage == last && now - lastTick < 150 && done != total) return;
                last = stage; lastTick = now;
                DispatcherQueue.TryEnqueue(() =>
                {
                    // A queued update can run after the window closes or after `finally` has
                    // cleared or replaced `cancellation`. Comparing against `source` discards such
                    // stale updates.
                    if (closed || cancellation != source) return;
                    // A total of 0 switches the bar to indeterminate. With `done` 180,500,000 and
                    // `total` 361,000,000, the bar shows 50 and the text reads "180.5 / 361.0 MB".
                    message.Text = stage; progress.IsIndeterminate = total == 0;
                    if (total > 0) progress.Value = 100.0 * done / total;
                    amount.Text = total > 1 ? $"{done / 1_000_000.0:F1} / {total / 1_000_000.0:F1} MB" : "";
                });
            }, source.Token), source.Token);
            // Any exception thrown by `ready` falls into the general catch below, so the window
            // shows the retry message.
            if (!closed) { message.Text = "已可顯示完整頁面。"; start.Content = "完成"; await ready(); }
        }
        catch (OperationCanceledException) { if (!closed) message.Text = "已取消；文件與工作進度保留。"; }
        catch (Exception ex) { if (!closed) { message.Text = "準備未完成，可重試；仍可使用內容閱讀及匯出。\n" + ex.Message; start.Content = "重試"; } }
        finally { cancellation = null; source.Dispose(); if (!closed) { start.IsEnabled = true; cancel.Visibility = progress.Visibility = Visibility.Collapsed; } }
    }
}
internal sealed class PdfContentCanvas : Grid
{
    private readonly Image image = new() { Stretch = Microsoft.UI.Xaml.Media.Stretch.Fill };
    /// <summary>
    /// The transparent brush makes the empty overlay hit-testable, so it receives the pointer
    /// events that drive selection.
    /// </summary>
    private readonly Canvas overlay = new() { Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent) };
    private readonly Grid paper = new() { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top };
    private readonly ScrollViewer scroll;
    private Raster? raster; private Windows.Foundation.Point? origin; private Microsoft.UI.Xaml.Shapes.Rectangle? gesture; private double zoom = 1;
    /// <summary>
    /// `text` holds the text object ids to highlight, `picture` the image object id, and `pending`
    /// the box drawn in orange.
    /// </summary>
    private PdfContentInspection? inventory; private int[] text = Array.Empty<int>(); private int? picture; private Box? pending;
    /// <summary>
    /// Receives the selected box as page fractions, plus `true` when the gesture was a click rather
    /// than a drag.
    /// </summary>
    public Action<Box, bool>? Selected;
    public PdfContentCanvas()
    {
        paper.Children.Add(image); paper.Children.Add(overlay);
        scroll = new() { Content = paper, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Children.Add(scroll);
        SizeChanged += (_, _) => Size();
        overlay.PointerPressed += (_, e) =>
        {
            var point = e.GetCurrentPoint(overlay);
            if (raster is null || !point.Properties.IsLeftButtonPressed) return;
            // Capturing the pointer keeps moves and the release reported to the overlay even
            // outside its bounds.
            origin = point.Position; overlay.CapturePointer(e.Pointer); e.Handled = true;
        };
        overlay.PointerMoved += (_, e) =>
        {
            if (origin is null) return; var current = Region(e.GetCurrentPoint(overlay).Position);
            if (gesture is not null) overlay.Children.Remove(gesture);
            gesture = Outline(current, Microsoft.UI.Colors.Teal, 2); overlay.Children.Add(gesture); e.Handled = true;
        };
        overlay.PointerReleased += (_, e) =>
        {
            if (origin is not { } start) return; var position = e.GetCurrentPoint(overlay).Position;
            // A release within 4 px of the press on both axes counts as a click.
            var box = Region(position); var click = Math.Abs(position.X - start.X) < 4 && Math.Abs(position.Y - start.Y) < 4;
            Cancel(); overlay.ReleasePointerCapture(e.Pointer);
            // A click becomes a zero-size box at the pointer. On a 600×400 page, a click at
            // (300,150) gives (0.5, 0.375, 0, 0).
            if (click) box = new(Math.Clamp(position.X / paper.Width, 0, 1), Math.Clamp(position.Y / paper.Height, 0, 1), 0, 0);
            Selected?.Invoke(box, click); e.Handled = true;
        };
        overlay.PointerCaptureLost += (_, _) => Cancel();
        overlay.PointerCanceled += (_, _) => Cancel();
    }
    public void Show(Raster pixels, Microsoft.UI.Xaml.Media.ImageSource bitmap, PdfContentInspection objects)
    {
        // Loading a new page clears the previous selection and any drag gesture that was in
        // progress.
        Cancel(); raster = pixels; inventory = objects; text = Array.Empty<int>(); picture = null; pending = null;
        image.Source = bitmap; paper.Visibility = pixels is null ? Visibility.Collapsed : Visibility.Visible; Size();
    }
    public void Selection(int[] texts, int? imageObject, Box box) { text = texts; picture = imageObject; pending = box; Draw(); }
    /// <summary>
    /// Zoom stays between 0.5 and 4. For example, zoom 3 multiplied by a factor of 1.5 becomes 4.
    /// </summary>
    public void Zoom(double factor) { Cancel(); zoom = Math.Clamp(zoom * factor, .5, 4); Size(); }
    public void Fit() { Cancel(); zoom = 1; Size(); }
    public void Cancel() { origin = null; if (gesture is not null) overlay.Children.Remove(gesture); gesture = null; }
    private void Size()
    {
        if (raster is null) return;
        Cancel();
        // The page fits the control width minus 28 px, using at least 80 px, then scales by zoom.
        // A raster 1000 px wide in a 628 px wide control at zoom 2 gives a scale of 1.2 and a page
        // 1200 px wide.
        var scale = Math.Max(80, ActualWidth - 28) / raster.Width * zoom;
        paper.Width = raster.Width * scale; paper.Height = raster.Height * scale; Draw();
    }
    private Box Region(Windows.Foundation.Point p)
    {
        // Callers must have set `origin`, which the press handler does. The point is clamped to
        // the page before the box is normalized.
        var start = origin!.Value;
        var x = Math.Clamp(p.X, 0, paper.Width); var y = Math.Clamp(p.Y, 0, paper.Height);
        return new(Math.Min(start.X, x) / paper.Width, Math.Min(start.Y, y) / paper.Height,
            Math.Abs(x - start.X) / paper.Width, Math.Abs(y - start.Y) / paper.Height);
    }
    private Microsoft.UI.Xaml.Shapes.Rectangle Outline(Box b, Windows.UI.Color color, double width)
    {
        var r = new Microsoft.UI.Xaml.Shapes.Rectangle
        {
            Width = Math.Max(0, b.Width * paper.Width), Height = Math.Max(0, b.Height * paper.Height),
            Stroke = new Microsoft.UI.Xaml.Media.SolidColorBrush(color), StrokeThickness = width, IsHitTestVisible = false
        };
        Canvas.SetLeft(r, b.X * paper.Width); Canvas.SetTop(r, b.Y * paper.Height); return r;
    }
    private void Draw()
    {
        // Clearing the overlay also removes the drag rectangle, so the field is reset to match.
        overlay.Children.Clear(); gesture = null;
        if (raster is null || inventory is null) return;
        // Text is outlined only when its bounds are valid and it has no reported issue. Selected
        // objects are drawn teal and thicker.
        foreach (var item in inventory.Text.Locations.Where(t => t.Bounds is { Valid: true } && t.Issue is null))
            overlay.Children.Add(Outline(item.Bounds!, text.Contains(item.Object) ? Microsoft.UI.Colors.Teal : Microsoft.UI.Colors.LightGray, text.Contains(item.Object) ? 3 : 1));
        foreach (var item in inventory.Images.Images.Where(t => t.Bounds.Valid))
            overlay.Children.Add(Outline(item.Bounds, picture == item.Object ? Microsoft.UI.Colors.Teal : Microsoft.UI.Colors.SlateGray, picture == item.Object ? 3 : 1));
        // The pending box is drawn last so it sits above the object outlines.
        if (pending is not null) overlay.Children.Add(Outline(pending, Microsoft.UI.Colors.DarkOrange, 3));
    }
}
