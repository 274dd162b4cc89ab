/*
 * Collects a six-character code, registers the device through the API helper, and stores the
 * returned device in the key store. On success it sets Device and closes with a true result. On
 * failure it shows the error and lets the user try again.
 */
using System;
using System.Windows;
using ScoreboardLiveApi;

namespace ScoreboardConnectApp.Dialogs
{
    public partial class DeviceActivationDialog : Window
    {
        private readonly ApiHelper api;
        private readonly IKeyStore keyStore;

        public Device? Device { get; private set; }

        public DeviceActivationDialog(ApiHelper api, IKeyStore keyStore)
        {
            this.api = api;
            this.keyStore = keyStore;
            InitializeComponent();
        }

        private void CodeBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Only the length is checked, so any six characters enable OK; the text is not checked
            // for digits.
            OkButton.IsEnabled = CodeBox.Text.Length == 6;
        }

        private async void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Both controls stay disabled while the request runs, so the code cannot be edited or
            // sent twice; the catch block turns them back on.
            OkButton.IsEnabled = false;
            CodeBox.IsEnabled = false;
            try
            {
                var device = await api.RegisterDevice(CodeBox.Text);
                // The key is stored before Device and DialogResult are set, so if Set throws,
                // Device stays null and the dialog stays open.
                keyStore.Set(device);
                Device = device;
                // Setting DialogResult closes the window and makes ShowDialog return true.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Could not register device:" + Environment.NewLine + ex.Message,
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                OkButton.IsEnabled = true;
                CodeBox.IsEnabled = true;
            }
        }
    }
}
