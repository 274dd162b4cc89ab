using static ScoreboardConnectLib.Helpers.ConnectLogger;

namespace ScoreboardConnectApp.ViewModels
{
    /// <summary>One row of the event log.</summary>
    public class LogEntryViewModel
    {
        public DateTime Timestamp { get; init; }
        public LogLevels Level { get; init; }
        public string Message { get; init; } = string.Empty;
        /// <summary>Error detail, e.g. the request and answer of a failed server call; null for none.</summary>
        public string? Detail { get; init; }
    }
}
