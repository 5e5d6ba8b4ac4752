/*
 * Builds an axis label from a date and a period number. The longer periods show the year only on
 * the rows where it changes, and the intraday periods show the time. Anything unparseable or
 * unhandled gives an empty string.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace SectorRotationApp.Shared.Converters
{
    public class DateTitleConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // On a failed parse the whole condition is false and the empty string is returned, so
            // the DateTime.Now start value is never shown.
            DateTime usedDate = DateTime.Now;
            string ret = string.Empty;
            if (values[0] != null
                && DateTime.TryParse(values[0].ToString(), out usedDate)
                && values[1] != null
                && !string.IsNullOrEmpty(values[1].ToString())
                && values[1] != DependencyProperty.UnsetValue)
            {
                int pivotView = 0;
                pivotView = int.Parse(values[1].ToString());

                // The numbers 1–11 are matched here, and any other value leaves the label empty.
                switch (pivotView)
                {
                    case 1: //Monthly
                        if (usedDate.Month == 1) ret = usedDate.Year.ToString();
                        break;
                    case 2: //Quarterly
                        // Shows the year only in the first six days of March, June, September and
                        // December. For example, 4 June gives the year and 10 June gives "".
                        if (usedDate.Month % 3 == 0 && usedDate.Day <= 6) ret = usedDate.Year.ToString();
                        break;
                    case 3: //Weekly
                        // A Monday that falls on day 1–6 is the first Monday of its month, so the
                        // year appears once a month.
                        if (usedDate.DayOfWeek == DayOfWeek.Monday && usedDate.Day <= 6) ret = usedDate.Year.ToString();
                        break;
                    case 4: //Daily.
                    case 5: //240 minute.
                    case 6: //120 minute.
                    case 7: //60 minute.
                    case 8: //30 minute.
                    case 9: //15 minute.
                    case 10: //5 minute.
                    case 11:
                        // Every intraday period and case 11 share the 24-hour "HH:mm" text, e.g.
                        // 09:05.
                        ret = string.Format("{0:HH:mm}", usedDate);
                        break;
                }
            }
            return ret;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException("Cannot convert back");
        }
    }
}
