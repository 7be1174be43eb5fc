/*
 * Runs the startup services in the order given and records each one once its StartAsync completes;
 * the recorded ones are stopped last-first. A start that throws ends the loop, so only the
 * services before it are recorded and later stopped. Stopping gives each service its own timeout
 * and logs failures instead of throwing. It then clears the list, so a second stop does nothing.
 */
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Shared.StartupServices;

public interface IStartupService
{
    Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken);

    Task StopAsync(CancellationToken cancellationToken);
}

public class StartupServiceStartResult
{
    public static readonly StartupServiceStartResult Ok = new();
}

/// <summary>
/// Starts the registered startup services in their order and stops the started ones in reverse.
/// </summary>
public class StartupServiceController
{
    private readonly IStartupService[] _services;
    private readonly ILogger<StartupServiceController> _logger;
    private readonly List<IStartupService> _started = new();

    public StartupServiceController(IEnumerable<IStartupService> services, ILogger<StartupServiceController> logger)
    {
        _services = services.ToArray();
        _logger = logger;
    }

    public async Task StartAllServicesAsync(CancellationToken cancellationToken)
    {
        foreach (var service in _services)
        {
            await service.StartAsync(cancellationToken).ConfigureAwait(false);
            _started.Add(service);
        }
    }

    public async Task StopAllServicesAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        for (var i = _started.Count - 1; i >= 0; i--)
        {
            // The token is linked per service, so a slow stop does not shorten the next service's
            // time. Once the outer token is cancelled, each remaining stop fails at once and is
            // logged.
            using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutSource.CancelAfter(timeout);
            try
            {
                // WaitAsync stops waiting at the timeout even if StopAsync ignores its token, in
                // which case that service's stop may still be running.
                await _started[i].StopAsync(timeoutSource.Token).WaitAsync(timeoutSource.Token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Stopping {Service} failed.", _started[i].GetType().Name);
            }
        }
        _started.Clear();
    }
}
