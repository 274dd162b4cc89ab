/*
 * Turns the bound Enabled flag into Enable and Disable calls on the match update handler.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ScoreboardConnectLib.Workers;

namespace ScoreboardConnectApp.ViewModels
{
    /// <summary>Toggles the match update from the scoreboards into TP.</summary>
    public partial class MatchUpdateViewModel : ObservableObject
    {
        private readonly MatchUpdateHandler handler;

        [ObservableProperty]
        private bool enabled;

        public MatchUpdateViewModel(MatchUpdateHandler handler)
        {
            this.handler = handler;
        }

        /// <summary>
        /// The toolkit runs this only when Enabled actually changes, so the handler stays untouched
        /// until the first switch to true.
        /// </summary>
        partial void OnEnabledChanged(bool value)
        {
            if (value) handler.Enable();
            else handler.Disable();
        }
    }
}
