namespace JalriZa.Core;

/// One applied redaction recorded in the project's history.
public record HistoryEvent(DateTimeOffset At, string Detail, string? Output = null);
