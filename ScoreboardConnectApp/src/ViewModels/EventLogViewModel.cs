using CommunityToolkit.Mvvm.ComponentModel;
using ScoreboardConnectApp.Helpers;
using ScoreboardConnectLib.Helpers;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Data;
using static ScoreboardConnectLib.Helpers.ConnectLogger;

namespace ScoreboardConnectApp.ViewModels
{
    /// <summary>Bounded, live feed of every log entry at or above the configured level.</summary>
    public partial class EventLogViewModel : ObservableObject
    {
        private const int MaxEntries = 500;

        // Log entries may arrive on worker threads, so the collection is
        // registered for cross-thread synchronization with the bound view.
        private readonly object entriesLock = new();

        /// <summary>Most recent entries first.</summary>
        public ObservableCollection<LogEntryViewModel> Entries { get; } = new();

        [ObservableProperty]
        private LogLevels logLevel = LogLevels.Info;

        public EventLogViewModel()
        {
            BindingOperations.EnableCollectionSynchronization(Entries, entriesLock);
            ConnectLogger.Singleton.Message += OnMessage;
        }

        private void OnMessage(object sender, LogEntry entry)
        {
            // Entries below LogLevel are dropped before any dispatch. A later change of LogLevel
            // does not remove entries already listed.
            if (entry.Level < LogLevel) return;
            // Invoke blocks the logging thread until the entry is inserted. With no running
            // application the entry is dropped.
            Application.Current?.Dispatcher.Invoke(() =>
            {
                Entries.Insert(0, new LogEntryViewModel
                {
                    Timestamp = entry.Timestamp,
                    Level = entry.Level,
                    Message = entry.Message,
                    Detail = LogDetailFormatter.Format(entry.Exception)
                });
                // Oldest entries sit at the end and are trimmed there. The 501st entry pushes out
                // the oldest, so the count stays at 500.
                while (Entries.Count > MaxEntries)
                    Entries.RemoveAt(Entries.Count - 1);
            });
        }
    }
}
