using Oblatix.ManicTime.Shared.Database;
using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Shared.Tagging;

public class TagImportService(JsonStore store)
{
    /// <summary>
    /// Adds to the stored target the source's tags it lacks (<see cref="TagMode.UpdateOnly"/>: the
    /// target keeps all its own tags).
    /// </summary>
    public Task ImportFromTimelineAsync(Timeline target, Timeline source, TagMode mode, CancellationToken cancellationToken)
    {
        store.Update<Timeline>(TimelineService.StoreName, timelines =>
        {
            var stored = timelines.First(a => a.TimelineKey == target.TimelineKey);
            stored.Tags = stored.Tags.Union(source.Tags).ToArray();
        });
        return Task.CompletedTask;
    }
}
