/*
 * Builds and refreshes the detail view for one page of an arrangement dialog. Analyze runs
 * recognition on a copied page and then previews it again. Refresh reloads state and returns to
 * the previewed page if it still exists. LoadDetail rebuilds the mask and issue controls right
 * away, then awaits a rendered raster and, for copied pages, identity options from the owner's
 * worker. These methods share the dialog fields working, closed, state, previewing and generation,
 * and comparing seq with generation drops results from loads that a newer one has replaced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using JalriZa.Core;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using WinRT.Interop;
using MediaBrush = Microsoft.UI.Xaml.Media.Brush;
using MediaColor = Windows.UI.Color;
using WPoint = Windows.Foundation.Point;
using WRect = Windows.Foundation.Rect;
using WSize = Windows.Foundation.Size;
using Float = System.Single;

namespace JalriZa.App;

public sealed partial class MainWindow
{
    private sealed partial class ArrangementDialog
    {
        private async Task Analyze(int page)
        {
            // Ignores the call while another operation runs, after the dialog closes, or before
            // any state has loaded.
            if (working || closed || state is null) return;
            // Captures the current state so the analysis works from this snapshot even if state is
            // replaced during the await.
            var prior = state;
            CopiedAnalysisCompletion? completion = null;
            // run reports success as a bool; completion is set only inside the lambda, so it can
            // still be null afterwards.
            var succeeded = await run(async token => completion = await AnalyzeCopied(prior, page, token));
            if (closed) return;
            if (!succeeded)
            {
                // On failure, reloads state so the view matches what was stored instead of the
                // pre-analysis snapshot.
                await Refresh();
                return;
            }
            await PreviewPage(page);
            // The status line is written only when the dialog is still open and the analysis
            // produced a completion.
            if (!closed && completion is not null)
                statusLine.Text = $"貼入頁辨識完成 · 新增 {completion.AddedMasks} 處遮蔽 · {completion.PendingIssues} 個待檢查提醒 · 耗時 {completion.ElapsedSeconds:0.0} 秒。";
        }

        private async Task Refresh()
        {
            if (working || closed) return;
            // Captures previewing before the await, because later previews can change it.
            var previous = previewing;
            var succeeded = await run(token => LoadState(previous, token));
            if (closed) return;
            // A failed load clears state, so later calls such as Analyze return early until a
            // reload succeeds.
            if (!succeeded) state = null;
            refreshControls();
            // Returns to page p only if the reloaded plan still has an item with that SourcePage;
            // if that page has left the plan, the selected preview is shown instead.
            if (previous is int p && state?.Plan.Pages.Any(item => item.SourcePage == p) == true)
                await PreviewPage(p);
            else
                await RefreshSelectedPreview();
        }

        internal async Task LoadDetail(int page, double magnification, PdfPageArrangementItem item, PageArrangementState snapshot, CancellationToken token, long seq)
        {
            previewing = page;
            grid.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            detailPanel.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            detailHost.Clear();
            zoom.Value = magnification;
            // The host scales with magnification. For example, a width of 800 at 1.5 gives (800 −
            // 20) × 1.5 = 1170 by 340 × 1.5 = 510.
            detailHost.Width = (width - 20) * magnification;
            detailHost.Height = 340 * magnification;
            detailLabel.Text = ArrangementLabel(item) + " · 正在載入預覽…";
            masksPanel.Children.Clear();
            // Clears the tracked controls and the review button so refreshControls does not update
            // controls left over from the previous page.
            detailControls.Clear();
            detailAvailability.Clear();
            reviewedButton = null;
            refreshControls();
            // Reads rawPreview once so the raster request and the final label agree even if the
            // flag changes during the await.
            var requestedRaw = rawPreview;
            // Added to the panel now but filled only after identity options arrive, which keeps
            // its place between the issues and the mask list.
            StackPanel identityPanel = new() { Spacing = 8 };
            if (item.Copied is { } copied)
            {
                masksPanel.Children.Add(Copy(copied.Removed ? "已標記移除，遮蔽副本將不包含此頁；仍可查看與調整。" : "勾選要遮蔽的項目；取消勾選保留原文。所有變更可跨日復原。", 12));
                var unresolved = copied.Issues.Count(issue => issue.Resolution == "pending");
                masksPanel.Children.Add(Copy(copied.Reviewed ? "✓ 此貼入頁已檢查。再改遮蔽或提醒會取消確認。" : $"此貼入頁尚未確認 · {unresolved} 個待處理提醒", 12));
                var reviewActions = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 8 };
                // The toggle reads Reviewed from the plan passed to Save, not from the captured
                // copied, so it flips the latest stored value.
                reviewedButton = addButton(reviewActions, copied.Reviewed ? "取消已檢查" : "標記已檢查", () => Save(p =>
                    CopiedPageEditing.SetReviewed(p, page, !p.Pages.Single(i => i.SourcePage == page).Copied!.Reviewed)), false);
                // Marking as reviewed is allowed only when nothing is running and no issue is
                // still pending.
                reviewedButton.IsEnabled = !working && unresolved == 0;
                var analyze = addButton(reviewActions, "辨識此貼入頁", () => Analyze(page), false);
                detailControls.Add(analyze);
                masksPanel.Children.Add(reviewActions);
                if (unresolved > 0)
                {
                    StackPanel issueActions = new() { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 8 };
                    foreach (var apply in new[] { true, false })
                    {
                        // The pending ids are gathered from the plan at save time, so issues
                        // resolved in the meantime are left alone.
                        var button = addButton(issueActions, apply ? "遮蔽全部提醒範圍" : "保留全部提醒原文", () => Save(p =>
                            CopiedPageEditing.ResolveIssues(p, page,
                                p.Pages.Single(i => i.SourcePage == page).Copied!.Issues.Where(i => i.Resolution == "pending").Select(i => i.Id).ToHashSet(),
                                apply)), false);
                        detailControls.Add(button);
                    }
                    masksPanel.Children.Add(issueActions);
                    foreach (var issue in copied.Issues)
                    {
                        var panel = new StackPanel { Spacing = 4 };
                        var preview = string.IsNullOrWhiteSpace(issue.Text) ? issue.Reason : issue.Text;
                        // Falls back to Reason when Text is blank and cuts long text to 120
                        // characters plus an ellipsis; a 200-character text shows its first 120.
                        panel.Children.Add(Copy("待檢查：" + (preview.Length > 120 ? preview[..120] + "…" : preview), 12));
                        var issueRow = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 8 };
                        // Highlighting changes no data; it only marks the issue on the host and
                        // redraws.
                        var highlight = addButton(issueRow, "顯示範圍", () =>
                        {
                            detailHost.HighlightedIssue = issue.Id;
                            detailHost.Draw();
                            return Task.CompletedTask;
                        }, false);
                        detailControls.Add(highlight);
                        foreach (var apply in new[] { true, false })
                        {
                            var button = addButton(issueRow, apply ? "遮蔽此範圍" : "保留原文", () => Save(p =>
                                CopiedPageEditing.ResolveIssues(p, page, new HashSet<string> { issue.Id }, apply)), false);
                            detailControls.Add(button);
                        }
                        panel.Children.Add(issueRow);
                        masksPanel.Children.Add(panel);
                    }
                }
                masksPanel.Children.Add(identityPanel);
                StackPanel maskRows = new() { Spacing = 6 };
                for (var index = 0; index < copied.Masks.Length; index++)
                {
                    var mask = copied.Masks[index];
                    var text = string.IsNullOrWhiteSpace(mask.OriginalText) ? "人工框選" : mask.OriginalText;
                    CheckBox box = new() { Content = Copy(KindLabel(mask.Kind) + " · " + (text.Length > 80 ? text[..80] + "…" : text), 12), IsChecked = mask.Enabled };
                    maskRows.Children.Add(box);
                    detailControls.Add(box);
                    // Each click saves only this mask with the box's new checked state; the mask
                    // value is the one captured when the list was built.
                    box.Click += async (_, _) => await Save(p => OneMask(p, page, mask, box.IsChecked == true));
                }
                masksPanel.Children.Add(new Expander { Header = $"個別遮蔽（{copied.Masks.Length}）", Content = maskRows, HorizontalAlignment = HorizontalAlignment.Stretch });
            }
            else masksPanel.Children.Add(Copy(item.Blank is not null ? "插入的空白頁沒有辨識內容。" : "原頁的遮蔽請在主畫面調整。", 12));
            // The preview request carries the snapshot's revision and the raw flag captured
            // earlier, tying the raster to the state the controls were built from.
            var raster = await owner.worker.Request<Raster>(
                new WorkerRequest("arrangement-preview", document.Source, page, null, null, null, 1600, null, null, null, null, null, null, null, null, null, false,
                    ArrangementRevision: snapshot.Revision, ArrangementRawPreview: requestedRaw),
                token);
            // Drops the result if the dialog closed or a newer LoadDetail raised generation while
            // this request was pending.
            if (closed || seq != generation) return;
            detailHost.Show(item, raster, Bitmap(raster), requestedRaw, (width - 20) * magnification, 340 * magnification);
            detailLabel.Text = ArrangementLabel(item) + (requestedRaw ? " · 原文與遮蔽範圍（僅本機人工檢查）" : " · 實色遮蔽預覽");
            refreshControls();
            if (item.Copied is not null)
            {
                // Identity options are always requested without the raw preview, whatever the
                // display mode.
                var identity = await owner.worker.Request<CopiedIdentityOptions>(
                    new WorkerRequest("arrangement-identity-options", document.Source, page, null, null, null, 1600, null, null, null, null, null, null, null, null, null, false,
                        ArrangementRevision: snapshot.Revision, ArrangementRawPreview: false),
                    token);
                // The same stale check runs again after this second await before identityPanel is
                // filled.
                if (closed || seq != generation) return;
                AddIdentityOptions(identityPanel, item, snapshot.Revision, identity);
            }
        }
    }
}
