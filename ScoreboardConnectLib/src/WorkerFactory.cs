using ScoreboardConnectLib.Workers;

namespace ScoreboardConnectLib
{
    /// <summary>
    /// Builds the manager and every worker; each worker registers itself, so the manager starts
    /// them in the order they are built here.
    /// </summary>
    public class WorkerFactory
    {
        public WorkerFactory()
        {
            ConfigurationHandler = new ConfigurationHandler(Manager);
            new ScoreboardApiCommunicator(Manager);
            new ScoreboardWebsocketCommunicator(Manager);
            new TournamentPlannerNetworkCommunicator(Manager);
            new AutoPoller(Manager);
            new CourtCorrelator(Manager);
            CourtMatchAssignmentHandler = new CourtMatchAssignmentHandler(Manager);
            CourtSyncHandler = new CourtSyncHandler(Manager);
            MatchUpdateHandler = new MatchUpdateHandler(Manager);
        }

        public WorkerManager Manager { get; } = new();
        public ConfigurationHandler ConfigurationHandler { get; }
        public CourtMatchAssignmentHandler CourtMatchAssignmentHandler { get; }
        public CourtSyncHandler CourtSyncHandler { get; }
        public MatchUpdateHandler MatchUpdateHandler { get; }
    }
}
