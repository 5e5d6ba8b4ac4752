/*
 * Produces the heat map rows for one ticker and pair across time frames. It reads five bound
 * values: the ticker (0), a shared dictionary keyed by ticker, pair and time frame (1), the active
 * time frame as integer text (2), the pair (3) and the current time of day (4). If any of them is
 * unset, empty or unparseable, it returns null. Otherwise it returns the matching elements ordered
 * by timePeriod, newest first. The LINQ query is deferred, so it runs against the dictionary's
 * contents when the binding target enumerates it.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using SectorRotationApp.Shared.Models;

namespace SectorRotationApp.Shared.Converters
{
    public class MTFRowConverter : IMultiValueConverter
    {
        
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            bool allValuesAvailable = true;

            string ticker = string.Empty;
            string pair = string.Empty;
            int actualTimeFrame = 0;
            TimeSpan timeNow = TimeSpan.Zero;
            ConcurrentDictionary<TickerTimeFrame, HeatMapElement> listTimeFrameData = null;

            if (values[0] != DependencyProperty.UnsetValue)
            {
                ticker = (string)values[0];
            }
            else
            {
                allValuesAvailable = false;
            }

            // The time frame must be non-empty integer text such as "4"; anything else marks the
            // inputs incomplete.
            if (values[2] != null && !string.IsNullOrEmpty(values[2].ToString()) && values[2] != DependencyProperty.UnsetValue)
            {
                if (!int.TryParse(values[2].ToString(), out actualTimeFrame))
                {
                    allValuesAvailable = false;
                }
            }
            else
            {
                allValuesAvailable = false;
            }

            if (values[3] != DependencyProperty.UnsetValue)
            {
                pair = (string)values[3];
            }
            else
            {
                allValuesAvailable = false;
            }
            if (values[4] != DependencyProperty.UnsetValue)
            {
                timeNow = (TimeSpan)values[4];
            }
            else
            {
                allValuesAvailable = false;
            }
            // The dictionary is checked last, but both queries below need it.
            if (values[1] != null && !string.IsNullOrEmpty(values[1].ToString()) && values[1] != DependencyProperty.UnsetValue)
            {
                listTimeFrameData = (ConcurrentDictionary<TickerTimeFrame, HeatMapElement>)values[1];
            }
            else
            {
                allValuesAvailable = false;
            }

            if (allValuesAvailable == true)
            {
                // TimeSpan.Compare returns 1 only when timeNow is strictly later than 16:00. At
                // exactly 16:00:00 with time frame 2, time frame 4 rows are still excluded; at
                // 16:00:01 they are included.
                if (actualTimeFrame == 4 || (actualTimeFrame != 4 && (TimeSpan.Compare(timeNow, new TimeSpan(16, 00, 0)) == 1)))
                {
                    return listTimeFrameData
                        .Where(k => k.Key.Ticker == ticker && k.Key.Pair == pair)
                        .Select(k => k.Value)
                        .OrderByDescending(k => k.timePeriod);
                }

                // Before the cutoff, and when time frame 4 is not active, rows with TimeFrame 4
                // are filtered out.
                return listTimeFrameData
                    .Where(k => k.Key.Ticker == ticker && k.Key.Pair == pair && k.Key.TimeFrame != 4)
                    .Select(k => k.Value)
                    .OrderByDescending(k => k.timePeriod);
            }


            // The null result tells the binding there is nothing to show while any input is still
            // missing.
            return null;



        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException("Cannot convert back");
        }
    }
}
