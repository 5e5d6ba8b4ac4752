/*
 * Formats a number for display, with fewer decimal places as the magnitude grows. A leading zero
 * is dropped from non-zero results, so values below one start at the decimal point. A null input
 * shows as an empty string.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace SectorRotationApp.Shared.Converters
{
    public class NumberToFormatConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                return string.Empty;
            }
            // Conversion uses the binding culture, so strings are read with that culture's
            // separators.
            double d = System.Convert.ToDouble(value, culture);
            var format = GetFormat(d);
            var rv = d.ToString(format, culture);
            // For example, 0.5 gets format "n5", which gives "0.50000" and then ".50000". Zero
            // keeps "0.000000000", and negatives keep their zero because the text starts with '-'.
            return d == 0 ? rv : rv.TrimStart('0');
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The thresholds are strict, so exactly 10 falls into the "&gt;1" band and gets 4
        /// decimals. 1234.5 gives "n1", which is grouped with separators, while withComma false
        /// gives "F1" with no grouping.
        /// </summary>
        public static string GetFormat(double numberIn, bool withComma = true)
        {
            var numToFormat = 9;
            var absNum = Math.Abs(numberIn);
            if (absNum > 10000)
                numToFormat = 0;
            else if (absNum > 1000)
                numToFormat = 1;
            else if (absNum > 100)
                numToFormat = 2;
            else if (absNum > 10)
                numToFormat = 3;
            else if (absNum > 1)
                numToFormat = 4;
            else if (absNum > 0.1)
                numToFormat = 5;
            else if (absNum > 0.01)
                numToFormat = 6;
            else if (absNum > 0.001)
                numToFormat = 7;
            else
                numToFormat = 9;
            return withComma
                       ? "n" + numToFormat.ToString()
                       : "F" + numToFormat.ToString();
        }
    }
}
