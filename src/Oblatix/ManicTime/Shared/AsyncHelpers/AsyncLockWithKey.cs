using System.Collections.Concurrent;
using System.Reactive.Disposables;

namespace Oblatix.ManicTime.Shared.AsyncHelpers;

/// <summary>
/// One async lock per key: callers with the same key run one at a time, others do not wait.
/// </summary>
public class AsyncLockWithKey(bool ignoreCase)
{
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _locks = new(ignoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

    public async Task<IDisposable> LockAsync(string key, CancellationToken cancellationToken = default)
    {
        var semaphore = _locks.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
        await semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
        return Disposable.Create(() => semaphore.Release());
    }
}

public static class AsyncEnumerableExtensions
{
    /// <summary>
    /// Runs the selector on each item in turn.
    /// </summary>
    public static async Task<TResult[]> SelectAsync<T, TResult>(this IEnumerable<T> source, Func<T, Task<TResult>> selector)
    {
        var results = new List<TResult>();
        foreach (var item in source)
        {
            results.Add(await selector(item).ConfigureAwait(false));
        }

        return results.ToArray();
    }
}
