using ScoreboardConnectLib.Helpers;

namespace ScoreboardConnectLib.Workers
{
    /// <summary>
    /// Asks TP for the tournament at start and then every few seconds, so court changes made in TP
    /// reach the other workers. Connected while running.
    /// </summary>
    public class AutoPoller : Worker
    {
        private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(3);

        public class PollingTimes
        {
            /// <summary>Local time.</summary>
            public DateTime LastPollTime { get; init; }
        }

        public AutoPoller(WorkerManager manager) : base(WorkerStatus.Disconnected, manager)
        {
            manager.RegisterWorker(this);
        }

        public event EventHandler<PollingTimes>? PollingComplete;

        public override Task StartAsync(CancellationToken cancellationToken)
        {
            base.StartAsync(cancellationToken);
            Status = WorkerStatus.Connected;
            _ = Task.Run(() => Poll(cancellationToken));
            return Task.CompletedTask;
        }

        private async Task Poll(CancellationToken cancellationToken)
        {
            bool failing = false;
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    try
                    {
                        var communicator = Manager.GetWorkerInstance<TournamentPlannerNetworkCommunicator>();
                        if (communicator != null)
                            await communicator.GetCurrentTournament(false, cancellationToken);
                        failing = false;
                    }
                    catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
                    {
                        // Only the first failure of a run of them is a warning, so a closed TP
                        // does not flood the log.
                        if (failing)
                            ConnectLogger.Singleton.Log(ConnectLogger.LogLevels.Verbose, $"Poll of TP failed: {ex.Message}", ex);
                        else
                            ConnectLogger.Singleton.Warning($"Could not reach TP: {ex.Message}");
                        failing = true;
                    }

                    PollingComplete?.Invoke(this, new PollingTimes { LastPollTime = DateTime.Now });
                    await Task.Delay(PollInterval, cancellationToken);
                }
            }
            catch (OperationCanceledException)
            {
            }

            Status = WorkerStatus.Disconnected;
        }
    }
}
