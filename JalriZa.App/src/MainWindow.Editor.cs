/*
 * Renders PDF pages with their pending markup and binds a selected markup item to the editor
 * controls. MarkupEditorWindow keeps the draft store, the source path, its fingerprint and the
 * owner whose worker handles every request. Render sends one page and only that page's draft items
 * to the worker, then checks the file on disk again before it accepts the image.
 * MarkupCommandSheet turns control state into colours, modes and export settings, and LoadSelected
 * copies a chosen item back into those controls.
 */
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using JalriZa.Core;
using Windows.Storage.Pickers;
using Windows.System;
using WinRT.Interop;
using System.IO.Compression;

namespace JalriZa.App;

public sealed partial class MainWindow
{
    /// <summary>
    /// Per-editor state shared by the requests below; the hash identifies the opened source and
    /// keys its saved draft.
    /// </summary>
    sealed class MarkupEditorWindow
    {
        public PdfMarkupDraftStore? drafts; public string? hash; public DocumentInfo? document; public MainWindow? owner; public PdfMarkupDraft? draft;
        public PdfSourcePreview? sourcePreview; public string source; public CancellationToken token; public CancellationTokenSource? lifetime;
        /// <summary>
        /// Loads the saved draft for this source hash and sizes it to the document's page count.
        /// </summary>
        public PdfMarkupDraft Draft() => drafts!.Load(hash!, document!.Pages);
        public Task<PdfMarkupResult> Request(WorkerRequest r, CancellationToken c) => owner!.worker!.Request<PdfMarkupResult>(r, c);
        /// <summary>
        /// Renders page p at size edge with that page's draft items drawn on it, and fails if the
        /// source changed during the request.
        /// </summary>
        public async Task<PdfMarkupPage> Render(int p, int edge, CancellationToken cancel)
        {
            // Only items on the requested page go to the worker; an empty result sends no markup
            // at all.
            PdfMarkupItem[] items = [.. draft!.Items.Where(i => i.Page == p)];
            // A preview lease, when present, replaces the source path and fingerprint for this
            // call and is released in the finally block.
            PdfSourcePreview.Lease? lease = sourcePreview?.Acquire();
            try
            {
                string page = lease?.Path ?? source; string fingerprint = lease?.Fingerprint ?? hash!;
                PdfMarkupPage result = await owner!.worker!.Request<PdfMarkupPage>(new("pdf-markup-page", page, p, null, null, null, edge,
                    PreviewProof: fingerprint, Markup: items.Length == 0 ? null : new PdfMarkupRequest(fingerprint, items)), cancel);
                // The source is fingerprinted again after rendering, so an image drawn from a file
                // that changed in the meantime raises an IOException and is never returned.
                if (await LocalStore.Fingerprint(source, cancel) != hash) throw new IOException("原件已變更，請重新開啟。");
                // The returned page carries the source hash even when a preview fingerprint was
                // used for the request.
                return result with { Fingerprint = hash! };
            }
            finally { lease?.Dispose(); }
        }
        public Task<PdfMarkupResult> Resend(WorkerRequest r, CancellationToken c) => owner!.worker!.Request<PdfMarkupResult>(r, c);
        /// <summary>
        /// Reads the stored draft again in the same way as Draft, discarding any in-memory copy the
        /// caller held.
        /// </summary>
        public PdfMarkupDraft ReloadDraft() => drafts!.Load(hash!, document!.Pages);
        public Task<PdfMarkupResult> RequestNext(WorkerRequest r, CancellationToken c) => owner!.worker!.Request<PdfMarkupResult>(r, c);
    }
    sealed partial class MarkupCommandSheet
    {
        /// <summary>
        /// The colors array holds the preset colours, and customColor is used when the selection
        /// falls outside that list.
        /// </summary>
        public Microsoft.UI.Xaml.Controls.ComboBox? color; public double[][] colors; public double[] customColor; public Microsoft.UI.Xaml.Controls.CheckBox? includeComments; public Microsoft.UI.Xaml.Controls.CheckBox? includeAuthors; public string[] toolModes;
        public Microsoft.UI.Xaml.Controls.ComboBox? tool; public Microsoft.UI.Xaml.Controls.ListView? list; public Microsoft.UI.Xaml.Controls.ComboBox? kind; public string[] kinds;
        public Microsoft.UI.Xaml.Controls.Slider? opacity; public Microsoft.UI.Xaml.Controls.Slider? width; public double[] stampSize; public Microsoft.UI.Xaml.Controls.TextBox? stampText; public Microsoft.UI.Xaml.Controls.TextBox? contents; public Microsoft.UI.Xaml.Controls.TextBox? author; public Microsoft.UI.Xaml.Controls.ComboBox? stamp; public string[] stampKeys;
        public Microsoft.UI.Xaml.Controls.Button? previous; public int number; public Microsoft.UI.Xaml.Controls.Button? next; public Microsoft.UI.Xaml.Controls.Button? go; public Microsoft.UI.Xaml.Controls.TextBox? jump; public Microsoft.UI.Xaml.Controls.Button? stampLibrary;
        public bool saving; public Microsoft.UI.Xaml.Controls.Button? reload; public Microsoft.UI.Xaml.Controls.Button? editOriginal;
        public Microsoft.UI.Xaml.Controls.Button? undo; public Microsoft.UI.Xaml.Controls.Button? redo; public Microsoft.UI.Xaml.Controls.Button? add; public PdfMarkupReader? reader; public Microsoft.UI.Xaml.Controls.TextBlock? multipleHint; public Microsoft.UI.Xaml.Controls.TextBlock? stampHint;
        public Microsoft.UI.Xaml.Controls.Button? apply; public Microsoft.UI.Xaml.Controls.Button? remove; public Microsoft.UI.Xaml.Controls.Button? export; public Microsoft.UI.Xaml.Controls.TextBlock? pageLabel; public Microsoft.UI.Xaml.Controls.TextBlock? countLabel; public bool refreshing; public bool closed;
        public Microsoft.UI.Xaml.Controls.TextBlock? status; public Microsoft.UI.Xaml.Controls.TextBlock? selectionLabel; public Microsoft.UI.Xaml.Window? window; public string? output; public Microsoft.UI.Xaml.Controls.Button? reveal; public Microsoft.UI.Xaml.Controls.Grid? panel;
        public TaskCompletionSource? done; public MarkupEditorWindow? editor; public Func<string, string, PdfStampPreset>? makeStamp; public Action<PdfStampPreset>? useStamp; public Func<int, CancellationToken, Task<PdfMarkupPage>>? renderPage; public Action<int>? showPage; public Func<PdfMarkupItem, PdfMarkupItem>? adjustItem;
        /// <summary>
        /// Returns a copy so callers can't change the presets; index -1 or the extra custom entry
        /// at colors.Length both fall back to customColor.
        /// </summary>
        public double[] Selected() => color!.SelectedIndex < colors.Length && color.SelectedIndex >= 0
            ? [.. colors[color.SelectedIndex]] : [.. customColor];
        /// <summary>
        /// An indeterminate or unset checkbox counts as not included.
        /// </summary>
        public PdfReviewExportPolicy ExportPolicy() => new(includeComments!.IsChecked == true, includeAuthors!.IsChecked == true);
        /// <summary>
        /// The index is clamped, so no selection (-1) gives the first mode.
        /// </summary>
        public string Mode() => toolModes[Math.Clamp(tool!.SelectedIndex, 0, toolModes.Length - 1)];
        /// <summary>
        /// Text for any mode not listed here describes text selection, which is the default tool.
        /// </summary>
        public string ToolHint() => Mode() switch
        {
            "select" => "點選後拖曳移動、拖曳四角縮放；便箋只移動，文字批註不移動。Esc取消。",
            "note" => "點擊頁面加入便箋，再填內容並按「儲存內容與樣式」。",
            "rectangle" => "在同一頁拖曳畫框；不會遮蔽原文。",
            "ink" => "按住滑鼠手寫，放開即保存；Esc取消這筆。",
            "stamp" => "點擊頁面放置印章，可重複放置。",
            _ => "可跨頁拖選文字，再按「加入批註」；一次復原整段。",
        };
        /// <summary>
        /// Gives null when none or several rows are selected, or the row isn't a MarkupRow.
        /// </summary>
        public PdfMarkupItem? SelectedItem() { return list!.SelectedItems.Count != 1 ? null : (list.SelectedItems[0] as MarkupRow)?.Item; }
        /// <summary>
        /// Copies the single selected item's kind, colour, opacity, width, stamp and text into the
        /// controls.
        /// </summary>
        public void LoadSelected()
        {
            PdfMarkupItem? item = SelectedItem();
            if (item == null) return;
            // Review shapes keep the current kind, and an unknown kind selects the first entry.
            if (!item.IsReviewShape) kind!.SelectedIndex = Math.Max(0, Array.IndexOf(kinds, item.Kind));
            customColor = [.. item.Color]; int match = Array.FindIndex(colors, c => c.AsSpan().SequenceEqual(item.Color));
            // Removes any earlier custom-colour entry so the list never holds more than one extra
            // item.
            if (color!.Items.Count > colors.Length) color.Items.RemoveAt(colors.Length);
            // A colour that matches no preset gets its own entry at colors.Length, which makes
            // Selected return customColor.
            if (match < 0) { color.Items.Add("保留既有自訂色"); match = colors.Length; }
            // The slider minimum drops to at most 1 so a stored opacity below 1% still fits, e.g.
            // 0.005 gives a minimum and value of 0.5.
            color.SelectedIndex = match; opacity!.Minimum = Math.Min(1, item.Opacity * 100); opacity.Value = item.Opacity * 100; width!.Value = item.Width;
            // Rect is x1, y1, x2, y2, so [10, 20, 110, 60] gives a stamp size of 100 by 40.
            if (item.Kind == "stamp") stampSize = [item.Rect[2] - item.Rect[0], item.Rect[3] - item.Rect[1]];
            stampText!.Text = item.StampText ?? ""; contents!.Text = item.Contents ?? ""; author!.Text = item.Author ?? "";
            // A missing stamp key falls back to review, and an unknown key selects the first
            // entry.
            stamp!.SelectedIndex = Math.Max(0, Array.IndexOf(stampKeys, item.Stamp ?? "review"));
        }
    }
}
