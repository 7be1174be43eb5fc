namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// Plain settings keys read by the server.
/// </summary>
public static class GlobalAppSettingsExtensions
{
    public static string DataDir(this IGlobalAppSettingsSnapshot settings)
    {
        return Path.GetFullPath(settings.Get<string>("dataDir") ?? "Data", AppContext.BaseDirectory);
    }

    public static string LogsDir(this IGlobalAppSettingsSnapshot settings)
    {
        return Path.GetFullPath(settings.Get<string>("logsDir") ?? "Logs", settings.DataDir());
    }

    public static DateTime? MinActivityDate(this IGlobalAppSettingsSnapshot settings)
    {
        return settings.Get<DateTime?>("minActivityDate");
    }
}
