namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

/// <summary>
/// Start and end of an activity; the end is never before the start.
/// </summary>
public sealed class ActivityTimeInterval
{
    private ActivityTimeInterval(DateTimeOffset start, DateTimeOffset end)
    {
        Start = start;
        End = end;
    }

    public DateTimeOffset Start { get; }

    public DateTimeOffset End { get; }

    /// <returns><c>null</c> when a time is missing or the end is before the start.</returns>
    public static ActivityTimeInterval? CreateValidOrNull(DateTimeOffset? start, DateTimeOffset? end)
    {
        return start.HasValue && end.HasValue && end.Value >= start.Value ? new(start.Value, end.Value) : null;
    }

    /// <summary>
    /// The interval as the activity's entity value.
    /// </summary>
    public KeyValuePair<string, object?> CreateFieldValue()
    {
        return new("timeInterval", this);
    }
}
