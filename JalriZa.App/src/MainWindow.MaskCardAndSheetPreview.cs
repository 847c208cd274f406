/*
 * Nested helper classes connect MainWindow controls to the window's shared state: mask cards focus
 * or split a detected mask, a manual search adds masks for each occurrence of typed text, a sheet
 * preview pages through spreadsheet cells, and a table review holds its controls and flags. Each
 * helper keeps an owner reference and works by writing owner fields (current page, selected mask,
 * selected sheet, row and column offsets). It then calls owner methods such as Draw, Show or
 * RefreshSheetPreview, so the view follows the new state. Sheet paging methods only move offsets;
 * AddButton's wrapper performs the redraw afterwards.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using JalriZa.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace JalriZa.App;

public sealed partial class MainWindow
{
    sealed partial class MaskCard
    {
        /// <summary>
        /// Event-handler entry point with no result; the mask update is routed through owner.Change
        /// instead of running directly.
        /// </summary>
        internal async void RequestUpdate() => await owner.Change(UpdateMask);

        internal async Task FocusAsync()
        {
            // Switches pages only when another page is shown, so focusing a mask on the current
            // page does not reload it.
            if (owner.current != page) await owner.Show(page);
            owner.selectedMask = mask.Id;
            // Clears the issue selection so the mask is the only selection when Draw runs.
            owner.selectedIssueId = null;
            owner.Draw();
            // Bounds.Y is a fraction of the canvas height, and the view scrolls so the mask's top
            // sits a third of the way down the viewport; for example Y 0.5, canvas 2000 and
            // viewport 600 give 1000 − 200 = 800, while masks near the top clamp to 0.
            owner.documentScroll.ChangeView(null, Math.Max(0d, mask.Bounds.Y * owner.canvas.Height - owner.documentScroll.ViewportHeight / 3d), null);
        }

        internal async Task SplitAsync()
        {
            // Without a project the split is applied straight to the workflow and redrawn; with a
            // project the page is shown and AssignIdentity is called with null instead.
            if (document.ProjectId is null)
            {
                Review.Split(owner.workflow, document, page, mask.Id);
                owner.Draw();
                return;
            }
            await owner.Show(page);
            await owner.AssignIdentity(mask, null);
        }
    }

    sealed class NameGroupChoices
    {
        public ReviewGroup group;
        public MainWindow owner;

        /// <summary>
        /// Matches name groups other than this card's own group, compared by Key.
        /// </summary>
        internal bool IsOtherName(ReviewGroup g) => g.Kind == "name" && g.Key != group.Key;

        internal string Label(ReviewGroup g) => $"{g.Canonical} → {owner.DisplayGroup(g)}";
    }

    sealed class ManualMatchSearch
    {
        public CheckBox all;
        public MainWindow owner;
        public TextBox value;
        public string selectedKind;
        public int found;

        /// <summary>
        /// Removed pages are never searched; otherwise every page qualifies when the box is
        /// checked, or only the current page when it is not. An indeterminate (null) state counts
        /// as unchecked.
        /// </summary>
        internal bool Includes(PageState p) => !p.Removed && (all.IsChecked == true || p.Number == owner.current);

        internal PageState AddMatches(PageState p)
        {
            List<Mask> added = [];
            // Null Lines count as empty, so the text-document fallback below can apply.
            List<TextLine> lines = p.Lines ?? [];
            // Text documents with no line data get one region built from the matching text unit's
            // text.
            if (owner.info?.Kind == "text" && lines.Count == 0)
            {
                TextUnitView? unit = owner.textUnits.FirstOrDefault(u => u.Number == p.Number);
                if (unit is not null) lines = [TextRegion(unit.Text)];
            }
            foreach (TextLine line in lines)
            {
                int i = 0;
                // Ordinal search that resumes after each hit, so hits never overlap: searching
                // "aa" in "aaa" finds only index 0.
                while ((i = line.Text.IndexOf(value.Text, i, StringComparison.Ordinal)) >= 0)
                {
                    Mask mask = Detection.Locate(line, i, value.Text.Length, selectedKind) with { Origin = "manual" };
                    // Occurrences that already have a mask are skipped, so repeated searches do
                    // not duplicate masks.
                    if (!p.Masks.Any(m => AnalysisSelection.SameOccurrence(m, mask))) added.Add(mask);
                    i += value.Text.Length;
                }
            }
            // found adds up across every page passed in, not just this one.
            found += added.Count;
            // A page with no new hits comes back as the same instance; otherwise a copy gets the
            // new masks appended and is marked unreviewed.
            if (added.Count == 0) return p;
            return p with { Masks = [.. p.Masks, .. added], Reviewed = false };
        }
    }

    sealed class SheetPreview
    {
        public MainWindow owner;
        public ComboBox picker;
        public StackPanel controls;
        public Grid table;

        internal bool InCurrentUnit(SpreadsheetCell c) => c.Unit == owner.current;

        internal bool InSelectedSheet(SpreadsheetCell c) => c.Sheet == owner.selectedSheet;

        /// <summary>
        /// A sheet-name unit matches the picker entry built from its text in either the plain form
        /// or the form with the hidden suffix.
        /// </summary>
        internal bool NamesSelectedSheet(TextUnitView u) => u.SheetName && (owner.selectedSheet == "工作表「" + u.Text + "」" || owner.selectedSheet == "工作表「" + u.Text + "」（隱藏）");

        internal async void SheetChanged(object sender, SelectionChangedEventArgs e)
        {
            owner.selectedSheet = picker.SelectedItem as string;
            // Both offsets reset so the newly chosen sheet opens at its first row and column.
            owner.sheetRowOffset = owner.sheetColumnOffset = 0;
            SpreadsheetCell? cell = owner.sheetCells.FirstOrDefault(InSelectedSheet);
            // The first cell's unit is preferred; a sheet with no cells falls back to the unit
            // whose sheet-name text matches, and when neither is found the preview refreshes in
            // place.
            int? unit = cell is null ? owner.textUnits.FirstOrDefault(NamesSelectedSheet)?.Number : cell.Unit;
            if (unit is int id) await owner.Guard(() => owner.Show(id));
            else owner.RefreshSheetPreview(false);
        }

        internal void AddButton(string label, bool enabled, Action action)
        {
            // Every button runs its action and then refreshes the preview, which is why the paging
            // methods below only change offsets.
            Button button = MainWindow.Button(label, () =>
            {
                action();
                owner.RefreshSheetPreview(false);
                return Task.CompletedTask;
            });
            button.IsEnabled = enabled;
            controls.Children.Add(button);
        }

        /// <summary>
        /// Moves back one page of SheetRows and clamps at 0; NextRows has no upper bound here.
        /// </summary>
        internal void PreviousRows() => owner.sheetRowOffset = Math.Max(0, owner.sheetRowOffset - SheetRows);

        internal void NextRows() => owner.sheetRowOffset = owner.sheetRowOffset + SheetRows;

        internal void PreviousColumns() => owner.sheetColumnOffset = Math.Max(0, owner.sheetColumnOffset - SheetColumns);

        internal void NextColumns() => owner.sheetColumnOffset = owner.sheetColumnOffset + SheetColumns;

        internal void AddCell(string value, int row, int column)
        {
            // Each value becomes one tinted, padded cell, placed in the table grid by row and
            // column.
            Border cell = new() { Background = Ink(232, 240, 235), Padding = new Thickness(6), Child = Copy(value, 12) };
            Grid.SetRow(cell, row);
            Grid.SetColumn(cell, column);
            table.Children.Add(cell);
        }
    }

    sealed class SheetCellLink
    {
        public SpreadsheetCell cell;
        public MainWindow owner;

        /// <summary>
        /// Showing the cell's unit is wrapped in owner.Guard.
        /// </summary>
        internal async void Open(object sender, RoutedEventArgs e) => await owner.Guard(() => owner.Show(cell.Unit));
    }

    sealed partial class TableReview
    {
        public ComboBox mode;
        public TextBlock zoomText;
        public TableGridPreview pane;
        public int? selectedCell;
        public bool running;
        public bool closing;
        public bool applicationClosing;
        public Button adjustPdf;
        public string[] retrySources;
        public string[] sources;
        public Button choose;
        public Button historyButton;
        public MenuFlyoutItem refresh;
        public DropDownButton operations;
        public TableReviewDraft draft;
        public MenuFlyoutItem reextract;
        public MenuFlyoutItem versions;
        public ListView list;
        public Button all;
        public Button none;
        public Button chooseFolder;
        public TextBox fileName;
        public Slider zoom;
        public Button updatePreview;
        public Button save;
        public Button cancel;
        public ProgressBar progressBar;
        public Button sourceOpen;
        public Button locateSource;
        public int? selected;
        public Button createReference;
        public ComboBox sourceChoices;
        public Button sourceGo;
        public HashSet<int> included;
        public string folder;
        public ReviewedTablePreview reviewedPreview;
        public TextBlock count;
        public List<TableEntry> entries;
        public List<int> order;
        public Button up;
        public Button down;
        public TextBlock persistence;
        public string saveError;
        public Task saveTask;
        public Button retrySave;
        public Button reloadSaved;
        public bool applying;
        public HashSet<int> reviewedSelection;
        public CancellationTokenSource previewWork;
        public int generation;
        public TablePreviewLayout layout;
        public TextBlock statusText;
        public CaseSearchHit[] sourceHits;
        public StackPanel sourceChoicePanel;
        public WorkerClient tableWorker;
        public bool closed;
        public TextBlock cellTitle;
        public TextBlock details;
        public TextBlock tableTitle;
        public TextBlock warnings;
        public Expander warningBox;
        public int outputGeneration;
        public TextBlock note;
        public TextBlock extractionNotice;
        public TableExtractionBatch batch;
        public Dictionary<string, PdfTablePick[]> pdfPlans;
        public Dictionary<string, PdfTablePick[]> retryPlans;
        public string saved;
        public Button reveal;
        public TextBlock sourceText;
        public CancellationTokenSource operation;
        public bool allowClose;
        public Window historyWindow;
        public Window window;
        public string sourceToOpen;
        public TableReferenceRequest referenceToCreate;
        public TaskCompletionSource operationDone;
        public Grid root;
        public LocalStore tableStore;
        public MainWindow owner;
        public TextBlock folderName;
        public CaseSearchHit sourceHit;
        public Guid quitRegistration;
        public TaskCompletionSource finished;
        public TableReferenceRequest resume;
        public string initial;

        /// <summary>
        /// Only index 1 is reversible; every other index, including 0, maps to permanent.
        /// </summary>
        internal string MaskMode() => mode.SelectedIndex == 1 ? "reversible" : "permanent";

        /// <summary>
        /// Index 0 gets its own label here, though MaskMode treats it as permanent.
        /// </summary>
        internal string MaskModeLabel() => mode.SelectedIndex == 0 ? "原文" : mode.SelectedIndex == 1 ? "可還原遮蔽" : "永久遮蔽";

        internal void ZoomChanged(object sender, RangeBaseValueChangedEventArgs e)
        {
            // The label shows the value truncated to a whole percent, while the pane takes a
            // fraction: 150 gives "150%" and a zoom of 1.5.
            zoomText.Text = $"{(int)e.NewValue}%";
            pane.Zoom(e.NewValue / 100d);
            RefreshPreview();
        }

        internal void SelectCell(int? cell)
        {
            // The selection is stored first so both the details and the preview read the new cell.
            selectedCell = cell;
            ShowCellDetails();
            RefreshPreview();
        }
    }
}
