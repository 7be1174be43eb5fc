/*
 * Gives each key its own SemaphoreSlim(1, 1), so only one caller at a time holds a given key while
 * different keys run in parallel. The dictionary is guarded by a monitor lock on itself and counts
 * the holders plus waiters of each key. LockAsync raises that count before waiting, and the
 * returned IDisposable or a failed wait lowers it again through Release.
 */
namespace Oblatix.ManicTime.Shared.AsyncHelpers;

/// <summary>
/// One asynchronous lock per key; with removeUnusedLocks, a key's lock is dropped once no one holds
/// or waits for it.
/// </summary>
public class AsyncLockWithKey
{
    private readonly bool _removeUnusedLocks;
    private readonly Dictionary<string, (SemaphoreSlim Semaphore, int Users)> _locks = new();

    public AsyncLockWithKey(bool removeUnusedLocks)
    {
        _removeUnusedLocks = removeUnusedLocks;
    }

    public async Task<IDisposable> LockAsync(string key, CancellationToken cancellationToken)
    {
        SemaphoreSlim semaphore;
        lock (_locks)
        {
            var entry = _locks.TryGetValue(key, out var existing) ? existing : (Semaphore: new SemaphoreSlim(1, 1), Users: 0);
            // The count is raised before the wait so that a concurrent Release cannot remove the
            // entry while this caller still waits on its semaphore.
            _locks[key] = (entry.Semaphore, entry.Users + 1);
            semaphore = entry.Semaphore;
        }

        try
        {
            await semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // On a cancelled or failed wait, only the user count drops; the semaphore is not
            // released because it was never acquired.
            Release(key, false);
            throw;
        }
        return new Releaser(() => Release(key, true));
    }

    private void Release(string key, bool acquired)
    {
        lock (_locks)
        {
            var entry = _locks[key];
            if (acquired)
            {
                entry.Semaphore.Release();
            }
            // When the last user leaves, the entry is removed if so configured; otherwise it stays
            // with a count of 0 and its semaphore is reused.
            if (entry.Users == 1 && _removeUnusedLocks)
            {
                _locks.Remove(key);
            }
            else
            {
                _locks[key] = (entry.Semaphore, entry.Users - 1);
            }
        }
    }

    private sealed class Releaser(Action release) : IDisposable
    {
        public void Dispose() => release();
    }
}
