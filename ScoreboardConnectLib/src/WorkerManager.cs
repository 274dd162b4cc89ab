/*
 * Keeps registered workers, status subscriptions and error subscribers in lists guarded by one
 * lock. Workers call OnStatusChanged and OnWorkerError, and each copies the relevant subscribers
 * under the lock and invokes them outside it, so a callback can subscribe, unsubscribe or read
 * statuses without the lock held. StartAllAsync creates the shared cancellation source that
 * StopAllAsync cancels, so stop has nothing to cancel before a start.
 */
using ScoreboardConnectLib.Exceptions;
using static ScoreboardConnectLib.Worker;

namespace ScoreboardConnectLib
{
    /// <summary>
    /// Holds the workers, starts and stops them together and tells subscribers about their status.
    /// </summary>
    public class WorkerManager
    {
        private readonly object m_lock = new();
        private readonly List<Worker> m_workers = new();
        private readonly List<WorkerSubscription> m_subscriptions = new();
        private readonly List<Action<Worker, WorkerException>> m_errorSubscribers = new();
        /// <summary>
        /// Null until the first StartAllAsync, and each start replaces it.
        /// </summary>
        private CancellationTokenSource? m_cancellation;

        public class WorkerSubscription
        {
            private readonly WorkerManager m_manager;

            internal WorkerSubscription(WorkerManager manager, Type[] workers, Action<WorkerStatus> callback)
            {
                m_manager = manager;
                Workers = workers;
                Callback = callback;
            }

            internal Type[] Workers { get; }
            internal Action<WorkerStatus> Callback { get; }

            public void Unsubscribe()
            {
                lock (m_manager.m_lock)
                    m_manager.m_subscriptions.Remove(this);
            }
        }

        public void RegisterWorker(Worker worker)
        {
            lock (m_lock)
                m_workers.Add(worker);
        }

        /// <summary>
        /// Returns the first registered worker assignable to T, so a base type matches the earliest
        /// subclass registered.
        /// </summary>
        public T? GetWorkerInstance<T>() where T : Worker
        {
            lock (m_lock)
                return m_workers.OfType<T>().FirstOrDefault();
        }

        /// <summary>
        /// The callback gets the group status of the given workers each time one of them changes
        /// status.
        /// </summary>
        public WorkerSubscription Subscribe(Type[] workers, Action<WorkerStatus> callback)
        {
            var subscription = new WorkerSubscription(this, workers, callback);
            lock (m_lock)
                m_subscriptions.Add(subscription);
            return subscription;
        }

        /// <summary>
        /// Connected when all are, Disconnected when any is or is not registered, else Pending.
        /// </summary>
        public WorkerStatus GetGroupStatus(Type[] workers)
        {
            List<Worker> registered;
            lock (m_lock)
                registered = m_workers.ToList();

            // An empty type array gives Connected, because All is true for no elements; e.g.
            // Connected plus Pending gives Pending.
            var statuses = workers.Select(type => registered.FirstOrDefault(type.IsInstanceOfType)?.Status ?? WorkerStatus.Disconnected).ToList();
            if (statuses.Contains(WorkerStatus.Disconnected))
                return WorkerStatus.Disconnected;
            return statuses.All(s => s == WorkerStatus.Connected) ? WorkerStatus.Connected : WorkerStatus.Pending;
        }

        public void SubscribeToErrors(Action<Worker, WorkerException> callback)
        {
            lock (m_lock)
                m_errorSubscribers.Add(callback);
        }

        /// <summary>
        /// Starts every worker in registration order, all with one token that StopAllAsync
        /// cancels.
        /// </summary>
        public async Task StartAllAsync()
        {
            List<Worker> workers;
            lock (m_lock)
            {
                m_cancellation = new CancellationTokenSource();
                workers = m_workers.ToList();
            }

            // Workers start one after another, each awaited, so a slow StartAsync delays all later
            // ones.
            foreach (var worker in workers)
                await worker.StartAsync(m_cancellation.Token);
        }

        public async Task StopAllAsync()
        {
            List<Worker> workers;
            lock (m_lock)
                workers = m_workers.ToList();

            // Cancellation comes first so running loops see the token before each StopAsync is
            // awaited; a manager never started has nothing to cancel.
            m_cancellation?.Cancel();
            foreach (var worker in workers)
                await worker.StopAsync();
        }

        internal void OnStatusChanged(Worker worker)
        {
            List<WorkerSubscription> subscriptions;
            lock (m_lock)
                subscriptions = m_subscriptions.Where(s => s.Workers.Any(type => type.IsInstanceOfType(worker))).ToList();

            foreach (var subscription in subscriptions)
                subscription.Callback(GetGroupStatus(subscription.Workers));
        }

        internal void OnWorkerError(Worker worker, WorkerException exception)
        {
            List<Action<Worker, WorkerException>> subscribers;
            lock (m_lock)
                subscribers = m_errorSubscribers.ToList();

            foreach (var subscriber in subscribers)
                subscriber(worker, exception);
        }
    }
}
