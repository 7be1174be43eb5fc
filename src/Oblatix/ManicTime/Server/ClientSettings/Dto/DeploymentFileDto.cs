namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

/// <summary>
/// The settings file that clients are deployed with.
/// </summary>
public class DeploymentFileDto
{
    public ClientSettingsServerDto? Server { get; set; }

    /// <summary>
    /// "forbid" stops a client from overriding the file's settings.
    /// </summary>
    public string? _override { get; set; }
}

public class ClientSettingsServerDto
{
    public string? Url { get; set; }

    /// <summary>
    /// The password of the user clients sign in with, stored encrypted.
    /// </summary>
    public string? Password { get; set; }
}
