/*
 * Defines private records that wrap core search, layout, text-unit and outline data so list
 * controls can show them, each giving its display text through ToString. It also declares the
 * state of a nested, disposable page pane: a root grid, an image with an overlay canvas, page
 * navigation controls, a details expander, and cancellation sources and counters.
 */
using System.Runtime.Versioning;
using System.Text.Json;
using Windows.Storage;
using Windows.Storage.Pickers;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using JalriZa.Core;
using WinRT.Interop;

namespace JalriZa.App;

[SupportedOSPlatform("windows10.0.19041.0")]
public sealed partial class MainWindow : Window
{
    private record OfficeRevisionOption(CaseSearchHit Hit, string Label)
    {
        /// <summary>
        /// Returning only Label replaces the record's default member dump, so a list shows the
        /// label alone.
        /// </summary>
        public override string ToString() => Label;
    }
    private record OfficePageReply(Raster Raster, Box[] Highlights);
    /// <summary>
    /// Both fingerprints default to null, so callers may build a reply from path, page count and
    /// marks alone.
    /// </summary>
    private record OfficeLayoutReply(string Path, int Pages, string[] Marks, string? SourceFingerprint = null, string? PreviewFingerprint = null);
    private record SupplementalRow(TextUnitView Unit, string Source = "", string Kind = "Text", string Preview = "")
    {
        public string Original => Unit.Text;
        public string Identifier => Unit.Location;
        /// <summary>
        /// The text part is cut to its first 70 characters plus an ellipsis, and its newlines
        /// become spaces; for example, 100 characters display as 71. The hint segment appears only
        /// when VisibilityHint is non-null.
        /// </summary>
        public override string ToString() => Unit.Location + (Unit.VisibilityHint is null ? "" : " · " + Unit.VisibilityHint) + " · " + (Unit.Text.Length > 70 ? Unit.Text[..70] + "…" : Unit.Text).Replace('\n', ' ');
    }
    private record OutlineRow(OutlineItem Item)
    {
        /// <summary>
        /// Indents with Level minus one ideographic spaces, so level 1 gets none and level 3 gets
        /// two; Level must be at least 1. The zero-based Page is shown one-based.
        /// </summary>
        public override string ToString() => new string('\u3000', Item.Level - 1) + Item.Title + $" · 第 {Item.Page + 1} 頁";
    }
    private record CandidateRow(OutlineCandidate Candidate)
    {
        public override string ToString() => $"第 {Candidate.Item.Page + 1} 頁 · {Candidate.Reason} · {Candidate.Item.Title}";
    }

    private sealed partial class ComparisonPagePane : IDisposable
    {
        public Grid Root { get; } = new();
        /// <summary>
        /// Nullable, so nothing is called until a handler is assigned.
        /// </summary>
        public System.Action<int>? Navigate;
        private readonly bool before;
        private readonly Image image;
        private readonly Canvas overlay;
        private readonly Grid canvas;
        private readonly TextBlock note;
        private readonly TextBlock total;
        private readonly TextBox input;
        private readonly ComboBox pages;
        private readonly Button previous;
        private readonly Button next;
        private readonly ScrollViewer scroll;
        private readonly Viewbox fit;
        private readonly Expander details;
        private readonly TextBlock text;
        private readonly TextBlock detailNote;
        private readonly TextBlock geometryNote;
        private CancellationTokenSource? refining;
        private int presentation;
        private CancellationTokenSource? rendering;
        private int generation;
        private bool closed;
        private bool updating;
        private int? currentPage;
        private string? loadedKey;
        private string? focus;
        private Raster? raster;
    }
}
