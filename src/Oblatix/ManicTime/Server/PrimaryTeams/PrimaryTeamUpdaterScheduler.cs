using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

/// <summary>
/// Runs the updater once after the given delay; a later call before it runs moves the run. Runs
/// never overlap.
/// </summary>
public class PrimaryTeamUpdaterScheduler(PrimaryTeamUpdater primaryTeamUpdater, ILogger<PrimaryTeamUpdaterScheduler> logger)
{
    private readonly object _syncRoot = new();
    private readonly SerialDisposable _scheduled = new();
    private readonly CancellationTokenSource _stopping = new();
    private Task _running = Task.CompletedTask;

    public void Schedule(TimeSpan delay)
    {
        lock (_syncRoot)
        {
            if (!_stopping.IsCancellationRequested)
            {
                // Assigning disposes the earlier pending run, so only the latest delay counts.
                _scheduled.Disposable = Schedulers.TaskPool.Schedule(delay, Run);
            }
        }
    }

    private void Run()
    {
        lock (_syncRoot)
        {
            if (!_stopping.IsCancellationRequested)
            {
                // Each run waits for the previous one, so runs never overlap.
                _running = RunAfterAsync(_running);
            }
        }
    }

    private async Task RunAfterAsync(Task previous)
    {
        // The previous task never faults, since its errors are caught below.
        await previous;
        try
        {
            await primaryTeamUpdater.UpdateAsync(_stopping.Token);
        }
        catch (OperationCanceledException) when (_stopping.IsCancellationRequested)
        {
        }
        catch (Exception e)
        {
            logger.LogError(e, "Updating primary teams failed.");
        }
    }

    public Task StopAsync()
    {
        lock (_syncRoot)
        {
            // Cancelled first so that Schedule and Run do nothing from now on.
            _stopping.Cancel();
            _scheduled.Dispose();
            // Awaiting this lets a running update finish or cancel.
            return _running;
        }
    }
}
