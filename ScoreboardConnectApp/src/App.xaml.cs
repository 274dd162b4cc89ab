/*
 * Application startup and shutdown: it loads saved settings and the key store from the user's
 * application-data folder, builds the worker factory, copies the settings into the workers'
 * configuration, shows the main window and then starts all workers. Startup order matters because
 * the key store takes its default domain from the loaded settings, and pushing settings needs the
 * factory. If the key store cannot be loaded and the user declines a new one, the application
 * shuts down. Save failures are logged rather than thrown.
 */
using System.IO;
using System.Windows;
using ScoreboardConnectApp.Dialogs;
using ScoreboardConnectApp.Helpers;
using ScoreboardConnectLib;
using ScoreboardConnectLib.Helpers;
using ScoreboardLiveApi;

namespace ScoreboardConnectApp;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
	public Settings Settings { get; private set; }
	public LocalDomainKeyStore KeyStore { get; private set; }
	public WorkerFactory Factory { get; private set;  }

	private static readonly string KeyStoreFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "scoreboardConnectAppKeys.bin");
	private static readonly string SettingsFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "scoreboardConnectSettings.json");

	/// <summary>
	/// Settings load first because LoadKeyStore reads their URL. A null key store means the user
	/// declined a new one, so startup stops before any window or worker exists.
	/// </summary>
	protected override async void OnStartup(StartupEventArgs e)
	{
		base.OnStartup(e);

		Settings = await LoadSettingsAsync();
		KeyStore = LoadKeyStore(Settings);
		if (KeyStore == null)
		{
			Shutdown();
			return;
		}
		Factory = new WorkerFactory();

		PushSettingsToWorkers();

		MainWindow = new MainWindow(Factory, Settings);
		MainWindow.Show();

		await Factory.Manager.StartAllAsync();

		// Fire-and-forget: the update check runs without delaying startup. Only the result touches the UI.
		_ = CheckForUpdateAsync();
	}

	private async Task CheckForUpdateAsync()
	{
		if (!AppVersion.TryGetNumeric(out var appNumeric)) return;
		var checker = new UpdateChecker(appNumeric);
		var status = await checker.CheckAsync();
		// Any other status shows the dialog; the dialog's flag is true only for MustUpdate.
		if (status == UpdateStatus.NoUpdate || status == UpdateStatus.CheckFailed) return;
		// Dispatcher.Invoke runs the modal dialog on the UI thread, owned by the main window.
		Dispatcher.Invoke(() => new UpdateAvailableDialog(status == UpdateStatus.MustUpdate) { Owner = MainWindow }.ShowDialog());
	}

	protected override void OnExit(ExitEventArgs e)
	{
		Factory?.Manager.StopAllAsync();
		base.OnExit(e);
	}

	internal async Task SaveSettingsAsync()
	{
		// Returns silently if startup never assigned Settings.
		if (Settings == null) return;
		try { await Settings.Save(SettingsFile); }
		catch (Exception ex) { ConnectLogger.Singleton.Error("Could not save settings", ex); }
	}

	internal void SaveKeyStore()
	{
		if (KeyStore == null) return;
		try { KeyStore.Save(KeyStoreFile); }
		catch (Exception ex) { ConnectLogger.Singleton.Error("Could not save key store", ex); }
	}

	private static async Task<Settings> LoadSettingsAsync()
	{
		try
		{
			// A missing file or a failed load both fall through to the default settings below.
			if (File.Exists(SettingsFile)) return await Settings.Load(SettingsFile);
		}
		catch (Exception ex){ ConnectLogger.Singleton.Error("Could not load settings", ex); }
		// Fall back to the default server host.
		return new Settings("https://www.scoreboardlive.se");
	}

	private LocalDomainKeyStore LoadKeyStore(Settings settings)
	{
		try
		{
			var keyStore = LocalDomainKeyStore.Load(KeyStoreFile);
			// The default domain is always replaced by the current settings URL, even when one was
			// stored in the file.
			keyStore.DefaultDomain = settings.URL;
			return keyStore;
		}
		catch (Exception ex)
		{
			if (MessageBox.Show($"Could not load key store file: {ex.Message}{Environment.NewLine}{Environment.NewLine}Would you like to create a new key store?",
				    "Could not load key store", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
				return new LocalDomainKeyStore(settings.URL) { DefaultDomain = settings.URL };
			// Null tells OnStartup to shut down.
			return null;
		}
	}

	private void PushSettingsToWorkers()
	{
		// Does nothing until Settings, KeyStore and Factory are all set.
		if (Settings == null || KeyStore == null || Factory == null) return;
		var device = KeyStore.Get(Settings.UnitID, Settings.URL);
		// If no tournament is stored for this unit, tournamentId keeps its default value.
		Settings.SelectedTournaments.TryGetValue(Settings.UnitID, out var tournamentId);
		Factory.ConfigurationHandler.Device.Value = device;
		Factory.ConfigurationHandler.URL.Value = Settings.URL;
		Factory.ConfigurationHandler.TournamentID.Value = tournamentId;
		Factory.ConfigurationHandler.ShowCountryFlags.Value = Settings.ShowCountryFlags;
		Factory.ConfigurationHandler.UseCountryInsteadOfClub.Value = Settings.UseCountryInsteadOfClub;
		Factory.CourtMatchAssignmentHandler.Delay = Settings.MatchClearDelay;
	}
}
