namespace Oblatix.ManicTime.Server;

/// <summary>
/// The command line the server was started with.
/// </summary>
public record ServerStartupArguments(string[] Args);
