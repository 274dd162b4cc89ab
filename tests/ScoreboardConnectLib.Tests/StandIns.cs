/*
 * Runs a live scoring server and a tournament file server in-process, once per test collection,
 * and gives tests helpers around them. InitializeAsync starts the server and copies the bundled
 * tournament.json to a temp file. It then serves that file until DisposeAsync cancels m_stop.
 * Tests change what is served by rewriting the file, read court state over HTTP, start a
 * configured WorkerFactory, and poll with Until.
 */
using Microsoft.AspNetCore.Builder;
using ScoreboardConnectLib;
using ScoreboardConnectLib.Workers;
using ScoreboardLiveApi;
using System.Text.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ScoreboardConnectLib.Tests
{
    /// <summary>
    /// Both stand-ins, started in this process on 127.0.0.1: the live scoring server on a free
    /// port, and TP's link serving a copy of its tournament.json.
    /// </summary>
    public sealed class StandIns : IAsyncLifetime
    {
        private readonly CancellationTokenSource m_stop = new();
        private WebApplication? m_server;
        private Task? m_tp;

        public string Url { get; private set; } = string.Empty;
        public string TournamentFile { get; } = Path.GetTempFileName();

        public async Task InitializeAsync()
        {
            // Port 0 lets the OS pick a free port, which is known only after StartAsync, so Url is
            // read from Urls afterwards.
            m_server = ScoreboardLiveServer.Program.Create(["--urls", "http://127.0.0.1:0"]);
            await m_server.StartAsync();
            Url = m_server.Urls.First();
            ResetTournament();
            // The file is copied first so serving starts with the bundled data; the returned task
            // runs on m_stop.
            m_tp = TournamentPlanner.Program.Serve(TournamentFile, m_stop.Token);
        }

        public async Task DisposeAsync()
        {
            // Cancel comes before the await because the serving task is tied to m_stop.
            m_stop.Cancel();
            await m_tp!;
            await m_server!.StopAsync();
            File.Delete(TournamentFile);
        }

        /// <summary>
        /// Overwrite is required because GetTempFileName already created the file.
        /// </summary>
        public void ResetTournament() => File.Copy(Path.Combine(AppContext.BaseDirectory, "tournament.json"), TournamentFile, true);

        public TP.Tournament ReadTournament() => JsonSerializer.Deserialize<TP.Tournament>(File.ReadAllText(TournamentFile), TP.NetworkClient.JsonOptions)!;

        public void EditTournament(Action<TP.Tournament> edit)
        {
            var tournament = ReadTournament();
            edit(tournament);
            File.WriteAllText(TournamentFile, JsonSerializer.Serialize(tournament, TP.NetworkClient.JsonOptions));
        }

        /// <summary>The live match on a court, from the server stand-in's state.</summary>
        public async Task<JsonElement?> CourtMatch(int courtId)
        {
            using var client = new HttpClient();
            var state = JsonDocument.Parse(await client.GetStringAsync(Url + "/api/state")).RootElement;
            // First throws if no court has this ID; a court with no match has a JSON null match.
            var match = state.EnumerateArray().First(c => c.GetProperty("court").GetProperty("courtID").GetInt32() == courtId).GetProperty("match");
            return match.ValueKind == JsonValueKind.Null ? null : match;
        }

        public Task<Device> RegisterDevice() => new ApiHelper(Url).RegisterDevice("ABC123");

        /// <summary>
        /// A factory fed the settings as the app's start does, then started.
        /// </summary>
        public async Task<WorkerFactory> StartFactory(Device? device, int tournamentId = 101, Action<WorkerManager>? beforeStart = null)
        {
            var factory = new WorkerFactory();
            factory.ConfigurationHandler.Device.Value = device;
            factory.ConfigurationHandler.URL.Value = Url;
            factory.ConfigurationHandler.TournamentID.Value = tournamentId;
            factory.ConfigurationHandler.ShowCountryFlags.Value = true;
            factory.ConfigurationHandler.UseCountryInsteadOfClub.Value = false;
            // Runs after the settings are set but before StartAllAsync, so callers can prepare the
            // manager before workers start.
            beforeStart?.Invoke(factory.Manager);
            await factory.Manager.StartAllAsync();
            return factory;
        }

        public static async Task Until(Func<Task<bool>> condition, int seconds = 20)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            // The condition is checked before the deadline, so a true result on the last try still
            // passes; otherwise it retries every 100 ms.
            while (!await condition())
            {
                Assert.True(DateTime.UtcNow < end, "Timed out");
                await Task.Delay(100);
            }
        }

        public static Task Until(Func<bool> condition, int seconds = 20) => Until(() => Task.FromResult(condition()), seconds);
    }

    /// <summary>
    /// Test classes in this named collection share one StandIns instance.
    /// </summary>
    [CollectionDefinition(nameof(StandIns))]
    public class StandInsCollection : ICollectionFixture<StandIns>
    {
    }
}
