namespace Oblatix.ManicTime.Shared.Timelines;

public class Timeline
{
    public string TimelineKey { get; set; }
    public int OwnerId { get; set; }
    /// <summary>
    /// UserId is a read-only alias; set OwnerId to change it.
    /// </summary>
    public int UserId => OwnerId;
    public string SchemaName { get; set; }
    /// <summary>
    /// Empty, not null, when never set.
    /// </summary>
    public string[] Tags { get; set; } = [];
}

public interface ITimelineService
{
    Task<Timeline> GetTimelineAsync(string timelineKey);

    Task<IEnumerable<Timeline>> GetTimelinesAsync(CancellationToken cancellationToken);

    Task DeleteTimelineAsync(string timelineKey, string reason, object source, CancellationToken cancellationToken);
}
