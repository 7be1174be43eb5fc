using Oblatix.ManicTime.Server.ClientSettings.Dto;

namespace Oblatix.ManicTime.Server.ClientSettings;

/// <summary>
/// The sections of the global client settings.
/// </summary>
public class GlobalClientSettings
{
    public ClientSettingsLicensingDto? Licensing { get; set; }
}
