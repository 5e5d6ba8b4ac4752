/*
 * Checks settings selection by period and asset class, asset-class lookup by name, date bucketing
 * by time frame, basket price conversion, portfolio ticker edits, the circle rules for heat-map
 * elements and ISO week dates. SettingsSelectorTests adds two periods to the static
 * GlobalPeriodSettings.PeriodEnum list and takes them out again in a finally block. Its collection
 * turns off parallelization so it does not run alongside other collections. The other tests build
 * small objects inline and compare the results with values their comments work out.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using SectorRotationApp.BelreLiaCalcType;
using SectorRotationApp.Shared;
using SectorRotationApp.Shared.Code;
using SectorRotationApp.Shared.Models;
using Xunit;

namespace SectorRotationApp.Tests
{
    /// <summary>
    /// With DisableParallelization set, xUnit runs this collection apart from all other
    /// collections.
    /// </summary>
    [CollectionDefinition("GlobalPeriodSettings", DisableParallelization = true)]
    public class GlobalPeriodSettingsCollection
    {
    }

    /// <summary>
    /// Adds two periods no code uses to the shared period list, so it runs apart from the tests
    /// that read that list.
    /// </summary>
    [Collection("GlobalPeriodSettings")]
    public class SettingsSelectorTests
    {
        /// <summary>
        /// Asset class 4 has no entry in either period, so it falls back to common stock. Period 98
        /// has no relative entries, so relative requests there fall back to the absolute entry.
        /// </summary>
        [Theory]
        [InlineData(99, 2, true, "cross relative")]
        [InlineData(99, 4, true, "common stock relative")]
        [InlineData(98, 3, true, "index absolute")]
        [InlineData(98, 4, true, "common stock absolute")]
        public void SelectCorrectSettings_TakesExactThenCommonStockThenAbsolute(int period, int assetClassId, bool isRelative, string expected)
        {
            // Maps each SettingsClass instance to a label, so the assertion can tell which one the
            // selector returned.
            var named = new Dictionary<SettingsClass, string>();
            var withRelative = Period(99, named,
                (BbgAssetClass.cross.Id, true, "cross relative"),
                (BbgAssetClass.commonStock.Id, true, "common stock relative"),
                (BbgAssetClass.index.Id, false, "index absolute"));
            var absoluteOnly = Period(98, named,
                (BbgAssetClass.index.Id, false, "index absolute"),
                (BbgAssetClass.commonStock.Id, false, "common stock absolute"));
            // Both periods go onto the shared static list; the finally block removes them even
            // when the assertion fails.
            GlobalPeriodSettings.PeriodEnum.Add(withRelative);
            GlobalPeriodSettings.PeriodEnum.Add(absoluteOnly);
            try
            {
                Assert.Equal(expected, named[SettingsSelector.SelectCorrectSettings(assetClassId, period, isRelative)]);
            }
            finally
            {
                GlobalPeriodSettings.PeriodEnum.Remove(withRelative);
                GlobalPeriodSettings.PeriodEnum.Remove(absoluteOnly);
            }
        }

        /// <summary>
        /// Builds a period with one SettingsClass per entry, keyed by asset class and isRelative,
        /// and records each instance's label in named.
        /// </summary>
        private static PeriodSettings Period(int number, Dictionary<SettingsClass, string> named, params (int assetClass, bool isRelative, string name)[] entries)
        {
            var period = new PeriodSettings { periodNumber = number };
            foreach (var entry in entries)
            {
                var settings = new SettingsClass(period);
                named[settings] = entry.name;
                period.periodSettings.Add(new AssetClassIsRelative(entry.assetClass, entry.isRelative), settings);
            }
            return period;
        }
    }

    public class SharedTests
    {
        [Theory]
        [InlineData("index", 3)]
        [InlineData("Curncy", 2)]
        [InlineData("Warrant", 1)]
        [InlineData(null, 1)]
        public void GetAssetClass_MatchesNameThenMappingElseCommonStock(string name, int expectedId)
        {
            // "index" gives 3 and "Curncy" gives 2; "Warrant" and null both fall back to 1, the
            // common stock id.
            Assert.Equal(expectedId, GlobalPeriodSettings.GetAssetClass(name).Id);
        }

        [Theory]
        // 60-minute bars: 10:00 and 10:59 share a bar, 11:00 starts the next.
        [InlineData(7, "2024-03-06T10:00", "2024-03-06T10:59", false, true)]
        [InlineData(7, "2024-03-06T10:00", "2024-03-06T11:00", true, false)]
        // Weekly bars run Sunday to Saturday, one bar across New Year: a Wednesday and the Sunday
        // before share a bar.
        [InlineData(2, "2024-03-09", "2024-03-10", true, false)]
        [InlineData(2, "2025-01-01", "2024-12-29", false, true)]
        [InlineData(2, "2024-12-31", "2025-01-02", true, true)]
        public void GetDateComparer_BucketsByTheTimeFramesBar(int timeFrame, string d1, string d2, bool isGreaterThanOrEqual, bool expected)
        {
            // With isGreaterThanOrEqual true the comparer asks whether d1's bar is at or after
            // d2's bar; with false it asks whether the two dates share a bar.
            var comparer = Helpers.GetDateComparer(timeFrame, isGreaterThanOrEqual);

            // The Saturday 2024-03-09 falls in an earlier weekly bar than the Sunday after it, so
            // it is not at or after that Sunday. The dates 2024-12-31 and 2025-01-02 share a bar,
            // so "at or after" holds.
            Assert.Equal(expected, comparer(DateTime.Parse(d1), DateTime.Parse(d2)));
            // As an equality comparer, dates of one bar make one entry of a set.
            if (!isGreaterThanOrEqual)
                Assert.Equal(expected ? 1 : 2, new HashSet<DateTime>(new[] { DateTime.Parse(d1), DateTime.Parse(d2) }, new Helpers.DateComparer(comparer)).Count);
        }

        [Fact]
        public void GetDateComparer_RejectsATimeFrameWithNoPeriod()
        {
            // M3 has no bar period to bucket by, so the comparer factory throws ArgumentException.
            Assert.Throws<ArgumentException>(() => Helpers.GetDateComparer((int)TimeFrameDisplayNameEnum.M3, false));
        }

        [Theory]
        // price 10, its currency 2, benchmark 20, the benchmark's currency 4
        [InlineData(CalcType.NO_CURRENCY, 0.5)]
        [InlineData(CalcType.SINGLE_CURRENCY, 0.25)]
        [InlineData(CalcType.MULTI_CURRENCY, 1)]
        [InlineData(CalcType.BENCH_CURRENCY, 2)]
        public void Basket_RelativePrice_ConvertsTheLegsItsCalculationMethodNames(CalcType calcType, double expected)
        {
            // A relative basket with a benchmark multiplier of 1, so the benchmark price is not
            // scaled.
            var basket = new Basket { isRelative = true, CalculationMethod = calcType, BENCH_INSTRUMENT_MULTIPLIER = 1 };

            basket.PX_LAST = 10;
            basket.PX_LAST_CCY = 2;
            basket.PX_LAST_BENCH = 20;
            basket.PX_LAST_BENCH_CCY = 4;

            // The expected values are 10/20 = 0.5, 10/2/20 = 0.25, (10/2)/(20/4) = 1 and 10/(20/4)
            // = 2.
            Assert.Equal(expected, basket.Close, 10);
            // The relative price property must agree with Close.
            Assert.Equal(expected, basket.PX_LAST_RELATIVE, 10);
        }

        [Theory]
        // A lower-case third letter quotes in hundredths: 2500 pence at 1.25 is 20.
        [InlineData("GBp", CalcType.ABSOLUTE_CURRENCY, 20)]
        [InlineData("GBP", CalcType.ABSOLUTE_CURRENCY, 2000)]
        [InlineData("GBp", CalcType.ABSOLUTE_NO_CURRENCY, 2500)]
        public void Basket_AbsolutePrice_AppliesTheCurrencyAndItsMultiplier(string currency, CalcType calcType, double expected)
        {
            // Traced: 2500 pence / 100 / 1.25 = 20, 2500 / 1.25 = 2000, and without currency
            // conversion 2500 is returned as is, even for GBp.
            var basket = new Basket { CalculationMethod = calcType, Curncy = currency };

            basket.PX_LAST = 2500;
            basket.PX_LAST_CCY = 1.25;

            Assert.Equal(expected, basket.Close, 10);
        }

        [Fact]
        public void Portfolio_AddsAndRemovesTickers_RaisingTickersOnlyWhenAsked()
        {
            // Tickers is set to an empty collection before the handler is attached, so that
            // assignment is not recorded.
            var portfolio = new Portfolio { Tickers = new ObservableCollection<NamedValuePair>() };
            var changes = new List<string>();
            portfolio.PropertyChanged += (s, e) => changes.Add(e.PropertyName);
            var first = new NamedValuePair { Ticker = "xlk us equity" };
            var last = new NamedValuePair { Ticker = "XLF US Equity" };

            // false adds the ticker without raising a Tickers change.
            portfolio.AddTicker(first, false);
            Assert.Empty(changes);
            portfolio.AddTicker(last, true);
            Assert.Equal(new[] { "Tickers" }, changes);

            // Removal finds the lower-case ticker and raises a second change.
            portfolio.RemoveTicker(first);

            // The remaining ticker reads back in upper case.
            Assert.Equal(new[] { "XLF US EQUITY" }, portfolio.Tickers.Select(k => k.Ticker));
            // One change comes from the add that asked for it and one from the removal; the name
            // of the second is not checked.
            Assert.Equal(2, changes.Count);
        }

        [Theory]
        [InlineData(11, 59, "", false, 0, true, 0, 0, 0, 0, true)]
        [InlineData(10, 59, "", false, 0, true, 0, 0, 0, 0, false)]
        [InlineData(11, 60, "", false, 0, true, 0, 0, 0, 0, false)]
        [InlineData(11, 40, "Up-Watch", false, 0, true, 0, 0, 0, 0, false)]
        [InlineData(11, 40, "Range", false, 0, true, 0, 0, 0, 0, false)]
        [InlineData(11, 40, "WeakRed", false, 0, true, 0, 0, 0, 0, false)]
        [InlineData(11, 40, "", true, 0, true, 0, 0, 0, 0, false)]
        // Falling velocity weakens momentum, except on the first candle of a new colour.
        [InlineData(11, 40, "", false, -1, true, 0, 0, 0, 0, false)]
        [InlineData(11, 40, "NewUp", false, -1, true, 0, 0, 0, 0, true)]
        // An up candle closing in the bottom tenth of an appreciable range is adverse.
        [InlineData(11, 40, "", false, 0, true, 110, 100, 101, 10, false)]
        [InlineData(11, 40, "", false, 0, true, 110, 100, 105, 10, true)]
        [InlineData(11, 40, "", false, 0, false, 110, 100, 109, 10, false)]
        [InlineData(11, 40, "", false, 0, true, 102, 100, 100, 10, true)]
        public void ShouldShowCircles_FollowsTheDotRules(int algoScore, double pivotScore, string label, bool isGrey, double velocity, bool isGain,
            double high, double low, double close, double maxSizeBeforeSplit, bool expected)
        {
            // Each row sets only the fields the circle rules read; everything else keeps its
            // default.
            var element = new HeatMapElement
            {
                AlgoScore = algoScore,
                PivotScore = pivotScore,
                AlgoShortString = label,
                IsGrey = isGrey,
                TrendPowerVelocity = velocity,
                IsGain = isGain,
                High = high,
                Low = low,
                Close = close,
                MaxSizeBeforeSplit = maxSizeBeforeSplit
            };

            // Traced: algo score 10 and pivot score 60 each fail where 11 and 59 pass; the labels
            // Up-Watch, Range and WeakRed fail, and so does a grey element. A close of 101 in a
            // 100-110 up candle sits in the bottom tenth and fails, while 105 passes. A range of
            // only 2 against MaxSizeBeforeSplit 10 passes even with the close at the low.
            Assert.Equal(expected, Helpers.ShouldShowCircles(element));
        }

        [Theory]
        // Jan 1 2019 is a Tuesday: the first Thursday is Jan 3 and week 1 gives Jan 3 - 3 days.
        [InlineData(2019, 1, "2018-12-31")]
        // Jan 1 2021 is a Friday: its Thursday, Dec 31, lies in the year before's last week.
        [InlineData(2021, 1, "2021-01-04")]
        public void FirstDateOfWeekISO8601_StepsWholeWeeksFromTheFirstThursday(int year, int week, string expected)
        {
            // The ISO week-1 Monday can fall in the previous calendar year, as 2018-12-31 does for
            // 2019.
            Assert.Equal(DateTime.Parse(expected), MyCalendar.FirstDateOfWeekISO8601(year, week));
        }
    }
}
