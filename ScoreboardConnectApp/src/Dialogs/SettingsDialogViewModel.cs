using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ScoreboardConnectLib;
using ScoreboardLiveApi;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace ScoreboardConnectApp.Dialogs
{
    /// <summary>
    /// Server URL, unit (through device activation), tournament, debug directory and match clear
    /// delay, starting from the saved settings.
    /// </summary>
    public partial class SettingsDialogViewModel : ObservableObject
    {
        private readonly LocalDomainKeyStore keyStore;
        private readonly int savedUnitId;
        private readonly int savedTournamentId;

        [ObservableProperty]
        private string url;

        [ObservableProperty]
        private Unit? finalUnit;

        [ObservableProperty]
        private Tournament? finalTournament;

        [ObservableProperty]
        private string? debugDirectory;

        [ObservableProperty]
        private int finalMatchClearDelayMs;

        /// <summary>Why the unit or its tournaments could not be loaded; null when they were.</summary>
        [ObservableProperty]
        private string? errorText;

        public bool DebugMode { get; }

        public ObservableCollection<Tournament> Tournaments { get; } = [];

        public event EventHandler? RequestClose;

        public SettingsDialogViewModel(Settings defaults, LocalDomainKeyStore keyStore, bool debugMode)
        {
            this.keyStore = keyStore;
            url = defaults.URL;
            savedUnitId = defaults.UnitID;
            defaults.SelectedTournaments.TryGetValue(defaults.UnitID, out savedTournamentId);
            debugDirectory = defaults.DebugDirectory;
            finalMatchClearDelayMs = defaults.MatchClearDelay;
            DebugMode = debugMode;
        }

        /// <summary>
        /// Loads the saved unit and its tournaments when the key store has a device for them.
        /// </summary>
        public async Task LoadInitialAsync()
        {
            var device = keyStore.Get(savedUnitId, Url);
            if (device != null)
                await LoadUnitAsync(device, savedTournamentId);
        }

        private async Task LoadUnitAsync(Device device, int tournamentId)
        {
            try
            {
                var api = new ApiHelper(Url);
                FinalUnit = await api.GetUnit(device);
                Tournaments.Clear();
                foreach (var tournament in await api.GetTournaments(device))
                    Tournaments.Add(tournament);
                FinalTournament = Tournaments.FirstOrDefault(t => t.TournamentID == tournamentId);
                ErrorText = null;
            }
            catch (Exception ex)
            {
                ErrorText = "Could not load the unit: " + ex.Message;
            }
        }

        /// <summary>
        /// Registers a device on the server at the URL entered; its unit replaces the current one.
        /// </summary>
        [RelayCommand]
        private async Task RegisterDevice()
        {
            keyStore.DefaultDomain = Url;
            var dialog = new DeviceActivationDialog(new ApiHelper(Url), keyStore)
            {
                Owner = Application.Current.Windows.OfType<SettingsDialog>().FirstOrDefault()
            };
            if (dialog.ShowDialog() == true && dialog.Device != null)
                await LoadUnitAsync(dialog.Device, 0);
        }

        [RelayCommand]
        private void Ok() => RequestClose?.Invoke(this, EventArgs.Empty);
    }
}
