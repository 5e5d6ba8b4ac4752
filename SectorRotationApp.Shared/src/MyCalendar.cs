/*
 * Holds one en-US calendar for the whole application and computes the Monday that starts an ISO
 * 8601 week. The static constructor sets both properties before first use.
 */
using System;
using System.Globalization;

namespace SectorRotationApp.Shared
{
    public static class MyCalendar
    {
        public static Calendar myCal { get; private set; }
        private static CultureInfo myCI { get; set; }

        static MyCalendar()
        {
            myCI = new CultureInfo("en-US");
            myCal = myCI.Calendar;
        }

        public static Calendar GetCalendar()
        {
            return myCal;
        }

        public static DateTime FirstDateOfWeekISO8601(int year, int weekOfYear)
        {
            DateTime jan1 = new DateTime(year, 1, 1);
            // Thursday minus January 1's weekday ranges from -2 to 4, so firstThursday may fall on
            // December 30 or 31 of the previous year.
            int daysOffset = DayOfWeek.Thursday - jan1.DayOfWeek;

            DateTime firstThursday = jan1.AddDays(daysOffset);
            // When January 1 is a Friday, firstThursday is December 31. Its week is that year's
            // last, not 1, so weekNum is not reduced, and week 1 gives December 31 + 7 − 3 days,
            // which is January 4.
            int firstWeek = myCal.GetWeekOfYear(firstThursday, CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);

            int weekNum = weekOfYear;
            // The first Thursday always falls in week 1 under FirstFourDayWeek, so week 1 maps to
            // weekNum 0 and the result is firstThursday - 3 days.
            if (firstWeek == 1)
                weekNum -= 1;

            return firstThursday.AddDays(weekNum * 7).AddDays(-3);
        }
    }
}
