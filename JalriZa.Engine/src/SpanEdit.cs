namespace JalriZa.Engine;

/// <summary>Replaces Length UTF-16 units from Start of a unit's text, which must read Original.</summary>
public sealed record SpanEdit(int Start, int Length, string Original, string Replacement);
