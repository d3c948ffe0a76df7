using Oblatix.ManicTime.Shared.Database;

namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>Timelines with their tags, kept in the JSON store.</summary>
public class TimelineService(JsonStore store) : ITimelineService
{
    public const string StoreName = "timelines";

    public Task<Timeline> GetTimelineAsync(string timelineKey) =>
        Task.FromResult(store.Read<Timeline>(StoreName).FirstOrDefault(a => a.TimelineKey == timelineKey));

    public Task<IEnumerable<Timeline>> GetTimelinesAsync(CancellationToken cancellationToken) =>
        Task.FromResult<IEnumerable<Timeline>>(store.Read<Timeline>(StoreName));

    public Task DeleteTimelineAsync(string timelineKey, string reason, object source, CancellationToken cancellationToken)
    {
        // An unknown key removes nothing and does not throw.
        store.Update<Timeline>(StoreName, a => a.RemoveAll(t => t.TimelineKey == timelineKey));
        return Task.CompletedTask;
    }
}
