using JalriZa.Core;

namespace JalriZa.App;

public sealed partial class MainWindow
{
    // The window over a PDF's original comments and replies; its draft sits in the preview
    // controller.
    private sealed partial class MarkupReaderController
    {

        // Edits name their source edits first, then draft items, removals and reverts.
        Task Commit(string action, PdfSourceAnnotationEdit[]? edits = null, PdfMarkupItem[]? upserts = null, string[]? removing = null, string[]? reverting = null, string? focus = null) =>
            ApplyChangeAsync(action, upserts!, removing!, edits!, reverting!, focus!);

        // Free text shows its text on the page itself, so its box is not a comment to edit here.
        static bool IsWritableComment(PdfAnnotationItem? item) => item is not null && item.Kind != "FreeText";
    }
}
