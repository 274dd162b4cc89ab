using ScoreboardConnectLib.Helpers;
using System.Text.Json;

namespace ScoreboardConnectLib
{
    /// <summary>
    /// The program's saved settings, kept as JSON.
    /// </summary>
    public class Settings
    {
        public Settings(string url)
        {
            URL = url;
        }

        public string URL { get; set; }
        public int UnitID { get; set; }
        /// <summary>Unit id to the live tournament id chosen for it.</summary>
        public Dictionary<int, int> SelectedTournaments { get; set; } = new();
        /// <summary>Unit id, then TP tournament name, then live court id to TP court id (0 for none).</summary>
        public Dictionary<int, Dictionary<string, Dictionary<int, int>>> CourtSetup { get; set; } = new();
        public bool ShowCountryFlags { get; set; }
        public bool UseCountryInsteadOfClub { get; set; }
        /// <summary>In milliseconds.</summary>
        public int MatchClearDelay { get; set; }
        public ConnectLogger.LogLevels LogLevel { get; set; } = ConnectLogger.LogLevels.Info;
        public string? DebugDirectory { get; set; }

        public static async Task<Settings> Load(string path)
        {
            await using var stream = File.OpenRead(path);
            return await JsonSerializer.DeserializeAsync<Settings>(stream) ?? throw new InvalidDataException("Empty settings file");
        }

        public async Task Save(string path)
        {
            await using var stream = File.Create(path);
            await JsonSerializer.SerializeAsync(stream, this);
        }
    }
}
