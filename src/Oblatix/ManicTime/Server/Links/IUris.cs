namespace Oblatix.ManicTime.Server.Links;

/// <summary>
/// Absolute links to the server's API.
/// </summary>
public interface IUris
{
    string Token();
}
