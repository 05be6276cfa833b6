/*
 * Listens for team-saved events and, on each one, asks the updater scheduler to run after one
 * second, handling events on the task pool. Start subscribes at most once until Stop disposes the
 * subscription. Start can then subscribe again.
 */
using System;
using System.Reactive.Linq;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Teams;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

public class PrimaryTeamSavedObserver
{
    private readonly IObservable<TeamSaved> _teamSavedObservable;
    private readonly PrimaryTeamUpdaterScheduler _primaryTeamUpdaterScheduler;
    private IDisposable _subscription;

    public PrimaryTeamSavedObserver(IObservable<TeamSaved> teamSavedObservable,
        PrimaryTeamUpdaterScheduler primaryTeamUpdaterScheduler)
    {
        _teamSavedObservable = teamSavedObservable;
        _primaryTeamUpdaterScheduler = primaryTeamUpdaterScheduler;
    }

    public void Start()
    {
        if (_subscription != null)
        {
            return;
        }

        _subscription = _teamSavedObservable.ObserveOn(Schedulers.TaskPool).Subscribe(_ =>
        {
            // The event payload is ignored: each save only requests a run, and the scheduler
            // decides how repeated requests combine.
            _primaryTeamUpdaterScheduler.Schedule(TimeSpan.FromSeconds(1));
        });
    }

    public void Stop()
    {
        _subscription?.Dispose();
        _subscription = null;
    }
}
