/*
 * Identifies screenshot documents by user, optional environment, screenshot time and sequence
 * number, and is filled in one call by Create.
 */
namespace Oblatix.ManicTime.Server.UserDataMoving.Target;

public class ScreenshotDocumentsResource
{
    public string OpenIdConnectUserId { get; set; }
    public string? EnvironmentId { get; set; }
    public DateTimeOffset ScreenshotTime { get; set; }
    public long Sequence { get; set; }

    /// <summary>
    /// Copies all four arguments unchanged, and environmentId may be null.
    /// </summary>
    public static ScreenshotDocumentsResource Create(string openIdConnectUserId, string? environmentId, DateTimeOffset screenshotTime, long sequence)
    {
        return new()
        {
            OpenIdConnectUserId = openIdConnectUserId,
            EnvironmentId = environmentId,
            ScreenshotTime = screenshotTime,
            Sequence = sequence
        };
    }
}
