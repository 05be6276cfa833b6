namespace Oblatix.ManicTime.Shared.Logging.LogEntries;

public class ApplicationStopLogEntry
{
    /// <summary>
    /// ApplicationLog.WriteInfo writes this text as the log message.
    /// </summary>
    public override string ToString() => "Application stopped.";
}
