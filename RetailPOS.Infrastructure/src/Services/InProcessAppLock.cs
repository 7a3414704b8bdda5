using System.Collections.Concurrent;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// In-process mutual exclusion keyed by resource name. Acquiring a named
/// lock around a whole user action - with a timeout - serializes concurrent
/// actions within one process.
///
/// This is NOT distributed locking and does NOT cover writes from several
/// processes or PCs to the same database.
/// </summary>
public static class InProcessAppLock
{
    /// <summary>
    /// Entries are never removed: one semaphore per distinct name lives for the whole process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Locks = new();

    /// <summary>
    /// Under a race the factory may run twice, but only one semaphore is stored and returned to
    /// every caller.
    /// </summary>
    private static SemaphoreSlim GetOrAdd(string resource) =>
        Locks.GetOrAdd(resource, _ => new SemaphoreSlim(1, 1));

    /// <summary>
    /// Acquires the named lock, disposing the returned handle releases it.
    /// Throws <see cref="InvalidOperationException"/> if the lock cannot be
    /// acquired within <paramref name="timeoutMs"/>.
    /// </summary>
    public static async Task<IDisposable> AcquireAsync(string resource, int timeoutMs, CancellationToken ct = default)
    {
        var semaphore = GetOrAdd(resource);
        // Not reentrant: a flow that already holds this name waits on itself until the timeout.
        // Cancellation throws instead of returning false.
        if (!await semaphore.WaitAsync(timeoutMs, ct))
        {
            throw new InvalidOperationException(
                $"Could not acquire the \"{resource}\" lock in time - another operation may be stuck.");
        }
        return new Releaser(semaphore);
    }

    private sealed class Releaser : IDisposable
    {
        private readonly SemaphoreSlim _semaphore;
        private bool _released;

        public Releaser(SemaphoreSlim semaphore)
        {
            _semaphore = semaphore;
        }

        public void Dispose()
        {
            // Makes a second Dispose harmless, so the semaphore is never released twice.
            if (_released)
                return;
            _released = true;
            _semaphore.Release();
        }
    }
}
