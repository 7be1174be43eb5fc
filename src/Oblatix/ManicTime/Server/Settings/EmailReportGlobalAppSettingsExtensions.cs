using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Settings;

public record EmailReport(string Name, int[] RecipientUserIds, DateTime? LastSentUtc);

public static class EmailReportGlobalAppSettingsExtensions
{
    private const string Key = "emailReports";

    /// <summary>
    /// Drops the user from the recipients of the e-mail reports in the updater's scope, and the
    /// reports left with no recipient.
    /// </summary>
    public static void CollectUserEmailReportGarbage(IGlobalAppSettingsUpdater updater, int userId, ILogger logger, TimeProvider timeProvider)
    {
        var reports = updater.Get<EmailReport[]>(Key);
        if (reports == null || !reports.Any(a => a.RecipientUserIds.Contains(userId)))
        {
            return;
        }

        var remaining = reports
            .Select(a => a with { RecipientUserIds = a.RecipientUserIds.Where(id => id != userId).ToArray() })
            .Where(a => a.RecipientUserIds.Length > 0)
            .ToArray();
        updater.Set(Key, remaining);
        logger.LogInformation("E-mail reports of user {UserId} collected at {Time}: {Count} left.", userId, timeProvider.GetUtcNow(), remaining.Length);
    }
}
