/*
 * Turns a TimeSpan into plain English text for elapsed-time labels.
 */
using System;
using System.Text;

namespace ScoreboardConnectApp.Helpers
{
    internal static class TimeSpanFormatter
    {
        public static string Humanize(TimeSpan span)
        {
            var sb = new StringBuilder();
            if (span.Days    >= 1) sb.AppendFormat("{0} days ",    span.Days);
            if (span.Hours   >= 1) sb.AppendFormat("{0} hours ",   span.Hours);
            if (span.Minutes >= 1) sb.AppendFormat("{0} minutes ", span.Minutes);
            // Seconds are always written, but larger units only when non-zero. For example, 3725 s
            // gives "1 hours 2 minutes 5 seconds" and 0 gives "0 seconds". Milliseconds are
            // dropped and units are always plural.
            sb.AppendFormat("{0} seconds", span.Seconds);
            return sb.ToString();
        }
    }
}
