/*
 * Starts primary-team upkeep when the server starts and shuts it down on stop.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

public class PrimaryTeamsStartupService : IStartupService
{
    private readonly PrimaryTeamUpdaterScheduler _primaryTeamUpdaterScheduler;
    private readonly PrimaryTeamSavedObserver _primaryTeamSavedObserver;

    public PrimaryTeamsStartupService(
        PrimaryTeamUpdaterScheduler primaryTeamUpdaterScheduler,
        PrimaryTeamSavedObserver primaryTeamSavedObserver
    )
    {
        _primaryTeamUpdaterScheduler = primaryTeamUpdaterScheduler;
        _primaryTeamSavedObserver = primaryTeamSavedObserver;
    }

    public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        // The first update runs ten seconds after startup, whether or not a team is saved.
        _primaryTeamUpdaterScheduler.Schedule(TimeSpan.FromSeconds(10));

        // From now on, every team save asks for another run one second later.
        _primaryTeamSavedObserver.Start();

        return Task.FromResult(StartupServiceStartResult.Ok);
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // The observer is stopped first, so no new runs are requested while the scheduler is being
        // stopped.
        _primaryTeamSavedObserver.Stop();
        await _primaryTeamUpdaterScheduler.StopAsync();
    }
}
