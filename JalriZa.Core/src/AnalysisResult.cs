/*
 * Bundles one page's analysis output: its masks, with optional lines, issues and a retry flag.
 */
using System.Collections.Generic;

namespace JalriZa.Core;

/// <summary>
/// Equality compares the lists by reference, not by their contents.
/// </summary>
public record AnalysisResult(
    int Page,
    List<Mask> Masks,
    string? Issue = null,
    List<TextLine>? Lines = null,
    bool NeedsRetry = false,
    List<ReviewIssue>? Issues = null
);
