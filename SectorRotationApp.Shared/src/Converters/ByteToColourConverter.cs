/*
 * Turns four bound values into a red or blue brush whose lightness comes from a number: the first
 * flag picks blue for true and red for false, and the second value is the number. When the third
 * flag is set, the fourth flag picks the hue instead and the lightness is kept in a pale band. Any
 * input that does not fit gives a transparent brush.
 */
using System;
using System.Windows.Media;
using System.Windows.Data;

namespace SectorRotationApp.Shared.Converters
{
    public class ByteToColourConverter : IMultiValueConverter
    {

        /// <summary>
        /// This needs to return the required colour.
        /// </summary>
        /// <param name="values"></param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Order is fixed: [0] gain flag, [1] a value whose text parses as a number, [2] grey
            // flag, [3] reverse-to-blue flag. A wrong type or fewer than four items skips straight
            // to the transparent result.
            if (values.Length >= 4
                && values[0] is bool
                && values[1] != null
                && values[2] is bool
                && values[3] is bool)
            {
                bool isGain = (bool)values[0];
                bool isGrey = (bool)values[2];
                bool isReversingToBlue = (bool)values[3];

                double colourValues;
                if (double.TryParse(values[1].ToString(), out colourValues))
                {
                    if (isGrey)
                    {
                        // In grey mode the gain flag is overridden, so the hue depends only on the
                        // reverse-to-blue flag, and the clamp to 195–245 keeps the colour close to
                        // white.
                        isGain = isReversingToBlue;
                        colourValues = Clamp(colourValues, 195, 245);
                    }
                    else
                    {
                        colourValues = Clamp(colourValues, 5, 245);
                    }

                    // The clamped value becomes the two non-saturated channels, so a larger value
                    // gives a paler colour. For example, 37.9 with gain gives RGB(37,37,255), and
                    // 300 with loss clamps to RGB(255,245,245).
                    byte convertedNumber = (byte)Math.Floor(Math.Abs(colourValues));
                    return new SolidColorBrush(
                        isGain
                            ? Color.FromRgb(convertedNumber, convertedNumber, 255)
                            : Color.FromRgb(255, convertedNumber, convertedNumber)
                        );
                }
            }
            // Also reached when values[1] does not parse as a double.
            return new SolidColorBrush(Colors.Transparent);
        }

        private static double Clamp(double value, double min, double max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        /// <summary>
        /// This does nothing for mult-value converters, as you take the whole lot.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="targetTypes"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException("Cannot convert back");
        }
    }
}
