/*
 * Builds a keyword search panel that replaces the normal review panel, sends the query to a
 * background worker, lists the returned hits for the user to tick, and sends the ticked hit ids
 * back to apply masks. Searching runs under its own keywordBusy flag and a per-search
 * CancellationTokenSource held in keywordWork, so closing the panel can cancel it. Applying uses
 * the window-wide busy flag and processing token instead. Results are tied to the job they came
 * from through keywordDocument, and every action first checks that the current job is still that
 * one.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using JalriZa.Core;

namespace JalriZa.App;

public sealed partial class MainWindow
{
    /// <summary>
    /// Lays out a three-row grid: the header controls on an auto row, the hit list filling the star
    /// row, and the apply actions on the last auto row.
    /// </summary>
    private void BuildKeywordPanel()
    {
        keywordPanel.RowDefinitions.Add(new() { Height = GridLength.Auto });
        keywordPanel.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
        keywordPanel.RowDefinitions.Add(new() { Height = GridLength.Auto });
        var head = new StackPanel { Spacing = 8 };
        head.Children.Add(Copy("搜尋並批次遮蔽", 18));
        keywordClose = Button("回到遮蔽清單", () => { CloseKeywords(); return Task.CompletedTask; }); head.Children.Add(keywordClose);
        head.Children.Add(keywordQuery);
        // Each kind tag is kept in the item's Tag and later sent to the worker, while KindLabel
        // supplies the text shown.
        foreach (string kind in new[] { "name", "nationalID", "phone", "email", "address", "birthDate", "account", "organization", "passport", "businessID", "licensePlate", "location" })
        {
            keywordKind.Items.Add(new ComboBoxItem { Content = KindLabel(kind), Tag = kind });
        }
        keywordKind.SelectedIndex = 0;
        head.Children.Add(keywordKind);
        keywordSearch = Button("搜尋", () => Guard(SearchKeywords)); head.Children.Add(keywordSearch);
        head.Children.Add(keywordMessage);
        var select = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // Select-all ticks only hits whose Selectable is true, and does nothing until a plan
        // exists.
        keywordAll = Button("全選可遮蔽", () =>
        {
            if (!busy && !keywordBusy && keywordPlan != null)
            {
                keywordHits.SelectedItems.Clear();
                foreach (var hit in keywordPlan.Hits.Where(h => h.Selectable)) keywordHits.SelectedItems.Add(hit);
            }
            return Task.CompletedTask; });
        keywordClear = Button("清除", () => { if (!busy && !keywordBusy) keywordHits.SelectedItems.Clear(); return Task.CompletedTask; });
        select.Children.Add(keywordAll); select.Children.Add(keywordClear); head.Children.Add(select);
        keywordPanel.Children.Add(head);
        Grid.SetRow(keywordHits, 1); keywordPanel.Children.Add(keywordHits);
        var actions = new StackPanel { Spacing = 8 };
        keywordApply = Button("遮蔽勾選項目", () => Guard(ApplyKeywords)); Primary(keywordApply); actions.Children.Add(keywordApply);
        actions.Children.Add(Copy("整批可用 Ctrl＋Z 復原；不自動確認、不匯出、不改變移除頁面。", 12));
        Grid.SetRow(actions, 2); keywordPanel.Children.Add(actions);
        keywordHits.SelectionChanged += (_, _) =>
        {
            // The list itself can still tick non-selectable hits, so they are removed again here.
            // The array copy is needed because SelectedItems changes during the loop, and the
            // nested SelectionChanged then finds nothing to remove.
            foreach (KeywordRedactionHit blocked in keywordHits.SelectedItems.OfType<KeywordRedactionHit>().Where(h => !h.Selectable).ToArray()) keywordHits.SelectedItems.Remove(blocked);
            RefreshKeywordControls();
        };
        keywordHits.ItemClick += async (_, e) => { if (e.ClickedItem is KeywordRedactionHit hit && !busy && !keywordBusy) await Guard(() => LocateKeyword(hit)); };
        // Editing the query or kind drops the old plan, so Apply can never act on hits from a
        // different search.
        keywordQuery.TextChanged += (_, _) => ResetKeywordResults();
        keywordKind.SelectionChanged += (_, _) => ResetKeywordResults();
    }

    private void ResetKeywordResults()
    {
        keywordPlan = null; keywordDocument = null; keywordHits.ItemsSource = null;
        RefreshKeywordControls();
    }

    private void RefreshKeywordControls()
    {
        // Calls can arrive before BuildKeywordPanel has created the buttons, and keywordSearch is
        // still null until then.
        if (keywordSearch == null) return;
        bool editable = !busy && !keywordBusy;
        keywordQuery.IsEnabled = keywordKind.IsEnabled = keywordHits.IsEnabled = keywordSearch.IsEnabled = keywordAll.IsEnabled = keywordClear.IsEnabled = editable;
        // Close stays enabled during a search so it can cancel that search, but not while the
        // window-wide busy flag is set.
        keywordClose.IsEnabled = !busy;
        // Apply needs a plan and at least one ticked hit, and its label shows the ticked count.
        keywordApply.IsEnabled = editable && keywordPlan != null && keywordHits.SelectedItems.Count > 0;
        keywordApply.Content = $"遮蔽勾選的 {keywordHits.SelectedItems.Count} 處";
    }

    private Task OpenKeywords()
    {
        // Throws instead of returning when there is no job or no page has been analyzed.
        if (busy || job == null || !job.Pages.Any(p => p.Analyzed)) throw new InvalidOperationException("請先完成辨識。");
        normalReviewPanel.Visibility = Visibility.Collapsed;
        keywordPanel.Visibility = Visibility.Visible;
        RefreshKeywordControls();
        return Task.CompletedTask;
    }

    private void CloseKeywords()
    {
        if (busy) return;
        // Cancelling ends the pending search with OperationCanceledException, and because
        // keywordWork no longer holds that request, the search's finally leaves this state alone.
        keywordWork?.Cancel(); keywordBusy = false; keywordWork = null;
        ResetKeywordResults(); keywordPanel.Visibility = Visibility.Collapsed;
        if (normalReviewPanel != null) normalReviewPanel.Visibility = Visibility.Visible;
    }

    private async Task SearchKeywords()
    {
        if (busy || keywordBusy || job == null) return;
        // The job is captured so that a result arriving after the job has been replaced is thrown
        // away at the check below.
        Job document = job; using var request = new CancellationTokenSource();
        try
        {
            keywordWork = request; keywordBusy = true; ResetKeywordResults(); keywordMessage.Text = "搜尋中…";
            string kind = (string)((ComboBoxItem)keywordKind.SelectedItem).Tag;
            var workerRequest = new WorkerRequest("keyword-search", document.Source, Job: document, MaxEdge: 1600, Query: keywordQuery.Text, KeywordKind: kind);
            KeywordRedactionPlan result = await worker.Request<KeywordRedactionPlan>(workerRequest, request.Token);
            request.Token.ThrowIfCancellationRequested();
            // The result is stale if the window closed, the job changed, or a newer search or a
            // close has replaced keywordWork.
            if (windowClosed || document != job || keywordWork != request) return;
            keywordPlan = result; keywordDocument = document;
            keywordHits.ItemsSource = result.Hits;
            keywordMessage.Text = $"找到 {result.Hits.Length} 筆，請勾選。" + (result.Truncated ? "僅列前1000筆，請縮小搜尋。" : "") + "無可靠字元框的項目需人工補框。";
        }
        catch (OperationCanceledException) { }
        catch (Exception exception) { if (keywordWork == request) keywordMessage.Text = UiOperation.ErrorMessage(exception); }
        finally
        {
            // Only the search that still owns keywordWork clears the busy state, so a superseded
            // request cannot unlock a newer one.
            if (keywordWork == request)
            {
                keywordWork = null; keywordBusy = false; RefreshKeywordControls();
            }
        }
    }

    private async Task LocateKeyword(KeywordRedactionHit hit)
    {
        // Hits are only located while they still belong to the current job.
        if (keywordPlan == null || job == null || job != keywordDocument) return;
        // Text documents open the hit's page, and office files also run the text locator with the
        // hit's offset and length. Other documents convert every hit, with its mask bounds, into
        // search hits so the page view can mark the clicked one.
        if (info?.Kind == "text")
        {
            await Show(hit.Page);
            if (IsOffice) await LocateOfficeSearch(new CaseSearchHit(job.Fingerprint, job.Source, Path.GetExtension(job.Source).TrimStart('.'), job.Pages[hit.Page].Location ?? "", hit.Context, hit.Page, hit.Offset, hit.Length));
        }
        else
        {
            searchHits = keywordPlan.Hits.Select(h => new DocumentSearchHit(h.Page, h.Offset, h.Context, h.Length, h.Masks.Select(m => m.Bounds).ToArray(), h.Estimated)).ToArray();
            // The clicked hit comes from the same plan that was just converted, so First finds the
            // match on the same page and offset.
            selectedSearchHit = searchHits.First(h => h.Page == hit.Page && h.Offset == hit.Offset);
            await Show(hit.Page);
        }
    }

    private async Task ApplyKeywords()
    {
        if (busy || keywordBusy || job == null || keywordPlan == null || job != keywordDocument) return;
        // Only hit ids are sent. The worker also receives the plan's query, kind and signature,
        // not the plan itself.
        string[] selected = keywordHits.SelectedItems.OfType<KeywordRedactionHit>().Select(h => h.Id).ToArray();
        if (selected.Length == 0) return;
        // The plan and job are captured before the await, and setting busy with a fresh processing
        // token also disables every keyword control.
        KeywordRedactionPlan plan = keywordPlan; Job document = job; busy = true; processing = new(); Refresh(); RefreshKeywordControls();
        try
        {
            var request = new WorkerRequest("keyword-apply", document.Source, Job: document, MaxEdge: 1600, Query: plan.Query, KeywordKind: plan.Kind, KeywordSignature: plan.Signature, SelectedHits: selected);
            KeywordRedactionApplied result = await worker.Request<KeywordRedactionApplied>(request, processing.Token);
            // The returned job replaces the current one, which makes the old hits invalid, so the
            // results are cleared.
            job = result.Job; ResetKeywordResults(); keywordMessage.Text = $"已遮蔽 {result.Count} 處，可用 Ctrl＋Z 整批復原。"; status.Text = keywordMessage.Text;
            Draw(); await UpdateTextPreview();
        }
        finally { busy = false; processing.Dispose(); processing = null; Refresh(); RefreshKeywordControls(); }
    }
}
