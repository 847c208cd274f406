/*
 * Loads, filters and previews the text units of a text-kind document, and builds the spreadsheet
 * sheet index that the filtering depends on. Worker replies are checked against the captured job,
 * and against a generation counter where one is kept, so a reply that arrives after the user
 * switched documents or started a newer preview is dropped. LoadTextUnits must fill textUnits
 * before BuildSheetIndex runs, and BuildSheetIndex must run before FilterTextUnits. The companion
 * PDF and signing windows are kept to one instance each.
 */
using System.Linq;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics;
using Windows.Storage.Pickers;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using JalriZa.Core;
using WinRT.Interop;
using WinRT;
using Windows.Media;
using Windows.Media.Capture;
using Windows.Security.Authorization.AppCapabilityAccess;
using Windows.Storage.Streams;

namespace JalriZa.App;
using Microsoft.Windows.ApplicationModel.Resources;
using Microsoft.UI.Dispatching;
using System.Windows.Input;

public sealed partial class MainWindow : Window
{
    async Task LoadTextUnits()
    {
        // A unit count equal to the page count is treated as already loaded, so repeated calls
        // skip the worker round trip.
        if (job is null || info?.Kind != "text" ||
            textUnits.Count == job.Pages.Count) return;
        var document = job;
        var units = await worker.Request<List<TextUnitView>>(TextCoordinateRequests.WithCoordinates(new(
            "text-units", document.Source), document));
        // The job is compared by reference, so a reply for a document the user has since left is
        // discarded before it touches shared lists.
        if (document != job) return;
        textUnits.Clear(); textUnits.AddRange(units);
        readerSections = ReaderSection.Build(textUnits.Select(u => (u.Number, u.Location, u.VisibilityHint)),
            Path.GetExtension(document.Source).ToLowerInvariant());
        if (IsReader) currentPageOnly.IsChecked = true;
        // This must run before the filter, because the filter hides units that this step records
        // in cellUnitIDs.
        BuildSheetIndex();
        FilterTextUnits();
    }

    void FilterTextUnits()
    {
        // While this flag is set, the SelectionChanged handler does not navigate, since resetting
        // ItemsSource and SelectedItem raises selection events. For spreadsheets, cell units are
        // listed only while the search box has text; otherwise every unit whose text contains the
        // search, ignoring case, is listed.
        refreshingUnits = true;
        // The normal spreadsheet review path stays text-oriented per sheet, with
        // cell coordinates and conflicts rather than a spatial stack of pages.
        unitList.ItemsSource = textUnits.Where(u => (!IsSpreadsheet || !string.IsNullOrEmpty(unitSearch.Text) || !cellUnitIDs.Contains(u.Number)) && (string.IsNullOrEmpty(unitSearch.Text) || u.Text.Contains(unitSearch.Text, StringComparison.OrdinalIgnoreCase))).ToArray();
        unitList.SelectedItem = textUnits.FirstOrDefault(u => u.Number == current);
        refreshingUnits = false;
    }

    async Task UpdateTextPreview()
    {
        if (job is null || info?.Kind != "text") return;
        // Each call takes a new generation number. If call A holds 3 and a later call B holds 4,
        // A's late reply fails 3 == 4 and is ignored.
        var generation = ++textPreviewGeneration; var document = job;
        try
        {
            var rows = await worker.Request<IdentityListRow[]>(new("identity-list", document.Source, Job: document));
            if (generation != textPreviewGeneration || document != job) return;
            identityFingerprint = document.Fingerprint; identityRevision = document.Revision;
            // A duplicate key makes ToDictionary throw, and the catch below reports that in the
            // status line instead of updating the list.
            identityTokens = rows.ToDictionary(r => r.Key, r => r.Token); RefreshGroupedReview();
        }
        catch (Exception error)
        {
            // A failed identity list only sets the status, and only for the newest generation; the
            // preview steps below still run.
            if (generation == textPreviewGeneration) status.Text = "轉換清單暫時無法更新：" + ProcessingErrors.Describe(error);
        }
        if (generation != textPreviewGeneration || document != job) return;
        // Office layout mode refreshes the office viewer and returns, so it never reaches the
        // plain-text preview request.
        if (ShowOfficeLayout)
        {
            await RefreshOfficeViewer(false);
            if (generation == textPreviewGeneration && document == job)
            {
                readerPreviewReady = officeOutput is not null; RefreshReaderControls();
            }
            return;
        }
        if (IsOffice)
        {
            // Pending office rendering and detail loads are cancelled, and the page generation is
            // bumped before the text preview replaces them.
            officeRendering?.Cancel(); officePageGeneration++; officeDetailLoading?.Cancel();
        }
        if (IsReader) { await RefreshReader(generation); return; }
        try
        {
            var output = await worker.Request<TextReply>(
                new("preview-text", job.Source, Page: current, Job: job));
            if (generation == textPreviewGeneration) outputText.Text = output.Text;
        }
        catch (Exception error)
        {
            if (generation == textPreviewGeneration)
                outputText.Text = "無法預覽：" + ProcessingErrors.Describe(error);
        }
    }

    void BuildTextWorkspace()
    {
        textPreview.MinWidth = 0; textPreview.MinHeight = 100;
        textPreview.FontSize = 16;
        textPreview.MaxHeight = 240;
        outputText.MinHeight = 100; outputText.MaxHeight = 240;
        textWorkspace.Children.Add(unitSearch); textWorkspace.Children.Add(sheetWorkspace);
        textWorkspace.Children.Add(textPreviewHint);
        textWorkspace.Children.Add(unitList);
        textWorkspace.Children.Add(Copy("原文", 16));
        textWorkspace.Children.Add(textPreview);
        textWorkspace.Children.Add(Copy("輸出預覽", 16));
        textWorkspace.Children.Add(outputText);
        textWorkspace.Children.Add(Button("貼上文字補標…", () => Guard(ManualText)));
        unitSearch.TextChanged += (_, _) => FilterTextUnits();
        unitList.SelectionChanged += async (_, _) =>
        {
            // Clicking a unit jumps to it through Guard, but only when the change came from the
            // user rather than from FilterTextUnits.
            if (!refreshingUnits && unitList.SelectedItem is TextUnitView unit)
                await Guard(() => Show(unit.Number));
        };
    }

    static void Reveal(string? path)
    {
        // A missing file or folder is ignored instead of starting Explorer.
        if (string.IsNullOrEmpty(path) || (!File.Exists(path) && !Directory.Exists(path))) return;
        // The "/select," argument makes Explorer open the containing folder with the item
        // highlighted.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe")
        { UseShellExecute = true, ArgumentList = { "/select,", path } });
    }

    Task ShowSearchablePdf()
    {
        // A single window is reused. Its Closed handler clears the field, so the next call creates
        // a fresh one.
        if (searchablePdfWindow is null)
        {
            searchablePdfWindow = new SearchablePdfWindow(
                this,
                store,
                worker,
                info?.Kind == "pdf" ? job?.Source : null,
                () =>
                {
                    // This begin callback takes the busy flag only when it is free and the main
                    // window is still open; the next callback releases it.
                    if (busy || windowClosed) return false;
                    busy = true; Refresh(); return true;
                },
                () => { busy = false; if (!windowClosed) Refresh(); },
                result =>
                {
                    if (windowClosed) return;
                    // The job is reloaded by fingerprint to pick up the saved result, and the old
                    // object is kept if the store returns null.
                    if (job is not null) job = store.Load(job.Fingerprint) ?? job;
                    status.Text = $"可搜尋 PDF 已另存 · {result.ElapsedSeconds:F1} 秒";
                    Refresh();
                });
            searchablePdfWindow.Closed += (_, _) => searchablePdfWindow = null;
        }
        searchablePdfWindow.Activate();
        return Task.CompletedTask;
    }

    Task ShowSigningRequests()
    {
        if (signingWindow is null)
        {
            signingWindow = new SigningRequestsWindow(this, store, worker, Bitmap);
            signingWindow.Closed += (_, _) => signingWindow = null;
        }
        signingWindow.Activate();
        return Task.CompletedTask;
    }

    bool IsSpreadsheet => info?.Kind == "text" && string.Equals(Path.GetExtension(job?.Source), ".xlsx", StringComparison.OrdinalIgnoreCase);

    string UnitNoun => info?.Kind == "text" ? "區段" : "頁";

    void BuildSheetIndex()
    {
        // All sheet state is reset on every call, so a non-spreadsheet document leaves it empty.
        sheetCells.Clear(); cellUnitIDs.Clear(); sheetNames.Clear();
        selectedSheet = null;
        if (!IsSpreadsheet) return;
        foreach (var unit in textUnits)
            if (SpreadsheetCell.Parse(unit.Number, unit.Location) is { } cell)
            { sheetCells.Add(cell); cellUnitIDs.Add(unit.Number); }
        foreach (var hidden in textUnits.Where(u => u.SheetName))
        {
            var name = $"工作表「{hidden.Text}」";
            // A sheet-name unit with text A becomes 工作表「A」. If the parsed cells use that label
            // with the hidden suffix, the cell label is used, so list names match cell sheets.
            name = sheetCells.FirstOrDefault(c => c.Sheet == name || c.Sheet == $"{name}（隱藏）")?.Sheet ?? name;
            if (!sheetNames.Contains(name)) sheetNames.Add(name);
        }
        // Sheets that appear only in cell coordinates are appended after the named ones, without
        // duplicates.
        foreach (var name in sheetCells.Select(c => c.Sheet).Distinct()) if (!sheetNames.Contains(name)) sheetNames.Add(name);
    }
}
