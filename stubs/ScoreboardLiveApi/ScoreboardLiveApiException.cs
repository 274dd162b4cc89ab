// Replacement of the outside ScoreboardLiveApi client library: the error of a failed server call.
using System.Net;

namespace ScoreboardLiveApi
{
    public class ScoreboardLiveApiException : Exception
    {
        public ScoreboardLiveApiException(string route, HttpStatusCode statusCode, Dictionary<string, string?> requestParameters, List<string> errors, string? rawResponseBody)
            : base($"{route}: {(errors.Count > 0 ? string.Join(", ", errors) : $"{(int)statusCode} {statusCode}")}")
        {
            Route = route;
            StatusCode = statusCode;
            RequestParameters = requestParameters;
            ScoreboardApiErrors = errors;
            RawResponseBody = rawResponseBody;
        }

        public string Route { get; }
        public HttpStatusCode StatusCode { get; }
        public Dictionary<string, string?> RequestParameters { get; }
        public List<string> ScoreboardApiErrors { get; }
        public string? RawResponseBody { get; }
    }
}
