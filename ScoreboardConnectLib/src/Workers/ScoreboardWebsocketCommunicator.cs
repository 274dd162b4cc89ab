/*
 * Runs one background loop from start. Each pass reads the URL and opens a socket through
 * MatchSocket.Receive under a token linked to the start token. Every match received goes to
 * OnMatch, which raises MatchComplete only for won matches. When the socket ends, fails or is
 * cancelled by a URL change, the loop marks Disconnected, waits three seconds and connects again
 * with the URL current at that point. With no URL it only waits, and only cancelling the start
 * token ends the loop.
 */
using ScoreboardConnectLib.Helpers;
using ScoreboardLiveWebSockets;

namespace ScoreboardConnectLib.Workers
{
    /// <summary>
    /// Keeps one socket to the live scoring server and raises MatchComplete for each match a
    /// scoreboard finished. Connected while the socket is open; reconnects after a drop or a URL
    /// change.
    /// </summary>
    public class ScoreboardWebsocketCommunicator : Worker
    {
        private static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(3);
        /// <summary>
        /// The token source of the connection in progress, and null between connections;
        /// OnUrlChanged cancels it to force a reconnect.
        /// </summary>
        private CancellationTokenSource? m_connection;

        public ScoreboardWebsocketCommunicator(WorkerManager manager) : base(WorkerStatus.Disconnected, manager)
        {
            manager.RegisterWorker(this);
        }

        public event EventHandler<ScoreboardLiveApi.MatchExtended>? MatchComplete;

        public override Task StartAsync(CancellationToken cancellationToken)
        {
            base.StartAsync(cancellationToken);
            var configuration = Manager.GetWorkerInstance<ConfigurationHandler>();
            if (configuration != null)
                configuration.URL.Changed += OnUrlChanged;
            // Not awaited, so StartAsync returns at once while Run continues on the thread pool.
            _ = Task.Run(() => Run(cancellationToken));
            return Task.CompletedTask;
        }

        public override Task StopAsync()
        {
            var configuration = Manager.GetWorkerInstance<ConfigurationHandler>();
            if (configuration != null)
                configuration.URL.Changed -= OnUrlChanged;
            return Task.CompletedTask;
        }

        private void OnUrlChanged(object? sender, EventArgs e)
        {
            // With no connection in progress this does nothing; the loop reads the new URL on its
            // next pass.
            m_connection?.Cancel();
        }

        private async Task Run(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var url = Manager.GetWorkerInstance<ConfigurationHandler>()?.URL.Value;
                if (!string.IsNullOrEmpty(url))
                {
                    // Linked to the start token, so both stopping the worker and a URL change end
                    // the receive.
                    using var connection = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    m_connection = connection;
                    Status = WorkerStatus.Pending;
                    try
                    {
                        // Status stays Pending until the callback passed here sets Connected.
                        await MatchSocket.Receive(MatchSocket.SocketUri(url), () => Status = WorkerStatus.Connected, OnMatch, connection.Token);
                    }
                    catch (Exception ex)
                    {
                        // Cancelling the worker is not logged; drops and URL-change cancellations
                        // are logged as Verbose.
                        if (!cancellationToken.IsCancellationRequested)
                            ConnectLogger.Singleton.Log(ConnectLogger.LogLevels.Verbose, $"Socket to {url} closed: {ex.Message}", ex);
                    }
                    m_connection = null;
                }

                Status = WorkerStatus.Disconnected;
                try
                {
                    // This wait also follows a URL change, so a new URL is tried about three
                    // seconds later. If the start token is cancelled, the wait ends and the loop
                    // condition exits.
                    await Task.Delay(ReconnectDelay, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                }
            }
        }

        private void OnMatch(ScoreboardLiveApi.MatchExtended match)
        {
            // Only these two statuses raise MatchComplete; any other status, or null, is ignored.
            if (match.Status is "team1won" or "team2won")
                MatchComplete?.Invoke(this, match);
        }
    }
}
