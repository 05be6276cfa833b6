namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

public record ActivityTimeInterval(DateTimeOffset StartTime, DateTimeOffset EndTime)
{
    /// <summary>
    /// Null only when the end is before the start; equal times give a valid, empty interval.
    /// </summary>
    public static ActivityTimeInterval? CreateValidOrNull(DateTimeOffset startTime, DateTimeOffset endTime) =>
        endTime < startTime ? null : new ActivityTimeInterval(startTime, endTime);

    public KeyValuePair<string, object> CreateFieldValue() => new("timeInterval", this);
}
