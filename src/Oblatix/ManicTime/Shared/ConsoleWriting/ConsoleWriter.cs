namespace Oblatix.ManicTime.Shared.ConsoleWriting;

public enum ConsoleWriterEntryType
{
    Info,
    Log
}

public enum ConsoleLineEnding
{
    Endline,
    Continue
}

public interface IConsoleWriterOutput
{
    void Write(ConsoleWriterEntryType entryType, string entry, ConsoleLineEnding lineEnding);
}

public static class ConsoleWriter
{
    /// <summary>
    /// Static and settable, so replacing it affects every writer in the process.
    /// </summary>
    public static IConsoleWriterOutput Output { get; set; } = new JsonSerializedConsoleWriterOutput();

    /// <summary>
    /// Info entries always end the line.
    /// </summary>
    public static void Info(string text) => Output.Write(ConsoleWriterEntryType.Info, text, ConsoleLineEnding.Endline);
}
