/*
 * Named in-process locks over AsyncKeyedLocker. Each lock's IDisposable releaser is wrapped as an
 * IAsyncDisposable, and disposing it frees the key. TryAcquire gives null at once when the key is
 * held; Acquire waits for it.
 */
using AsyncKeyedLock;
using FENVOZO.Interfaces;

#nullable enable

namespace FENVOZO.Services;

/// <summary>
/// In-process named locks; register it as a singleton.
/// </summary>
public class LockService : ILockService
{
    private readonly AsyncKeyedLocker<string> _locker = new();

    public async Task<IAsyncDisposable?> TryAcquire(string key)
    {
        // A zero timeout makes the attempt return at once, with null when another holder has the
        // key.
        return Release(await _locker.LockOrNullAsync(key, 0));
    }

    public async Task<IAsyncDisposable?> Acquire(string key)
    {
        return Release(await _locker.LockAsync(key));
    }

    /// <summary>
    /// A null releaser stays null, so callers can tell a refused attempt.
    /// </summary>
    private static Releaser? Release(IDisposable? releaser) => releaser == null ? null : new Releaser(releaser);

    private sealed class Releaser(IDisposable releaser) : IAsyncDisposable
    {
        public ValueTask DisposeAsync()
        {
            releaser.Dispose();
            return ValueTask.CompletedTask;
        }
    }
}
