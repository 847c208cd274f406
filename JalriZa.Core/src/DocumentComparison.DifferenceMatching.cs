/*
 * Aligns two documents' text units and reports the unmatched stretches as numbered differences.
 * Compare normalizes each unit to NFC. The local Align recursion peels off common prefixes and
 * suffixes, anchors on units that occur exactly once on both sides through a longest increasing
 * subsequence, and otherwise falls back to a budgeted LCS table or a coarse marker. Align appends
 * to the shared matches list in ascending order and draws down the captured cellBudget, so later
 * blocks get only what earlier tables left. The gaps between consecutive matches become the
 * result's differences.
 */
using System.Text;

namespace JalriZa.Core;

public static class DocumentComparison
{
    // Maximum cells (~2M) any one live matching operation may materialize. One global
    // budget is consumed by every LCS table before it is allocated, so the aggregate
    // table allocation across the whole operation is bounded.
    // Over budget a block pair is represented as one coarse difference instead.
    private const int DefaultCellBudget = 2_000_000;

    // Deterministic patience/LCS matcher over two unit snapshots; exactness is
    // bounded by cellBudget and the recursion depth instead of failing on large inputs.
    public static DocumentComparisonResult Compare(
        ComparisonDocument before,
        ComparisonDocument after,
        CancellationToken token = default,
        int cellBudget = DefaultCellBudget)
    {
        before.Validate(token);
        after.Validate(token);
        // A budget of zero is allowed and makes every block that reaches the table step coarse,
        // since even a one-by-one gap needs (1+1)*(1+1) = 4 cells.
        if (cellBudget is < 0 or > DefaultCellBudget)
        {
            throw new ArgumentOutOfRangeException(nameof(cellBudget));
        }
        // Equality is ordinal on NFC-normalized text, so canonically equivalent encodings of the
        // same characters match, while the reported Units keep their own text.
        var beforeText = before.Units.Select(unit => unit.Text.Normalize(NormalizationForm.FormC)).ToArray();
        var afterText = after.Units.Select(unit => unit.Text.Normalize(NormalizationForm.FormC)).ToArray();
        var matches = new List<(int Before, int After)>();
        // Keys are the (lowBefore, lowAfter) start of each block given up as too large; the
        // difference loop looks them up by its own start pair, which is the same pair because such
        // a block begins right after a match.
        var coarse = new HashSet<(int Before, int After)>();
        // Aligns the half-open ranges [lowBefore, highBefore) and [lowAfter, highAfter), appending
        // matched index pairs in ascending order; depth limits anchor recursion.
        void Align(int lowBefore, int highBefore, int lowAfter, int highAfter, int depth)
        {
            token.ThrowIfCancellationRequested();
            while (lowBefore < highBefore && lowAfter < highAfter && beforeText[lowBefore] == afterText[lowAfter])
            {
                token.ThrowIfCancellationRequested();
                matches.Add((lowBefore++, lowAfter++));
            }
            // Suffix matches are found from the end backwards and are appended only after
            // everything inside the block, which keeps matches sorted.
            var reversed = new List<(int Before, int After)>();
            while (lowBefore < highBefore && lowAfter < highAfter && beforeText[highBefore - 1] == afterText[highAfter - 1])
            {
                token.ThrowIfCancellationRequested();
                reversed.Add((--highBefore, --highAfter));
            }
            var beforeCount = highBefore - lowBefore;
            var afterCount = highAfter - lowAfter;
            if (beforeCount > 0 && afterCount > 0)
            {
                var beforeCounts = new Dictionary<string, int>(StringComparer.Ordinal);
                var afterCounts = new Dictionary<string, int>(StringComparer.Ordinal);
                for (var index = lowBefore; index < highBefore; index++)
                {
                    token.ThrowIfCancellationRequested();
                    // The value is the index of the only occurrence, or -1 once the text is seen
                    // again, so -1 marks a duplicate.
                    beforeCounts[beforeText[index]] = beforeCounts.ContainsKey(beforeText[index]) ? -1 : index;
                }
                for (var index = lowAfter; index < highAfter; index++)
                {
                    token.ThrowIfCancellationRequested();
                    afterCounts[afterText[index]] = afterCounts.ContainsKey(afterText[index]) ? -1 : index;
                }
                var candidates = new List<(int Before, int After)>();
                for (var index = lowBefore; index < highBefore; index++)
                {
                    // Comparing with index, which is never -1, admits only texts unique in before,
                    // and mapped >= 0 requires uniqueness in after; candidates come out sorted by
                    // Before.
                    if (beforeCounts[beforeText[index]] == index && afterCounts.TryGetValue(beforeText[index], out var mapped) && mapped >= 0)
                    {
                        candidates.Add((index, mapped));
                    }
                }
                var stack = new List<int>();
                var predecessor = Enumerable.Repeat(-1, candidates.Count).ToArray();
                // In this patience step, stack[k] holds the candidate ending the best increasing
                // run of length k+1 by After, and the binary search finds the first pile whose top
                // After is not smaller. Example: After values 2,0,1 give stack [0], then [1], then
                // [1,2] with predecessor[2]=1, yielding anchors 1 and 2.
                for (var index = 0; index < candidates.Count; index++)
                {
                    token.ThrowIfCancellationRequested();
                    var lowerBound = 0;
                    var upperBound = stack.Count;
                    while (lowerBound < upperBound)
                    {
                        var middle = (lowerBound + upperBound) / 2;
                        if (candidates[stack[middle]].After < candidates[index].After)
                        {
                            lowerBound = middle + 1;
                        }
                        else
                        {
                            upperBound = middle;
                        }
                    }
                    if (lowerBound > 0)
                    {
                        predecessor[index] = stack[lowerBound - 1];
                    }
                    if (lowerBound == stack.Count)
                    {
                        stack.Add(index);
                    }
                    else
                    {
                        stack[lowerBound] = index;
                    }
                }
                // Anchors split the block. At depth 32, or with no unique common text, the block
                // goes to the LCS table instead.
                if (stack.Count > 0 && depth < 32)
                {
                    var anchors = new List<(int Before, int After)>();
                    // Following predecessor links from the top of the last pile yields the longest
                    // run in reverse.
                    for (var current = stack[^1]; current >= 0; current = predecessor[current])
                    {
                        anchors.Add(candidates[current]);
                    }
                    anchors.Reverse();
                    var lastBefore = lowBefore;
                    var lastAfter = lowAfter;
                    foreach (var anchor in anchors)
                    {
                        // Each gap before an anchor is aligned first, so its matches come before
                        // the anchor in the list.
                        Align(lastBefore, anchor.Before, lastAfter, anchor.After, depth + 1);
                        matches.Add(anchor);
                        lastBefore = anchor.Before + 1;
                        lastAfter = anchor.After + 1;
                    }
                    Align(lastBefore, highBefore, lastAfter, highAfter, depth + 1);
                }
                else if (((long)beforeCount + 1) * (afterCount + 1) <= cellBudget)
                {
                    // The product is checked in long so it cannot overflow; once it is within the
                    // budget of at most 2,000,000, it fits in int for the subtraction below.
                    var columns = afterCount + 1;
                    // Charge the shared budget for this table; subsequent blocks only get
                    // the remainder, and an exhausted budget degrades to coarse differences.
                    cellBudget -= (beforeCount + 1) * columns;
                    var score = new int[(beforeCount + 1) * columns];
                    // score[left*columns+right] is the LCS length of the suffixes starting at left
                    // and right; the last row and column stay zero as the base case.
                    for (var left = beforeCount - 1; left >= 0; left--)
                    {
                        token.ThrowIfCancellationRequested();
                        for (var right = afterCount - 1; right >= 0; right--)
                        {
                            score[left * columns + right] = beforeText[lowBefore + left] == afterText[lowAfter + right]
                                ? score[(left + 1) * columns + right + 1] + 1
                                : Math.Max(score[(left + 1) * columns + right], score[left * columns + right + 1]);
                        }
                    }
                    var leftIndex = 0;
                    var rightIndex = 0;
                    // Walks the table forward and takes equal units as matches; on a tie it skips
                    // a before unit first, so deletions come ahead of insertions.
                    while (leftIndex < beforeCount && rightIndex < afterCount)
                    {
                        token.ThrowIfCancellationRequested();
                        if (beforeText[lowBefore + leftIndex] == afterText[lowAfter + rightIndex])
                        {
                            matches.Add((lowBefore + leftIndex++, lowAfter + rightIndex++));
                        }
                        else if (score[(leftIndex + 1) * columns + rightIndex] >= score[leftIndex * columns + rightIndex + 1])
                        {
                            leftIndex++;
                        }
                        else
                        {
                            rightIndex++;
                        }
                    }
                }
                else
                {
                    // Exactness beyond the budget degrades deterministically to one coarse
                    // difference, never an unbounded allocation.
                    coarse.Add((lowBefore, lowAfter));
                }
            }
            reversed.Reverse();
            matches.AddRange(reversed);
        }
        // The whole documents form the first block, at depth 0.
        Align(0, beforeText.Length, 0, afterText.Length, 0);
        // A sentinel one past both ends lets the loop emit a trailing gap; the sentinel never
        // becomes a difference itself.
        matches.Add((beforeText.Length, afterText.Length));
        var differences = new List<ComparisonDifference>();
        var beforeStart = 0;
        var afterStart = 0;
        foreach (var match in matches)
        {
            token.ThrowIfCancellationRequested();
            // A gap on either side between the previous match and this one is a difference;
            // adjacent matches produce none.
            if (match.Before > beforeStart || match.After > afterStart)
            {
                // The kind is inserted when the gap holds no before units, deleted when it holds
                // no after units, and changed otherwise; ids number the differences from 1 in
                // order.
                differences.Add(new ComparisonDifference(
                    "difference-" + (differences.Count + 1).ToString(),
                    match.Before == beforeStart ? "inserted" : (match.After == afterStart ? "deleted" : "changed"),
                    beforeStart,
                    afterStart,
                    before.Units[beforeStart..match.Before],
                    after.Units[afterStart..match.After],
                    coarse.Contains((beforeStart, afterStart))));
            }
            beforeStart = match.Before + 1;
            afterStart = match.After + 1;
        }
        return new DocumentComparisonResult(
            1,
            before.Fingerprint,
            after.Fingerprint,
            before.Pages,
            after.Pages,
            before.PagesWithoutText,
            after.PagesWithoutText,
            differences.ToArray());
    }
}
