/*
 * Picks a pure red or blue brush for a slider from a gain flag, a grey flag and a reverse-to-blue
 * flag. In grey mode, three optional numbers can override the choice: two line levels and a
 * current level. The brush is then blue when the current level is at least as close to the upper
 * line as to the lower, and red otherwise.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace SectorRotationApp.Shared.Converters
{
    public class SliderColourConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Missing values are treated as grey with no reversal, which gives red.
            if (values == null || values.Length < 3)
            {
                return GetColourFromPivotNumber(isGain: true, isGrey: true, isReversingToBlue: false);
            }

            // Unset, null or unparseable flags fall back to these defaults instead of throwing.
            bool isGain = TryParseBool(values[0], defaultValue: true);
            bool isGrey = TryParseBool(values[1], defaultValue: true);
            bool isReversingToBlue = TryParseBool(values[2], defaultValue: false);

            // The line positions are only checked in grey mode. When they are incomplete, the
            // choice falls through to the flag mapping.
            if (isGrey)
            {
                bool? isNearTopLine = GetIsNearTopLine(values);
                if (isNearTopLine.HasValue)
                {
                    return isNearTopLine.Value
                        ? new SolidColorBrush(Color.FromRgb(0, 0, 255))
                        : new SolidColorBrush(Color.FromRgb(255, 0, 0));
                }
            }

            return GetColourFromPivotNumber(isGain, isGrey, isReversingToBlue);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException("Cannot convert back");
        }

        private static bool TryParseBool(object value, bool defaultValue)
        {
            if (value == null || value == System.Windows.DependencyProperty.UnsetValue) return defaultValue;
            bool parsed;
            return bool.TryParse(value.ToString(), out parsed) ? parsed : defaultValue;
        }

        private static bool? GetIsNearTopLine(object[] values)
        {
            // Needs six values, all three parsing as numbers, and neither line equal to zero,
            // which is treated as "no line". Otherwise it returns null so the caller uses the
            // flags.
            if (values.Length < 6) return null;
            if (!TryParseDouble(values[3], out double firstLine)) return null;
            if (!TryParseDouble(values[4], out double secondLine)) return null;
            if (!TryParseDouble(values[5], out double currentLine)) return null;
            if (firstLine == 0d || secondLine == 0d) return null;

            double upperLine = Math.Max(firstLine, secondLine);
            double lowerLine = Math.Min(firstLine, secondLine);
            double distanceToTop = Math.Abs(upperLine - currentLine);
            double distanceToBottom = Math.Abs(currentLine - lowerLine);
            return distanceToTop <= distanceToBottom;
        }

        private static bool TryParseDouble(object value, out double parsed)
        {
            parsed = 0d;
            if (value == null || value == System.Windows.DependencyProperty.UnsetValue) return false;
            // Text is produced and parsed with the invariant culture, so a decimal point always
            // means '.', whatever the UI culture is.
            return double.TryParse(System.Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out parsed);
        }

        /// <summary>
        /// In grey mode the reverse flag picks blue, otherwise red. Outside grey mode a gain gives
        /// red and a loss gives blue.
        /// </summary>
        private System.Windows.Media.Brush GetColourFromPivotNumber(bool isGain, bool isGrey, bool isReversingToBlue)
        {
            Color actualColour;

            if (isGrey)
            {
                actualColour = isReversingToBlue
                    ? Color.FromRgb(0, 0, 255)
                    : Color.FromRgb(255, 0, 0);
            }
            else
            {
                actualColour = isGain
                    ? Color.FromRgb(255, 0, 0)
                    : Color.FromRgb(0, 0, 255);
            }

            return new SolidColorBrush(actualColour);
        }
    }
}
