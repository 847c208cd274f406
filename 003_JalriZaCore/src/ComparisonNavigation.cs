namespace JalriZa.Core;

/// <summary>
/// Location and Length mark one changed span in the text.
/// </summary>
public record ComparisonInlineRange(int Location, int Length);
public record ComparisonInlineResult(ComparisonInlineRange[] Before, ComparisonInlineRange[] After, bool Coarse, bool LineBreakChanged);

public record ComparisonInlinePage(string Text, ComparisonInlineRange[] Ranges, bool Truncated);
