using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Server.ServerTagging;

public class ServerTagTimelineService(ITimelineService timelineService)
{
    /// <summary>
    /// Timelines are matched on this exact schema name and the owner id; if several match, the
    /// first one wins.
    /// </summary>
    public const string SchemaName = "ServerTags";

    /// <summary>The owner's timeline of the server tag schema, or null.</summary>
    public async Task<Timeline> GetServerTagTimelineAsync(int ownerId, CancellationToken cancellationToken) =>
        (await timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false))
            .FirstOrDefault(a => a.OwnerId == ownerId && a.SchemaName == SchemaName);
}
