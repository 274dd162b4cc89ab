// Replacement of the outside ScoreboardLiveApi client library: the HTTP client of the live scoring
// server. Every call is POST {baseUrl}/api/<route> with form fields and a JSON answer.
using System.Text.Json;

namespace ScoreboardLiveApi
{
    public class ApiHelper
    {
        private static readonly HttpClient Client = new();
        private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
        private readonly string m_baseUrl;

        public ApiHelper(string baseUrl)
        {
            m_baseUrl = baseUrl.TrimEnd('/');
        }

        public Task<Device> RegisterDevice(string activationCode) =>
            Post<Device>("device/register", new() { ["activationcode"] = activationCode });

        public Task<Unit> GetUnit(Device device) => Post<Unit>("unit", Fields(device));

        public Task<List<Tournament>> GetTournaments(Device device) => Post<List<Tournament>>("tournaments", Fields(device));

        public Task<List<Court>> GetCourts(Device device) => Post<List<Court>>("courts", Fields(device));

        public Task<List<MatchExtended>> FindMatchByTag(Device device, string tag) =>
            Post<List<MatchExtended>>("match/find", Fields(device, ("tag", tag)));

        public Task<MatchExtended> CreateOnTheFlyMatch(Device device, Tournament tournament, Match match) =>
            Post<MatchExtended>("match/create", MatchFields(Fields(device, ("tournamentid", tournament.TournamentID.ToString())), match));

        public Task<MatchExtended> UpdateMatch(Device device, Match match) =>
            Post<MatchExtended>("match/update", MatchFields(Fields(device), match));

        public Task AssignMatchToCourt(Device device, Match match, Court court) =>
            Post<JsonElement>("court/assign", Fields(device, ("courtid", court.CourtID.ToString()), ("matchid", match.MatchID.ToString())));

        public Task ClearCourt(Device device, Court court) =>
            Post<JsonElement>("court/clear", Fields(device, ("courtid", court.CourtID.ToString())));

        private static Dictionary<string, string?> Fields(Device device, params (string Key, string? Value)[] fields)
        {
            var result = new Dictionary<string, string?> { ["devicecode"] = device.DeviceCode };
            foreach (var (key, value) in fields)
                result[key] = value;
            return result;
        }

        /// <summary>
        /// Each match property that has a value goes as a field named in lower case, e.g.
        /// team1player1name.
        /// </summary>
        private static Dictionary<string, string?> MatchFields(Dictionary<string, string?> fields, Match match)
        {
            foreach (var property in JsonSerializer.SerializeToElement(match, JsonOptions).EnumerateObject())
            {
                if (property.Value.ValueKind != JsonValueKind.Null)
                    fields[property.Name.ToLowerInvariant()] = property.Value.ToString();
            }
            return fields;
        }

        private async Task<T> Post<T>(string route, Dictionary<string, string?> fields)
        {
            using var content = new FormUrlEncodedContent(fields);
            using var response = await Client.PostAsync($"{m_baseUrl}/api/{route}", content);
            var body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                var errors = new List<string>();
                try
                {
                    using var document = JsonDocument.Parse(body);
                    if (document.RootElement.TryGetProperty("errors", out var list))
                        errors.AddRange(list.EnumerateArray().Select(e => e.ToString()));
                }
                catch (JsonException)
                {
                    // Not JSON, e.g. an HTML error page: the raw body tells the rest.
                }
                throw new ScoreboardLiveApiException(route, response.StatusCode, fields, errors, body);
            }
            return JsonSerializer.Deserialize<T>(body, JsonOptions)!;
        }
    }
}
