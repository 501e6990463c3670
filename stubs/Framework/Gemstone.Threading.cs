// Stand-in for the Gemstone threading library (namespace Gemstone.Threading). Not the library's own code.
using System.Collections.Concurrent;

namespace Gemstone.Threading;

/// <summary>
/// Lets callers wait for a value by key and others signal it; thread-safe.
/// </summary>
public sealed class KeyedSignal<TKey, TValue> : IDisposable where TKey : notnull
{
    private readonly ConcurrentDictionary<TKey, TaskCompletionSource<TValue>> m_waiters = new();

    /// <summary>
    /// Waits for the value of <paramref name="key"/>; a cancelled wait is removed and throws.
    /// </summary>
    public Task<TValue> WaitAsync(TKey key, CancellationToken cancellationToken)
    {
        TaskCompletionSource<TValue> waiter = m_waiters.GetOrAdd(key, _ => new TaskCompletionSource<TValue>(TaskCreationOptions.RunContinuationsAsynchronously));

        cancellationToken.Register(() =>
        {
            if (m_waiters.TryRemove(new KeyValuePair<TKey, TaskCompletionSource<TValue>>(key, waiter)))
                waiter.TrySetCanceled(cancellationToken);
        });

        return waiter.Task;
    }

    /// <summary>
    /// Hands <paramref name="value"/> to the waiter of <paramref name="key"/>; false when nobody waits.
    /// </summary>
    public bool TrySignal(TKey key, TValue value) =>
        m_waiters.TryRemove(key, out TaskCompletionSource<TValue>? waiter) && waiter.TrySetResult(value);

    /// <summary>
    /// Releases every waiter.
    /// </summary>
    public void Dispose()
    {
        foreach (TKey key in m_waiters.Keys)
        {
            if (m_waiters.TryRemove(key, out TaskCompletionSource<TValue>? waiter))
                waiter.TrySetCanceled();
        }
    }
}
