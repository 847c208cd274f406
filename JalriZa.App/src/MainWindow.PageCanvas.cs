/*
 * Shows the current page and handles mouse and keyboard input on it. Shortcuts and edits go
 * through Guard, which runs them with a cancellation message, error reporting and a final Refresh.
 * Show switches the document area between a text workspace and an image canvas. Image pages are
 * rendered by the worker, and results that arrive after a newer Show has started are dropped,
 * using a generation counter and a per-render cancellation source. Draw rebuilds the overlay
 * rectangles for issues, masks and a search hit, whose bounds are stored as fractions of the page.
 * Pointer handlers either select an existing mask or drag out a new one, which Change applies and
 * then redraws.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using JalriZa.Core;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using Windows.Foundation;
using Windows.System;
using Windows.UI;
using Colors = Microsoft.UI.Colors;

namespace JalriZa.App;

public sealed partial class MainWindow : Window
{
    private void Shortcut(Windows.System.VirtualKey key, Windows.System.VirtualKeyModifiers modifiers,
        Func<Task> action)
    {
        KeyboardAccelerator accelerator = new() { Key = key, Modifiers = modifiers };
        accelerator.Invoked += async (_, args) =>
        {
            // Blocked states still mark the key handled, so it does nothing instead of reaching
            // other handlers.
            if (preparingMainClose || analysisOptions is not null || windowClosed)
            {
                args.Handled = true;
                return;
            }
            // Walks up from the focused element so that any key pressed inside a ContentDialog is
            // left unhandled and goes to the dialog.
            object? focused = Microsoft.UI.Xaml.Input.FocusManager.GetFocusedElement(root.XamlRoot);
            for (DependencyObject? current = focused as DependencyObject;
                current is not null;
                current = VisualTreeHelper.GetParent(current))
            {
                if (current is ContentDialog) return;
            }
            // Keys without modifiers always stay with a focused TextBox, and modified keys stay
            // with editable boxes; only a read-only box lets a modified shortcut run.
            if (focused is TextBox focusedText &&
                (modifiers == Windows.System.VirtualKeyModifiers.None || !focusedText.IsReadOnly)) return;
            args.Handled = true;
            await Guard(action);
        };
        root.KeyboardAccelerators.Add(accelerator);
    }

    /// <summary>
    /// While the main window is preparing to close, Guard does nothing. Otherwise, cancellation
    /// shows a status message, errors go to StartupDiagnostics, and Refresh runs at the end unless
    /// the window has closed.
    /// </summary>
    private Task Guard(Func<Task> action) => preparingMainClose
        ? Task.CompletedTask
        : UiOperation.Run(action, () => { if (!windowClosed) status.Text = "已取消；已完成的處理紀錄已保存。"; },
        async error =>
        {
            await StartupDiagnostics.HandleAsync(error, this, ShowOperationError);
        }, () => { if (!windowClosed) Refresh(); }, StartupDiagnostics.OperationFailure);

    private async Task Navigate(int delta)
    {
        if (job == null) return;
        // Reader documents let ReaderMove turn the step into a unit index, while office layouts
        // step officePage directly.
        if (!IsOffice) await Guard(() => Show(ReaderMove(delta)));
        else await Guard(() => ShowOfficePage(officePage + delta, true));
    }

    private async Task Show(int index)
    {
        // Indexes outside the page list are ignored without changing any state.
        if (job == null || index < 0 || index >= job.Pages.Count) return;
        // Pending office focus work for a different page is cancelled so it cannot move the view
        // away from the page being shown.
        if (officeFocusHit != null && officeFocusHit.Position != index) officeFocusWork?.Cancel();
        ClearGesture();
        textPreview.Visibility = Visibility.Collapsed;
        current = index;
        // The position is saved only for user-driven changes, not while busy, and not when the job
        // already records this page.
        if (!busy && job.CurrentPage != index)
        {
            store.RememberPage(job, index);
        }
        selectedMask = null;
        // Each call bumps the generation and cancels the previous render. After every await, both
        // the token and the generation are checked, so only the newest Show updates the view.
        long generation = ++renderGeneration;
        rendering?.Cancel();
        CancellationTokenSource cancellation = new();
        rendering = cancellation;
        // Clearing raster before Draw makes Draw remove the old overlays and then return early
        // until the new image arrives.
        raster = null;
        preview.Source = null;
        Draw();
        Refresh();
        try
        {
            if (info?.Kind == "text")
            {
                bool firstReading = textUnits.Count == 0;
                await LoadTextUnits();
                // On the first load in reader mode, page 0 is replaced by the first unit of the
                // first section.
                if (firstReading && IsReader && current == 0 && readerSections.Length != 0)
                    index = current = readerSections[0].Units[0];
                TextUnitView unit = textUnits.First(candidate => candidate.Number == index);
                TextReply reply = new(unit.Location, unit.Text);
                if (cancellation.IsCancellationRequested || generation != renderGeneration) return;
                PlaceOfficePicker();
                documentScroll.Content = textWorkspace;
                textWorkspace.Visibility = Visibility.Visible;
                documentScroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
                documentScroll.Visibility = IsOffice || IsReader ? Visibility.Collapsed : Visibility.Visible;
                bool showOffice = ShowOfficeLayout;
                readerHost.Visibility = !showOffice && IsReader ? Visibility.Visible : Visibility.Collapsed;
                officeHost.Visibility = showOffice ? Visibility.Visible : Visibility.Collapsed;
                await LoadTextUnits();
                if (cancellation.IsCancellationRequested || generation != renderGeneration) return;
                textPreview.Text = reply.Text;
                FilterTextUnits();
                await UpdateTextPreview();
                if (cancellation.IsCancellationRequested || generation != renderGeneration) return;
                warning.Text = reply.Location;
                RefreshSheetPreview(true);
                Refresh();
                textPreview.Visibility = Visibility.Visible;
                return;
            }
            officeHost.Visibility = Visibility.Collapsed;
            readerHost.Visibility = Visibility.Collapsed;
            documentScroll.Visibility = Visibility.Visible;
            documentScroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            documentScroll.Content = canvas;
            textWorkspace.Visibility = Visibility.Collapsed;
            textPreview.Visibility = Visibility.Collapsed;
            // With solid preview checked, the job is sent along with a preview-image request so
            // masks appear in the image itself; otherwise a plain render is requested.
            Raster normal = await worker.Request<Raster>(new(
                solidPreview.IsChecked == true ? "preview-image" : "render",
                job.Source, index,
                null,
                null, solidPreview.IsChecked == true ? job : null), cancellation.Token);
            if (cancellation.IsCancellationRequested || generation != renderGeneration) return;
            // The worker's BGRA bytes are copied into the bitmap's pixel buffer, and Invalidate
            // makes the new pixels appear.
            WriteableBitmap bitmap = new(normal.Width, normal.Height);
            using (var stream = bitmap.PixelBuffer.AsStream())
            {
                stream.Write(normal.Bgra);
            }
            bitmap.Invalidate();
            raster = normal;
            preview.Source = bitmap;
            Draw();
        }
        catch (OperationCanceledException) { }
        finally
        {
            cancellation.Dispose();
            // The field is cleared only if no newer Show has replaced it with its own source.
            if (ReferenceEquals(rendering, cancellation)) rendering = null;
            Refresh();
        }
    }

    /// <summary>
    /// Draw keeps the canvas's first two children and rebuilds every overlay after them.
    /// </summary>
    private void Draw()
    {
        while (canvas.Children.Count > 2) canvas.Children.RemoveAt(2);
        if (raster == null || job == null) return;
        double available = Math.Max(200, documentScroll.ViewportWidth - 40);
        double availableHeight = Math.Max(200, documentScroll.ViewportHeight - 40);
        // The page fits the viewport less a 40 margin (minimum 200) and is then scaled by zoom.
        // For example, a 1000x800 viewport with a 2000x3000 raster gives min(960, 760*2000/3000 ≈
        // 506.7) ≈ 506.7 wide and 760 high at zoom 1.
        canvas.Width = Math.Min(available, availableHeight * raster.Width / (double)raster.Height) * zoom.Value;
        canvas.Height = canvas.Width * raster.Height / raster.Width;
        preview.Width = canvas.Width;
        preview.Height = canvas.Height;
        // Removed pages get no overlays; issues show while pending, or when they are the selected
        // issue.
        foreach (JalriZa.Core.ReviewIssue issue in JalriZa.Core.Review.Issues(job.Pages[current])
            .Where(i => !job.Pages[current].Removed &&
                (i.Resolution == "pending" || i.Id == selectedIssueId)))
        {
            Microsoft.UI.Xaml.Shapes.Rectangle box = Rectangle(issue.Bounds, new SolidColorBrush(Colors.Transparent));
            box.Stroke = new SolidColorBrush(Colors.DarkOrange);
            box.StrokeThickness = issue.Id == selectedIssueId ? 3 : 1;
            canvas.Children.Add(box);
        }
        foreach (JalriZa.Core.Mask mask in job.Pages[current].Masks
            .Where(m => !job.Pages[current].Removed)
            .Where(m => m.Enabled || m.Id == selectedMask))
        {
            // A selected mask that is disabled is still outlined but gets an alpha-0 fill. In
            // solid preview the rendered image already shows masks, so the fill stays transparent.
            Microsoft.UI.Xaml.Shapes.Rectangle box = Rectangle(mask.Bounds,
                solidPreview.IsChecked == true ? new SolidColorBrush(Colors.Transparent) :
                new SolidColorBrush(Color.FromArgb(mask.Enabled ? (byte)65 : (byte)0, 8, 110, 96)));
            box.Stroke = mask.Id == selectedMask ? new SolidColorBrush(Colors.DarkOrange) : Ink(8, 110, 96);
            box.StrokeThickness = mask.Id == selectedMask ? 3 : 1;
            canvas.Children.Add(box);
        }
        if (selectedSearchHit?.Page == current && !job.Pages[current].Removed)
            foreach (JalriZa.Core.Box bounds in selectedSearchHit.Bounds ?? [])
            {
                // Search-hit boxes that are not Valid are skipped.
                if (!bounds.Valid) continue;
                Microsoft.UI.Xaml.Shapes.Rectangle highlight = Rectangle(bounds,
                    new SolidColorBrush(Color.FromArgb(55, 0, 160, 255)));
                highlight.Stroke = new SolidColorBrush(Colors.DodgerBlue);
                highlight.StrokeThickness = 2;
                canvas.Children.Add(highlight);
            }
    }

    private Microsoft.UI.Xaml.Shapes.Rectangle Rectangle(JalriZa.Core.Box b, Brush fill)
    {
        // Box values are fractions of the page, so X 0.25 on an 800-wide canvas gives left 200.
        // Overlays are not hit-testable, so clicks fall through to the canvas.
        Microsoft.UI.Xaml.Shapes.Rectangle rectangle = new() { Width = b.Width * canvas.Width, Height = b.Height * canvas.Height, Fill = fill, Stroke = new SolidColorBrush(Colors.Red), StrokeThickness = 1, IsHitTestVisible = false };
        Microsoft.UI.Xaml.Controls.Canvas.SetLeft(rectangle, b.X * canvas.Width);
        Microsoft.UI.Xaml.Controls.Canvas.SetTop(rectangle, b.Y * canvas.Height);
        return rectangle;
    }
    private void PointerDown(object sender, PointerRoutedEventArgs e)
    {
        if (busy || job == null || raster == null || job.Pages[current].Removed) return;
        PointerPoint point = e.GetCurrentPoint(canvas);
        if (!point.Properties.IsLeftButtonPressed) return;
        // In mode 0, a click selects instead of drawing. LastOrDefault picks the last matching
        // enabled mask, which is the one drawn on top. Clicking empty space clears the selection.
        if (mode.SelectedIndex == 0)
        {
            double x = point.Position.X / canvas.Width, y = point.Position.Y / canvas.Height;
            selectedMask = job.Pages[current].Masks.LastOrDefault(m => m.Enabled && x >= m.Bounds.X && x <= m.Bounds.X + m.Bounds.Width && y >= m.Bounds.Y && y <= m.Bounds.Y + m.Bounds.Height)?.Id;
            if (selectedMask != null) status.Text = "已選取遮蔽。按 Delete 取消；Ctrl+Z 可復原，也可框選一個區域批次取消。";
            Draw();
            return;
        }
        // Other modes start a drag. Capturing the pointer keeps move and release events coming
        // even outside the canvas.
        dragStart = point.Position;
        canvas.CapturePointer(e.Pointer);
    }
    private void ClearGesture()
    {
        dragStart = null;
        if (dragRectangle != null) canvas.Children.Remove(dragRectangle);
        dragRectangle = null;
    }
    private JalriZa.Core.Box? DragBox(Point end)
    {
        if (dragStart is not { } start) return null;
        // The end point is clamped to the canvas and the box normalised, so a drag can start at
        // any corner. Null means no drag is active or the box is not Valid.
        double x = Math.Clamp(end.X, 0, canvas.Width), y = Math.Clamp(end.Y, 0, canvas.Height);
        JalriZa.Core.Box box = new(Math.Min(start.X, x) / canvas.Width,
            Math.Min(start.Y, y) / canvas.Height, Math.Abs(start.X - x) / canvas.Width,
            Math.Abs(start.Y - y) / canvas.Height);
        return box.Valid ? box : null;
    }
    private void PointerMove(object sender, PointerRoutedEventArgs e)
    {
        JalriZa.Core.Box? box = DragBox(e.GetCurrentPoint(canvas).Position);
        if (box == null) return;
        if (dragRectangle != null) canvas.Children.Remove(dragRectangle);
        dragRectangle = Rectangle(box, new SolidColorBrush(Color.FromArgb(60, 0, 120, 180)));
        canvas.Children.Add(dragRectangle);
    }
    private async void PointerUp(object sender, PointerRoutedEventArgs e)
    {
        JalriZa.Core.Box? box = DragBox(e.GetCurrentPoint(canvas).Position);
        dragStart = null;
        canvas.ReleasePointerCaptures();
        if (dragRectangle != null) canvas.Children.Remove(dragRectangle);
        dragRectangle = null;
        // Boxes under 3 pixels in either direction are ignored, so a plain click never creates a
        // mask.
        if (box == null || box.Width * canvas.Width < 3 || box.Height * canvas.Height < 3) return;
        await Change(new ManualMaskEdit { owner = this, box = box }.Apply);
    }

    private Task Change(System.Action action)
    {
        return Guard(() =>
        {
            if (job != null && !busy) { action(); Draw(); Refresh(); }
            // Edits apply only when a job is loaded and nothing is busy. Non-text pages in solid
            // preview are then re-rendered through Show; otherwise only the text preview is
            // updated.
            return solidPreview.IsChecked == true && info?.Kind != "text" ? Show(current) : UpdateTextPreview();
        });
    }
}
