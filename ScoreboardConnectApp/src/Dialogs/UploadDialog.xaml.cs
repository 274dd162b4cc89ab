/*
 * Starts its work when the window loads and enables the close button only once that work ends,
 * with either the counts or the error in the status line. It takes the live tournament from the
 * API worker and the TP tournament from the TP worker, and if either is missing, nothing is sent.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using ScoreboardConnectLib;
using ScoreboardConnectLib.Workers;
using TP;

namespace ScoreboardConnectApp.Dialogs
{
    /// <summary>
    /// Creates every match of the current TP tournament on the chosen live tournament; a match
    /// whose tag is already there is skipped.
    /// </summary>
    public partial class UploadDialog : Window
    {
        private readonly WorkerFactory factory;

        public UploadDialog(WorkerFactory factory)
        {
            this.factory = factory;
            InitializeComponent();
            // The work runs from Loaded rather than the constructor, so the window is up before
            // the network calls start, and UploadAsync catches its own exceptions.
            Loaded += async (_, _) => await UploadAsync();
        }

        private async Task UploadAsync()
        {
            try
            {
                var api = factory.Manager.GetWorkerInstance<ScoreboardApiCommunicator>();
                var sbTournament = api?.ApiSetup?.Tournament ?? throw new InvalidOperationException("No live scoring tournament is chosen.");
                var tpCommunicator = factory.Manager.GetWorkerInstance<TournamentPlannerNetworkCommunicator>();
                // A missing TP worker and a null tournament both end here with the same message.
                var tournament = (tpCommunicator == null ? null : await tpCommunicator.GetCurrentTournament(false))
                    ?? throw new InvalidOperationException("No tournament from TP.");

                var configuration = factory.ConfigurationHandler;
                var converter = new TournamentConverter(new TournamentConverter.ConvertOptions
                {
                    BaseUrl = configuration.URL.Value ?? string.Empty,
                    ShowCountryFlag = configuration.ShowCountryFlags.Value,
                    UseCountryInsteadOfClub = configuration.UseCountryInsteadOfClub.Value,
                });

                int created = 0, skipped = 0;
                foreach (var match in tournament.Matches)
                {
                    var draw = tournament.FindDrawByID(match.DrawID);
                    var tpEvent = draw == null ? null : tournament.FindEventByID(draw.EventID);
                    // One match with an unknown draw or event stops the whole loop, and matches
                    // created before it stay on the server, uncounted, since the status shows only
                    // the error.
                    if (draw == null || tpEvent == null)
                        throw new InvalidOperationException($"Draw or event of match {match.ID} not found.");

                    var tag = TournamentConverter.CreateMatchTag(sbTournament, match, tpEvent, draw);
                    // The server is asked for each match, so a second run creates nothing: e.g.
                    // first "3 created, 0 already there", then "0 created, 3 already there".
                    if (await api.GetMatch(tag) != null)
                    {
                        skipped++;
                        continue;
                    }

                    var sbMatch = converter.ConvertMatch(match, TournamentConverter.CreateMatchCategoryString(tpEvent));
                    // The tag is set after conversion because ConvertMatch does not fill it, and
                    // it is what the next upload's lookup finds.
                    sbMatch.Tag = tag;
                    await api.CreateOnTheFlyMatch(sbMatch);
                    created++;
                }
                StatusText.Text = $"{created} matches created on {sbTournament.Name}, {skipped} already there.";
            }
            catch (Exception ex)
            {
                StatusText.Text = "Upload failed: " + ex.Message;
            }
            CloseButton.IsEnabled = true;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
    }
}
