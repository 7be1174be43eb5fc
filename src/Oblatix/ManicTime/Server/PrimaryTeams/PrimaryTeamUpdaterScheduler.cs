/*
 * Debounces primary team updates and chains them. Each Schedule cancels the run still waiting out
 * its delay and starts a new task. That task waits for the delay, then for the previous task, and
 * only then updates, so updates never overlap. StopAsync cancels the shared stopping token, which
 * links into every pending delay and into the running update, and then awaits the last task.
 */
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

/// <summary>
/// Runs the primary team updater once after a delay; a new schedule while one waits replaces it,
/// so a burst of saves gives one run.
/// </summary>
public class PrimaryTeamUpdaterScheduler
{
    private readonly PrimaryTeamUpdater _primaryTeamUpdater;
    private readonly ILogger<PrimaryTeamUpdaterScheduler> _logger;
    private readonly object _syncRoot = new();
    private readonly CancellationTokenSource _stopping = new();
    private CancellationTokenSource? _pending;
    private Task _running = Task.CompletedTask;

    public PrimaryTeamUpdaterScheduler(PrimaryTeamUpdater primaryTeamUpdater, ILogger<PrimaryTeamUpdaterScheduler> logger)
    {
        _primaryTeamUpdater = primaryTeamUpdater;
        _logger = logger;
    }

    public void Schedule(TimeSpan delay)
    {
        lock (_syncRoot)
        {
            if (_stopping.IsCancellationRequested)
            {
                return;
            }
            // Cancelling the older token ends a run still in its delay through the empty
            // OperationCanceledException handler. A run already past its delay goes on.
            _pending?.Cancel();
            var pending = _pending = CancellationTokenSource.CreateLinkedTokenSource(_stopping.Token);
            var previous = _running;
            _running = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(delay, pending.Token).ConfigureAwait(false);
                    // The previous task never faults, because its own body catches every
                    // exception, so awaiting it only orders the runs.
                    await previous.ConfigureAwait(false);
                    // The update gets the stopping token, not the pending one, so a newer schedule
                    // does not interrupt an update in progress; only StopAsync does.
                    await _primaryTeamUpdater.UpdateAsync(_stopping.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Updating primary teams failed.");
                }
            });
        }
    }

    public async Task StopAsync()
    {
        Task running;
        lock (_syncRoot)
        {
            // From here on Schedule returns at once, so the task captured next is the last one
            // ever started.
            _stopping.Cancel();
            running = _running;
        }
        await running.ConfigureAwait(false);
    }
}
