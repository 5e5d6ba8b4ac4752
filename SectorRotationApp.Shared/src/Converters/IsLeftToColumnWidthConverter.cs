using System;
using System.Windows.Media;
using System.Windows.Data;

namespace SectorRotationApp.Shared.Converters
{
    /// <summary>
    /// Gives teal when the left-to flag matches the column-width flag and grey when they differ.
    /// </summary>
    [ValueConversion(typeof(bool), typeof(bool))]
    public class IsLeftToColumnWidthConverter : IMultiValueConverter
    {

        /// <summary>
        /// This needs to return the required colour.
        /// </summary>
        /// <param name="values">The left-to flag, and then the column width flag.</param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            bool isLeftTo;
            // Either value falling back to true on a failed parse keeps a missing value from
            // flipping the colour to grey by itself.
            if (!bool.TryParse(values[0].ToString(), out isLeftTo)) isLeftTo = true;


            bool columnWidth;
            if (!bool.TryParse(values[1].ToString(), out columnWidth)) columnWidth = true;

            // & and && give the same result on bools here; the test is simply whether both flags
            // are equal.
            if (isLeftTo & columnWidth || !isLeftTo && !columnWidth) return new SolidColorBrush(Color.FromRgb(0, 188, 212));
            return new SolidColorBrush(Color.FromRgb(114, 114, 114));
        }

        /// <summary>
        /// This does nothing for multi-value converters, as you take the whole lot.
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
