/*
 * Both the static application log and the host's ILogger instances feed into Write. Write formats
 * one line stamped with UTC time and appends it to Server.log. A lock serializes the appends of
 * this instance, and the folder is recreated on each write if it is missing.
 */
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Shared.Logging;

/// <summary>
/// Appends log lines to Server.log in the logs folder; also the logging provider of the web host.
/// </summary>
public class FileLoggerWriter : ILoggerProvider
{
    private readonly string _logsDir;
    private readonly object _syncRoot = new();

    public FileLoggerWriter(string logsDir)
    {
        _logsDir = logsDir;
    }

    public string FilePath => Path.Combine(_logsDir, "Server.log");

    public void Write(LogLevel level, string category, string message, Exception? exception = null)
    {
        // If there is an exception, its full ToString follows on the next lines before the closing
        // newline.
        var line = $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.fff} {level} {category}: {message}{(exception == null ? "" : Environment.NewLine + exception)}{Environment.NewLine}";
        lock (_syncRoot)
        {
            Directory.CreateDirectory(_logsDir);
            File.AppendAllText(FilePath, line);
        }
    }

    public ILogger CreateLogger(string categoryName)
    {
        return new FileLogger(this, categoryName);
    }

    /// <summary>
    /// There is nothing to release, because each write opens and closes the file on its own.
    /// </summary>
    public void Dispose()
    {
    }

    private class FileLogger(FileLoggerWriter writer, string category) : ILogger
    {
        /// <summary>
        /// Scopes are not supported; returning null means no scope is created.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// Trace and Debug are dropped; Information and anything above it passes.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (IsEnabled(logLevel))
            {
                writer.Write(logLevel, category, formatter(state, exception), exception);
            }
        }
    }
}
