/*
 * Carries a single screenshot location, which may be null.
 */
namespace Oblatix.ManicTime.Server.UserDataMoving.Target;

public class ScreenshotLocationResponse
{
    public string? Location { get; set; }
}
