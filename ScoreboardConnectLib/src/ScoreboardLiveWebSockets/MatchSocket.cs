using System.Net.WebSockets;
using System.Text.Json;
using ScoreboardLiveApi;

namespace ScoreboardLiveWebSockets
{
    /// <summary>
    /// The live scoring server's socket: each message is one match as JSON.
    /// </summary>
    public static class MatchSocket
    {
        private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

        /// <summary>
        /// Connects, calls opened, then hands on each match until the server closes the socket or
        /// the token is cancelled.
        /// </summary>
        public static async Task Receive(Uri uri, Action opened, Action<MatchExtended> onMatch, CancellationToken cancellationToken)
        {
            using var socket = new ClientWebSocket();
            await socket.ConnectAsync(uri, cancellationToken);
            opened();

            var buffer = new byte[8192];
            using var message = new MemoryStream();
            while (true)
            {
                var result = await socket.ReceiveAsync(buffer, cancellationToken);
                if (result.MessageType == WebSocketMessageType.Close)
                    return;

                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage)
                    continue;

                var match = JsonSerializer.Deserialize<MatchExtended>(message.ToArray(), JsonOptions);
                message.SetLength(0);
                if (match != null)
                    onMatch(match);
            }
        }

        /// <summary>ws(s)://host[:port]/ws of the server's URL.</summary>
        public static Uri SocketUri(string url) =>
            new UriBuilder(url) { Scheme = url.StartsWith("https", StringComparison.OrdinalIgnoreCase) ? "wss" : "ws", Path = "/ws" }.Uri;
    }
}
