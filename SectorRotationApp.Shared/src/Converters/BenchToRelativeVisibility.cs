using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace SectorRotationApp.Shared.Converters
{
    /// <summary>
    /// Returns true when a bench is selected, unless the second value is true;
    /// a selected bench with an asset class id of at most 11 always returns true.
    /// </summary>
    public class BenchToRelativeVisibility : IMultiValueConverter
    {
        /// <summary>
        /// The target type must be bool or this throws. The three checks run in order, and later
        /// ones override earlier ones.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (targetType != typeof(bool))
                throw new InvalidOperationException("The target must be a Bool");

            bool val = false;

            //For Bench
            if (values[0] != null && values[0] != DependencyProperty.UnsetValue && !string.IsNullOrWhiteSpace(values[0].ToString()))
            {
                val = true;
            }

            //For XZZY
            if (values[1] != null && values[1] != DependencyProperty.UnsetValue && (bool)values[1] == true)
            {
                val = false;
            }

            //For FXBasket
            if (values[2] != null && values[0] != DependencyProperty.UnsetValue && values[2] != DependencyProperty.UnsetValue && values[0] != null
                && !string.IsNullOrWhiteSpace(values[0].ToString()) && (int)values[2] <= 11)
            {
                val = true;
            }

            return val;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException("Cannot convert back");
        }
    }
}
