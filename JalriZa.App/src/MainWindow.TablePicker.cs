/*
 * Shows one page of a document for picking tables. It loads a rendered page image from the table
 * worker and scales it to fit the scroll area. Saved picks, orange suggestion boxes and a pending
 * draft are drawn on an overlay. Button states and a ledger list are kept in step with shared
 * flags. LoadPageAsync and FindTablesAsync each take a new generation ticket and a linked
 * cancellation source. A result that arrives after a newer ticket, or after ended is set, is
 * dropped, and only the current ticket clears its busy flag in finally. Regions are page fractions
 * (x, y, width, height) and are multiplied by the canvas size when drawn.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using JalriZa.Core;

namespace JalriZa.App;

public sealed partial class MainWindow {
    private sealed partial class TablePicker {
        /// <summary>
        /// Recomputes every control's enabled state, visibility and text from the picker's fields,
        /// so it must be called after any of those fields change.
        /// </summary>
        internal void UpdateControls() {
            previous.IsEnabled = page > 0;
            // Next is disabled when the page count is zero or on the last page; with 5 pages, page
            // index 4 disables it.
            next.IsEnabled = pageCount > 0 && page < pageCount - 1;
            total.Text = $"／{pageCount}";
            count.Text = $"可使用 {UsablePicks().Length} 個表格";
            confirm.Content = $"使用 {UsablePicks().Length} 個表格";
            // The note appears only when the policy lists removed pages; a null policy leaves it
            // empty.
            policyNote.Text = pagePolicy?.RemovedPages.Length > 0 ? $"略過已移除的 {pagePolicy.RemovedPages.Length} 頁；原框選保留。取消移除請回主畫面。" : "";
            refreshPolicy.IsEnabled = !loading;
            // A null policy makes Retains compare as not true, so searching the current page stays
            // disabled until a policy is loaded and keeps this page.
            findTables.IsEnabled = !loading && !finding && !scanning && raster is not null && pagePolicy?.Retains(page) == true;
            searchAll.IsEnabled = !scanning && !finding && pageCount > 0;
            stopSearch.Visibility = scanning ? Visibility.Visible : Visibility.Collapsed;
            retrySearch.Visibility = scanEntries.Values.Any(entry => entry.Failed) ? Visibility.Visible : Visibility.Collapsed;
            retrySearch.IsEnabled = !scanning && !finding;
            searchProgress.Visibility = scanning ? Visibility.Visible : Visibility.Collapsed;
            // The maximum is at least 1, so an empty document still gives the progress bar a
            // nonzero range.
            searchProgress.Maximum = Math.Max(1, pageCount);
            searchProgress.Value = scanDone;
            findTables.Content = finding ? "正在尋找表格…" : "尋找本頁表格";
            // A pending draft blocks confirmation unless the policy explicitly drops the current
            // page; with a null policy the comparison is false and the draft still blocks.
            confirm.IsEnabled = UsablePicks().Length != 0 && (pending is null || pagePolicy?.Retains(page) == false) && !loading && !finding && !scanning;
            add.IsEnabled = pending is not null && !loading && pagePolicy?.Retains(page) == true;
            clear.IsEnabled = pending is not null;
            whole.IsEnabled = raster is not null && !loading;
            progress.Visibility = loading || finding ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Rebuilds the overlay from scratch; children added later draw on top, so the pending
        /// draft sits above suggestions, which sit above saved picks.
        /// </summary>
        internal void DrawOverlay() {
            overlay.Children.Clear();
            if (raster is null) return;
            for (var index = 0; index < picks.Length; index++)
                if (picks[index].Page == page) DrawBox(picks[index].Region ?? new double[] { 0, 0, 1, 1 }, false, index + 1);
            if (suggestions is not null) {
                // Suggestions are thin dashed orange outlines with hit testing off, so pointer
                // input passes through to the canvas beneath.
                foreach (var candidate in suggestions.Candidates) {
                    var region = candidate.Region;
                    var box = new Rectangle {
                        Width = region[2] * canvas.Width, Height = region[3] * canvas.Height,
                        Stroke = new SolidColorBrush(Colors.Orange), StrokeThickness = 1,
                        StrokeDashArray = new DoubleCollection { 4, 4 }, IsHitTestVisible = false
                    };
                    Canvas.SetLeft(box, region[0] * canvas.Width);
                    Canvas.SetTop(box, region[1] * canvas.Height);
                    overlay.Children.Add(box);
                }
            }
            if (pending is not null) DrawBox(pending, true, 0);
        }

        /// <summary>
        /// Draws a draft as a dashed blue outline with no label, and a saved pick as a teal outline
        /// with a white number tag at its top-left corner. For example, region {0.1, 0.2, 0.5, 0.3}
        /// on an 800×1000 canvas gives left 80, top 200 and a 400×300 box.
        /// </summary>
        internal void DrawBox(double[] region, bool draft, int number) {
            var box = new Rectangle {
                Width = region[2] * canvas.Width, Height = region[3] * canvas.Height,
                Stroke = new SolidColorBrush(draft ? Colors.DodgerBlue : Colors.Teal), StrokeThickness = 2,
                IsHitTestVisible = false
            };
            if (draft) box.StrokeDashArray = new DoubleCollection { 6, 4 };
            Canvas.SetLeft(box, region[0] * canvas.Width);
            Canvas.SetTop(box, region[1] * canvas.Height);
            overlay.Children.Add(box);
            if (!draft) {
                var label = new Border {
                    Background = new SolidColorBrush(Colors.White),
                    Child = new TextBlock { Text = number.ToString(), Foreground = new SolidColorBrush(Colors.Teal) },
                    IsHitTestVisible = false
                };
                Canvas.SetLeft(label, region[0] * canvas.Width);
                Canvas.SetTop(label, region[1] * canvas.Height);
                overlay.Children.Add(label);
            }
        }

        /// <summary>
        /// Chooses the scale that fits the whole raster inside the viewport less 24 pixels, then
        /// applies the zoom percent. For example, a 1000×1400 raster in an 824×724 viewport gives
        /// min(0.8, 0.5) = 0.5; at 150% zoom that becomes 0.75, for a 750×1050 canvas. The overlay
        /// is redrawn because box positions depend on canvas size.
        /// </summary>
        internal void FitCanvas() {
            if (raster is null) return;
            var scale = Math.Min(Math.Max(1, scroll.ActualWidth - 24) / raster.Width, Math.Max(1, scroll.ActualHeight - 24) / raster.Height) * zoom.Value / 100;
            canvas.Width = Math.Max(1, raster.Width * scale);
            canvas.Height = Math.Max(1, raster.Height * scale);
            DrawOverlay();
        }

        internal async Task LoadPageAsync(int number, bool keepPending = false) {
            // Before the page count is known (zero), only page 0 is accepted.
            if (ended || number < 0 || (pageCount == 0 ? number != 0 : number >= pageCount)) return;
            // Cancels any running search and drops suggestions, because they belong to the page
            // being left.
            searchWork?.Cancel();
            finding = false;
            suggestions = null;
            UpdateLedger();
            renderWork?.Cancel();
            var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
            renderWork = cts;
            // The generation counter is shared with FindTablesAsync, so starting either one makes
            // any in-flight work from the other stale.
            var ticket = ++generation;
            page = number;
            pageInput.Text = (page + 1).ToString();
            // keepPending lets the caller carry a draft region onto the new page; the drag start
            // point is always cleared.
            if (!keepPending) pending = null;
            start = null;
            raster = null;
            image.Source = null;
            overlay.Children.Clear();
            loading = true;
            message.Text = "正在讀取這一頁…";
            UpdateControls();
            RefreshView();
            try {
                var request = new NativePdfTableSelection(fingerprint, number, 0, null);
                // Asks the worker for this page's preview, passing the selection request so the
                // reply can be checked against it by Validate.
                var result = await tableWorker.Request<PdfTablePreviewPage>(new WorkerRequest("pdf-table-preview", source, number, null, null, null, 1600,
                    null, null, null, null, null, null, null, null, null, false,
                    null, null, null, null, null, null, null, null, null, false,
                    null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, false,
                    null, null, null, null, null, null, null, null, null, true,
                    null, null, null, null, null, request,
                    null, null, null, null, null, null, false), cts.Token, null, TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(45));
                cts.Token.ThrowIfCancellationRequested();
                // Checked after every await: a closed picker or a newer load or search means this
                // result is discarded.
                if (ended || ticket != generation) return;
                result.Validate(request);
                // Saved picks that point past the returned page count fail the load with an error
                // message, instead of showing a page whose picks no longer fit.
                if (picks.Any(pick => pick.Page >= result.PageCount)) throw new InvalidDataException("保存的表格頁碼已失效。");
                raster = result.Image;
                image.Source = MainWindow.Bitmap(raster);
                pageCount = result.PageCount;
                message.Text = "";
                FitCanvas();
                // The saved scan entry and the page policy are read off the UI thread; the entry
                // is null when this page has no stored scan.
                var (entry, policy) = await Task.Run(() => (scanStore.Read(request, result.PageCount), policies.Read(fingerprint, result.PageCount)), cts.Token);
                cts.Token.ThrowIfCancellationRequested();
                if (ended || ticket != generation) return;
                pagePolicy = policy;
                if (entry is not null) {
                    scanEntries[page] = entry;
                    // Stored suggestions are shown only when the policy keeps this page; the entry
                    // itself is recorded either way.
                    suggestions = policy.Retains(page) ? entry.Result : null;
                }
                UpdateLedger();
                DrawOverlay();
                RefreshView();
            } catch (OperationCanceledException) {
            } catch (Exception error) {
                // Errors are reported only for the current ticket, so a superseded load cannot
                // overwrite a newer message.
                if (!ended && ticket == generation) message.Text = ProcessingErrors.Describe(error);
            } finally {
                // Clears renderWork only if it still holds this source, since a newer load may
                // already have replaced it.
                if (renderWork == cts) renderWork = null;
                cts.Dispose();
                // Only the current ticket clears loading; a superseded load leaves the flag to the
                // newer one.
                if (!ended && ticket == generation) {
                    loading = false;
                    UpdateControls();
                }
            }
        }

        /// <summary>
        /// Starts the load without awaiting it, keeping the task in renders and pruning the ones
        /// that have completed.
        /// </summary>
        internal void LoadPage(int number, bool keepPending = false) {
            renders.RemoveAll(task => task.IsCompleted);
            renders.Add(LoadPageAsync(number, keepPending));
        }

        /// <summary>
        /// Builds up to three sections: whole-document search results (hidden while scanning), this
        /// page's suggestions, and the added picks. It ends by calling UpdateControls.
        /// </summary>
        internal void UpdateLedger() {
            ledger.Items.Clear();
            if (!scanning && scanEntries.Count > 0) {
                ledger.Items.Add(MainWindow.Copy("整份搜尋結果", 12));
                foreach (var entry in scanEntries.Values.Where(ShowsInLedger).OrderBy(entry => entry.Page)) {
                    var button = new Button {
                        Content = entry.Failed ? $"第 {entry.Page + 1} 頁 · 搜尋失敗" : $"第 {entry.Page + 1} 頁 · {entry.Result?.Candidates.Length ?? 0} 個建議"
                    };
                    // Each foreach iteration has its own entry variable, so every button opens its
                    // own entry.
                    button.Click += (_, _) => OpenSearchEntry(entry);
                    ledger.Items.Add(button);
                }
            }
            if (suggestions is not null) {
                var suggested = suggestions;
                if (suggested.Candidates.Length != 0) {
                    ledger.Items.Add(MainWindow.Copy("本頁建議（點選可預覽）", 12));
                    for (var index = 0; index < suggested.Candidates.Length; index++) {
                        var candidate = suggested.Candidates[index];
                        var button = new Button {
                            Content = $"表格 {index + 1} · {candidate.Rows} 列 × {candidate.Columns} 欄" + (candidate.Method == "raster-rules" ? " · 影像格線，需核對" : "")
                        };
                        button.Click += (_, _) => PreviewSuggestion(candidate);
                        ledger.Items.Add(button);
                    }
                    // Adding all suggestions is disabled while a draft is pending. The handler
                    // uses the captured suggested object, so a later change to suggestions does
                    // not change what it adds.
                    var addAll = new Button { Content = "加入全部建議", IsEnabled = pending is null };
                    addAll.Click += (_, _) => AddAllSuggestions(suggested);
                    ledger.Items.Add(addAll);
                }
            }
            ledger.Items.Add(MainWindow.Copy("已加入", 12));
            for (var index = 0; index < picks.Length; index++) {
                // Copied because the for-loop variable is shared across iterations; without the
                // copy, every handler would see picks.Length.
                var pickIndex = index;
                var open = new Button {
                    Content = $"{index + 1}. 第 {picks[index].Page + 1} 頁" + (pagePolicy?.Retains(picks[index].Page) == false ? "（移除頁，暫不使用）" : "")
                };
                var remove = new Button { Content = "移除" };
                open.Click += (_, _) => OpenPick(pickIndex);
                remove.Click += (_, _) => RemovePick(pickIndex);
                ledger.Items.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { open, remove } });
            }
            UpdateControls();
        }

        /// <summary>
        /// With a null policy nothing is shown; otherwise a kept page appears if its search failed
        /// or found at least one candidate.
        /// </summary>
        internal bool ShowsInLedger(PdfTableSearchEntry entry) {
            if (pagePolicy?.Retains(entry.Page) != true) return false;
            return entry.Failed || entry.Result?.Candidates.Length > 0;
        }

        internal async Task FindTablesAsync() {
            if (ended || loading || finding || scanning || raster is null) return;
            PdfTablePagePolicy policy;
            try {
                // Reading the policy can throw; the error is shown and no search starts.
                policy = CurrentPolicy();
                if (!policy.Retains(page)) {
                    message.Text = "此頁已標記移除。";
                    return;
                }
            } catch (Exception error) {
                message.Text = ProcessingErrors.Describe(error);
                return;
            }
            // Only a previous search is cancelled here; the guard above already refuses to start
            // while a page is loading.
            searchWork?.Cancel();
            var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
            searchWork = cts;
            var ticket = ++generation;
            finding = true;
            suggestions = null;
            message.Text = "";
            UpdateLedger();
            DrawOverlay();
            UpdateControls();
            try {
                var request = new NativePdfTableSelection(fingerprint, page, 0, null);
                var candidates = await tableWorker.Request<PdfTableCandidatePage>(new WorkerRequest("pdf-table-candidates", source, page, null, null, null, 1600,
                    null, null, null, null, null, null, null, null, null, false,
                    null, null, null, null, null, null, null, null, null, false,
                    null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, false,
                    null, null, null, null, null, null, null, null, null, true,
                    null, null, null, null, null, request,
                    null, null, null, null, null, null, false), cts.Token, null, TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(45));
                cts.Token.ThrowIfCancellationRequested();
                if (ended || ticket != generation) return;
                candidates.Validate(request);
                // The policy read before the search is checked again, through
                // policies.RequireCurrent, before the results are accepted.
                policies.RequireCurrent(policy);
                // A candidate page count that differs from the preview's count is rejected rather
                // than mixed with the current view.
                if (candidates.PageCount != pageCount) throw new InvalidDataException("表格建議頁數與預覽不符。");
                suggestions = candidates;
                message.Text = candidates.Candidates.Length == 0 ? "未找到可靠的格線表格，仍可手動畫框。" : $"找到 {candidates.Candidates.Length} 個建議。請核對橘框；點選後可加入，也可一次加入全部。";
            } catch (OperationCanceledException) {
            } catch (Exception error) {
                if (!ended && ticket == generation) message.Text = ProcessingErrors.Describe(error);
            } finally {
                if (searchWork == cts) searchWork = null;
                cts.Dispose();
                // Only the current ticket clears finding and rebuilds the ledger, overlay and
                // controls, so the new suggestions appear.
                if (!ended && ticket == generation) {
                    finding = false;
                    UpdateLedger();
                    DrawOverlay();
                    UpdateControls();
                }
            }
        }
    }
}
