// Stand-in for Tournament Planner's network link: serves TP's tournament from a JSON file on
// 127.0.0.1, reading the file on each request, so an edit of a court's TpMatchID assigns or frees
// it. An update writes the match into the file and, with a winner, frees the court that held it,
// as TP does when a result is entered.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using TP;

namespace TournamentPlanner
{
    public static class Program
    {
        private static readonly JsonSerializerOptions FileOptions = new(NetworkClient.JsonOptions) { WriteIndented = true };
        private static readonly SemaphoreSlim FileLock = new(1, 1);

        public static async Task Main(string[] args)
        {
            var path = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "tournament.json");
            Console.WriteLine($"Serving {Path.GetFullPath(path)} on 127.0.0.1:{NetworkClient.Port}");
            await Serve(path, CancellationToken.None);
        }

        public static async Task Serve(string path, CancellationToken cancellationToken)
        {
            var listener = new TcpListener(IPAddress.Loopback, NetworkClient.Port);
            listener.Start();
            try
            {
                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync(cancellationToken);
                    _ = Answer(client, path);
                }
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                listener.Stop();
            }
        }

        private static async Task Answer(TcpClient client, string path)
        {
            using (client)
            {
                await using var stream = client.GetStream();
                using var reader = new StreamReader(stream, Encoding.UTF8);
                string answer;
                await FileLock.WaitAsync();
                try
                {
                    var request = JsonNode.Parse(await reader.ReadLineAsync() ?? "{}")!;
                    answer = request["action"]?.GetValue<string>() switch
                    {
                        "tournament" => JsonSerializer.Serialize(Read(path), NetworkClient.JsonOptions),
                        "update" => Update(path, request["match"].Deserialize<Match>(NetworkClient.JsonOptions)!),
                        var action => Error($"Unknown action {action}"),
                    };
                }
                catch (Exception ex)
                {
                    answer = Error(ex.Message);
                }
                finally
                {
                    FileLock.Release();
                }
                await stream.WriteAsync(Encoding.UTF8.GetBytes(answer + "\n"));
            }
        }

        private static string Error(string message) => new JsonObject { ["error"] = message }.ToJsonString();

        private static Tournament Read(string path) => JsonSerializer.Deserialize<Tournament>(File.ReadAllText(path), FileOptions)!;

        private static string Update(string path, Match match)
        {
            var tournament = Read(path);
            var index = tournament.Matches.FindIndex(m => m.ID == match.ID);
            if (index < 0)
                return Error($"Match {match.ID} not found");

            tournament.Matches[index] = match;
            if (match.Winner != Match.Winners.None)
            {
                foreach (var court in tournament.Courts.Where(c => c.TpMatchID == match.ID))
                    court.TpMatchID = 0;
            }
            File.WriteAllText(path, JsonSerializer.Serialize(tournament, FileOptions));
            return new JsonObject { ["result"] = "ok" }.ToJsonString();
        }
    }
}
