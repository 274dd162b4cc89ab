using TP;

namespace ScoreboardConnectApp.ViewModels
{
    /// <summary>View model wrapper for a TP court, used for combo box selection</summary>
    public class TpCourtChoice
    {
        public TP.Court Court { get; }

        public TpCourtChoice(TP.Court court) => Court = court;

        /// <summary>
        /// A choice wrapping no court shows as "&lt;not set&gt;" in the combo box.
        /// </summary>
        public override string ToString() =>
            Court is not null ? $"{Court.Name} ({Court.Location.Name})" : "<not set>";
    }
}
