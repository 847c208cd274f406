/*
 * Keeps the state behind a PDF markup preview and renders one page with its draft markup through
 * the owner's worker. RenderPageAsync prefers a preview lease for the path and fingerprint, sends
 * only that page's draft items, then re-fingerprints the source so a changed original fails
 * instead of showing output for a different file.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage;
using Windows.Storage.Streams;
using JalriZa.Core;

namespace JalriZa.App;

public sealed partial class MainWindow
{
    private sealed class MarkupPreviewController
    {
        public PdfMarkupDraftStore? drafts;
        public string? hash;
        public PdfAnnotationIndex? original;
        public MainWindow? owner;
        public PdfSourcePreview? preview;
        public string? source;
        public PdfMarkupDraft? draft;
        public PdfAnnotationIndex? index;
        public CancellationToken token;
        public CancellationTokenSource? lifetime;
        public string? selectedID;
        internal PdfMarkupDraft LoadDraft() => drafts!.Load(hash!, original!.Pages);
        internal Task<PdfMarkupResult> RequestMarkup(WorkerRequest r, CancellationToken c) => owner!.worker.Request<PdfMarkupResult>(r, c);
        internal async Task<PdfMarkupPage> RenderPageAsync(int p, int edge, CancellationToken ct)
        {
            using var lease = preview?.Acquire();
            // Without a lease, the source path and stored hash are sent as path and proof.
            string path = lease?.Path ?? source!, fingerprint = lease?.Fingerprint ?? hash!;
            var items = draft!.Items.Where(i => i.Page == p).ToArray();
            // Empty page item lists send null Markup rather than an empty request.
            var result = await owner!.worker.Request<PdfMarkupPage>(new(
                "pdf-markup-page", path, p, MaxEdge: edge,
                PreviewProof: fingerprint,
                Markup: items.Length == 0 ? null : new PdfMarkupRequest(fingerprint, items)), ct);
            // On a match, the result carries the source hash even when a preview copy was
            // rendered; a mismatch throws IOException.
            return await LocalStore.Fingerprint(source!, ct) == hash
                ? result with { Fingerprint = hash! }
                : throw new IOException("原件已變更，請重新開啟。");
        }
        internal bool IsSelected(PdfAnnotationItem i) => i.Id == selectedID;
    }
}
