using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared;

/// <summary>
/// The folder under which the server keeps its files.
/// </summary>
public static class FileServer
{
    public static string RootDir { get; private set; } = "";

    public static void Initialize(GlobalAppSettings appSettings)
    {
        RootDir = appSettings.GetSnapshot().DataDir();
    }
}
