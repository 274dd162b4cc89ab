/*
 * Shows one message chosen by the constructor's flag, either that this version is unsupported or
 * that a newer one exists, and closes on OK.
 */
using System.Windows;

namespace ScoreboardConnectApp.Dialogs
{
    public partial class UpdateAvailableDialog : Window
    {
        public UpdateAvailableDialog(bool mustUpdate)
        {
            InitializeComponent();
            MessageText.Text = mustUpdate
                ? "This version of Scoreboard Connect is no longer supported. Please update to the latest version."
                : "A new version of Scoreboard Connect is available.";
        }

        private void OkButton_Click(object sender, RoutedEventArgs e) => Close();
    }
}
