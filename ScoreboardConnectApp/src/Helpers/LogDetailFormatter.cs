using ScoreboardLiveApi;
using System;
using System.Text;

namespace ScoreboardConnectApp.Helpers
{
    public static class LogDetailFormatter
    {
        // Cap raw HTML bodies so a misconfigured API endpoint can't fill the pane with
        // an entire 404 page. Long enough to be useful for diagnosis.
        private const int MaxRawBodyLength = 2000;

        // Walks the InnerException chain for a ScoreboardLiveApiException. Returns a
        // detail string that surfaces the request sent and the response received — the
        // information a developer needs to diagnose failures against
        // api.{domain}. For non-API exceptions, returns the full ToString() dump.
        public static string Format(Exception? exception)
        {
            // Null input yields null despite the non-nullable return type, so callers must check
            // for it.
            if (exception == null) return null!;

            var apiEx = FindApiException(exception);
            if (apiEx != null) return FormatApiException(apiEx);

            return exception.ToString();
        }

        private static ScoreboardLiveApiException? FindApiException(Exception exception)
        {
            // The outermost API exception in the chain wins, even when inner exceptions are also
            // API exceptions.
            for (Exception? e = exception; e != null; e = e.InnerException)
                if (e is ScoreboardLiveApiException apiEx) return apiEx;
            return null;
        }

        private static string FormatApiException(ScoreboardLiveApiException ex)
        {
            var sb = new StringBuilder();

            // The verb is always written as POST; the route is only prefixed when it is known.
            if (!string.IsNullOrEmpty(ex.Route))
                sb.Append("POST ").Append(ex.Route).Append(" → ");
            // Writes both the number and the enum name, for example "404 NotFound".
            sb.Append((int)ex.StatusCode).Append(' ').Append(ex.StatusCode).AppendLine();
            sb.AppendLine();

            sb.AppendLine("SENT:");
            if (ex.RequestParameters is { Count: > 0 })
            {
                foreach (var kvp in ex.RequestParameters)
                    sb.Append("  ").Append(kvp.Key).Append(" = ").AppendLine(kvp.Value ?? string.Empty);
            }
            else
            {
                sb.AppendLine("  (no parameters)");
            }
            sb.AppendLine();

            sb.AppendLine("SERVER RETURNED:");
            // Structured API errors take precedence; the raw body is shown only when there are
            // none.
            if (ex.ScoreboardApiErrors is { Count: > 0 })
            {
                foreach (var err in ex.ScoreboardApiErrors)
                    sb.Append("   - ").AppendLine(err);
            }
            else if (!string.IsNullOrWhiteSpace(ex.RawResponseBody))
            {
                var body = ex.RawResponseBody.Trim();
                if (body.Length > MaxRawBodyLength)
                    body = body[..MaxRawBodyLength] + "…";
                sb.AppendLine(body);
            }
            else
            {
                sb.AppendLine("  (no additional info)");
            }

            // TrimEnd drops the final newline so the result has no trailing blank line.
            return sb.ToString().TrimEnd();
        }
    }
}
