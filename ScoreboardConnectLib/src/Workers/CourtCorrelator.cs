namespace ScoreboardConnectLib.Workers
{
    /// <summary>
    /// Pairs live scoring courts, by court id, with TP courts. Connected once started.
    /// </summary>
    public class CourtCorrelator : Worker
    {
        private readonly object m_lock = new();
        private readonly Dictionary<int, (ScoreboardLiveApi.Court SbCourt, TP.Court? TpCourt)> m_correlations = new();

        public CourtCorrelator(WorkerManager manager) : base(WorkerStatus.Disconnected, manager)
        {
            manager.RegisterWorker(this);
        }

        public event EventHandler<(ScoreboardLiveApi.Court court, TP.Court? tpCourt)>? CorrelationsChanged;

        public override Task StartAsync(CancellationToken cancellationToken)
        {
            base.StartAsync(cancellationToken);
            Status = WorkerStatus.Connected;
            return Task.CompletedTask;
        }

        /// <summary>A null TP court unpairs the live court.</summary>
        public void SetCorrelation(ScoreboardLiveApi.Court sbCourt, TP.Court? tpCourt)
        {
            lock (m_lock)
                m_correlations[sbCourt.CourtID] = (sbCourt, tpCourt);
            CorrelationsChanged?.Invoke(this, (sbCourt, tpCourt));
        }

        public TP.Court? GetTPCourtFromScoreboardCourt(ScoreboardLiveApi.Court sbCourt)
        {
            lock (m_lock)
                return m_correlations.TryGetValue(sbCourt.CourtID, out var correlation) ? correlation.TpCourt : null;
        }

        /// <summary>The live courts paired with the TP court; a venue name, when given, keeps only its courts.</summary>
        public IEnumerable<ScoreboardLiveApi.Court> GetScoreboardCourtsFromTPCourt(TP.Court tpCourt, string? venue)
        {
            lock (m_lock)
            {
                return m_correlations.Values
                    .Where(c => c.TpCourt?.ID == tpCourt.ID && (venue == null || c.SbCourt.Venue?.Name == venue))
                    .Select(c => c.SbCourt)
                    .ToList();
            }
        }

        /// <summary>A copy: every live court ever set, with null where it has no TP court.</summary>
        public Dictionary<ScoreboardLiveApi.Court, TP.Court?> GetSnapshot()
        {
            lock (m_lock)
                return m_correlations.Values.ToDictionary(c => c.SbCourt, c => c.TpCourt);
        }

        /// <summary>Drops every pairing; each court that had a TP court is reported unpaired.</summary>
        public void Clear()
        {
            List<ScoreboardLiveApi.Court> unpaired;
            lock (m_lock)
            {
                unpaired = m_correlations.Values.Where(c => c.TpCourt != null).Select(c => c.SbCourt).ToList();
                m_correlations.Clear();
            }

            foreach (var court in unpaired)
                CorrelationsChanged?.Invoke(this, (court, null));
        }
    }
}
