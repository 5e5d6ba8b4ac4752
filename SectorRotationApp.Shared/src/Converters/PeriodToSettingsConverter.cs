/*
 * Looks up the SettingsClass for a period from three values: a PeriodSettings holder (0), an asset
 * class name (1) and a relative flag as integer text (2). The lookup key is the asset class id
 * paired with that flag. It returns null when any value is null or unset, or when no entry exists
 * for the key.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using SectorRotationApp.Shared.Models;

namespace SectorRotationApp.Shared.Converters
{
    public class PeriodToSettingsConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            PeriodSettings periodSettings = null;
            int assetClassId = 0;
            bool isRelative = false;
            bool allValuesAvailable = true;   // flag set if all values are o.k.

            if (values[0] != null && values[0] != DependencyProperty.UnsetValue)
            {
                periodSettings = (PeriodSettings)values[0];
            }
            else
            {
                allValuesAvailable = false;
            }
            
            if (values[1] != null && values[1] != DependencyProperty.UnsetValue)
            {
                // The name is resolved against every BbgAssetClass through Enumeration.Parse, and
                // only its Id is used in the key.
                assetClassId = Enumeration.Parse(Enumeration.GetAll<BbgAssetClass>(), values[1].ToString()).Id;
            }
            else
            {
                allValuesAvailable = false;
            }

            if (values[2] != null && values[2] != DependencyProperty.UnsetValue)
            {
                // The text must be an integer: 0 means relative, and any other integer means not
                // relative.
                isRelative = int.Parse(values[2].ToString()) == 0;    
            }
            else
            {
                allValuesAvailable = false;
            }

            if (allValuesAvailable == true)
            {
                SettingsClass settings;

                // For example, asset class id 3 with flag "0" looks up the key (3, true).
                if (periodSettings.periodSettings.TryGetValue(new AssetClassIsRelative(assetClassId, isRelative), out settings))
                {
                    return settings;
                }

                return null;
            }

            return null;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException("Cannot convert back");
        }
    }
}
