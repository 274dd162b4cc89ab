using ScoreboardConnectApp.Helpers;
using ScoreboardConnectLib.Helpers;
using ScoreboardConnectLib.Workers;
using ScoreboardLiveApi;
using Xunit;
using static ScoreboardConnectLib.Worker;

namespace ScoreboardConnectLib.Tests
{
    /// <summary>
    /// The jobs that run here, through WorkerFactory as the app joins it, against the stand-ins.
    /// </summary>
    [Collection(nameof(StandIns))]
    public class JobTests
    {
        private readonly StandIns m_standIns;

        public JobTests(StandIns standIns)
        {
            m_standIns = standIns;
            // xUnit builds a new instance for each test, so this reset runs before every test and
            // undoes edits such as the winner written into Matches[0].
            m_standIns.ResetTournament();
        }

        [Fact]
        public async Task Start_ConnectsToTheServerAndTp()
        {
            var factory = await m_standIns.StartFactory(await m_standIns.RegisterDevice());
            var manager = factory.Manager;
            DateTime? polled = null;
            // Records the first completed poll, so the wait below needs a finished AutoPoller run
            // as well as a Connected group.
            manager.GetWorkerInstance<AutoPoller>()!.PollingComplete += (_, times) => polled = times.LastPollTime;
            Type[] all = [typeof(ScoreboardApiCommunicator), typeof(ScoreboardWebsocketCommunicator), typeof(TournamentPlannerNetworkCommunicator), typeof(AutoPoller), typeof(CourtCorrelator), typeof(CourtMatchAssignmentHandler)];

            await StandIns.Until(() => manager.GetGroupStatus(all) == WorkerStatus.Connected && polled != null);

            var setup = manager.GetWorkerInstance<ScoreboardApiCommunicator>()!.ApiSetup!;
            // The live server's tournament name differs from TP's "Riverside Open 2026"; the
            // latter is also the key CourtSetup uses further down.
            Assert.Equal("Riverside Badminton Club", setup.Unit.Name);
            Assert.Equal("Riverside Open", setup.Tournament!.Name);
            var tournament = await manager.GetWorkerInstance<TournamentPlannerNetworkCommunicator>()!.GetCurrentTournament(true);
            Assert.Equal("Riverside Open 2026", tournament!.TournamentSettings!.TournamentName);
            await manager.StopAllAsync();
        }

        [Fact]
        public async Task RegisterDevice_KeyStoreAndSettingsLoadBack()
        {
            // An activation code the server does not know makes RegisterDevice throw, and the
            // exception carries the server's error list.
            var error = await Assert.ThrowsAsync<ScoreboardLiveApiException>(() => new ApiHelper(m_standIns.Url).RegisterDevice("XXXXXX"));
            Assert.Equal(["Unknown activation code"], error.ScoreboardApiErrors);

            var device = await m_standIns.RegisterDevice();
            var path = Path.GetTempFileName();
            var keyStore = new LocalDomainKeyStore("elsewhere") { DefaultDomain = m_standIns.Url };
            keyStore.Set(device);
            keyStore.Save(path);
            Assert.Equal(device.DeviceCode, LocalDomainKeyStore.Load(path).Get(device.UnitID, m_standIns.Url)?.DeviceCode);
            Assert.Null(LocalDomainKeyStore.Load(path).Get(device.UnitID, "elsewhere"));

            var settings = new Settings(m_standIns.Url) { UnitID = device.UnitID, MatchClearDelay = 5000, LogLevel = ConnectLogger.LogLevels.Verbose };
            settings.SelectedTournaments[device.UnitID] = 102;
            // Court setup is keyed by unit and then by TP tournament name, and maps court IDs to
            // court IDs; the 0 for court 12 checks that a zero value survives the round trip.
            settings.CourtSetup[device.UnitID] = new() { ["Riverside Open 2026"] = new() { [11] = 1, [12] = 0 } };
            // Reuses the key store's temp file; Save writes the settings over it.
            await settings.Save(path);
            var loaded = await Settings.Load(path);
            File.Delete(path);
            // A tuple compares four loaded values in one assert.
            Assert.Equal((m_standIns.Url, 102, 5000, ConnectLogger.LogLevels.Verbose), (loaded.URL, loaded.SelectedTournaments[device.UnitID], loaded.MatchClearDelay, loaded.LogLevel));
            Assert.Equal(settings.CourtSetup[device.UnitID]["Riverside Open 2026"], loaded.CourtSetup[device.UnitID]["Riverside Open 2026"]);
        }

        [Fact]
        public async Task UnknownDevice_IsLoggedWithTheServersAnswerAndShownToTheUser()
        {
            var entries = new List<ConnectLogger.LogEntry>();
            // The logger is a singleton raised from worker threads, so additions are locked; the
            // handler is removed in finally so later tests stop collecting.
            EventHandler<ConnectLogger.LogEntry> collect = (_, entry) => { lock (entries) entries.Add(entry); };
            ConnectLogger.Singleton.Message += collect;
            try
            {
                var errors = new List<(Worker, Exceptions.WorkerException)>();
                // Errors are subscribed in beforeStart, ahead of the workers starting, so the
                // first failure cannot come before the subscriber exists.
                var factory = await m_standIns.StartFactory(new Device { UnitID = 1, DeviceCode = "unknown" },
                    beforeStart: manager => manager.SubscribeToErrors((worker, error) => { lock (errors) errors.Add((worker, error)); }));
                var api = factory.Manager.GetWorkerInstance<ScoreboardApiCommunicator>()!;
                await StandIns.Until(() => { lock (errors) return errors.Count > 0 && api.Status == WorkerStatus.Disconnected; });
                await factory.Manager.StopAllAsync();

                Assert.Same(api, errors[0].Item1);
                Assert.True(errors[0].Item2.NotifyUser);
                ConnectLogger.LogEntry failure;
                lock (entries)
                    failure = entries.First(e => e.Exception?.InnerException is ScoreboardLiveApiException);
                Assert.Equal(ConnectLogger.LogLevels.Error, failure.Level);
                var detail = LogDetailFormatter.Format(failure.Exception);
                // The detail begins with the method, the endpoint and the HTTP status, then lists
                // the posted fields and the server's errors indented.
                Assert.StartsWith("POST unit → 401 Unauthorized", detail);
                Assert.Contains("devicecode = unknown", detail);
                Assert.Contains("   - Unknown device", detail);
            }
            finally
            {
                ConnectLogger.Singleton.Message -= collect;
            }
        }

        [Fact]
        public async Task CourtSync_PutsTpsMatchOnThePairedCourtAndClearsIt()
        {
            var (factory, courtId) = await StartSyncOnCourtOne();

            var match = (await m_standIns.CourtMatch(courtId))!.Value;
            // Team fields hold the club here and the flag holds the country, as
            // TournamentConverterTests shows for the default options.
            Assert.Equal("Anders Holm", match.GetProperty("team1Player1Name").GetString());
            Assert.Equal("Riverside BC", match.GetProperty("team1Player1Team").GetString());
            Assert.Equal("ENG", match.GetProperty("team2Flag").GetString());
            Assert.Equal("Men's Singles", match.GetProperty("category").GetString());

            // Freeing TP court 1 in the file should make sync take the match off live court 11.
            m_standIns.EditTournament(t => t.Courts[0].TpMatchID = 0);
            await StandIns.Until(async () => await m_standIns.CourtMatch(courtId) == null);
            await factory.Manager.StopAllAsync();
        }

        [Fact]
        public async Task MatchUpdate_WritesTheFinishedMatchIntoTpAndClearsTheCourtAfterTheDelay()
        {
            var (factory, courtId) = await StartSyncOnCourtOne();
            // The update handler has to be enabled before a score posted to the server is written
            // back into TP.
            factory.MatchUpdateHandler.Enable();
            factory.CourtMatchAssignmentHandler.Delay = 5000;
            var matchId = (await m_standIns.CourtMatch(courtId))!.Value.GetProperty("matchID").GetInt32();

            using var client = new HttpClient();
            // Posts a finished match the way a scoreboard would: team 2 wins in three sets,
            // retired, with 7 shuttles and 40 min 10 s between the first and last point.
            var answer = await client.PostAsync(m_standIns.Url + "/api/match/score", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["matchid"] = matchId.ToString(), ["status"] = "team2won", ["sets"] = "21-15,18-21,11-4", ["special"] = "Retired",
                ["ballcount"] = "7", ["firstpoint"] = "2026-12-12 10:00:00", ["lastpoint"] = "2026-12-12 10:40:10",
            }));
            answer.EnsureSuccessStatusCode();

            await StandIns.Until(() => m_standIns.ReadTournament().Matches[0].Winner == TP.Data.PlayerMatchData.Winners.EntryTwo);
            var written = DateTime.UtcNow;
            var tpMatch = m_standIns.ReadTournament().Matches[0];
            // Sets are padded to five pairs with [0, 0].
            Assert.Equal([[21, 15], [18, 21], [11, 4], [0, 0], [0, 0]], tpMatch.Sets);
            // The 40 min 10 s between the points is written as 41, so a part minute counts as a
            // whole one.
            Assert.Equal((TP.Data.PlayerMatchData.ScoreStatusValue.Retired, 7, 41), (tpMatch.ScoreStatus, tpMatch.Shuttles, tpMatch.Duration));
            Assert.Equal(0, m_standIns.ReadTournament().Courts[0].TpMatchID);

            await StandIns.Until(async () => await m_standIns.CourtMatch(courtId) == null);
            // The time is taken only once this test sees the write; the 4.5 s bound, not 5, leaves
            // slack for when the handler's 5000 ms delay began.
            Assert.True(DateTime.UtcNow - written > TimeSpan.FromSeconds(4.5), "The court was cleared before the delay");
            await factory.Manager.StopAllAsync();
        }

        [Fact]
        public async Task WorkerErrors_ReachTheErrorSubscribers()
        {
            // Tournament ID 0 means no live tournament is chosen.
            var factory = await m_standIns.StartFactory(await m_standIns.RegisterDevice(), tournamentId: 0);
            var errors = new List<(Worker, Exceptions.WorkerException)>();
            factory.Manager.SubscribeToErrors((worker, error) => { lock (errors) errors.Add((worker, error)); });
            Type[] needed = [typeof(ScoreboardApiCommunicator), typeof(TournamentPlannerNetworkCommunicator)];
            // Only the two communicators must be up before sync is switched on.
            await StandIns.Until(() => factory.Manager.GetGroupStatus(needed) == WorkerStatus.Connected);

            // No live tournament is chosen, so the start state of sync cannot be uploaded.
            factory.CourtSyncHandler.EnableSync = true;
            await StandIns.Until(() => { lock (errors) return errors.Count > 0; });
            Assert.Same(factory.CourtSyncHandler, errors[0].Item1);
            await factory.Manager.StopAllAsync();
        }

        /// <summary>Sync enabled and live court 11 paired with TP court 1, until the match is on it.</summary>
        private async Task<(WorkerFactory, int)> StartSyncOnCourtOne()
        {
            var factory = await m_standIns.StartFactory(await m_standIns.RegisterDevice());
            var api = factory.Manager.GetWorkerInstance<ScoreboardApiCommunicator>()!;
            var tp = factory.Manager.GetWorkerInstance<TournamentPlannerNetworkCommunicator>()!;
            // Both communicators must be Connected before their courts and tournament are read.
            await StandIns.Until(() => api.Status == WorkerStatus.Connected && tp.Status == WorkerStatus.Connected);

            factory.CourtSyncHandler.EnableSync = true;
            // First throws if the live server has no court 11.
            var sbCourt = (await api.GetCurrentCourts()).First(c => c.CourtID == 11);
            var tpCourt = (await tp.GetCurrentTournament(false))!.FindCourtByID(1);
            // Pairs live court 11 with TP court 1 directly through the correlator.
            factory.Manager.GetWorkerInstance<CourtCorrelator>()!.SetCorrelation(sbCourt, tpCourt);
            // The tag carries live tournament 101, event 1, draw 1 and TP match 1, in the layout
            // CreateMatchTag produces.
            await StandIns.Until(async () => await m_standIns.CourtMatch(11) is { } match && match.GetProperty("tag").GetString() == "TP:101:1:1:1");
            return (factory, 11);
        }
    }
}
