/*
 * Mirrors the ScoreboardApiCommunicator worker's status for binding. Each status change is
 * marshalled to the UI thread, and the status is stored there. The tournament and unit names are
 * then refreshed from that worker's current ApiSetup.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ScoreboardConnectLib;
using ScoreboardConnectLib.Workers;
using System.Windows;
using static ScoreboardConnectLib.Worker;

namespace ScoreboardConnectApp.ViewModels
{
    /// <summary>Scoreboard Live connection status, for the status bar indicator.</summary>
    public partial class ScoreboardLiveStatusViewModel : ObservableObject
    {
        private readonly WorkerManager manager;

        [ObservableProperty]
        private WorkerStatus status;

        [ObservableProperty]
        private string tournamentName;

        [ObservableProperty]
        private string unitName;

        public ScoreboardLiveStatusViewModel(WorkerManager manager)
        {
            this.manager = manager;
            manager.Subscribe(
                new[] { typeof(ScoreboardApiCommunicator) },
                OnApiStatusChanged);
        }

        private void OnApiStatusChanged(WorkerStatus newStatus)
        {
            // Without a current Application, the update is skipped.
            Application.Current?.Dispatcher.Invoke(() =>
            {
                Status = newStatus;
                // If the worker, its setup or the tournament or unit is missing, the name becomes
                // null.
                var setup = manager.GetWorkerInstance<ScoreboardApiCommunicator>()?.ApiSetup;
                TournamentName = setup?.Tournament?.Name;
                UnitName = setup?.Unit?.Name;
            });
        }
    }
}
