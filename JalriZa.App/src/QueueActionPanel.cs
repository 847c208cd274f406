/*
 * Lays out visible children in rows placed by QueueActionRows, using one shared pass for measure
 * and arrange so each child gets the same position in both.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace JalriZa.App;

internal sealed class QueueActionPanel : Panel
{
    protected override Windows.Foundation.Size MeasureOverride(Windows.Foundation.Size available) =>
        LayoutRows(available.Width, arrange: false);

    protected override Windows.Foundation.Size ArrangeOverride(Windows.Foundation.Size finalSize)
    {
        LayoutRows(finalSize.Width, arrange: true);
        return finalSize;
    }

    private Windows.Foundation.Size LayoutRows(double width, bool arrange)
    {
        var rows = new QueueActionRows(width);
        foreach (var child in Children)
        {
            // Collapsed children are skipped so they take no slot in a row.
            if (child.Visibility is Visibility.Collapsed)
                continue;
            // Children are measured only in the measure pass, with unbounded height; the arrange
            // pass reuses the DesiredSize from that measure.
            if (!arrange)
                child.Measure(new Windows.Foundation.Size(width, double.PositiveInfinity));
            var size = child.DesiredSize;
            var (x, y) = rows.Place(size.Width, size.Height);
            if (arrange)
                child.Arrange(new Windows.Foundation.Rect(x, y, size.Width, size.Height));
        }
        return new Windows.Foundation.Size(rows.Width, rows.Height);
    }
}
