/*
 * Shows a rendered page image scaled to fit the available area and rotated by the page's clockwise
 * degrees. A transparent canvas lies over it, sized to the rotated footprint, and draws enabled
 * masks in red and pending issues in orange as rectangles given in fractions of that canvas. A
 * left-button drag on the canvas builds a normalized box, previews it while moving, and on release
 * hands it to Edit with a flag that is true in mode 2. Show must run before drawing or dragging
 * can do anything, and every Show, Resize or Clear first cancels any drag in progress.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Input;
using JalriZa.Core;
using Windows.System;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Pickers;
using Microsoft.UI.Xaml.Shapes;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using Path = System.IO.Path;

namespace JalriZa.App;

internal sealed class ArrangementCopiedCanvas : Grid
{
    private readonly Microsoft.UI.Xaml.Controls.Image _image = new() { Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, RenderTransformOrigin = new Windows.Foundation.Point(.5, .5) };
    private readonly Microsoft.UI.Xaml.Controls.Canvas _overlay = new() { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent) };
    private JalriZa.Core.Raster? _raster;
    private PdfPageArrangementItem? _item;
    private Windows.Foundation.Point? _start;
    private Microsoft.UI.Xaml.Shapes.Rectangle? _gesture;
    /// <summary>
    /// Copied from Mode when the press starts, so changing Mode mid-drag alters neither the preview
    /// colour nor the flag passed to Edit.
    /// </summary>
    private int _gestureMode;
    private bool _rawPreview;

    public Func<JalriZa.Core.Box, bool, Task>? Edit { get; set; }
    /// <summary>
    /// Only 1 and 2 start a drag; 2 is passed to Edit as true.
    /// </summary>
    public int Mode { get; set; }
    public bool EditingEnabled { get; set; }
    public string? HighlightedIssue { get; set; }
    public bool Ready => _raster is not null;

    public ArrangementCopiedCanvas() { Children.Add(_image); Children.Add(_overlay); _overlay.PointerPressed += Down; _overlay.PointerMoved += Move; _overlay.PointerReleased += Up; _overlay.PointerCanceled += (_,_) => CancelGesture(); _overlay.PointerCaptureLost += (_,_) => CancelGesture(); }
    public void Clear() { CancelGesture(); _raster = null; _item = null; _image.Source = null; _overlay.Children.Clear(); }
    public void Show(PdfPageArrangementItem page, JalriZa.Core.Raster pixels, ImageSource source, bool raw, double availableWidth, double availableHeight)
    {
        CancelGesture();
        _item = page;
        _raster = pixels;
        _image.Source = source;
        _rawPreview = raw;
        Resize(availableWidth, availableHeight);
    }
    public void Resize(double availableWidth, double availableHeight)
    {
        CancelGesture(); Width = availableWidth; Height = availableHeight;
        if (_raster is null || _item is null) return;
        // Scale fits the rotated footprint: a 1000x2000 raster at 90 degrees in an 800x600 area
        // gives min(800/2000, 600/1000) = 0.4.
        var rotated = _item.ClockwiseDegrees is 90 or 270; var scale = Math.Min(Width / (rotated ? _raster.Height : _raster.Width), Height / (rotated ? _raster.Width : _raster.Height));
        // The image keeps its unrotated size (400x800 in that example) because RenderTransform
        // does not affect layout, so the overlay swaps the sides to 800x400 to cover what is
        // actually visible.
        _image.Width = _raster.Width * scale; _image.Height = _raster.Height * scale; _image.RenderTransform = new RotateTransform { Angle = _item.ClockwiseDegrees }; _overlay.Width = rotated ? _image.Height : _image.Width; _overlay.Height = rotated ? _image.Width : _image.Height; Draw();
    }
    public void Draw()
    {
        _overlay.Children.Clear(); _gesture = null;
        if (_item?.Copied is not { } copied) return;
        // Masks get a faint red fill only in raw preview; otherwise they are outline only.
        foreach (var mask in copied.Masks.Where(m => m.Enabled)) _overlay.Children.Add(Region(CopiedPageEditing.DisplayBounds(mask.Bounds, _item.ClockwiseDegrees), Microsoft.UI.Colors.Red, (byte)(_rawPreview ? 40: 0), 1));
        // The highlighted issue is drawn with a thicker stroke, 3 instead of 1.5.
        foreach (var issue in copied.Issues.Where(i => i.Resolution == "pending")) _overlay.Children.Add(Region(CopiedPageEditing.DisplayBounds(issue.Bounds, _item.ClockwiseDegrees), Microsoft.UI.Colors.DarkOrange, 0, issue.Id == HighlightedIssue ? 3 : 1.5));
    }
    private Microsoft.UI.Xaml.Shapes.Rectangle Region(Box bounds, Windows.UI.Color color, byte alpha, double thickness)
    {
        // Hit testing is off so presses pass through drawn regions to the overlay's own handlers.
        var rect = new Microsoft.UI.Xaml.Shapes.Rectangle { Width = bounds.Width * _overlay.Width, Height = bounds.Height * _overlay.Height, Stroke = new SolidColorBrush(color), StrokeThickness = thickness, Fill = new SolidColorBrush(Windows.UI.Color.FromArgb(alpha, color.R, color.G, color.B)), IsHitTestVisible = false };
        Microsoft.UI.Xaml.Controls.Canvas.SetLeft(rect, bounds.X * _overlay.Width); Microsoft.UI.Xaml.Controls.Canvas.SetTop(rect, bounds.Y * _overlay.Height); return rect;
    }
    private void Down(object sender, PointerRoutedEventArgs e)
    {
        if (!EditingEnabled || _item?.Copied is null || _raster is null || Mode is < 1 or > 2) return;
        var point = e.GetCurrentPoint(_overlay);
        if (!point.Properties.IsLeftButtonPressed) return;
        // The start is clamped inside the overlay, and capturing the pointer keeps Move and Up
        // arriving even if the drag leaves it.
        _start = new(Math.Clamp(point.Position.X, 0, _overlay.Width), Math.Clamp(point.Position.Y, 0, _overlay.Height)); _gestureMode = Mode; _overlay.CapturePointer(e.Pointer); e.Handled = true;
    }
    private JalriZa.Core.Box? Bounds(Windows.Foundation.Point end)
    {
        // Returns null when no press has started, so plain hovering draws nothing.
        if (_start is not { } s || _overlay.Width <= 0 || _overlay.Height <= 0) return null;
        var x = Math.Clamp(end.X, 0, _overlay.Width); var y = Math.Clamp(end.Y, 0, _overlay.Height);
        // On a 200x200 overlay, a drag from (100,50) to (40,150) gives X 0.2, Y 0.25, width 0.3,
        // height 0.5, whatever the drag direction.
        var bounds = new JalriZa.Core.Box(Math.Min(s.X, x) / _overlay.Width, Math.Min(s.Y, y) / _overlay.Height, Math.Abs(s.X - x) / _overlay.Width, Math.Abs(s.Y - y) / _overlay.Height); return bounds.Valid ? bounds : null;
    }
    private void Move(object sender, PointerRoutedEventArgs e)
    {
        var b = Bounds(e.GetCurrentPoint(_overlay).Position); if (b is null) return;
        // Only one preview rectangle exists at a time; the previous one is replaced.
        if (_gesture is not null) _overlay.Children.Remove(_gesture);
        _gesture = Region(b, _gestureMode == 2 ? Microsoft.UI.Colors.OrangeRed : Microsoft.UI.Colors.DodgerBlue, 45, 2); _overlay.Children.Add(_gesture); e.Handled = true;
    }
    private async void Up(object sender, PointerRoutedEventArgs e)
    {
        // Bounds must be read before CancelGesture clears the start point; boxes smaller than 3
        // pixels on either side are treated as stray clicks.
        var bounds = Bounds(e.GetCurrentPoint(_overlay).Position); var mode = _gestureMode; var valid = EditingEnabled && _item?.Copied is not null && bounds is not null && bounds.Width * _overlay.Width >= 3 && bounds.Height * _overlay.Height >= 3;
        CancelGesture();if (!valid) return;
        e.Handled = true;
        if (Edit is not null) await Edit(bounds!, mode == 2);
    }
    /// <summary>
    /// Releasing capture can raise PointerCaptureLost, which calls this again with nothing left to
    /// clear.
    /// </summary>
    public void CancelGesture(){_start=null; if(_gesture is not null) _overlay.Children.Remove(_gesture); _gesture=null;_overlay.ReleasePointerCaptures();}
}
