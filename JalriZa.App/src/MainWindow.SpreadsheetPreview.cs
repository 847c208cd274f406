/*
 * Builds the spreadsheet view of the loaded document as a clickable grid and runs a repeating
 * table-extraction dialog loop. RefreshSheetPreview reads sheetCells, sheetNames, textUnits and
 * current, and rebuilds sheetWorkspace from scratch on every call. The sheet picker, the paging
 * buttons and the cell buttons all change the shared sheet fields or current and then call back
 * into the refresh or UpdateView. ShowTableExtraction keeps reopening its dialog until it is
 * cancelled, the window closes, or a different store is loaded.
 */
using JalriZa.Core;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System.IO.Compression;
using Windows.Data.Pdf;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;
using WinRT.Interop;
using Dispatcher = Microsoft.UI.Dispatching.DispatcherQueue;

namespace JalriZa.App;

public sealed partial class MainWindow : Window
{
    private void RefreshSheetPreview(bool followSelection = true)
    {
        sheetWorkspace.Visibility = IsSpreadsheet ? Visibility.Visible : Visibility.Collapsed;
        textPreviewHint.Text = IsSpreadsheet
            ? "其他文字／搜尋結果（工作表名稱、註解、頁首頁尾仍需檢查）。匯出會清除額外的擴充功能資料，原始檔保留。"
            : "文字內容預覽，不呈現 Office 原始排版。";
        if (!IsSpreadsheet) return;
        // The cell holding the current text unit, if any; it also drives the selection line added
        // at the end.
        var selection = sheetCells.FirstOrDefault(c => c.Unit == current);
        if (followSelection && selection != null)
        {
            selectedSheet = selection.Sheet;
            var selectedRows = sheetCells.Where(c => c.Sheet == selectedSheet).Select(c => c.Row).Distinct().Order().ToArray();
            var selectedColumns = sheetCells.Where(c => c.Sheet == selectedSheet).Select(c => c.Column).Distinct().Order().ToArray();
            // Offsets are positions in the sorted distinct rows and columns, rounded down to a
            // page boundary. For example, if SheetRows were 20 and the selection sat on the 45th
            // distinct row (index 44), the offset would be 44 / 20 * 20 = 40.
            sheetRowOffset = Array.IndexOf(selectedRows, selection.Row) / SheetRows * SheetRows;
            sheetColumnOffset = Array.IndexOf(selectedColumns, selection.Column) / SheetColumns * SheetColumns;
        }
        // Falls back to the first sheet when nothing is selected yet; this stays null if there are
        // no sheets.
        selectedSheet ??= sheetNames.FirstOrDefault();
        // Everything below is recreated, so handlers from earlier builds are dropped along with
        // their controls.
        sheetWorkspace.Children.Clear();
        var picker = new ComboBox { Header = "工作表", ItemsSource = sheetNames, SelectedItem = selectedSheet, MinWidth = 240 };
        // Passing false keeps the new sheet from being pulled back to the sheet of the current
        // selection.
        picker.SelectionChanged += (_, _) => { selectedSheet = (string?)picker.SelectedItem; sheetRowOffset = 0; sheetColumnOffset = 0; RefreshSheetPreview(false); };
        sheetWorkspace.Children.Add(picker);
        sheetWorkspace.Children.Add(Copy("工作表原文 · 點選儲存格可檢查下方原文及輸出預覽。依列欄呈現內容；不重現 Excel 格式與合併儲存格。", 12));
        var sheetItems = sheetCells.Where(c => c.Sheet == selectedSheet).ToArray();
        var rowsAll = sheetItems.Select(c => c.Row).Distinct().Order().ToArray();
        var columnsAll = sheetItems.Select(c => c.Column).Distinct().Order().ToArray();
        // Skip and Take run over occupied rows and columns only, so empty rows and columns never
        // take up a slot.
        var rows = rowsAll.Skip(sheetRowOffset).Take(SheetRows).ToArray();
        var columns = columnsAll.Skip(sheetColumnOffset).Take(SheetColumns).ToArray();
        var controls = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        void NavigatorButton(string name, bool enabled, Action action) { var b=Btn(name,action); b.IsEnabled=enabled; controls.Children.Add(b); }
        NavigatorButton("上一組列", sheetRowOffset>0, () => { sheetRowOffset = Math.Max(0, sheetRowOffset - SheetRows); RefreshSheetPreview(false); });
        // The clamp aligns the last page with the end. With 45 rows, SheetRows 20 and offset 20,
        // the new offset is Min(25, 40) = 25, which shows indices 25 to 44.
        NavigatorButton("下一組列", sheetRowOffset + SheetRows < rowsAll.Length, () => { sheetRowOffset = Math.Min(rowsAll.Length - SheetRows, sheetRowOffset + SheetRows); RefreshSheetPreview(false); });
        NavigatorButton("前面欄", sheetColumnOffset>0, () => { sheetColumnOffset = Math.Max(0, sheetColumnOffset - SheetColumns); RefreshSheetPreview(false); });
        NavigatorButton("後面欄", sheetColumnOffset + SheetColumns < columnsAll.Length, () => { sheetColumnOffset = Math.Min(columnsAll.Length - SheetColumns, sheetColumnOffset + SheetColumns); RefreshSheetPreview(false); });
        sheetWorkspace.Children.Add(controls);
        // If any row exists, some column exists too, because each cell has both; the labels show
        // the original coordinates.
        sheetWorkspace.Children.Add(Copy(rows.Length == 0 ? "此工作表沒有可顯示的儲存格文字。" : $"列 {rows[0]}–{rows[^1]} · 欄 {SpreadsheetCell.ColumnName(columns[0])}–{SpreadsheetCell.ColumnName(columns[^1])} · 共 {rowsAll.Length} 列含文字（空白列欄略過，保留原座標）", 12));
        var table = new Grid { RowSpacing = 1, ColumnSpacing = 1, Background = Ink(215, 225, 220) };
        void Label(string text, int row, int column)
        {
            var label = new Border { Background = Ink(240, 244, 240), Child = new TextBlock { Text = text, FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
            Grid.SetRow(label, row); Grid.SetColumn(label, column); table.Children.Add(label);
        }
        table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(55) });
        foreach (var _ in columns) table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
        // Grid row 0 is the 30-unit header, so rows.Length data rows need rows.Length + 1
        // definitions.
        for (var row = 0; row <= rows.Length; row++) table.RowDefinitions.Add(new RowDefinition { Height = new GridLength(row == 0 ? 30 : 42) });
        Label("", 0, 0);
        for (var c = 0; c < columns.Length; c++) Label(SpreadsheetCell.ColumnName(columns[c]), 0, c + 1);
        // When two cells share a position, only the first one is shown.
        var byPosition = sheetItems.GroupBy(c => (c.Row, c.Column)).ToDictionary(g => g.Key, g => g.First());
        var textByUnit = textUnits.ToDictionary(u => u.Number);
        for (var r = 0; r < rows.Length; r++)
        {
            Label(rows[r].ToString(), r + 1, 0);
            for (var c = 0; c < columns.Length; c++)
            {
                var cell = byPosition.GetValueOrDefault((rows[r], columns[c]));
                // Every displayed cell's Unit must have an entry in textByUnit, or the indexer
                // throws.
                var value = cell == null ? "" : textByUnit[cell.Unit].Text;
                // The current unit's cell gets a green tint. Positions with no cell are disabled
                // and stay white.
                var button = new Button { Content = new TextBlock { Text = value, TextTrimming = TextTrimming.CharacterEllipsis, FontSize = 13 }, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left, Background = Ink((byte)(cell?.Unit == current ? 202 : 255), (byte)(cell?.Unit == current ? 231 : 255), (byte)(cell?.Unit == current ? 218 : 255)), CornerRadius = new CornerRadius(0), BorderThickness = new Thickness(0), IsEnabled = cell != null };
                if (cell != null)
                {
                    ToolTipService.SetToolTip(button, cell.Address + " · " + value);
                    // current is set before UpdateView runs, so the refresh sees the clicked unit.
                    button.Click += (_, _) => { current = cell.Unit; UpdateView(); TextBoxAt(cell.Unit); };
                }
                Grid.SetRow(button, r + 1); Grid.SetColumn(button, c + 1); table.Children.Add(button);
            }
        }
        sheetWorkspace.Children.Add(new ScrollViewer { Content = table, MaxHeight = 440, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        if (selection != null) sheetWorkspace.Children.Add(Copy($"選取：{selection.Sheet} · {selection.Address}（區段 {current + 1}）", 12));
    }

    private async Task ShowTableExtraction()
    {
        var originalStore = store;
        TableReferenceRequest? pending = null;
        // store is compared by reference with the store captured at entry, so loading another
        // document ends the loop.
        while (!windowClosed && !preparingMainClose && store == originalStore)
        {
            var request = await ShowTableExtractionOnce(pending);
            // These conditions are checked again after the await, because closing or loading a
            // document can happen while the dialog is open.
            if (request == null || windowClosed || preparingMainClose || store != originalStore) break;
            Activate();
            await Guard(() => CreateSourceReference(request.Fingerprint, null, request.Selection));
            // The last request is passed to the next dialog showing.
            pending = request;
        }
    }
}
