/*
 * Builds a chart title from a relative-line flag, a ticker, a relative code, a sector name and a
 * period number. Each optional piece is left blank when its value is null, empty or unset. The
 * period number is turned into a label from a fixed table. The pieces are always joined with
 * single spaces, so missing parts leave extra spaces rather than being removed.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Data;

namespace SectorRotationApp.Shared.Converters
{
    public class GridTitleConverter : IMultiValueConverter
    {
        /// <summary>
        /// Maps period numbers 1–6 to title words. Numbers not listed here give a blank period.
        /// </summary>
        private readonly List<KeyValuePair<int, string>> Periods = new List<KeyValuePair<int, string>>() {
                    new KeyValuePair<int, string>(1, "MONTHLY"),
                    new KeyValuePair<int, string>(2, "WEEKLY"),
                    new KeyValuePair<int, string>(3, "DAILY"),
                    new KeyValuePair<int, string>(4, "240"),
                    new KeyValuePair<int, string>(5, "120"),
                    new KeyValuePair<int, string>(6, "5")
        };

        /// <summary>
        /// This needs to return the value you want displayed.
        /// </summary>
        /// <param name="values"></param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            bool isRelativeLineDisplayed;
            // When the flag does not parse it stays false, so the title says "Absolute" and leaves
            // out the relative code. A null values[0] is not checked before ToString.
            bool.TryParse(values[0].ToString(), out isRelativeLineDisplayed);

            // The only input that makes the whole title empty is an unset ticker; a null ticker
            // still produces a title.
            if (values[1] == null || values[1] != DependencyProperty.UnsetValue)
            {
                string ticker = string.Empty;
                string relativeCode = string.Empty;
                string sector = string.Empty;
                string period = string.Empty;

                if (values[1] != null && !string.IsNullOrEmpty(values[1].ToString()) && values[1] != DependencyProperty.UnsetValue) ticker = values[1].ToString();
                if (values[2] != null && !string.IsNullOrEmpty(values[2].ToString()) && values[2] != DependencyProperty.UnsetValue) relativeCode = values[2].ToString();
                if (values[3] != null && !string.IsNullOrEmpty(values[3].ToString()) && values[3] != DependencyProperty.UnsetValue) sector = values[3].ToString();
                if (values[4] != null && !string.IsNullOrEmpty(values[4].ToString()) && values[4] != DependencyProperty.UnsetValue)
                {
                    // values[4] must hold a boxed int; this is a cast, not a parse. Zero is
                    // treated as 3, so an unset period shows "DAILY".
                    int periodNumber = (int)values[4];
                    if (periodNumber == 0) periodNumber = 3;
                    for (int i = 0; i < Periods.Count; i++)
                    {
                        if (Periods[i].Key == periodNumber)
                        {
                            period = Periods[i].Value;
                            break;
                        }
                    }
                }

                // For example, ticker "ABC", period 3, relative true, code "XYZ" and sector
                // "Energy" give "ABC DAILY Relative XYZ in Energy". With relative false and no
                // sector, the result is "ABC DAILY Absolute  " with trailing spaces.
                return ticker + " " + period + " " +
                       (isRelativeLineDisplayed ? "Relative" : "Absolute") + " " +
                       (isRelativeLineDisplayed ? relativeCode : string.Empty) + " " +
                       (!string.IsNullOrEmpty(sector) ? "in " + sector : string.Empty);
            }
            return string.Empty;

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
