/*
 * Deletes a user's screenshots by removing their folder under the data directory's Screenshots
 * folder, with all files and subfolders. The work is synchronous and the returned task is already
 * complete; a missing folder is no error.
 */
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Screenshots;

public class ScreenshotsDiagnosticsService
{
    private readonly GlobalAppSettings _appSettings;

    public ScreenshotsDiagnosticsService(GlobalAppSettings appSettings)
    {
        _appSettings = appSettings;
    }

    /// <summary>
    /// Deletes the user's folder under DataDir/Screenshots.
    /// </summary>
    public Task DeleteScreenshotsForUserAsync(string userId, CancellationToken cancellationToken)
    {
        var userDir = Path.Combine(_appSettings.GetSnapshot().DataDir(), "Screenshots", userId);
        if (Directory.Exists(userDir))
        {
            Directory.Delete(userDir, true);
        }
        return Task.CompletedTask;
    }
}
