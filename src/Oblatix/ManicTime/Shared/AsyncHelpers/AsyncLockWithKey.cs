namespace Oblatix.ManicTime.Shared.AsyncHelpers;

/// <summary>
/// One async lock per key: callers with the same key run one at a time, others do not wait.
/// </summary>
public class AsyncLockWithKey(bool ignoreCase)
{
    private readonly Dictionary<string, (SemaphoreSlim Semaphore, int Users)> _locks =
        new(ignoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

    public async Task<IDisposable> LockAsync(string key, CancellationToken cancellationToken = default)
    {
        SemaphoreSlim semaphore;
        lock (_locks)
        {
            var entry = _locks.GetValueOrDefault(key, (Semaphore: new SemaphoreSlim(1, 1), Users: 0));
            _locks[key] = (entry.Semaphore, entry.Users + 1);
            semaphore = entry.Semaphore;
        }

        try
        {
            await semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            Release(key, false);
            throw;
        }

        return new Releaser(() => Release(key, true));
    }

    private void Release(string key, bool entered)
    {
        lock (_locks)
        {
            var entry = _locks[key];
            if (entered)
            {
                entry.Semaphore.Release();
            }

            if (entry.Users == 1)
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
        private int _released;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _released, 1) == 0)
            {
                release();
            }
        }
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
