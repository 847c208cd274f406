/*
 * Opens a document into the review window and returns to any position the caller asks for.
 * OpenPath holds the shared busy flag while it works. During that time it may swap an Office file
 * for an existing working copy, opens the job through the workflow or a PDF content handoff, and
 * asks the worker for document info. It then clears all per-document view state and shows the
 * chosen page. After busy is cleared, it starts analysis for a content copy or selects a search
 * hit in the Office or text view.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using JalriZa.Core;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;

namespace JalriZa.App;

public sealed partial class MainWindow : Window
{
    public async Task OpenPath(string path, bool attachToActiveProject = false, string? expectedFingerprint = null, CaseSearchHit? searchHit = null, PdfContentExportResult? contentCopy = null)
    {
        // A call made while another open is running returns at once and is not queued, so the
        // second open does nothing.
        if (busy) return;
        var startAnalysis = false;
        CloseKeywords(); busy = true; Refresh();
        try
        {
            rendering?.Cancel();
            var companionOpen = false;
            // The working-copy lookup runs only for a plain open: no workspace loaded and no hit,
            // fingerprint or content copy given. The extension check ignores case, so ".DOCX" also
            // matches.
            if (store.Workspace is null && searchHit is null && expectedFingerprint is null && contentCopy is null && new[] { ".docx", ".xlsx", ".pptx" }.Contains(Path.GetExtension(path).ToLowerInvariant()))
            {
                status.Text = "正在查找 Office 工作副本…";
                var existing = await worker.Request<OfficeReviewImportLookup>(new("office-import-existing", path, MaxEdge: 1600), CancellationToken.None);
                if (existing.Copy is not null)
                {
                    activeProject = await new Projects(store).LinkOfficeWorkingCopy(path, existing.Copy, attachToActiveProject ? activeProject : null);
                    // The copy's output path and fingerprint replace the requested ones. The
                    // attach flag is cleared because LinkOfficeWorkingCopy has already received
                    // the active project.
                    path = existing.Copy.Output; expectedFingerprint = existing.Copy.Fingerprint; attachToActiveProject = false;
                    companionOpen = true;
                }
            }
            PdfContentOpenedCopy? contentOpen = contentCopy is null ? null : await PdfContentHandoff.Open(store, workflow, contentCopy);
            // A handoff job wins over a new open. Without an explicit fingerprint, the search
            // hit's fingerprint is used.
            var job = contentOpen?.Job ?? await workflow.Open(path, initialSettings: null, expectedFingerprint: expectedFingerprint ?? searchHit?.Fingerprint);
            var info = await worker.Request<DocumentInfo>(TextCoordinateRequests.WithCoordinates(new("info", path, MaxEdge: 1600), job));
            startAnalysis = contentOpen?.StartAnalysis == true;
            this.info = info; this.job = job;
            if (attachToActiveProject && activeProject is not null && this.job.ProjectId is null) new Projects(store).Attach(this.job, activeProject);
            // Without attaching, the active project follows the opened job's project, which may be
            // null.
            if (!attachToActiveProject) activeProject = this.job.ProjectId;
            filename.Text = Path.GetFileName(path);
            // Everything left from the previous document is reset here, so no search hits, cells
            // or selections carry over.
            status.Text = companionOpen ? "已接續 Office 工作副本；辨識、遮蔽、移除頁面與復原紀錄保留。" : "處理紀錄自動保存；可直接匯出並保留待檢查進度。"; ClearSearch(); ResetOfficeViewer(); textUnits.Clear(); readerSections = Array.Empty<ReaderSection>(); readerTitle = null; readerUnit = null; readerPreviewReady = false; sheetCells.Clear(); sheetNames.Clear(); sheetWorkspace.Children.Clear(); unitSearch.Text = ""; selectedIssueId = null; lastDraft = null;
            // For non-PDF documents the saved page is clamped into range, for example CurrentPage
            // 7 with 5 pages gives 4.
            current = info.Kind == "pdf" ? PdfReviewNavigation.OnOpen(job) : Math.Clamp(this.job.CurrentPage, 0, this.job.Pages.Count - 1);
            if (searchHit is not null)
            {
                // An out-of-range or removed page keeps the page chosen above and only reports
                // that the hit moved.
                if (searchHit.Position >= 0 && searchHit.Position < job.Pages.Count && !job.Pages[searchHit.Position].Removed)
                {
                    current = searchHit.Position;
                    if ((searchHit.PageTextDigest is not null || searchHit.TableBounds is not null) && searchHit.Kind is "pdf" or "image")
                    {
                        // A failed locate is caught, so the hit page is still shown and only the
                        // status reports the error.
                        try
                        {
                            var located = await worker.Request<DocumentSearchReply>(new("locate-case-hit", path, MaxEdge: 1600, CaseHit: searchHit));
                            searchHits = located.Hits;
                            selectedSearchHit = searchHits.FirstOrDefault();
                            status.Text = selectedSearchHit is null
                                ? "已前往命中頁，無法確認文字位置；可重新搜尋。"
                                : searchHit.TableBounds is not null ? "已標出原始表格範圍（閱讀提示，非遮蔽）。" : selectedSearchHit.Estimated ? "已標出搜尋結果，OCR 位置為估計範圍。" : "已標出搜尋結果。";
                        }
                        catch (Exception err) { status.Text = "已前往命中頁。定位未完成：" + UiOperation.ErrorMessage(err); }
                    }
                }
                else status.Text = "搜尋位置已移除或改變，請重新搜尋。";
            }
            Refresh(); await Show(current);
        }
        finally
        {
            // The finally block releases busy even when opening throws. The exception still
            // reaches the caller.
            busy = false; Refresh();
        }
        if (contentCopy is not null)
        {
            if (startAnalysis) await Analyze();
            else status.Text = "編輯副本已有處理紀錄，已接續；可繼續未完成頁面或直接檢查，人工決定與復原紀錄保留。";
        }
        if (searchHit is not null && IsOffice) await LocateOfficeSearch(searchHit);
        else if (searchHit is not null && info?.Kind == "text" && job is not null)
        {
            // In reader mode the paragraph box at the hit's position is used, and textPreview is
            // used when there is no such TextBox.
            var exact = (IsReader ? originalParagraphs.GetValueOrDefault(searchHit.Position) as TextBox : null) ?? textPreview;
            // The range is selected only when the page and text still match the hit, so stale
            // offsets cannot select the wrong text.
            if (current == searchHit.Position && searchHit.MatchesText(job.Fingerprint, current, exact.Text))
            {
                exact.Focus(FocusState.Programmatic); exact.Select(searchHit.Offset, searchHit.Length);
                exact.StartBringIntoView(new BringIntoViewOptions { VerticalAlignmentRatio = .5, AnimationDesired = false });
                status.Text = "已選取引用／搜尋命中的原文。";
            }
            else status.Text = "已開啟文件，但無法核對文字位置；請重新搜尋。";
        }
    }
}
