/*
 * Keeps the link to the live scoring server in step with the configuration. Start and each change
 * of device, URL or tournament id launch Load. Load builds a new ApiHelper, fetches unit,
 * tournaments and courts, and publishes them as ApiSetup and through CourtsChanged. A version
 * counter lets only the latest load write its result, so a slower, older load drops what it
 * fetched. The court and match operations go through RequireSetup and throw a WorkerException
 * while no setup exists.
 */
using ScoreboardConnectLib.Exceptions;
using ScoreboardConnectLib.Helpers;
using ScoreboardLiveApi;

namespace ScoreboardConnectLib.Workers
{
    /// <summary>
    /// The link to the live scoring server. Follows the configuration's device, URL and
    /// tournament: Pending while it loads unit, tournament and courts, then Connected with
    /// ApiSetup, or Disconnected.
    /// </summary>
    public class ScoreboardApiCommunicator : Worker
    {
        /// <summary>
        /// Replaced as a whole on each load, and empty while disconnected.
        /// </summary>
        private IEnumerable<Court> m_courts = [];
        /// <summary>
        /// For example, a device change starts load 1 and a URL change starts load 2; if load 1
        /// finishes last, it sees 1 != 2 and returns without writing.
        /// </summary>
        private int m_setupVersion;

        public class Setup
        {
            public required Device Device { get; init; }
            public required Unit Unit { get; init; }
            /// <summary>Null when no tournament is chosen.</summary>
            public Tournament? Tournament { get; init; }
            public required ApiHelper Api { get; init; }
        }

        public ScoreboardApiCommunicator(WorkerManager manager) : base(WorkerStatus.Disconnected, manager)
        {
            manager.RegisterWorker(this);
        }

        public Setup? ApiSetup { get; private set; }

        public event EventHandler<IEnumerable<Court>>? CourtsChanged;

        public override Task StartAsync(CancellationToken cancellationToken)
        {
            base.StartAsync(cancellationToken);
            var configuration = Manager.GetWorkerInstance<ConfigurationHandler>();
            if (configuration != null)
            {
                // Only these three settings trigger a reload; the flag and country settings do
                // not.
                configuration.Device.Changed += OnConfigurationChanged;
                configuration.URL.Changed += OnConfigurationChanged;
                configuration.TournamentID.Changed += OnConfigurationChanged;
            }
            // Loads once right away, so settings given before start take effect.
            OnConfigurationChanged(this, EventArgs.Empty);
            return Task.CompletedTask;
        }

        public override Task StopAsync()
        {
            var configuration = Manager.GetWorkerInstance<ConfigurationHandler>();
            if (configuration != null)
            {
                configuration.Device.Changed -= OnConfigurationChanged;
                configuration.URL.Changed -= OnConfigurationChanged;
                configuration.TournamentID.Changed -= OnConfigurationChanged;
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Hands back the cached list without asking the server.
        /// </summary>
        public Task<IEnumerable<Court>> GetCurrentCourts() => Task.FromResult(m_courts);

        public Task ClearCourt(Court court)
        {
            var setup = RequireSetup();
            return setup.Api.ClearCourt(setup.Device, court);
        }

        public Task AssignMatchToCourt(Match match, Court court)
        {
            var setup = RequireSetup();
            return setup.Api.AssignMatchToCourt(setup.Device, match, court);
        }

        /// <summary>Null when no match has the tag; an error when more than one has.</summary>
        public async Task<Match?> GetMatch(string tag)
        {
            var setup = RequireSetup();
            var matches = await setup.Api.FindMatchByTag(setup.Device, tag);
            if (matches.Count > 1)
                throw new WorkerException($"{matches.Count} matches have the tag {tag}");
            return matches.FirstOrDefault();
        }

        /// <summary>Creates the match in the chosen tournament.</summary>
        public async Task<Match?> CreateOnTheFlyMatch(Match match)
        {
            var setup = RequireSetup();
            // Tournament is null when no fetched tournament had the configured id.
            var tournament = setup.Tournament ?? throw new WorkerException("No live scoring tournament chosen");
            return await setup.Api.CreateOnTheFlyMatch(setup.Device, tournament, match);
        }

        public async Task<Match?> UpdateMatch(Match match)
        {
            var setup = RequireSetup();
            return await setup.Api.UpdateMatch(setup.Device, match);
        }

        private Setup RequireSetup() => ApiSetup ?? throw new WorkerException("Live scoring server not connected");

        private void OnConfigurationChanged(object? sender, EventArgs e)
        {
            // Not awaited, so the setting's setter returns before the load finishes.
            _ = EventTaskRunner.SafeRun(Load, nameof(ScoreboardApiCommunicator));
        }

        /// <summary>
        /// Only the newest load sets the result, so quick changes of several settings end in the
        /// setup of the last one.
        /// </summary>
        private async Task Load()
        {
            // Taken before any await, so load numbers follow the order in which loads start.
            var version = Interlocked.Increment(ref m_setupVersion);
            var configuration = Manager.GetWorkerInstance<ConfigurationHandler>();
            var device = configuration?.Device.Value;
            var url = configuration?.URL.Value;
            // Without a device or a URL there is nothing to connect to, so the setup is cleared at
            // once with no request.
            if (device == null || string.IsNullOrEmpty(url))
            {
                ApiSetup = null;
                m_courts = [];
                Status = WorkerStatus.Disconnected;
                return;
            }

            Status = WorkerStatus.Pending;
            try
            {
                var api = new ApiHelper(url);
                // The requests run one after another; if any one fails, control goes to the catch
                // and no partial setup is kept.
                var unit = await api.GetUnit(device);
                var tournaments = await api.GetTournaments(device);
                var courts = await api.GetCourts(device);
                // Checked after every await, because a newer load may have started meanwhile.
                if (version != m_setupVersion)
                    return;

                // configuration is not null here, since device was read from it. An id that
                // matches no tournament leaves Tournament null without failing the load. For
                // example, id 7 on a unit with tournaments 3 and 5 gives a Connected setup that
                // CreateOnTheFlyMatch then rejects.
                ApiSetup = new Setup { Device = device, Unit = unit, Tournament = tournaments.FirstOrDefault(t => t.TournamentID == configuration!.TournamentID.Value), Api = api };
                m_courts = courts;
                Status = WorkerStatus.Connected;
                // CourtsChanged is raised only here; failures and a missing configuration clear
                // the courts without raising it.
                CourtsChanged?.Invoke(this, courts);
            }
            catch (Exception ex)
            {
                // The failure of an outdated load is dropped silently, so only errors for the
                // current settings are reported.
                if (version != m_setupVersion)
                    return;

                ApiSetup = null;
                m_courts = [];
                // The error is raised before Status turns Disconnected, and it carries the URL and
                // the original exception.
                OnWorkerError(new WorkerException($"Could not connect to {url}: {ex.Message}", ex) { NotifyUser = true, Caption = "Live scoring server" });
                Status = WorkerStatus.Disconnected;
            }
        }
    }
}
