/*
 * Turns each TP tournament update into the list of courts whose match id differs from the previous
 * update, and raises CourtsUpdated with that list. The first update, and any update whose
 * tournament name differs from the last one, only records a baseline and reports nothing. A court
 * that leaves a match passed to AddMatchDelay is held back instead. It is reported on its own
 * after Delay milliseconds, and only if the court still holds the same match by then. All state
 * sits behind one lock, and events are raised outside it.
 */
namespace ScoreboardConnectLib.Workers
{
    /// <summary>
    /// Follows TP's tournament updates and reports each court whose match changed. Connected once
    /// started.
    /// </summary>
    public class CourtMatchAssignmentHandler : Worker
    {
        /// <summary>
        /// Guards the tournament name, the court snapshot and the delayed ids, which are touched by
        /// update handling, AddMatchDelay callers and the delayed reports.
        /// </summary>
        private readonly object m_lock = new();
        private string? m_tournamentName;
        /// <summary>TP court id to the TpMatchID last seen; null until the first tournament.</summary>
        private Dictionary<int, int>? m_courtMatches;
        /// <summary>
        /// Each id is removed on the first update in which a court leaves that match, so one call
        /// to AddMatchDelay covers one release.
        /// </summary>
        private readonly HashSet<int> m_delayedMatches = new();

        public class CourtMatchAssignment
        {
            public required TP.Tournament Tournament { get; init; }
            public required TP.Court Court { get; init; }
            /// <summary>Null for a free court.</summary>
            public TP.Match? Match { get; init; }
        }

        public CourtMatchAssignmentHandler(WorkerManager manager) : base(WorkerStatus.Disconnected, manager)
        {
            manager.RegisterWorker(this);
        }

        public event EventHandler<IEnumerable<CourtMatchAssignment>>? CourtsUpdated;

        /// <summary>
        /// Milliseconds that a court freed of a match from AddMatchDelay waits before it is
        /// reported.
        /// </summary>
        public int Delay { get; set; }

        public override Task StartAsync(CancellationToken cancellationToken)
        {
            base.StartAsync(cancellationToken);
            var communicator = Manager.GetWorkerInstance<TournamentPlannerNetworkCommunicator>();
            if (communicator != null)
            {
                // Removing before adding keeps a second start from subscribing twice, since
                // removing a handler that is not attached does nothing. If no communicator is
                // registered, no updates are followed.
                communicator.TournamentUpdate -= OnTournamentUpdate;
                communicator.TournamentUpdate += OnTournamentUpdate;
            }
            Status = WorkerStatus.Connected;
            return Task.CompletedTask;
        }

        public override Task StopAsync()
        {
            var communicator = Manager.GetWorkerInstance<TournamentPlannerNetworkCommunicator>();
            if (communicator != null)
                communicator.TournamentUpdate -= OnTournamentUpdate;
            return Task.CompletedTask;
        }

        /// <summary>
        /// The court that loses this match is reported only after Delay.
        /// </summary>
        public void AddMatchDelay(int tpMatchID)
        {
            lock (m_lock)
                m_delayedMatches.Add(tpMatchID);
        }

        private void OnTournamentUpdate(object? sender, TP.Tournament tournament)
        {
            var changed = new List<CourtMatchAssignment>();
            var delayed = new List<CourtMatchAssignment>();
            lock (m_lock)
            {
                var name = tournament.TournamentSettings?.TournamentName;
                var previous = m_courtMatches;
                // Switching TP tournaments starts over, so courts are not compared across two
                // different tournaments.
                bool baseline = previous == null || name != m_tournamentName;
                m_tournamentName = name;
                // The snapshot is replaced even for a baseline, so the next update compares
                // against this one. Duplicate court ids make ToDictionary throw into whoever
                // raised TournamentUpdate.
                m_courtMatches = tournament.Courts.ToDictionary(c => c.ID, c => c.TpMatchID);
                if (baseline)
                    return;

                foreach (var court in tournament.Courts)
                {
                    // A court missing from the previous update gives 0, so a new free court is not
                    // reported while a new court with a match is. For example, previous {1:5, 2:0}
                    // and now {1:5, 2:7} reports only court 2.
                    previous!.TryGetValue(court.ID, out var oldMatchID);
                    if (oldMatchID == court.TpMatchID)
                        continue;

                    var assignment = new CourtMatchAssignment
                    {
                        Tournament = tournament,
                        Court = court,
                        Match = court.TpMatchID > 0 ? tournament.FindMatchByID(court.TpMatchID) : null,
                    };
                    // The old match id decides, and Remove both tests for it and uses up the
                    // delay. For example, after AddMatchDelay(42), court 3 going from 42 to 0 is
                    // held back, and so is court 3 going from 42 to 51.
                    if (m_delayedMatches.Remove(oldMatchID))
                        delayed.Add(assignment);
                    else
                        changed.Add(assignment);
                }
            }

            // Raised after the lock is released, so slow handlers do not hold up AddMatchDelay or
            // the next update.
            if (changed.Count > 0)
                CourtsUpdated?.Invoke(this, changed);
            foreach (var assignment in delayed)
                _ = ReportDelayed(assignment);
        }

        private async Task ReportDelayed(CourtMatchAssignment assignment)
        {
            try
            {
                // Cancelling the worker's token drops the pending report.
                await Task.Delay(Delay, CancellationToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            // For example, court 3 is freed (0) and then given match 60 before Delay ends: 60
            // differs from 0, so the stale free-court report is dropped.
            lock (m_lock)
            {
                // Changed again meanwhile: that change was reported on its own.
                if (m_courtMatches == null || !m_courtMatches.TryGetValue(assignment.Court.ID, out var matchID) || matchID != assignment.Court.TpMatchID)
                    return;
            }
            // Raised outside the lock, as a list with one item.
            CourtsUpdated?.Invoke(this, [assignment]);
        }
    }
}
