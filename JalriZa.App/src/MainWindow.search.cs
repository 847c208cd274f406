/*
 * Resolves the reference selected in a reference dialog to a case search hit. It sends a "resolve"
 * command carrying the reference Id, the dialog's snapshot revision and the current jump side
 * through ReferenceRequest, under the search cancellation token.
 */
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml;
using System.Text.Json;
using JalriZa.Core;
using UiColors = Microsoft.UI.Colors;
using UiDispatcherQueuePriority = Microsoft.UI.Dispatching.DispatcherQueuePriority;

namespace JalriZa.App;

public sealed partial class MainWindow : Window
{
    private async Task<CaseSearchHit?> ResolveCaseReferenceAsync(ReferenceDialog references)
    {
        var reference = references.SelectedReference();
        // No selected reference means there is nothing to resolve; null is returned without a
        // request.
        if (reference is null) return null;
        // Revision is null when the dialog has no snapshot; cancelling searchCts aborts this
        // request along with other searches.
        return await ReferenceRequest<CaseSearchHit>(
            references.filterState.project,
            new CaseReferenceCommand(
                Action: "resolve",
                Revision: references.snapshot?.Revision,
                Reference: null,
                Id: reference.Id,
                Side: searchJumpSide,
                WorkspaceTarget: null,
                TableSelection: null),
            searchCts.Token,
            null);
    }
}
