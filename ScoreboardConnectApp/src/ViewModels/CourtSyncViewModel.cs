/*
 * Keeps a court mapping table in step with background workers. It holds one list of scoreboard
 * courts, one row each, and one list of Tournament Planner court choices that is headed by a fixed
 * not-set entry. Worker status callbacks and change events are marshalled onto the UI dispatcher,
 * where they rebuild either list, and the correlator's change events set a row's selection. A
 * row's selection change is written back to the correlator unless suppressCorrelationWrite is set.
 * Every update this class makes itself sets that flag around its writes. Once both lists are
 * filled and a tournament name is known, the saved court setup for that tournament is applied
 * once.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ScoreboardConnectLib;
using ScoreboardConnectLib.Workers;
using ScoreboardLiveApi;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using TP;
using Court = ScoreboardLiveApi.Court;
using Tournament = TP.Tournament;
using Worker = ScoreboardConnectLib.Worker;

namespace ScoreboardConnectApp.ViewModels
{
    public partial class CourtSyncViewModel : ObservableObject
    {
        private readonly WorkerFactory factory;
        /// <summary>
        /// While true, selection changes made by this class are not written to the correlator. Each
        /// setter resets it in a finally block, so an exception cannot leave writes switched off.
        /// </summary>
        private bool suppressCorrelationWrite;
        /// <summary>
        /// Saved mappings keyed by tournament name, each from scoreboard court id to Planner court
        /// id; a Planner id of 0 means not set.
        /// </summary>
        private Dictionary<string, Dictionary<int, int>>? savedCourtSetups;
        /// <summary>
        /// Name of the tournament whose saved setup was last tried, so TryApplySavedSetup acts once
        /// per tournament; clearing it allows another attempt.
        /// </summary>
        private string? appliedSetupTournament;
        private string? currentTpTournamentName;
        public string? CurrentTournamentName => currentTpTournamentName;
        public event EventHandler? CorrelationChanged;
        /// <summary>
        /// Locks handed to WPF so the bound collections can be changed off the UI thread.
        /// </summary>
        private readonly object courtsLock = new();
        private readonly object availableLock = new();

        /// <summary>
        /// The choice without a Tournament Planner court (Court == null).
        /// It is always the first entry of <see cref="AvailableTpCourts"/>.
        /// </summary>
        public static TpCourtChoice NotSetChoice { get; } = new TpCourtChoice(null);

        /// <summary>
        /// Toggle to enable or disable the automatic court synchronization.
        /// </summary>
        [ObservableProperty]
        private bool enableSync;

        [ObservableProperty]
        private bool showCountryFlags;

        [ObservableProperty]
        private bool useCountryInsteadOfClub;

        /// <summary>
        /// Whether the sub-toggles are enabled; follows <see cref="EnableSync"/>.
        /// </summary>
        [ObservableProperty]
        private bool subToggleEnabled;

        partial void OnEnableSyncChanged(bool value)
        {
            // Forwards the master toggle to the worker-side sync handler.
            factory.CourtSyncHandler.EnableSync = value;
            // Subtoggles require the master toggle — disable them when sync is off.
            SubToggleEnabled = value;
        }

        /// <summary>
        /// Passes the flag to the shared configuration handler; the generated property calls this
        /// only when the value actually changes.
        /// </summary>
        partial void OnShowCountryFlagsChanged(bool value)
        {
            factory.ConfigurationHandler.ShowCountryFlags.Value = value;
        }

        partial void OnUseCountryInsteadOfClubChanged(bool value)
        {
            factory.ConfigurationHandler.UseCountryInsteadOfClub.Value = value;
        }

        public ObservableCollection<CourtMappingItemViewModel> Courts { get; } = [];

        public ObservableCollection<TpCourtChoice> AvailableTpCourts { get; } = [];

        public CourtSyncViewModel(WorkerFactory factory)
        {
            this.factory = factory;

            // Collection synchronization lets these collections be changed from any thread.
            BindingOperations.EnableCollectionSynchronization(Courts, courtsLock);
            BindingOperations.EnableCollectionSynchronization(AvailableTpCourts, availableLock);

            // The fixed "- Not Set -" sentinel is always the first entry. It must never be
            // removed.
            AvailableTpCourts.Add(NotSetChoice);

            // Follow the workers' status to refresh courts and correlations.
            factory.Manager.Subscribe([typeof(ScoreboardApiCommunicator)], OnApiStatusChanged);
            // The handlers fetch the current worker instance on every call instead of keeping one.
            factory.Manager.Subscribe([typeof(CourtCorrelator)], OnCorrelatorStatusChanged);
            factory.Manager.Subscribe([typeof(TournamentPlannerNetworkCommunicator)], OnTpStatusChanged);
        }

        /// <summary>
        /// Clears the applied marker so the current tournament's setup is tried again, either now
        /// or once both court lists are loaded.
        /// </summary>
        public void SetSavedCourtSetup(Dictionary<string, Dictionary<int, int>> setups)
        {
            savedCourtSetups = setups;
            appliedSetupTournament = null;
            TryApplySavedSetup();
        }

        private void TryApplySavedSetup()
        {
            // Nothing is applied until the setups and a tournament name are known, the row list is
            // filled and at least one real Planner court exists beside the not-set entry.
            if (savedCourtSetups == null || currentTpTournamentName == null) return;
            if (Courts.Count == 0 || AvailableTpCourts.Count <= 1) return;
            if (string.Equals(appliedSetupTournament, currentTpTournamentName, StringComparison.Ordinal)) return;

            // Marked before the lookup, so a tournament with no saved mapping, or no correlator,
            // is not retried on every refresh.
            appliedSetupTournament = currentTpTournamentName;

            if (!savedCourtSetups.TryGetValue(currentTpTournamentName, out var courtMappings) || courtMappings.Count == 0)
                return;

            var correlator = factory.Manager.GetWorkerInstance<CourtCorrelator>();
            if (correlator == null) return;

            // Any row selection that changes while these correlations are set is not written back
            // to the correlator.
            suppressCorrelationWrite = true;
            try
            {
                // Example: mapping {3: 7} links the row with scoreboard court id 3 to the Planner
                // court with ID 7. Entries whose row or Planner court is absent are skipped.
                foreach (var (sbId, tpId) in courtMappings)
                {
                    if (tpId == 0) continue; // already "Not Set"
                    var rowVm = Courts.FirstOrDefault(c => c.SbCourtId == sbId);
                    if (rowVm?.SbCourt == null) continue;
                    var tpChoice = AvailableTpCourts.FirstOrDefault(c => c.Court?.ID == tpId);
                    var tpCourt = tpChoice?.Court;
                    if (tpCourt == null) continue;
                    correlator.SetCorrelation(rowVm.SbCourt, tpCourt);
                }
            }
            finally
            {
                suppressCorrelationWrite = false;
            }
        }

        #region Factory event Handlers
        private void OnApiStatusChanged(Worker.WorkerStatus status)
        {
            // The lambda is async, so Invoke returns at the first await, and the courts are filled
            // later on the UI thread.
            Application.Current?.Dispatcher.Invoke(async () =>
            {
                var api = factory.Manager.GetWorkerInstance<ScoreboardApiCommunicator>();
                if (api == null) return;

                if (status == Worker.WorkerStatus.Running)
                {
                    UpdateCourts(await api.GetCurrentCourts());
                    // Removing before adding keeps a single subscription when the running status
                    // is reported more than once.
                    api.CourtsChanged -= OnApiCourtsChanged;
                    api.CourtsChanged += OnApiCourtsChanged;
                }
                else
                {
                    // Any status other than running empties the row list.
                    UpdateCourts([]);
                }
            });
        }

        private void OnApiCourtsChanged(object? sender, IEnumerable<Court> courts)
            => Application.Current?.Dispatcher.Invoke(() => UpdateCourts(courts));

        /// <summary>
        /// Runs for every status and only rewires the change event; the correlator's state is read
        /// later by UpdateCourts and TryApplySavedSetup.
        /// </summary>
        private void OnCorrelatorStatusChanged(Worker.WorkerStatus status)
        {
            var correlator = factory.Manager.GetWorkerInstance<CourtCorrelator>();
            if (correlator == null) return;
            // Unsubscribe first in case this handler fires more than once.
            correlator.CorrelationsChanged -= OnCorrelationsChanged;
            correlator.CorrelationsChanged += OnCorrelationsChanged;
        }

        private void OnCorrelationsChanged(object? sender, (Court SbCourt, TP.Court TpCourt) e)
        {
            Application.Current?.Dispatcher.Invoke(() =>
            {
                var rowVm = Courts.FirstOrDefault(c => c.SbCourtId == e.SbCourt.CourtID);
                if (rowVm == null) return;

                // A null Planner court, or one missing from the choice list, shows as not set.
                var choice = FindChoice(e.TpCourt);
                // The selection mirrors the correlator, so it must not be written back to it.
                suppressCorrelationWrite = true;
                try
                {
                    rowVm.SelectedTpCourt = choice;
                }
                finally
                {
                    suppressCorrelationWrite = false;
                }
                CorrelationChanged?.Invoke(this, EventArgs.Empty);
            });
        }

        private void OnTpStatusChanged(Worker.WorkerStatus status)
        {
            Application.Current?.Dispatcher.Invoke(async () =>
            {
                var tp = factory.Manager.GetWorkerInstance<TournamentPlannerNetworkCommunicator>();
                if (tp == null) return;

                if (status == Worker.WorkerStatus.Running)
                {
                    // Fetch errors are swallowed. The choices stay as they were, and the
                    // subscription below still happens, so a later update can fill them.
                    try
                    {
                        UpdateAvailableTpCourts(await tp.GetCurrentTournament(false));
                    }
                    catch { }

                    tp.TournamentUpdate -= OnTpTournamentUpdate;
                    tp.TournamentUpdate += OnTpTournamentUpdate;
                }
                else
                {
                    UpdateAvailableTpCourts(null);
                }
            });
        }

        private void OnTpTournamentUpdate(object? sender, Tournament tournament)
            => Application.Current?.Dispatcher.Invoke(() => UpdateAvailableTpCourts(tournament));

        #endregion

        #region ViewModel Logic

        private void UpdateAvailableTpCourts(Tournament? tournament)
        {
            var newName = tournament?.TournamentSettings?.TournamentName;
            // A switch is only detected between two known names. A first name after null is not a
            // switch, so the existing choices are updated rather than cleared.
            bool tournamentChanged = newName != null
                && currentTpTournamentName != null
                && !string.Equals(newName, currentTpTournamentName, StringComparison.Ordinal);
            // A null name keeps the last known name but clears the applied marker, so the saved
            // setup is applied again when a tournament returns.
            if (newName != null) currentTpTournamentName = newName;
            else appliedSetupTournament = null;

            // Choices are sorted by name on the first fill. Courts added later are appended at the
            // end, not placed in sorted order.
            var newCourts = (tournament?.Courts ?? []).OrderBy(c => c.Name).ToList();

            // Example: with current ids {1,2}, new ids {2,3} and the same tournament, choice 1 is
            // removed, 3 is appended and any row showing court 1 is reset to not set.
            var newIds = newCourts.Select(c => c.ID).ToHashSet();
            var currentIds = AvailableTpCourts.Where(c => c.Court != null).Select(c => c.Court!.ID).ToHashSet();

            // Avoid no-op refreshes, but always rebuild on a tournament switch even when
            // the court ids are the same.
            if (!tournamentChanged && newIds.SetEquals(currentIds))
                return;

            suppressCorrelationWrite = true;
            try
            {
                // Remove everything after the fixed "- Not Set -" sentinel (index 0) that is
                // no longer valid — either because the tournament changed entirely or because
                // an individual court was removed. Iterating backward avoids index-shift
                // bookkeeping.
                for (int i = AvailableTpCourts.Count - 1; i >= 1; i--)
                {
                    var existing = AvailableTpCourts[i].Court;
                    if (tournamentChanged || (existing != null && !newIds.Contains(existing.ID)))
                        AvailableTpCourts.RemoveAt(i);
                }

                foreach (var court in newCourts)
                {
                    // Existing choices are kept as the same objects, so rows bound to them keep
                    // their selection.
                    if (!AvailableTpCourts.Any(c => c.Court?.ID == court.ID))
                        AvailableTpCourts.Add(new TpCourtChoice(court));
                }

                if (tournamentChanged)
                {
                    // Drop any stale correlations carried over from the previous tournament.
                    factory.Manager.GetWorkerInstance<CourtCorrelator>()?.Clear();
                }

                // Rows that point at a removed court, or at any court after a switch, fall back to
                // not set. Suppression keeps these resets out of the correlator.
                foreach (var row in Courts)
                {
                    var currentId = row.SelectedTpCourt?.Court?.ID;
                    if (currentId != null && (tournamentChanged || !newIds.Contains(currentId.Value)))
                        row.SelectedTpCourt = NotSetChoice;
                }
            }
            finally
            {
                suppressCorrelationWrite = false;
            }

            // Runs after the choices change because a saved setup needs Planner courts to resolve
            // its ids.
            TryApplySavedSetup();
        }

        /// <summary>
        /// Rebuild the rows for a freshly-fetched court list.
        /// Existing correlations are kept; each row is preselected from the correlator.
        /// </summary>
        private void UpdateCourts(IEnumerable<Court> sbCourts)
        {
            // The correlator may be absent, in which case every row starts as not set.
            var correlator = factory.Manager.GetWorkerInstance<CourtCorrelator>();

            // Rows are rebuilt from scratch, so row objects do not survive a refresh; only the
            // correlator keeps mappings across it.
            Courts.Clear();

            foreach (var sbCourt in sbCourts)
            {
                var tpCourt = correlator?.GetTPCourtFromScoreboardCourt(sbCourt);

                // The display name is the court name followed by its venue name in parentheses; a
                // null venue leaves the parentheses empty.
                var rowVm = new CourtMappingItemViewModel(this)
                {
                    SbCourtId = sbCourt.CourtID,
                    SbCourtName = sbCourt.Name + " (" + sbCourt.Venue?.Name + ")",
                    SbCourt = sbCourt,
                };

                // Set SelectedTpCourt without writing back to the correlator.
                suppressCorrelationWrite = true;
                try
                {
                    rowVm.SelectedTpCourt = FindChoice(tpCourt);
                }
                finally
                {
                    suppressCorrelationWrite = false;
                }

                Courts.Add(rowVm);
            }

            // A saved setup can only be applied once rows exist, so it is tried again after each
            // rebuild.
            TryApplySavedSetup();
        }

        internal void OnRowSelectionChanged(CourtMappingItemViewModel item)
        {
            // Selections set while suppressCorrelationWrite is on are ignored here, so only other
            // changes are written.
            if (suppressCorrelationWrite) return;

            var correlator = factory.Manager.GetWorkerInstance<CourtCorrelator>();
            if (correlator == null || item.SbCourt == null) return;

            // Choosing not set passes a null Planner court to SetCorrelation.
            correlator.SetCorrelation(item.SbCourt, item.SelectedTpCourt?.Court);
        }

        /// <summary>
        /// Returns the <see cref="TpCourtChoice"/> entry in <see cref="AvailableTpCourts"/>
        /// whose <see cref="TpCourtChoice.Court"/> is the given court (or the NotSet sentinel
        /// if <paramref name="tpCourt"/> is null).
        /// </summary>
        private TpCourtChoice FindChoice(TP.Court? tpCourt)
        {
            // Matching is by ID rather than by reference, so a court object from a newer
            // tournament fetch still finds its existing choice.
            if (tpCourt == null) return NotSetChoice;
            return AvailableTpCourts.FirstOrDefault(c => c.Court?.ID == tpCourt.ID) ?? NotSetChoice;
        }

        #endregion
    }
}
