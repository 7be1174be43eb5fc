namespace Oblatix.ManicTime.Server.Logging;

/// <summary>
/// Which requests get detailed debug logging (see <see cref="RequestMatcher"/>); a null filter is
/// not applied.
/// </summary>
public class RequestLoggingSettings
{
    /// <summary>
    /// Debug-log requests that carry an X-Request-ID header even when debug logging is off.
    /// </summary>
    public bool LogAllDebugRequests { get; set; }

    /// <summary>
    /// Remote IP addresses; invalid ones are ignored.
    /// </summary>
    public string[]? Addresses { get; set; }

    /// <summary>
    /// Values of the ManicTime-Env-DeviceSystemName header.
    /// </summary>
    public string[]? DeviceNames { get; set; }

    /// <summary>
    /// Values of the ManicTime-Env-EnvironmentId header.
    /// </summary>
    public string[]? EnvironmentIds { get; set; }

    /// <summary>
    /// Request paths; one ending in "*" matches every path that starts with it.
    /// </summary>
    public string[]? Paths { get; set; }
}
