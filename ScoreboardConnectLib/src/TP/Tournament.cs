/*
 * Holds a TP tournament as plain data filled by JSON deserialization: lists of courts, events,
 * draws and matches that refer to each other by integer ids. The Find methods resolve those ids by
 * linear search and return null when nothing matches, so callers must handle a dangling DrawID or
 * EventID.
 */
namespace TP
{
    /// <summary>
    /// A tournament as Tournament Planner serves it over its network link.
    /// </summary>
    public class Tournament
    {
        public TournamentSettings? TournamentSettings { get; set; }
        public List<Court> Courts { get; set; } = new();
        public List<Event> Events { get; set; } = new();
        public List<Draw> Draws { get; set; } = new();
        public List<Match> Matches { get; set; } = new();

        /// <summary>
        /// With duplicate ids, the first item in list order is returned.
        /// </summary>
        public Court? FindCourtByID(int id) => Courts.FirstOrDefault(c => c.ID == id);

        public Match? FindMatchByID(int id) => Matches.FirstOrDefault(m => m.ID == id);

        public Draw? FindDrawByID(int id) => Draws.FirstOrDefault(d => d.ID == id);

        public Event? FindEventByID(int id) => Events.FirstOrDefault(e => e.ID == id);
    }

    public class TournamentSettings
    {
        public string TournamentName { get; set; } = string.Empty;
    }

    public class Location
    {
        public string Name { get; set; } = string.Empty;
    }

    public class Court
    {
        public int ID { get; set; }
        public string Name { get; set; } = string.Empty;
        public Location Location { get; set; } = new();
        /// <summary>The match on the court; 0 when the court is free.</summary>
        public int TpMatchID { get; set; }
    }

    public class Event
    {
        public int ID { get; set; }
        public string Name { get; set; } = string.Empty;
    }

    public class Draw
    {
        public int ID { get; set; }
        public int EventID { get; set; }
        public string Name { get; set; } = string.Empty;
    }

    public class Player
    {
        public string Name { get; set; } = string.Empty;
        public string? Club { get; set; }
        public string? Country { get; set; }
    }

    /// <summary>One player, or two in doubles.</summary>
    public class Entry
    {
        public Player Player1 { get; set; } = new();
        public Player? Player2 { get; set; }
    }

    /// <summary>
    /// Inherits winner, status and set scores, so one object carries both the pairing and the
    /// result sent back to TP.
    /// </summary>
    public class Match : Data.PlayerMatchData
    {
        public int ID { get; set; }
        public int DrawID { get; set; }
        /// <summary>
        /// Stored as a tuple with fields Item1 and Item2, which NetworkClient's field-including
        /// options keep, and either entry may be null, which the converter turns into empty names.
        /// </summary>
        public (Entry? Item1, Entry? Item2) Entries { get; set; }
        public Player? Umpire { get; set; }
        public Player? ServiceJudge { get; set; }
    }
}
