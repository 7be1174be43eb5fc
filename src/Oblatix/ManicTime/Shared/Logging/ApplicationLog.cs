/*
 * A static front for the server log where every overload ends up in Writer. While Writer is null,
 * each call writes nothing.
 */
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Shared.Logging;

/// <summary>
/// The server's own log, written through the FileLoggerWriter that the start sets.
/// </summary>
public static class ApplicationLog
{
    public static FileLoggerWriter? Writer { get; set; }

    public static void WriteInfo(string message)
    {
        Writer?.Write(LogLevel.Information, nameof(ApplicationLog), message);
    }

    /// <summary>
    /// Formatting runs before the null check, so a bad format string throws even when no writer is
    /// set.
    /// </summary>
    public static void WriteInfo(string format, params object[] args)
    {
        WriteInfo(string.Format(format, args));
    }

    public static void WriteInfo(object entry)
    {
        // Lets an entry object, such as ApplicationStopLogEntry, supply its message through
        // ToString.
        WriteInfo(entry.ToString()!);
    }

    public static void WriteError(Exception exception)
    {
        Writer?.Write(LogLevel.Error, nameof(ApplicationLog), exception.Message, exception);
    }
}
