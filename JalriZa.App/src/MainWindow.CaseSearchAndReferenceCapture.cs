/*
 * Runs two dialogs inside the main window. The first is a case search that sends a keyword search,
 * semantic search or index rebuild to the background worker and lets the user pick a hit. The
 * second is a reference capture that turns a text selection in a stored document unit into an
 * anchor. A generation counter and the closed flag stop progress from an earlier or closed search
 * from touching the UI. A small helper edits the current page's masks. Closing either dialog
 * cancels its token, so any pending worker call ends with cancellation.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Input;
using JalriZa.Core;
using System.IO;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.Foundation;

namespace JalriZa.App;

public sealed partial class MainWindow : Window
{
	private sealed partial class CaseSearchHandler
	{
		internal async Task Search(bool rebuild)
		{
			SearchRequest a = new SearchRequest();
			a.search = this;
			// Nothing happens while a search runs, after the dialog closes, or when a plain search
			// has a blank query; a rebuild needs no query text.
			if (searching || closed || !rebuild && string.IsNullOrWhiteSpace(query.Text)) return;
			SearchRequest n = a;
			// Each run takes a new generation, and ReportProgress drops any update whose request
			// number no longer matches it.
			n.request = ++generation;
			searching = true;
			submit.IsEnabled = false;
			rebuildButton.IsEnabled = false;
			query.IsEnabled = false;
			mode.IsEnabled = false;
			// Clearing scores stops keyword hits from being labelled as semantic candidates in
			// ListSelectionChanged.
			scores.Clear();
			dialog.IsPrimaryButtonEnabled = false;
			list.ItemsSource = null;
			context.Text = "";
			coverage.Text = "";
			message.Text = "核對原件與搜尋索引…";
			progress.Value = 0;
			progress.Visibility = Visibility.Visible;
			try
			{
				CaseSemanticSearch.Result semantic = null;
				CaseSearchReply result;
				// Mode index 1 means semantic search, but a rebuild always takes the index-case
				// path whatever mode is selected.
				if (!rebuild && mode.SelectedIndex == 1)
				{
					semantic = await owner.worker.Request<CaseSemanticSearch.Result>(new WorkerRequest("semantic-search-case", projectId, 0, null, null, null, 1600, null, null, null, null, null, null, query.Text), token, new Action<WorkerProgress>(a.ReportProgress), TimeSpan.FromHours(6), TimeSpan.FromMinutes(5));
					result = semantic.SearchResult();
					// Scores are keyed by the hit object; ListSelectionChanged only checks whether
					// a hit is present to mark it as a semantic candidate.
					scores = semantic.Matches.ToDictionary(m => m.Hit, m => m.Score);
				}
				else
					result = await owner.worker.Request<CaseSearchReply>(new WorkerRequest(rebuild ? "index-case" : "search-case", projectId, 0, null, null, null, 1600, null, null, null, null, null, null, rebuild ? null : query.Text, null, null, rebuild), token, new Action<WorkerProgress>(a.ReportProgress), TimeSpan.FromHours(1));
				// A reply that arrives after the dialog was closed is discarded here instead of
				// being shown.
				token.ThrowIfCancellationRequested();
				list.ItemsSource = result.Hits;
				// For a rebuild, documents with status ready, partial or needsOCR count as
				// indexed; for example, "3／4" means one of four documents had another status.
				message.Text = (rebuild ? $"已重建 {result.Documents.Count(d => d.Status is "ready" or "partial" or "needsOCR")}／{result.Documents.Length} 份搜尋索引；不會重新辨識。" : $"找到 {result.Hits.Length} 筆 · 已重用 {result.Documents.Count(d => d.Reused)} 份索引") + (result.Truncated ? "（只列前 1000 筆，請縮小關鍵字範圍）" : "");
				// Semantic results replace the keyword message with batch coverage and a warning
				// when the search is incomplete.
				if (semantic is not null)
					message.Text = $"已搜尋 {semantic.SearchedBatches}／{semantic.TotalBatches} 批，列出 {semantic.Matches.Length} 筆相關片段。" + (semantic.Complete ? "" : " 搜尋範圍尚未完整，請核對提醒或重試，不能據此認定沒有其他相關內容。") + (semantic.Truncated ? " 僅列前 1000 筆，請縮小查詢範圍。" : "");
				// Every document that is not ready is listed by file name with its message; the
				// text stays empty when all are ready.
				coverage.Text = string.Join('\n', result.Documents.Where(d => d.Status != "ready").Select(d => Path.GetFileName(d.Source) + "：" + d.Message));
				if (coverage.Text.Length == 0) coverage.Text = semantic is not null && !semantic.Complete ? "模型有批次未完成，請重試；不能據此認定沒有其他相關內容。" : "已搜尋案件中所有可用文字。";
				// At most SheetColumns failed batch names are shown, followed by an ellipsis when
				// there are more.
				if (semantic?.FailedBatches is { Length: > 0 }) coverage.Text += "\n未完成批次：" + string.Join("、", semantic.FailedBatches.Take(SheetColumns)) + (semantic.FailedBatches.Length > SheetColumns ? "…" : "");
				// Selecting the first hit raises ListSelectionChanged, which fills the context
				// text.
				if (result.Hits.Length > 0) list.SelectedIndex = 0;
			}
			catch (OperationCanceledException) { }
			catch (Exception e) { if (!closed) message.Text = UiOperation.ErrorMessage(e); }
			finally
			{
				// Searching is reset even on error or cancel. Controls are re-enabled only when
				// the dialog is still open, and the primary button only when a hit is selected.
				searching = false;
				if (!closed)
				{
					submit.IsEnabled = true;
					rebuildButton.IsEnabled = true;
					query.IsEnabled = true;
					mode.IsEnabled = true;
					dialog.IsPrimaryButtonEnabled = list.SelectedItem is CaseSearchHit;
					progress.Visibility = Visibility.Collapsed;
				}
			}
		}
		internal async void SubmitClick(object a, RoutedEventArgs b) => await Search(false);
		internal async void RebuildClick(object a, RoutedEventArgs b) => await Search(true);
		internal async void QueryKeyDown(object a, KeyRoutedEventArgs e)
		{
			if (e.Key == Windows.System.VirtualKey.Enter)
			{
				e.Handled = true;
				await Search(false);
			}
		}
		internal void ListSelectionChanged(object a, SelectionChangedEventArgs b)
		{
			CaseSearchHit hit = list.SelectedItem as CaseSearchHit;
			dialog.IsPrimaryButtonEnabled = hit is not null && !searching;
			// For a semantic hit the context reads as the candidate notice, then source, location,
			// a blank line and the surrounding text.
			context.Text = hit is null ? "" : (scores.ContainsKey(hit) ? "語意候選 · 請核對原文\n" : "") + hit.Source + "\n" + hit.DisplayLocation() + "\n\n" + hit.Context;
		}
		internal void ListKeyDown(object a, KeyRoutedEventArgs e)
		{
			if (!searching && e.Key == Windows.System.VirtualKey.Enter && list.SelectedItem is CaseSearchHit h)
			{
				e.Handled = true;
				// The chosen hit is stored before the dialog hides, so it is in place once the
				// dialog returns.
				activated = h;
				dialog.Hide();
			}
		}
		internal void ListDoubleTapped(object a, DoubleTappedRoutedEventArgs e)
		{
			if (searching) return;
			// Walks up the visual tree from the tapped element until it reaches the list, so a tap
			// on text inside an item still finds its ListViewItem.
			for (DependencyObject current = e.OriginalSource as DependencyObject; current is not null && current != list; current = VisualTreeHelper.GetParent(current))
				if (current is ListViewItem item && item.Content is CaseSearchHit h)
				{
					e.Handled = true;
					activated = h;
					dialog.Hide();
					return;
				}
		}
		internal void DialogClosed(ContentDialog a, ContentDialogClosedEventArgs b)
		{
			// The flag stops further UI updates, and cancelling the token ends the running worker
			// request.
			closed = true;
			cancellation.Cancel();
		}
		internal bool IsProject(CaseProject p) => p.Id == projectId;
	}
	private sealed class SearchRequest
	{
		public int request;
		public CaseSearchHandler search;
		/// <summary>
		/// Progress may arrive off the UI thread, so it is queued to the dispatcher and dropped
		/// when it comes from a stale, cancelled or closed search.
		/// </summary>
		internal void ReportProgress(WorkerProgress update) => search.owner.DispatcherQueue.TryEnqueue(() =>
		{
			if (search.closed || !search.searching || request != search.generation || search.token.IsCancellationRequested) return;
			// The maximum is kept at 1 or more so a total of zero still gives a valid range.
			search.progress.Maximum = Math.Max(1, update.Total);
			search.progress.Value = update.Completed;
			search.message.Text = update.Stage;
		});
	}
	private sealed class ManualMaskEdit
	{
		public MainWindow owner;
		public Box box;
		public Func<Mask, Mask> disable;
		public Func<PageState, PageState> edit;
		/// <summary>
		/// The Edit delegate is created on first use and reused afterwards.
		/// </summary>
		internal void Apply() => owner.workflow.Edit(owner.job, owner.current, edit ?? (edit = Edit));
		/// <summary>
		/// Unless mode index 1 is selected, masks inside the box are disabled; in mode 1 a manual
		/// mask for the box is appended. Either way the page is marked unreviewed.
		/// </summary>
		internal PageState Edit(PageState p) { var preset = p with { Masks = owner.mode.SelectedIndex != 1 ? p.Masks.Select(Disable).ToList() : [.. p.Masks, Mask.Manual(box)], Reviewed = false }; return preset; }
		/// <summary>
		/// Only masks whose bounds lie inside the box change; they become disabled with origin
		/// "manual", and all others are returned as they are.
		/// </summary>
		internal Mask Disable(Mask m) => !box.Contains(m.Bounds) ? m : m with { Enabled = false, Origin = "manual" };
	}
	private sealed partial class ReferenceCapture
	{
		public string fingerprint;
		public ContentDialog dialog;
		public bool running;
		public CaseReferenceUnit unit;
		public TextBox text;
		public ComboBox candidates;
		public TextBlock count;
		public CaseReferenceTableSelection table;
		public MainWindow owner;
		public string project;
		public WorkspacePageTarget target;
		public CancellationTokenSource lifetime;
		public CaseReferenceUnit[] units;
		public bool closed;
		public TextBlock source;
		public TextBlock message;
		public TextBlock rangeNote;
		public Task loading;
		public CaseReferenceAnchor anchor;
		internal bool ContainsDocument(CaseProject p) => p.Documents.Contains(fingerprint);
		internal void UpdateState()
		{
			// Capture needs an idle dialog, a loaded unit and a selection of 1 to 4000 characters.
			dialog.IsPrimaryButtonEnabled = !running && unit is not null && text.SelectionLength is > 0 and <= 4000;
			text.IsEnabled = !running && unit is not null;
			candidates.IsEnabled = !running;
			count.Text = $"已選取 {text.SelectionLength} 個字元";
		}
		internal bool IsOtherDocument(CaseReferenceUnit u) => u.Fingerprint != fingerprint;
		internal void CandidateChanged(object a, SelectionChangedEventArgs b) { if (!running) ShowUnit(candidates.SelectedIndex); }
		internal void ShowUnit(int index)
		{
			// An index out of range, such as -1 when nothing is selected, clears the unit and the
			// text.
			unit = index >= 0 && index < units.Length ? units[index] : null;
			text.Text = unit?.Text ?? "";
			text.Select(0, 0);
			rangeNote.Visibility = unit?.PdfTable is not null ? Visibility.Visible : Visibility.Collapsed;
			rangeNote.Text = unit?.TableIsOCR == true
				? "此引用使用保存的辨識文字；回到原頁時顯示儲存格或表格的估計範圍，請核對原件。"
				: "此引用使用保存的表格文字；回到原頁時顯示儲存格或表格範圍。";
			if (unit is not null) source.Text = Path.GetFileName(unit.Source) + " · " + unit.Location;
			message.Text = "";
			UpdateState();
		}
		internal void TextSelectionChanged(object a, RoutedEventArgs b) => UpdateState();
		internal void Opened(ContentDialog a, ContentDialogOpenedEventArgs b) => loading = Load();
		internal async void CaptureClick(ContentDialog a, ContentDialogButtonClickEventArgs e)
		{
			// Cancel is set first so the dialog stays open unless the capture succeeds, and the
			// deferral holds the dialog while the await runs.
			e.Cancel = true;
			if (running || unit is null || text.SelectionLength is <= 0 or > 4000) return;
			// The selection is copied before the await because the text box may change meanwhile.
			int start = text.SelectionStart, length = text.SelectionLength;
			ContentDialogButtonClickDeferral deferral = e.GetDeferral();
			running = true;
			UpdateState();
			try
			{
				// The hit carries the selected substring and its offsets, plus a digest of the
				// whole unit text.
				CaseSearchHit hit = new(unit.Fingerprint, unit.Source, unit.Kind, unit.Location, unit.Text.Substring(start, length), unit.Position, start, length, DocumentAssistanceProtocol.Digest(unit.Text), 0, null, null, unit.ExtractionVersion);
				// Having a table selection switches the request from capture-workspace to
				// capture-table.
				anchor = await owner.ReferenceRequest<CaseReferenceAnchor>(project, new(table is null ? "capture-workspace" : "capture-table", null, null, null, null, target, table), lifetime.Token, hit);
				e.Cancel = false;
			}
			catch (Exception failure) { message.Text = UiOperation.ErrorMessage(failure); }
			finally
			{
				running = false;
				UpdateState();
				deferral.Complete();
			}
		}
		/// <summary>
		/// While a capture is running and no anchor exists yet, closing is refused.
		/// </summary>
		internal void Closing(ContentDialog a, ContentDialogClosingEventArgs e) { if (running && anchor is null && unit is not null) e.Cancel = true; }
		internal void Closed(ContentDialog a, ContentDialogClosedEventArgs b)
		{
			closed = true;
			lifetime.Cancel();
		}
	}
}
