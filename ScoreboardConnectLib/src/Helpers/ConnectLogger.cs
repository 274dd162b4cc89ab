/*
 * Passes each log entry to whatever subscribes to Message through one shared instance. It stores
 * nothing, so an entry logged while nobody subscribes is dropped.
 */
namespace ScoreboardConnectLib.Helpers
{
    /// <summary>
    /// The program's log: every entry goes to the subscribers of Message.
    /// </summary>
    public class ConnectLogger
    {
        public static ConnectLogger Singleton { get; } = new();

        /// <summary>Log is another name of Info.</summary>
        public enum LogLevels { Verbose, Info, Warning, Error, Log = Info }

        public class LogEntry
        {
            public DateTime Timestamp { get; init; }
            public LogLevels Level { get; init; }
            public string Message { get; init; } = string.Empty;
            public Exception? Exception { get; init; }
        }

        public event EventHandler<LogEntry>? Message;

        public void Log(LogLevels level, string message, Exception? exception = null)
        {
            // The timestamp is local time at the call, and subscribers run synchronously on the
            // caller's thread.
            Message?.Invoke(this, new LogEntry { Timestamp = DateTime.Now, Level = level, Message = message, Exception = exception });
        }

        public void Warning(string message) => Log(LogLevels.Warning, message);

        public void Error(string message, Exception? exception) => Log(LogLevels.Error, message, exception);
    }
}
