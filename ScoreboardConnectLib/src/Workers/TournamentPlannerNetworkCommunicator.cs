namespace ScoreboardConnectLib.Workers
{
    /// <summary>
    /// Fetches the tournament from TP and keeps the last copy. Pending from start until the first
    /// answer, then Connected or Disconnected by the last fetch.
    /// </summary>
    public class TournamentPlannerNetworkCommunicator : Worker
    {
        private TP.Tournament? m_tournament;

        public TournamentPlannerNetworkCommunicator(WorkerManager manager) : base(WorkerStatus.Disconnected, manager)
        {
            manager.RegisterWorker(this);
        }

        public TP.NetworkClient Network { get; } = new();

        public event EventHandler<TP.Tournament>? TournamentUpdate;

        public override Task StartAsync(CancellationToken cancellationToken)
        {
            base.StartAsync(cancellationToken);
            Status = WorkerStatus.Pending;
            return Task.CompletedTask;
        }

        /// <summary>
        /// deviceOnly gives the copy last fetched without asking TP. Otherwise a failure sets
        /// Disconnected and is thrown to the caller.
        /// </summary>
        public async Task<TP.Tournament?> GetCurrentTournament(bool deviceOnly, CancellationToken cancellationToken = default)
        {
            if (deviceOnly)
                return m_tournament;

            TP.Tournament tournament;
            try
            {
                tournament = await Network.GetTournament(cancellationToken);
            }
            catch
            {
                Status = WorkerStatus.Disconnected;
                throw;
            }

            m_tournament = tournament;
            Status = WorkerStatus.Connected;
            TournamentUpdate?.Invoke(this, tournament);
            return tournament;
        }
    }
}
