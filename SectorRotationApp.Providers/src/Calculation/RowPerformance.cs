/*
 * Replays staged heat-map setups over date-ordered price elements to simulate a single all-in
 * position, then turns the fills into trade statistics, a score breakdown and a watch label for
 * the current timeframe. GetResults and GetAnnualResults find the neighbouring timeframe elements
 * with TimeFrameMaths. They run the primary setup ("~Blue" or "@Red") through AskQuestions, then
 * run each secondary setup of the same family, passing the primary statistics in as baseStats.
 * AskQuestions makes three passes over the same elements: stage matching sets PositionSize, fill
 * simulation sets TradePrice, Cash, Holding and TotalValue, and trade pairing builds
 * PerformanceStatistics. CalculateAnnualPerformance later reads those stored fields back, so its
 * figures depend on the last replay over the elements. Progress is shared through flags on the
 * TickerTimeFrame keys and through fields written onto the HeatMapElement and HeatMapTestElement
 * objects, so call order and repeated calls change the results.
 */
using SectorRotationApp.Shared.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SectorRotationApp.Providers.Calculation
{
    /// <summary>
    /// Every member is static and the class keeps no mutable fields, so each call's state lives
    /// only in its locals and in the objects passed in.
    /// </summary>
    public static class RowPerformance
    {
        /// <summary>
        /// Serves two purposes: the minimum candle count a calendar year needs in
        /// CalculateAnnualPerformance, and the trading-day length in hours that TimeFrameMaths
        /// compares against.
        /// </summary>
        public const int PERFORM_DELAY = 16;
        /// <summary>
        /// Minimum fall in PivotScore from the previous bar to the focus bar that turns a
        /// same-direction bar into an OverBt-Watch or OverSd-Watch label.
        /// </summary>
        private const double WATCH_EXTREME_PIVOT_DROP_THRESHOLD = 2;
        /// <summary>
        /// Ratio of remaining trigger distance to AlgoSize used by the multi-timeframe watch test.
        /// AskQuestions also writes it into a final stage whose MaxDistanceToReversal is 0.
        /// </summary>
        private const double WATCH_MTF_PROGRESS_THRESHOLD = 0.25;
        /// <summary>
        /// Tighter progress ratio. A focus element at or under it gets a watch label no matter what
        /// the other timeframes show.
        /// </summary>
        private const double WATCH_FORCE_WATCH_THRESHOLD = 0.1;
        /// <summary>
        /// The previous bar's PivotScore must be strictly above this value, so a previous score of
        /// exactly 59 does not qualify for the OverBt/OverSd label.
        /// </summary>
        private const double OVERSOLD_WATCH_MIN_PIVOT_SCORE = 59;

        /// <summary>
        /// Copies rows of the original into a new array of the requested size, one row at a time
        /// with Array.Copy over the flattened storage. Only rows below the smaller row count are
        /// copied.
        /// </summary>
        private static double[,] ResizeArray(ref double[,] original, int newCoNum, int newRoNum)
        {
            // The new array starts all zero, so any row or column that is not copied stays 0.
            var newArray = new double[newCoNum, newRoNum];
            // Array.Copy treats a two-dimensional array as one flat row-major sequence, so row i
            // of the source starts at i times the source row length.
            int columnCount = original.GetLength(1);
            int columnCount2 = newRoNum;
            // GetUpperBound(0) is the last row index, so the inclusive loop copies the smaller row
            // count. A 3-row source resized to 5 rows copies rows 0 to 2. Resized to 2 rows, it
            // copies rows 0 and 1.
            int num = Math.Min(original.GetUpperBound(0), newCoNum - 1);
            for (int i = 0; i <= num; i++)
            {
                // Each copy moves one whole source row. From 3×4 into 5×6, row 1 goes from flat
                // offset 4 to offset 6, and the last two cells of each new row stay 0.
                Array.Copy(original, i * columnCount, newArray, i * columnCount2, columnCount);
            }
            return newArray;
        }

        /// <summary>
        /// Runs the annual replay per basket over that ticker's elements, in date order, and
        /// concatenates the results.
        /// </summary>
        public static List<PerformanceStatistics> AddAnnualPerformanceColumn(IEnumerable<HeatMapElement> MapElements, IEnumerable<Basket> baskets, int TimeFrame)
        {

            List<PerformanceStatistics> perfStats = new List<PerformanceStatistics>();

            // Each basket is handled on its own, and results are appended in basket order. Two
            // baskets with the same Ticker therefore each produce a full copy of that ticker's
            // statistics.
            foreach (var performanceBasket in baskets)
            {
                // OrderBy is stable, so elements sharing an ElementDate keep their input order.
                // This ordering decides which element counts as a year's first and last in the
                // annual calculation.
                var basketElements = MapElements.Where(questions => questions.Ticker == performanceBasket.Ticker).OrderBy(questions => questions.ElementDate);
                // A basket with no matching elements passes an empty list, and the annual
                // calculation needs at least one element with a non-zero Close.
                List<PerformanceStatistics> perfResults = CalculateAnnualPerformance(basketElements.ToList(), performanceBasket.Ticker, performanceBasket.Pair, TimeFrame);

                perfStats.AddRange(perfResults);
            }

            return perfStats;
        }

        /// <summary>
        /// Replays the "~Blue" setup separately for each calendar year between the first and last
        /// non-zero-Close elements. The neighbour timeframes are resolved once with TimeFrameMaths.
        /// Years the replay rejects, including those with fewer than 6 elements, add nothing.
        /// </summary>
        public static List<PerformanceStatistics> GetAnnualResults(IEnumerable<HeatMapElement> MapElements, Dictionary<TickerTimeFrame, HeatMapElement> LatestElements, List<HeatMapTestElement> ElementStates, string Ticker, string Pair, int TimePeriod, bool islong)
        {
            PerformanceStatistics currentPeriodStats = null;
            List<PerformanceStatistics> AllResults = new List<PerformanceStatistics>();

            // The replay and the year boundaries below depend on ascending dates, so the input is
            // reordered here instead of relying on the caller.
            MapElements = MapElements.OrderBy(k => k.ElementDate);

            // Zero-Close elements are dropped before the year split. They never reach AskQuestions
            // and never set the first or last year.
            var FullStrategyElements = MapElements.Where(k => k.Close != 0).ToList();

            // With no element left after the filter, both of these are null and the year loop
            // below cannot start, so the input must contain at least one non-zero Close.
            var strategyStartElement = FullStrategyElements.FirstOrDefault();
            var strategyEndElement = FullStrategyElements.LastOrDefault();

            // Each LatestElements entry is tested against its own LengthOfTradingDay, so entries
            // with different day lengths can map to different target indexes. FirstOrDefault takes
            // the first match in dictionary enumeration order and gives null when nothing matches.
            var currentTfPlus1Element = LatestElements.Where(k => k.Key.TimeFrame == TimeFrameMaths(TimePeriod, 1, k.Value.LengthOfTradingDay)).Select(k => k.Value).FirstOrDefault();
            var currentTfMinus1Element = LatestElements.Where(k => k.Key.TimeFrame == TimeFrameMaths(TimePeriod, -1, k.Value.LengthOfTradingDay)).Select(k => k.Value).FirstOrDefault();
            var currentTfPlus2Element = LatestElements.Where(k => k.Key.TimeFrame == TimeFrameMaths(TimePeriod, 2, k.Value.LengthOfTradingDay)).Select(k => k.Value).FirstOrDefault();
            // The current-timeframe element is matched directly on TimePeriod. Without it
            // AskQuestions builds no score and returns null for every year.
            var currentTfElement = LatestElements.Where(k => k.Key.TimeFrame == TimePeriod).Select(k => k.Value).FirstOrDefault();

            // The range is inclusive and covers every calendar year in between. A year with no
            // elements yields an empty sequence, which AskQuestions rejects because it has fewer
            // than 6 elements.
            for (int year = strategyStartElement.ElementDate.Year; year <= strategyEndElement.ElementDate.Year; year++)
            {


                // The query is lazy and is enumerated several times inside AskQuestions, once for
                // each Count, Skip and pass.
                var yearElements = FullStrategyElements.Where(k => k.ElementDate.Year == year);

                // The same HeatMapTestElement instances are reused every year. AskQuestions writes
                // NumCandles into them and can set the final stage's MaxDistanceToReversal, so
                // later years see those values.
                var TestStatesYearly = ElementStates.Where(k => k.SetupName == "~Blue").OrderBy(k => k.SetupStage).ToList();

                // With baseStats null, no win-rate adjustment is made and the current element's
                // Algo fields are always overwritten. Each year therefore replaces the score left
                // by the year before. Because the setup starts with "~", a score, and therefore a
                // result, exists only when currentTfElement has IsGreyGain set.
                currentPeriodStats = AskQuestions(yearElements, LatestElements, TestStatesYearly, null, TimePeriod, Ticker, Pair, currentTfPlus2Element, currentTfPlus1Element, currentTfMinus1Element, currentTfElement, true);
                if (currentPeriodStats != null)
                {
                    // AskQuestions builds the statistics with the newest element's timePeriod, so
                    // these assignments restamp identity fields from this method's arguments.
                    currentPeriodStats.TimePeriod = TimePeriod;
                    currentPeriodStats.Pair = Pair;
                    currentPeriodStats.Ticker = Ticker;
                    currentPeriodStats.SetupName = "~Blue";
                    AllResults.Add(currentPeriodStats);
                }
            }

            return AllResults;
        }

        /// <summary>
        /// Runs the primary setup once per TickerTimeFrame key, then every secondary setup of the
        /// same family. isCalled, isCalledShort, IsCalculated and IsCalculatedShort live on the key
        /// objects inside LatestElements and persist between calls. A key that has already
        /// succeeded is skipped until those flags are cleared. The returned list holds only the
        /// statistics produced during this call.
        /// </summary>
        public static List<PerformanceStatistics> GetResults(IEnumerable<HeatMapElement> MapElements, Dictionary<TickerTimeFrame, HeatMapElement> LatestElements, List<HeatMapTestElement> ElementStates, string Ticker, string Pair, int TimePeriod, bool islong, int MinTf, int MaxTf, PerformanceStatistics pStats = null)
        {
            IEnumerable<string> EleStates = null;
            List<PerformanceStatistics> FullList = new List<PerformanceStatistics>();

            // The key object, not the element, is kept because the gate flags below are read from
            // it and written back to it. With no entry for TimePeriod, nothing runs and an empty
            // list is returned.
            var currentTF = LatestElements.Where(k => k.Key.TimeFrame == TimePeriod).Select(k => k.Key).FirstOrDefault();

            MapElements = MapElements.OrderBy(k => k.ElementDate);

            // The neighbour lookups match GetAnnualResults. The "Plus" offsets and the "Minus"
            // offset are steps in the timeframe index as computed by TimeFrameMaths.
            var currentTfPlus1Element = LatestElements.Where(k => k.Key.TimeFrame == TimeFrameMaths(TimePeriod, 1, k.Value.LengthOfTradingDay)).Select(k => k.Value).FirstOrDefault();
            var currentTfMinus1Element = LatestElements.Where(k => k.Key.TimeFrame == TimeFrameMaths(TimePeriod, -1, k.Value.LengthOfTradingDay)).Select(k => k.Value).FirstOrDefault();
            var currentTfPlus2Element = LatestElements.Where(k => k.Key.TimeFrame == TimeFrameMaths(TimePeriod, 2, k.Value.LengthOfTradingDay)).Select(k => k.Value).FirstOrDefault();
            var currentTfElement = LatestElements.Where(k => k.Key.TimeFrame == TimePeriod).Select(k => k.Value).FirstOrDefault();

            if (currentTF != null)
            {
                if (islong)
                {
                    // Excludes the primary setup, because it has already been run as the base
                    // above. Distinct prevents repeating a setup whose states appear more than
                    // once.
                    EleStates = ElementStates.Where(k => !string.IsNullOrEmpty(k.SetupName) && k.SetupName.StartsWith("~") && k.SetupName != "~Blue").Select(k => k.SetupName).Distinct();
                    // A caller-supplied pStats suppresses the primary run. That object is then
                    // used only as baseStats for the secondary setups and is not added to the
                    // returned list.
                    if (!currentTF.isCalled && pStats == null)
                    {
                        var TestStatesYearly = ElementStates.Where(k => k.SetupName == "~Blue").OrderBy(k => k.SetupStage).ToList();
                        pStats = AskQuestions(MapElements, LatestElements, TestStatesYearly, null, TimePeriod, Ticker, Pair, currentTfPlus2Element, currentTfPlus1Element, currentTfMinus1Element, currentTfElement, true);
                        if (pStats != null)
                        {
                            pStats.TimePeriod = TimePeriod;
                            pStats.Pair = Pair;
                            pStats.Ticker = Ticker;
                            pStats.SetupName = "~Blue";
                            FullList.Add(pStats);
                            // The flag is set only when the primary replay produced statistics. A
                            // null result leaves it false, so the next call tries again.
                            currentTF.isCalled = true;
                        }
                        else
                        {
                            currentTF.isCalled = false;
                        }
                    }
                }
                else
                {
                    // The short path mirrors the long one with the "@" family. It excludes "@Red"
                    // and runs "@Red" as its primary setup with isLong false.
                    EleStates = ElementStates.Where(k => !string.IsNullOrEmpty(k.SetupName) && k.SetupName.StartsWith("@") && k.SetupName != "@Red").Select(k => k.SetupName).Distinct();
                    if (!currentTF.isCalledShort && pStats == null)
                    {
                        var TestStatesYearly = ElementStates.Where(k => k.SetupName == "@Red").OrderBy(k => k.SetupStage).ToList();
                        pStats = AskQuestions(MapElements, LatestElements, TestStatesYearly, null, TimePeriod, Ticker, Pair, currentTfPlus2Element, currentTfPlus1Element, currentTfMinus1Element, currentTfElement, false);
                        if (pStats != null)
                        {
                            pStats.TimePeriod = TimePeriod;
                            pStats.Ticker = Ticker;
                            pStats.Pair = Pair;
                            pStats.SetupName = "@Red";
                            FullList.Add(pStats);
                            currentTF.isCalledShort = true;
                        }
                        else
                        {
                            currentTF.isCalledShort = false;
                        }
                    }
                }

                // For example, with MinTf 1 and MaxTf 9, timeframes 1, 7, 8 and 9 are treated as
                // edges.
                var closeStatement = false;
                // At the edge timeframes some neighbours cannot exist, so the secondary setups run
                // there even without all four neighbour elements.
                if (TimePeriod == MinTf || TimePeriod == MaxTf - 1 || TimePeriod == MaxTf - 2 || TimePeriod == MaxTf)
                    closeStatement = true;

                if (islong)
                {
                    // IsCalculated is rewritten after every secondary setup, so after the loop it
                    // holds the outcome of the last setup enumerated. An earlier setup that
                    // succeeded does not keep it true.
                    if (!currentTF.IsCalculated)
                        if ((currentTfElement != null && currentTfPlus1Element != null && currentTfMinus1Element != null && currentTfPlus2Element != null) || closeStatement)
                        {
                            foreach (var EleStat in EleStates)
                            {
                                // Each secondary setup gets its own stage list in ascending
                                // SetupStage order, and AskQuestions uses indexes into that list
                                // as stage numbers.
                                var ElementStatesBlue = ElementStates.Where(k => k.SetupName == EleStat).OrderBy(k => k.SetupStage).ToList();

                                // pStats can be null here when the primary run was skipped or
                                // produced nothing. The secondary result is then scored without
                                // the base win-rate adjustment and overwrites the element's stored
                                // score unconditionally.
                                var baseStats = AskQuestions(MapElements, LatestElements, ElementStatesBlue, pStats, TimePeriod, Ticker, Pair, currentTfPlus2Element, currentTfPlus1Element, currentTfMinus1Element, currentTfElement, true);

                                if (baseStats != null)
                                {
                                    baseStats.TimePeriod = TimePeriod;
                                    baseStats.Ticker = Ticker;
                                    baseStats.Pair = Pair;
                                    baseStats.SetupName = EleStat;
                                    FullList.Add(baseStats);
                                    currentTF.IsCalculated = true;
                                }
                                else
                                {
                                    currentTF.IsCalculated = false;
                                }
                            }
                        }
                }
                else
                {
                    // The short counterpart of the block above. It uses IsCalculatedShort and "@"
                    // setups and passes isLong false.
                    if (!currentTF.IsCalculatedShort)
                        if ((currentTfElement != null && currentTfPlus1Element != null && currentTfMinus1Element != null && currentTfPlus2Element != null) || closeStatement)
                        {
                            foreach (var EleStat in EleStates)
                            {
                                var ElementStatesRed = ElementStates.Where(k => k.SetupName == EleStat).OrderBy(k => k.SetupStage).ToList();

                                var baseStats = AskQuestions(MapElements, LatestElements, ElementStatesRed, pStats, TimePeriod, Ticker, Pair, currentTfPlus2Element, currentTfPlus1Element, currentTfMinus1Element, currentTfElement, false);

                                if (baseStats != null)
                                {
                                    baseStats.TimePeriod = TimePeriod;
                                    baseStats.Ticker = Ticker;
                                    baseStats.Pair = Pair;
                                    baseStats.SetupName = EleStat;
                                    FullList.Add(baseStats);
                                    currentTF.IsCalculatedShort = true;
                                }
                                else
                                {
                                    currentTF.IsCalculatedShort = false;
                                }
                            }
                        }
                }
            }

            return FullList;
        }

        /// <summary>
        /// Builds per-month percentage changes from the first and last elements of each month with
        /// positive TotalValue. For example, a start of 1000 and an end of 1050 give 5%.
        /// </summary>
        private static List<MonthlyStatistics> CalculateMonthlyPerformance(IEnumerable<HeatMapElement> BasketElements, string Ticker)
        {
            List<MonthlyStatistics> monthlyStats = new List<MonthlyStatistics>();

            // Only elements with positive TotalValue are used, which keeps the start value used as
            // a divisor above zero.
            var FullStrategyElements = BasketElements.Where(k => k.TotalValue > 0).ToList();

            // Years and months come from the filtered elements only, so a month whose elements all
            // have zero TotalValue gives no entry.
            var performanceYears = FullStrategyElements.Select(k => k.ElementDate.Year).Distinct().ToList();

            foreach (var perfYear in performanceYears)
            {
                var performanceYearElements = FullStrategyElements.Where(k => k.ElementDate.Year == perfYear);

                var performanceMonths = performanceYearElements.Select(k => k.ElementDate.Month).Distinct().ToList();

                foreach (var perfMonth in performanceMonths)
                {
                    // The list is materialised once because it is scanned four times below.
                    var performanceMonthElements = performanceYearElements.Where(k => k.ElementDate.Month == perfMonth).ToList();

                    DateTime startDate = performanceMonthElements.Select(l => l.ElementDate).Min();
                    DateTime endDate = performanceMonthElements.Select(l => l.ElementDate).Max();

                    // When several elements share the earliest or latest timestamp, the first one
                    // in input order is used.
                    var startMonthElement = performanceMonthElements.Where(k => k.ElementDate == startDate).FirstOrDefault();
                    var endMonthElement = performanceMonthElements.Where(k => k.ElementDate == endDate).FirstOrDefault();

                    if (startMonthElement != null && endMonthElement != null)
                    {
                        // A month with a single element gives start equal to end and a 0% change.
                        MonthlyStatistics perf = new MonthlyStatistics(Ticker, startDate, endDate)
                        {

                            PctChange = (endMonthElement.TotalValue - startMonthElement.TotalValue) / startMonthElement.TotalValue * 100,
                            MonthStartValue = startMonthElement.TotalValue,
                            MonthEndValue = endMonthElement.TotalValue
                        };
                        // The flag reflects only the month's last element. A month that ended flat
                        // reports false even if it held a position earlier.
                        perf.CurrentlyInMarket = endMonthElement.PositionSize > 0 ? true : false;
                        monthlyStats.Add(perf);
                    }
                }
            }

            return monthlyStats;
        }

        /// <summary>
        /// Splits the ordered elements by calendar year and, for each year with at least
        /// PERFORM_DELAY candles, rebuilds its statistics from the stored positions. Years without
        /// trades are dropped. At least one element with a non-zero Close is required, or the start
        /// element is null.
        /// </summary>
        private static List<PerformanceStatistics> CalculateAnnualPerformance(IEnumerable<HeatMapElement> BasketElements, string Ticker, string Pair, int TimeFrame)
        {
            // Zero-Close elements are removed first because Close is the divisor in BuyHoldCagr.
            var FullStrategyElements = BasketElements.Where(k => k.Close != 0).ToList();

            var strategyStartElement = FullStrategyElements.FirstOrDefault();
            var strategyEndElement = FullStrategyElements.LastOrDefault();
            var perfResults = new List<PerformanceStatistics>();

            for (int year = strategyStartElement.ElementDate.Year; year <= strategyEndElement.ElementDate.Year; year++)
            {
                // The year query is lazy, so every Count, Sum and foreach below re-enumerates it.
                // All of them see the same elements in the order given by the caller.
                var yearElements = FullStrategyElements.Where(k => k.ElementDate.Year == year);

                var starter = yearElements.FirstOrDefault();
                var ender = yearElements.LastOrDefault();
                // candleCount is a double, so the int counts divided by it below are
                // floating-point divisions and do not truncate.
                double candleCount = yearElements.Count();

                // Years shorter than PERFORM_DELAY candles, such as a partial first year with 10
                // bars, are skipped completely and add no statistics.
                if (candleCount >= RowPerformance.PERFORM_DELAY)
                {
                    // The year fraction uses a 365.25-day year. A full January to December span
                    // gives about 1, and a 6-month span about 0.5.
                    var numberOfYears = (ender.ElementDate - starter.ElementDate).TotalMinutes / (365.25 * 24 * 60);
                    // Each distinct Holding + Cash value is treated as one trade state, so
                    // TradeFrequency is candles per state. For example, 250 candles over 10 states
                    // gives 25.
                    var c = yearElements.OrderBy(k => k.ElementDate).GroupBy(k => k.Holding + k.Cash);

                    // A year whose Holding + Cash never changes has one group, so its
                    // TradeFrequency equals its candle count.
                    var numberDiffTrades = c.Count();

                    var stratPerf = new PerformanceStatistics(Ticker, Pair, starter.ElementDate, ender.ElementDate, TimeFrame)
                    {
                        BuyHoldCagr = (Math.Pow((ender.Close) / (starter.Close), (1 / numberOfYears)) - 1) * 100,
                        AdjustedTimeInMarket = yearElements.Sum(k => k.PositionSize) / candleCount * 100,
                        TimeInMarket = (yearElements.Count(k => k.PositionSize != 0) / candleCount) * 100,
                        TradeFrequency = candleCount / numberDiffTrades,
                        StartDate = starter.ElementDate,
                        EndDate = ender.ElementDate,

                    };
                    // earlierDatum starts flat, so a year whose first element already holds a
                    // position treats that element as an entry edge.
                    var earlierDatum = new HeatMapElement();
                    var startPoint = new HeatMapElement();
                    earlierDatum.PositionSize = 0;

                    // wait is true while the loop is looking for an entry and false while it is
                    // looking for an exit.
                    bool wait = true;

                    var pbCount = 0;
                    int last = 0;
                    int total = 0;
                    int lastPbDiff = 0;
                    int secondLastPbDiff = 0;
                    double totalPositive = 0;
                    double totalWinForPos = 0;
                    double totalNegative = 0;
                    double totalLoseForNeg = 0;
                    double orderLength = 0;
                    double maxLoss = 0;
                    double maxWin = 0;

                    candleCount = yearElements.Count();

                    c = yearElements.OrderBy(k => k.ElementDate).GroupBy(k => k.Holding + k.Cash);
                    numberDiffTrades = c.Count();

                    stratPerf.BuyHoldCagr = (Math.Pow((ender.Close) / (starter.Close), (1 / numberOfYears)) - 1) * 100;
                    stratPerf.AdjustedTimeInMarket = yearElements.Sum(k => k.PositionSize) / candleCount * 100;
                    stratPerf.TimeInMarket = (yearElements.Count(k => k.PositionSize != 0) / candleCount) * 100;
                    stratPerf.TradeFrequency = candleCount / numberDiffTrades;
                    stratPerf.StartDate = starter.ElementDate;
                    stratPerf.EndDate = ender.ElementDate;

                    foreach (var element in yearElements)
                    {

                        // A trade edge is a switch between flat and holding, or the year's last
                        // element. Edges are taken alternately as entries and exits.
                        if ((((element.PositionSize == 0 && earlierDatum.PositionSize != 0) || (element.PositionSize != 0 && earlierDatum.PositionSize == 0)) && element.ElementDate != DateTime.MinValue) || element == ender)
                        {
                            if (wait)
                            {
                                // An entry edge without a fill price is skipped, and the next edge
                                // is then tried as the entry.
                                if (element.TradePrice == 0)
                                {
                                    // continue also skips the earlierDatum update at the end of
                                    // the loop. The next element is therefore compared with the
                                    // element before this skipped one, not with the skipped one.
                                    continue;
                                }

                                // The entry element is kept so that its TradePrice, TotalValue,
                                // ElementDate and PbCount can be read when the exit edge arrives.
                                startPoint = element;
                                pbCount = element.PbCount;
                                wait = false;
                            }
                            else
                            {
                                // The default startPoint has ElementDate DateTime.MinValue, so an
                                // exit edge that arrives before any real entry is ignored.
                                if (startPoint.ElementDate != DateTime.MinValue)
                                {
                                    var diff = Double.MinValue;

                                    // A trade still open at the year's end, with no fill on the
                                    // last candle, is marked at that candle's Close.
                                    if (element.TradePrice == 0 && element.ElementDate == ender.ElementDate)
                                    {
                                        // For example, an entry fill of 100 and a last Close of
                                        // 110 give 0.10.
                                        diff = ((element.Close - startPoint.TradePrice) / startPoint.TradePrice);
                                    }
                                    else
                                    {
                                        diff = ((element.TradePrice - startPoint.TradePrice) / startPoint.TradePrice);
                                    }

                                    // PbDiff is the change in PbCount between entry and exit.
                                    // Entry 3 and exit 7 give 4.
                                    element.PbDiff = element.PbCount - pbCount;
                                    element.WinSize = diff;
                                    element.LastPbDiff = lastPbDiff;
                                    element.SecondLastPbDiff = secondLastPbDiff;
                                    // This shifts the PbDiff history forward, as in AskQuestions,
                                    // so the next exit records this trade's values as its previous
                                    // ones.
                                    lastPbDiff = element.PbDiff;
                                    secondLastPbDiff = element.LastPbDiff;

                                    // A return of exactly 0 counts as a win, which raises the win
                                    // count and the win-to-loss ratio.
                                    if (diff >= 0)
                                    {
                                        if (diff > maxWin)
                                        {
                                            maxWin = diff;
                                        }

                                        var newTradeWin = new TradeStats(element.Ticker, element.Pair, startPoint.ElementDate, element.ElementDate, true, TimeFrame);

                                        // Money results are TotalValue differences between exit
                                        // and entry elements. Here the entry's TotalValue is used
                                        // as stored, without the cash substitution that
                                        // AskQuestions applies.
                                        totalWinForPos += (element.TotalValue - startPoint.TotalValue);
                                        totalPositive += diff;
                                        total++;
                                        // The per-trade money value is stored undivided here,
                                        // unlike in AskQuestions, which divides it by 100.
                                        newTradeWin.WinSize = (element.TotalValue - startPoint.TotalValue);
                                        newTradeWin.Cagr = diff;
                                        newTradeWin.StartPrice = startPoint.TradePrice;
                                        if (element.TradePrice == 0 && element.ElementDate == ender.ElementDate)
                                        {
                                            newTradeWin.EndPrice = element.Close;
                                        }
                                        else
                                        {
                                            newTradeWin.EndPrice = element.TradePrice;
                                        }

                                        stratPerf.Trades.Add(newTradeWin);
                                    }
                                    else
                                    {
                                        // maxLoss starts at 0 and only moves down, so it stays at
                                        // 0 when there are no losing trades.
                                        if (diff < maxLoss)
                                        {
                                            maxLoss = diff;
                                        }

                                        var newTradeLoss = new TradeStats(element.Ticker, element.Pair, startPoint.ElementDate, element.ElementDate, true, TimeFrame);

                                        newTradeLoss.LossSize = (element.TotalValue - startPoint.TotalValue);
                                        newTradeLoss.Cagr = diff;
                                        newTradeLoss.StartPrice = startPoint.TradePrice;
                                        if (element.TradePrice == 0 && element.ElementDate == ender.ElementDate)
                                        {
                                            newTradeLoss.EndPrice = element.Close;
                                        }
                                        else
                                        {
                                            newTradeLoss.EndPrice = element.TradePrice;
                                        }

                                        stratPerf.Trades.Add(newTradeLoss);

                                        totalNegative += diff;
                                        totalLoseForNeg += (element.TotalValue - startPoint.TotalValue);
                                        last++;
                                    }

                                    // Holding time is summed in days and averaged over all trades
                                    // into TradeDuration.
                                    orderLength += (element.ElementDate - startPoint.ElementDate).TotalDays;


                                }

                                // wait is reset whether or not a trade was recorded, so the next
                                // edge is always treated as an entry.
                                wait = true;

                            }
                        }

                        earlierDatum = element;

                    }


                    // The extremes are stored as percentages. A best trade return of 0.12 becomes
                    // 12.
                    stratPerf.MaxLoss = maxLoss * 100;
                    stratPerf.MaxWin = maxWin * 100;

                    if (total != 0)
                    {
                        stratPerf.AvgWin = (totalPositive / total) * 100;
                    }
                    else
                    {
                        stratPerf.AvgWin = 0;
                    }
                    if (last != 0)
                    {
                        stratPerf.AvgLoss = (totalNegative / last) * 100;
                    }
                    else
                    {
                        stratPerf.AvgLoss = 0;
                    }

                    // Years with no trades would give 0/0 here, but they are dropped by the
                    // Trades.Any check below.
                    stratPerf.TradeDuration = orderLength / (total + last);

                    stratPerf.WinSize = totalWinForPos;
                    stratPerf.LossSize = totalLoseForNeg;
                    stratPerf.NumberOfTrades = total + last;
                    // The cast avoids integer division. Three wins and one loss give 0.75.
                    stratPerf.WinLoseRatio = (double)total / (last + total);

                    bool currentlyInMarket = false;
                    // "In market" is true when exactly one of IsGain and IsGrey holds on the final
                    // element.
                    if ((ender.IsGain && !ender.IsGrey) || (ender.IsGrey && !ender.IsGain))
                    {
                        currentlyInMarket = true;
                    }

                    // The strategy growth uses TotalValue instead of Close. Going from 100000 to
                    // 110000 over 0.5 years gives 1.1² − 1, or 21%.
                    stratPerf.Cagr = (Math.Pow((ender.TotalValue) / (starter.TotalValue), (1 / numberOfYears)) - 1) * 100;

                    stratPerf.PctChange = ((ender.TotalValue - starter.TotalValue) / starter.TotalValue) * 100;
                    // ProfitFactor is gross win over gross loss. LossSize is negative, hence the
                    // minus: 300 won and -150 lost gives 2.
                    stratPerf.ProfitFactor = -stratPerf.WinSize / stratPerf.LossSize;
                    stratPerf.CurrentlyInMarket = currentlyInMarket;

                    // Expectancy uses the percentage averages, so a 0.75 win rate with AvgWin 4
                    // and AvgLoss −2 gives 3 − 0.5 = 2.5.
                    stratPerf.Expectancy = stratPerf.WinLoseRatio * stratPerf.AvgWin - ((1 - stratPerf.WinLoseRatio) * Math.Abs(stratPerf.AvgLoss));

                    // A year is published only if at least one entry-exit pair was recorded.
                    if (stratPerf.Trades.Any())
                        perfResults.Add(stratPerf);
                }
            }


            return perfResults;
        }

        /// <summary>
        /// Computes how far the last price is from the reversal level that will fire next, as a
        /// fraction of that level, and sets the reversal flags. Nothing is done when ReversalPrice
        /// is 0, or when no last price, adjusted or relative, nor Close is available.
        /// </summary>
        public static void CalcTriggerPct(HeatMapElement ElementToUpdate)
        {
            double triggerPC = 0;


            if (ElementToUpdate.ReversalPrice != 0)
            {

                // The sync runs on every call with a non-zero ReversalPrice, before any price is
                // read, even when no usable last price is found afterwards.
                ElementToUpdate.SyncReversalPriceCurrent();
                double lastPrice;

                // Relative elements are measured against PX_LAST_RELATIVE and all others against
                // PX_LAST_ADJUSTED. Close is only the fallback when the chosen one is 0.
                if (ElementToUpdate.isRelative)
                {
                    lastPrice = ElementToUpdate.PX_LAST_RELATIVE;
                }
                else
                {
                    lastPrice = ElementToUpdate.PX_LAST_ADJUSTED;
                }

                if (lastPrice == 0)
                {
                    lastPrice = ElementToUpdate.Close;
                }

                if (lastPrice != 0)
                {

                    // Inside a grey range the nearer of the two reversal levels is taken. With
                    // reversal 110, grey reversal 90 and last 105, the gap to 110 is 5 against 15
                    // to 90. The trigger is (110 - 105) / 110 ≈ 0.045 toward the upper level, and
                    // it is stored as -0.045 because the reversal is upward.
                    if (ElementToUpdate.IsGrey)
                    {
                        // This branch covers the case where the main reversal is the upper level.
                        // The else branch below covers a grey level at or above the main one.
                        if (ElementToUpdate.ReversalPrice > ElementToUpdate.GreyReversalPrice)
                        {
                            if ((ElementToUpdate.ReversalPrice - lastPrice) < (lastPrice - ElementToUpdate.GreyReversalPrice))
                            {
                                ElementToUpdate.IsGreyReversalInPlay = false;
                                triggerPC = (ElementToUpdate.ReversalPrice - lastPrice) / Math.Abs(ElementToUpdate.ReversalPrice);
                                ElementToUpdate.IsReversingToUp = true;
                            }
                            else
                            {
                                ElementToUpdate.IsGreyReversalInPlay = true;
                                triggerPC = (ElementToUpdate.GreyReversalPrice - lastPrice) / Math.Abs(ElementToUpdate.GreyReversalPrice);
                                ElementToUpdate.IsReversingToUp = false;
                            }
                        }
                        else
                        {
                            // Here the grey level is the upper one. With reversal 90, grey 110 and
                            // last 95, the gap to 110 is 15 against 5 to 90, so the main level is
                            // used: (90 − 95) / 90 ≈ −0.056, downward and not flipped.
                            if ((ElementToUpdate.GreyReversalPrice - lastPrice) < (lastPrice - ElementToUpdate.ReversalPrice))
                            {
                                ElementToUpdate.IsGreyReversalInPlay = true;
                                triggerPC = (ElementToUpdate.GreyReversalPrice - lastPrice) / Math.Abs(ElementToUpdate.GreyReversalPrice);
                                ElementToUpdate.IsReversingToUp = true;
                            }
                            else
                            {
                                ElementToUpdate.IsGreyReversalInPlay = false;
                                triggerPC = (ElementToUpdate.ReversalPrice - lastPrice) / Math.Abs(ElementToUpdate.ReversalPrice);
                                ElementToUpdate.IsReversingToUp = false;
                            }

                        }
                    }
                    else
                    {
                        ElementToUpdate.IsGreyReversalInPlay = false;
                        // Outside a grey range the reversal runs against the current colour. A
                        // gain bar with reversal 95 and last 100 gives (95 − 100) / 95 ≈ −0.053,
                        // downward, stored as is.
                        triggerPC = (ElementToUpdate.ReversalPrice - lastPrice) / Math.Abs(ElementToUpdate.ReversalPrice);
                        ElementToUpdate.IsReversingToUp = !ElementToUpdate.IsGain;
                    }

                    // The stored value is left unchanged when the result is not finite or has the
                    // same magnitude as before. The sign is flipped for upward reversals.
                    if (!Double.IsNaN(triggerPC) && !Double.IsInfinity(triggerPC) && Math.Abs(triggerPC) != Math.Abs(ElementToUpdate.ToTriggerPct))
                    {
                        if (ElementToUpdate.IsReversingToUp)
                        {
                            ElementToUpdate.ToTriggerPct = -triggerPC;
                        }
                        else
                        {
                            ElementToUpdate.ToTriggerPct = triggerPC;
                        }
                    }
                }
            }
        }

        private static bool IsStrongOrExtreme(HeatMapElement element)
        {
            // PivotScore is tested unrounded, so 54.6 fails here even though the label bucketing
            // rounds it to 55.
            return element != null && !element.IsGrey && element.PivotScore >= 55;
        }

        /// <summary>
        /// True when the remaining trigger distance is at most threshold × AlgoSize. With a
        /// ToTriggerPct of 0.02 and an AlgoSize of 0.1, progress is 0.2, which passes the 0.25
        /// threshold but not 0.1. A zero distance or size returns false.
        /// </summary>
        private static bool IsProgressNearFull(HeatMapElement element, double threshold)
        {
            if (element == null || element.AlgoSize == 0 || element.ToTriggerPct == 0)
            {
                return false;
            }

            // The absolute value is used, so a level that has already been crossed (positive
            // ToTriggerPct) counts as near just as a level not yet reached does.
            var progressPct = Math.Abs(element.ToTriggerPct / element.AlgoSize);

            return !Double.IsNaN(progressPct) && !Double.IsInfinity(progressPct) && progressPct <= threshold;
        }

        private static bool IsMidOrWeakLabel(string label)
        {
            // The prefixes are matched case-sensitively and ordinally, so labels such as "MidUp"
            // and "WeakDown" match while "Up" and "Range" do not.
            return !string.IsNullOrEmpty(label) &&
                   (label.StartsWith("Mid", StringComparison.Ordinal) ||
                    label.StartsWith("Weak", StringComparison.Ordinal));
        }

        /// <summary>
        /// For a grey range, points the watch toward whichever edge the last price is nearer. With
        /// edges 90 and 110 and a last price of 104, the result is Up-Watch; a tie also goes up. If
        /// either edge is missing, or the edges are not distinct, the element's own reversal
        /// direction decides.
        /// </summary>
        private static string GetRangeEdgeWatchLabel(HeatMapElement element)
        {
            if (element == null)
            {
                // A missing element defaults to a downward watch label instead of an empty one.
                return "Down-Watch";
            }

            var upperReversalPrice = Math.Max(element.ReversalPrice, element.GreyReversalPrice);
            var lowerReversalPrice = Math.Min(element.ReversalPrice, element.GreyReversalPrice);

            // Equal or zero edges cannot define a range, which also prevents the distance
            // comparison below from seeing a degenerate span.
            if (upperReversalPrice == 0 || lowerReversalPrice == 0 || upperReversalPrice <= lowerReversalPrice)
            {
                return element.IsReversingToUp ? "Up-Watch" : "Down-Watch";
            }

            // The last price is chosen exactly as in CalcTriggerPct, falling back to Close when it
            // is 0.
            var lastPrice = element.isRelative ? element.PX_LAST_RELATIVE : element.PX_LAST_ADJUSTED;
            if (lastPrice == 0)
            {
                lastPrice = element.Close;
            }

            var distanceToUpperReversal = Math.Abs(upperReversalPrice - lastPrice);
            var distanceToLowerReversal = Math.Abs(lastPrice - lowerReversalPrice);

            return distanceToUpperReversal <= distanceToLowerReversal ? "Up-Watch" : "Down-Watch";
        }

        /// <summary>
        /// Recomputes the focus element's watch label from its neighbour timeframes. No previous
        /// element is passed, so the OverBt/OverSd test is never reached on this path.
        /// </summary>
        public static void RefreshRealtimeWatchLabel(
            HeatMapElement focusElement,
            HeatMapElement lowerTfPlus1,
            HeatMapElement lowerTfPlus2,
            HeatMapElement upperTfMinus1)
        {
            if (focusElement == null)
            {
                return;
            }

            // The lower arguments take the longer timeframes and the upper argument the shorter
            // one, matching the order AskQuestions uses.
            var refreshedLabel = GetPivotStateLabelWithWatch(
                focusElement,
                lowerTfPlus1,
                lowerTfPlus2,
                upperTfMinus1,
                WATCH_MTF_PROGRESS_THRESHOLD,
                WATCH_FORCE_WATCH_THRESHOLD);

            // Writes the label only when it differs, compared ordinally.
            if (!string.Equals(focusElement.AlgoShortString, refreshedLabel, StringComparison.Ordinal))
            {
                focusElement.AlgoShortString = refreshedLabel;
            }
        }

        /// <summary>
        /// The label precedence is fixed. First, a pivot drop of 2 or more against an earlier
        /// same-direction bar above 59 gives OverBt/OverSd. Next, a trigger within the force
        /// threshold gives a watch label. A grey element then keeps its base label. Finally, a
        /// watch label is given only when both longer timeframes oppose the focus and the trigger
        /// is within the timeframe-progress threshold.
        /// </summary>
        private static string GetPivotStateLabelWithWatch(
            HeatMapElement focusElement,
            HeatMapElement lowerTfPlus1,
            HeatMapElement lowerTfPlus2,
            HeatMapElement upperTfMinus1,
            double mtfProgressThreshold,
            double forceWatchThreshold,
            HeatMapElement previousFocusElement = null)
        {
            // The base label is computed first, so each early return below can fall back to it.
            var baseLabel = GetPivotStateLabel(focusElement);

            if (focusElement != null &&
                !focusElement.IsGrey &&
                previousFocusElement != null &&
                !previousFocusElement.IsGrey)
            {
                // Direction for grey bars comes from IsGreyGain, but both bars must be non-grey to
                // reach here, so in practice IsGain decides.
                var isCurrentLong = GetDirection(focusElement.IsGain, focusElement.IsGrey, focusElement.IsGreyGain);
                var isPreviousLong = GetDirection(previousFocusElement.IsGain, previousFocusElement.IsGrey, previousFocusElement.IsGreyGain);
                var hasSameDirection = isCurrentLong == isPreviousLong;
                var wasOversoldOrOverbought = previousFocusElement.PivotScore > OVERSOLD_WATCH_MIN_PIVOT_SCORE;
                // Compares against the bar before the focus bar. For example, 62 falling to 59 is
                // a drop of 3 and qualifies.
                var hasStronglyNegativeMomentum = (previousFocusElement.PivotScore - focusElement.PivotScore) >= WATCH_EXTREME_PIVOT_DROP_THRESHOLD;

                if (hasSameDirection &&
                    wasOversoldOrOverbought &&
                    hasStronglyNegativeMomentum)
                {
                    return isCurrentLong ? "OverBt-Watch" : "OverSd-Watch";
                }
            }

            if (focusElement == null)
            {
                return baseLabel;
            }

            // A near-full trigger overrides both timeframe alignment and the grey base label. At
            // 0.1, a ToTriggerPct of 0.005 with an AlgoSize of 0.1 (progress 0.05) is enough.
            if (IsProgressNearFull(focusElement, forceWatchThreshold))
            {
                if (focusElement.IsGrey)
                {
                    return GetRangeEdgeWatchLabel(focusElement);
                }

                return focusElement.IsReversingToUp ? "Up-Watch" : "Down-Watch";
            }

            if (focusElement.IsGrey)
            {
                return baseLabel;
            }

            var focusDirection = GetDirection(focusElement.IsGain, focusElement.IsGrey, focusElement.IsGreyGain);
            // Both longer timeframes must be present and non-grey, or the base label stands.
            if (lowerTfPlus1 == null || lowerTfPlus2 == null || lowerTfPlus1.IsGrey || lowerTfPlus2.IsGrey)
            {
                return baseLabel;
            }

            var lowerDirection = GetDirection(lowerTfPlus1.IsGain, lowerTfPlus1.IsGrey, lowerTfPlus1.IsGreyGain);
            var extremeLowerDirection = GetDirection(lowerTfPlus2.IsGain, lowerTfPlus2.IsGrey, lowerTfPlus2.IsGreyGain);
            // Both longer timeframes must oppose the focus direction. Agreement from either one
            // keeps the base label.
            if (lowerDirection == focusDirection || extremeLowerDirection == focusDirection)
            {
                return baseLabel;
            }

            var hasLowerHtfExtremeProgress = IsProgressNearFull(focusElement, mtfProgressThreshold);
            if (!hasLowerHtfExtremeProgress)
            {
                return baseLabel;
            }

            var isFocusStrongOrExtreme = IsStrongOrExtreme(focusElement);
            var isUpperStrongOrExtreme = upperTfMinus1 != null &&
                                         IsStrongOrExtreme(upperTfMinus1) &&
                                         GetDirection(upperTfMinus1.IsGain, upperTfMinus1.IsGrey, upperTfMinus1.IsGreyGain) == focusDirection;

            // This check is reached only after hasLowerHtfExtremeProgress was found true, so it
            // never returns here.
            if ((isFocusStrongOrExtreme || isUpperStrongOrExtreme) && !hasLowerHtfExtremeProgress)
            {
                return baseLabel;
            }


            // The watch direction follows the reversal direction that CalcTriggerPct last stored
            // on the element.
            return focusElement.IsReversingToUp ? "Up-Watch" : "Down-Watch";
        }

        /// <summary>
        /// Replays one staged setup over at most the last 4000 elements and builds its trade
        /// statistics. For the current timeframe element it also builds a score breakdown and a
        /// watch label. Returns null when fewer than 6 elements are available or when no score is
        /// built. The method writes into the supplied elements and states: TradePrice,
        /// PositionSize, Cash, Holding, TotalValue, SetupStage, NumCandles, the trigger percentages
        /// and the Algo* fields.
        /// </summary>
        private static PerformanceStatistics AskQuestions(IEnumerable<HeatMapElement> TestElements, Dictionary<TickerTimeFrame, HeatMapElement> LatestElements, List<HeatMapTestElement> statesForSetup, PerformanceStatistics baseStats, int TimePeriod, string Ticker, string Pair, HeatMapElement currentTfPlus2, HeatMapElement currentTfPlus1, HeatMapElement currentTfMinus1, HeatMapElement tfElementCurrent, bool isLong, PerformanceStatistics longerStats = null)
        {
            // BuyPositionTestState means the current stage matched on this candle.
            // SellPositionTestState marks a fresh stage-0 match whose bookkeeping runs on the next
            // candle. PositionSwitchTestState is passed as isTestOpen to MatchesCurrentPhase.
            bool BuyPositionTestState = false;
            bool setupComplete = false;
            bool SellPositionTestState = false;
            bool existsInOppositeState = false;
            bool PositionSwitchTestState = false;
            // marketPlace is the fill side passed to CalculateTradePrice: true means a buy, false
            // means a sell.
            bool marketPlace = true;

            // Null until the final stage supplies CreatesLongPosition or the first candle after
            // completion sets it.
            bool? CreatesPosition = null;

            int stateCount = 0;
            String CurrentTfDesc = string.Empty;
            String TfPlus1Desc = string.Empty;
            String TfPlus2Desc = string.Empty;
            String TfMinus1Desc = string.Empty;

            if (tfElementCurrent != null)
            {
                // Display names come from the enum of timeframe indexes. A missing neighbour
                // leaves its prefix empty in the description lines.
                CurrentTfDesc = ((TimeFrameDisplayNameEnum)tfElementCurrent.timePeriod).ToString();
            }

            if (currentTfPlus1 != null)
            {
                TfPlus1Desc = ((TimeFrameDisplayNameEnum)currentTfPlus1.timePeriod).ToString();
            }

            if (currentTfPlus2 != null)
            {
                TfPlus2Desc = ((TimeFrameDisplayNameEnum)currentTfPlus2.timePeriod).ToString();
            }

            if (currentTfMinus1 != null)
            {
                TfMinus1Desc = ((TimeFrameDisplayNameEnum)currentTfMinus1.timePeriod).ToString();
            }

            // With three states, finalStage is 2. With a single state it is 0, so the entry stage
            // is also the final stage and completes immediately.
            int finalStage = statesForSetup.Count() - 1;
            // StateBeingTested is the index being tried, vDay remembers the stage seen on the
            // previous bookkeeping candle, and totalDay counts candles in that stage.
            int StateBeingTested = 0;
            int vDay = 0;
            int totalDay = 0;

            // Caps the replay at the newest 4000 elements. For 4500 elements this skips the first
            // 500, and for 300 it skips none.
            var CalculationStart = Math.Max(TestElements.Count() - 4000, 0);
            var EnoughDataToCalculate = TestElements.Skip(CalculationStart);

            double marketPower = 0;
            // holdingForPeriod is the share count currently held. It carries across candles in the
            // fill pass.
            long holdingForPeriod = 0;
            // Notional starting cash. Trade results are later taken as differences of TotalValue,
            // so only ratios matter.
            double cashBalance = 100000000;

            // Count re-enumerates the source each time. A lazy TestElements, such as a per-year
            // query, is re-filtered on every pass below.
            if (EnoughDataToCalculate.Count() < 6)
            {
                return null;
            }
            var startDateTime = EnoughDataToCalculate.FirstOrDefault();
            var endDateTime = EnoughDataToCalculate.LastOrDefault();

            // The newest element's Holding is zeroed before the replay. The same check repeats
            // after the sort below.
            if (endDateTime != null && endDateTime.Holding != 0)
            {
                endDateTime.Holding = 0;
            }

            // Stage indexes below assume ascending SetupStage order, with index 0 the entry stage
            // and finalStage the last. An empty list fails at the FirstOrDefault on the next
            // lines, so at least one state is required.
            statesForSetup = statesForSetup.OrderBy(k => k.SetupStage).ToList();

            if (endDateTime != null && endDateTime.Holding != 0)
            {
                endDateTime.Holding = 0;
            }

            // The name of the lowest-stage state is used as the setup name for labels, trades and
            // the family check in scoring.
            var setupName = statesForSetup.FirstOrDefault().SetupName;

            // The statistics take their timeframe from the newest element's timePeriod. Callers
            // restamp TimePeriod afterwards.
            var currentPeriodStats = new PerformanceStatistics(Ticker, Pair, startDateTime.ElementDate, endDateTime.ElementDate, endDateTime.timePeriod);

            // The span is measured in 8766-hour years, which is the divisor for Cagr further down.
            var YearsHeld = (endDateTime.ElementDate - startDateTime.ElementDate).TotalHours / 8766;
            var earlierDatum = new HeatMapElement();
            var startPoint = new HeatMapElement();
            earlierDatum.PositionSize = 0;

            endDateTime = EnoughDataToCalculate.LastOrDefault();

            stateCount = 0;
            foreach (var element in EnoughDataToCalculate)
            {
                // Fills from an earlier replay over the same elements are cleared, so only edges
                // found in this run carry a price.
                element.TradePrice = 0;


                // Stage bookkeeping runs on the candle after stage 0 first matched, and on every
                // candle while a later stage is under test.
                if ((SellPositionTestState && StateBeingTested == 0) || !SellPositionTestState && StateBeingTested > 0)
                {

                    if (!setupComplete)
                    {
                        // totalDay counts consecutive candles spent in the same stage. It restarts
                        // when the stage changes or once the setup is complete.
                        if (StateBeingTested == vDay)
                        {
                            totalDay++;
                        }
                        else
                        {
                            totalDay = 0;
                        }

                    }
                    else
                    {
                        totalDay = 0;
                    }

                    // vDay is updated only on bookkeeping candles, so totalDay counts consecutive
                    // bookkeeping candles in one stage.
                    vDay = StateBeingTested;


                    // Clearing the flag below the final stage forces the stage test further down
                    // to run again on this candle.
                    if (BuyPositionTestState && StateBeingTested < finalStage)
                    {
                        BuyPositionTestState = false;
                    }

                    // A stage advances only when the candle has left the current stage, already
                    // fits the next one, and the current stage's candle-count window was met. The
                    // count is then recorded on the new stage.
                    if (MatchesCurrentPhase(element, statesForSetup[StateBeingTested], PositionSwitchTestState) == false && StateBeingTested < finalStage && MatchesCurrentPhase(element, statesForSetup[StateBeingTested + 1], PositionSwitchTestState))
                    {
                        if (MeetsCandleRequirement(statesForSetup[StateBeingTested], totalDay))
                        {
                            StateBeingTested++;
                            // The count is written into the shared state object, so other callers
                            // holding the same list see it.
                            statesForSetup[StateBeingTested].NumCandles = totalDay;
                        }
                    }

                    // After the bookkeeping, a later stage keeps running it on each candle through
                    // StateBeingTested > 0, not through this flag.
                    SellPositionTestState = false;
                }

                if (!BuyPositionTestState)
                {
                    // The entry stage is re-tested whenever no buy test is open, so stage 0 can
                    // restart a sequence on any candle.
                    if (MatchesCurrentPhase(element, statesForSetup[StateBeingTested], PositionSwitchTestState))
                    {
                        BuyPositionTestState = true;
                        // From here on, TrueTillTrendChange stages pass their bounds. The flag is
                        // reset only when a position is closed against its direction.
                        PositionSwitchTestState = true;

                        if (StateBeingTested == 0)
                        {
                            SellPositionTestState = true;
                            element.SetupStage = 1;
                            element.setupTypeString = "1";
                        }

                        // Reaching the final stage opens a position (marketPower 1).
                        // CreatesLongPosition fixes its direction. If that value is null, the
                        // direction is taken from the first candle after completion.
                        if (StateBeingTested == finalStage)
                        {
                            setupComplete = true;
                            // The family prefix is stripped, so "~Blue" is labelled "Blue ".
                            element.setupTypeString = statesForSetup[StateBeingTested].SetupName.Substring(1) + " ";
                            if (statesForSetup[StateBeingTested].CreatesLongPosition.HasValue)
                            {
                                CreatesPosition = statesForSetup[StateBeingTested].CreatesLongPosition;
                            }

                            marketPower = 1.00;
                            stateCount = 0;
                        }
                    }
                }



                if (setupComplete)
                {
                    if (CreatesPosition.HasValue)
                    {
                        if (stateCount == 0)
                        {
                            // On the first candle after completion, existsInOppositeState records
                            // whether the candle already points the position's way, or is grey
                            // against it.
                            existsInOppositeState = element.IsGain == CreatesPosition || (element.IsGain != CreatesPosition && element.IsGrey);

                            // A final-stage match on the first candle after completion relabels
                            // the element with the full name and stage. A three-stage "~Blue"
                            // becomes "~Blue3".
                            if (MatchesCurrentPhase(element, statesForSetup[finalStage], true))
                            {
                                element.setupTypeString = setupName + (StateBeingTested + 1).ToString();
                                marketPower = 1.00;
                            }
                        }
                        else
                        {
                            if (existsInOppositeState)
                            {
                                // While still at the final stage, the position holds on aligned or
                                // grey candles. The first opposing candle closes it and resets the
                                // whole sequence to stage 0.
                                if (StateBeingTested == finalStage)
                                {
                                    if (element.IsGain == CreatesPosition || element.IsGrey)
                                    {
                                        marketPower = 1.00;
                                    }
                                    else
                                    {
                                        marketPower = 0.00;
                                        StateBeingTested = 0;
                                        BuyPositionTestState = false;
                                        totalDay = 0;
                                        PositionSwitchTestState = false;
                                    }
                                }
                                else if (MatchesCurrentPhase(element, statesForSetup[finalStage], true))
                                {
                                    marketPower = 1.00;
                                }
                                else
                                {
                                    // This ends the completed setup without resetting
                                    // StateBeingTested, so stage matching resumes from the stage
                                    // reached.
                                    marketPower = 0.00;
                                    setupComplete = false;
                                    BuyPositionTestState = false;
                                }
                            }
                            else
                            {
                                // Until the first aligned or grey candle arrives, the position is
                                // held on every candle whatever its colour.
                                if (element.IsGain == CreatesPosition || element.IsGrey)
                                {
                                    existsInOppositeState = true;
                                }

                                marketPower = 1.00;
                            }
                        }
                    }
                    else
                    {
                        // With no fixed direction, the first candle after completion sets it from
                        // its own IsGain, and the position is treated as aligned from then on.
                        existsInOppositeState = true;
                        CreatesPosition = element.IsGain;
                        marketPower = 1.00;
                    }

                    // stateCount counts candles since completion, starting at 1 on the completing
                    // candle. Scoring uses it as tradeLength and as the element's TradeLength.
                    stateCount++;

                }

                if (StateBeingTested > 0)
                {
                    // SetupStage is stored 1-based, so stage index 2 appears as 3.
                    element.SetupStage = StateBeingTested + 1;
                }

                earlierDatum = element;

                // On the newest candle the position is dropped if the final stage's candle window
                // is not satisfied by the bars held so far.
                if (element.ElementDate == endDateTime.ElementDate)
                {
                    // For example, a final stage with MinNumCandles 5 and only 3 candles held ends
                    // the newest candle flat.
                    if (!MeetsCandleRequirement(statesForSetup[finalStage], stateCount))
                    {
                        marketPower = 0.00;
                    }

                }

                // The first pass only decides PositionSize per candle. Cash, Holding and
                // TotalValue are cleared here and rebuilt by the next loop.
                element.PositionSize = marketPower;
                element.Cash = 0;
                element.Holding = 0;
                element.TotalValue = 0;
            }

            // The second pass simulates fills. Each change in PositionSize is a trade edge priced
            // by CalculateTradePrice. The share count is the previous total value divided by that
            // price, truncated to a whole number. For example, 100000000 / 250.4 gives 399361
            // shares.
            foreach (var element in EnoughDataToCalculate)
            {
                if (element != null)
                {
                    // earlierDatum still holds the last element of the first pass here. The first
                    // element is therefore compared with the newest candle's position, not with a
                    // flat state.
                    if (earlierDatum.PositionSize != element.PositionSize)
                    {

                        // On entry, marketPlace selects the fill side. When the direction is not
                        // fixed, it is read from startPoint's colour: red, or grey with gain,
                        // means sell.
                        if (earlierDatum.PositionSize == 0)
                        {
                            if (CreatesPosition != null)
                            {
                                if (CreatesPosition == false)
                                {
                                    marketPlace = false;
                                }
                                else if (CreatesPosition == true)
                                {
                                    marketPlace = true;
                                }
                            }
                            else
                            {
                                if ((!startPoint.IsGain && !startPoint.IsGrey) || (startPoint.IsGain && startPoint.IsGrey))
                                {
                                    marketPlace = false;
                                }
                                else
                                {
                                    marketPlace = true;
                                }
                            }
                        }

                        // On exit the side is the reverse of the entry side, so a long closes on a
                        // sell fill and a short on a buy fill.
                        if (earlierDatum.PositionSize == 1)
                        {
                            if (CreatesPosition == null)
                            {
                                if ((startPoint.IsGain && !startPoint.IsGrey) || (!startPoint.IsGain && startPoint.IsGrey))
                                {
                                    marketPlace = false;
                                }
                                else
                                {
                                    marketPlace = true;
                                }
                            }
                            else if (CreatesPosition == false)
                            {
                                marketPlace = true;
                            }
                            else if (CreatesPosition == true)
                            {
                                marketPlace = false;
                            }
                        }

                        // This is the only place a fill price is set. Candles without a
                        // PositionSize change keep the TradePrice of 0 set in the first pass.
                        element.TradePrice = CalculateTradePrice(earlierDatum, element, marketPlace);

                        long sharesAffordable = 0;
                        // At the start of this pass earlierDatum is the newest element from the
                        // first pass, whose TotalValue was cleared to 0. An edge on the first
                        // element therefore buys 0 shares.
                        if (earlierDatum.TotalValue > 0)
                        {
                            sharesAffordable = (long)(earlierDatum.TotalValue / element.TradePrice);
                        }

                        var previousHolding = holdingForPeriod;
                        // PositionSize 1 holds every affordable share and 0 holds none, so an exit
                        // sells the whole previous holding.
                        holdingForPeriod = (long)(sharesAffordable * element.PositionSize);
                        // Cash moves by the change in shares times the fill price. Buying 399361
                        // shares at 250.4 takes about 100000000 out, and selling them adds the
                        // proceeds back.
                        cashBalance -= (holdingForPeriod - previousHolding) * element.TradePrice;
                    }

                    element.Cash = cashBalance;

                    // Holding is narrowed to int for storage, while the running share count stays
                    // long.
                    element.Holding = (int)holdingForPeriod;
                    // TotalValue marks the held shares at each candle's Close, so it changes even
                    // on candles with no trade.
                    element.TotalValue = cashBalance + (holdingForPeriod * element.Close);
                    // A shallow copy is stored so that later writes to the live element cannot
                    // change the comparison base.
                    earlierDatum = element.ShallowCopy();
                }
            }

            // The newest element's TotalValue is written again from the final cash and shares,
            // after all candles have been processed.
            endDateTime.TotalValue = cashBalance + (holdingForPeriod * endDateTime.Close);

            int total = 0;
            int last = 0;
            int pbCount = 0;
            int lastPbDiff = 0;
            int secondLastPbDiff = 0;
            double totalPositive = 0;
            double totalNegative = 0;
            double totalWinForPos = 0;
            double totalLoseForNeg = 0;
            double orderLength = 0;
            double maxLoss = 0;
            double maxWin = 0;
            bool isFirstPass = true;
            var lastElement = EnoughDataToCalculate.LastOrDefault();

            // The third pass pairs entries with exits to record trades. A trade also closes on the
            // newest candle if a position is still open there.
            foreach (var element in EnoughDataToCalculate)
            {
                // At the start of this pass earlierDatum is the copy of the newest element from
                // the fill pass, so the first element is compared with that candle's PositionSize.
                if (element.PositionSize != earlierDatum.PositionSize || (element.ElementDate == endDateTime.ElementDate && element.PositionSize != 0))
                {

                    if (element.PositionSize > 0 && element.PositionSize != earlierDatum.PositionSize)
                    {
                        // Exits seen before the first entry are ignored because isFirstPass is
                        // still true.
                        if (isFirstPass)
                        {
                            isFirstPass = false;
                        }
                        startPoint = element;
                        // The entry's TotalValue is replaced with the cash before the fill. Win
                        // and loss sizes are therefore measured from the pre-trade cash.
                        startPoint.TotalValue = earlierDatum.Cash;
                        pbCount = element.PbCount;
                    }
                    else
                    {
                        if (!isFirstPass)
                        {
                            if (element.PositionSize == 0 || (element.ElementDate == endDateTime.ElementDate && element.PositionSize != 0))
                            {
                                // The return is taken relative to the entry fill price and is 0
                                // when there was no entry price. For example, entry 100 and exit
                                // 104 give 0.04. The sign is flipped below for shorts, so a
                                // falling short scores positive.
                                // A newest candle with no fill exits at its Close, and the trade
                                // is marked there.
                                var exitPrice = element.TradePrice == 0 && element.ElementDate == lastElement.ElementDate ? element.Close : element.TradePrice;
                                var diff = startPoint.TradePrice != 0 ? ((exitPrice - startPoint.TradePrice) / Math.Abs(startPoint.TradePrice)) : 0;
                                if (CreatesPosition == null)
                                {
                                    // With no fixed direction, a red start, or a grey start with
                                    // gain, is treated as a short and the return sign is flipped.
                                    if (((!startPoint.IsGain && !startPoint.IsGrey) || (startPoint.IsGain && startPoint.IsGrey)))
                                    {
                                        diff = -diff;
                                    }

                                }
                                else if (CreatesPosition == false)
                                {
                                    diff = -diff;
                                }


                                // As in the annual calculation, PbDiff is the PbCount change
                                // between entry and exit, and the two earlier values are copied
                                // from the previous trade.
                                element.PbDiff = element.PbCount - pbCount;
                                element.WinSize = diff;
                                element.LastPbDiff = lastPbDiff;
                                element.SecondLastPbDiff = secondLastPbDiff;
                                lastPbDiff = element.PbDiff;
                                // Shifts the pullback-count history: this trade's PbDiff becomes
                                // the next trade's LastPbDiff, and its LastPbDiff becomes the next
                                // SecondLastPbDiff.
                                secondLastPbDiff = element.LastPbDiff;

                                // A zero return counts as a win.
                                if (diff >= 0)
                                {
                                    if (diff > maxWin)
                                    {
                                        maxWin = diff;
                                    }

                                    totalWinForPos += (element.TotalValue - startPoint.TotalValue);
                                    total++;
                                    totalPositive += diff;

                                    // The TradeStats timeframe argument is the constant 3 here,
                                    // whereas CalculateAnnualPerformance passes its TimeFrame.
                                    var newTradeWin = new TradeStats(element.Ticker, element.Pair, startPoint.ElementDate, element.ElementDate, true, 3);

                                    // The money result is divided by 100 for the per-trade record,
                                    // while the period totals keep the undivided value.
                                    newTradeWin.WinSize = (element.TotalValue - startPoint.TotalValue) / 100;

                                    newTradeWin.Cagr = diff;

                                    newTradeWin.StartPrice = startPoint.TradePrice;
                                    newTradeWin.EndPrice = exitPrice;
                                    newTradeWin.Setup = setupName;
                                    currentPeriodStats.Trades.Add(newTradeWin);
                                }
                                else
                                {
                                    if (diff < maxLoss)
                                    {
                                        maxLoss = diff;
                                    }

                                    totalNegative += diff;
                                    totalLoseForNeg += (element.TotalValue - startPoint.TotalValue);
                                    last++;

                                    var newTradeLoss = new TradeStats(element.Ticker, element.Pair, startPoint.ElementDate, element.ElementDate, true, 3);

                                    newTradeLoss.LossSize = (element.TotalValue - startPoint.TotalValue) / 100;
                                    newTradeLoss.Cagr = diff;

                                    newTradeLoss.StartPrice = startPoint.TradePrice;
                                    newTradeLoss.EndPrice = exitPrice;

                                    newTradeLoss.Setup = setupName;

                                    currentPeriodStats.Trades.Add(newTradeLoss);
                                }

                                orderLength += (element.ElementDate - startPoint.ElementDate).TotalDays;
                            }
                        }
                    }
                }

                earlierDatum = element;
            }

            // Percent conversion as in the annual method. Both extremes stay 0 when no trade of
            // that kind occurred.
            currentPeriodStats.MaxLoss = maxLoss * 100;
            currentPeriodStats.MaxWin = maxWin * 100;

            if (total != 0)
            {
                currentPeriodStats.AvgWin = (totalPositive / total) * 100;
            }
            else
            {
                currentPeriodStats.AvgWin = 0;
            }
            if (last != 0)
            {
                currentPeriodStats.AvgLoss = (totalNegative / last) * 100;
            }
            else
            {
                currentPeriodStats.AvgLoss = 0;
            }

            endDateTime.TotalValue = cashBalance + (holdingForPeriod * endDateTime.Close);

            // With no trades, this division is 0/0, and so is the win-to-loss ratio below, so both
            // become NaN.
            currentPeriodStats.TradeDuration = orderLength / (total + last);

            currentPeriodStats.WinSize = totalWinForPos;
            currentPeriodStats.LossSize = totalLoseForNeg;
            currentPeriodStats.NumberOfTrades = total + last;
            // Compounded annual growth uses YearsHeld in units of 8766 hours, which is 365.25
            // days. A doubling over two years gives 2^(1/2) - 1, about 41.4%.
            currentPeriodStats.Cagr = (Math.Pow((endDateTime.TotalValue) / (startDateTime.TotalValue), (1 / YearsHeld)) - 1) * 100;

            // Measured from the first replayed element. With no trades it keeps the starting cash,
            // and the change is 0%.
            currentPeriodStats.PctChange = ((endDateTime.TotalValue - startDateTime.TotalValue) / startDateTime.TotalValue) * 100;
            currentPeriodStats.WinLoseRatio = (double)total / (double)(last + total);
            currentPeriodStats.SetupName = setupName;

            // Expectancy is win rate × average win minus loss rate × |average loss|. A 0.6 rate
            // with a 3% average win and a -2% average loss gives 1.8 - 0.8 = 1.0.
            currentPeriodStats.Expectancy = currentPeriodStats.WinLoseRatio * currentPeriodStats.AvgWin - ((1 - currentPeriodStats.WinLoseRatio) * Math.Abs(currentPeriodStats.AvgLoss));

            parameterScore ScoreToReturn = null;
            string description = string.Empty;
            string watchDescription = string.Empty;


            if (tfElementCurrent != null)
            {

                // A score is built only when the current element's grey-gain side matches the
                // setup family: "~" setups with grey gain, "@" setups without it.
                if ((tfElementCurrent.IsGreyGain && setupName.StartsWith("~")) || (!tfElementCurrent.IsGreyGain && setupName.StartsWith("@")))
                {
                    // The stored description and label are captured before scoring so they can be
                    // written back if this setup does not beat the stored score.
                    description = tfElementCurrent.AlgoString ?? string.Empty;
                    watchDescription = tfElementCurrent.AlgoShortString ?? string.Empty;

                    // tf3Direction is the current element's direction, with grey bars taking
                    // IsGreyGain. It decides which side every candle and velocity rule favours.
                    var tf3Direction = GetDirection(tfElementCurrent.IsGain, tfElementCurrent.IsGrey, tfElementCurrent.IsGreyGain);

                    ScoreToReturn = new parameterScore(
                        new PivotScoreIsGainPair((int)tfElementCurrent.PivotScore, tf3Direction), null, null, null, 0);
                    ScoreToReturn.ResultDescription = "Score breakdown" + Environment.NewLine;

                    // With this flag false, the right-hand value of every pair below applies.
                    // Several of those values are 0, which disables their rule and its description
                    // line.
                    bool useReliabilityOverrides = false;

                    // Combo adjustments are on, so the pair block further down runs.
                    bool useComboAdjustments = true;

                    int positionPlusScore = useReliabilityOverrides ? 0 : 1;
                    int gainReversalDifference = useReliabilityOverrides ? 6 : 5;
                    int gainReversalStreak = useReliabilityOverrides ? 2 : 10;
                    int watchStateScore = useReliabilityOverrides ? 6 : 8;
                    int momentumReversalScore = useReliabilityOverrides ? 2 : 10;
                    int weakPenalty = useReliabilityOverrides ? -6 : 5;
                    int intersectingTfLowerScore = useReliabilityOverrides ? 0 : -2;
                    int weakUpperMinus1OppositionPenalty = useReliabilityOverrides ? -4 : -6;
                    int confirmationCandleDropScore = useReliabilityOverrides ? 0 : 6;
                    int reversalConfirmPopScore = useReliabilityOverrides ? 7 : 9;
                    int reversalConfirmFollowThroughScore = useReliabilityOverrides ? -8 : 5;
                    int momentumLossShortPenalty = useReliabilityOverrides ? -10 : 0;
                    int momentumScoreShort = useReliabilityOverrides ? -8 : 0;
                    int momentumPenaltyShort = useReliabilityOverrides ? -4 : 0;
                    int lowMomentumPenalty = useReliabilityOverrides ? -4 : -7;
                    int zeroShortPenalty = useReliabilityOverrides ? 0 : -8;
                    int insideCandleScore = useReliabilityOverrides ? -3 : -5;
                    int breakoutScore = useReliabilityOverrides ? 8 : 6;
                    int winRateBonus = useReliabilityOverrides ? 0 : 10;
                    int veryRecentTradeScore = useReliabilityOverrides ? 0 : 7;
                    int recentTradeScore = useReliabilityOverrides ? 0 : 3;
                    int staleTradeScore = useReliabilityOverrides ? 0 : -3;
                    int intersectingTfHigherScore = useReliabilityOverrides ? 11 : 0;
                    int candlePositive = useReliabilityOverrides ? 8 : 0;

                    // This reads the newest candle's size after the candle-window check, so a
                    // position dropped there counts as no position.
                    double positionSize = endDateTime.PositionSize;
                    int tradeLength = stateCount;

                    if (currentTfPlus2 != null)
                    {
                        ScoreToReturn.TwoPeriodsBack = new PivotScoreIsGainPair((int)currentTfPlus2.PivotScore, GetDirection(currentTfPlus2.IsGain, currentTfPlus2.IsGrey, currentTfPlus2.IsGreyGain));
                    }

                    if (currentTfPlus1 != null)
                    {
                        ScoreToReturn.OnePeriodBack = new PivotScoreIsGainPair((int)currentTfPlus1.PivotScore, GetDirection(currentTfPlus1.IsGain, currentTfPlus1.IsGrey, currentTfPlus1.IsGreyGain));
                    }

                    if (currentTfMinus1 != null)
                    {
                        ScoreToReturn.OnePeriodForward = new PivotScoreIsGainPair((int)currentTfMinus1.PivotScore, GetDirection(currentTfMinus1.IsGain, currentTfMinus1.IsGrey, currentTfMinus1.IsGreyGain));
                    }

                    bool wasTfPlus1GainAligned = false;
                    bool wasTfMinus1GainAligned = false;
                    bool wasTfPlus2Opposed = false;
                    bool wasTfMinus1StrongOpposed = false;
                    bool wasTfMinus1GainNearReversal = false;
                    bool wasMomentumBuilding = false;
                    bool wasTfMinus1GainBreakingOut = false;

                    // With the values in use, a held position adds 1.
                    if (positionSize != 0)
                    {
                        ScoreToReturn.ParameterScore += positionPlusScore;
                        if (positionPlusScore != 0)
                        {
                            ScoreToReturn.ResultDescription = ScoreToReturn.ResultDescription + " Position is Current +" + positionPlusScore.ToString() + " " + Environment.NewLine;
                        }
                    }

                    // The shorter step in agreement adds 5. Both bars must be non-grey, so
                    // direction here is plain IsGain.
                    if (currentTfPlus1 != null && ScoreToReturn.OnePeriodBack.IsGain == tfElementCurrent.IsGain && !currentTfPlus1.IsGrey && !tfElementCurrent.IsGrey)
                    {
                        ScoreToReturn.ParameterScore += gainReversalDifference;
                        wasTfPlus1GainAligned = true;
                        if (gainReversalDifference != 0)
                        {
                            ScoreToReturn.ResultDescription = ScoreToReturn.ResultDescription + TfPlus1Desc + " Aligns +" + gainReversalDifference.ToString() + " " + Environment.NewLine;
                        }
                    }

                    // The next shorter timeframe in agreement adds 10, under the same non-grey
                    // condition.
                    if (currentTfMinus1 != null && tfElementCurrent.IsGain == currentTfMinus1.IsGain && !currentTfMinus1.IsGrey && !tfElementCurrent.IsGrey)
                    {
                        ScoreToReturn.ParameterScore += gainReversalStreak;
                        wasTfMinus1GainAligned = true;

                        if (gainReversalStreak != 0)
                        {
                            ScoreToReturn.ResultDescription = ScoreToReturn.ResultDescription + TfMinus1Desc + " TF Aligns +" + gainReversalStreak.ToString() + " " + Environment.NewLine;
                        }
                    }

                    // A grey shorter timeframe under a non-grey current bar adds 8.
                    if (currentTfMinus1 != null && currentTfMinus1.IsGrey && !tfElementCurrent.IsGrey)
                    {
                        ScoreToReturn.ParameterScore += watchStateScore;

                        if (watchStateScore != 0)
                        {
                            ScoreToReturn.ResultDescription = ScoreToReturn.ResultDescription + TfMinus1Desc + " Grey breakout +" + watchStateScore.ToString() + " " + Environment.NewLine;
                        }
                    }

                    if (currentTfPlus2 != null && currentTfPlus1 != null)
                    {
                        var tfHigherDirection = GetDirection(currentTfPlus1.IsGain, currentTfPlus1.IsGrey, currentTfPlus1.IsGreyGain);
                        var tfHigherHigherDirection = GetDirection(currentTfPlus2.IsGain, currentTfPlus2.IsGrey, currentTfPlus2.IsGreyGain);
                        // All three directions must agree and pivot scores must not rise from the
                        // longest to the current, with the longest at 35 or more. For example, 50,
                        // 45, 40 adds 10, while 50, 55, 40 does not.
                        var momentumConfirmed = tf3Direction == tfHigherDirection && tf3Direction == tfHigherHigherDirection &&
                                                ScoreToReturn.TwoPeriodsBack != null && ScoreToReturn.TwoPeriodsBack.PivotSvore >= 35 &&
                                                ScoreToReturn.OnePeriodBack.PivotSvore <= ScoreToReturn.TwoPeriodsBack.PivotSvore &&
                                                ScoreToReturn.CurrentPeriod.PivotSvore <= ScoreToReturn.OnePeriodBack.PivotSvore;

                        if (momentumConfirmed)
                        {
                            ScoreToReturn.ParameterScore += momentumReversalScore;
                            wasMomentumBuilding = true;
                            if (momentumReversalScore != 0)
                            {
                                ScoreToReturn.ResultDescription = ScoreToReturn.ResultDescription + "Momentum building +" + momentumReversalScore.ToString() + " " + Environment.NewLine;
                            }
                        }
                    }

                    // The next-shorter timeframe opposing with a pivot score of 30 or less uses
                    // weakPenalty. A score above 30 uses the opposition penalty further down.
                    // Exactly one of the two can fire.
                    if (currentTfMinus1 != null && ScoreToReturn.CurrentPeriod.IsGain != ScoreToReturn.OnePeriodForward.IsGain && ScoreToReturn.OnePeriodForward.PivotSvore <= 30)
                    {
                        // With the values in use, weakPenalty is +5, so a weak opposing shorter
                        // timeframe adds to the score.
                        ScoreToReturn.ParameterScore += weakPenalty;
                        if (weakPenalty != 0)
                        {
                            ScoreToReturn.ResultDescription = ScoreToReturn.ResultDescription + TfMinus1Desc + " weak <30 " + weakPenalty.ToString() + " " + Environment.NewLine;
                        }
                    }

                    // An opposing longest timeframe subtracts 2 and marks wasTfPlus2Opposed.
                    if (currentTfPlus2 != null && ScoreToReturn.CurrentPeriod.IsGain != ScoreToReturn.TwoPeriodsBack.IsGain)
                    {
                        ScoreToReturn.ParameterScore += intersectingTfLowerScore;
                        wasTfPlus2Opposed = true;
                        if (intersectingTfLowerScore != 0)
                        {
                            ScoreToReturn.ResultDescription = ScoreToReturn.ResultDescription + TfPlus2Desc + " not aligned " + intersectingTfLowerScore.ToString() + " " + Environment.NewLine;
                        }
                    }

                    // An opposing shorter timeframe scoring above 30 subtracts 6 and marks
                    // wasTfMinus1StrongOpposed for the pair rules.
                    if (currentTfMinus1 != null && ScoreToReturn.CurrentPeriod.IsGain != ScoreToReturn.OnePeriodForward.IsGain && ScoreToReturn.OnePeriodForward.PivotSvore > 30)
                    {
                        ScoreToReturn.ParameterScore += weakUpperMinus1OppositionPenalty;
                        wasTfMinus1StrongOpposed = true;
                        if (weakUpperMinus1OppositionPenalty != 0)
                        {
                            ScoreToReturn.ResultDescription = ScoreToReturn.ResultDescription + TfMinus1Desc + " not aligned strong " + weakUpperMinus1OppositionPenalty.ToString() + " " + Environment.NewLine;
                        }
                    }

                    // sizingThreshold is one tenth of the candle's high-low range. For high 110
                    // and low 100, a close at 109 or above counts as near the high, and a close at
                    // 101 or below as near the low.
                    var bodyMagnitude = tfElementCurrent.High - tfElementCurrent.Low;
                    var sizingThreshold = bodyMagnitude / 10;
                    var candleHasRange = bodyMagnitude > 0;
                    // With overrides off, this branch never runs, and long candles take the
                    // else-if below. For example, open 102, close 109.5, high 110 and low 100 give
                    // +2 for the rising close and +4 for closing near the high.
                    if (tf3Direction && useReliabilityOverrides && tfElementCurrent.Close > tfElementCurrent.Open && candleHasRange && tfElementCurrent.Close >= tfElementCurrent.High - sizingThreshold)
                    {
                        ScoreToReturn.ParameterScore += breakoutScore;
                        if (breakoutScore != 0)
                        {
                            ScoreToReturn.ResultDescription = ScoreToReturn.ResultDescription + "Long close near high +" + breakoutScore.ToString() + " " + Environment.NewLine;
                        }
                    }
                    else if (tf3Direction && !useReliabilityOverrides)
                    {
                        if (tfElementCurrent.Close > tfElementCurrent.Open)
                        {
                            ScoreToReturn.ParameterScore += 2;
                            ScoreToReturn.ResultDescription = ScoreToReturn.ResultDescription + "Long close favours direction +2 " + Environment.NewLine;
                        }

                        if (candleHasRange && tfElementCurrent.Close >= tfElementCurrent.High - sizingThreshold)
                        {
                            ScoreToReturn.ParameterScore += 4;
                            ScoreToReturn.ResultDescription = ScoreToReturn.ResultDescription + "Long close near high +4 " + Environment.NewLine;
                        }
                        else if (candleHasRange && tfElementCurrent.Close <= tfElementCurrent.Low + sizingThreshold)
                        {
                            ScoreToReturn.ParameterScore -= 4;
                            ScoreToReturn.ResultDescription = ScoreToReturn.ResultDescription + "Long close near low -4 " + Environment.NewLine;
                        }
                    }
                    else if (!tf3Direction)
                    {
                        // Shorts mirror the long rules: +2 for a falling close, +4 for a close
                        // near the low, and −4 for a close near the high.
                        if (tfElementCurrent.Close < tfElementCurrent.Open)
                        {
                            ScoreToReturn.ParameterScore += 2;
                            ScoreToReturn.ResultDescription = ScoreToReturn.ResultDescription + "Short close favours direction +2 " + Environment.NewLine;
                        }

                        if (candleHasRange && tfElementCurrent.Close <= tfElementCurrent.Low + sizingThreshold)
                        {
                            ScoreToReturn.ParameterScore += 4;
                            ScoreToReturn.ResultDescription = ScoreToReturn.ResultDescription + "Short close near low +4 " + Environment.NewLine;
                        }
                        else if (candleHasRange && tfElementCurrent.Close >= tfElementCurrent.High - sizingThreshold)
                        {
                            ScoreToReturn.ParameterScore -= 4;
                            ScoreToReturn.ResultDescription = ScoreToReturn.ResultDescription + "Short close near high -4 " + Environment.NewLine;
                        }
                    }

                    // A final stage with no distance limit is given the 0.25 watch threshold. This
                    // change is written back into the shared state object.
                    if (statesForSetup[finalStage].MaxDistanceToReversal == 0)
                    {
                        statesForSetup[finalStage].MaxDistanceToReversal = WATCH_MTF_PROGRESS_THRESHOLD;
                    }


                    // A zero trigger percentage is treated as not yet computed. An element whose
                    // real distance is exactly zero gets recomputed each time.
                    if (tfElementCurrent.ToTriggerPct == 0)
                    {
                        CalcTriggerPct(tfElementCurrent);
                    }



                    // From the sign rule in CalcTriggerPct, a positive value means price is
                    // already past the current reversal level, which adds 6.
                    if (tfElementCurrent.ToTriggerPct > 0)
                    {
                        ScoreToReturn.ParameterScore += confirmationCandleDropScore;
                        if (confirmationCandleDropScore != 0)
                        {
                            ScoreToReturn.ResultDescription = ScoreToReturn.ResultDescription + CurrentTfDesc + " breaking out +" + confirmationCandleDropScore.ToString() + " " + Environment.NewLine;
                        }
                    }

                    if (currentTfMinus1 != null)
                    {
                        if (currentTfMinus1.ToTriggerPct == 0)
                        {
                            CalcTriggerPct(currentTfMinus1);
                        }
                        // The same past-the-level test on the shorter timeframe adds 9 and marks
                        // wasTfMinus1GainBreakingOut.
                        if (currentTfMinus1.ToTriggerPct > 0)
                        {
                            ScoreToReturn.ParameterScore += reversalConfirmPopScore;
                            wasTfMinus1GainBreakingOut = true;
                            if (reversalConfirmPopScore != 0)
                            {
                                ScoreToReturn.ResultDescription = ScoreToReturn.ResultDescription + TfMinus1Desc + " breaking out +" + reversalConfirmPopScore.ToString() + " " + Environment.NewLine;
                            }
                        }

                        if (ScoreToReturn.OnePeriodForward != null)
                        {
                            // Adds the near-reversal score when the shorter timeframe opposes the
                            // setup's position direction and its trigger distance, measured in
                            // AlgoSize units, is below the stage's limit.
                            if (ScoreToReturn.OnePeriodForward.IsGain != statesForSetup[finalStage].CreatesLongPosition && Math.Abs(currentTfMinus1.ToTriggerPct / currentTfMinus1.AlgoSize) < statesForSetup[finalStage].MaxDistanceToReversal)
                            {
                                ScoreToReturn.ParameterScore += reversalConfirmFollowThroughScore;
                                wasTfMinus1GainNearReversal = true;
                                if (reversalConfirmFollowThroughScore != 0)
                                {
                                    ScoreToReturn.ResultDescription = ScoreToReturn.ResultDescription + TfMinus1Desc + " near reversal +" + reversalConfirmFollowThroughScore.ToString() + " " + Environment.NewLine;
                                }
                            }
                        }
                    }

                    // The base-setup win rate moves the score by winRateBonus in either direction.
                    // A rate of exactly 0.5 counts as a penalty.
                    if (baseStats != null)
                    {
                        if (baseStats.WinLoseRatio > 0.5)
                        {
                            ScoreToReturn.ParameterScore += winRateBonus;
                            if (winRateBonus != 0)
                            {
                                ScoreToReturn.ResultDescription = ScoreToReturn.ResultDescription + "Base win rate > 50% +" + winRateBonus.ToString() + " " + Environment.NewLine;
                            }
                        }
                        else
                        {
                            ScoreToReturn.ParameterScore -= winRateBonus;
                            if (winRateBonus != 0)
                            {
                                ScoreToReturn.ResultDescription = ScoreToReturn.ResultDescription + "Base win rate <= 50% -" + winRateBonus.ToString() + " " + Environment.NewLine;
                            }
                        }
                    }

                    if (longerStats != null)
                    {
                        // Works like the base-setup rule, moving the score by 10 in either
                        // direction.
                        if (longerStats.WinLoseRatio > 0.5)
                        {
                            ScoreToReturn.ParameterScore += winRateBonus;
                            if (winRateBonus != 0)
                            {
                                ScoreToReturn.ResultDescription = ScoreToReturn.ResultDescription + "Longer TF win rate > 50% +" + winRateBonus.ToString() + " " + Environment.NewLine;
                            }
                        }
                        else
                        {
                            ScoreToReturn.ParameterScore -= winRateBonus;
                            if (winRateBonus != 0)
                            {
                                ScoreToReturn.ResultDescription = ScoreToReturn.ResultDescription + "Longer TF win rate <= 50% -" + winRateBonus.ToString() + " " + Environment.NewLine;
                            }
                        }
                    }

                    // Needs more than one candle held. The shorter timeframe's TrendPowerVelocity
                    // must have the sign of tf3Direction: positive for long, negative for short.
                    var trendVelocityConfirmsReturnSignal = currentTfMinus1 != null &&
                                                            tradeLength > 1 &&
                                                            ((tf3Direction && currentTfMinus1.TrendPowerVelocity > 0) ||
                                                             (!tf3Direction && currentTfMinus1.TrendPowerVelocity < 0));

                    if (trendVelocityConfirmsReturnSignal && useReliabilityOverrides)
                    {
                        ScoreToReturn.ParameterScore += momentumScoreShort;
                        if (momentumScoreShort != 0)
                        {
                            ScoreToReturn.ResultDescription = ScoreToReturn.ResultDescription + TfMinus1Desc + " momentum increasing penalty " + momentumScoreShort.ToString() + " " + Environment.NewLine;
                        }
                    }
                    else if (trendVelocityConfirmsReturnSignal && !useReliabilityOverrides)
                    {
                        // For example, a velocity of 4.2 gives 5.
                        var currentMarketPowerVelocity = currentTfMinus1.TrendPowerVelocity;
                        // Bonus tiers on |velocity|: 5 or more gives 10, 3 or more gives 5, and
                        // anything below 3 gives nothing.
                        var velocityConfirmationBonus = Math.Abs(currentMarketPowerVelocity) >= 5.00
                            ? 10
                            : Math.Abs(currentMarketPowerVelocity) >= 3.00
                                ? 5
                                : 0;

                        if (velocityConfirmationBonus > 0)
                        {
                            ScoreToReturn.ParameterScore += velocityConfirmationBonus;
                            ScoreToReturn.ResultDescription = ScoreToReturn.ResultDescription + TfMinus1Desc + " momentum increasing +" + velocityConfirmationBonus.ToString() + " " + Environment.NewLine;
                        }
                    }

                    var trendVelocityCountersReturnSignal = currentTfMinus1 != null &&
                                                            tradeLength > 1 &&
                                                            ((tf3Direction && currentTfMinus1.TrendPowerVelocity < 0) ||
                                                             (!tf3Direction && currentTfMinus1.TrendPowerVelocity > 0));

                    if (trendVelocityCountersReturnSignal && useReliabilityOverrides)
                    {
                        ScoreToReturn.ParameterScore += momentumPenaltyShort;
                        if (momentumPenaltyShort != 0)
                        {
                            ScoreToReturn.ResultDescription = ScoreToReturn.ResultDescription + TfMinus1Desc + " momentum decreasing penalty " + momentumPenaltyShort.ToString() + " " + Environment.NewLine;
                        }
                    }
                    else if (trendVelocityCountersReturnSignal && !useReliabilityOverrides)
                    {
                        // The opposing case uses the same tiers as a penalty. A velocity of −6
                        // against a long subtracts 10.
                        var currentMarketPowerVelocity = Math.Abs(currentTfMinus1.TrendPowerVelocity);
                        var velocityPenalty = currentMarketPowerVelocity >= 5.00
                            ? 10
                            : currentMarketPowerVelocity >= 3.00
                                ? 5
                                : 0;

                        if (velocityPenalty > 0)
                        {
                            ScoreToReturn.ParameterScore -= velocityPenalty;
                            ScoreToReturn.ResultDescription = ScoreToReturn.ResultDescription + TfMinus1Desc + " momentum decreasing -" + velocityPenalty.ToString() + " " + Environment.NewLine;
                        }
                    }

                    // Held for 1 or 2 candles: +7 and +3. For 3 or 4: +3. For exactly 5: only −3.
                    // Over 5: the stale penalty and then −3. A zero tradeLength skips all of
                    // these.
                    if (tradeLength != 0)
                    {
                        if (tradeLength <= 4)
                        {
                            if (tradeLength < 3)
                            {
                                ScoreToReturn.ParameterScore += veryRecentTradeScore;
                                if (veryRecentTradeScore != 0)
                                {
                                    ScoreToReturn.ResultDescription = ScoreToReturn.ResultDescription + "Trade length very recent +" + veryRecentTradeScore.ToString() + " " + Environment.NewLine;
                                }
                            }

                            ScoreToReturn.ParameterScore += recentTradeScore;
                            if (recentTradeScore != 0)
                            {
                                ScoreToReturn.ResultDescription = ScoreToReturn.ResultDescription + "Trade length recent +" + recentTradeScore.ToString() + " " + Environment.NewLine;
                            }
                        }
                        else
                        {
                            if (tradeLength > 5)
                            {
                                // The stale penalty applies only when more than 5 candles have
                                // been held. A non-negative score loses the smaller of 87.5% of
                                // itself and |score × length / 7|. For example, score 16 held 7
                                // candles loses min(14, 16) = 14, leaving 2. A negative score
                                // loses |score × length / 7|, which pushes it further down.
                                var stalePenalty = ScoreToReturn.ParameterScore >= 0
                                    ? Math.Min((int)(ScoreToReturn.ParameterScore * 0.875), Math.Abs(ScoreToReturn.ParameterScore * tradeLength / 7))
                                    : Math.Abs(ScoreToReturn.ParameterScore * tradeLength / 7);

                                ScoreToReturn.ParameterScore -= stalePenalty;

                                if (stalePenalty != 0)
                                {
                                    ScoreToReturn.ResultDescription = ScoreToReturn.ResultDescription + "Trade length stale penalty -" + stalePenalty.ToString() + " " + Environment.NewLine;
                                }
                            }

                            ScoreToReturn.ParameterScore += staleTradeScore;
                            if (staleTradeScore != 0)
                            {
                                ScoreToReturn.ResultDescription = ScoreToReturn.ResultDescription + "Trade length stale +" + staleTradeScore.ToString() + " " + Environment.NewLine;
                            }
                        }
                    }

                    // The previous bar must exist, and its direction, using the same grey rule,
                    // must match the current one.
                    bool lastBarAligned = tfElementCurrent.PreviousBarExists &&
                                          GetDirection(tfElementCurrent.PreviousBarIsGain, tfElementCurrent.PreviousBarIsGrey, tfElementCurrent.PreviousBarIsGreyGain) == tf3Direction;

                    bool trendVelocityIsIncreasingForCurrentTf = tradeLength > 1 &&
                                                                 ((tf3Direction && tfElementCurrent.TrendPowerVelocity > 0) ||
                                                                  (!tf3Direction && tfElementCurrent.TrendPowerVelocity < 0));

                    // The current-timeframe bonus needs an aligned previous bar. The decreasing
                    // penalty below does not.
                    if (trendVelocityIsIncreasingForCurrentTf && lastBarAligned)
                    {
                        if (useReliabilityOverrides)
                        {
                            ScoreToReturn.ParameterScore += momentumLossShortPenalty;
                            if (momentumLossShortPenalty != 0)
                            {
                                ScoreToReturn.ResultDescription = ScoreToReturn.ResultDescription + CurrentTfDesc + " momentum increasing penalty " + momentumLossShortPenalty.ToString() + " " + Environment.NewLine;
                            }
                        }
                        else
                        {
                            var currentMarketPowerVelocity = tfElementCurrent.TrendPowerVelocity;
                            var velocityBonus = Math.Abs(currentMarketPowerVelocity) >= 5.00
                                ? 10
                                : Math.Abs(currentMarketPowerVelocity) >= 3.00
                                    ? 5
                                    : 0;

                            if (velocityBonus > 0)
                            {
                                ScoreToReturn.ParameterScore += velocityBonus;
                                ScoreToReturn.ResultDescription = ScoreToReturn.ResultDescription + CurrentTfDesc + " momentum increasing +" + velocityBonus.ToString() + " " + Environment.NewLine;
                            }
                        }
                    }

                    bool trendVelocityIsDecreasingForCurrentTf = tradeLength > 1 &&
                                                                 ((tf3Direction && tfElementCurrent.TrendPowerVelocity < 0) ||
                                                                  (!tf3Direction && tfElementCurrent.TrendPowerVelocity > 0));

                    if (trendVelocityIsDecreasingForCurrentTf)
                    {
                        var currentMarketPowerVelocity = Math.Abs(tfElementCurrent.TrendPowerVelocity);
                        var velocityPenalty = currentMarketPowerVelocity >= 5.00
                            ? 10
                            : currentMarketPowerVelocity >= 3.00
                                ? 5
                                : 0;

                        if (velocityPenalty > 0)
                        {
                            ScoreToReturn.ParameterScore -= velocityPenalty;
                            ScoreToReturn.ResultDescription = ScoreToReturn.ResultDescription + CurrentTfDesc + " momentum decreasing -" + velocityPenalty.ToString() + " " + Environment.NewLine;
                        }
                    }

                    // Below 32 subtracts 7, and below 22 subtracts a further 8, so a pivot of 20
                    // loses 15 from these two rules.
                    if (tfElementCurrent.PivotScore < 32)
                    {
                        ScoreToReturn.ParameterScore += lowMomentumPenalty;
                        if (lowMomentumPenalty != 0)
                        {
                            ScoreToReturn.ResultDescription = ScoreToReturn.ResultDescription + CurrentTfDesc + " momentum < 32 " + lowMomentumPenalty.ToString() + " " + Environment.NewLine;
                        }
                    }

                    if (tfElementCurrent.PivotScore < 22)
                    {
                        ScoreToReturn.ParameterScore += zeroShortPenalty;
                        if (zeroShortPenalty != 0)
                        {
                            ScoreToReturn.ResultDescription = ScoreToReturn.ResultDescription + CurrentTfDesc + " momentum < 22 " + zeroShortPenalty.ToString() + " " + Environment.NewLine;
                        }

                        // A pivot score below 22 caps any score above 10 at 9. A score of exactly
                        // 10 is left as is.
                        if (ScoreToReturn.ParameterScore > 10)
                        {
                            ScoreToReturn.ParameterScore = 9;
                            ScoreToReturn.ResultDescription = ScoreToReturn.ResultDescription + CurrentTfDesc + " score capped for low momentum " + Environment.NewLine;
                        }
                    }


                    // Grey candles reshape the score by integer arithmetic. Zero becomes -5, a
                    // positive score is divided by 3 (8 becomes 2), and a negative score is
                    // doubled.
                    if (tfElementCurrent.IsGrey)
                    {
                        if (ScoreToReturn.ParameterScore == 0)
                        {
                            ScoreToReturn.ParameterScore = -5;
                            ScoreToReturn.ResultDescription = ScoreToReturn.ResultDescription + CurrentTfDesc + " grey candle zero score set to -5 " + Environment.NewLine;
                        }
                        else if (ScoreToReturn.ParameterScore > 0)
                        {
                            // Integer division truncates, so 7 becomes 2 and 2 becomes 0.
                            ScoreToReturn.ParameterScore = ScoreToReturn.ParameterScore / 3;
                            ScoreToReturn.ResultDescription = ScoreToReturn.ResultDescription + CurrentTfDesc + " grey candle positive score /3 " + Environment.NewLine;
                        }
                        else
                        {
                            ScoreToReturn.ParameterScore = ScoreToReturn.ParameterScore * 2;
                            ScoreToReturn.ResultDescription = ScoreToReturn.ResultDescription + CurrentTfDesc + " grey candle negative score x2 " + Environment.NewLine;
                        }
                    }

                    // An inside candle whose previous bar disagrees in direction wipes the score
                    // to 0, whatever its sign.
                    if (tfElementCurrent.IsInsideCandle && !lastBarAligned)
                    {
                        int oppositeMomentumPenalty = ScoreToReturn.ParameterScore;
                        if (oppositeMomentumPenalty != 0)
                        {
                            string appliedPenalty = oppositeMomentumPenalty > 0 ? "-" + oppositeMomentumPenalty.ToString() : "+" + Math.Abs(oppositeMomentumPenalty).ToString();
                            ScoreToReturn.ResultDescription = ScoreToReturn.ResultDescription + CurrentTfDesc + " inside candle gate " + appliedPenalty + " " + Environment.NewLine;
                            ScoreToReturn.ParameterScore = 0;
                        }
                    }

                    // An inside candle on the shorter timeframe subtracts 5. This still applies
                    // after the inside-candle gate has zeroed the score.
                    if (currentTfMinus1 != null && currentTfMinus1.IsInsideCandle)
                    {
                        ScoreToReturn.ParameterScore += insideCandleScore;
                        if (insideCandleScore != 0)
                        {
                            ScoreToReturn.ResultDescription = ScoreToReturn.ResultDescription + TfMinus1Desc + " inside candle " + insideCandleScore.ToString() + " " + Environment.NewLine;
                        }
                    }

                    if (useReliabilityOverrides || useComboAdjustments)
                    {
                        // The pivot-below-32 condition here is the same one as the low-momentum
                        // penalty.
                        bool hasStrongWeakPair = tfElementCurrent.PivotScore < 32;
                        bool currentIsAligned = lastBarAligned && trendVelocityIsIncreasingForCurrentTf;
                        bool hasIncreasingMomentum = trendVelocityConfirmsReturnSignal;
                        bool hasDecreasingMomentum = trendVelocityCountersReturnSignal;
                        bool hasPosition = positionSize != 0;
                        bool higherTfAligned = currentTfPlus2 != null &&
                                               ScoreToReturn.CurrentPeriod != null &&
                                               ScoreToReturn.TwoPeriodsBack != null &&
                                               ScoreToReturn.CurrentPeriod.IsGain == ScoreToReturn.TwoPeriodsBack.IsGain;
                        bool insideCandleCombo = currentTfMinus1 != null && currentTfMinus1.IsInsideCandle;
                        bool strongCandle = candleHasRange && ((tf3Direction && tfElementCurrent.Close > tfElementCurrent.Open && tfElementCurrent.Close >= tfElementCurrent.High - sizingThreshold) ||
                                                                (!tf3Direction && tfElementCurrent.Close < tfElementCurrent.Open && tfElementCurrent.Close <= tfElementCurrent.Low + sizingThreshold));
                        int comboModifier = 0;

                        // Pair penalties apply when two signals fire together, on top of the
                        // single-rule points already added.
                        if (hasDecreasingMomentum && wasTfMinus1StrongOpposed)
                        {
                            comboModifier -= 7;
                        }

                        if (insideCandleCombo && wasTfMinus1StrongOpposed)
                        {
                            comboModifier -= 7;
                        }

                        if (wasTfMinus1GainBreakingOut && insideCandleCombo)
                        {
                            comboModifier += 6;
                        }

                        if (currentTfMinus1 != null && currentTfMinus1.IsGrey && !tfElementCurrent.IsGrey && insideCandleCombo)
                        {
                            comboModifier += 6;
                        }

                        if (currentIsAligned && wasTfMinus1StrongOpposed)
                        {
                            comboModifier -= 7;
                        }

                        if (hasPosition && hasIncreasingMomentum)
                        {
                            comboModifier -= 6;
                        }

                        if (higherTfAligned && hasIncreasingMomentum)
                        {
                            comboModifier -= 6;
                        }

                        if (strongCandle && hasIncreasingMomentum)
                        {
                            comboModifier -= 6;
                        }

                        if (currentIsAligned && wasTfMinus1GainNearReversal)
                        {
                            comboModifier -= 7;
                        }

                        if (hasStrongWeakPair && wasTfMinus1StrongOpposed)
                        {
                            comboModifier -= 6;
                        }

                        if (wasTfPlus1GainAligned && wasTfMinus1GainNearReversal)
                        {
                            comboModifier -= 7;
                        }

                        if (currentIsAligned && hasPosition)
                        {
                            comboModifier -= 7;
                        }

                        if (currentIsAligned && higherTfAligned)
                        {
                            comboModifier -= 7;
                        }

                        if (strongCandle && currentIsAligned)
                        {
                            comboModifier -= 7;
                        }

                        if (wasTfPlus1GainAligned && wasTfMinus1StrongOpposed)
                        {
                            comboModifier -= 6;
                        }

                        if (wasMomentumBuilding && wasTfMinus1GainNearReversal)
                        {
                            comboModifier -= 6;
                        }

                        if (currentIsAligned && wasTfPlus1GainAligned)
                        {
                            comboModifier -= 6;
                        }

                        if (hasPosition && wasTfMinus1GainNearReversal)
                        {
                            comboModifier -= 6;
                        }

                        if (higherTfAligned && wasTfMinus1GainNearReversal)
                        {
                            comboModifier -= 6;
                        }

                        if (comboModifier != 0)
                        {
                            ScoreToReturn.ParameterScore += comboModifier;
                            ScoreToReturn.ResultDescription = ScoreToReturn.ResultDescription + "Pair combo adjustment " + (comboModifier >= 0 ? "+" : "") + comboModifier.ToString() + " " + Environment.NewLine;
                        }

                        // Track confirmation count and apply bonus if strong confluence detected
                        int confirmationCount = (wasTfPlus1GainAligned ? 1 : 0) +
                                                (wasTfMinus1GainAligned ? 1 : 0) +
                                                (wasTfMinus1GainBreakingOut ? 1 : 0) +
                                                ((intersectingTfLowerScore != 0 && !wasTfPlus2Opposed) ? 1 : 0);

                        // When intersectingTfLowerScore is 0, the fourth confirmation can never
                        // count and only 3 are required. With the values in use, both bonus
                        // amounts are 0, so neither bonus is added.
                        int minConfirmationsRequired = intersectingTfLowerScore != 0 ? 4 : 3;

                        if (confirmationCount >= minConfirmationsRequired && intersectingTfHigherScore != 0)
                        {
                            ScoreToReturn.ParameterScore += intersectingTfHigherScore;
                            ScoreToReturn.ResultDescription = ScoreToReturn.ResultDescription + "Confluence bonus strong +" + intersectingTfHigherScore.ToString() + " " + Environment.NewLine;
                        }
                        else if (confirmationCount >= minConfirmationsRequired - 1 && candlePositive != 0)
                        {
                            ScoreToReturn.ParameterScore += candlePositive;
                            ScoreToReturn.ResultDescription = ScoreToReturn.ResultDescription + "Confluence bonus medium +" + candlePositive.ToString() + " " + Environment.NewLine;
                        }

                    }

                    // The flag is cleared on every scored run. Nothing else in this class reads or
                    // sets it.
                    tfElementCurrent.AlgoScoreSet = false;

                    // The nearest earlier element within the replayed window, or null. It enables
                    // the OverBt/OverSd test that RefreshRealtimeWatchLabel never reaches.
                    var previousElementSnapshot = EnoughDataToCalculate
                        .Where(k => k != null && k.ElementDate < tfElementCurrent.ElementDate)
                        .OrderByDescending(k => k.ElementDate)
                        .FirstOrDefault();

                    var refreshedWatchLabel = GetPivotStateLabelWithWatch(
                        tfElementCurrent,
                        currentTfPlus1,
                        currentTfPlus2,
                        currentTfMinus1,
                        WATCH_MTF_PROGRESS_THRESHOLD,
                        WATCH_FORCE_WATCH_THRESHOLD,
                        previousElementSnapshot);

                    // With base stats and an existing description, the stored score and text are
                    // replaced only when the new score is higher. Otherwise the earlier text and
                    // label are written back. Without base stats the new result always overwrites.
                    if (baseStats != null && !string.IsNullOrEmpty(description))
                    {
                        // In GetResults the primary setup runs with baseStats null and always
                        // writes first. The secondary setups then compete, and the highest score
                        // keeps its text and label.
                        if (ScoreToReturn.ParameterScore > tfElementCurrent.AlgoScore)
                        {
                            tfElementCurrent.AlgoScore = ScoreToReturn.ParameterScore;
                            tfElementCurrent.AlgoString = ScoreToReturn.ResultDescription;
                            tfElementCurrent.AlgoShortString = refreshedWatchLabel;
                        }
                        else
                        {
                            tfElementCurrent.AlgoString = description;
                            tfElementCurrent.AlgoShortString = watchDescription;
                        }
                    }
                    else
                    {
                        tfElementCurrent.AlgoScore = ScoreToReturn.ParameterScore;
                        tfElementCurrent.AlgoString = ScoreToReturn.ResultDescription;
                        tfElementCurrent.AlgoShortString = refreshedWatchLabel;
                    }

                    // TradeLength is set only from the primary setup that matches the element's
                    // side: "~Blue" for long, "@Red" for short.
                    var isLongSetup = (tfElementCurrent.IsGain && !tfElementCurrent.IsGrey) || (tfElementCurrent.IsGrey && tfElementCurrent.IsGreyGain);
                    if ((isLongSetup && setupName == "~Blue") || (!isLongSetup && setupName == "@Red"))
                    {
                        tfElementCurrent.TradeLength = stateCount;
                    }
                }
            }

            if (currentPeriodStats != null && ScoreToReturn != null)
            {
                // numberOfCandlesInCurrentTrend reads TradeLength from the last element replayed,
                // not from tfElementCurrent.
                currentPeriodStats.numberOfCandlesInCurrentTrend = earlierDatum.TradeLength;
                currentPeriodStats.sortScore = ScoreToReturn;
                return currentPeriodStats;
            }
            // Null whenever no score was built, even if trades were recorded, so callers see
            // nothing for setups of the wrong family.
            return null;

        }

        /// <summary>
        /// Entry fills use the reversal price only when it lies between the candle's open and its
        /// extreme. A grey candle on either side uses the grey pricing. Any other entry fills at
        /// the open, and a same-side transition fills at Close. A zero result falls back to the
        /// open or the close.
        /// </summary>
        private static double CalculateTradePrice(HeatMapElement lastElement, HeatMapElement currentElement, bool isBuy)
        {
            double tradePrice = 0;

            // In AskQuestions, a short entry arrives with a sell and a flat previous element, and
            // a short exit with a buy and a held previous element. Both take the Close branch
            // below.
            if ((isBuy && lastElement.PositionSize == 0) || (!isBuy && lastElement.PositionSize == 1))
            {

                if (lastElement.IsGrey || currentElement.IsGrey)
                {
                    // Grey on either candle takes the grey pricing, even when the reversal level
                    // would also be valid.
                    tradePrice = CalculateGreyTradePrice(lastElement, currentElement, isBuy);
                }
                else if (IsReversalTradeValid(lastElement, currentElement, isBuy))
                {
                    // For a buy with open 100, high 106 and reversal 103, the fill is 103.
                    tradePrice = lastElement.ReversalPrice;
                }
                else
                {
                    tradePrice = currentElement.Open;
                }
            }
            else
            {
                tradePrice = currentElement.Close;
            }

            if (tradePrice == 0)
            {
                // Reached only when the chosen price is exactly 0, such as a zero Open or a zero
                // grey result.
                return DetermineFallbackTradePrice(lastElement, currentElement, isBuy);
            }

            return tradePrice;
        }

        /// <summary>
        /// Prices a grey fill as the effective reversal level shifted by MaxSizeBeforeSplit toward
        /// the trade. The price is kept only if the candle traded through it and closed beyond it,
        /// otherwise Close is used. For example, level 100 with a split size of 2 gives a buy at
        /// 102 when high and close are both above 102.
        /// </summary>
        private static double CalculateGreyTradePrice(HeatMapElement lastElement, HeatMapElement currentElement, bool isBuy)
        {
            double revPrice = CalculateReversalPrice(lastElement);

            double tradePrice = isBuy
                ? revPrice + lastElement.MaxSizeBeforeSplit
                : revPrice - lastElement.MaxSizeBeforeSplit;

            // A buy price must be strictly below both the high and the close. A candle closing
            // exactly at 102 in the example fills at Close.
            if (isBuy && tradePrice < currentElement.High && tradePrice < currentElement.Close)
            {
                return tradePrice;
            }

            // The sell mirror: level 100 with split size 2 gives 98, kept when both low and close
            // are below 98.
            if (!isBuy && tradePrice > currentElement.Low && tradePrice > currentElement.Close)
            {
                return tradePrice;
            }

            return currentElement.Close;
        }

        private static double CalculateReversalPrice(HeatMapElement element)
        {
            double revPrice = element.ReversalPrice;

            // While grey, the grey level replaces the main one only when it lies further in the
            // grey-gain direction.
            if (element.GreyReversalPrice != 0 && element.IsGrey)
            {
                // For a grey-gain element with main 100 and grey 104, 104 is used. With grey 96
                // the main 100 stays.
                if ((element.IsGreyGain && element.GreyReversalPrice > element.ReversalPrice) ||
                    (!element.IsGreyGain && element.GreyReversalPrice < element.ReversalPrice))

                    revPrice = element.GreyReversalPrice;
            }
            return revPrice;
        }

        private static double DetermineFallbackTradePrice(HeatMapElement lastElement, HeatMapElement currentElement, bool isBuy)
        {
            // For a buy, a reversal below the open means the candle gapped past the level, so the
            // open is used. Otherwise the close is used.
            if ((isBuy && lastElement.ReversalPrice < currentElement.Open) ||
                (!isBuy && lastElement.ReversalPrice > currentElement.Open))
            {
                return currentElement.Open;
            }

            return currentElement.Close;
        }

        /// <summary>
        /// For a buy, the reversal must be above the open and no higher than the high. For a sell,
        /// it must be below the open and no lower than the low.
        /// </summary>
        private static bool IsReversalTradeValid(HeatMapElement lastElement, HeatMapElement currentElement, bool isBuy)
        {
            if (isBuy)
            {
                // For example, open 100, high 106 and reversal 103 is valid for a buy, but a
                // reversal of 107 or 99 is not.
                return lastElement.ReversalPrice > currentElement.Open && lastElement.ReversalPrice <= currentElement.High;
            }

            return lastElement.ReversalPrice < currentElement.Open && lastElement.ReversalPrice >= currentElement.Low;
        }

        /// <summary>
        /// Steps a timeframe index by addend, skipping index 4 when the trading day is 16 hours or
        /// shorter. With a short day, 3 + 1 gives 5 instead of 4, and 5 - 1 gives 3. When timeframe
        /// itself is 4, or the day is longer than 16 hours, this is plain addition.
        /// </summary>
        private static int TimeFrameMaths(int timeframe, int addend, TimeSpan LengthOfTradingDay)
        {
            // TimeSpan.Compare returns 1 only when the day is strictly longer than PERFORM_DELAY
            // hours. A day of exactly 16 hours still takes the skip path.
            bool isLongTradingDay = TimeSpan.Compare(LengthOfTradingDay, new TimeSpan(PERFORM_DELAY, 0, 0)) == 1;
            var newTimeframe = timeframe + addend;

            if (!isLongTradingDay && timeframe != 4)
            {
                // Only one index is skipped. With a short day, 2 + 2 gives 5 and 3 + 2 gives 6,
                // while 2 + 1 gives 3 unchanged.
                if (newTimeframe > timeframe && timeframe <= 4 && newTimeframe >= 4)
                {
                    newTimeframe += 1;
                }
                else if (newTimeframe < timeframe && timeframe >= 4 && newTimeframe <= 4)
                {
                    newTimeframe -= 1;
                }
            }
            return newTimeframe;
        }

        /// <summary>
        /// Grey candles take their direction from IsGreyGain; otherwise IsGain is used.
        /// </summary>
        private static bool GetDirection(bool isGain, bool isGrey, bool isGreyGain)
        {
            if (isGrey)
            {
                isGain = isGreyGain;
            }

            return isGain;
        }

        /// <summary>
        /// True when velocity falls by at least dropThreshold or the pivot score drops by at least
        /// that much since the previous bar. For example, a threshold of 2 with a velocity of -2.5
        /// qualifies.
        /// </summary>
        private static bool HasExtremeWatchDrop(HeatMapElement current, HeatMapElement previous, double dropThreshold)
        {
            if (current == null)
            {
                return false;
            }

            var velocityIsFallingFast = current.TrendPowerVelocity <= -dropThreshold;
            // A null previous element leaves only the velocity test, so a velocity of −1 with a
            // threshold of 2 returns false.
            var extremeMomentumFallingFast = previous != null && (previous.PivotScore - current.PivotScore) >= dropThreshold;

            return velocityIsFallingFast || extremeMomentumFallingFast;
        }

        /// <summary>
        /// The pivot score is rounded before bucketing: 65 and above, 55, 35, 25, then below. For
        /// example, 54.6 rounds to 55 and gives StrongUp/StrongDown. A grey element is always
        /// "Range", and a direction flip from the previous bar gives NewUp/NewDown before any score
        /// test.
        /// </summary>
        private static string GetPivotStateLabel(HeatMapElement element)
        {
            if (element == null)
            {
                return string.Empty;
            }

            var isLong = GetDirection(element.IsGain, element.IsGrey, element.IsGreyGain);
            // A non-grey bar whose previous bar, read with the same grey rule, points the other
            // way is a new reversal.
            var isNewReversalCandle = element.PreviousBarExists &&
                                      !element.IsGrey &&
                                      GetDirection(element.PreviousBarIsGain, element.PreviousBarIsGrey, element.PreviousBarIsGreyGain) != isLong;

            if (element.IsGrey)
            {
                return "Range";
            }

            if (isNewReversalCandle)
            {
                return isLong ? "NewUp" : "NewDown";
            }

            // Math.Round rounds halves to even by default, so 54.5 becomes 54 and lands in the 35
            // bucket, while 55.5 becomes 56.
            var roundedPivot = (int)Math.Round(element.PivotScore);
            if (roundedPivot >= 65)
            {
                return isLong ? "Overbight" : "Oversold";
            }

            if (roundedPivot >= 55)
            {
                return isLong ? "StrongUp" : "StrongDown";
            }

            if (roundedPivot >= 35)
            {
                return isLong ? "Up" : "Down";
            }

            if (roundedPivot >= 25)
            {
                return isLong ? "MidUp" : "MidDown";
            }

            return isLong ? "WeakUp" : "WeakDown";
        }

        /// <summary>
        /// Limits of 0 mean unbounded. Both ends are inclusive, so a count of 3 passes Min 3 and
        /// Max 3.
        /// </summary>
        private static bool MeetsCandleRequirement(HeatMapTestElement ParametersToMatch, int CandleCount)
        {
            bool successFull = true;

            // A count of 0 passes any stage that has no minimum set, which covers the first candle
            // of a stage.
            if (ParametersToMatch.MaxNumCandles != 0)
            {
                if (CandleCount > ParametersToMatch.MaxNumCandles)
                {
                    successFull = false;
                }
            }

            if (ParametersToMatch.MinNumCandles != 0)
            {
                if (CandleCount < ParametersToMatch.MinNumCandles)
                {
                    successFull = false;
                }
            }

            return successFull;
        }

        /// <summary>
        /// Bound values of 0 mean no limit on that measure. IsGrey and IsGain left null are not
        /// tested.
        /// </summary>
        private static bool MatchesCurrentPhase(HeatMapElement ElementToTest, HeatMapTestElement ParametersToMatch, bool isTestOpen)
        {

            bool successFull = true;
            bool isCurrentPeriodState = false;


            // A bound of 0 switches its test off, so a stage cannot express an exact limit of 0.
            if (ParametersToMatch.MaxPivotScore != 0)
            {
                if (ElementToTest.PivotScore > ParametersToMatch.MaxPivotScore)
                {
                    successFull = false;
                }
            }

            if (ParametersToMatch.MinPivotScore != 0)
            {
                if (ElementToTest.PivotScore < ParametersToMatch.MinPivotScore)
                {
                    successFull = false;
                }
            }

            if (ParametersToMatch.MaxTrendPowerVelocity != 0)
            {
                if (ElementToTest.TrendPowerVelocity > ParametersToMatch.MaxTrendPowerVelocity)
                {
                    successFull = false;
                }
            }

            if (ParametersToMatch.MinTrendPowerVelocity != 0)
            {
                if (ElementToTest.TrendPowerVelocity < ParametersToMatch.MinTrendPowerVelocity)
                {
                    successFull = false;
                }
            }

            // When IsGrey is set, the stage fails whenever the element's grey state differs.
            if (ParametersToMatch.IsGrey != null)
            {
                if (ParametersToMatch.IsGrey == ElementToTest.IsGrey)
                {
                    isCurrentPeriodState = true;
                }
                else
                {
                    isCurrentPeriodState = false;
                }

                if (!isCurrentPeriodState)
                {
                    if (ParametersToMatch.IsGrey != ElementToTest.IsGrey)
                    {
                        successFull = false;
                    }
                }
            }

            // A stage marked TrueTillTrendChange passes whenever the test is open, even if the
            // score or velocity bounds failed. The IsGain test below can still reject it.
            if (ParametersToMatch.TrueTillTrendChange == true && isTestOpen == true)
            {
                successFull = true;
            }


            if (ParametersToMatch.IsGain != null)
            {
                // A grey element fails an IsGain stage when its IsGain equals the stage's. It
                // passes when its IsGain differs.
                if (ParametersToMatch.IsGain == ElementToTest.IsGain || ElementToTest.IsGrey == true)
                {
                    if (ParametersToMatch.IsGain == ElementToTest.IsGain && ElementToTest.IsGrey == true)
                    {
                        successFull = false;
                    }
                }
                else
                {
                    successFull = false;
                }
            }



            return successFull;
        }


    }

}
