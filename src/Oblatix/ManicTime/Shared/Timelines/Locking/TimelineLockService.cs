using System.Collections.Concurrent;

namespace Oblatix.ManicTime.Shared.Timelines.Locking;

/// <summary>One async lock per timeline key.</summary>
public class TimelineLockService
{
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _locks = new();

    /// <summary>Waits up to <paramref name="timeout"/> for the key's lock, else throws TimeoutException.</summary>
    public async Task<IDisposable> LockTimelineForUpdateAsync(string timelineKey, TimeSpan timeout, CancellationToken cancellationToken)
    {
        var semaphore = _locks.GetOrAdd(timelineKey, _ => new SemaphoreSlim(1, 1));
        if (!await semaphore.WaitAsync(timeout, cancellationToken).ConfigureAwait(false))
            throw new TimeoutException("Timeline " + timelineKey + " is locked.");
        return new Releaser(semaphore);
    }

    private sealed class Releaser(SemaphoreSlim semaphore) : IDisposable
    {
        public void Dispose() => semaphore.Release();
    }
}
