/*
 * Drives two overlays on the Office page preview: a dragged rectangle that the worker maps back to
 * source text for revision or redaction, and a focus panel that finds a search hit in the original
 * layout. Both keep boxes as fractions of the image and multiply by officeImage width and height
 * to place canvas rectangles. Async replies are dropped as stale when the window closed, the job,
 * layout or page changed, or a newer request replaced the tracked token or generation. While code
 * itself sets combo boxes, changingOfficeFocus is raised so selection handlers ignore those
 * changes.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Win32;
using JalriZa.Core;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Storage.Pickers;

namespace JalriZa.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Clamps the drag start and current point into the image, orders the corners so width and
    /// height are positive, then divides by image size. Example: image 200×100, start (150,80), end
    /// (250,20) clamps right to 200 and gives Box(0.75, 0.2, 0.25, 0.6). Returns null if no drag is
    /// in progress, the image has no size, or Box.Valid rejects the result.
    /// </summary>
    private Box? OfficeRevisionBox(Point end)
    {
        if (officeRevisionStart is not { } start || officeImage.Width <= 0 || officeImage.Height <= 0) return null;
        double left = Math.Clamp(start.X, 0, officeImage.Width), top = Math.Clamp(start.Y, 0, officeImage.Height);
        double right = Math.Clamp(end.X, 0, officeImage.Width), bottom = Math.Clamp(end.Y, 0, officeImage.Height);
        Box box = new(Math.Min(left, right) / officeImage.Width, Math.Min(top, bottom) / officeImage.Height, Math.Abs(left - right) / officeImage.Width, Math.Abs(top - bottom) / officeImage.Height);
        return box.Valid ? box : null;
    }
    private void OfficeRevisionMoved(object _, PointerRoutedEventArgs e)
    {
        // When there is no valid box, the drag rectangle keeps its last size and position.
        if (officeRevisionDrag is not { } drag || OfficeRevisionBox(e.GetCurrentPoint(officeRevisionLayer).Position) is not { } box) return;
        drag.Width = box.Width * officeImage.Width; drag.Height = box.Height * officeImage.Height;
        Canvas.SetLeft(drag, box.X * officeImage.Width); Canvas.SetTop(drag, box.Y * officeImage.Height); e.Handled = true;
    }
    private async Task ReleaseOfficeRevision(PointerRoutedEventArgs e)
    {
        // The box must be computed before officeRevisionStart is cleared, because
        // OfficeRevisionBox returns null without a start point.
        var box = OfficeRevisionBox(e.GetCurrentPoint(officeRevisionLayer).Position); officeRevisionStart = null; officeRevisionLayer.ReleasePointerCaptures(); e.Handled = true;
        if (box is null || !CanPickOfficeRevision) { ClearOfficeRevisionSelection(); return; }
        // Snapshots the job, layout and page, and bumps the generation so any earlier in-flight
        // reply fails the generation check below.
        var document = job!; var layout = officeOriginal!; int page = officePage; long generation = ++officeRevisionGeneration; CancellationTokenSource cancellation = new();
        officeRevisionWork = cancellation; officeRevisionPanel.Visibility = Visibility.Visible; officeRevisionMessage.Text = "核對原文位置…";
        try
        {
            // A cancel that lands after the reply still throws here, and the empty
            // OperationCanceledException handler swallows it silently.
            var reply = await worker.Request<OfficeRevisionReply>(new("office-revision-select", document.Source, OfficeSelection: new OfficeRevisionPick(document.Fingerprint, layout.Path, layout.PreviewFingerprint, page, box)), cancellation.Token, timeout: TimeSpan.FromMinutes(3)); cancellation.Token.ThrowIfCancellationRequested();
            // Discards the reply if anything it depended on changed during the wait; the finally
            // block still releases the token and refreshes the controls.
            if (windowClosed || generation != officeRevisionGeneration || !ReferenceEquals(document, job) || officeOriginal != layout || officePage != page || !CanPickOfficeRevision) return;
            officeRevisionResult = reply; officeRevisionText.Text = reply.Text;
            // Replaces the drag rectangle with one rectangle per bound that the worker matched.
            officeRevisionLayer.Children.Clear();
            foreach (var item in reply.Bounds)
            {
                Rectangle rectangle = new() { Width = item.Width * officeImage.Width, Height = item.Height * officeImage.Height };
                rectangle.Fill = new SolidColorBrush(ColorHelper.FromArgb(60, SheetRows, 120, 240));
                rectangle.Stroke = new SolidColorBrush(Colors.DodgerBlue); rectangle.StrokeThickness = 1;
                Canvas.SetLeft(rectangle, item.X * officeImage.Width); Canvas.SetTop(rectangle, item.Y * officeImage.Height);
                officeRevisionLayer.Children.Add(rectangle);
            }
            // Truncates by text elements rather than chars so surrogate pairs and combining marks
            // are never split; 150 elements become the first 100 plus an ellipsis.
            static string FocusPreview(string value)
            {
                StringInfo info = new(value); return info.LengthInTextElements <= 100 ? value : info.SubstringByTextElements(0, 100) + "…";
            }
            var options = reply.Candidates.Select((hit, index) =>
            {
                // Prefers the full text of the unit whose Number equals the hit position, falling
                // back to the context returned by the worker; sources are numbered from 1.
                string preview = textUnits.FirstOrDefault(u => u.Number == hit.Position)?.Text ?? hit.Context;
                return new OfficeRevisionOption(hit, $"{hit.Location} · 來源 {index + 1} · {FocusPreview(preview).Replace('\n', ' ')}");
            }).ToArray();
            // The list appears and requires a manual choice whenever there are several sources or
            // the reply was truncated; only a single untruncated match is preselected.
            officeRevisionChoice.ItemsSource = options; officeRevisionChoice.Visibility = options.Length > 1 || reply.Truncated ? Visibility.Visible : Visibility.Collapsed;
            officeRevisionChoice.SelectedIndex = options.Length == 1 && !reply.Truncated ? 0 : -1;
            officeRevisionMessage.Text = options.Length == 0 ? "無法精確對應單一原文。請縮小至同一段／儲存格，或從全文改稿開啟。" :
                options.Length == 1 && !reply.Truncated ? "已對應原文；藍框尚未遮蔽。核對後可遮蔽此處或校稿；遮蔽需先完成此處辨識。" :
                reply.Truncated ? "來源超過顯示上限，請核對清單或縮小選取；不自動選擇。" : "相同文字有多個來源，請選擇並核對原文；遮蔽只影響所選位置。";
        }
        catch (OperationCanceledException) { }
        catch (Exception exception) { if (!windowClosed && generation == officeRevisionGeneration) officeRevisionMessage.Text = UiOperation.ErrorMessage(exception); }
        finally { if (ReferenceEquals(officeRevisionWork, cancellation)) officeRevisionWork = null; cancellation.Dispose(); RefreshOfficeRevisionControls(); }
    }
    private async Task RedactOfficeSelection(bool enabled)
    {
        // Requires both a chosen source and a redaction kind; the kind's Tag must be a string or
        // the cast throws.
        if (!CanPickOfficeRevision || officeRevisionChoice.SelectedItem is not OfficeRevisionOption option || officeRedactionKind.SelectedItem is not ComboBoxItem kind) return;
        var document = job!; var hit = option.Hit; string tag = (string)kind.Tag;
        // Clears the selection and marks the window busy before the request, so the same pick
        // cannot be submitted twice.
        busy = true; processing = new(); ClearOfficeRevisionSelection(); Refresh();
        try
        {
            var result = await worker.Request<KeywordRedactionApplied>(new(enabled ? "office-selection-redact" : "office-selection-unredact", document.Source, Job: document, CaseHit: hit, KeywordKind: tag), processing.Token);
            if (windowClosed || !ReferenceEquals(document, job)) return;
            // Switches the display to index 1 under the changingOfficeFocus flag so the display's
            // own selection handling does not react; a Count of 0 means the record was left
            // unchanged.
            job = result.Job; changingOfficeFocus = true; try { officeDisplay.SelectedIndex = 1; } finally { changingOfficeFocus = false; } Draw(); await UpdateTextPreview();
            status.Text = enabled ? result.Count == 0 ? "此處已遮蔽，未新增重複標記。" : "已遮蔽選取位置；其他同名資料維持原狀，可用 Ctrl＋Z 復原。" :
                result.Count == 0 ? "所選範圍沒有啟用中的遮蔽，未變更紀錄。" : $"已取消所選範圍內 {result.Count} 處遮蔽；其他位置維持原狀，可用 Ctrl＋Z 復原。";
        }
        finally { busy = false; processing.Dispose(); processing = null; Refresh(); RefreshOfficeRevisionControls(); }
    }
    private async Task OpenOfficeRevision()
    {
        if (!CanPickOfficeRevision || officeRevisionChoice.SelectedItem is not OfficeRevisionOption option) return;
        var hit = option.Hit;
        // Refuses a hit whose fingerprint or source no longer matches the open job, since its
        // offsets would point into different text.
        if (hit.Fingerprint != job!.Fingerprint || hit.Source != job.Source) throw new IOException("文件已變更，請重新框選。");
        ClearOfficeRevisionSelection();
        await ShowDocumentRevision(hit.Position, hit.Offset, hit.Length, hit);
    }
    /// <summary>
    /// Builds the focus panel once; button actions run through Guard, and "重新定位" does nothing while
    /// no hit is set.
    /// </summary>
    private void BuildOfficeFocus()
    {
        officeFocusPanel.Children.Add(officeFocusMessage);
        officeFocusPanel.Children.Add(officeFocusChoice);
        officeFocusPanel.Children.Add(Button("重新定位", () => Guard(() => officeFocusHit is null ? Task.CompletedTask : LocateOfficeSearch(officeFocusHit))));
        officeFocusPanel.Children.Add(Button("查看命中原文", () => Guard(() => ShowOfficeExtras(officeFocusHit))));
        // Only user-driven selections reach SelectOfficeFocus; programmatic changes are filtered
        // by changingOfficeFocus.
        officeFocusChoice.SelectionChanged += async (_, _) => { if (changingOfficeFocus || officeFocusChoice.SelectedItem is not OfficeFocusCandidate choice) return; await Guard(() => SelectOfficeFocus(choice)); };
        officeBottom.Children.Insert(0, officeFocusPanel);
    }
    private void ClearOfficeFocus()
    {
        // Cancels any running locate request, so its catch and finally see a different
        // officeFocusWork and leave the new state alone.
        officeFocusWork?.Cancel(); officeFocusHit = null; officeFocusResult = null; officeFocusSelected = null; officeFocusPanel.Visibility = Visibility.Collapsed;
        changingOfficeFocus = true; officeFocusChoice.ItemsSource = null; changingOfficeFocus = false;
    }
    private async Task LocateOfficeSearch(CaseSearchHit hit)
    {
        // Only Office jobs whose fingerprint matches the hit are located; earlier focus state is
        // cleared before the new hit is installed.
        var document = job; if (document is null || !IsOffice || document.Fingerprint != hit.Fingerprint) return;
        ClearOfficeFocus(); officeFocusHit = hit; officeFocusPanel.Visibility = Visibility.Visible; officeFocusMessage.Text = "正在原始版面尋找命中文字…";
        // The candidate list stays disabled until the reply arrives, and officeFocusWork tracks
        // this request for cancellation and staleness checks.
        officeFocusChoice.IsEnabled = false; CancellationTokenSource cancellation = new(); officeFocusWork = cancellation;
        try
        {
            await RetainOfficePreview(cancellation.Token);
            var result = await worker.Request<OfficeFocusReply>(new("office-locate", document.Source, hit.Position, Job: document, TextOffset: hit.Offset, TextLength: hit.Length, CaseHit: hit), cancellation.Token, timeout: TimeSpan.FromMinutes(3));
            cancellation.Token.ThrowIfCancellationRequested();
            // Drops the reply if the user moved to another position while it ran.
            if (windowClosed || !ReferenceEquals(document, job) || current != hit.Position) return;
            officeFocusResult = result; officeFocusMessage.Text = result.Message; changingOfficeFocus = true;
            officeFocusChoice.ItemsSource = result.Candidates;
            officeFocusChoice.IsEnabled = result.Candidates.Length > 0;
            changingOfficeFocus = false;
            // Jumps automatically only when the worker reports "located" with exactly one
            // candidate; otherwise the user picks from the list.
            if (result.Status == "located" && result.Candidates.Length == 1)
            {
                changingOfficeFocus = true; officeFocusChoice.SelectedIndex = 0; changingOfficeFocus = false;
                await SelectOfficeFocus(result.Candidates[0]);
            }
        }
        catch (OperationCanceledException) { if (!windowClosed && ReferenceEquals(officeFocusWork, cancellation) && officeFocusHit == hit) officeFocusMessage.Text = "定位已取消，仍可查看命中原文。"; }
        catch (Exception exception) { if (!windowClosed && ReferenceEquals(officeFocusWork, cancellation) && ReferenceEquals(document, job) && officeFocusHit == hit) officeFocusMessage.Text = "定位未完成：" + UiOperation.ErrorMessage(exception) + " 可查看命中原文。"; }
        finally { if (ReferenceEquals(officeFocusWork, cancellation)) officeFocusWork = null; cancellation.Dispose(); }
    }
    private async Task SelectOfficeFocus(OfficeFocusCandidate candidate)
    {
        // Does nothing while busy, when the reply was computed for a different original layout,
        // when the document changed, or when the hit's page was removed.
        if (busy || job is null || officeFocusHit is null || officeFocusResult?.Path != officeOriginal?.Path || job.Fingerprint != officeFocusHit.Fingerprint || job.Pages[officeFocusHit.Position].Removed) return;
        officeFocusSelected = candidate; current = officeFocusHit.Position;
        changingOfficeFocus = true; officeDisplay.SelectedIndex = 0; changingOfficeFocus = false;
        // Shows the page of the candidate's first span; the check after the await catches a newer
        // selection or a closed window.
        await ShowOfficePage(candidate.Spans[0].Page, false);
        if (officeFocusSelected != candidate || officeImage.Source is null || windowClosed) return;
        var span = candidate.Spans.FirstOrDefault(s => s.Page == officePage); if (span is null || span.Bounds.Length == 0) return;
        // Scrolls so the union of the span's boxes sits 30% in from the viewport's top-left.
        // Example: union.X 0.5, image width 1000, zoom 2 gives 1000 px, and minus 0.30 × 800
        // viewport gives 760; negative results clamp to 0.
        var union = Box.Union(span.Bounds); double factor = officeScroll.ZoomFactor;
        officeScroll.ChangeView(Math.Max(0, union.X * officeImage.Width * factor - officeScroll.ViewportWidth * 0.30), Math.Max(0, union.Y * officeImage.Height * factor - officeScroll.ViewportHeight * 0.30), null);
    }
    private void DrawOfficeFocus()
    {
        // The panel is shown only while the current position is the hit's own position in the same
        // document.
        bool visible = officeFocusHit is not null && job?.Fingerprint == officeFocusHit.Fingerprint && current == officeFocusHit.Position;
        officeFocusPanel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        // Rectangles are drawn only in display index 0 on the matching layout, with a chosen
        // candidate and a page that is not removed.
        if (!visible || officeDisplay.SelectedIndex != 0 || officeFocusResult?.Path != officeOriginal?.Path || officeFocusSelected is null || job!.Pages[current].Removed) return;
        // Only spans on the page currently shown are drawn.
        foreach (var box in officeFocusSelected.Spans.Where(s => s.Page == officePage).SelectMany(s => s.Bounds))
        {
            var rectangle = new Rectangle { Width = box.Width * officeImage.Width, Height = box.Height * officeImage.Height };
            rectangle.Fill = new SolidColorBrush(ColorHelper.FromArgb(60, SheetRows, 120, 240));
            rectangle.Stroke = new SolidColorBrush(ColorHelper.FromArgb(255, SheetRows, 120, 240)); rectangle.StrokeThickness = 1;
            Canvas.SetLeft(rectangle, box.X * officeImage.Width); Canvas.SetTop(rectangle, box.Y * officeImage.Height); officeHighlights.Children.Add(rectangle);
        }
    }
}
