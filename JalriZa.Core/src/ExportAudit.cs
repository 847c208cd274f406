namespace JalriZa.Core;

/// <summary>The annual batch quota period of a licence and the pages used in it (null: none counted yet).</summary>
public sealed record BatchAccount(string Period, int? Used);
