#nullable enable

namespace FENVOZO.Interfaces;

/// <summary>
/// Named locks; each acquired lock is released by DisposeAsync.
/// </summary>
public interface ILockService
{
    /// <summary>
    /// Does not wait: null while the key is held.
    /// </summary>
    Task<IAsyncDisposable?> TryAcquire(string key);

    Task<IAsyncDisposable?> Acquire(string key);
}
