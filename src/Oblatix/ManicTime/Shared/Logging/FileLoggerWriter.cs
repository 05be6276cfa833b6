using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Shared.Logging;

/// <summary>
/// Writes log lines to one file a day in the logs folder, and serves as the logger provider of the
/// ASP.NET Core logs. The last one created is the one <see cref="ApplicationLog"/> writes through.
/// </summary>
public class FileLoggerWriter : ILoggerProvider
{
    private readonly string _logsDir;
    private readonly object _syncRoot = new();

    public FileLoggerWriter(string logsDir)
    {
        _logsDir = logsDir;
        ApplicationLog.Writer = this;
    }

    public void Write(string level, string category, string message)
    {
        var now = DateTime.Now;
        lock (_syncRoot)
        {
            Directory.CreateDirectory(_logsDir);
            File.AppendAllText(Path.Combine(_logsDir, "Server_" + now.ToString("yyyyMMdd") + ".log"),
                $"{now:yyyy-MM-dd HH:mm:ss.fff} {level} {category} {message}{Environment.NewLine}");
        }
    }

    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    public void Dispose()
    {
    }

    private class FileLogger(FileLoggerWriter writer, string category) : ILogger
    {
        public IDisposable BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            if (IsEnabled(logLevel))
            {
                writer.Write(logLevel.ToString(), category, formatter(state, exception) + (exception == null ? "" : Environment.NewLine + exception));
            }
        }
    }
}
