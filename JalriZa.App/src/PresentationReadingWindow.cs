/*
 * Shows a read-only, page-by-page view of a document in its own window, using a
 * PresentationReading model that owns the page list, the current index, the mode, the loading and
 * error state and the current bitmap. The caller's render callback turns each page into a Raster,
 * which is copied into a WriteableBitmap. Buttons, the mode box, the jump box and keyboard
 * shortcuts all call into the model. The model raises Changed, and Refresh then copies its state
 * back into the controls. The window opens in full screen, starts loading once the root grid is
 * loaded, and disposes the model when it closes.
 */
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Foundation;
using WinRT.Interop;
using JalriZa.Core;
using static System.Math;

namespace JalriZa.App;

sealed class PresentationReadingWindow : Microsoft.UI.Xaml.Window
{
    /// <summary>
    /// Its Changed event drives Refresh, and it is disposed in the Closed handler, so no handler
    /// may touch it after `closed` is set.
    /// </summary>
    readonly PresentationReading<WriteableBitmap> model;
    readonly Grid root = new()
    {
        Padding = new Thickness(14),
        RowSpacing = 10,
        RequestedTheme = ElementTheme.Light,
        Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 241, 245, 242))
    };
    readonly Image image = new() { Stretch = Stretch.Uniform };
    readonly ScrollViewer scroll = new()
    {
        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto
    };
    readonly TextBlock message = new() { TextWrapping = TextWrapping.Wrap };
    readonly TextBlock pageLabel = new();
    readonly TextBlock state = new() { TextWrapping = TextWrapping.Wrap };
    readonly ComboBox mode = new() { Width = 170 };
    readonly TextBox jump = new() { PlaceholderText = "序號", Width = 55 };
    readonly Button previous;
    readonly Button next;
    /// <summary>
    /// Multiplies the fit-to-page scale in ResizeImage and is kept between 0.5 and 4 by the zoom
    /// buttons.
    /// </summary>
    double zoom = 1;
    /// <summary>
    /// `changingMode` is set only while Refresh writes the mode box, so the SelectionChanged
    /// handler can ignore that change and not call back into the model.
    /// </summary>
    bool closed, changingMode;
    /// <summary>
    /// The presenter in use before entering full screen, so leaving full screen can restore it.
    /// </summary>
    AppWindowPresenter? normalPresenter;

    public PresentationReadingWindow(Microsoft.UI.Xaml.Window owner, string title, string note, int[] original, int[] output,
        int initial, bool showOutput, Func<int, bool, CancellationToken, Task<Raster>> render)
    {
        Title = "JalriZa · 簡報閱讀";
        // The cancellation token is checked after rendering and again after copying the pixels. A
        // page request that was superseded during either await then throws instead of returning a
        // bitmap.
        model = new PresentationReading<WriteableBitmap>(original, output, initial, showOutput, async (page, masked, token) =>
        {
            var raster = await render(page, masked, token);
            token.ThrowIfCancellationRequested();
            var bitmap = new WriteableBitmap(raster.Width, raster.Height);
            using var buffer = bitmap.PixelBuffer.AsStream();
            // Writes the raster's BGRA bytes straight into the bitmap's pixel buffer, so the byte
            // length is expected to match Width × Height × 4.
            await buffer.WriteAsync(raster.Bgra, token);
            token.ThrowIfCancellationRequested();
            return bitmap;
        });
        // Row 2 holds the page and takes all the remaining height. The other four rows size to
        // their content.
        for (var index = 0; index < 5; index++)
            root.RowDefinitions.Add(new RowDefinition { Height = index == 2 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });

        var top = new Grid { ColumnSpacing = 10 };
        top.ColumnDefinitions.Add(new ColumnDefinition());
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        top.Children.Add(new TextBlock { Text = title, FontSize = 18, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center });
        var topActions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        topActions.Children.Add(Action("全螢幕／視窗", () => { ToggleFullScreen(); return Task.CompletedTask; }));
        topActions.Children.Add(Action("離開簡報", () => { Close(); return Task.CompletedTask; }));
        Grid.SetColumn(topActions, 1);
        top.Children.Add(topActions);
        root.Children.Add(top);

        mode.Items.Add("原始文件");
        // The second entry exists only when the model has output, so index 1 always means the
        // output view.
        if (model.HasOutput) mode.Items.Add("遮蔽預覽");
        mode.SelectedIndex = model.Output ? 1 : 0;
        var status = new StackPanel { Spacing = 4 };
        status.Children.Add(mode);
        status.Children.Add(state);
        Grid.SetRow(status, 1);
        root.Children.Add(status);

        var stage = new Grid();
        scroll.Content = image;
        stage.Children.Add(scroll);
        message.HorizontalAlignment = HorizontalAlignment.Center;
        message.VerticalAlignment = VerticalAlignment.Center;
        // The message sits in the same cell as the scroll viewer and is drawn over the page, so it
        // can show loading or error text over the image.
        stage.Children.Add(message);
        Grid.SetRow(stage, 2);
        root.Children.Add(stage);

        previous = Action("上一頁", () => model.Move(-1));
        next = Action("下一頁", () => model.Move(1));
        var navigation = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        foreach (UIElement element in new UIElement[] { previous, pageLabel, next, jump, Action("前往", Go) })
            navigation.Children.Add(element);
        var viewport = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // Each click divides or multiplies the zoom by 1.25. Zooming out from 1 gives 0.8, 0.64,
        // 0.512, and then the floor of 0.5.
        viewport.Children.Add(Action("縮小", () => { zoom = Max(.5, zoom / 1.25); ResizeImage(); return Task.CompletedTask; }));
        viewport.Children.Add(Action("放大", () => { zoom = Min(4, zoom * 1.25); ResizeImage(); return Task.CompletedTask; }));
        viewport.Children.Add(Action("適合頁面", () => { zoom = 1; ResizeImage(); return Task.CompletedTask; }));
        viewport.Children.Add(Action("重試載入", model.Load));
        var controls = new StackPanel { Spacing = 8 };
        controls.Children.Add(navigation);
        controls.Children.Add(viewport);
        Grid.SetRow(controls, 3);
        root.Children.Add(controls);

        var guide = new TextBlock
        {
            Text = "開啟時的內容快照 · 唯讀 · 左右鍵翻頁 · Esc 離開 · " + note,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap
        };
        Grid.SetRow(guide, 4);
        root.Children.Add(guide);
        Content = root;
        WindowLayout.Size(this, owner, 1000, 740);

        // Resets the zoom so the newly chosen mode starts fitted to the page.
        mode.SelectionChanged += async (_, _) =>
        {
            if (changingMode) return;
            zoom = 1;
            await model.ChangeMode(mode.SelectedIndex == 1);
        };
        // Enter is marked handled and runs the same jump as the button.
        jump.KeyDown += async (_, e) =>
        {
            if (e.Key == Windows.System.VirtualKey.Enter) { e.Handled = true; await Go(); }
        };
        Shortcut(Windows.System.VirtualKey.Left, () => model.Move(-1));
        Shortcut(Windows.System.VirtualKey.Right, () => model.Move(1));
        Shortcut(Windows.System.VirtualKey.Escape, () => { Close(); return Task.CompletedTask; });
        Shortcut(Windows.System.VirtualKey.F11, () => { ToggleFullScreen(); return Task.CompletedTask; });
        scroll.SizeChanged += (_, _) => ResizeImage();
        model.Changed += Refresh;
        Closed += (_, _) => { closed = true; model.Dispose(); };
        root.Loaded += async (_, _) => await model.Load();
        Activate();
        ToggleFullScreen();
        Refresh();
    }

    /// <summary>
    /// Wraps an async handler in a button. Any exception it throws is shown in the message overlay
    /// and is not propagated.
    /// </summary>
    Button Action(string label, Func<Task> action)
    {
        var button = new Button { Content = label };
        button.Click += async (_, _) =>
        {
            try { await action(); }
            catch (Exception error) { message.Text = UiOperation.ErrorMessage(error); }
        };
        return button;
    }

    /// <summary>
    /// Registers a key on the root grid with the same error handling as Action. Handled is set only
    /// when the action runs, so a skipped arrow key still reaches the text box.
    /// </summary>
    void Shortcut(Windows.System.VirtualKey key, Func<Task> action)
    {
        var accelerator = new Microsoft.UI.Xaml.Input.KeyboardAccelerator { Key = key };
        accelerator.Invoked += async (_, e) =>
        {
            // The built-in arrow behavior keeps control input's caret navigation.
            if (key is Windows.System.VirtualKey.Left or Windows.System.VirtualKey.Right &&
                FocusManager.GetFocusedElement(root.XamlRoot) is TextBox)
                return;
            e.Handled = true;
            try { await action(); }
            catch (Exception error) { message.Text = UiOperation.ErrorMessage(error); }
        };
        root.KeyboardAccelerators.Add(accelerator);
    }

    /// <summary>
    /// Converts the typed 1-based number to the model's 0-based index. Text that is not a number,
    /// or a number outside 1 to the page count, is ignored without any message.
    /// </summary>
    async Task Go()
    {
        if (!int.TryParse(jump.Text, out var page) || page < 1 || page > model.Pages.Count) return;
        await model.Go(page - 1);
    }

    void Refresh()
    {
        if (closed) return;
        changingMode = true;
        mode.SelectedIndex = model.Output ? 1 : 0;
        changingMode = false;
        state.Text = model.StateLabel;
        // Shows 1-based positions, and "0／0" when there are no pages instead of "1／0".
        pageLabel.Text = $"{(model.Pages.Count == 0 ? 0 : model.Index + 1)}／{model.Pages.Count}";
        previous.IsEnabled = model.Index > 0;
        next.IsEnabled = model.Index + 1 < model.Pages.Count;
        image.Source = model.Image;
        // An error takes priority over the loading text. With neither, the overlay is empty.
        message.Text = model.Error ?? (model.Loading ? "載入目前頁面…" : "");
        // While a page is loading, the zoom and the scroll position are reset, so each page starts
        // fitted and at the top-left.
        if (model.Loading)
        {
            zoom = 1;
            scroll.ChangeView(0, 0, null);
        }
        ResizeImage();
    }

    void ResizeImage()
    {
        if (model.Image is not { } source) return;
        // Fits the whole page inside the viewport minus a 24-pixel margin, then applies the zoom.
        // For a 1024×768 viewport and a 2000×1000 page: min(1000/2000, 744/1000) = 0.5, giving
        // 1000×500 at zoom 1. The Max(1, …) calls keep a collapsed viewport positive, and the .01
        // floor keeps the size above zero.
        var scale = Max(.01, Min(Max(1, scroll.ActualWidth - 24) / source.PixelWidth,
            Max(1, scroll.ActualHeight - 24) / source.PixelHeight)) * zoom;
        image.Width = source.PixelWidth * scale;
        image.Height = source.PixelHeight * scale;
    }

    void ToggleFullScreen()
    {
        try
        {
            if (AppWindow.Presenter.Kind == AppWindowPresenterKind.FullScreen)
            {
                // If nothing was saved, the window falls back to the default presenter.
                if (normalPresenter is not null) AppWindow.SetPresenter(normalPresenter);
                else AppWindow.SetPresenter(AppWindowPresenterKind.Default);
            }
            else
            {
                normalPresenter = AppWindow.Presenter;
                AppWindow.SetPresenter(AppWindowPresenterKind.FullScreen);
            }
        }
        catch (Exception error)
        {
            // A failure leaves the current presenter in place and is only reported, so the window
            // can still be read.
            message.Text = "無法切換全螢幕，仍可使用視窗閱讀：" + UiOperation.ErrorMessage(error);
        }
    }
}
