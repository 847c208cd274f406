/*
 * Holds a signing request, its documents and its ordered trail of step events. Event dates are
 * seconds counted from the Unix epoch plus 31 years, and LocalTime converts them back. Step and
 * Returned are read from that trail, and Label turns a step name into display text.
 */
namespace JalriZa.Core;

using System.Text.Json.Serialization;

public sealed record SigningDocument(
    string Name,
    string Fingerprint,
    int Pages);

public sealed record SigningEvent(
    string Step,
    double Date,
    SigningDocument Document = null)
{
    /// <summary>
    /// Uses the same base as Now, so a Date produced by Now converts back to the moment it was
    /// taken, shown in local time.
    /// </summary>
    public DateTimeOffset LocalTime()
        => DateTimeOffset.UnixEpoch.AddYears(31).AddSeconds(Date).ToLocalTime();

    internal static SigningEvent Now(string step, SigningDocument doc = null)
        => new(step, (DateTimeOffset.UtcNow - DateTimeOffset.UnixEpoch.AddYears(31)).TotalSeconds,
            doc);
}

public sealed record SigningRequest(
    int Version,
    Guid Id,
    string Email,
    SigningDocument Original,
    SigningEvent[] Events)
{
    /// <summary>
    /// Step is taken from the last event, so an empty Events array throws here.
    /// </summary>
    [JsonIgnore]
    public string Step
        => Events[^1].Step;

    /// <summary>
    /// Returns the document of the latest "received" event, or null if there is none.
    /// </summary>
    [JsonIgnore]
    public SigningDocument Returned
        => Events.LastOrDefault(e => e.Step == "received")?.Document;

    /// <summary>
    /// Any step name other than the four listed throws InvalidDataException.
    /// </summary>
    public static string Label(string step)
        => step switch
        {
            "prepared" => "待寄送",
            "reportedSent" => "已自行登記寄出",
            "received" => "回件待核對",
            "reviewed" => "已人工核對回件",
            _ => throw new InvalidDataException("未知的送簽狀態。")
        };
}
