/*
 * A log entry whose text comes from ToString, the way WriteInfo(object) uses it.
 */
namespace Oblatix.ManicTime.Shared.Logging.LogEntries;

public class ApplicationStopLogEntry
{
    public override string ToString() => "Application stopped.";
}
