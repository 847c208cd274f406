namespace JalriZa.App;

/// <summary>A box drawn on the design page; the one being moved is drawn highlighted.</summary>
internal sealed record PdfDesignBox(Box Bounds, bool Moving);

/// <summary>A page's rotation in degrees clockwise, and whether it is mirrored.</summary>
internal sealed record PageRotation(int Degrees, bool Mirrored);

internal static class PageExpression
{
    /// <summary>The page-range text for one 1-based page.</summary>
    public static string Single(int page) => page.ToString(System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>Document changes that finished, written to the diagnostics log.</summary>
internal static class MutationQueue
{
    public static void Succeed(string action, string? output) => StartupDiagnostics.Stage($"{action}：已完成" + (output is null ? "" : "，" + Path.GetFileName(output)));
}

/// <summary>Single-colour markup kinds get their default colour when theirs is not a valid RGB triple.</summary>
internal static class PdfMarkupColors
{
    public static double[] Normalize(string kind, double[]? color) =>
        color is { Length: 3 } && color.All(value => double.IsFinite(value) && value is >= 0 and <= 1) ? color
        : kind switch { "highlight" or "note" => [1, 0.92, 0.2], "underline" => [0.1, 0.4, 0.9], _ => [0.85, 0.1, 0.1] };
}

internal static class CaseReferenceTable
{
    /// <summary>A case name as stored: trimmed, 1–120 characters, one line; null when it cannot be used.</summary>
    public static string? NormalizeCaseName(string? name) =>
        name?.Trim() is { Length: >= 1 and <= 120 } trimmed && !trimmed.Any(char.IsControl) ? trimmed : null;
}

/// <summary>Memory held by the compression previews (large page images) is returned once their dialog closes.</summary>
internal static class AssemblyCache
{
    public static void Trim(LocalStore store)
    {
        System.Runtime.GCSettings.LargeObjectHeapCompactionMode = System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;
        GC.Collect();
    }
}

/// <summary>Files exchanged with an AI reviewer: a JSON receipt bound to one source.</summary>
internal static class Exchange
{
    public const string Extension = ".json";
}
