using System;
using System.Windows;
using System.Windows.Data;

namespace SectorRotationApp.Shared.Converters
{
    /// <summary>
    /// Shows the time of a bound date only for intraday timeframes, so daily and longer bars stay
    /// unlabelled.
    /// </summary>
    public class ShowTimeConverter : IMultiValueConverter
    {
        /// <summary>
        /// This needs to return the required display value.
        /// </summary>
        /// <param name="values">Requires an array with a date value as the time, and the timeframe in which we return.</param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string ret = string.Empty;
            DateTime parsedDate;
            if (values[0] != null
                && DateTime.TryParse(values[0].ToString(), out parsedDate)
                && values[1] != null
                && !string.IsNullOrEmpty(values[1].ToString())
                && values[1] != DependencyProperty.UnsetValue
                && int.Parse(values[1].ToString()) > 3)
            {
                // Uses the date's own clock time in 24-hour form, for example 14:05, with no
                // time-zone conversion.
                ret = string.Format("{0:HH:mm}", parsedDate);
            }
            return ret;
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
