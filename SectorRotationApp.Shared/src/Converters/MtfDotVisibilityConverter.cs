/*
 * Decides whether multi-time-frame dots are Visible. At least three values are required. A pivot
 * score at index 0 that is missing, unparseable or not above zero collapses the dots at once. The
 * remaining inputs, up to index 10, are read leniently: absent positions and unparseable entries
 * become an empty string, false or 0. They are packed into a DotEligibilityInput, and
 * DotEligibility.ShouldSuppressDots makes the final call; true means Collapsed.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using SectorRotationApp.Shared.Models;
using TorriZa.Core.Grids;


namespace SectorRotationApp.Shared.Converters
{
    public class MtfDotVisibilityConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
     
            if (values == null || values.Length < 3)
            {
                return Visibility.Collapsed;
            }

            // For example, a pivot of "0" or -1.5 collapses the dots, while "2.5" continues to the
            // eligibility check.
            if (!TryToDouble(values[0], out double pivotScore) || pivotScore <= 0)
            return Visibility.Collapsed;

            

            var statusLabel = ToStringValue(values[1]);
            // The success flag is ignored here; a grey value that cannot be read leaves isGrey
            // false.
            TryToBool(values[2], out bool isGrey);
            // The length guards let a binding supply anywhere from 3 to 11 values; any missing
            // position takes its default.
            double trendPowerVelocity = values.Length > 3 ? ToDouble(values[3]) : 0;
            // An optional flag is true only when it is present, parses and is true.
            bool isGain = values.Length > 4 && TryToBool(values[4], out var gainFlag) && gainFlag;
            bool isGreyGain = values.Length > 5 && TryToBool(values[5], out var greyGainFlag) && greyGainFlag;
            double high = values.Length > 6 ? ToDouble(values[6]) : 0;
            double low = values.Length > 7 ? ToDouble(values[7]) : 0;
            double close = values.Length > 8 ? ToDouble(values[8]) : 0;
            double maxSizeBeforeSplit = values.Length > 9 ? ToDouble(values[9]) : 0;
            double algoSize = values.Length > 10 ? ToDouble(values[10]) : 0;

            var eligibilityInput = new DotEligibilityInput
            {
                StatusLabel = statusLabel,
                IsGrey = isGrey,
                TrendPowerVelocity = trendPowerVelocity,
                IsGain = isGain,
                IsGreyGain = isGreyGain,
                High = high,
                Low = low,
                Close = close,
                MaxSizeBeforeSplit = maxSizeBeforeSplit,
                AlgoSize = algoSize
            };

            return DotEligibility.ShouldSuppressDots(eligibilityInput) ? Visibility.Collapsed : Visibility.Visible;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException("Cannot convert back");
        }

        private static string ToStringValue(object value)
        {
            if (value == null || value == DependencyProperty.UnsetValue)
                return string.Empty;
            return value.ToString();
        }

        /// <summary>
        /// A parse failure folds to 0, so a bad value cannot be told apart from a real zero.
        /// </summary>
        private static double ToDouble(object value)
        {
            if (!TryToDouble(value, out var parsed))
                return 0;
            return parsed;
        }

        private static bool TryToDouble(object value, out double parsed)
        {
            parsed = 0d;
            if (value == null || value == DependencyProperty.UnsetValue)
                return false;

            // Formatting and parsing both use the invariant culture, so a boxed 1.5 becomes "1.5"
            // and parses back to 1.5 under any culture.
            return double.TryParse(
                global::System.Convert.ToString(value, CultureInfo.InvariantCulture),
                NumberStyles.Any,
                CultureInfo.InvariantCulture.NumberFormat,
                out parsed);
        }

        private static bool TryToBool(object value, out bool parsed)
        {
            parsed = false;
            if (value == null || value == DependencyProperty.UnsetValue)
                return false;

            // A boxed bool is taken as is; anything else is parsed from its text, which
            // bool.TryParse matches case-insensitively, such as "True" or "false".
            if (value is bool b)
            {
                parsed = b;
                return true;
            }

            return bool.TryParse(value.ToString(), out parsed);
        }
    }
}
