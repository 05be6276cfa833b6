using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared.Profiling;

/// <summary>
/// Adds up the time spent in named tasks; <see cref="ProfilerController.Stop"/> writes the totals to the log.
/// </summary>
public static class Profiler
{
    internal static readonly ConcurrentDictionary<string, TimeSpan> Totals = new();

    public static IDisposable NewTask(string name) => new ProfilerTask(name);

    public static IDisposable Task([CallerMemberName] string name = "") => new ProfilerTask(name);

    /// <summary>
    /// Times the named task; the state is not part of the totals.
    /// </summary>
    public static IDisposable Task(string name, object state) => Task(name);

    private class ProfilerTask(string name) : IDisposable
    {
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();

        public void Dispose() => Totals.AddOrUpdate(name, _stopwatch.Elapsed, (_, total) => total + _stopwatch.Elapsed);
    }
}

public static class ProfilerController
{
    public static void Stop(Func<TimeSpan> getAppTime)
    {
        ApplicationLog.WriteInfo("Application time: " + getAppTime());
        foreach (var (name, total) in Profiler.Totals.OrderByDescending(a => a.Value))
        {
            ApplicationLog.WriteInfo("Profiler: {0} {1}", name, total);
        }
    }
}
