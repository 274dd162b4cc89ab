using ScoreboardConnectLib.Exceptions;
using ScoreboardConnectLib.Helpers;
using ScoreboardLiveApi;
using ScoreboardLiveWebSockets;
using TP;
using TP.Data;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;

namespace ScoreboardConnectLib.Workers
{
    // Turns out TP occasionally returns an old match instead of an updated one if sent too quickly after a post. No idea why.
    // So this exists to queue delivery attempts.
    // we try once immediately, if that fails it retries at intervals, for a maximum of 30 tries.
    // if we're in the middle of processing a queue when we receive a match complete message for the same match, its attempts are
    // reset to 0.
    // the processing will wait for preceding workers to be Connected when trying, since correlations and TP state
    // may not have loaded yet when first sent
    public class MatchUpdateHandler : Worker
    {
        /// <summary>
        /// At the 30-second interval, 30 attempts allow about 15 minutes before giving up.
        /// </summary>
        internal const int MaxAttempts = 30;

        private static readonly TimeSpan RetryInterval = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Workers that must be connected before a match update attempt is made.
        /// </summary>
        private static readonly Type[] DeliveryChain =
        [
            typeof(MatchUpdateHandler),
            typeof(ScoreboardWebsocketCommunicator),
            typeof(TournamentPlannerNetworkCommunicator),
            typeof(ScoreboardApiCommunicator),
            typeof(CourtMatchAssignmentHandler),
        ];

        private WorkerManager.WorkerSubscription? m_statusSubscription;
        private Task? m_retryLoopTask;
        private readonly object m_queueLock = new();
        /// <summary>
        /// Keyed by tournament match ID, so there is at most one pending update per match and the
        /// newest one wins.
        /// </summary>
        private readonly Dictionary<int, PendingUpdate> m_pendingUpdates = new();
        /// <summary>
        /// Max count 1 lets several wakes merge into one pass of the loop.
        /// </summary>
        private readonly SemaphoreSlim m_wakeSignal = new SemaphoreSlim(0, 1);

        private class PendingUpdate
        {
            public PendingUpdate(ScoreboardLiveApi.MatchExtended sbMatch)
            {
                SbMatch = sbMatch;
            }

            public ScoreboardLiveApi.MatchExtended SbMatch { get; }
            public int Attempts { get; set; }
        }

        public MatchUpdateHandler(WorkerManager manager) : base(WorkerStatus.Disconnected, manager)
        {
            manager.RegisterWorker(this);
        }

        public override Task StartAsync(CancellationToken cancellationToken)
        {
            base.StartAsync(cancellationToken);

            var scoreboardComms = Manager.GetWorkerInstance<ScoreboardWebsocketCommunicator>();
            if (scoreboardComms != null)
            {
                scoreboardComms.MatchComplete -= SocketMatchComplete;
                scoreboardComms.MatchComplete += SocketMatchComplete;
            }

            // Any worker in the chain coming back triggers a pass, so waiting updates go out
            // without waiting the full interval.
            m_statusSubscription = Manager.Subscribe(DeliveryChain, status =>
            {
                if (status == WorkerStatus.Connected)
                    Wake(); // a predecessor came back, deliveries may be possible now
            });

            // Runs until the start token is cancelled; StopAsync only waits for it, so it relies
            // on that token being cancelled.
            m_retryLoopTask = Task.Run(() => RunRetryLoop(cancellationToken), cancellationToken);

            return Task.CompletedTask;
        }

        public override async Task StopAsync()
        {
            m_statusSubscription?.Unsubscribe();
            m_statusSubscription = null;

            var scoreboardComms = Manager.GetWorkerInstance<ScoreboardWebsocketCommunicator>();
            if (scoreboardComms != null)
                scoreboardComms.MatchComplete -= SocketMatchComplete;

            if (m_retryLoopTask != null)
            {
                try
                {
                    await m_retryLoopTask;
                }
                catch (OperationCanceledException)
                {
                }
            }
        }

        public void Enable()
        {
            Status = WorkerStatus.Connected;
            Wake();
        }

        public void Disable()
        {
            Status = WorkerStatus.Disconnected;
        }

        internal int PendingCount
        {
            get
            {
                lock (m_queueLock)
                    return m_pendingUpdates.Count;
            }
        }

        private void SocketMatchComplete(object? sender, ScoreboardLiveApi.MatchExtended sbMatch)
        {
            if (Status != WorkerStatus.Connected)
                return;

            ConnectLogger.Singleton.Log(ConnectLogger.LogLevels.Verbose, $"Match update received for {sbMatch}", null);

            int tpMatchID;
            try
            {
                tpMatchID = ExtractTPMatchIDFromTag(sbMatch);
            }
            catch (Exception ex)
            {
                ConnectLogger.Singleton.Error($"Could not update match: {ex.Message}", ex);
                return;
            }

            // A tag-less match yields ID 0 and is not queued.
            if (tpMatchID == 0)
                return; // manually created for testing purposes, not an error

            EnqueueUpdate(tpMatchID, sbMatch);
            Wake();
        }

        internal void EnqueueUpdate(int tpMatchID, ScoreboardLiveApi.MatchExtended sbMatch)
        {
            lock (m_queueLock)
            {
                // Always replace with the latest match data and reset attempts,
                // since tournament data may have changed since we last tried
                m_pendingUpdates[tpMatchID] = new PendingUpdate(sbMatch);
            }
        }

        private void Wake()
        {
            try
            {
                m_wakeSignal.Release();
            }
            catch (SemaphoreFullException)
            {
                // already signalled, loop will process next iteration
            }
        }

        private async Task RunRetryLoop(CancellationToken cancellationToken)
        {
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    // Returns on a wake or after the interval, whichever is first; the wait result
                    // is ignored, so the queue is processed either way.
                    await m_wakeSignal.WaitAsync(RetryInterval, cancellationToken);
                    await ProcessQueueAsync();
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        /// <summary>
        /// True when every predecessor in <see cref="DeliveryChain"/> is Connected.
        /// Overridden in tests.
        /// </summary>
        internal virtual bool CanAttemptDelivery => Manager.GetGroupStatus(DeliveryChain) == WorkerStatus.Connected;

        /// <summary>
        /// Attempts to deliver every queued update once. Updates that fail are re-queued
        /// until MaxAttempts is exhausted. No-op if a predecessor isn't currently Connected.
        /// </summary>
        internal async Task ProcessQueueAsync()
        {
            if (!CanAttemptDelivery)
                return;

            List<KeyValuePair<int, PendingUpdate>> snapshot;
            lock (m_queueLock)
                snapshot = m_pendingUpdates.ToList();

            // Works on a copy, so socket messages can replace entries during the awaits below.
            foreach (var (tpMatchID, pending) in snapshot)
            {
                // Stops early if a predecessor dropped mid-pass; entries not reached keep their
                // attempt counts.
                if (CancellationToken.IsCancellationRequested || !CanAttemptDelivery)
                    return;

                try
                {
                    await PerformMatchUpdate(tpMatchID, pending.SbMatch);
                    RemovePending(tpMatchID, pending);
                }
                catch (Exception ex)
                {
                    // Counted on the entry that was tried; if a newer message replaced it, that
                    // newer entry starts again at zero.
                    pending.Attempts++;

                    if (pending.Attempts >= MaxAttempts)
                    {
                        RemovePending(tpMatchID, pending);
                        ConnectLogger.Singleton.Error($"Giving up on updating TP match {tpMatchID} after {MaxAttempts} attempts: {ex.Message}", ex);
                    }
                    else if (pending.Attempts == 1)
                    {
                        // Only the first failed attempt is worth surfacing; subsequent ones are retried
                        // in the background so we don't keep popping up dialogs
                        ConnectLogger.Singleton.Warning($"Could not update TP match {tpMatchID}, will retry: {ex.Message}");
                    }
                    else
                    {
                        ConnectLogger.Singleton.Log(ConnectLogger.LogLevels.Verbose, $"Retry {pending.Attempts} failed for TP match {tpMatchID}: {ex.Message}", null);
                    }
                }
            }
        }

        private void RemovePending(int tpMatchID, PendingUpdate expected)
        {
            lock (m_queueLock)
            {
                // only remove if it's still the same entry we attempted (not replaced by a newer socket message)
                if (m_pendingUpdates.TryGetValue(tpMatchID, out var current) && ReferenceEquals(current, expected))
                    m_pendingUpdates.Remove(tpMatchID);
            }
        }

        internal virtual async Task PerformMatchUpdate(int tpMatchID, ScoreboardLiveApi.MatchExtended sbMatch)
        {
            var sbTournament = Manager.GetWorkerInstance<ScoreboardApiCommunicator>()?.ApiSetup?.Tournament
                ?? throw new WorkerException("Could not update match in TP: Scoreboard API not set");

            var (tpMatch, tpDraw, tpEvent) = await GetTPData(tpMatchID);

            // Rejects a result whose tag no longer matches the match built from current tournament
            // data, for example after the draw or event changed.
            if (sbMatch.Tag != TournamentConverter.CreateMatchTag(sbTournament, tpMatch, tpEvent, tpDraw))
                throw new WorkerException("Tags do not match");

            // Check whether it really needs updating, eg if we locked out control and don't want changes
            if ((tpMatch.Winner == PlayerMatchData.Winners.EntryOne && sbMatch.Status == "team1won")
                || (tpMatch.Winner == PlayerMatchData.Winners.EntryTwo && sbMatch.Status == "team2won"))
            {
                ConnectLogger.Singleton.Log(ConnectLogger.LogLevels.Verbose, $"Match {tpMatchID} already has correct winner", null);
                return;
            }

            // Registers the delay before writing so the court assignment handler knows this match
            // is being updated.
            AddMatchDelay(tpMatchID);
            UpdateTpMatch(tpMatch, sbMatch);
            await SendTPMatchUpdate(tpMatch);
        }

        private static int ExtractTPMatchIDFromTag(ScoreboardLiveApi.MatchExtended sbMatch)
        {
            // If it's not encoded, then it isn't a real tournament match - we just let it slide if it's empty
            if (string.IsNullOrEmpty(sbMatch.Tag))
                return 0;

            try
            {
                return TournamentConverter.ExtractMatchIDFromTag(sbMatch.Tag);
            }
            catch (Exception ex)
            {
                throw new WorkerException("Failed to extract match ID from tag " + sbMatch.Tag, ex);
            }
        }

        private async Task<(TP.Match tpMatch, Draw tpDraw, Event tpEvent)> GetTPData(int tpMatchID)
        {
            var network = Manager.GetWorkerInstance<TournamentPlannerNetworkCommunicator>()
                ?? throw new WorkerException("TP network not set");

            var tpTournament = await network.GetCurrentTournament(false, CancellationToken);
            if (tpTournament == null)
                throw new WorkerException("Failed to load tournament from TP");

            var tpMatch = tpTournament.FindMatchByID(tpMatchID)
                ?? throw new WorkerException($"Match {tpMatchID} not found in tournament");

            var tpDraw = tpTournament.FindDrawByID(tpMatch.DrawID)
                ?? throw new WorkerException($"Draw {tpMatch.DrawID} not found in tournament");

            var tpEvent = tpTournament.FindEventByID(tpDraw.EventID)
                ?? throw new WorkerException($"Event {tpDraw.EventID} not found in tournament");

            return (tpMatch, tpDraw, tpEvent);
        }

        private void AddMatchDelay(int tpMatchID)
        {
            (Manager.GetWorkerInstance<CourtMatchAssignmentHandler>() ?? throw new WorkerException("Court match assignment handler not set")).AddMatchDelay(tpMatchID);
        }

        private static void UpdateTpMatch(TP.Match tpMatch, ScoreboardLiveApi.MatchExtended sbMatch)
        {
            // Set sets
            for (int i = 1; i <= 5; ++i)
            {
                // Sets are read with indexes 1 to 5 and teams 1 and 2, so Sets must hold entries
                // at those positions.
                tpMatch.SetScore(i, 1, sbMatch.Sets[i][1]);
                tpMatch.SetScore(i, 2, sbMatch.Sets[i][2]);
            }

            // Every status other than "team1won" is written as a team 2 win.
            tpMatch.Winner = sbMatch.Status == "team1won" ? PlayerMatchData.Winners.EntryOne : PlayerMatchData.Winners.EntryTwo;

            if (sbMatch.Special != null)
            {
                if (sbMatch.Special == ScoreboardLiveApi.Special.Retired)
                    tpMatch.ScoreStatus = PlayerMatchData.ScoreStatusValue.Retired;
                else if (sbMatch.Special == ScoreboardLiveApi.Special.WalkOver)
                    tpMatch.ScoreStatus = PlayerMatchData.ScoreStatusValue.WalkOver;
                else if (sbMatch.Special == ScoreboardLiveApi.Special.Disqualified)
                    tpMatch.ScoreStatus = PlayerMatchData.ScoreStatusValue.Disqualification;
            }

            tpMatch.Shuttles = sbMatch.BallCount;

            if (!string.IsNullOrEmpty(sbMatch.JsonFirstPoint) && !string.IsNullOrEmpty(sbMatch.JsonLastPoint))
            {
                try
                {
                    // Rounded up to whole minutes, e.g. 61 minutes 10 seconds gives 62.
                    var diff = sbMatch.LastPoint - sbMatch.FirstPoint;
                    tpMatch.Duration = (int)Math.Ceiling(diff.TotalMinutes);
                }
                catch
                {
                    // ignore bad time format
                }
            }
        }

        private async Task SendTPMatchUpdate(TP.Match tpMatch)
        {
            await (Manager.GetWorkerInstance<TournamentPlannerNetworkCommunicator>() ?? throw new WorkerException("TP network not set")).Network.SendUpdate(tpMatch, CancellationToken);
        }
    }
}
