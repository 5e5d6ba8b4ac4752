using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Data;

namespace SectorRotationApp.Shared.Converters
{
    /// <summary>
    /// Same match-means-teal rule as the column-width converter, but a null or unset second value
    /// counts as true.
    /// </summary>
    [ValueConversion(typeof(bool), typeof(bool))]
    public class IsLeftToColourConverter : IMultiValueConverter
    {

        /// <summary>
        /// This needs to return the required colour.
        /// </summary>
        /// <param name="values">The left-to flag, and then the expand columns flag.</param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            bool isLeftTo;
            if (!bool.TryParse(values[0].ToString(), out isLeftTo)) isLeftTo = true;


            // Starting at true gives the default when the parse is skipped; a failed parse also
            // resets it to true.
            bool expandColumns = true;
            if (values[1] != null && values[1] != DependencyProperty.UnsetValue && !bool.TryParse(values[1].ToString(), out expandColumns)) expandColumns = true;

            // Equal flags give teal RGB 0,188,212 and differing flags give grey 114,114,114.
            if (isLeftTo & expandColumns || !isLeftTo && !expandColumns) return new SolidColorBrush(Color.FromRgb(0, 188, 212));
            return new SolidColorBrush(Color.FromRgb(114, 114, 114));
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
