/*
 * Hosts a SettingsDialogViewModel built from the given defaults, key store and debug flag. It
 * closes with a true result when the view model raises RequestClose, and starts the view model's
 * initial load once the window has loaded.
 */
using System;
using System.Windows;
using ScoreboardConnectLib;
using ScoreboardLiveApi;

namespace ScoreboardConnectApp.Dialogs
{
    public partial class SettingsDialog : Window
    {
        public SettingsDialogViewModel ViewModel { get; }

        public SettingsDialog(Settings defaults, LocalDomainKeyStore keyStore, bool debugMode)
        {
            InitializeComponent();
            ViewModel = new SettingsDialogViewModel(defaults, keyStore, debugMode);
            ViewModel.RequestClose += (_, _) => { DialogResult = true; };
            DataContext = ViewModel;
            // The load waits for Loaded rather than running in the constructor, so it starts only
            // after the window and its bindings exist.
            Loaded += async (_, _) => await ViewModel.LoadInitialAsync();
        }
    }
}
