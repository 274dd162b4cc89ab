/*
 * Exposes the connection status, the current tournament name and an elapsed "last auto poll" text
 * for binding. It follows status changes of the tournament-planner communicator and the
 * auto-poller through WorkerManager subscriptions. When those workers exist, it hooks their events
 * and moves every update onto the UI dispatcher. A one-second timer keeps the elapsed text
 * current. Dispose must be called to stop the timer and detach all handlers.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ScoreboardConnectApp.Helpers;
using ScoreboardConnectLib;
using static ScoreboardConnectLib.Worker;
using ScoreboardConnectLib.Workers;
using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using TP;

namespace ScoreboardConnectApp.ViewModels
{
    public partial class TpNetworkStatusViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// Owned only for looking up worker instances; Dispose undoes the subscriptions made in
        /// the constructor.
        /// </summary>
        private readonly WorkerManager manager;
        /// <summary>
        /// Handles returned by Subscribe, kept only so Dispose can end both subscriptions.
        /// </summary>
        private readonly WorkerManager.WorkerSubscription tpSubscription;
        private readonly WorkerManager.WorkerSubscription pollerSubscription;
        private readonly DispatcherTimer ticker;
        /// <summary>
        /// Stays null until the first PollingComplete; the ticker recomputes the elapsed text from
        /// it each second.
        /// </summary>
        private DateTime? lastPollTime;

        /// <summary>
        /// The toolkit's source generator turns these fields into public Status, TournamentName and
        /// PollStatusText properties that raise change notifications.
        /// </summary>
        [ObservableProperty] private WorkerStatus status;
        [ObservableProperty] private string? tournamentName;
        [ObservableProperty] private string pollStatusText = "Waiting for first auto poll…";

        public TpNetworkStatusViewModel(WorkerManager manager)
        {
            this.manager = manager;
            tpSubscription = manager.Subscribe(new Type[] { typeof(TournamentPlannerNetworkCommunicator) }, OnTpStatusChanged);
            pollerSubscription = manager.Subscribe(new Type[] { typeof(AutoPoller) },                       OnPollerStatusChanged);

            // DispatcherTimer ticks on the dispatcher of the thread that creates it, so the ticker
            // handler touches the properties without further marshalling.
            ticker = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            ticker.Tick += (_, _) => UpdatePollStatusText();
            ticker.Start();
        }

        private void OnTpStatusChanged(WorkerStatus newStatus)
        {
            // Invoke with an async lambda returns a Task once the lambda reaches its first await;
            // the rest then resumes on the UI thread. The Task is discarded, and nothing runs if
            // there is no Application.
            _ = Application.Current?.Dispatcher.Invoke(async () =>
            {
                Status = newStatus;
                var comms = manager.GetWorkerInstance<TournamentPlannerNetworkCommunicator>();
                if (comms != null && newStatus is WorkerStatus.Started)
                {
                    // Removing before adding keeps repeated Started notifications from attaching
                    // the handler more than once; removing a handler that is not attached does
                    // nothing.
                    comms.TournamentUpdate -= OnTpTournamentUpdate;
                    comms.TournamentUpdate += OnTpTournamentUpdate;
                    try
                    {
                        var tournament = await comms.GetCurrentTournament(deviceOnly: false, CancellationToken.None);
                        TournamentName = tournament?.TournamentSettings?.TournamentName;
                    }
                    catch
                    {
                        // A failed lookup clears the name rather than leaving one from an earlier
                        // connection.
                        TournamentName = null;
                    }
                }
                else if (newStatus is not WorkerStatus.Started)
                {
                    TournamentName = null;
                }
            });
        }

        private void OnTpTournamentUpdate(object? sender, Tournament tournament)
        {
            Application.Current?.Dispatcher.Invoke(() =>
            {
                TournamentName = tournament.TournamentSettings?.TournamentName;
            });
        }

        /// <summary>
        /// The status value is ignored: each change re-hooks PollingComplete on whatever poller
        /// instance currently exists, using the same remove-then-add pattern.
        /// </summary>
        private void OnPollerStatusChanged(WorkerStatus _)
        {
            Application.Current?.Dispatcher.Invoke(() =>
            {
                var poller = manager.GetWorkerInstance<AutoPoller>();
                if (poller != null)
                {
                    poller.PollingComplete -= OnPollingComplete;
                    poller.PollingComplete += OnPollingComplete;
                }
            });
        }

        private void OnPollingComplete(object? sender, AutoPoller.PollingTimes times)
        {
            Application.Current?.Dispatcher.Invoke(() =>
            {
                lastPollTime = times.LastPollTime;
                UpdatePollStatusText();
            });
        }

        private void UpdatePollStatusText()
        {
            if (lastPollTime == null)
            {
                PollStatusText = "Waiting for first auto poll…";
                return;
            }
            // For example, a poll 125 s ago gives "Last auto poll 2 minutes 5 seconds ago".
            PollStatusText = "Last auto poll " + TimeSpanFormatter.Humanize(DateTime.Now - lastPollTime.Value) + " ago";
        }

        /// <summary>
        /// Stops the timer, ends the status subscriptions and unhooks the worker events that were
        /// attached in the handlers.
        /// </summary>
        public void Dispose()
        {
            ticker.Stop();
            tpSubscription.Unsubscribe();
            pollerSubscription.Unsubscribe();
            // Events are detached from the instances present at dispose time; an instance that has
            // already been replaced is not reached here.
            var poller = manager.GetWorkerInstance<AutoPoller>();
            if (poller != null)
                poller.PollingComplete -= OnPollingComplete;
            var comms = manager.GetWorkerInstance<TournamentPlannerNetworkCommunicator>();
            if (comms != null)
                comms.TournamentUpdate -= OnTpTournamentUpdate;
        }
    }
}
