namespace TP
{
    /// <summary>
    /// Turns Tournament Planner matches into live scoring matches and makes the tags that tie the
    /// two together.
    /// </summary>
    public class TournamentConverter
    {
        private const string TagPrefix = "TP";

        public class ConvertOptions
        {
            public string BaseUrl { get; set; } = string.Empty;
            public bool ShowCountryFlag { get; set; }
            public bool UseCountryInsteadOfClub { get; set; }
        }

        private readonly ConvertOptions m_options;

        public TournamentConverter(ConvertOptions options)
        {
            m_options = options;
        }

        /// <summary>
        /// Holds the live tournament, event, draw and match ids, e.g. "TP:101:1:2:7", so a match
        /// moved to another draw or event gets another tag.
        /// </summary>
        public static string CreateMatchTag(ScoreboardLiveApi.Tournament sbTournament, Match match, Event tpEvent, Draw draw) =>
            $"{TagPrefix}:{sbTournament.TournamentID}:{tpEvent.ID}:{draw.ID}:{match.ID}";

        public static int ExtractMatchIDFromTag(string tag)
        {
            var parts = tag.Split(':');
            if (parts.Length != 5 || parts[0] != TagPrefix || !parts.Skip(1).All(p => int.TryParse(p, out _)))
                throw new FormatException($"Not a match tag: {tag}");
            return int.Parse(parts[4]);
        }

        public static string CreateMatchCategoryString(Event tpEvent) => tpEvent.Name;

        public ScoreboardLiveApi.Match ConvertMatch(Match match, string category)
        {
            var (team1Player1Name, team1Player1Team, team1Player2Name, team1Player2Team) = ConvertEntry(match.Entries.Item1);
            var (team2Player1Name, team2Player1Team, team2Player2Name, team2Player2Team) = ConvertEntry(match.Entries.Item2);
            return new ScoreboardLiveApi.Match
            {
                Category = category,
                Team1Player1Name = team1Player1Name,
                Team1Player1Team = team1Player1Team,
                Team1Player2Name = team1Player2Name,
                Team1Player2Team = team1Player2Team,
                Team2Player1Name = team2Player1Name,
                Team2Player1Team = team2Player1Team,
                Team2Player2Name = team2Player2Name,
                Team2Player2Team = team2Player2Team,
                Umpire = match.Umpire == null ? string.Empty : MakeOfficialString(match.Umpire),
                ServiceJudge = match.ServiceJudge == null ? string.Empty : MakeOfficialString(match.ServiceJudge),
                Team1Flag = MakeFlagString(match.Entries.Item1),
                Team2Flag = MakeFlagString(match.Entries.Item2),
            };
        }

        /// <summary>
        /// Name and team of each player; the team is the club, or the country with
        /// UseCountryInsteadOfClub. The second player stays empty for singles.
        /// </summary>
        public (string player1Name, string player1Team, string player2Name, string player2Team) ConvertEntry(Entry? entry) =>
            (entry?.Player1.Name ?? string.Empty, Team(entry?.Player1), entry?.Player2?.Name ?? string.Empty, Team(entry?.Player2));

        public string MakeOfficialString(Player official) => official.Name;

        /// <summary>The first player's country code, or empty without ShowCountryFlag.</summary>
        public string MakeFlagString(Entry? entry) =>
            m_options.ShowCountryFlag ? entry?.Player1.Country ?? string.Empty : string.Empty;

        private string Team(Player? player) =>
            (m_options.UseCountryInsteadOfClub ? player?.Country : player?.Club) ?? string.Empty;
    }
}
