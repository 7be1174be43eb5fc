using System.Runtime.Versioning;

namespace Oblatix.ManicTime.Shared.Windows;

[SupportedOSPlatform("windows")]
public static class SharedWindowsHelper
{
    /// <summary>
    /// The NetBIOS name of the domain the machine's accounts belong to; the machine name when it is
    /// in no domain.
    /// </summary>
    public static string GetMachineNetBiosDomain() => Environment.UserDomainName;
}
