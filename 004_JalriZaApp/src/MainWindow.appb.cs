using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace JalriZa.App;

public sealed partial class MainWindow
{
    private sealed partial class MarkupReaderController
    {
        // The window's controls call the controller's handlers; the list then opens on the chosen
        // annotation, or on none.
        internal void Wire(Window window, string? selectedID, Button go, Button zoomOut, Button zoomIn, Button fit)
        {
            list!.SelectionChanged += Picked; search!.TextChanged += Search; hidden!.Checked += ToggleHidden; hidden.Unchecked += ToggleHidden;
            parentButton!.Click += ShowRoot; all!.Click += Select; group!.Click += SelectConversation;
            save!.Click += Apply; reset!.Click += RestoreOriginalText; remove!.Click += DeleteSelected; reply!.Click += Reply;
            foreach (var box in new[] { contents!, author!, subject!, replyText! }) box.TextChanged += Edited;
            undo!.Click += Undo; redo!.Click += Redo; reload!.Click += (_, _) => ReloadDraft(); export!.Click += Save;
            previous!.Click += Prev; next!.Click += Next; go.Click += Go; zoomOut.Click += Out; zoomIn.Click += In; fit.Click += Fit;
            reader!.PageLoaded += Drew; reader.CurrentChanged += PageChanged; reader.Message += Status;
            window.Closed += Closed;
            Filter(selectedID is null ? [] : [selectedID], true);
        }
    }
}
