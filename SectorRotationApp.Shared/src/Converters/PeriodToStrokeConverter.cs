/*
 * Chooses a stroke brush by comparing two period values. Equal periods give light grey (220, 220,
 * 220); different ones give dark slate (59, 80, 90).
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace SectorRotationApp.Shared.Converters
{
    public class PeriodToStrokeConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            int result1;
            // Text that is not an integer counts as 3, so "abc" paired with "3" compares equal and
            // gets the light grey stroke.
            if(!int.TryParse(values[0].ToString(), out result1))
            {
                result1 = 3;
            }
            int result2;
            if (!int.TryParse(values[1].ToString(), out result2))
            {
                result2 = 3;
            }
            if (result1 == result2)
            {
                return new SolidColorBrush(Color.FromRgb(220, 220, 220));
            }
            else
            {
                return new SolidColorBrush(Color.FromRgb(59, 80, 90));
            }
            
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException("Cannot convert back");
        }
    }
}
