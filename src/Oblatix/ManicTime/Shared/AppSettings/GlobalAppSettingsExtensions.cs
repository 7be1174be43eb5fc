/*
 * Typed accessors over the settings snapshot and updater. Each reads one key and falls back to a
 * default when the key is absent. DataDir resolves against the program's base folder, and LogsDir
 * resolves against DataDir, so a relative logsDir lands under the data folder. SettingsScopes
 * builds the single-entry scope list for one user.
 */
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared.WorkTime;

namespace Oblatix.ManicTime.Shared.AppSettings;

public static class SettingsScopes
{
    /// <summary>
    /// The scope is "User" with the id as decimal text, so user 42 gives ("User", "42").
    /// </summary>
    public static SettingsScope[] User(int userId) => [new("User", userId.ToString())];
}

/// <summary>
/// Plain settings keys read by the server.
/// </summary>
public static class GlobalAppSettingsExtensions
{
    public static string DataDir(this IGlobalAppSettingsSnapshot settings)
    {
        // With no dataDir set, this gives the "Data" folder beside the program. An absolute
        // dataDir is kept as it is.
        return Path.GetFullPath(settings.Get<string>("dataDir") ?? "Data", AppContext.BaseDirectory);
    }

    public static string LogsDir(this IGlobalAppSettingsSnapshot settings)
    {
        // This resolves relative to the data folder: with both defaults, the logs end up in
        // Data/Logs under the base folder.
        return Path.GetFullPath(settings.Get<string>("logsDir") ?? "Logs", settings.DataDir());
    }

    public static DateTime? MinActivityDate(this IGlobalAppSettingsSnapshot settings)
    {
        return settings.Get<DateTime?>("minActivityDate");
    }

    public static bool MultitenancyEnabled(this IGlobalAppSettingsSnapshot settings)
    {
        return settings.Get<bool>("multitenancy.enabled");
    }

    /// <summary>
    /// How users sign in: "ManicTime" (the built-in user type), "Windows" or "OpenIdConnect".
    /// </summary>
    public static string AuthenticationType(this IGlobalAppSettingsSnapshot settings)
    {
        return settings.Get<string>("authenticationType") ?? "ManicTime";
    }

    public static List<CustomWorkTime> GetWorkTimeCustomWorkTime(this IGlobalAppSettingsSnapshot settings)
    {
        // A missing key gives a new empty list, which the caller can edit without touching the
        // stored settings.
        return settings.Get<List<CustomWorkTime>>("workTime.customWorkTime") ?? new();
    }

    public static void SetWorkTimeCustomWorkTime(this IGlobalAppSettingsUpdater updater, List<CustomWorkTime> customWorkTimes)
    {
        updater.Set("workTime.customWorkTime", customWorkTimes);
    }

    public static DeploymentFileDto? GetDeploymentContent(this IGlobalAppSettingsSnapshot settings)
    {
        return settings.Get<DeploymentFileDto>("deploymentContent");
    }
}
