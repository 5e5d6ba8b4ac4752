/*
 * Turns an int that packs a year and an ISO week number into a label with the day, the abbreviated
 * month and, on the first days of a month, the year. Each part goes on its own line. The date is
 * capped at the current UTC time, so a week that has not finished shows today.
 */
using System;
using System.Windows.Data;
using System.Globalization;

using SectorRotationApp.Shared.Code;


namespace SectorRotationApp.Shared.Converters
{
    public class ShowWeekFromWeekConverter : IValueConverter
    {
        /// <summary>
        /// Returns the Friday of the given ISO week, not its Monday.
        /// </summary>
        public static DateTime FirstDateOfWeekISO8601(int year, int weekOfYear)
        {
            return ISOWeek.ToDateTime(year, weekOfYear, DayOfWeek.Friday);
        }

        /// <summary>
        /// This needs to return the value you want displayed.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only a boxed int with more than four digits is accepted. The first four digits are
            // the year and the remaining digits are the week, so a five-digit value carries a
            // one-digit week.
            if (value != null
                && !string.IsNullOrEmpty(value.ToString())
                && value.GetType() == typeof(int)
                && value.ToString().Length > 4)
            {
                DateTime usedDate = MyCalendar.FirstDateOfWeekISO8601(int.Parse(value.ToString().Substring(0, 4)), int.Parse(value.ToString().Substring(4)));
                // Caps future dates at now, so the label never runs ahead of the current day.
                if (usedDate > System.DateTime.UtcNow) usedDate = System.DateTime.UtcNow;
                // The year line appears only when the day is below 8, which marks the first label
                // of each month. Month names follow the current UI culture.
                return usedDate.Day.ToString()
                       + System.Environment.NewLine
                       + usedDate.ToString("MMM", System.Globalization.CultureInfo.CurrentCulture)
                       + (usedDate.Day < 8 ? System.Environment.NewLine + usedDate.Year.ToString() : string.Empty);
            }
            return string.Empty;
        }

        /// <summary>
        /// Not used, but must be implented.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
