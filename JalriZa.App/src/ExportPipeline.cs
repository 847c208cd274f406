namespace JalriZa.App;

/// <summary>Whether the tool pages may go back to the start page.</summary>
internal static class ToolNavigation
{
    public static bool BackEnabled { get; set; } = true;
}
