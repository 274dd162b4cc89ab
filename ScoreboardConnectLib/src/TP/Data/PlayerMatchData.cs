namespace TP.Data
{
    /// <summary>
    /// The result part of a match: winner, score status, the set scores and the match figures.
    /// </summary>
    public class PlayerMatchData
    {
        public enum Winners { None, EntryOne, EntryTwo }

        public enum ScoreStatusValue { None, Retired, WalkOver, Disqualification }

        public Winners Winner { get; set; }
        public ScoreStatusValue ScoreStatus { get; set; }
        public int Shuttles { get; set; }
        /// <summary>In minutes.</summary>
        public int Duration { get; set; }
        /// <summary>Sets[set - 1][team - 1], five sets of two scores.</summary>
        public int[][] Sets { get; set; } = Enumerable.Range(0, 5).Select(_ => new int[2]).ToArray();

        public void SetScore(int set, int team, int score)
        {
            Sets[set - 1][team - 1] = score;
        }
    }
}
