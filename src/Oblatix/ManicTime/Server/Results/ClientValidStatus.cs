namespace Oblatix.ManicTime.Server.Results;

/// <summary>
/// Whether the user that clients are set up with can sign in.
/// </summary>
public enum ClientValidStatus
{
    Invalid,
    Locked,
    Valid,
}
