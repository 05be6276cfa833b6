namespace Oblatix.ManicTime.Shared.Logging;

/// <summary>
/// The application's own log, written to the log file of the current <see cref="FileLoggerWriter"/>.
/// </summary>
public static class ApplicationLog
{
    internal static FileLoggerWriter Writer { get; set; }

    public static void WriteInfo(object entry) => Writer?.Write("Information", "Application", entry?.ToString());

    public static void WriteInfo(string format, params object[] args) => WriteInfo((object)string.Format(format, args));

    public static void WriteError(Exception exception) => Writer?.Write("Error", "Application", exception.ToString());
}
