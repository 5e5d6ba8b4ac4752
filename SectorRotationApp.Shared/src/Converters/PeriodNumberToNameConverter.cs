using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

using SectorRotationApp.Shared.Models;

namespace SectorRotationApp.Shared.Converters
{
    /// <summary>
    /// Turns a period index into its upper-case short name, or an explicit override name when a
    /// third value is bound.
    /// </summary>
    public class PeriodNumberToNameConverter : IMultiValueConverter
    {
        /// <summary>
        /// This needs to return the value you want displayed.
        /// </summary>
        /// <param name="values">An array, containing the index, and if needed a list of period models.</param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            int period;
            // A missing or non-numeric index becomes 0, which makes every branch below return an
            // empty string.
            if (!int.TryParse(values[0].ToString(), out period))
            {
                period = 0;
            }

            PeriodBase[] periodModels = null;
            string ret = string.Empty;

            // The cast throws if the second binding delivers anything other than a PeriodBase
            // array.
            if (values[1] != null && values[1] != DependencyProperty.UnsetValue) periodModels = (PeriodBase[])values[1];

            if (period != 0
                && values.GetUpperBound(0) == 2
                && values[2] != null
                && values[2] != DependencyProperty.UnsetValue)
            {
                ret = values[2].ToString();

                // An override of "0" falls back to the model name; the index must be a valid array
                // position or this throws.
                if (ret == "0" && periodModels != null && period > 0)
                {
                    return periodModels[period].periodShortName.ToUpper();
                }
                if (!string.IsNullOrEmpty(ret)) return ret.Trim().ToUpper();
                return string.Empty;
            }

            // Only taken when exactly two values are bound; with a third value present but null or
            // unset, nothing is shown.
            if (period != 0
                && values.GetUpperBound(0) == 1
                && periodModels != null)
            {
                return periodModels[period].periodShortName.ToUpper();
            }
            return string.Empty;
        }

        /// <summary>
        /// This does nothing for mult-value converters, as you take the whole lot.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="targetTypes"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException("Cannot convert back");
        }
    }
}
