using JalriZa.Core;

namespace JalriZa.App;

public sealed partial class MainWindow
{
    private sealed partial class TablePicker
    {
        // The page, its boxes and the buttons follow the state; the draft keeps the view.
        internal void RefreshView()
        {
            DrawOverlay();
            UpdateControls();
            TrySaveDraft();
        }

        internal void OpenSearchEntry(PdfTableSearchEntry entry) => LoadPage(entry.Page);

        // A suggestion becomes the draft box, so it can be checked before it is added.
        internal void PreviewSuggestion(PdfTableCandidate candidate)
        {
            if (candidate.Region is null) return;
            pending = candidate.Region;
            DrawOverlay();
            UpdateControls();
        }

        internal void AddAllSuggestions(PdfTableCandidatePage suggested)
        {
            picks = suggested.Adding(picks);
            suggestions = null;
            UpdateLedger();
            RefreshView();
        }

        internal void RemovePick(int index)
        {
            picks = picks.Where((_, position) => position != index).ToArray();
            UpdateLedger();
            RefreshView();
        }

        internal void OpenPick(int index) => LoadPage(picks[index].Page);
    }
}
