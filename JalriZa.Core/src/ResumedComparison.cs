/*
 * Snapshots a reader's place in a comparison, from either navigation kind, and saves it into a
 * session record one call at a time. Each save copies the reading fields onto the last persisted
 * record and keeps what the caller's persist function returns.
 */
using System.Threading;
using System.Threading.Tasks;
using System.IO;

namespace JalriZa.Core;

public record ResumedComparison(ComparisonSession Session, ComparisonSource Before, ComparisonSource After);

public record ComparisonReadingState(
    VisualPageDifference[]? PairedPages, int? SelectedIndex, int? BeforePage, int? AfterPage)
{
    /// <summary>
    /// Plain navigation carries no paired pages, so that slot stays null.
    /// </summary>
    public static ComparisonReadingState From(ComparisonNavigation source) => new(
        null, source.SelectedIndex, source.BeforePage, source.AfterPage);
    public static ComparisonReadingState From(VisualComparisonNavigation source) => new(
        source.Pages, source.SelectedIndex, source.BeforePage, source.AfterPage);
}
public sealed class ComparisonSessionWriter(ComparisonSession initial, bool exists)
{
    private readonly SemaphoreSlim gate = new(1); private ComparisonSession record = initial;
    private bool saved = exists; private long lastSequence = -1;
    public async Task<ComparisonSession> Save(ComparisonReadingState reading, long sequence,
        Func<ComparisonSession, bool, Task<ComparisonSession>> persist)
    {
        if (sequence < 0) throw new InvalidDataException("比較保存順序無效。");
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Stale or repeated sequence numbers get the current record back, so a late save
            // cannot overwrite a newer position.
            if (sequence <= lastSequence) return record;
            var next = record with { PairedPages = reading.PairedPages, SelectedIndex = reading.SelectedIndex, BeforePage = reading.BeforePage, AfterPage = reading.AfterPage };
            next.Validate(default);
            // The flag tells persist whether a record was already stored; if persist throws,
            // record, flag and sequence stay unchanged.
            var persisted = await persist(next, saved).ConfigureAwait(false);
            record = persisted; saved = true; lastSequence = sequence; return record;
        }
        finally { gate.Release(); }
    }
}
