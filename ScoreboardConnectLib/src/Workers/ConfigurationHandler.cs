/*
 * Holds the shared settings as Setting<T> cells that other workers read and subscribe to, for
 * example the live scoring communicators. Setting any Value marks the cell initialized and raises
 * its Changed event synchronously, so subscribers run before the assignment returns. The handler
 * opens no link, so starting it only reports Connected.
 */
namespace ScoreboardConnectLib.Workers
{
    /// <summary>
    /// The settings the workers follow; each value tells when it is set.
    /// </summary>
    public class ConfigurationHandler : Worker
    {
        public class Setting<T>
        {
            private T? m_value;

            public T? Value
            {
                get => m_value;
                set
                {
                    // Changed fires even when the new value equals the old one, and setting null
                    // still counts as initialized.
                    m_value = value;
                    IsInitialized = true;
                    Changed?.Invoke(this, EventArgs.Empty);
                }
            }

            /// <summary>True once a value was set.</summary>
            public bool IsInitialized { get; private set; }

            public event EventHandler? Changed;
        }

        public ConfigurationHandler(WorkerManager manager) : base(WorkerStatus.Disconnected, manager)
        {
            manager.RegisterWorker(this);
        }

        public Setting<ScoreboardLiveApi.Device> Device { get; } = new();
        public Setting<string> URL { get; } = new();
        public Setting<int> TournamentID { get; } = new();
        public Setting<bool> ShowCountryFlags { get; } = new();
        public Setting<bool> UseCountryInsteadOfClub { get; } = new();

        public override Task StartAsync(CancellationToken cancellationToken)
        {
            base.StartAsync(cancellationToken);
            Status = WorkerStatus.Connected;
            return Task.CompletedTask;
        }
    }
}
