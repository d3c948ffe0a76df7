namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

public record ActivityTimeInterval(DateTime Start, DateTime End)
{
    /// <summary>
    /// Equal start and end is valid and gives a zero-length interval.
    /// </summary>
    public static ActivityTimeInterval? CreateValidOrNull(DateTime start, DateTime end) =>
        end < start ? null : new ActivityTimeInterval(start, end);

    public KeyValuePair<string, object> CreateFieldValue() => new("timeInterval", this);
}
