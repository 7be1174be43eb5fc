/*
 * Gives the running assembly's version as text, or empty when it has none, and tells whether the
 * process runs as a Windows service.
 */
using System.Reflection;

namespace Oblatix.ManicTime.Shared.SystemInformation;

public class SystemInfo
{
    public static readonly SystemInfo Current = new();

    public string ApplicationVersionString { get; } = MainAssembly.Current.GetName().Version?.ToString() ?? "";
}

public enum HostEnvironmentType
{
    Console,
    WindowsService,
}

public static class HostEnvironment
{
    /// <summary>
    /// A non-interactive process on Windows counts as a service; every other platform reports
    /// Console.
    /// </summary>
    public static HostEnvironmentType Type => OperatingSystem.IsWindows() && !Environment.UserInteractive ? HostEnvironmentType.WindowsService : HostEnvironmentType.Console;
}
