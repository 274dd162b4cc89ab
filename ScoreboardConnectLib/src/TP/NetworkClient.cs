/*
 * Talks to Tournament Planner by opening a new TCP connection for each call, writing one JSON
 * object with an action field and reading one JSON line back. GetTournament and SendUpdate both go
 * through Request, which turns a closed connection, an empty answer or an error field into an
 * IOException.
 */
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TP
{
    /// <summary>
    /// Tournament Planner's network link: TCP to TP on this PC, one request per connection, one
    /// JSON line each way.
    /// </summary>
    public class NetworkClient
    {
        public const int Port = 13031;
        private const string Host = "127.0.0.1";

        /// <summary>Includes fields, so a match's Entries pair keeps both entries.</summary>
        public static readonly JsonSerializerOptions JsonOptions = new() { IncludeFields = true };

        public async Task<Tournament> GetTournament(CancellationToken cancellationToken)
        {
            var answer = await Request(new JsonObject { ["action"] = "tournament" }, cancellationToken);
            return answer.Deserialize<Tournament>(JsonOptions) ?? throw new IOException("TP sent no tournament");
        }

        public async Task SendUpdate(Match match, CancellationToken cancellationToken)
        {
            var answer = await Request(new JsonObject { ["action"] = "update", ["match"] = JsonSerializer.SerializeToNode(match, JsonOptions) }, cancellationToken);
            // Any result other than "ok", including a missing one, counts as failure.
            if (answer["result"]?.GetValue<string>() != "ok")
                throw new IOException("TP did not confirm the update");
        }

        private static async Task<JsonObject> Request(JsonObject request, CancellationToken cancellationToken)
        {
            using var client = new TcpClient();
            await client.ConnectAsync(Host, Port, cancellationToken);
            await using var stream = client.GetStream();
            // One line goes out and one comes back: the request ends in a newline, and only the
            // first line of the answer is read.
            await stream.WriteAsync(Encoding.UTF8.GetBytes(request.ToJsonString() + "\n"), cancellationToken);
            using var reader = new StreamReader(stream, Encoding.UTF8);
            var line = await reader.ReadLineAsync(cancellationToken) ?? throw new IOException("TP closed the connection");
            var answer = JsonNode.Parse(line)?.AsObject() ?? throw new IOException("TP sent no answer");
            // An error field wins over the rest of the answer, and its value must be a string or
            // GetValue throws.
            if (answer["error"] is { } error)
                throw new IOException("TP: " + error.GetValue<string>());
            return answer;
        }
    }
}
