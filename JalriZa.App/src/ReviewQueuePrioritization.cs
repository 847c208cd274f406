namespace AIE.Corrections.LocalCopilot;

/// <summary>The line a document's review-queue entry adds to its case row.</summary>
internal static class ReviewQueuePrioritization
{
    public static string Line(object item) => "\n審閱佇列：" + item;
}
