namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

/// <summary>
/// The global client settings as the clients receive them.
/// </summary>
public class ClientSettingsDto
{
    public ClientSettingsLicensingDto? Licensing { get; set; }
}

public class ClientSettingsLicensingDto
{
    public string? License { get; set; }
}
