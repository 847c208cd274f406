/*
 * Runs the main window's reader: it lists a job's text units as original and preview paragraphs or
 * table grids, fills the output pane from the worker's "preview-texts" reply, and confirms one
 * whole section at a time before moving to the next pending item or exporting. It also builds a
 * flyout that finds scanners and picks a feed source, steps through search hits on pages that are
 * not removed, opens a single export archive window and turns rasters into bitmaps. The shared
 * fields job, busy and readerPreviewReady gate confirmation. Generation counters
 * (textPreviewGeneration, and a local one in the flyout) make late async results drop themselves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using JalriZa.Core;

namespace JalriZa.App;

public sealed partial class MainWindow : Window
{
	/// <summary>
	/// While busy it only disables confirm and returns. A section counts as complete when every
	/// unit's page is Reviewed or Removed, so with 3 sections and 2 of them fully done the summary
	/// reads 已確認 2 / 3.
	/// </summary>
	private void RefreshReaderControls() {
		if (!IsReader || job is null || CurrentReader is null) return;
		var section = CurrentReader;
		var review = ReaderIDs;
		pageLabel.Text = $"{Array.IndexOf(readerSections, section) + 1} / {readerSections.Length} 份內容";
		if (busy) {
			confirm.IsEnabled = false;
			reviewSummary.Text = "分析中 · 完成後按正文／投影片檢查";
			return;
		}
		goTo.PlaceholderText = "位置";
		currentPageOnly.Content = "僅目前內容";
		var complete = readerSections.Count(s => s.Units.All(i => job.Pages[i].Reviewed || job.Pages[i].Removed));
		reviewSummary.Text = $"已確認 {complete} / {readerSections.Length} 份內容" + (job.UsesReversible ? " · 可還原短代號" : " · 永久遮蔽");
		confirm.Content = "確認目前內容，繼續下一份";
		// Confirm also needs at least one page in the whole job that is analyzed or has an issue,
		// so nothing can be confirmed before recognition has produced anything.
		confirm.IsEnabled = !busy && readerPreviewReady && job.Pages.Any(p => p.Analyzed || p.Issue is not null || p.Issues?.Count > 0);
		// Pending issues are counted over ReaderIDs, while the page label and the picker use
		// CurrentReader.
		var issueCount = review.Sum(i => Review.Issues(job.Pages[i]).Count(x => x.Resolution == "pending"));
		warning.Text = issueCount > 0
			? $"這份內容有 {issueCount} 處提醒。請對照左側原文與輸出；確認時可一次保留其餘原文，不必逐段按確認。"
			: "依目前勾選預覽輸出，取消勾選即可保留原文。確認以目前整份內容為單位。";
		// refreshingReader stays raised while ItemsSource and SelectedIndex are reset, so handlers
		// that check it can tell these changes from a user's choice.
		refreshingReader = true;
		readerPicker.ItemsSource = readerSections.Select(s => s.Title + (s.Units.All(i => job.Pages[i].Reviewed || job.Pages[i].Removed) ? " ✓" : "")).ToArray();
		readerPicker.SelectedIndex = Array.IndexOf(readerSections, section);
		refreshingReader = false;
	}

	/// <summary>
	/// job and section are captured before the dialog. If the job is swapped or work starts during
	/// the await, the method returns without confirming, so the confirmation never lands on another
	/// document.
	/// </summary>
	private async Task ConfirmReader() {
		if (job is null || !readerPreviewReady || CurrentReader is null) return;
		var document = job;
		var section = CurrentReader;
		var ids = section.Units;
		var issues = ids.Sum(i => Review.Issues(document.Pages[i]).Count(x => x.Resolution == "pending"));
		var message = $"依目前勾選套用遮蔽，保留其餘原文。這也會一次確認本份內容的 {issues} 處提醒。請先核對完整正文、表格及附屬文字。";
		if (!await Ask($"確認{section.Title}？", message, "已核對預覽，確認")) return;
		if (!ReferenceEquals(document, job) || busy) return;
		Review.ConfirmReading(workflow, document, ids);
		Refresh();
		// Export runs only after every page is removed or reviewed. Otherwise the reader moves on
		// to the next pending item.
		if (document.Pages.All(p => p.Removed || p.Reviewed)) await Export(); else await NextPending();
	}

	/// <summary>
	/// generation must equal textPreviewGeneration when the reply arrives, otherwise the result is
	/// dropped, so only the latest request paints the panes.
	/// </summary>
	private async Task RefreshReader(long generation) {
		if (job is null || CurrentReader is null) return;
		var document = job;
		var section = CurrentReader;
		var ids = section.Units;
		// Preview readiness is cleared first, so confirm stays disabled until this refresh
		// finishes successfully.
		readerPreviewReady = false;
		RefreshReaderControls();
		// Both panes keep their scroll offsets only when the same section is being redrawn. A
		// different section starts at the top.
		var horizontal = readerTitle == section.Title ? originalReader.VerticalOffset : 0;
		var outputOffset = readerTitle == section.Title ? outputReader.VerticalOffset : 0;
		var originals = ids.Select(i => textUnits.First(u => u.Number == i)).ToArray();
		originalParagraphs.Clear(); outputParagraphs.Clear(); originalReader.Content = ReaderContent(originals, null);
		// Only pages with analysis, review, masks or issues are sent. If there are none, the
		// placeholder stays and readiness stays false.
		var previewable = ids.Where(i => { var p = document.Pages[i]; return p.Analyzed || p.Reviewed || p.Masks.Count > 0 || Review.Issues(p).Count > 0; }).ToArray();
		outputReader.Content = Copy(previewable.Length == 0 ? "辨識完成後，這裡會顯示實際輸出的文字。" : "正在更新輸出預覽…", 12);
		if (previewable.Length == 0) return;
		try {
			var replies = await worker.Request<List<TextReply>>(new WorkerRequest("preview-texts", document.Source, Job: document, Pages: previewable), default);
			if (generation != textPreviewGeneration || !ReferenceEquals(document, job)) return;
			// Replies are matched to pages by position, so a short reply cannot be trusted and is
			// treated as a failure.
			if (replies.Count != previewable.Length) throw new InvalidDataException("預覽內容不完整，請重試。");
			// Maps each unit number to the reply text at the same index. For example, previewable
			// [4, 7] with replies [a, b] gives {4: a, 7: b}.
			outputReader.Content = ReaderContent(originals, previewable.Select((i, p) => (i, replies[p].Text)).ToDictionary(x => x.i, x => x.Item2));
			// Layout is forced before ChangeView so the new content has a size and the saved
			// offsets can be restored.
			originalReader.UpdateLayout(); outputReader.UpdateLayout();
			originalReader.ChangeView(null, horizontal, null);
			outputReader.ChangeView(null, outputOffset, null);
			// When the current unit has changed and is not the section's first unit, both panes
			// center it without animation.
			if (readerUnit != current && current != ids[0]) {
				var anchor = new BringIntoViewOptions { VerticalAlignmentRatio = .5, AnimationDesired = false };
				if (originalParagraphs.TryGetValue(current, out var originalParagraph)) originalParagraph.StartBringIntoView(anchor);
				if (outputParagraphs.TryGetValue(current, out var outputParagraph)) outputParagraph.StartBringIntoView(anchor);
			}
			// A section is ready only if every unit could be previewed. With 5 units and 4
			// previewable, confirm stays disabled.
			readerTitle = section.Title; readerUnit = current; readerPreviewReady = previewable.Length == ids.Length; RefreshReaderControls();
		} catch (Exception error) {
			// A stale failure is ignored. A current one rebuilds the original pane without output
			// and shows the error.
			if (generation != textPreviewGeneration) return;
			originalParagraphs.Clear(); outputParagraphs.Clear(); originalReader.Content = ReaderContent(originals, null); outputReader.Content = Copy("預覽失敗：" + ProcessingErrors.Describe(error), 12); readerPreviewReady = false; RefreshReaderControls();
		}
	}

	/// <summary>
	/// Units that are not table cells become paragraphs, and units with empty text are skipped. A
	/// run of consecutive units with the same table item becomes one grid. The same table split by
	/// other units turns into separate grids.
	/// </summary>
	private UIElement ReaderContent(TextUnitView[] units, Dictionary<int, string?>? output) {
		var stack = new StackPanel { Spacing = 10, Padding = new Thickness(8) };
		for (var i = 0; i < units.Length;)
		{
		var unit = units[i];
		if (ReaderSection.Cell(unit.Location) is not (var item, _, _))
		{
			if (unit.Text.Length > 0)
				stack.Children.Add(ReaderParagraph(unit, output));
			i++;
			continue;
		}
		var cells = new List<(TextUnitView Unit, int Row, int Column)>();
		// The first unit always matches its own item, so i advances at least once and the outer
		// loop cannot stall.
		while (i < units.Length && ReaderSection.Cell(units[i].Location) is (var next, var nextRow, var nextColumn) && next == item) { cells.Add((units[i], nextRow, nextColumn)); i++; }
		// Distinct sorted row and column values are packed into grid indices. Source rows {2, 5}
		// become grid rows 0 and 1.
		var rows = cells.Select(c => c.Row).Distinct().Order().ToArray();
		var columns = cells.Select(c => c.Column).Distinct().Order().ToArray();
		var grid = new Grid { RowSpacing = 1, ColumnSpacing = 1, Background = Ink(215, 225, 220), Padding = new Thickness(1) };
		foreach (var _ in rows) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
		foreach (var _ in columns) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(160) });
		for (var row = 0; row < rows.Length; row++)
			for (var column = 0; column < columns.Length; column++) {
				var panel = new StackPanel { Background = Ink(255, 255, 255), MinHeight = 36 };
				// Several units that share one cell stack inside the same panel. An empty cell
				// still draws as a blank 36-pixel box.
				foreach (var cell in cells.Where(c => c.Row == rows[row] && c.Column == columns[column])) panel.Children.Add(ReaderParagraph(cell.Unit, output));
				Grid.SetRow(panel, row); Grid.SetColumn(panel, column); grid.Children.Add(panel);
			}
		// Columns are a fixed 160 wide, so wide tables scroll horizontally inside their own
		// viewer.
		stack.Children.Add(new ScrollViewer { Content = grid, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled });
		}
		return stack;
	}


	private Flyout ScannerFlyout(Func<Windows.Devices.Scanners.ImageScanner, Windows.Devices.Scanners.ImageScannerScanSource, Task> start) {
		var device = new ComboBox { Header = "掃描器", DisplayMemberPath = "Name", MinWidth = 200 };
		var sources = new ComboBox { Header = "進紙來源" };
		var hint = Copy("正在尋找 Windows 已安裝的掃描器…", 12);
		var panel = new StackPanel { Spacing = 8 };
		var flyout = new Flyout { Content = panel };
		Windows.Devices.Scanners.ImageScannerScanSource? current = null;
		var available = new List<Windows.Devices.Scanners.ImageScannerScanSource>();
		var generation = 0;
		var run = Button("掃描並加入…", async () => {
			if (!(device.SelectedItem is ScannerChoice choice)) return;
			// The scan source comes from the picker, then from current, and finally falls back to
			// Flatbed.
			var source = sources.SelectedItem is ScanSourceChoice sourceChoice ? sourceChoice.Source : current;
			await start(choice.Scanner, source ?? Windows.Devices.Scanners.ImageScannerScanSource.Flatbed);
		});
		run.IsEnabled = false;
		panel.Children.Add(device); panel.Children.Add(sources); panel.Children.Add(hint); panel.Children.Add(run);
		// Each opening bumps generation and clears earlier results. An enumeration that finishes
		// after a newer opening or a close then leaves the lists alone.
		flyout.Opened += async (_, _) => {
			device.Items.Clear(); var local = ++generation; available.Clear(); current = null; sources.Items.Clear(); run.IsEnabled = false; hint.Text = "正在掃描已安裝的裝置…";
			try {
				var failures = new List<string>();
				var sameDevice = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
				var devices = (await Task.WhenAll((await Windows.Devices.Enumeration.DeviceInformation.FindAllAsync(Windows.Devices.Scanners.ImageScanner.GetDeviceSelector())).Select(async item => {
					// Only scanners that open, are not a repeat of an earlier id and support
					// Flatbed are listed. Devices that fail to open are named in the hint.
					try { var scanner = await Windows.Devices.Scanners.ImageScanner.FromIdAsync(item.Id); return sameDevice.Add(item.Id) && scanner.IsScanSourceSupported(Windows.Devices.Scanners.ImageScannerScanSource.Flatbed) ? new ScannerChoice(scanner) : null; }
					catch { failures.Add(item.Name); return null; }
				}))).Where(x => x is not null).Cast<ScannerChoice>().OrderBy(x => x.Name).ToArray();
				if (local != generation) return;
				foreach (var item in devices) device.Items.Add(item);
				// A lone scanner is preselected, and that runs the SelectionChanged handler. With
				// several, the user must choose one.
				device.SelectedIndex = devices.Length == 1 ? 0 : -1;
				hint.Text = devices.Length == 0 ? "沒有可用的掃描器" + (failures.Count == 0 ? "。" : "；這些裝置無法開啟：" + string.Join("、", failures) + "。") : "";
			} catch (Exception error) { if (local == generation) hint.Text = "無法搜尋掃描器：" + ProcessingErrors.Describe(error); }
		};
		device.SelectionChanged += (_, _) => {
			var local = ++generation; available.Clear(); current = null; sources.Items.Clear(); run.IsEnabled = false;
			if (device.SelectedItem is not ScannerChoice choice) return;
			foreach (var option in ScannerSettings.SourceChoices) if (choice.Scanner.IsScanSourceSupported(option.Source)) available.Add(option.Source);
			foreach (var item in ScannerSettings.Available(available)) sources.Items.Add(new ScanSourceChoice(item));
			// The source picker appears only when the scanner offers more than one usable source.
			// With exactly one, current is set to it directly.
			sources.Visibility = sources.Items.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
			current = ScannerSettings.Current(available);
			for (var i = 0; sources.Items.Count > 1 && i < sources.Items.Count; i++) if (((ScanSourceChoice)sources.Items[i]).Source == current) sources.SelectedIndex = i;
			if (sources.Items.Count == 1) current = ((ScanSourceChoice)sources.Items[0]).Source; else if (sources.Items.Count > 0) sources.SelectedIndex = -1;
			run.IsEnabled = available.Count > 0;
			hint.Text = available.Count == 0 ? "這台掃描器無法提供平台或送紙進紙。" : "";
			// A background loop visits each supported source 220 ms apart and posts each step to
			// the UI thread. It stops as soon as generation changes.
			_ = Task.Run(async () => { foreach (var option in available) { if (local != generation) return; await Task.Delay(220); if (local != generation) return; DispatcherQueue.TryEnqueue(() => Choose(local, option, true)); } });
		};
		// Closing bumps generation, so any pending enumeration or source walk stops applying
		// changes.
		flyout.Closed += (_, _) => { generation++; available.Clear(); };
		// A walk step selects the visited source; it stops once the user has picked another one.
		void Choose(int local, Windows.Devices.Scanners.ImageScannerScanSource option, bool walking) {
			// With walking false, only the generation check applies.
			if (local != generation || walking && current is { } chosen && sources.SelectedItem is ScanSourceChoice picked && picked.Source != chosen) return;
			current = option;
			for (var i = 0; i < sources.Items.Count; i++) if (((ScanSourceChoice)sources.Items[i]).Source == option) sources.SelectedIndex = i;
		}
		return flyout;
	}

	/// <summary>
	/// Keeps only hits whose page index is inside the job and whose page is not removed. With no
	/// job it is empty.
	/// </summary>
	private JalriZa.Core.DocumentSearchHit[] ActiveSearchHits =>
		job == null ? [] : searchHits.Where(h => h.Page >= 0 && h.Page < job.Pages.Count && !job.Pages[h.Page].Removed).ToArray();

	private void BuildSearchNavigation() {
		searchNavigation.Children.Add(searchPosition);
		searchNavigation.Children.Add(Button("上一筆", () => Guard(() => NavigateSearch(-1))));
		searchNavigation.Children.Add(Button("下一筆", () => Guard(() => NavigateSearch(1))));
		searchNavigation.Children.Add(Button("清除搜尋", () => { ClearSearch(); Draw(); return Task.CompletedTask; }));
	}

	private void ClearSearch() {
		searchHits = [];
		selectedSearchHit = null;
		RefreshSearchNavigation();
	}

	private void RefreshSearchNavigation() {
		var active = ActiveSearchHits;
		// The bar stays visible while any hits exist, even if every one of them is on a removed
		// page.
		searchNavigation.Visibility = searchHits.Length > 0 && job != null ? Visibility.Visible : Visibility.Collapsed;
		// IndexOf returns -1 for a hit that is not active, so the position shows 0, as in 搜尋 0／3.
		searchPosition.Text = $"搜尋 {Array.IndexOf(active, selectedSearchHit) + 1}／{active.Length}" + (selectedSearchHit?.Estimated == true ? " · OCR 估計位置" : "");
		// Every control in the bar is disabled while busy.
		foreach (var child in searchNavigation.Children.OfType<Control>()) child.IsEnabled = !busy;
	}

	private async Task NavigateSearch(int delta) {
		if (busy) return;
		// DocumentTextSearch.Next picks the hit from the active list only. A null result leaves
		// the selection and the page unchanged.
		var hit = DocumentTextSearch.Next(ActiveSearchHits, selectedSearchHit, delta);
		if (hit == null) return;
		selectedSearchHit = hit;
		await Show(hit.Page);
	}

	private Task ShowExportArchive() {
		// Only one archive window exists at a time, and a second request just brings it forward.
		if (archiveWindow is not null) { archiveWindow.Activate(); return Task.CompletedTask; }
		archiveWindow = new ExportArchiveWindow(this, store, async (source, fingerprint) => {
			// Reopening from the archive is refused with an exception while the main window is
			// busy.
			if (busy) throw new InvalidOperationException("主視窗正在處理文件，請稍後接續。");
			await Open(source, null, fingerprint);
		});
		// Clearing the field on close lets the next request build a fresh window.
		archiveWindow.Closed += (_, _) => archiveWindow = null;
		archiveWindow.Activate();
		return Task.CompletedTask;
	}

	private static WriteableBitmap Bitmap(JalriZa.Core.Raster raster) {
		var bitmap = new WriteableBitmap(raster.Width, raster.Height);
		using var stream = bitmap.PixelBuffer.AsStream();
		// Raster bytes are copied as-is into the bitmap's BGRA pixel buffer, and Invalidate makes
		// the image show the new pixels.
		stream.Write(raster.Bgra);
		bitmap.Invalidate();
		return bitmap;
	}
}
