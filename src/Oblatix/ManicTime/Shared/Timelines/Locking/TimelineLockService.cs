/*
 * Serializes updates per timeline key: each key maps to a one-slot semaphore created on first use,
 * and the caller holds the lock until it disposes the returned object, which releases that
 * semaphore.
 */
using System.Collections.Concurrent;

namespace Oblatix.ManicTime.Shared.Timelines.Locking;

/// <summary>
/// One lock per timeline key; waiting longer than the timeout throws TimeoutException.
/// </summary>
public class TimelineLockService
{
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _locks = new();

    public async Task<IDisposable> LockTimelineForUpdateAsync(string timelineKey, TimeSpan timeout, CancellationToken cancellationToken)
    {
        // Under contention GetOrAdd may run the factory more than once, but only one semaphore is
        // stored per key, and every caller gets that one.
        var semaphore = _locks.GetOrAdd(timelineKey, _ => new SemaphoreSlim(1, 1));
        if (!await semaphore.WaitAsync(timeout, cancellationToken).ConfigureAwait(false))
        {
            throw new TimeoutException($"Timeline {timelineKey} is locked.");
        }
        return new Releaser(semaphore);
    }

    private sealed class Releaser(SemaphoreSlim semaphore) : IDisposable
    {
        public void Dispose() => semaphore.Release();
    }
}
