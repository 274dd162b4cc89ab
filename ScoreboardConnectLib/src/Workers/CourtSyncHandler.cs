/*
 * Mirrors Tournament Planner court assignments onto Scoreboard Live courts while sync is enabled.
 * Sync is switched on and off through EnableSync, which also drives this worker's own status. Once
 * the subscribed worker status reports Connected, it hooks the court-assignment and
 * court-correlation events and pushes the current state of every correlated court. Every path ends
 * in MatchOnCourt, which finds or creates the Scoreboard match for a TP match and assigns it, or
 * in ClearCourt. Failures are logged rather than thrown, so one bad court does not stop the
 * others.
 */
using ScoreboardConnectLib.Exceptions;
using ScoreboardConnectLib.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static ScoreboardConnectLib.Workers.CourtMatchAssignmentHandler;

namespace ScoreboardConnectLib.Workers
{
    public class CourtSyncHandler : Worker
    {
        /// <summary>
        /// Guards m_enabled only; status changes are made outside it.
        /// </summary>
        private readonly object m_lock = new object ();
        /// <summary>
        /// Requested sync state; it can differ briefly from Status until CheckAndUpdateStatus runs.
        /// </summary>
        private bool m_enabled;
        /// <summary>
        /// Held so StopAsync can cancel the status callback registered in StartAsync.
        /// </summary>
        private WorkerManager.WorkerSubscription? m_statusSubscription;

        public bool EnableSync
        {
            get { lock (m_lock) { return m_enabled; } }
            // Only the field write is locked; CheckAndUpdateStatus runs after the lock is
            // released, so the lock is not held while Status is assigned.
            set
            {
                lock (m_lock)
                {
                    // An unchanged value returns early and skips the status update.
                    if (m_enabled == value)
                        return;

                    m_enabled = value;
                }

                CheckAndUpdateStatus();
            }
        }

        public CourtSyncHandler(WorkerManager manager) : base(WorkerStatus.Disconnected, manager)
        {
            manager.RegisterWorker(this);
        }

        public override Task StartAsync(CancellationToken cancellationToken)
        {
            base.StartAsync(cancellationToken);

            // This worker's own type is in the list, alongside its dependencies.
            m_statusSubscription = Manager.Subscribe([typeof(ScoreboardApiCommunicator), typeof(TournamentPlannerNetworkCommunicator), typeof(CourtSyncHandler), typeof(CourtMatchAssignmentHandler), typeof(CourtCorrelator)], status =>
            {
                if (status == WorkerStatus.Connected)
                {
                    var assignmentHandler = Manager.GetWorkerInstance<CourtMatchAssignmentHandler>();
                    if (assignmentHandler != null)
                    {
                        // Detaching before attaching keeps exactly one handler, since the callback
                        // can fire Connected more than once.
                        assignmentHandler.CourtsUpdated -= CourtsUpdated;
                        assignmentHandler.CourtsUpdated += CourtsUpdated;
                    }

                    var correlator = Manager.GetWorkerInstance<CourtCorrelator>();
                    if (correlator != null)
                    {
                        correlator.CorrelationsChanged -= CourtCorrelationChanged;
                        correlator.CorrelationsChanged += CourtCorrelationChanged;
                    }

                    // Not awaited; a failure inside it is logged by the safe runner.
                    EventTaskRunner.SafeRun(UploadStartState, nameof(CourtSyncHandler) + "." + nameof(UploadStartState)); // reconcile correlations and state at start for connect unprompted changes
                }
            });

            return Task.CompletedTask;
        }

        public override Task StopAsync()
        {
            m_statusSubscription?.Unsubscribe();
            m_statusSubscription = null;

            var assignmentHandler = Manager.GetWorkerInstance<CourtMatchAssignmentHandler>();
            if (assignmentHandler != null)
                assignmentHandler.CourtsUpdated -= CourtsUpdated;

            var correlator = Manager.GetWorkerInstance<CourtCorrelator>();
            if (correlator != null)
                correlator.CorrelationsChanged -= CourtCorrelationChanged;

            return Task.CompletedTask;
        }

        private CourtCorrelator? GetCorrelator()
        {
            return Manager.GetWorkerInstance<CourtCorrelator>();
        }

        /// <summary>
        /// Events that arrive while sync is disabled are dropped, not queued for later.
        /// </summary>
        private void CourtsUpdated(object? sender, IEnumerable<CourtMatchAssignment> assignments)
        {
            if (!EnableSync)
                return;

            // Assignments are uploaded one at a time in the order given, each awaiting the
            // previous one; the enumerable is read when the task runs.
            EventTaskRunner.SafeRun(async () =>
            {
                foreach (var courtMatchAssignment in assignments)
                    await UploadCourtChanges(courtMatchAssignment.Tournament, courtMatchAssignment.Court, courtMatchAssignment.Match);
            }, nameof(CourtSyncHandler) + "." + nameof(CourtsUpdated));
        }

        private void CourtCorrelationChanged(object? sender, (ScoreboardLiveApi.Court court, TP.Court? tpCourt) @event)
        {
            if (!EnableSync)
                return;

            // The returned task is not awaited, so this handler returns before the upload
            // finishes; a failure is logged by the safe runner.
            EventTaskRunner.SafeRun(() => UploadCorrelationChange(@event.court, @event.tpCourt), nameof(CourtSyncHandler) + "." + nameof(CourtCorrelationChanged));
        }

        /// <summary>
        /// Builds a converter from the configuration worker and throws WorkerException if any of
        /// the three settings is not yet initialized. Callers inside MatchOnCourt catch this and
        /// log it.
        /// </summary>
        private TP.TournamentConverter CreateConverter()
        {
            var configuration = Manager.GetWorkerInstance<ConfigurationHandler>();
            if (configuration == null || !configuration.URL.IsInitialized || !configuration.ShowCountryFlags.IsInitialized || !configuration.UseCountryInsteadOfClub.IsInitialized)
                throw new WorkerException("Configuration settings not initialized");

            var options = new TP.TournamentConverter.ConvertOptions
            {
                BaseUrl = configuration.URL.Value!,
                ShowCountryFlag = configuration.ShowCountryFlags.Value,
                UseCountryInsteadOfClub = configuration.UseCountryInsteadOfClub.Value,
            };
            return new TP.TournamentConverter(options);
        }

        /// <summary>
        /// Makes Status follow the requested flag: enabled maps to Connected and disabled to
        /// Disconnected. Status is only written when the two disagree.
        /// </summary>
        private void CheckAndUpdateStatus()
        {
            bool isEnabled;
            lock (m_lock)
                isEnabled = m_enabled;

            bool actualEnabled = Status == WorkerStatus.Connected;

            if (isEnabled == actualEnabled)
                return;

            Status = isEnabled ? WorkerStatus.Connected : WorkerStatus.Disconnected;
        }

        /// <summary>
        /// Re-reads the TP tournament rather than trusting the event's court, then puts that
        /// court's current match on the Scoreboard court or clears it.
        /// </summary>
        private async Task UploadCorrelationChange(ScoreboardLiveApi.Court sbCourt, TP.Court? tpCourt)
        {
            var tpCommunicator = Manager.GetWorkerInstance<TournamentPlannerNetworkCommunicator>();
            var tournament = tpCommunicator != null ? await tpCommunicator.GetCurrentTournament(false, CancellationToken) : null;
            var sbCommunicator = Manager.GetWorkerInstance<ScoreboardApiCommunicator>();
            var sbTournament = sbCommunicator?.ApiSetup?.Tournament;

            if (tournament == null || sbCommunicator == null || sbTournament == null)
            {
                OnWorkerError(new WorkerException("Correlation change could not be uploaded; one or more dependencies missing"));
                return;
            }

            // Prefers the freshly loaded court by ID, falling back to the event's copy. A null
            // tpCourt gives ID -1, so currentTpCourt ends up null and the Scoreboard court is
            // cleared.
            var currentTpCourt = tournament.FindCourtByID(tpCourt?.ID ?? -1) ?? tpCourt;

            // A TpMatchID of 0 or below means no match is on the court, so no lookup is made.
            var tpMatch = (currentTpCourt != null && currentTpCourt.TpMatchID > 0) ? tournament.FindMatchByID(currentTpCourt.TpMatchID) : null;

            if (tpMatch != null)
            {
                await MatchOnCourt(sbCommunicator, sbTournament, tournament, sbCourt, tpMatch);
            }
            else
            {
                await ClearCourt(sbCommunicator, sbCourt);
            }
        }

        /// <summary>
        /// Applies one TP court change to every Scoreboard court correlated with it. One TP court
        /// can map to several Scoreboard courts, and each gets the same match or is cleared.
        /// </summary>
        private async Task UploadCourtChanges(TP.Tournament tournament, TP.Court tpCourt, TP.Match? tpMatch)
        {
            var correlator = GetCorrelator();
            var scoreboardApi = Manager.GetWorkerInstance<ScoreboardApiCommunicator>();
            var sbTournament = scoreboardApi?.ApiSetup?.Tournament;

            if (correlator == null || scoreboardApi == null || sbTournament == null)
            {
                OnWorkerError(new WorkerException("Court change could not be uploaded; one or more dependencies missing"));
                return;
            }

            var correlations = correlator.GetScoreboardCourtsFromTPCourt(tpCourt, null);
            // An uncorrelated TP court is silently ignored, not reported as an error.
            if (!correlations.Any())
                return;

            foreach (var sbCourt in correlations)
            {
                if (tpMatch != null)
                {
                    await MatchOnCourt(scoreboardApi, sbTournament, tournament, sbCourt, tpMatch);
                }
                else
                {
                    await ClearCourt(scoreboardApi, sbCourt);
                }
            }
        }

        /// <summary>
        /// Brings every correlated Scoreboard court in line with TP when sync starts, so changes
        /// made while disconnected are picked up.
        /// </summary>
        private async Task UploadStartState()
        {
            var correlator = GetCorrelator();
            var tpCommunicator = Manager.GetWorkerInstance<TournamentPlannerNetworkCommunicator>();
            var scoreboardApi = Manager.GetWorkerInstance<ScoreboardApiCommunicator>();
            var sbTournament = scoreboardApi?.ApiSetup?.Tournament;

            if (correlator == null || tpCommunicator == null || scoreboardApi == null || sbTournament == null)
            {
                OnWorkerError(new WorkerException("Court start state could not be uploaded; one or more dependencies missing"));
                return;
            }

            // Works from a snapshot, so correlation changes made during the awaits below do not
            // alter this loop.
            var courtSetup = correlator.GetSnapshot();

            var tpTournament = await tpCommunicator.GetCurrentTournament(false, CancellationToken);

            foreach (var correlation in courtSetup)
            {
                // Scoreboard courts with no TP court correlated are left untouched, neither
                // cleared nor assigned.
                if (correlation.Value != null)
                {
                    TP.Match? tpMatch = null;
                    var tpCourt = tpTournament.FindCourtByID(correlation.Value.ID);
                    if (tpCourt?.TpMatchID > 0)
                        tpMatch = tpTournament.FindMatchByID(tpCourt.TpMatchID);
                    if (tpMatch != null)
                    {
                        await MatchOnCourt(scoreboardApi, sbTournament, tpTournament, correlation.Key, tpMatch);
                    }
                    else
                    {
                        await ClearCourt(scoreboardApi, correlation.Key);
                    }
                }
            }
        }

        /// <summary>
        /// Clears one Scoreboard court and logs either the failure or the freed court; it never
        /// throws to its caller.
        /// </summary>
        private static async Task ClearCourt(ScoreboardApiCommunicator api, ScoreboardLiveApi.Court sbCourt)
        {
            try
            {
                await api.ClearCourt(sbCourt);
            }
            catch (Exception ex)
            {
                ConnectLogger.Singleton.Log(Helpers.ConnectLogger.LogLevels.Error, $"Failed to clear court {sbCourt.Name} ({sbCourt.Venue?.Name}): {ex.Message}", ex);
                return;
            }
            ConnectLogger.Singleton.Log(Helpers.ConnectLogger.LogLevels.Log, $"Court {sbCourt.Name} ({sbCourt.Venue?.Name}) is now free");
        }

        /// <summary>
        /// Puts one TP match on one Scoreboard court: resolve draw and event, build the tag, then
        /// find the Scoreboard match by tag. A missing match is created and an existing one is
        /// refreshed, then assigned. Each step logs and returns on failure, so callers looping over
        /// courts carry on.
        /// </summary>
        private async Task MatchOnCourt(ScoreboardApiCommunicator api, ScoreboardLiveApi.Tournament sbTournament, TP.Tournament tpTournament, ScoreboardLiveApi.Court sbCourt, TP.Match tpMatch)
        {
            // Draw and event are both required by CreateMatchTag, so a missing one ends the
            // assignment with a warning.
            var tpDraw = tpTournament.FindDrawByID(tpMatch.DrawID);
            if (tpDraw == null)
            {
                ConnectLogger.Singleton.Log(Helpers.ConnectLogger.LogLevels.Warning, $"Draw {tpMatch.DrawID} not found in tournament");
                return;
            }
            var tpEvent = tpTournament.FindEventByID(tpDraw.EventID);
            if (tpEvent == null)
            {
                ConnectLogger.Singleton.Log(Helpers.ConnectLogger.LogLevels.Warning, $"Event {tpDraw.EventID} not found in tournament");
                return;
            }

            string sbTag;
            try
            {
                // The tag is the key linking the TP match to its Scoreboard match.
                sbTag = TP.TournamentConverter.CreateMatchTag(sbTournament, tpMatch, tpEvent, tpDraw);
            }
            catch (Exception ex)
            {
                ConnectLogger.Singleton.Log(Helpers.ConnectLogger.LogLevels.Error, ex.Message, ex);
                return;
            }

            ScoreboardLiveApi.Match? sbMatch;
            try
            {
                sbMatch = await api.GetMatch(sbTag);
            }
            catch (Exception ex)
            {
                ConnectLogger.Singleton.Log(Helpers.ConnectLogger.LogLevels.Error, ex.Message, ex);
                return;
            }

            // No Scoreboard match with this tag exists yet, so one is built from TP data.
            if (sbMatch == null)
            {
                try
                {
                    sbMatch = await CreateOnTheFlySBMatch(api, tpMatch, tpEvent, sbTag);
                }
                catch (Exception ex)
                {
                    ConnectLogger.Singleton.Log(Helpers.ConnectLogger.LogLevels.Error, ex.Message, ex);
                    return;
                }
            }
            else
            {
                // Any exception here, including a configuration one from CreateConverter, skips
                // the court assignment.
                try
                {
                    // If any name or country has changed in TP, the Scoreboard match needs to be updated
                    sbMatch = await CheckIfScoreboardServerNeedsMatchUpdate(api, tpMatch, sbMatch);
                }
                catch (Exception ex)
                {
                    ConnectLogger.Singleton.Log(Helpers.ConnectLogger.LogLevels.Error, ex.Message, ex);
                    return;
                }
            }

            // sbMatch at this point is whatever the create or update call returned.
            try
            {
                await api.AssignMatchToCourt(sbMatch, sbCourt);
            }
            catch (Exception ex)
            {
                ConnectLogger.Singleton.Log(Helpers.ConnectLogger.LogLevels.Error, $"Failed to assign match {sbMatch.MatchID} to court {sbCourt.Name}: {ex.Message}", ex);
                return;
            }

            ConnectLogger.Singleton.Log(Helpers.ConnectLogger.LogLevels.Log, $"Match {sbMatch.MatchID} is now on court {sbCourt.Name} ({sbCourt.Venue?.Name})");
        }

        /// <summary>
        /// Converts the TP match with its event's category string and stamps the given tag, so a
        /// later GetMatch with the same tag finds it.
        /// </summary>
        private async Task<ScoreboardLiveApi.Match?> CreateOnTheFlySBMatch(ScoreboardApiCommunicator api, TP.Match tpMatch, TP.Event tpEvent, string tag)
        {
            var converter = CreateConverter();

            var categoryStr = TP.TournamentConverter.CreateMatchCategoryString(tpEvent);
            var sbMatch = converter.ConvertMatch(tpMatch, categoryStr);
            sbMatch.Tag = tag;

            return await api.CreateOnTheFlyMatch(sbMatch);
        }

        /// <summary>
        /// Recomputes players, teams, officials and flags from TP and compares them with the
        /// Scoreboard match. Only if any differs are all twelve fields overwritten and the match
        /// sent with UpdateMatch; otherwise the match is returned unchanged without a server call.
        /// </summary>
        private async Task<ScoreboardLiveApi.Match?> CheckIfScoreboardServerNeedsMatchUpdate(ScoreboardApiCommunicator api, TP.Match tpMatch, ScoreboardLiveApi.Match sbMatch)
        {
            var converter = CreateConverter();

            var (team1Player1Name, team1Player1Team, team1Player2Name, team1Player2Team) = converter.ConvertEntry(tpMatch.Entries.Item1);
            var (team2Player1Name, team2Player1Team, team2Player2Name, team2Player2Team) = converter.ConvertEntry(tpMatch.Entries.Item2);

            // Missing officials become an empty string, which NamesDiffer treats as equal to a
            // null or empty stored value.
            var umpireString = tpMatch.Umpire == null ? string.Empty : converter.MakeOfficialString(tpMatch.Umpire);
            var serviceJudgeString = tpMatch.ServiceJudge == null ? string.Empty : converter.MakeOfficialString(tpMatch.ServiceJudge);

            // Flags are compared by country code: the stored value goes through
            // CountryCodeFromLogo, while the TP side comes from MakeFlagString.
            var team1FlagString = converter.MakeFlagString(tpMatch.Entries.Item1);
            var team2FlagString = converter.MakeFlagString(tpMatch.Entries.Item2);

            // To overwrite, async call and return the result
            if (NamesDiffer(sbMatch.Team1Player1Name, team1Player1Name) || NamesDiffer(sbMatch.Team1Player1Team, team1Player1Team)
                || NamesDiffer(sbMatch.Team1Player2Name, team1Player2Name) || NamesDiffer(sbMatch.Team1Player2Team, team1Player2Team)
                || NamesDiffer(sbMatch.Team2Player1Name, team2Player1Name) || NamesDiffer(sbMatch.Team2Player1Team, team2Player1Team)
                || NamesDiffer(sbMatch.Team2Player2Name, team2Player2Name) || NamesDiffer(sbMatch.Team2Player2Team, team2Player2Team)
                || NamesDiffer(sbMatch.Umpire, umpireString) || NamesDiffer(sbMatch.ServiceJudge, serviceJudgeString)
                || NamesDiffer(CountryCodeFromLogo(sbMatch.Team1Flag), team1FlagString) || NamesDiffer(CountryCodeFromLogo(sbMatch.Team2Flag), team2FlagString))
            {
                // All fields are written together, not just the differing ones, so the update
                // carries a full consistent set.
                sbMatch.Team1Player1Name = team1Player1Name;
                sbMatch.Team1Player1Team = team1Player1Team;
                sbMatch.Team1Player2Name = team1Player2Name;
                sbMatch.Team1Player2Team = team1Player2Team;
                sbMatch.Team2Player1Name = team2Player1Name;
                sbMatch.Team2Player1Team = team2Player1Team;
                sbMatch.Team2Player2Name = team2Player2Name;
                sbMatch.Team2Player2Team = team2Player2Team;
                sbMatch.Umpire = umpireString;
                sbMatch.ServiceJudge = serviceJudgeString;
                sbMatch.Team1Flag = team1FlagString;
                sbMatch.Team2Flag = team2FlagString;

                return await api.UpdateMatch(sbMatch);
            }

            return sbMatch;
        }

        /// <summary>
        /// Reduces a flag logo reference to its file name minus a trailing ".svg". For example
        /// "flags/DEN.svg" gives "DEN", and "DEN.SVG" gives "DEN" because the suffix check ignores
        /// case. Null or empty input returns an empty string.
        /// </summary>
        private static string? CountryCodeFromLogo(string? logo)
        {
            if (string.IsNullOrEmpty(logo))
                return string.Empty;

            // With no '/', LastIndexOf returns -1, so the slice starts at 0 and keeps the whole
            // string.
            var lastPart = logo[(logo.LastIndexOf('/') + 1)..];
            string code = lastPart;

            if (lastPart.EndsWith(".svg", StringComparison.OrdinalIgnoreCase))
            {
                code = lastPart[..^4];
            }

            return code;
        }

        // NamesDiffer handles not setting the field if it is null or empty. We don't need to clear it.
        private static bool NamesDiffer(string? name1, string? name2)
        {
            // Null and empty count as equal, so (null, "") is not a difference but ("", "Ann") is.
            if (string.IsNullOrEmpty(name1) && string.IsNullOrEmpty(name2))
                return false;

            // String != is an ordinal, case-sensitive comparison, so "ann" and "Ann" differ.
            return name1 != name2;
        }
    }
}
