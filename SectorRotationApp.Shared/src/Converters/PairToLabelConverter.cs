/*
 * Builds a pair label from three strings: the sector offset bench (0), the pair (1) and the sector
 * bench (2). Without a sector bench, the plain pair text is shown. Otherwise the label joins
 * offset and bench, so "A" and "B" give "A / B".
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace SectorRotationApp.Shared.Converters
{
    public class PairToLabelConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            string SectorOffSetBench = null;
            string Pair = null;
            string SectorBench = null;

            // An unset entry stays null. A null offset with bench "B" therefore yields " / B",
            // because concatenation treats null as empty.
            if (values[0] != DependencyProperty.UnsetValue)
            {
                SectorOffSetBench = (string)values[0];
            }

            if (values[1] != DependencyProperty.UnsetValue)
            {
                Pair = (string)values[1];
            }


            if (values[2] != DependencyProperty.UnsetValue)
            {
                SectorBench = (string)values[2];
            }


            if (string.IsNullOrEmpty(SectorBench))
            {
                return Pair;
            }

            return SectorOffSetBench + " / " + SectorBench;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException("Cannot convert back");
        }
    }
}
