using System.Reactive.Disposables;

namespace Oblatix.ManicTime.Shared.AsyncHelpers;

/// <summary>
/// One asynchronous lock per key; callers with different keys do not wait for each other. With
/// removeUnusedKeys, a key's lock is dropped once nobody holds or waits for it.
/// </summary>
public class AsyncLockWithKey(bool removeUnusedKeys)
{
    private readonly Dictionary<string, (SemaphoreSlim Semaphore, int Users)> _locks = [];

    public async Task<IDisposable> LockAsync(string key, CancellationToken cancellationToken = default)
    {
        SemaphoreSlim semaphore;
        lock (_locks)
        {
            var (existing, users) = _locks.GetValueOrDefault(key);
            semaphore = existing ?? new SemaphoreSlim(1, 1);
            _locks[key] = (semaphore, users + 1);
        }

        try
        {
            await semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            Leave(key);
            throw;
        }

        return Disposable.Create(() =>
        {
            Leave(key);
            semaphore.Release();
        });
    }

    private void Leave(string key)
    {
        lock (_locks)
        {
            var (semaphore, users) = _locks[key];
            if (users == 1 && removeUnusedKeys)
                _locks.Remove(key);
            else
                _locks[key] = (semaphore, users - 1);
        }
    }
}
