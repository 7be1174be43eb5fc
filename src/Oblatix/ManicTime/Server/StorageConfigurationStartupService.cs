/*
 * A startup service that opens the document database when the server starts and closes it when the
 * server stops. The provider name comes from the "storage.provider" setting or else
 * DefaultProviderName; only "SQLite" is accepted, and any other name throws, so startup fails.
 */
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Server;

/// <summary>
/// Opens the document database with the storage provider the settings name.
/// </summary>
public class StorageConfigurationStartupService : IStartupService
{
    private readonly GlobalAppSettings _appSettings;
    private readonly DocumentDatabase _documentDatabase;

    public StorageConfigurationStartupService(GlobalAppSettings appSettings, DocumentDatabase documentDatabase)
    {
        _appSettings = appSettings;
        _documentDatabase = documentDatabase;
    }

    /// <summary>
    /// Static, so the same fallback is shared by every instance and must be set before StartAsync
    /// runs.
    /// </summary>
    public static string DefaultProviderName { get; set; } = "";

    public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        var settings = _appSettings.GetSnapshot();
        var providerName = settings.Get<string>("storage.provider") ?? DefaultProviderName;
        if (providerName != "SQLite")
        {
            throw new NotSupportedException($"Storage provider '{providerName}' is not supported.");
        }

        // The database file is Server.db directly under the data directory from the settings
        // snapshot.
        _documentDatabase.Open(Path.Combine(settings.DataDir(), "Server.db"));
        return Task.FromResult(StartupServiceStartResult.Ok);
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _documentDatabase.Close();
        return Task.CompletedTask;
    }
}
