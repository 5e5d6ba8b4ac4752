/*
 * Decides whether the algo score circles are Visible or Collapsed from three bound values: an
 * integer algo score, a numeric pivot score and the algo short string. It copies them into a new
 * HeatMapElement and passes that to Helpers.ShouldShowCircles, so the rule lives in one place for
 * both the heat map and this binding. Fewer than three values, or a score that fails to parse,
 * collapses the circles without calling the helper.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using SectorRotationApp.Shared.Code;

namespace SectorRotationApp.Shared.Converters
{
    public class AlgoScoreBadgeVisibilityConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values == null || values.Length < 3)
            {
                return System.Windows.Visibility.Collapsed;
            }

            if (!TryToInt(values[0], out int algoScore))
            {
                return System.Windows.Visibility.Collapsed;
            }

            if (!TryToDouble(values[1], out double pivotScore))
            {
                return System.Windows.Visibility.Collapsed;
            }

            // A null or unset short string becomes an empty string, so the helper never receives
            // null for it.
            string algoShortString = values[2] == null || values[2] == DependencyProperty.UnsetValue
                ? string.Empty
                : values[2].ToString();

            // The element exists only to carry these three values into ShouldShowCircles; it is
            // not kept after the call.
            var element = new Models.HeatMapElement();
            element.AlgoScore = algoScore;
            element.PivotScore = pivotScore;
            element.AlgoShortString = algoShortString;

            return Helpers.ShouldShowCircles(element) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }
        /// <summary>
        /// The binding is one-way; the badge visibility never writes back to its sources.
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new System.NotImplementedException();
        }

        private static bool TryToInt(object value, out int parsed)
        {
            // The out value is reset first so every early return leaves it at 0.
            parsed = 0;

            if (value == null || value == DependencyProperty.UnsetValue)
            {
                return false;
            }

            // NumberStyles.Any with invariant formatting accepts thousands separators, so "1,234"
            // parses to 1234.
            return int.TryParse(
                value.ToString(),
                System.Globalization.NumberStyles.Any,
                CultureInfo.InvariantCulture.NumberFormat,
                out parsed);
        }

        private static bool TryToDouble(object value, out double parsed)
        {
            parsed = 0d;

            if (value == null || value == DependencyProperty.UnsetValue)
            {
                return false;
            }

            // The value is formatted with the invariant culture before being parsed with it, so a
            // boxed double such as 2.5 becomes "2.5" and parses back to 2.5 under any UI culture.
            return double.TryParse(
                System.Convert.ToString(value, CultureInfo.InvariantCulture),
                System.Globalization.NumberStyles.Any,
                CultureInfo.InvariantCulture.NumberFormat,
                out parsed);
        }
    }
}
