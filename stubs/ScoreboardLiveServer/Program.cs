// Stand-in for the live scoring server behind the ScoreboardLiveApi client library. State lives in
// memory, seeded from data.json: units with their activation code, courts and tournaments. It
// answers the routes the client calls (POST /api/<route> with form fields, JSON back), broadcasts
// every match change on /ws, and has two extras for whoever plays the scoreboards: GET /api/state
// and POST /api/match/score.
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using ScoreboardLiveApi;

namespace ScoreboardLiveServer
{
    public class UnitData : Unit
    {
        public string ActivationCode { get; set; } = string.Empty;
        public List<Court> Courts { get; set; } = new();
        public List<Tournament> Tournaments { get; set; } = new();
    }

    public class SeedData
    {
        public List<UnitData> Units { get; set; } = new();
    }

    public static class Program
    {
        private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

        public static void Main(string[] args) => Create(args).Run();

        public static WebApplication Create(string[] args)
        {
            var app = WebApplication.Create(args);
            var seed = JsonSerializer.Deserialize<SeedData>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")), Json)!;
            var state = new State(seed);

            app.UseWebSockets();
            app.Map("/ws", state.AcceptSocket);
            app.MapGet("/api/state", () => Results.Json(state.Snapshot(), Json));
            app.MapPost("/api/{*route}", async (HttpContext context, string route) =>
            {
                var form = await context.Request.ReadFormAsync();
                var (result, changed) = state.Handle(route, form);
                if (changed != null)
                    await state.Broadcast(changed);
                return result;
            });
            return app;
        }

        private class State
        {
            private readonly object m_lock = new();
            private readonly SeedData m_seed;
            private readonly Dictionary<string, UnitData> m_devices = new();
            private readonly Dictionary<int, (int UnitID, MatchExtended Match)> m_matches = new();
            private readonly Dictionary<int, int> m_courtMatches = new();
            private readonly List<WebSocket> m_sockets = new();
            private readonly SemaphoreSlim m_sendLock = new(1, 1);
            private int m_nextMatchID = 1;

            public State(SeedData seed)
            {
                m_seed = seed;
            }

            public object Snapshot()
            {
                lock (m_lock)
                {
                    return m_seed.Units.SelectMany(u => u.Courts).Select(c => new
                    {
                        Court = c,
                        Match = m_courtMatches.TryGetValue(c.CourtID, out var id) ? m_matches[id].Match : null,
                    }).ToList();
                }
            }

            public (IResult Result, MatchExtended? Changed) Handle(string route, IFormCollection form)
            {
                string Field(string key) => form[key].ToString();
                int Number(string key) => int.TryParse(Field(key), out var value) ? value : 0;
                IResult Error(int status, string message) => Results.Json(new { errors = new[] { message } }, Json, statusCode: status);

                lock (m_lock)
                {
                    if (route == "device/register")
                    {
                        var registering = m_seed.Units.FirstOrDefault(u => u.ActivationCode == Field("activationcode"));
                        if (registering == null)
                            return (Error(404, "Unknown activation code"), null);
                        var device = new Device { UnitID = registering.UnitID, DeviceCode = Guid.NewGuid().ToString("N") };
                        m_devices[device.DeviceCode] = registering;
                        return (Results.Json(device, Json), null);
                    }

                    if (route == "match/score")
                        return Score(form, Number("matchid"), Error);

                    if (!m_devices.TryGetValue(Field("devicecode"), out var unit))
                        return (Error(401, "Unknown device"), null);

                    var unitMatches = m_matches.Values.Where(m => m.UnitID == unit.UnitID).Select(m => m.Match);
                    var court = unit.Courts.FirstOrDefault(c => c.CourtID == Number("courtid"));
                    var match = unitMatches.FirstOrDefault(m => m.MatchID == Number("matchid"));
                    switch (route)
                    {
                        case "unit":
                            return (Results.Json(new Unit { UnitID = unit.UnitID, Name = unit.Name }, Json), null);
                        case "tournaments":
                            return (Results.Json(unit.Tournaments, Json), null);
                        case "courts":
                            return (Results.Json(unit.Courts, Json), null);
                        case "match/find":
                            return (Results.Json(unitMatches.Where(m => m.Tag == Field("tag")).ToList(), Json), null);
                        case "match/create":
                            if (!unit.Tournaments.Any(t => t.TournamentID == Number("tournamentid")))
                                return (Error(404, "Unknown tournament"), null);
                            var created = FormMatch(form, null);
                            created.MatchID = m_nextMatchID++;
                            m_matches[created.MatchID] = (unit.UnitID, created);
                            return (Results.Json(created, Json), created);
                        case "match/update":
                            if (match == null)
                                return (Error(404, "Unknown match"), null);
                            var updated = FormMatch(form, match);
                            m_matches[updated.MatchID] = (unit.UnitID, updated);
                            return (Results.Json(updated, Json), updated);
                        case "court/assign":
                            if (court == null || match == null)
                                return (Error(404, court == null ? "Unknown court" : "Unknown match"), null);
                            m_courtMatches[court.CourtID] = match.MatchID;
                            return (Results.Json(new { }, Json), null);
                        case "court/clear":
                            if (court == null)
                                return (Error(404, "Unknown court"), null);
                            m_courtMatches.Remove(court.CourtID);
                            return (Results.Json(new { }, Json), null);
                        default:
                            return (Error(404, "Unknown route " + route), null);
                    }
                }
            }

            /// <summary>
            /// A scoreboard finishing a match: status (e.g. team1won), sets as "21-15,19-21,21-17",
            /// special (Retired, WalkOver, Disqualified or empty), ballcount, firstpoint, lastpoint.
            /// </summary>
            private (IResult, MatchExtended?) Score(IFormCollection form, int matchID, Func<int, string, IResult> error)
            {
                if (!m_matches.TryGetValue(matchID, out var entry))
                    return (error(404, "Unknown match"), null);

                var match = entry.Match;
                match.Status = form["status"].ToString();
                var sets = form["sets"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                for (int set = 1; set <= 5; ++set)
                {
                    var points = set <= sets.Length ? sets[set - 1].Split('-') : ["0", "0"];
                    match.Sets[set][1] = int.Parse(points[0]);
                    match.Sets[set][2] = int.Parse(points[1]);
                }
                match.Special = Enum.TryParse<Special>(form["special"].ToString(), true, out var special) ? special : null;
                match.BallCount = int.TryParse(form["ballcount"].ToString(), out var balls) ? balls : 0;
                match.JsonFirstPoint = form["firstpoint"].ToString();
                match.JsonLastPoint = form["lastpoint"].ToString();
                return (Results.Json(match, Json), match);
            }

            /// <summary>
            /// The posted fields laid over the stored match (or an empty one), matched to its
            /// properties by name in any case.
            /// </summary>
            private static MatchExtended FormMatch(IFormCollection form, MatchExtended? stored)
            {
                var node = stored == null ? new JsonObject() : JsonSerializer.SerializeToNode(stored, Json)!.AsObject();
                foreach (var (key, value) in form)
                {
                    var name = node.Select(p => p.Key).FirstOrDefault(k => k.Equals(key, StringComparison.OrdinalIgnoreCase)) ?? key;
                    node[name] = value.ToString();
                }
                return node.Deserialize<MatchExtended>(Json)!;
            }

            public async Task AcceptSocket(HttpContext context)
            {
                if (!context.WebSockets.IsWebSocketRequest)
                {
                    context.Response.StatusCode = 400;
                    return;
                }

                using var socket = await context.WebSockets.AcceptWebSocketAsync();
                lock (m_lock)
                    m_sockets.Add(socket);
                try
                {
                    var buffer = new byte[256];
                    while (socket.State == WebSocketState.Open && (await socket.ReceiveAsync(buffer, context.RequestAborted)).MessageType != WebSocketMessageType.Close)
                    {
                    }
                }
                catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
                {
                }
                finally
                {
                    lock (m_lock)
                        m_sockets.Remove(socket);
                }
            }

            public async Task Broadcast(MatchExtended match)
            {
                var message = JsonSerializer.SerializeToUtf8Bytes(match, Json);
                List<WebSocket> sockets;
                lock (m_lock)
                    sockets = m_sockets.ToList();

                await m_sendLock.WaitAsync();
                try
                {
                    foreach (var socket in sockets)
                    {
                        try
                        {
                            await socket.SendAsync(message, WebSocketMessageType.Text, true, CancellationToken.None);
                        }
                        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException)
                        {
                        }
                    }
                }
                finally
                {
                    m_sendLock.Release();
                }
            }
        }
    }
}
