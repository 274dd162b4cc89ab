using System;
using System.Globalization;
using System.Reflection;

namespace ScoreboardConnectApp.Helpers
{
    public static class AppVersion
    {
        // The informational version of this build without any '+' suffix,
        // or null if the attribute is missing.
        private static readonly string? Raw = ReadInformationalVersion();

        // The version as shown in the title bar; "?" if the attribute is unset.
        public static string Display => Raw ?? "?";

        // Parses major.minor of the version as a number for comparisons; any
        // further parts are left out.
        public static bool TryGetNumeric(out double version)
        {
            version = 0;
            // NumberStyles.Any accepts signs, thousands separators and currency; "3.0.2" gives
            // 3.0 and "3.1" gives 3.1.
            return Raw != null && double.TryParse(
                string.Join('.', Raw.Split('.').Take(2)),
                NumberStyles.Any,
                CultureInfo.InvariantCulture,
                out version);
        }

        private static string? ReadInformationalVersion()
        {
            var attr = Assembly.GetExecutingAssembly()
                               .GetCustomAttribute<AssemblyInformationalVersionAttribute>();
            // Treats an empty attribute the same as a missing one, so Display falls back to "?".
            if (string.IsNullOrEmpty(attr?.InformationalVersion))
            {
                return null;
            }
            // Strip any Git SHA suffix (e.g. "3.0.0+abc1234" → "3.0.0")
            int plusIdx = attr.InformationalVersion.IndexOf('+');
            return plusIdx >= 0
                ? attr.InformationalVersion.Substring(0, plusIdx)
                : attr.InformationalVersion;
        }
    }
}
