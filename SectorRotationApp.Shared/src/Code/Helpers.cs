using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using SectorRotationApp.Shared.Models;
using TorriZa.Core.Grids;

namespace SectorRotationApp.Shared.Code
{
    /// <summary>
    /// Thin shims that forward to <see cref="TorriZa.Core.Grids.DotEligibility"/>.
    /// </summary>
    public static class Helpers
    {
        /// <summary>
        /// Non-grey elements are bucketed by PivotScore into 55 and up, 30 to under 55, and 0 to
        /// under 30; gains give 1 to 3 and losses give 4 to 6. Grey elements give 7 or 8 depending
        /// on IsGreyGain. A non-grey element with a negative PivotScore matches no bucket and
        /// returns the empty string. Example: PivotScore 42 with IsGain false gives 5.
        /// </summary>
        public static String ScoreColour(HeatMapElement hme)
        {
            String _r = String.Empty;
            if (!hme.IsGrey)
            {
                if (hme.PivotScore >= 55)
                {
                    if (hme.IsGain)
                        _r = "1";
                    else
                        _r = "4";
                }
                else if (hme.PivotScore >= 30)
                {
                    if (hme.IsGain)
                        _r = "2";
                    else
                        _r = "5";
                }
                else if (hme.PivotScore >= 0)
                {
                    if (hme.IsGain)
                        _r = "3";
                    else
                        _r = "6";
                }
            }
            else
            {
                //Is grey:
                if (hme.IsGreyGain)
                    _r = "7";
                else
                    // Grey and Greyloss:
                    _r = "8";
            }

            return _r;
        }

        /// <summary>
        /// timeframe is cast to TimeFrameDisplayNameEnum, and any value without a case throws
        /// ArgumentException. The predicate tests whether d1 and d2 fall in the same bar, or, when
        /// isGreaterThanOrEqual is true, whether d1's bar is the same as or later than d2's.
        /// </summary>
        public static Func<DateTime, DateTime, bool> GetDateComparer(int timeframe, bool isGreaterThanOrEqual)
        {
            switch ((TimeFrameDisplayNameEnum)timeframe)
            {
                // The year test comes first, so January of a later year counts as at or after
                // December of an earlier one, although 1 is below 12.
                case TimeFrameDisplayNameEnum.Monthly:
                    if (isGreaterThanOrEqual)
                        return (d1, d2) => ((d1.Year > d2.Year) || (d1.Year == d2.Year && d1.Month >= d2.Month));
                    return (d1, d2) => (d1.Year == d2.Year && d1.Month == d2.Month);
                // Each date is moved back by its DayOfWeek count of days, with Sunday as 0, and
                // then reduced to a whole day number. Every date from a Sunday through the
                // following Saturday therefore maps to that Sunday. Example: a Wednesday afternoon
                // moves back 3 days, the division drops the time of day, and the result matches
                // any other date in that week.
                case TimeFrameDisplayNameEnum.Weekly:
                    if (isGreaterThanOrEqual)
                        return (d1, d2) => (
                                    ((d1.Ticks - ((long)d1.DayOfWeek) * TimeSpan.TicksPerDay) / TimeSpan.TicksPerDay) >= ((d2.Ticks - ((long)d2.DayOfWeek) * TimeSpan.TicksPerDay) / TimeSpan.TicksPerDay)
                                );
                    return (d1, d2) => (
                        ((d1.Ticks - ((long)d1.DayOfWeek) * TimeSpan.TicksPerDay) / TimeSpan.TicksPerDay) == ((d2.Ticks - ((long)d2.DayOfWeek) * TimeSpan.TicksPerDay) / TimeSpan.TicksPerDay)
                     );
                case TimeFrameDisplayNameEnum.Daily:
                    if (isGreaterThanOrEqual)
                        return (d1, d2) => d1.Date >= d2.Date;
                    return (d1, d2) => d1.Date == d2.Date;
                // The intraday cases divide ticks by the bar length, so bars are fixed blocks
                // counted from DateTime.MinValue's midnight. Because 480 minutes divides a day
                // evenly, these bars start at 00:00, 08:00 and 16:00. So 09:10 and 15:59 share a
                // bar, and 16:00 opens the next one. Every shorter length here also divides a day
                // evenly.
                case TimeFrameDisplayNameEnum.FourEightyMin:
                    if (isGreaterThanOrEqual)
                        return (d1, d2) => d1.Ticks / (TimeSpan.TicksPerMinute * 480) >= d2.Ticks / (TimeSpan.TicksPerMinute * 480);
                    return (d1, d2) => d1.Ticks / (TimeSpan.TicksPerMinute * 480) == d2.Ticks / (TimeSpan.TicksPerMinute * 480);
                case TimeFrameDisplayNameEnum.TwoFortyMin:
                    if (isGreaterThanOrEqual)
                        return (d1, d2) => d1.Ticks / (TimeSpan.TicksPerMinute * 240) >= d2.Ticks / (TimeSpan.TicksPerMinute * 240);
                    return (d1, d2) => d1.Ticks / (TimeSpan.TicksPerMinute * 240) == d2.Ticks / (TimeSpan.TicksPerMinute * 240);
                case TimeFrameDisplayNameEnum.OneTwentyMin:
                    if (isGreaterThanOrEqual)
                        return (d1, d2) => d1.Ticks / (TimeSpan.TicksPerMinute * 120) >= d2.Ticks / (TimeSpan.TicksPerMinute * 120);
                    return (d1, d2) => d1.Ticks / (TimeSpan.TicksPerMinute * 120) == d2.Ticks / (TimeSpan.TicksPerMinute * 120);
                case TimeFrameDisplayNameEnum.SixtyMin:
                    if (isGreaterThanOrEqual)
                        return (d1, d2) => d1.Ticks / (TimeSpan.TicksPerMinute * 60) >= d2.Ticks / (TimeSpan.TicksPerMinute * 60);
                    return (d1, d2) => d1.Ticks / (TimeSpan.TicksPerMinute * 60) == d2.Ticks / (TimeSpan.TicksPerMinute * 60);
                case TimeFrameDisplayNameEnum.ThirtyMin:
                    if (isGreaterThanOrEqual)
                        return (d1, d2) => d1.Ticks / (TimeSpan.TicksPerMinute * 30) >= d2.Ticks / (TimeSpan.TicksPerMinute * 30);
                    return (d1, d2) => d1.Ticks / (TimeSpan.TicksPerMinute * 30) == d2.Ticks / (TimeSpan.TicksPerMinute * 30);
                case TimeFrameDisplayNameEnum.FifteenMin:
                    if (isGreaterThanOrEqual)
                        return (d1, d2) => d1.Ticks / (TimeSpan.TicksPerMinute * 15) >= d2.Ticks / (TimeSpan.TicksPerMinute * 15);
                    return (d1, d2) => d1.Ticks / (TimeSpan.TicksPerMinute * 15) == d2.Ticks / (TimeSpan.TicksPerMinute * 15);
                case TimeFrameDisplayNameEnum.FiveMin:
                    if (isGreaterThanOrEqual)
                        return (d1, d2) => d1.Ticks / (TimeSpan.TicksPerMinute * 5) >= d2.Ticks / (TimeSpan.TicksPerMinute * 5);
                    return (d1, d2) => d1.Ticks / (TimeSpan.TicksPerMinute * 5) == d2.Ticks / (TimeSpan.TicksPerMinute * 5);
                case TimeFrameDisplayNameEnum.OneMin:
                    if (isGreaterThanOrEqual)
                        return (d1, d2) => d1.Ticks / (TimeSpan.TicksPerMinute * 1) >= d2.Ticks / (TimeSpan.TicksPerMinute * 1);
                    return (d1, d2) => d1.Ticks / (TimeSpan.TicksPerMinute * 1) == d2.Ticks / (TimeSpan.TicksPerMinute * 1);

                default:
                    throw new ArgumentException($"Unsupported timeframe: {timeframe}");
            }
        }

        /// <summary>
        /// Equals delegates to the constructor's predicate. With a same-bar predicate from
        /// GetDateComparer(timeframe, false), dates in one bar compare equal.
        /// </summary>
        public class DateComparer : IEqualityComparer<DateTime>
        {
            private readonly Func<DateTime, DateTime, bool> _comparer;

            public DateComparer(Func<DateTime, DateTime, bool> comparer)
            {
                _comparer = comparer;
            }

            public bool Equals(DateTime x, DateTime y)
            {
                return _comparer(x, y);
            }

            // Equal dates may lie anywhere in one bar, so all share one hash code and Equals
            // decides.
            public int GetHashCode(DateTime obj)
            {
                return 0;
            }
        }

        //Replace BBG short suffixes
        public static string Clean(string s)
        {
            // The input is upper-cased first, so tags match in any case. Each tag becomes a space
            // plus a suffix word, and the rest stays upper case, so "ibm us<equity>" becomes "IBM
            // US Equity". Square brackets are then removed. Null or empty input is returned
            // unchanged.
            if (!string.IsNullOrEmpty(s))
            {
                StringBuilder sb = new StringBuilder(s.ToUpper());
                sb.Replace("<GOVT>", " Govt");
                sb.Replace("<CORP>", " Corp");
                sb.Replace("<MTGE>", " Mtge");
                sb.Replace("<M-MKT>", " M-Mkt");
                sb.Replace("<MUNI>", " Muni");
                sb.Replace("<PFD>", " Pfd");
                sb.Replace("<EQUITY>", " Equity");
                sb.Replace("<CMDTY>", " Comdty");
                sb.Replace("<INDEX>", " Index");
                sb.Replace("<CURNCY>", " Curncy");
                sb.Replace("<CRNCY>", " Curncy");
                sb.Replace("<CLIENT>", " Client");
            
                sb.Replace("[", "");
                sb.Replace("]", "");

                // When the original text has a slash, the first '<' and first '>' left after tag
                // replacement must enclose a/b. If both parts parse in invariant culture and b is
                // not zero, the bracketed text is replaced by the ratio's fractional part,
                // including its dot. Example: <22400.0/2200000.0> gives 0.0101818… and becomes
                // .0101818….
                if (s.Contains('/'))
                {
                    var working = sb.ToString();

                    int leftIndex = working.IndexOf('<');
                    int rightIndex = working.IndexOf('>');

                    if (leftIndex >= 0 && rightIndex > leftIndex)
                    {
                        var expression = working.Substring(leftIndex + 1, rightIndex - leftIndex - 1); // 22400.0/2200000.0

                        // Attempt to evaluate the ratio explicitly
                        var parts = expression.Split('/');

                        if (parts.Length == 2 &&
                            double.TryParse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double numerator) &&
                            double.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double denominator) &&
                            denominator != 0)
                        {
                            double ratio = numerator / denominator;

                            // Format ratio with full precision
                            string ratioStr = ratio.ToString(System.Globalization.CultureInfo.InvariantCulture);

                            // Trim to only decimal part (e.g., 0.0101377...)
                            int dotIndex = ratioStr.IndexOf('.');
                            // A ratio printed without a dot, such as a whole number or exponent
                            // form, leaves the text unchanged. A ratio of 1 or more loses its
                            // integer part, so 3/2 becomes .5.
                            if (dotIndex >= 0)
                            {
                                sb.Replace("<" + expression + ">", ratioStr.Substring(dotIndex));
                            }
                        }
                    }
                }
                return sb.ToString();
            }
            else
            {
                return s;
            }
        }

        /// <summary>
        /// Keeps only the text before the first comma, then applies Clean's tag and bracket
        /// replacements without the ratio step. For example, "aapl us&lt;equity&gt;,msft
        /// us&lt;equity&gt;" becomes "AAPL US Equity".
        /// </summary>
        public static string CleanPair(string s)
        {
            if (!string.IsNullOrEmpty(s))
            {
                if (s.Contains(','))
                {
                    var index = s.IndexOf(",");
                    s = s.Substring(0, index);
                }

                StringBuilder sb = new StringBuilder(s.ToUpper());
                sb.Replace("<GOVT>", " Govt");
                sb.Replace("<CORP>", " Corp");
                sb.Replace("<MTGE>", " Mtge");
                sb.Replace("<M-MKT>", " M-Mkt");
                sb.Replace("<MUNI>", " Muni");
                sb.Replace("<PFD>", " Pfd");
                sb.Replace("<EQUITY>", " Equity");
                sb.Replace("<CMDTY>", " Comdty");
                sb.Replace("<INDEX>", " Index");
                sb.Replace("<CURNCY>", " Curncy");
                sb.Replace("<CRNCY>", " Curncy");
                sb.Replace("<CLIENT>", " Client");
            
                sb.Replace("[", "");
                sb.Replace("]", "");
                return sb.ToString();
            }
            else
            {
                return s;
            }
        }

        /// <summary>
        /// Lower-cases the whole string, then recapitalises suffix words that follow a space, so
        /// "IBM US EQUITY" becomes "ibm us Equity". Both " crncy" and " curncy" end as " Curncy". s
        /// must not be null, because ToLower is called without a check.
        /// </summary>
        public static string ChangeSuffix(string s)
        {
            StringBuilder sb = new StringBuilder(s.ToLower());
            sb.Replace(" govt", " Govt");
            sb.Replace(" corp", " Corp");
            sb.Replace(" mtge", " Mtge");
            sb.Replace(" m-mkt", " M-Mkt");
            sb.Replace(" muni", " Muni");
            sb.Replace(" pfd", " Pfd");
            sb.Replace(" equity", " Equity");
            sb.Replace(" cmdty", " Comdty");
            sb.Replace(" index", " Index");
            sb.Replace(" crncy", " Curncy");
            sb.Replace(" client", " Client");
            sb.Replace(" curncy", " Curncy");
            return sb.ToString();
        }

        /// <summary>
        /// The element-based forwarders below build a new DotEligibilityInput on every call.
        /// </summary>
        public static bool IsWatchLabel(string label) => DotEligibility.IsWatchLabel(label);

        public static bool IsRangeLabel(string label) => DotEligibility.IsRangeLabel(label);

        public static bool ShouldSuppressDotLabel(string label) => DotEligibility.ShouldSuppressDotLabel(label);

        public static bool IsFirstColourChangeCandle(string algoShortString) =>
            DotEligibility.IsFirstColourChangeCandle(algoShortString);

        public static bool GetTrendDirection(bool isGain, bool isGrey, bool isGreyGain) =>
            DotEligibility.GetTrendDirection(isGain, isGrey, isGreyGain);

        public static bool IsMomentumWeakening(HeatMapElement element) => DotEligibility.IsMomentumWeakening(ToDotEligibilityInput(element));

        public static bool HasAdverseCloseOnAppreciableCandle(HeatMapElement element) => DotEligibility.HasAdverseCloseOnAppreciableCandle(ToDotEligibilityInput(element));

        public static bool ShouldSuppressDots(HeatMapElement element) => DotEligibility.ShouldSuppressDots(ToDotEligibilityInput(element));

        public static bool ShouldShowCircles(HeatMapElement element) => DotEligibility.ShouldShowCircles(ToDotEligibilityInput(element));

        /// <summary>
        /// AlgoShortString is passed as StatusLabel, and a null value becomes the empty string. A
        /// null element yields null, which is forwarded as is.
        /// </summary>
        private static DotEligibilityInput ToDotEligibilityInput(HeatMapElement element)
        {
            if (element == null)
            {
                return null;
            }

            return new DotEligibilityInput
            {
                AlgoScore = element.AlgoScore,
                PivotScore = element.PivotScore,
                StatusLabel = element.AlgoShortString ?? string.Empty,
                IsGrey = element.IsGrey,
                TrendPowerVelocity = element.TrendPowerVelocity,
                IsGain = element.IsGain,
                IsGreyGain = element.IsGreyGain,
                High = element.High,
                Low = element.Low,
                Close = element.Close,
                MaxSizeBeforeSplit = element.MaxSizeBeforeSplit,
                AlgoSize = element.AlgoSize,
            };
        }
    }

    public static class SettingsSelector
    {
        public static SettingsClass SelectCorrectSettings(int? AssetClassId, int TimePeriod, bool IsRelative)
        {
            // TimePeriod must match a periodNumber in PeriodEnum. Otherwise this is null, and the
            // lookup below throws NullReferenceException.
            PeriodSettings LocalPeriodSettings = GlobalPeriodSettings.PeriodEnum.Where(k => k.periodNumber == TimePeriod).FirstOrDefault();

            SettingsClass settingsClass = null;
            //Try the exact Asset-class match first, then Common Stock's,
            //then the non-relative equivalent, and finally Common Stock's non-relative settings.
            if (!LocalPeriodSettings.periodSettings.TryGetValue(new AssetClassIsRelative(AssetClassId, IsRelative), out settingsClass) &&
                !LocalPeriodSettings.periodSettings.TryGetValue(new AssetClassIsRelative(BbgAssetClass.commonStock.Id, IsRelative), out settingsClass) &&
                !LocalPeriodSettings.periodSettings.TryGetValue(new AssetClassIsRelative(AssetClassId, false), out settingsClass))
            LocalPeriodSettings.periodSettings.TryGetValue(new AssetClassIsRelative(BbgAssetClass.commonStock.Id, false), out settingsClass);
            

            // The fourth lookup runs only when the first three fail. If it also fails, TryGetValue
            // leaves settingsClass at null.
            return settingsClass;
        }
    }

}
