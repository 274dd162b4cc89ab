using System.Net;
using System.Net.Sockets;
using System.Text;
using ScoreboardConnectApp.Helpers;
using ScoreboardConnectLib.Workers;
using ScoreboardLiveApi;
using TP;
using Xunit;
using static ScoreboardConnectLib.Worker;

namespace ScoreboardConnectLib.Tests
{
    public class WorkerManagerTests
    {
        /// <summary>
        /// Generic only so that Probe&lt;int&gt; and Probe&lt;string&gt; are distinct worker types
        /// for the manager's type-based lookups; Set changes Status through the base class.
        /// </summary>
        private class Probe<T> : Worker
        {
            public Probe(WorkerManager manager) : base(WorkerStatus.Disconnected, manager)
            {
                manager.RegisterWorker(this);
            }

            public void Set(WorkerStatus status) => Status = status;
        }

        [Fact]
        public void GroupStatus_FollowsEachChange_UntilUnsubscribed()
        {
            var manager = new WorkerManager();
            var first = new Probe<int>(manager);
            var second = new Probe<string>(manager);
            var seen = new List<WorkerStatus>();
            // The callback gets the group status once on subscribing, which is the leading
            // Disconnected in the list below.
            var subscription = manager.Subscribe([typeof(Probe<int>), typeof(Probe<string>)], seen.Add);

            first.Set(WorkerStatus.Pending);
            second.Set(WorkerStatus.Connected);
            first.Set(WorkerStatus.Connected);
            first.Set(WorkerStatus.Connected);
            // Trace: first Pending gives Pending, and second Connected with first still Pending
            // leaves Pending, so nothing is reported. First Connected then gives Connected, and
            // setting it to Connected again reports nothing. So only a change of the group status
            // is reported.
            Assert.Equal([WorkerStatus.Disconnected, WorkerStatus.Pending, WorkerStatus.Connected], seen);
            // AutoPoller is not registered with this manager, so a group that includes it is
            // Disconnected even though Probe<int> is Connected.
            Assert.Equal(WorkerStatus.Disconnected, manager.GetGroupStatus([typeof(Probe<int>), typeof(AutoPoller)]));

            subscription.Unsubscribe();
            first.Set(WorkerStatus.Pending);
            Assert.Equal(3, seen.Count);
        }

        [Fact]
        public async Task StopAll_CancelsTheStartToken_SoMatchUpdateHandlerStops()
        {
            var manager = new WorkerManager();
            new MatchUpdateHandler(manager);
            await manager.StartAllAsync();

            var stop = manager.StopAllAsync();
            // If stopping hangs, the 5 s delay wins and Assert.Same fails instead of the test
            // blocking.
            Assert.Same(stop, await Task.WhenAny(stop, Task.Delay(5000)));
        }
    }

    public class MatchUpdateQueueTests
    {
        /// <summary>
        /// Overrides the delivery check and the delivery itself, so the queue runs without TP; each
        /// delivery attempt is recorded in Tried.
        /// </summary>
        private class Handler : MatchUpdateHandler
        {
            /// <summary>
            /// The manager is never started; the tests drive the queue by calling ProcessQueueAsync
            /// themselves.
            /// </summary>
            public Handler() : base(new WorkerManager())
            {
            }

            public bool CanDeliver { get; set; } = true;
            public Func<MatchExtended, Task> Deliver { get; set; } = _ => Task.CompletedTask;
            public List<MatchExtended> Tried { get; } = new();

            internal override bool CanAttemptDelivery => CanDeliver;

            internal override Task PerformMatchUpdate(int tpMatchID, MatchExtended sbMatch)
            {
                Tried.Add(sbMatch);
                return Deliver(sbMatch);
            }
        }

        [Fact]
        public async Task FailedUpdate_StaysQueued_UntilMaxAttempts()
        {
            var handler = new Handler { Deliver = _ => throw new IOException("TP closed") };
            handler.EnqueueUpdate(7, new MatchExtended());

            handler.CanDeliver = false;
            await handler.ProcessQueueAsync();
            // With delivery not possible, a pass makes no attempt, and that pass does not count
            // toward MaxAttempts, as the final count shows.
            Assert.Empty(handler.Tried);

            handler.CanDeliver = true;
            for (int attempt = 1; attempt < MatchUpdateHandler.MaxAttempts; ++attempt)
                await handler.ProcessQueueAsync();
            // After MaxAttempts - 1 failed passes the update is still queued.
            Assert.Equal(1, handler.PendingCount);

            await handler.ProcessQueueAsync();
            Assert.Equal(0, handler.PendingCount);
            // The pass that makes the MaxAttempts-th failure drops the update, so Tried holds
            // exactly MaxAttempts entries.
            Assert.Equal(MatchUpdateHandler.MaxAttempts, handler.Tried.Count);
        }

        [Fact]
        public async Task NewerUpdate_ReplacesTheOneBeingTried()
        {
            var older = new MatchExtended { Status = "team1won" };
            var newer = new MatchExtended { Status = "team2won" };
            var handler = new Handler();
            handler.Deliver = match =>
            {
                // Queues a newer update for the same TP match while the older one is being
                // delivered.
                if (match == older)
                    handler.EnqueueUpdate(7, newer);
                return Task.CompletedTask;
            };
            handler.EnqueueUpdate(7, older);

            await handler.ProcessQueueAsync();
            // Finishing the older delivery does not remove the newer update queued during it; the
            // next pass sends that one once.
            Assert.Equal(1, handler.PendingCount);
            await handler.ProcessQueueAsync();
            Assert.Equal(0, handler.PendingCount);
            Assert.Equal([older, newer], handler.Tried);
        }
    }

    [Collection(nameof(StandIns))]
    public class CourtMatchAssignmentTests
    {
        private readonly StandIns m_standIns;

        public CourtMatchAssignmentTests(StandIns standIns)
        {
            m_standIns = standIns;
            m_standIns.ResetTournament();
        }

        [Fact]
        public async Task ChangedCourts_AreReportedAgainstTheBaseline_AndAFreedDelayedCourtLater()
        {
            var manager = new WorkerManager();
            var tp = new TournamentPlannerNetworkCommunicator(manager);
            // A 300 ms delay keeps the timing tests below short.
            var handler = new CourtMatchAssignmentHandler(manager) { Delay = 300 };
            var reports = new List<(int Court, int? Match)>();
            handler.CourtsUpdated += (_, assignments) => { lock (reports) reports.AddRange(assignments.Select(a => (a.Court.ID, a.Match?.ID))); };
            await manager.StartAllAsync();

            async Task<List<(int, int?)>> Poll(Action<TP.Tournament> edit)
            {
                m_standIns.EditTournament(edit);
                await tp.GetCurrentTournament(false);
                lock (reports)
                    return reports.ToList();
            }

            // The first tournament seen is the baseline, so nothing is reported for it.
            Assert.Empty(await Poll(_ => { }));
            Assert.Equal([(2, 2)], await Poll(t => t.Courts[1].TpMatchID = 2));

            handler.AddMatchDelay(1);
            // Freeing court 1, whose match 1 is delayed, reports nothing at once: the list still
            // holds only (2, 2).
            Assert.Single(await Poll(t => t.Courts[0].TpMatchID = 0));
            await StandIns.Until(() => { lock (reports) return reports.Count == 2; });
            // After the 300 ms delay the freed court is reported with no match.
            Assert.Equal((1, null), reports[1]);

            handler.AddMatchDelay(2);
            await Poll(t => t.Courts[1].TpMatchID = 0);
            // Court 2 gets match 3 while its delayed freeing is pending, and the new match is
            // reported at once.
            Assert.Equal([(2, 2), (1, null), (2, 3)], await Poll(t => t.Courts[1].TpMatchID = 3));
            await Task.Delay(600);
            // Twice the delay later no report of court 2 without a match has arrived, so the
            // pending freeing was dropped when the court got a new match.
            Assert.Equal(3, reports.Count);

            // With a different tournament name, assigning court 3 adds no report, so the changed
            // tournament is taken as a new baseline and not diffed.
            Assert.Equal(3, (await Poll(t => { t.TournamentSettings!.TournamentName = "Another"; t.Courts[2].TpMatchID = 1; })).Count);
            await manager.StopAllAsync();
        }
    }

    public class TournamentConverterTests
    {
        /// <summary>
        /// Entry 1 has two players with different clubs and countries; entry 2 has a single player.
        /// </summary>
        private static readonly TP.Match Doubles = new()
        {
            ID = 9,
            Entries = (new Entry { Player1 = new() { Name = "A", Club = "Riverside", Country = "SWE" }, Player2 = new() { Name = "B", Club = "Lakeside", Country = "NOR" } },
                       new Entry { Player1 = new() { Name = "C", Club = "Hillside", Country = "ENG" } }),
        };

        [Fact]
        public void Tag_GivesItsMatchIdBack_AndAForeignTagThrows()
        {
            var tag = TournamentConverter.CreateMatchTag(new ScoreboardLiveApi.Tournament { TournamentID = 101 }, Doubles, new Event { ID = 2 }, new Draw { ID = 3 });
            Assert.Equal(9, TournamentConverter.ExtractMatchIDFromTag(tag));
            Assert.NotEqual(tag, TournamentConverter.CreateMatchTag(new ScoreboardLiveApi.Tournament { TournamentID = 101 }, Doubles, new Event { ID = 2 }, new Draw { ID = 4 }));
            Assert.Throws<FormatException>(() => TournamentConverter.ExtractMatchIDFromTag("manual-1"));
            // A numeric match ID at the end is not enough: a non-numeric draw field also makes the
            // tag fail to parse.
            Assert.Throws<FormatException>(() => TournamentConverter.ExtractMatchIDFromTag("TP:101:2:x:9"));
        }

        [Fact]
        public void Entries_GiveClubOrCountry_AndFlagsOnlyWhenShown()
        {
            var byClub = new TournamentConverter(new TournamentConverter.ConvertOptions());
            Assert.Equal(("A", "Riverside", "B", "Lakeside"), byClub.ConvertEntry(Doubles.Entries.Item1));
            // A missing second player gives empty name and team strings.
            Assert.Equal(("C", "Hillside", "", ""), byClub.ConvertEntry(Doubles.Entries.Item2));
            // With ShowCountryFlag off, the flag string is empty.
            Assert.Equal("", byClub.MakeFlagString(Doubles.Entries.Item1));

            var byCountry = new TournamentConverter(new TournamentConverter.ConvertOptions { UseCountryInsteadOfClub = true, ShowCountryFlag = true });
            Assert.Equal(("A", "SWE", "B", "NOR"), byCountry.ConvertEntry(Doubles.Entries.Item1));
            var match = byCountry.ConvertMatch(Doubles, "Mixed Doubles");
            // Team1Flag comes from the first player's country, SWE, not NOR; the category is the
            // string passed in.
            Assert.Equal(("SWE", "ENG", "ENG", "Mixed Doubles"), (match.Team1Flag, match.Team2Flag, match.Team2Player1Team, match.Category));
        }
    }

    public class UpdateCheckerTests
    {
        /// <summary>
        /// The current version is 3.1. Equal latest means up to date, a higher latest means an
        /// update should be made, and a minimum above 3.1 means an update is required. A body that
        /// is not JSON fails the check.
        /// </summary>
        [Theory]
        [InlineData("{\"latest_version\":\"3.1\",\"min_supported_version\":\"3.0\"}", UpdateStatus.UpToDate)]
        [InlineData("{\"latest_version\":\"3.2\",\"min_supported_version\":\"3.0\"}", UpdateStatus.ShouldUpdate)]
        [InlineData("{\"latest_version\":\"3.3\",\"min_supported_version\":\"3.2\"}", UpdateStatus.MustUpdate)]
        [InlineData("<html>Not found</html>", UpdateStatus.CheckFailed)]
        public async Task Check_ComparesWithTheServedVersions(string body, UpdateStatus expected)
        {
            var port = FreePort();
            using var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            // Answers the first request with the body, whatever path it asks for, and then closes.
            var serve = Task.Run(async () =>
            {
                var context = await listener.GetContextAsync();
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
                context.Response.Close();
            });

            // The current version comes as the app's start gets it: this build's 3.1.2 gives 3.1.
            Assert.True(AppVersion.TryGetNumeric(out var current));
            Assert.Equal(expected, await new UpdateChecker(current, $"http://127.0.0.1:{port}/version.json").CheckAsync());
            // Awaiting the server task surfaces any exception raised while serving.
            await serve;
        }

        private static int FreePort()
        {
            // Port 0 makes the system pick a free port; the listener is stopped so HttpListener
            // can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }
}
