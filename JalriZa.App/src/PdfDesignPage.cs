/*
 * Shows a rendered PDF page scaled to fit, with an overlay canvas that draws a signature image and
 * field outlines, and lets the left mouse button pick or draw fields. Boxes are held as fractions
 * of the page: they are multiplied by the paper's pixel size to draw and divided by it when read
 * from the pointer. Show or a resize calls Fit, which sizes the paper and then Draw rebuilds the
 * overlay from Fields, Signature, Page and Selected. In Placing mode a press stores a start point,
 * moves redraw a rubber-band rectangle and release reports the box through AddField; otherwise a
 * press selects a field through ChooseField.
 */
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using JalriZa.Core;
using System;
using System.Collections.Generic;
using Windows.Foundation;

namespace JalriZa.App;

internal sealed partial class PdfDesignPage : Grid
{
    private readonly Image image = new() { CanDrag = false, Stretch = Stretch.Uniform };
    private readonly Canvas overlay = new() { Background = new SolidColorBrush(Colors.Transparent) };
    private readonly Grid paper = new() { Background = new SolidColorBrush(Colors.LightGray), Visibility = Visibility.Collapsed };
    /// <summary>
    /// Null means no page is shown, and drawing and pointer handling then do nothing.
    /// </summary>
    private Raster? displayed;
    /// <summary>
    /// Press position in overlay pixels; set only by a press in Placing mode and cleared by Cancel.
    /// </summary>
    private Point? start;
    private Rectangle? gesture;
    /// <summary>
    /// Scales the fractional box to page units, so a width of .01 on a 612-wide page gives 6.12 and
    /// passes the 5 minimum.
    /// </summary>
    public bool FitsField(Box box) => displayed is not null && box.Width * displayed.PageWidth >= 5 && box.Height * displayed.PageHeight >= 5;
    /// <summary>
    /// Page index, fractional box and image; drawn only when the page index equals Page.
    /// </summary>
    public (int, Box, ImageSource)? Signature { get; set; }
    public bool Placing { get; set; }
    public Action<Box>? AddField { get; set; }
    public Action<int>? ChooseField { get; set; }
    public IReadOnlyList<PdfDesignField> Fields { get; set; } = [];
    public int Page { get; set; }
    /// <summary>
    /// Index into Fields, with -1 for none; Draw outlines that entry thicker in teal.
    /// </summary>
    public int Selected { get; set; } = -1;

    public void Show(Raster? raster, ImageSource? source)
    {
        // Drops any drag so its start point does not carry over to the new page.
        Cancel();
        displayed = raster; image.Source = source; paper.Visibility = raster is null ? Visibility.Collapsed : Visibility.Visible;
        Fit();
    }

    private void Fit()
    {
        if (displayed is null) return;
        // Uniform fit: an 800x600 area and a 1000x1000 raster give min(.8, .6) = .6, so the paper
        // is 600x600.
        var scale = Math.Min(ActualWidth / displayed.Width, ActualHeight / displayed.Height);
        paper.Width = displayed.Width * scale; paper.Height = displayed.Height * scale;
        Draw();
    }

    private Rectangle Region(Box b, bool selected)
    {
        var r = new Rectangle
        {
            Width = b.Width * paper.Width,
            Height = b.Height * paper.Height,
            Stroke = new SolidColorBrush(selected ? Colors.Teal : Colors.SlateGray),
            StrokeThickness = selected ? 3 : 1.5,
            IsHitTestVisible = false
        };
        Canvas.SetLeft(r, b.X * paper.Width); Canvas.SetTop(r, b.Y * paper.Height); return r;
    }

    public void Draw()
    {
        // Clear has already removed any rubber-band rectangle, so the reference is reset to match.
        overlay.Children.Clear(); gesture = null;
        if (displayed is null) return;
        if (Signature is { } signature && signature.Item1 == Page)
        {
            var box = signature.Item2;
            var picture = new Image
            {
                Source = signature.Item3, Stretch = Stretch.Fill,
                Width = box.Width * paper.Width, Height = box.Height * paper.Height, IsHitTestVisible = false
            };
            Canvas.SetLeft(picture, box.X * paper.Width); Canvas.SetTop(picture, box.Y * paper.Height);
            overlay.Children.Add(picture);
        }
        for (var i = 0; i < Fields.Count; i++)
        {
            var field = Fields[i]; if (field.Page != Page) continue;
            var r = Region(field.Bounds, Selected == i);
            // Hidden fields keep an outline but are dashed and get no value text or check mark.
            if (field.Hidden) r.StrokeDashArray = [4, 3];
            overlay.Children.Add(r);
            if (field.Original is null && field.Options is not null && !field.Hidden)
            {
                var t = new TextBlock { Text = field.DisplayValue() };
                t.Width = Math.Max(0, field.Bounds.Width * paper.Width - 4); t.Height = field.Bounds.Height * paper.Height;
                t.TextTrimming = TextTrimming.CharacterEllipsis;
                // Takes 12 page units scaled to paper height, capped at 70% of the box: paper 800
                // tall, PageHeight 792 and a box .02 tall give min(12.12, 11.2) = 11.2.
                t.FontSize = Math.Max(1, Math.Min(12 * paper.Height / displayed.PageHeight, field.Bounds.Height * paper.Height * .7));
                t.IsHitTestVisible = false;
                Canvas.SetLeft(t, field.Bounds.X * paper.Width + 2); Canvas.SetTop(t, field.Bounds.Y * paper.Height);
                overlay.Children.Add(t);
            }
            if (field.Original is null && !field.Hidden && field.OnName is not null && field.Value == field.OnName)
            {
                var w = field.Bounds.Width * paper.Width; var h = field.Bounds.Height * paper.Height;
                var check = new Polyline { Stroke = new SolidColorBrush(Microsoft.UI.Colors.Black), StrokeThickness = 2, IsHitTestVisible = false };
                // Tick points are fractions of the field's pixel size, placed relative to its
                // top-left corner.
                check.Points = [new(w * .2, h * .5), new(w * .4, h * .75), new(w * .8, h * .25)];
                Canvas.SetLeft(check, field.Bounds.X * paper.Width); Canvas.SetTop(check, field.Bounds.Y * paper.Height);
                overlay.Children.Add(check);
            }
        }
        DrawBoxes();
    }
    private void Down(object sender, PointerRoutedEventArgs args)
    {
        var point = args.GetCurrentPoint(overlay);
        // A zero paper size would make the divisions below produce infinities.
        if (displayed is null || !point.Properties.IsLeftButtonPressed || paper.Width <= 0 || paper.Height <= 0) return;
        if (Placing)
        {
            start = point.Position; overlay.CapturePointer(args.Pointer);
        }
        else
        {
            var normal = new Box(point.Position.X / paper.Width, point.Position.Y / paper.Height, 0, 0);
            // Searches from the end because later fields are drawn on top, so the visible one
            // wins.
            for (var i = Fields.Count - 1; i >= 0; i--)
                if (Fields[i].Page == Page && Fields[i].Bounds.Contains(normal)) { ChooseField?.Invoke(i); break; }
        }
        args.Handled = true;
    }
    private Box? Bounds(Point end)
    {
        if (start is not { } origin || paper.Width <= 0 || paper.Height <= 0) return null;
        var clampedX = Math.Clamp(end.X, 0, paper.Width); var clampedY = Math.Clamp(end.Y, 0, paper.Height);
        // Start (100,50), end (-20,150) on a 400x300 paper clamps to (0,150) and gives X 0, Y
        // .167, width .25, height .333.
        var box = new Box(Math.Min(origin.X, clampedX) / paper.Width, Math.Min(origin.Y, clampedY) / paper.Height,
            Math.Abs(clampedX - origin.X) / paper.Width, Math.Abs(clampedY - origin.Y) / paper.Height);
        return box.Valid ? box : null;
    }
    private void Move(object sender, PointerRoutedEventArgs args)
    {
        // With no start point, as outside Placing mode, Bounds is null and the move is ignored.
        if (Bounds(args.GetCurrentPoint(overlay).Position) is not { } box) return;
        if (gesture is not null) overlay.Children.Remove(gesture);
        gesture = Region(box, true); overlay.Children.Add(gesture); args.Handled = true;
    }
    private void Up(object sender, PointerRoutedEventArgs args)
    {
        // Computed before Cancel, because Cancel clears the start point that Bounds needs.
        var box = Bounds(args.GetCurrentPoint(overlay).Position);
        Cancel(); overlay.ReleasePointerCapture(args.Pointer);
        // The 3-pixel minimum keeps a plain click from creating a field.
        if (box is not null && box.Width * paper.Width >= 3 && box.Height * paper.Height >= 3) { AddField?.Invoke(box); Placed?.Invoke(box); args.Handled = true; }
    }
    private void Cancel()
    {
        start = null;
        if (gesture is not null) overlay.Children.Remove(gesture);
        gesture = null;
    }
    private void Resized(object sender, SizeChangedEventArgs args)
    {
        // Keeps the paper and every overlay shape matched to the new size.
        Fit();
    }
    private void Canceled(object sender, PointerRoutedEventArgs args)
    {
        Cancel();
    }
    /// <summary>
    /// Losing capture ends the drag just as a release would, but adds no field.
    /// </summary>
    private void Lost(object sender, PointerRoutedEventArgs args)
    {
        Cancel();
    }
}
