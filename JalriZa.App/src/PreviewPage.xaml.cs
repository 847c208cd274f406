/*
 * Renders a spreadsheet-like preview of a table inside a scroll viewer, runs UI actions with
 * layered error handling, and plays text through Windows speech synthesis. TableGridPreview
 * rebuilds only the visible cells after each scroll, resize or zoom. It moves a cursor with
 * pointer presses or arrow keys and passes the selected cell index to its Selected callback.
 * UiOperation.Run sends cancellation, failure and error-display failure to separate callbacks, and
 * runs the refresh callback in its finally block. SystemReadingSpeech synthesizes a stream and
 * plays it in a media player; it compares stored references so that work from superseded calls is
 * ignored.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using JalriZa.Core;
using Windows.Foundation;
using Windows.UI;
using System.Threading;
namespace JalriZa.App;

/// <summary>
/// Draws the grid on a canvas whose sizes all scale with zoom. At zoom 1 a cell is 160 by 48, and
/// the headers take 56 pixels on the left and 30 on top.
/// </summary>
sealed class TableGridPreview
{
    public ScrollViewer View { get; }

    readonly Canvas canvas;
    TablePreviewLayout? layout;
    double zoom;
    /// <summary>
    /// Cursor position in grid coordinates; arrow keys move it even onto positions where
    /// layout.Cell returns null.
    /// </summary>
    int row;
    int column;
    /// <summary>
    /// Index into Table.Cells of the highlighted cell, or null when the cursor is on a position
    /// with no cell.
    /// </summary>
    int? selected;
    bool drawing;
    /// <summary>
    /// Set by Set when a valid selection is given; it stays set until the viewport has a size and
    /// has been scrolled to that cell.
    /// </summary>
    bool restorePending;
    public Action<int?>? Selected;
    double CellWidth => 160 * zoom;
    double RowHeight => 48 * zoom;
    double RowHeaderWidth => 56 * zoom;
    double ColumnHeaderHeight => 30 * zoom;
    static SolidColorBrush Brush(byte r, byte g, byte b) =>
        new(Color.FromArgb(255, r, g, b));

    public TableGridPreview()
    {
        View = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollMode = ScrollMode.Enabled,
            VerticalScrollMode = ScrollMode.Enabled
        };
        View.IsTabStop = true;
        canvas = new Canvas();
        zoom = 1;
        View.Content = canvas;
        canvas.Background = Brush(255, 255, 255);
        AutomationProperties.SetName(View, "表格原文，使用方向鍵移動儲存格；完整內容顯示在下方。");
        View.ViewChanged += (_, _) => Draw();
        View.SizeChanged += (_, _) => { RestorePosition(); Draw(); };
        // Converts a press to grid coordinates. At zoom 1, point (300, 130) gives row (130 − 30) /
        // 48 = 2 and column (300 − 56) / 160 = 1. Presses on the headers are ignored, and Select
        // rejects positions past the table.
        canvas.PointerPressed += (_, e) =>
        {
            var point = e.GetCurrentPoint(canvas).Position;
            if (point.X < RowHeaderWidth || point.Y < ColumnHeaderHeight) return;
            View.Focus(FocusState.Programmatic);
            Select((int)((point.Y - ColumnHeaderHeight) / RowHeight), (int)((point.X - RowHeaderWidth) / CellWidth));
            e.Handled = true;
        };
        View.KeyDown += (_, e) =>
        {
            if (layout is null) return;
            switch (e.Key)
            {
                case Windows.System.VirtualKey.Left: Select(row, column - 1); break;
                case Windows.System.VirtualKey.Right: Select(row, column + 1); break;
                case Windows.System.VirtualKey.Up: Select(row - 1, column); break;
                case Windows.System.VirtualKey.Down: Select(row + 1, column); break;
                // Other keys return before e.Handled is set, so they keep their normal handling.
                default: return;
            }
            e.Handled = true;
        };
    }

    /// <summary>
    /// Resets the cursor and selection for a new layout. A selection index outside Cells is dropped
    /// and leaves the cursor at (0, 0).
    /// </summary>
    public void Set(TablePreviewLayout? value, int? selection = null)
    {
        layout = value;
        row = column = 0;
        selected = null;
        restorePending = false;
        if (value is not null && selection is { } index && index >= 0 && index < value.Table.Cells.Length)
        {
            selected = index;
            row = value.Table.Cells[index].Row;
            column = value.Table.Cells[index].Column;
            restorePending = true;
        }
        // Jumps to the origin first; RestorePosition may then move to the selected cell once the
        // viewport has a size.
        View.ChangeView(0, 0, null, true);
        Resize();
        RestorePosition();
        Draw();
    }

    void RestorePosition()
    {
        // Before layout the viewport size is zero, so the restore waits until the SizeChanged
        // handler calls this again.
        if (!restorePending
            || View.ViewportWidth <= 0
            || View.ViewportHeight <= 0)
            return;
        restorePending = false;
        // Puts the selected cell's top-left corner at the viewport's top-left, which scrolls the
        // headers out of view.
        View.ChangeView(
            Math.Max(0, RowHeaderWidth + column * CellWidth),
            Math.Max(0, ColumnHeaderHeight + row * RowHeight),
            null,
            true);
    }

    /// <summary>
    /// Keeps the scroll offset proportional to the new size. Going from zoom 1 to 2 with offset 100
    /// gives offset 200.
    /// </summary>
    public void Zoom(double value)
    {
        var old = zoom;
        var vertical = View.VerticalOffset;
        var horizontal = View.HorizontalOffset;
        zoom = value;
        Resize();
        View.ChangeView(horizontal * zoom / old, vertical * zoom / old, null, true);
        Draw();
    }

    void Resize()
    {
        // With no layout the canvas is 1 by 1. With 3 columns at zoom 1 the width is 56 + 3 × 160
        // = 536.
        canvas.Width = layout is null ? 1 : RowHeaderWidth + layout.Table.Columns * CellWidth;
        canvas.Height = layout is null ? 1 : ColumnHeaderHeight + layout.Table.Rows * RowHeight;
    }

    void Select(int r, int c)
    {
        // Moves past the table edge are ignored, so an arrow key at the border leaves the cursor
        // and scroll unchanged.
        if (layout is null || r < 0 || r >= layout.Table.Rows
            || c < 0 || c >= layout.Table.Columns)
            return;
        row = r;
        column = c;
        selected = layout.Cell(r, c);
        Selected?.Invoke(selected);
        Draw();
        var x = RowHeaderWidth + c * CellWidth;
        var y = ColumnHeaderHeight + r * RowHeight;
        var nextX = View.HorizontalOffset;
        var nextY = View.VerticalOffset;
        // Scrolls only as far as needed to show the whole cell. For example, viewport width 400,
        // offset 0 and column 3 give x = 536; the right edge 696 exceeds 400, so the new offset is
        // 296.
        if (x < nextX) nextX = x;
        else if (x + CellWidth > nextX + View.ViewportWidth) nextX = Math.Max(0, x + CellWidth - View.ViewportWidth);
        if (y < nextY) nextY = y;
        else if (y + RowHeight > nextY + View.ViewportHeight) nextY = Math.Max(0, y + RowHeight - View.ViewportHeight);
        View.ChangeView(nextX, nextY, null, true);
    }

    void Box(double x, double y, double width, double height, string text,
        bool header = false, bool highlight = false)
    {
        // Text is cut to 512 characters. The border is not hit-testable, so presses reach the
        // canvas handler.
        var label = new TextBlock
        {
            Text = text.Length > 512 ? text[..512] : text,
            FontSize = (header ? 11 : 13) * zoom,
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(7 * zoom, 5 * zoom, 7 * zoom, 5 * zoom)
        };
        var cell = new Border
        {
            Width = width,
            Height = height,
            Child = label,
            Background = highlight ? Brush(220, 240, 233)
                : header ? Brush(240, 244, 242) : Brush(255, 255, 255),
            BorderBrush = highlight ? Brush(0, 115, 99) : Brush(204, 211, 207),
            BorderThickness = new Thickness(highlight ? 2 : .5),
            IsHitTestVisible = false
        };
        Canvas.SetLeft(cell, x);
        Canvas.SetTop(cell, y);
        canvas.Children.Add(cell);
    }

    void Draw()
    {
        // Stops a nested Draw while the canvas is being rebuilt. The finally block clears the flag
        // even on the early returns.
        if (drawing) return;
        drawing = true;
        try
        {
        canvas.Children.Clear();
        if (layout is null || View.ViewportWidth <= 0 || View.ViewportHeight <= 0) return;
        // Only rows and columns inside the viewport are built. For example, with VerticalOffset
        // 100, ColumnHeaderHeight 30 and RowHeight 48, firstRow is floor(70 / 48) = 1. lastRow is exclusive and is
        // clamped to the table's row count.
        var firstRow = Math.Max(0, (int)Math.Floor((View.VerticalOffset - ColumnHeaderHeight) / RowHeight));
        var lastRow = Math.Min(layout.Table.Rows,
            Math.Max(0, (int)Math.Ceiling((View.VerticalOffset + View.ViewportHeight - ColumnHeaderHeight) / RowHeight)));
        var firstColumn = Math.Max(0, (int)Math.Floor((View.HorizontalOffset - RowHeaderWidth) / CellWidth));
        var lastColumn = Math.Min(layout.Table.Columns,
            Math.Max(0, (int)Math.Ceiling((View.HorizontalOffset + View.ViewportWidth - RowHeaderWidth) / CellWidth)));
        if (firstRow > lastRow || firstColumn > lastColumn) return;
        // Empty placeholders are added first, so spanning cells added later cover them. A cell is
        // found through Visible even when it starts above or left of the visible range.
        for (var r = firstRow; r < lastRow; r++)
            for (var c = firstColumn; c < lastColumn; c++)
                if (layout.Cell(r, c) is null)
                    Box(RowHeaderWidth + c * CellWidth, ColumnHeaderHeight + r * RowHeight, CellWidth, RowHeight, "", highlight: false);
        foreach (var index in layout.Visible(firstRow, lastRow, firstColumn, lastColumn))
        {
            var cell = layout.Table.Cells[index];
            Box(RowHeaderWidth + cell.Column * CellWidth, ColumnHeaderHeight + cell.Row * RowHeight,
                cell.ColumnSpan * CellWidth, cell.RowSpan * RowHeight, cell.Text, false, selected == index);
        }
        for (var r = firstRow; r < lastRow; r++)
            Box(0, ColumnHeaderHeight + r * RowHeight, RowHeaderWidth, RowHeight, (r + 1).ToString(), header: true);
        for (var c = firstColumn; c < lastColumn; c++)
        {
            // The column label is the row-0 address with its last character removed.
            var letter = TablePreviewLayout.Address(0, c);
            Box(RowHeaderWidth + c * CellWidth, 0, CellWidth, ColumnHeaderHeight, letter[..^1], header: true);
        }
        }
        finally { drawing = false; }
    }
}
internal static class UiOperation
{
    /// <summary>
    /// Windows component (COM) errors get a fixed message with the HRESULT as eight hex digits. All
    /// other errors are described by ProcessingErrors.Describe.
    /// </summary>
    public static string ErrorMessage(Exception error) =>
        error is COMException ? $"Windows 介面元件發生錯誤（0x{error.HResult:X8}）。已儲存的處理紀錄會保留，請重新開啟文件。若再次發生，請提供本機 Diagnostics 中的操作失敗紀錄。"
            : ProcessingErrors.Describe(error);

    public static async Task Run(
        Func<Task> action,
        Action canceled,
        Func<Exception, Task> report,
        Action refresh,
        Action<Exception> fallback)
    {
        try
        {
            // Exceptions thrown by canceled(), or by the error path itself, reach the outer catch
            // and go to fallback.
            try
            {
                await action();
            }
            catch (OperationCanceledException) { canceled(); }
            catch (Exception error)
            {
                // If showing the error fails too, both exceptions are wrapped in one
                // AggregateException and passed to fallback.
                try { await report(error); }
                catch (Exception displayError)
                {
                    Fail(new AggregateException("操作失敗，且錯誤提示無法顯示。", error, displayError));
                }
            }
        }
        catch (Exception failure) { Fail(failure); }
        finally
        {
            // Refresh runs after success, cancellation and failure alike, and its own error goes
            // to fallback.
            try { refresh(); }
            catch (Exception refreshError) { Fail(refreshError); }
        }

        void Fail(Exception error)
        {
            // Exceptions from fallback are swallowed, so Run does not rethrow.
            try { fallback(error); }
            catch { }
        }
    }
}
/// <summary>Windows 系統語音朗讀驅動。</summary>
internal sealed partial class SystemReadingSpeech(
    Microsoft.UI.Dispatching.DispatcherQueue dispatcher) : IReadingSpeechDriver, IDisposable
{
    private Microsoft.UI.Dispatching.DispatcherQueue queue = dispatcher;
    /// <summary>
    /// The token source of the newest Play call. An older call that finds a different value here
    /// knows it has been superseded.
    /// </summary>
    private CancellationTokenSource? pending;

    private Windows.Media.Playback.MediaPlayer? player;

    private Windows.Media.Core.MediaSource? source;

    private Windows.Media.SpeechSynthesis.SpeechSynthesisStream? stream;

    public ReadingVoice[] Voices
    {
        get
        {
            try
        {
            // Voices are sorted by language and then by name, ignoring case. If listing fails, the
            // HRESULT is logged and an empty array is returned.
            return Windows.Media.SpeechSynthesis.SpeechSynthesizer.AllVoices
                .Select(v => new ReadingVoice(v.Id, v.DisplayName, v.Language))
                .OrderBy(v => v.Language, StringComparer.OrdinalIgnoreCase)
                .ThenBy(v => v.Name, StringComparer.OrdinalIgnoreCase).ToArray();
        }
            catch (Exception ex)
        {
            StartupDiagnostics.Stage(
                $"系統語音清單不可用：0x{ex.HResult:X8}");
            return [];
        }
        }
    }

    public async Task Play(string text, string voice, double rate,
        Action finished, Action failed, CancellationToken token)
    {
        Stop();
        // Linked to the caller's token, so external cancellation stops the synthesis wait.
        var operation = CancellationTokenSource.CreateLinkedTokenSource(token);
        pending = operation;
        try
        {
        using var synth = new Windows.Media.SpeechSynthesis.SpeechSynthesizer();
            // The voice must match an installed voice Id exactly; if none matches, an
            // InvalidOperationException is thrown.
            synth.Voice = Windows.Media.SpeechSynthesis.SpeechSynthesizer.AllVoices
                .SingleOrDefault(v => v.Id == voice)
                ?? throw new InvalidOperationException("選取的系統語音已不可用。");
            synth.Options.SpeakingRate = rate;
            var output = await synth.SynthesizeTextToStreamAsync(text).AsTask(operation.Token);
            // A newer Play may have started while synthesis was running. The stale stream is then
            // disposed and reported as a cancellation with the caller's token.
            if (operation.IsCancellationRequested || !ReferenceEquals(pending, operation))
            { output.Dispose(); throw new OperationCanceledException(token); }
            stream = output;
            source = Windows.Media.Core.MediaSource.CreateFromStream(
                output, output.ContentType);
            var media = new Windows.Media.Playback.MediaPlayer { AutoPlay = false };
            player = media;
            // AutoPlay is off and the player's built-in command manager is disabled, so playback
            // starts only through the Play call below.
            media.CommandManager.IsEnabled = false;
            // Media events are moved onto the dispatcher queue. Events from a player that has
            // since been replaced are ignored.
            media.MediaEnded += (_, _) => queue.TryEnqueue(() =>
            { if (!ReferenceEquals(player, media)) return; Stop(); finished(); });
            media.MediaFailed += (_, _) => queue.TryEnqueue(() =>
            { if (!ReferenceEquals(player, media)) return; Stop(); failed(); });
            media.Source = source;
            operation.Token.ThrowIfCancellationRequested();
            media.Play();
        }
        catch
        {
            // Only the current operation tears down playback, so a failing stale call leaves a
            // newer playback running.
            if (ReferenceEquals(pending, operation)) Stop();
            throw;
        }
    }

    /// <summary>
    /// Returns false when nothing has been set up to play.
    /// </summary>
    public bool Pause()
    {
        if (player == null) return false; player.Pause(); return true;
    }

    public bool Resume()
    {
        if (player == null) return false; player.Play(); return true;
    }

    /// <summary>
    /// Runs one release step and logs any failure with its HRESULT instead of throwing.
    /// </summary>
    static void Cleanup(Action release)
    {
        try { release(); }
        catch (Exception ex)
        {
            StartupDiagnostics.Stage(
                $"系統語音清理失敗：0x{ex.HResult:X8}");
        }
    }

    public void Dispose() => Stop();
}
