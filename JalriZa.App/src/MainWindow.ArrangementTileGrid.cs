/*
 * Builds and drives the page-arrangement dialog's tile view; each helper class holds the fields
 * its event handlers or async steps need and reaches the shared dialog through its editor or
 * arrangementDialog field. Loading and appending fetch a PageArrangementState from the background
 * worker, store it on the dialog and reset the selection and the first visible position. DrawTiles
 * then lays out a group of ten tiles from a snapshot and fills their previews one at a time.
 * Checkbox clicks, drags and drops update the dialog's selected set, and edits go through the
 * dialog's Save with a function that maps one arrangement plan to the next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JalriZa.Core;
using Windows.Foundation;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace JalriZa.App;

public sealed partial class MainWindow : Window
{
	private sealed partial class DetailMaskCheck
	{
		/// <summary>
		/// Acts only while the dialog is open and idle, has a loaded state and still previews this
		/// page; it rebuilds that page's copied settings with only the mask whose Id matches set to
		/// the checkbox's new value, leaving every other mask unchanged.
		/// </summary>
		internal async void MaskCheckClick(object a, RoutedEventArgs b)
		{
			if (!(preview.editor.closed | preview.editor.working) && !(preview.editor.state == null) && preview.editor.previewing == preview.page)
			{
				var enabled = box.IsChecked == true;
				// Single throws unless exactly one plan entry has this source page.
				await preview.editor.Save((p) => { var f = p.Pages.Single((x) => x.SourcePage == preview.page).Copied; return PageArrangementEditing.ReplaceCopied(p, preview.page, f with { Masks = f.Masks.Select((m) => m.Id == mask.Id ? m with { Enabled = enabled } : m).ToArray() }); });
			}
		}
	}

	/// <summary>
	/// Holds the state snapshot a draw works from, together with the dialog it draws into.
	/// </summary>
	private sealed class TileGrid
	{
		public PageArrangementState snapshot;
		public ArrangementDialog editor;
		public TileGrid()
		{
		}

		/// <summary>
		/// Switches from the detail panel back to the grid and rebuilds up to ten tiles, five per
		/// row in two rows. Previews are requested only after all tiles exist, one at a time, and
		/// drawing stops as soon as the dialog closes or seq no longer equals the dialog's
		/// generation, so an outdated draw never writes into a newer grid.
		/// </summary>
		internal async Task DrawTiles(CancellationToken token, long seq)
		{
			editor.previewing = null;
			editor.detailPanel.Visibility = Visibility.Collapsed;
			editor.grid.Visibility = Visibility.Visible;
			editor.detailHost.Clear();
			editor.grid.Children.Clear();
			if (snapshot == null)
			{
				return;
			}
			// Keeps first between 0 and the start of the last group of ten: with 23 pages, (23 -
			// 1) / 10 * 10 = 20, so first is at most 20; with no pages the limit is 0.
			editor.first = Math.Clamp(editor.first, 0, Math.Max(0, (snapshot.Plan.Pages.Length - 1) / 10 * 10));
			var entries = new List<(PdfPageArrangementItem Page, Image Img)>();
			foreach (var entry in snapshot.Plan.Pages.Skip(editor.first).Take(10).Select((p, i) => (p, i)))
			{
				PageTile g = new PageTile();
				g.tileGrid = this;
				var p = entry.p;
				g.page = p.SourcePage;
				var stack = new StackPanel { Spacing = 5 };
				PageTile v = g;
				var w = new CheckBox();
				// The label shows the 1-based position in the whole arrangement, not within the
				// group.
				w.Content = $"位置 {editor.first + entry.i + 1}";
				w.IsChecked = editor.selected.Contains(g.page);
				v.checkbox = w;
				g.checkbox.Click += g.CheckboxClick;
				stack.Children.Add(g.checkbox);
				var img = new Image { Stretch = Microsoft.UI.Xaml.Media.Stretch.Fill, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, RenderTransformOrigin = new Point(.5, .5) };
				var placeholder = new Grid();
				placeholder.Height = 125;
				placeholder.Background = Ink(255, 255, 255);
				placeholder.CanDrag = true;
				Grid l = placeholder;
				l.Children.Add(img);
				l.DragStarting += g.TileDragStarting;
				stack.Children.Add(l);
				stack.Children.Add(Copy(ArrangementLabel(p), 12));
				// Uses the copied entry's Removed flag when there is one; otherwise the page
				// counts as removed if any document page with this number is marked removed.
				bool m = p.Copied?.Removed ?? editor.document.Pages.Any(g.IsRemovedPage);
				stack.Children.Add(Copy(m ? "已標記移除" : p.ClockwiseDegrees == 0 ? "原始方向" : $"順時針 +{p.ClockwiseDegrees}°", 12));
				editor.addButton(stack, "放大", g.Enlarge, false);
				g.border = new Border { Child = stack, Padding = new Thickness(6), BorderThickness = new Thickness(editor.selected.Contains(g.page) ? 2 : 1), BorderBrush = editor.selected.Contains(g.page) ? Ink(0, 120, 105) : Ink(210, 220, 216), Background = Ink(248, 250, 249), CornerRadius = new CornerRadius(5), AllowDrop = true };
				// Attached after CheckboxClick, so the border is restyled from the selection set
				// after that handler has updated it.
				g.checkbox.Click += g.UpdateBorder;
				// One shared handler is created on first use and attached to every border, so
				// drops are accepted only for data carrying the JalriZaPages marker and never
				// while an edit is running.
				g.border.DragOver += editor.tileDragOver ??= (_, e) => { if (!editor.working && e.DataView.Properties.ContainsKey("JalriZaPages")) { e.AcceptedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Move; e.Handled = true; } };
				g.border.Drop += g.DropPages;
				Grid.SetColumn(g.border, entry.i % 5);
				Grid.SetRow(g.border, entry.i / 5);
				editor.grid.Children.Add(g.border);
				entries.Add((p, img));
			}
			// Group number and count round up: first = 20 with 23 pages gives group 3 of (23 + 9)
			// / 10 = 3.
			editor.statusLine.Text = $"第 {editor.first / 10 + 1}／{(snapshot.Plan.Pages.Length + 9) / 10} 組 · 變更自動儲存，可跨日復原。";
			foreach (var entry in entries)
			{
				var raster = await editor.owner.worker.Request<Raster>(new WorkerRequest("arrangement-preview", editor.document.Source, entry.Page.SourcePage, MaxEdge: 400, ArrangementRevision: snapshot.Revision), token);
				if (editor.closed || seq != editor.generation)
				{
					return;
				}
				// Fitted into a fifth of the dialog width less margins and the 125-high
				// placeholder, turned by the page's clockwise degrees.
				MainWindow.FitRotated(entry.Img, raster, entry.Page.ClockwiseDegrees, (editor.width - 40) / 5 - 16, 125);
			}
		}
	}

	/// <summary>
	/// One per tile, tying its controls and source page number to the grid so its handlers know
	/// which page they act on.
	/// </summary>
	private sealed class PageTile
	{
		public CheckBox checkbox;
		public int page;
		public Border border;
		public TileGrid tileGrid;
		/// <summary>
		/// Built on the first drop onto this tile and reused for later drops.
		/// </summary>
		public Func<PdfPageArrangement, PdfPageArrangement> moveHere;
		public PageTile()
		{
		}

		/// <summary>
		/// Ignored while an edit is running; otherwise the page is added to or removed from the
		/// shared selection to match the checkbox, and the dialog's controls are refreshed.
		/// </summary>
		internal void CheckboxClick(object a, RoutedEventArgs b)
		{
			if (tileGrid.editor.working)
			{
				return;
			}
			if (checkbox.IsChecked == true)
			{
				tileGrid.editor.selected.Add(page);
			}
			else
			{
				tileGrid.editor.selected.Remove(page);
			}
			tileGrid.editor.refreshControls();
		}

		internal void TileDragStarting(UIElement a, DragStartingEventArgs e)
		{
			if (tileGrid.editor.working || tileGrid.editor.state == null)
			{
				return;
			}
			// Dragging a selected tile carries the whole selection; dragging an unselected one
			// carries only its own page and leaves the selection unchanged.
			HashSet<int> b = tileGrid.editor.selected.Contains(page) ? tileGrid.editor.selected : new HashSet<int> { page };
			e.Data.SetText(PageArrangementEditing.Payload(tileGrid.editor.state, b));
			// This marker is what the DragOver handler and DropPages check before accepting a
			// drop.
			e.Data.Properties["JalriZaPages"] = true;
			e.Data.RequestedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Move;
		}

		internal bool IsRemovedPage(PageState p)
		{
			return p.Number == page && p.Removed;
		}

		internal Task Enlarge()
		{
			return tileGrid.editor.PreviewPage(page);
		}

		internal void UpdateBorder(object a, RoutedEventArgs b)
		{
			border.BorderThickness = new Thickness(tileGrid.editor.selected.Contains(page) ? 2 : 1);
			border.BorderBrush = tileGrid.editor.selected.Contains(page) ? Ink(0, 120, 105) : Ink(210, 220, 216);
		}

		/// <summary>
		/// An async void handler, so failures are caught here and shown in the dialog's error text
		/// unless the dialog has closed.
		/// </summary>
		internal async void DropPages(object a, DragEventArgs e)
		{
			try
			{
				if (tileGrid.editor.working || tileGrid.editor.state == null || !e.DataView.Properties.ContainsKey("JalriZaPages"))
				{
					return;
				}
				e.Handled = true;
				var selector = await e.DataView.GetTextAsync();
				// Checked again because the dialog may have closed, started working or lost its
				// state while the text was being read.
				if (tileGrid.editor.closed | tileGrid.editor.working || tileGrid.editor.state == null)
				{
					return;
				}
				// The dropped payload replaces the selection, then those pages are moved to this
				// tile's page; moveHere reads selected when Save calls it, not when it was
				// created.
				tileGrid.editor.selected = PageArrangementEditing.Selection(selector, tileGrid.editor.state);
				await tileGrid.editor.Save(moveHere ??= (p) => PageArrangementEditing.Move(p, tileGrid.editor.selected, page));
			}
			catch (Exception x)
			{
				if (!tileGrid.editor.closed)
				{
					tileGrid.editor.error.Text = UiOperation.ErrorMessage(x);
				}
			}
		}
	}

	private sealed class ArrangementLoad
	{
		public int? previous;
		public int p;
		public ArrangementDialog arrangementDialog;
		public ArrangementLoad()
		{
		}

		/// <summary>
		/// Refuses the fetched arrangement when its plan fingerprint differs from the open
		/// document's. The selection keeps only pages still in the plan, and a pending
		/// initialTarget is applied once: it becomes the only selected page, the view jumps to its
		/// group (position 27 gives first 20) and initialTarget is cleared.
		/// </summary>
		internal async Task LoadAsync(CancellationToken token)
		{
			var s = await arrangementDialog.owner.worker.Request<PageArrangementState>(new WorkerRequest("arrangement-show", arrangementDialog.document.Source, 0, MaxEdge: 1600), token);
			if (arrangementDialog.closed)
			{
				return;
			}
			if (s.Plan.Fingerprint != arrangementDialog.document.Fingerprint)
			{
				throw new IOException("來源已變更，請重新開啟文件。");
			}
			arrangementDialog.state = s;
			arrangementDialog.selected.IntersectWith(arrangementDialog.state.Plan.Pages.Select((p) => p.SourcePage));
			if (arrangementDialog.initialTarget != null)
			{
				var position = arrangementDialog.initialTarget.Position(arrangementDialog.state);
				arrangementDialog.selected = [arrangementDialog.initialTarget.SourcePage];
				arrangementDialog.first = position / 10 * 10;
				previous = arrangementDialog.initialTarget.SourcePage;
				arrangementDialog.initialTarget = null;
			}
		}

		/// <summary>
		/// Predicate matching the plan entry whose source page equals p.
		/// </summary>
		internal bool IsSourcePage(PdfPageArrangementItem i)
		{
			return i.SourcePage == p;
		}
	}

	private sealed class ArrangementMerge
	{
		public string[] incoming;
		public PageArrangementState prior;
		public ArrangementDialog editor;
		public Func<PdfPageArrangementItem, bool> bwt;
		public ArrangementMerge()
		{
		}

		internal async Task AppendAsync(CancellationToken token)
		{
			// The percentage uses long arithmetic and a divisor of at least 1, so a zero total
			// never divides by zero.
			var s = await editor.owner.worker.Request<PageArrangementState>(new WorkerRequest("workspace-append", editor.document.Source, 0, MaxEdge: 1600, Sources: incoming, Arrangement: prior.Plan, ArrangementRevision: prior.Revision), token, (p) => { if (!editor.closed) { editor.mergeProgress.Text = editor.statusLine.Text = $"正在準備加入頁面… {p.Completed * 100L / Math.Max(1L, p.Total)}%"; } });
			if (editor.closed)
			{
				return;
			}
			editor.state = s;
			// Selects exactly the pages whose source page was not in the prior plan, so the newly
			// appended pages are highlighted.
			editor.selected = editor.state.Plan.Pages.Where((p) => !prior.Plan.Pages.Any((old) => old.SourcePage == p.SourcePage)).Select((p) => p.SourcePage).ToHashSet();
			// Opens the group holding the first appended page: a prior plan of 23 pages starts the
			// view at 20, where position 24 falls.
			editor.first = prior.Plan.Pages.Length / 10 * 10;
		}
	}

	private sealed partial class ArrangementPaste
	{
		public PageArrangementState prior;
		public PageTransferBundle bundle;
		public int? before;
		public ArrangementDialog editor;
		public Func<PdfPageArrangementItem, bool> bxa;
		public ArrangementPaste()
		{
		}
	}
}
