using ScoreboardConnectLib.Exceptions;
using ScoreboardConnectLib.Helpers;

namespace ScoreboardConnectLib
{
    /// <summary>
    /// A part of the program that runs between StartAsync and StopAsync and reports its status to
    /// the manager.
    /// </summary>
    public abstract class Worker
    {
        /// <summary>
        /// Started and Running are other names of Connected.
        /// </summary>
        public enum WorkerStatus { Disconnected, Pending, Connected, Started = Connected, Running = Connected }

        private readonly object m_statusLock = new();
        private WorkerStatus m_status;

        protected Worker(WorkerStatus initialStatus, WorkerManager manager)
        {
            m_status = initialStatus;
            Manager = manager;
        }

        public WorkerManager Manager { get; }

        /// <summary>
        /// A change is reported to the manager, which calls back the subscribers of this worker.
        /// </summary>
        public WorkerStatus Status
        {
            get { lock (m_statusLock) { return m_status; } }
            protected set
            {
                lock (m_statusLock)
                {
                    if (m_status == value)
                        return;

                    m_status = value;
                }

                Manager.OnStatusChanged(this);
            }
        }

        /// <summary>
        /// The token given to StartAsync; cancelled when the manager stops all workers.
        /// </summary>
        protected CancellationToken CancellationToken { get; private set; }

        public virtual Task StartAsync(CancellationToken cancellationToken)
        {
            CancellationToken = cancellationToken;
            return Task.CompletedTask;
        }

        public virtual Task StopAsync()
        {
            return Task.CompletedTask;
        }

        protected void OnWorkerError(WorkerException exception)
        {
            ConnectLogger.Singleton.Error(exception.Message, exception);
            Manager.OnWorkerError(this, exception);
        }
    }
}
