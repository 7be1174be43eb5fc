/*
 * Routes info and error entries to a replaceable IConsoleWriterOutput, which by default serializes
 * them as JSON. Each entry carries its type and line ending to that output.
 */
namespace Oblatix.ManicTime.Shared.ConsoleWriting;

public enum ConsoleLineEnding
{
    Write,
    Continue,
}

public enum ConsoleWriterEntryType
{
    Info,
    Error,
}

public interface IConsoleWriterOutput
{
    void Write(ConsoleWriterEntryType entryType, string entry, ConsoleLineEnding lineEnding);
}

/// <summary>
/// Writes console entries through the program's output.
/// </summary>
public static class ConsoleWriter
{
    /// <summary>
    /// This is static and settable, so replacing it redirects every later Info and Error call
    /// across the whole process.
    /// </summary>
    public static IConsoleWriterOutput Output { get; set; } = new JsonSerializedConsoleWriterOutput();

    public static void Info(string entry, ConsoleLineEnding lineEnding = ConsoleLineEnding.Write)
    {
        Output.Write(ConsoleWriterEntryType.Info, entry, lineEnding);
    }

    public static void Error(string entry, ConsoleLineEnding lineEnding = ConsoleLineEnding.Write)
    {
        Output.Write(ConsoleWriterEntryType.Error, entry, lineEnding);
    }
}
