/*
 * Builds a display label for a Tournament from its name and its start and end date strings.
 */
using ScoreboardLiveApi;
using System;
using System.Globalization;
using System.Windows.Data;

namespace ScoreboardConnectApp.Helpers
{
    public class TournamentLabelConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null and any non-Tournament value give an empty label.
            if (value is not Tournament t) return string.Empty;

            var from = t.JsonStartDate;
            var to   = t.JsonEndDate;
            // For start S and end E: both set and different gives "Name (S – E)"; only S, or S
            // equal to E, gives "Name (S)"; only E gives "Name (E)"; neither gives just "Name".
            var dates = string.IsNullOrEmpty(from) && string.IsNullOrEmpty(to)
                ? string.Empty
                : string.IsNullOrEmpty(from)
                    ? $" ({to})"
                    : string.IsNullOrEmpty(to) || to == from
                        ? $" ({from})"
                        : $" ({from} – {to})";
            return $"{t.Name}{dates}";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
