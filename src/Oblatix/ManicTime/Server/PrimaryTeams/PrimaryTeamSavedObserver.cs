/*
 * Turns each TeamSaved event into a request to run the primary-team update one second later.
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
    /// <summary>
    /// Null while stopped; Start and Stop use it to tell whether a subscription is live.
    /// </summary>
    private IDisposable _subscription;

    public PrimaryTeamSavedObserver(
        IObservable<TeamSaved> teamSavedObservable,
        PrimaryTeamUpdaterScheduler primaryTeamUpdaterScheduler
    )
    {
        _teamSavedObservable = teamSavedObservable;
        _primaryTeamUpdaterScheduler = primaryTeamUpdaterScheduler;
    }

    public void Start()
    {
        // Repeated Start calls keep the single existing subscription instead of subscribing twice.
        if (_subscription != null)
        {
            return;
        }

        _subscription = _teamSavedObservable
            .ObserveOn(Schedulers.TaskPool)
            .Subscribe(_ =>
            {
                _primaryTeamUpdaterScheduler.Schedule(TimeSpan.FromSeconds(1));
            });
    }

    public void Stop()
    {
        _subscription?.Dispose();
        // Clearing the field lets a later Start subscribe again.
        _subscription = null;
    }
}
