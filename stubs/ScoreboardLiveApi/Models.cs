// Replacement of the outside ScoreboardLiveApi client library: the data it exchanges with the live
// scoring server, with only the members this program uses.
using System.Globalization;
using System.Text.Json.Serialization;

namespace ScoreboardLiveApi
{
    public class Device
    {
        public int UnitID { get; set; }
        public string DeviceCode { get; set; } = string.Empty;
    }

    public class Unit
    {
        public int UnitID { get; set; }
        public string Name { get; set; } = string.Empty;
    }

    public class Tournament
    {
        public int TournamentID { get; set; }
        public string Name { get; set; } = string.Empty;
        public string? JsonStartDate { get; set; }
        public string? JsonEndDate { get; set; }
    }

    public class Venue
    {
        public string Name { get; set; } = string.Empty;
    }

    public class Court
    {
        public int CourtID { get; set; }
        public string Name { get; set; } = string.Empty;
        public Venue? Venue { get; set; }
    }

    public class Match
    {
        public int MatchID { get; set; }
        public string? Tag { get; set; }
        public string? Category { get; set; }
        public string? Team1Player1Name { get; set; }
        public string? Team1Player1Team { get; set; }
        public string? Team1Player2Name { get; set; }
        public string? Team1Player2Team { get; set; }
        public string? Team2Player1Name { get; set; }
        public string? Team2Player1Team { get; set; }
        public string? Team2Player2Name { get; set; }
        public string? Team2Player2Team { get; set; }
        public string? Umpire { get; set; }
        public string? ServiceJudge { get; set; }
        public string? Team1Flag { get; set; }
        public string? Team2Flag { get; set; }

        public override string ToString() => $"{MatchID} ({Tag})";
    }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum Special { Retired, WalkOver, Disqualified }

    /// <summary>
    /// A match with its score. Sets is read as Sets[set][team], set 1 to 5 and team 1 or 2; index
    /// 0 of each is unused.
    /// </summary>
    public class MatchExtended : Match
    {
        public string? Status { get; set; }
        public int[][] Sets { get; set; } = Enumerable.Range(0, 6).Select(_ => new int[3]).ToArray();
        public Special? Special { get; set; }
        public int BallCount { get; set; }
        public string? JsonFirstPoint { get; set; }
        public string? JsonLastPoint { get; set; }

        [JsonIgnore]
        public DateTime FirstPoint => DateTime.Parse(JsonFirstPoint!, CultureInfo.InvariantCulture);
        [JsonIgnore]
        public DateTime LastPoint => DateTime.Parse(JsonLastPoint!, CultureInfo.InvariantCulture);
    }
}
