using CommunityToolkit.Mvvm.ComponentModel;
using ScoreboardLiveApi;

namespace ScoreboardConnectApp.ViewModels
{
    // One row: the scoreboard court and the TP court selected for it.
    public partial class CourtMappingItemViewModel : ObservableObject
    {
        private readonly CourtSyncViewModel parent;

        [ObservableProperty]
        private int sbCourtId;

        [ObservableProperty]
        private string sbCourtName = string.Empty;

        [ObservableProperty]
        private Court sbCourt;

        // The TP court selected for this scoreboard court.
        [ObservableProperty]
        private TpCourtChoice selectedTpCourt;

        /// <summary>
        /// The parent is called back on every change of SelectedTpCourt, so it must not be null
        /// before the first selection is assigned.
        /// </summary>
        public CourtMappingItemViewModel(CourtSyncViewModel parent)
        {
            this.parent = parent;
        }

        // Lets the parent react to a changed selection in this row.
        partial void OnSelectedTpCourtChanged(TpCourtChoice value)
        {
            parent.OnRowSelectionChanged(this);
        }
    }
}
