/*
 * Builds the app's sub-view models from the worker factory and settings, and keeps court choices
 * and user-facing worker errors wired up. The constructor gives the court-sync view model the
 * saved court setup for the current unit, creating an empty one if none exists. After that, every
 * correlation change is written back into settings and saved. Worker errors flagged for the user
 * appear in a message box on the UI thread. The settings command copies the dialog's results into
 * Settings, saves the settings and key store, then pushes the new values into the running workers.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ScoreboardConnectApp.Dialogs;
using ScoreboardConnectApp.Helpers;
using ScoreboardConnectLib;
using ScoreboardConnectLib.Workers;
using ScoreboardLiveApi;
using System.Threading.Tasks;
using System.Windows;

namespace ScoreboardConnectApp.ViewModels
{
    /// <summary>Root view model: exposes the sub-view models and owns app commands.</summary>
    public partial class MainViewModel : ObservableObject
    {
        public WorkerFactory Factory { get; }
        public Settings Settings { get; }
        public string WindowTitle => $"Scoreboard Connect (v{AppVersion.Display})";

        public ScoreboardLiveStatusViewModel ScoreboardLive { get; }
        public TpNetworkStatusViewModel TpNetwork { get; }
        public CourtSyncViewModel CourtSync { get; }
        public MatchUpdateViewModel MatchUpdate { get; }
        public EventLogViewModel EventLog { get; }

        public MainViewModel(WorkerFactory factory, Settings settings)
        {
            Factory = factory;
            Settings = settings;

            ScoreboardLive = new ScoreboardLiveStatusViewModel(factory.Manager);
            TpNetwork = new TpNetworkStatusViewModel(factory.Manager);
            CourtSync = new CourtSyncViewModel(factory)
            {
                ShowCountryFlags = settings.ShowCountryFlags,
                UseCountryInsteadOfClub = settings.UseCountryInsteadOfClub
            };
            // The unit's entry is created on first use, so CourtSync always receives the object
            // held in Settings.CourtSetup rather than nothing.
            if (!Settings.CourtSetup.TryGetValue(Settings.UnitID, out var unitSetup))
                Settings.CourtSetup[Settings.UnitID] = unitSetup = new();
            CourtSync.SetSavedCourtSetup(unitSetup);
            MatchUpdate = new MatchUpdateViewModel(factory.MatchUpdateHandler);
            EventLog = new EventLogViewModel { LogLevel = settings.LogLevel };

            // Persist every correlation change so the choices survive a restart.
            CourtSync.CorrelationChanged += async (_, _) => await PersistCourtSetupAsync();

            // Worker errors flagged for the user are shown in a modal error dialog.
            factory.Manager.SubscribeToErrors((worker, error) =>
            {
                // Errors not flagged with NotifyUser are ignored here.
                if (!error.NotifyUser) return;

                // The callback may run off the UI thread, so the modal box is shown through the
                // dispatcher; Invoke makes the reporting thread wait until the box is closed.
                Application.Current?.Dispatcher.Invoke(() => MessageBox.Show(
                    error.Message,
                    string.IsNullOrEmpty(error.Caption) ? "Service error" : error.Caption,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error));
            });
        }

        /// <summary>
        /// Snapshots the live SB→TP court correlation into the current
        /// tournament's saved setup, so the next launch can restore it.
        /// </summary>
        private async Task PersistCourtSetupAsync()
        {
            var tournament = CourtSync.CurrentTournamentName;
            // Nothing is saved while no tournament is known or no CourtCorrelator instance exists.
            if (string.IsNullOrEmpty(tournament)) return;
            var correlator = Factory.Manager.GetWorkerInstance<CourtCorrelator>();
            if (correlator is null) return;

            var snapshot = correlator.GetSnapshot();
            if (!Settings.CourtSetup.TryGetValue(Settings.UnitID, out var unitSetup))
                Settings.CourtSetup[Settings.UnitID] = unitSetup = new();
            if (!unitSetup.TryGetValue(tournament, out var setup))
                unitSetup[tournament] = setup = new();
            // Clearing first drops courts that are no longer in the snapshot.
            setup.Clear();
            // A scoreboard court with no TP court is stored as 0. For example, a snapshot of court
            // 3 → TP court 7 and court 4 → null is saved as {3: 7, 4: 0}.
            foreach (var kv in snapshot) setup[kv.Key.CourtID] = kv.Value?.ID ?? 0;

            if (App.Current is App app) await app.SaveSettingsAsync();
        }

        [RelayCommand]
        private async Task OpenSettings()
        {
            // Without a key store, device credentials cannot be resolved, so the dialog is not
            // opened.
            if (App.Current is not App app || app.KeyStore is null) return;

            var dialog = new SettingsDialog(Settings, app.KeyStore, debugMode: false)
            {
                Owner = Application.Current.MainWindow
            };
            // If the dialog is cancelled, the settings stay unchanged.
            if (dialog.ShowDialog() != true) return;

            Settings.URL = dialog.ViewModel.Url;
            // The unit changes only when the dialog produced one. The tournament is stored under
            // the new UnitID and only together with a unit.
            if (dialog.ViewModel.FinalUnit is { } unit)
            {
                Settings.UnitID = unit.UnitID;
                if (dialog.ViewModel.FinalTournament is { } tournament)
                    Settings.SelectedTournaments[Settings.UnitID] = tournament.TournamentID;
            }
            Settings.DebugDirectory = dialog.ViewModel.DebugDirectory;
            Settings.MatchClearDelay =  dialog.ViewModel.FinalMatchClearDelayMs;

            // Order: save the settings, point the key store at the new URL and save it, then
            // reconfigure the workers from the saved values.
            await app.SaveSettingsAsync();
            app.KeyStore.DefaultDomain = Settings.URL;
            app.SaveKeyStore();
            PushSettingsToWorkers();
        }

        /// <summary>Pushes the persisted settings into the running workers.</summary>
        private void PushSettingsToWorkers()
        {
            if (App.Current is not App app || app.KeyStore is null) return;
            // Device credentials are looked up by unit and URL, so changing either one can select
            // a different device.
            var device = app.KeyStore.Get(Settings.UnitID, Settings.URL);
            // If the unit has no selected tournament, tournamentId keeps its default value.
            Settings.SelectedTournaments.TryGetValue(Settings.UnitID, out var tournamentId);

            Factory.ConfigurationHandler.Device.Value = device;
            Factory.ConfigurationHandler.URL.Value = Settings.URL;
            Factory.ConfigurationHandler.TournamentID.Value = tournamentId;
            Factory.ConfigurationHandler.ShowCountryFlags.Value = Settings.ShowCountryFlags;
            Factory.ConfigurationHandler.UseCountryInsteadOfClub.Value = Settings.UseCountryInsteadOfClub;
            Factory.CourtMatchAssignmentHandler.Delay = Settings.MatchClearDelay;
        }

        [RelayCommand]
        private void UploadTournament()
        {
            // The dialog is modal, and its result is not used.
            var dialog = new UploadDialog(Factory) { Owner = Application.Current.MainWindow };
            dialog.ShowDialog();
        }

        [RelayCommand]
        private static void Exit() => Application.Current.Shutdown();
    }
}
