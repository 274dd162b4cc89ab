/*
 * Fetches a remote JSON version record over HTTP and compares its numbers with the version given
 * to the constructor. The result is one of four outcomes: the app must update, should update, is
 * up to date, or the check failed. CheckAsync does the request and parsing, then hands the record
 * to Compare.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ScoreboardConnectApp.Helpers;

public class UpdateChecker
{
    private const string DefaultUrl = "https://www.scoreboardlive.se/assets/connect/version.json";

    private readonly string url;
    private readonly double currentVersion;
    private readonly HttpClient client = new();

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private class RemoteVersion
    {
        [JsonPropertyName("latest_version")]
        public string? LatestVersion { get; set; }

        [JsonPropertyName("min_supported_version")]
        public string? MinSupportedVersion { get; set; }
    }

    public UpdateChecker(double currentVersion, string? url = null)
    {
        this.currentVersion = currentVersion;
        // A null url falls back to the built-in default address.
        this.url = url ?? DefaultUrl;
    }

    public async Task<UpdateStatus> CheckAsync(CancellationToken cancellationToken = default)
    {
        // Any exception, including cancellation through the token or malformed JSON, becomes
        // CheckFailed instead of propagating.
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            using var response = await client.SendAsync(request, cancellationToken);
            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            var remote = await JsonSerializer.DeserializeAsync<RemoteVersion>(stream, JsonOptions, cancellationToken);
            if (remote == null)
            {
                return UpdateStatus.CheckFailed;
            }

            return Compare(remote);
        }
        catch
        {
            return UpdateStatus.CheckFailed;
        }
    }

    private UpdateStatus Compare(RemoteVersion remote)
    {
        // The minimum is checked first, so MustUpdate wins over ShouldUpdate. For example, current
        // 1.2 with minimum "1.5" gives MustUpdate. A missing or unparseable field is skipped.
        if (double.TryParse(remote.MinSupportedVersion, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var minSupported)
            && minSupported > currentVersion)
        {
            return UpdateStatus.MustUpdate;
        }

        if (double.TryParse(remote.LatestVersion, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var latest)
            && latest > currentVersion)
        {
            return UpdateStatus.ShouldUpdate;
        }

        // Reached when neither field parses to a value above the current version.
        return UpdateStatus.UpToDate;
    }
}
