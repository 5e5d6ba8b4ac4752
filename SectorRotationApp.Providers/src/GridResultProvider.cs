using SectorRotationApp.Interfaces;
using SectorRotationApp.Providers.Calculation;
using SectorRotationApp.Shared;
using SectorRotationApp.Shared.Code;
using SectorRotationApp.Shared.Models;
using CommonServiceLocator;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace SectorRotationApp.Providers
{
    /// <summary>
    /// Class GridResultProvider.
    /// </summary>
    public class GridResultProvider : IGridResultProvider, IDisposable
    {
        #region Constants
        /// <summary>
        /// The gap down string
        /// </summary>
        private const string GAP_DOWN_STRING = "GD";
        /// <summary>
        /// The open close gap down string
        /// </summary>
        private const string OPEN_CLOSE_GAP_DOWN_STRING = "OCGD";
        /// <summary>
        /// The grey continuation string
        /// </summary>
        private const string GREY_CONTINUATION_STRING = "GC";
        /// <summary>
        /// The grey inside break out
        /// </summary>
        private const string GREY_INSIDE_BREAK_OUT = "IBO";
        /// <summary>
        /// The grey inside string
        /// </summary>
        private const string GREY_INSIDE_STRING = "IG";
        /// <summary>
        /// The live candle grey string
        /// </summary>
        private const string LIVE_CANDLE_GREY_STRING = "LCG";
        /// <summary>
        /// The inside continuation mix
        /// </summary>
        private const string INSIDE_CONTINUATION_MIX = "InCon";
        /// <summary>
        /// The grey iceberg string
        /// </summary>
        private const string GREY_ICEBERG_STRING = "IBG";
        /// <summary>
        /// The grey small body break
        /// </summary>
        private const string GREY_SMALL_BODY_BREAK = "SBB";
        /// <summary>
        /// The suppression string
        /// </summary>
        private const string SUPPRESSION_STRING = "SUP";
        /// <summary>
        /// The grey direction change string
        /// </summary>
        private const string GREY_DIRECTION_CHANGE_STRING = "GDC";
        /// <summary>
        /// The short TSI period
        /// </summary>
        private const int SHORT_TSI_NUMBER = 5;
        /// <summary>
        /// The long TSI period
        /// </summary>
        private const int LONG_TSI_NUMBER = 9;
        /// <summary>
        /// The perform delay
        /// </summary>
        private const int PERFORM_DELAY = 0;
        #endregion

        /// <summary>
        /// Records which series supplied the latest first valid date; GetGridResultEvent compares
        /// it with BasketToStart.basket when deciding whether to trim the basket to the common
        /// start date.
        /// </summary>
        private enum BasketToStart
        {
            basket,
            bench,
            currency,
            benchccy
        }

        /// <summary>
        /// Tickers, matched without regard to case, for which GetGridResultEvent counts missing
        /// dates, zero closes, dates before the common start and benchmark rows taken from an
        /// earlier index while converting relative prices.
        /// </summary>
        private static readonly HashSet<string> FeedDiagTickers = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "CIEN US EQUITY",
            "ANET US EQUITY",
            "ERICB SS EQUITY",
            "LOGN SW EQUITY",
            "CSCO US EQUITY",
            "OMC US EQUITY",
            "SXXP INDEX"
        };

        /// <summary>
        /// Gets or sets the period enum.
        /// </summary>
        /// <value>The period enum.</value>
        private static List<PeriodSettings> PeriodEnum { get; set; }

        private static bool ShouldTraceFeedDiag(Basket basket)
        {
            // A null basket or an empty ticker never turns on the diagnostic counters, so the set
            // lookup only runs on a real ticker string.
            return basket != null &&
                   !string.IsNullOrEmpty(basket.Ticker) &&
                   FeedDiagTickers.Contains(basket.Ticker);
        }

        /// <summary>
        /// Gets the number of timeframe calls required before the basket counts as called.
        /// </summary>
        private static int GetRequiredTimeFrameCalls(Basket tempBasket)
        {
            // A null basket needs no calls, which lets callers compare a count of finished
            // timeframes against the result without a separate null test.
            if (tempBasket == null) return 0;

            // Relative baskets are judged on their relative counters, because their series are
            // filled and counted apart from the absolute ones.
            if (tempBasket.isRelative)
            {
                // Errors are subtracted from filled timeframes and the result is clamped at zero;
                // 7 filled with 2 errors needs 5 calls, while 3 filled with 5 errors needs 0
                // rather than -2.
                return Math.Max(0, tempBasket.filledTimeFrameCountRelative - tempBasket.errorTimeFrameCountRelative);
            }

            return Math.Max(0, tempBasket.filledTimeFrameCount - tempBasket.errorTimeFrameCount);
        }

        /// <summary>
        /// Initialises a new instance of the <see cref="GridResultProvider" /> class.
        /// </summary>
        public GridResultProvider()
        {
            // PeriodEnum is static, so each construction overwrites the value seen by every
            // instance, and Dispose on any instance sets it to null for all of them.
            PeriodEnum = GlobalPeriodSettings.PeriodEnum;
        }

        #region Events

        /// <summary>
        /// Occurs when [grid result data update].
        /// </summary>
        public event Action<IGridRequestResult> GridResultDataUpdate;

        /// <summary>
        /// Occurs when [performance long update].
        /// </summary>
        public event Action<IGridRequestResult> PerformanceLongUpdate;

        /// <summary>
        /// Occurs when [performance short update].
        /// </summary>
        public event Action<IGridRequestResult> PerformanceShortUpdate;

        /// <summary>
        /// Occurs when [scrubbed result call].
        /// </summary>
        public event EventHandler ScrubbedResultCall;

        #endregion

        #region Methods

        /// <summary>
        /// Calculates the long short position.
        /// </summary>
        /// <param name="Elements">The elements.</param>
        /// <param name="pair">The pair.</param>
        /// <param name="numberOfCandlesBack">The number of candles back.</param>
        /// <param name="_currentSettings">The current settings.</param>
        /// <param name="timePeriod">The time period.</param>
        /// <param name="timeFrameCountForBasket">The time frame count for basket.</param>
        public void CalcLongShortPosition(List<HeatMapElement> Elements, string pair, int numberOfCandlesBack,
            SettingsClass _currentSettings, int timePeriod, int timeFrameCountForBasket)
        {
            // The last element becomes the result's latest element; an empty list makes this null.
            var tempElementU = Elements.LastOrDefault();

            int elementCount = Elements.Count;

            // The first element is cast to Basket to read the ticker, so the list must be
            // non-empty and must start with a Basket instance, or the cast or the property access
            // throws.
            var ticker = ((Basket)Elements.FirstOrDefault()).Ticker;

            // The result is only built when the event has subscribers; with none the method only
            // reads the list.
            if (PerformanceLongUpdate != null)
            {
                // The whole element list travels with the result, together with the caller's
                // period and the timeframe count set through the initializer.
                GridRequestResult result = new GridRequestResult(ticker, pair, timePeriod, Elements, tempElementU, 1)
                {
                    timeFrameCountForBasket = timeFrameCountForBasket,
                };
                PerformanceLongUpdate(result);
            }
        }

        /// <summary>
        /// Calculates the performance short.
        /// </summary>
        /// <param name="Elements">The elements.</param>
        /// <param name="pair">The pair.</param>
        /// <param name="numberOfCandlesBack">The number of candles back.</param>
        /// <param name="_currentSettings">The current settings.</param>
        /// <param name="timePeriod">The time period.</param>
        /// <param name="timeFrameCountForBasket">The time frame count for basket.</param>
        public void CalcPerformanceShort(List<HeatMapElement> Elements, string pair, int numberOfCandlesBack,
            SettingsClass _currentSettings, int timePeriod, int timeFrameCountForBasket)
        {
            // The latest element read here is not passed on; the result built below carries null
            // in that position.
            var tempElementU = Elements.LastOrDefault();

            int elementCount = Elements.Count;

            // Same precondition as the long variant: the first element must be a Basket for the
            // ticker lookup to succeed.
            var ticker = ((Basket)Elements.FirstOrDefault()).Ticker;

            if (PerformanceShortUpdate != null)
            {
                // Null is passed as the latest element, so subscribers of the short event only
                // receive the full list.
                GridRequestResult result = new GridRequestResult(ticker, pair, timePeriod, Elements, null, 1)
                {
                    timeFrameCountForBasket = timeFrameCountForBasket,
                };
                PerformanceShortUpdate(result);
            }
        }

        /// <summary>
        /// Returns a comparison tolerance of one unit in the last decimal place of whichever value
        /// shows more decimals. For 101.25 and 101.5 the strings have 2 and 1 decimals, so the
        /// tolerance is 0.01; for 100 and 250 there is no decimal point and the tolerance is 1.
        /// </summary>
        private static double GetDynamicEpsilon(double value1, double value2)
        {
            // The "G17" format gives enough digits to round-trip a double, and the invariant
            // culture fixes '.' as the separator, so the decimal count does not depend on the
            // machine's locale. Trailing zeros are trimmed before counting.
            string str1 = value1.ToString("G17", System.Globalization.CultureInfo.InvariantCulture).TrimEnd('0');
            string str2 = value2.ToString("G17", System.Globalization.CultureInfo.InvariantCulture).TrimEnd('0');

            // Digits after the point are counted; a string without a point counts as zero
            // decimals.
            int decimals1 = str1.IndexOf('.') < 0 ? 0 : str1.Length - str1.IndexOf('.') - 1;
            int decimals2 = str2.IndexOf('.') < 0 ? 0 : str2.Length - str2.IndexOf('.') - 1;
            int maxDecimals = Math.Max(decimals1, decimals2);

            // Ten to the power of minus the larger decimal count, so 2 decimals give 0.01.
            return Math.Pow(10, -maxDecimals);
        }

        /// <summary>
        /// Gets the grid result event.
        /// </summary>
        /// <param name="PeriodNumber">The period number.</param>
        /// <param name="basket">The basket.</param>
        /// <param name="ccyBasketPrices">The CCY basket prices.</param>
        /// <param name="ccyBasketDates">The CCY basket dates.</param>
        /// <param name="benchmarkBasketPrices">The benchmark basket prices.</param>
        /// <param name="benchmarkBasketDates">The benchmark basket dates.</param>
        /// <param name="benchCcyBasketPrices">The bench CCY basket prices.</param>
        /// <param name="benchCcyBasketDates">The bench CCY basket dates.</param>
        /// <param name="currentSettings">The current settings.</param>
        /// <param name="ccyBasketMultiplier">The CCY basket multiplier.</param>
        /// <param name="benchCcyBasketMultiplier">The bench CCY basket multiplier.</param>
        /// <param name="benchInstrumentMultiplier">The bench instrument multiplier.</param>
        /// <param name="timerStarted">if set to <c>true</c> [timer started].</param>
        /// <param name="isVolume">if set to <c>true</c> [is volume].</param>
        /// <param name="calculateStats">if set to <c>true</c> [calculate stats].</param>
        public void GetGridResultEvent(int PeriodNumber, Basket basket, double[,] ccyBasketPrices, DateTime[] ccyBasketDates,
             double[,] benchmarkBasketPrices, DateTime[] benchmarkBasketDates, double[,] benchCcyBasketPrices, DateTime[] benchCcyBasketDates,
            SettingsClass currentSettings, double ccyBasketMultiplier, double benchCcyBasketMultiplier, double benchInstrumentMultiplier,
            bool timerStarted, bool isVolume, bool calculateStats)
        {
            // Clones the period's arrays so that the in-place trimming and conversion below leave
            // the basket's stored absolute series untouched; only the relative series is written
            // back later.
            double[,] basketPrices = (double[,])basket.allTimeFramePrices[PeriodNumber].Clone();
            DateTime[] basketDates = (DateTime[])basket.allTimeFrameDates[PeriodNumber].Clone();
            // These lengths stay zero when a series is absent or has no valid date, and which of
            // them are zero decides the conversion branch taken for each candle.
            int CCYBasketLength = 0;
            int benchLength = 0;
            int benchCCYBasketLength = 0;

            HeatMapElement tempElementU = new HeatMapElement();
            List<HeatMapElement> rtnValuesU = new List<HeatMapElement>();

            // Date range to start calcs from
            DateTime commonStartDate = basketDates[0];
            // MinValue marks a series with no usable date; the start-date comparisons below ignore
            // such a series.
            DateTime benchStartDate = DateTime.MinValue;
            DateTime ccyStartDate = DateTime.MinValue;
            DateTime benchCcyStartDate = DateTime.MinValue;
            // Index of the first valid row in each series; the trimming loops start scanning
            // there.
            int indexBasket = 0;
            int indexBench = 0;
            int indexCCY = 0;
            int indexBenchCCY = 0;
            BasketToStart basketToStart;

            // Basket.
            if (commonStartDate == DateTime.MinValue)
            {
                // When the basket's first row has no date, the first dated row becomes its start.
                // If every row is MinValue, the common date stays MinValue and indexBasket stays
                // 0.
                for (int j = 0; j < basketDates.Count(); j++)
                {
                    if (basketDates[j] != DateTime.MinValue)
                    {
                        commonStartDate = basketDates[j];
                        indexBasket = j;
                        break;
                    }
                }
            }

            // The currency series is looked at for both relative and absolute baskets.
            if (ccyBasketDates != null)
            {
                // Currency.
                for (int j = 0; j < ccyBasketDates.Count(); j++)
                {
                    if (ccyBasketDates[j] != DateTime.MinValue)
                    {
                        ccyStartDate = ccyBasketDates[j];
                        indexCCY = j;
                        break;
                    }
                }
            }

            // Benchmark data is used only for relative baskets, so an absolute basket ignores any
            // benchmark arrays passed in.
            if (basket.isRelative && benchmarkBasketDates != null)
            {
                // Benchmark.
                for (int j = 0; j < benchmarkBasketDates.Count(); j++)
                {
                    if (benchmarkBasketDates[j] != DateTime.MinValue)
                    {
                        benchStartDate = benchmarkBasketDates[j];
                        indexBench = j;
                        break;
                    }
                }
            }

            // The benchmark-currency series is likewise used only for relative baskets.
            if (basket.isRelative && benchCcyBasketDates != null)
            {
                // Bench currency.
                for (int j = 0; j < benchCcyBasketDates.Count(); j++)
                {
                    if (benchCcyBasketDates[j] != DateTime.MinValue)
                    {
                        benchCcyStartDate = benchCcyBasketDates[j];
                        indexBenchCCY = j;
                        break;
                    }
                }
            }

            // The common start date moves to the latest first valid date among the series that
            // have one; a basket starting 2 Jan, a benchmark starting 5 Jan and a currency
            // starting 3 Jan give 5 Jan.
            if (benchStartDate != DateTime.MinValue && benchStartDate > commonStartDate)
            {
                commonStartDate = benchStartDate;
            }

            if (ccyStartDate != DateTime.MinValue && ccyStartDate > commonStartDate)
            {
                commonStartDate = ccyStartDate;
            }

            if (benchCcyStartDate != DateTime.MinValue && benchCcyStartDate > commonStartDate)
            {
                commonStartDate = benchCcyStartDate;
            }

            // Create a common date for the basket, benchmark, fx and benchmark fx.
            basketToStart = BasketToStart.basket;
            if (benchStartDate != DateTime.MinValue && benchStartDate > commonStartDate)
            {
                commonStartDate = benchStartDate;
                basketToStart = BasketToStart.bench;
            }

            if (ccyStartDate != DateTime.MinValue && ccyStartDate > commonStartDate)
            {
                commonStartDate = ccyStartDate;
                basketToStart = BasketToStart.currency;
            }

            if (benchCcyStartDate != DateTime.MinValue && benchCcyStartDate > commonStartDate)
            {
                commonStartDate = benchCcyStartDate;
                basketToStart = BasketToStart.benchccy;
            }

            // Trims the basket to rows on or after the common start date. It scans from
            // indexBasket and copies every row from the first qualifying one onward into new,
            // shorter arrays.
            if (basketToStart != BasketToStart.basket && commonStartDate != basketDates[indexBasket])
            {
                bool dataFound = false;
                // The copies keep the source rows readable while basketDates and basketPrices are
                // replaced by the shorter arrays.
                DateTime[] tempBasketDates = (DateTime[])basketDates.Clone();
                double[,] tempBasketPrices = (double[,])basketPrices.Clone();
                int basketLength = tempBasketDates.Count();
                int j = 0;
                for (int i = indexBasket; i < basketLength; i++)
                {
                    if (!dataFound && tempBasketDates[i] >= commonStartDate)
                    {
                        // The new length counts from the first qualifying row to the end, so 100
                        // rows with the first qualifying row at index 20 give 80. If no row
                        // qualifies, the arrays are never replaced and stay as they were.
                        basketDates = new DateTime[basketLength - i];
                        // Each row has five price columns; CreatePriceInfo later reads them as
                        // close, open, two high/low values in either order, and volume.
                        basketPrices = new double[(basketLength - i), 5];
                        dataFound = true;
                    }

                    if (dataFound)
                    {
                        basketDates[j] = tempBasketDates[i];
                        basketPrices[j, 0] = tempBasketPrices[i, 0];
                        basketPrices[j, 1] = tempBasketPrices[i, 1];
                        basketPrices[j, 2] = tempBasketPrices[i, 2];
                        basketPrices[j, 3] = tempBasketPrices[i, 3];
                        basketPrices[j, 4] = tempBasketPrices[i, 4];
                        j++;
                    }
                }
            }

            // The benchmark is trimmed the same way when its own start differs from the common
            // date, so its first row lines up with the basket's first usable candle.
            if (benchStartDate != DateTime.MinValue)
            {
                if (basketToStart != BasketToStart.bench && benchStartDate != commonStartDate)
                {
                    bool dataFound = false;
                    int j = 0;
                    DateTime[] tempBenchDates = (DateTime[])benchmarkBasketDates.Clone();
                    double[,] tempBenchPrices = (double[,])benchmarkBasketPrices.Clone();
                    int benchLength1 = tempBenchDates.Count();
                    for (int i = indexBench; i < benchLength1; i++)
                    {
                        if (!dataFound && tempBenchDates[i] >= commonStartDate)
                        {
                            benchmarkBasketDates = new DateTime[benchLength1 - i];
                            benchmarkBasketPrices = new double[(benchLength1 - i), 5];
                            dataFound = true;
                        }

                        if (dataFound)
                        {
                            benchmarkBasketDates[j] = tempBenchDates[i];
                            benchmarkBasketPrices[j, 0] = tempBenchPrices[i, 0];
                            benchmarkBasketPrices[j, 1] = tempBenchPrices[i, 1];
                            benchmarkBasketPrices[j, 2] = tempBenchPrices[i, 2];
                            benchmarkBasketPrices[j, 3] = tempBenchPrices[i, 3];
                            benchmarkBasketPrices[j, 4] = tempBenchPrices[i, 4];
                            j++;
                        }
                    }
                }

                // benchLength reflects the trimmed array; it stays zero when no benchmark date was
                // found.
                benchLength = benchmarkBasketDates.Count();
            }

            // Same trimming for the currency series.
            if (ccyStartDate != DateTime.MinValue)
            {
                if (basketToStart != BasketToStart.currency && ccyStartDate != commonStartDate)
                {
                    bool dataFound = false;
                    DateTime[] tempCcyDates = (DateTime[])ccyBasketDates.Clone();
                    double[,] tempCcyPrices = (double[,])ccyBasketPrices.Clone();
                    int CCYLen = tempCcyDates.Count();
                    int j = 0;
                    for (int i = indexCCY; i < CCYLen; i++)
                    {
                        if (!dataFound && tempCcyDates[i] >= commonStartDate)
                        {
                            ccyBasketDates = new DateTime[CCYLen - i];
                            ccyBasketPrices = new double[(CCYLen - i), 5];
                            CCYBasketLength = CCYLen - i;
                            dataFound = true;
                        }

                        if (dataFound)
                        {
                            ccyBasketDates[j] = tempCcyDates[i];
                            ccyBasketPrices[j, 0] = tempCcyPrices[i, 0];
                            ccyBasketPrices[j, 1] = tempCcyPrices[i, 1];
                            ccyBasketPrices[j, 2] = tempCcyPrices[i, 2];
                            ccyBasketPrices[j, 3] = tempCcyPrices[i, 3];
                            ccyBasketPrices[j, 4] = tempCcyPrices[i, 4];
                            j++;
                        }
                    }
                }

                // The final length is read from the array itself, which also covers the case where
                // no trimming was needed.
                CCYBasketLength = ccyBasketDates.Count();
            }

            // Same trimming for the benchmark-currency series.
            if (benchCcyStartDate != DateTime.MinValue)
            {
                if (basketToStart != BasketToStart.benchccy && commonStartDate != benchCcyStartDate)
                {
                    bool dataFound = false;
                    DateTime[] tempBenchCCYDates = (DateTime[])benchCcyBasketDates.Clone();
                    double[,] tempBenchCCYPrices = (double[,])benchCcyBasketPrices.Clone();
                    int benchCCYLen = tempBenchCCYDates.Count();
                    int j = 0;
                    for (int i = indexBenchCCY; i < benchCCYLen; i++)
                    {
                        if (!dataFound && tempBenchCCYDates[i] >= commonStartDate)
                        {
                            benchCcyBasketDates = new DateTime[benchCCYLen - i];
                            benchCcyBasketPrices = new double[(benchCCYLen - i), 5];
                            benchCCYBasketLength = benchCCYLen - i;
                            dataFound = true;
                        }

                        if (dataFound)
                        {
                            benchCcyBasketDates[j] = tempBenchCCYDates[i];
                            benchCcyBasketPrices[j, 0] = tempBenchCCYPrices[i, 0];
                            benchCcyBasketPrices[j, 1] = tempBenchCCYPrices[i, 1];
                            benchCcyBasketPrices[j, 2] = tempBenchCCYPrices[i, 2];
                            benchCcyBasketPrices[j, 3] = tempBenchCCYPrices[i, 3];
                            benchCcyBasketPrices[j, 4] = tempBenchCCYPrices[i, 4];
                            j++;
                        }
                    }
                }

                // As with the other series, a zero length here makes the later conversion treat
                // the benchmark currency as absent.
                benchCCYBasketLength = benchCcyBasketDates.Count();
            }

            // Ten rows are the minimum; fewer produce nothing, so no series is stored and no event
            // fires for this call.
            if (basketPrices != null && basketPrices.GetLength(0) > 9)
            {
                var candleCount = basketPrices.GetLength(0);
                candleCount = basketPrices.GetLength(0);
                if (candleCount > 9)
                {
                    // The relative path needs a relative basket and benchmark dates. Everything
                    // else, including a relative basket without benchmark dates, takes the
                    // absolute path further down.
                    if (basket.isRelative && benchmarkBasketDates != null)
                    {
                        // Only periods 3, 7 and 10 are converted and stored here; for any other
                        // period a relative basket goes straight to the filled-count step.
                        if (PeriodNumber == 3 || PeriodNumber == 10 || PeriodNumber == 7)
                        {
                            // Match and start indexes persist across candles, so each series is
                            // scanned forward from where the previous candle stopped; this relies
                            // on every series being in ascending date order.
                            int benchMatchIndex = 0;
                            int ccyMatchIndex = 0;
                            int benchCCYMatchIndex = 0;
                            int ccyStartIndex = 0;
                            int benchStartIndex = 0;
                            int benchCCYStartIndex = 0;
                            benchLength = benchmarkBasketDates.Count();
                            // PX_LAST keeps the basket's last close before any division, so the
                            // displayed price stays in the basket's own units.
                            basket.PX_LAST = basketPrices[basketPrices.GetLength(0) - 1, 0];

                            // Write cursor for compacting accepted rows in place. It never passes
                            // i, and each output column reads only its own input column, so
                            // rewriting row i does not disturb inputs still to be read.
                            int basketTempIndex = 0;
                            // Set when any row is dropped, so the arrays are cut to
                            // basketTempIndex rows afterwards.
                            bool somethingStrange = false;
                            candleCount = basketPrices.GetLength(0);
                            // The counters below are only updated for tickers listed in
                            // FeedDiagTickers.
                            bool traceFeedDiag = ShouldTraceFeedDiag(basket);
                            int missingDateCount = 0;
                            int zeroPriceCount = 0;
                            int benchDenominatorMissingCount = 0;
                            int dateOutOfRangeCount = 0;
                            DateTime firstBenchDenominatorZeroDate = DateTime.MinValue;
                            DateTime firstMissingDate = DateTime.MinValue;
                            int benchIndexClampCount = 0;

                            for (var i = 0; i < candleCount; i++)
                            {
                                // How to exclude bad or missing data?
                                if (basketDates[i] != DateTime.MinValue && Math.Abs(basketPrices[i, 0]) > 0 && basketDates[i] >= commonStartDate)
                                {
                                    // todaysDate is the key matched against the dates of the other
                                    // series.
                                    DateTime todaysDate = basketDates[i];

                                    if (CCYBasketLength > 1)
                                    {
                                        // Walks forward from the last match. An exact date is
                                        // taken at once, the first later date makes the previous
                                        // row the match, and earlier dates keep advancing. With
                                        // rates dated 1, 2 and 4 Jan and a candle on 3 Jan, rows 0
                                        // and 1 are passed and row 2 is later, so row 1 (2 Jan) is
                                        // used.
                                        for (int x = ccyStartIndex; x < CCYBasketLength; x++)
                                        {
                                            if (ccyBasketDates[x] == todaysDate)
                                            {
                                                ccyMatchIndex = x;
                                                ccyStartIndex = ccyMatchIndex;
                                                break;
                                            }

                                            if (ccyBasketDates[x] > todaysDate)
                                            {
                                                // When the first later date is at index 0 or 1, the
                                                // match found so far is kept instead of stepping
                                                // back; from the start of the series, a candle dated
                                                // before the second rate therefore uses row 0.
                                                if (x > 1)
                                                {
                                                    ccyMatchIndex = x - 1;
                                                }

                                                ccyStartIndex = ccyMatchIndex;
                                                break;
                                            }

                                            ccyMatchIndex = x;
                                            ccyStartIndex = ccyMatchIndex;
                                        }

                                        if (ccyMatchIndex < ccyStartIndex && ccyStartIndex < CCYBasketLength)
                                        {
                                            ccyMatchIndex = ccyStartIndex;
                                        }
                                    }

                                    // The benchmark is matched to the candle date with the same
                                    // forward scan.
                                    if (benchLength > 1)
                                    {
                                        for (int x = benchStartIndex; x < benchLength; x++)
                                        {
                                            if (benchmarkBasketDates[x] == todaysDate)
                                            {
                                                benchMatchIndex = x;
                                                benchStartIndex = benchMatchIndex;
                                                break;
                                            }

                                            if (benchmarkBasketDates[x] > todaysDate)
                                            {
                                                if (x > 1)
                                                {
                                                    benchMatchIndex = x - 1;
                                                }

                                                benchStartIndex = benchMatchIndex;
                                                break;
                                            }

                                            benchMatchIndex = x;
                                            benchStartIndex = benchMatchIndex;
                                        }

                                        if (benchMatchIndex < benchStartIndex && benchStartIndex < benchLength)
                                        {
                                            benchMatchIndex = benchStartIndex;
                                        }
                                    }

                                    // The benchmark-currency series is matched with the same
                                    // forward scan.
                                    if (benchCCYBasketLength > 1)
                                    {
                                        for (int x = benchCCYStartIndex; x < benchCCYBasketLength; x++)
                                        {
                                            if (benchCcyBasketDates[x] == todaysDate)
                                            {
                                                benchCCYMatchIndex = x;
                                                benchCCYStartIndex = benchCCYMatchIndex;
                                                break;
                                            }

                                            if (benchCcyBasketDates[x] > todaysDate)
                                            {
                                                if (x > 1)
                                                {
                                                    benchCCYMatchIndex = x - 1;
                                                }

                                                benchCCYStartIndex = benchCCYMatchIndex;
                                                break;
                                            }

                                            benchCCYMatchIndex = x;
                                            benchCCYStartIndex = benchCCYMatchIndex;
                                        }

                                        if (benchCCYMatchIndex < benchCCYStartIndex && benchCCYStartIndex < benchCCYBasketLength)
                                        {
                                            benchCCYMatchIndex = benchCCYStartIndex;
                                        }
                                    }

                                    // From the matched row, steps back over rows whose close is
                                    // zero to the nearest earlier non-zero row; with a match at 5
                                    // and rows 5 and 4 zero, row 3 is used. The walk stops at row
                                    // 0 even when that row is zero.
                                    int benchMarkTempIndex = benchMatchIndex;

                                    if (benchLength > 0)
                                    {
                                        while (benchMarkTempIndex > 0 && Math.Abs(benchmarkBasketPrices[benchMarkTempIndex, 0]) <= 0)
                                        {
                                            benchMarkTempIndex--;
                                        }
                                    }

                                    int ccyTempIndex = ccyMatchIndex;

                                    if (CCYBasketLength > 0)
                                    {
                                        while (ccyTempIndex > 0 && Math.Abs(ccyBasketPrices[ccyTempIndex, 0]) <= 0)
                                        {
                                            ccyTempIndex--;
                                        }
                                    }

                                    int benchCCYTempIndex = benchCCYMatchIndex;

                                    if (benchCCYBasketLength > 0)
                                    {
                                        while (benchCCYTempIndex > 0 && Math.Abs(benchCcyBasketPrices[benchCCYTempIndex, 0]) <= 0)
                                        {
                                            benchCCYTempIndex--;
                                        }
                                    }

                                    // A benchmark close that is still zero after the walk would
                                    // make every division below infinite, so the candle is dropped
                                    // and the arrays will be cut.
                                    if (benchLength > 0 && Math.Abs(benchmarkBasketPrices[benchMarkTempIndex, 0]) <= 0)
                                    {
                                        somethingStrange = true;
                                        if (traceFeedDiag)
                                        {
                                            if (firstMissingDate == DateTime.MinValue)
                                            {
                                                firstMissingDate = basketDates[i];
                                            }

                                            benchDenominatorMissingCount++;
                                            if (firstBenchDenominatorZeroDate == DateTime.MinValue)
                                            {
                                                firstBenchDenominatorZeroDate = basketDates[i];
                                            }
                                        }

                                        continue;
                                    }

                                    // Counts candles whose benchmark value came from an earlier
                                    // row than the matched one.
                                    if (traceFeedDiag && benchLength > 0 && benchMarkTempIndex != benchMatchIndex)
                                    {
                                        benchIndexClampCount++;
                                    }

                                    // Four cases, by which currency series exist: both, neither,
                                    // basket currency only, or benchmark currency only. The open
                                    // column divides by the open of the currency and benchmark
                                    // rows; the other four columns, volume included, divide by
                                    // their closes.
                                    if (benchLength > 0 && benchCCYBasketLength > 0 && CCYBasketLength > 0)
                                    {
                                        double ccyClose = ccyBasketPrices[ccyTempIndex, 0] / ccyBasketMultiplier;
                                        double ccyOpen = ccyBasketPrices[ccyTempIndex, 1] / ccyBasketMultiplier;
                                        // The benchmark is first converted by its own currency:
                                        // the benchmark close over its multiplier, divided by the
                                        // benchmark-currency close over its multiplier.
                                        double benchClose = benchmarkBasketPrices[benchMarkTempIndex, 0] / benchInstrumentMultiplier / (benchCcyBasketPrices[benchCCYTempIndex, 0] / benchCcyBasketMultiplier);
                                        double benchOpen = benchmarkBasketPrices[benchMarkTempIndex, 1] / benchInstrumentMultiplier / (benchCcyBasketPrices[benchCCYTempIndex, 1] / benchCcyBasketMultiplier);
                                        // Basket close 200 with multiplier 1, currency 1.25,
                                        // benchmark 4000 and benchmark currency 1, all with
                                        // multiplier 1, give 200 / 1 / 1.25 / 4000 = 0.04.
                                        basketPrices[basketTempIndex, 0] = basketPrices[i, 0] / basket.BSKT_MULT_FACTOR / ccyClose / benchClose;
                                        basketPrices[basketTempIndex, 1] = basketPrices[i, 1] / basket.BSKT_MULT_FACTOR / ccyOpen / benchOpen;
                                        basketPrices[basketTempIndex, 2] = basketPrices[i, 2] / basket.BSKT_MULT_FACTOR / ccyClose / benchClose;
                                        basketPrices[basketTempIndex, 3] = basketPrices[i, 3] / basket.BSKT_MULT_FACTOR / ccyClose / benchClose;
                                        basketPrices[basketTempIndex, 4] = basketPrices[i, 4] / basket.BSKT_MULT_FACTOR / ccyClose / benchClose;
                                        // The method stored on the basket is the one of the last
                                        // converted candle; CalculateScrubbedResult later copies
                                        // it into each heat-map element.
                                        basket.CalculationMethod = BelreLiaCalcType.CalcType.MULTI_CURRENCY;
                                    }
                                    else if (benchLength > 0 && benchCCYBasketLength == 0 && CCYBasketLength == 0)
                                    {
                                        // When the two multipliers agree to within 0.0001 they
                                        // cancel each other, so the raw prices are divided
                                        // directly without applying either multiplier.
                                        if (Math.Abs(basket.BSKT_MULT_FACTOR - benchInstrumentMultiplier) < 0.0001)
                                        {
                                            double value1 = basketPrices[i, 0];
                                            double value2 = benchmarkBasketPrices[benchMarkTempIndex, 0];

                                            // Values equal to the precision they are quoted in
                                            // give exactly 1 instead of a ratio like 0.9999999
                                            // from representation noise. 101.25 against 101.25
                                            // gives 1, while 101.25 against 101.5 (tolerance 0.01)
                                            // gives about 0.99754.
                                            double dynamicEpsilon = GetDynamicEpsilon(value1, value2);
                                            bool areEqual = Math.Abs(value1 - value2) < dynamicEpsilon;

                                            basketPrices[basketTempIndex, 0] = areEqual ? 1 : value1 / value2;

                                            value1 = basketPrices[i, 1];
                                            value2 = benchmarkBasketPrices[benchMarkTempIndex, 1];

                                            dynamicEpsilon = GetDynamicEpsilon(value1, value2);
                                            areEqual = Math.Abs(value1 - value2) < dynamicEpsilon;

                                            basketPrices[basketTempIndex, 1] = areEqual ? 1 : value1 / value2;

                                            // The two high/low columns and volume are divided by
                                            // the benchmark close with no tolerance test.
                                            double benchClose = benchmarkBasketPrices[benchMarkTempIndex, 0];
                                            basketPrices[basketTempIndex, 2] = basketPrices[i, 2] / benchClose;
                                            basketPrices[basketTempIndex, 3] = basketPrices[i, 3] / benchClose;
                                            basketPrices[basketTempIndex, 4] = basketPrices[i, 4] / benchClose;
                                        }
                                        else
                                        {
                                            // With differing multipliers, each side is first
                                            // scaled by its own multiplier; basket close 500 with
                                            // multiplier 100 against benchmark 2 with multiplier 1
                                            // gives 500 / 100 / 2 = 2.5.
                                            double benchPrices0AfterChecks = benchmarkBasketPrices[benchMarkTempIndex, 0] / benchInstrumentMultiplier;
                                            double benchPrices1AfterChecks = benchmarkBasketPrices[benchMarkTempIndex, 1] / benchInstrumentMultiplier;
                                            double basketPrices0AfterChecks = basket.BSKT_MULT_FACTOR;
                                            basketPrices[basketTempIndex, 0] = basketPrices[i, 0] / basketPrices0AfterChecks / benchPrices0AfterChecks;
                                            basketPrices[basketTempIndex, 1] = basketPrices[i, 1] / basketPrices0AfterChecks / benchPrices1AfterChecks;
                                            basketPrices[basketTempIndex, 2] = basketPrices[i, 2] / basketPrices0AfterChecks / benchPrices0AfterChecks;
                                            basketPrices[basketTempIndex, 3] = basketPrices[i, 3] / basketPrices0AfterChecks / benchPrices0AfterChecks;
                                            basketPrices[basketTempIndex, 4] = basketPrices[i, 4] / basketPrices0AfterChecks / benchPrices0AfterChecks;
                                        }

                                        basket.CalculationMethod = BelreLiaCalcType.CalcType.NO_CURRENCY;
                                    }
                                    else if (benchLength > 0 && benchCCYBasketLength == 0 && CCYBasketLength > 0)
                                    {
                                        // Only the basket currency is present: the basket is
                                        // converted by that currency, and the benchmark is used in
                                        // its own units after its multiplier.
                                        double ccyClose = ccyBasketPrices[ccyTempIndex, 0] / ccyBasketMultiplier;
                                        double ccyOpen = ccyBasketPrices[ccyTempIndex, 1] / ccyBasketMultiplier;
                                        double benchClose = benchmarkBasketPrices[benchMarkTempIndex, 0] / benchInstrumentMultiplier;
                                        double benchOpen = benchmarkBasketPrices[benchMarkTempIndex, 1] / benchInstrumentMultiplier;
                                        basketPrices[basketTempIndex, 0] = basketPrices[i, 0] / basket.BSKT_MULT_FACTOR / ccyClose / benchClose;
                                        basketPrices[basketTempIndex, 1] = basketPrices[i, 1] / basket.BSKT_MULT_FACTOR / ccyOpen / benchOpen;
                                        basketPrices[basketTempIndex, 2] = basketPrices[i, 2] / basket.BSKT_MULT_FACTOR / ccyClose / benchClose;
                                        basketPrices[basketTempIndex, 3] = basketPrices[i, 3] / basket.BSKT_MULT_FACTOR / ccyClose / benchClose;
                                        basketPrices[basketTempIndex, 4] = basketPrices[i, 4] / basket.BSKT_MULT_FACTOR / ccyClose / benchClose;
                                        basket.CalculationMethod = BelreLiaCalcType.CalcType.SINGLE_CURRENCY;
                                    }
                                    else if (benchLength > 0 && benchCCYBasketLength > 0 && CCYBasketLength == 0)
                                    {
                                        // Only the benchmark currency is present: the benchmark is
                                        // converted by it, and the basket itself is only scaled by
                                        // its multiplier.
                                        double benchClose = benchmarkBasketPrices[benchMarkTempIndex, 0] / benchInstrumentMultiplier / (benchCcyBasketPrices[benchCCYTempIndex, 0] / benchCcyBasketMultiplier);
                                        double benchOpen = benchmarkBasketPrices[benchMarkTempIndex, 1] / benchInstrumentMultiplier / (benchCcyBasketPrices[benchCCYTempIndex, 1] / benchCcyBasketMultiplier);
                                        basketPrices[basketTempIndex, 0] = basketPrices[i, 0] / basket.BSKT_MULT_FACTOR / benchClose;
                                        basketPrices[basketTempIndex, 1] = basketPrices[i, 1] / basket.BSKT_MULT_FACTOR / benchOpen;
                                        basketPrices[basketTempIndex, 2] = basketPrices[i, 2] / basket.BSKT_MULT_FACTOR / benchClose;
                                        basketPrices[basketTempIndex, 3] = basketPrices[i, 3] / basket.BSKT_MULT_FACTOR / benchClose;
                                        basketPrices[basketTempIndex, 4] = basketPrices[i, 4] / basket.BSKT_MULT_FACTOR / benchClose;
                                        basket.CalculationMethod = BelreLiaCalcType.CalcType.BENCH_CURRENCY;
                                    }

                                    // The date moves with the compacted row, so dates and prices
                                    // stay index-aligned.
                                    basketDates[basketTempIndex] = basketDates[i];
                                    basketTempIndex++;
                                }
                                else
                                {
                                    // Rows without a date, with a zero close or dated before the
                                    // common start are dropped. The diagnostic counts below put
                                    // each dropped row into one bucket only, by the first of these
                                    // tests it fails.
                                    somethingStrange = true;
                                    if (traceFeedDiag)
                                    {
                                        if (firstMissingDate == DateTime.MinValue)
                                        {
                                            firstMissingDate = basketDates[i];
                                        }

                                        if (basketDates[i] == DateTime.MinValue)
                                        {
                                            missingDateCount++;
                                        }
                                        else if (Math.Abs(basketPrices[i, 0]) <= 0)
                                        {
                                            zeroPriceCount++;
                                        }
                                        else if (basketDates[i] < commonStartDate)
                                        {
                                            dateOutOfRangeCount++;
                                        }
                                    }
                                }
                            }

                            if (traceFeedDiag)
                            {
                                // For traced tickers, sums up benchmark coverage: the number of
                                // rows returned, their first and last dates, and the count and
                                // first index of benchmark rows whose close is zero.
                                int benchReturnedCount = benchmarkBasketDates?.Length ?? 0;
                                DateTime firstBenchReturned = benchReturnedCount > 0
                                    ? benchmarkBasketDates[0]
                                    : DateTime.MinValue;
                                DateTime lastBenchReturned = benchReturnedCount > 0
                                    ? benchmarkBasketDates[benchReturnedCount - 1]
                                    : DateTime.MinValue;
                                int benchPriceRows = benchmarkBasketPrices?.GetLength(0) ?? 0;
                                int missingBenchPriceRows = 0;
                                int firstMissingBenchPriceRow = -1;
                                for (int bi = 0; bi < benchPriceRows; bi++)
                                {
                                    if (Math.Abs(benchmarkBasketPrices[bi, 0]) <= 0)
                                    {
                                        missingBenchPriceRows++;
                                        if (firstMissingBenchPriceRow < 0)
                                        {
                                            firstMissingBenchPriceRow = bi;
                                        }
                                    }
                                }
                            }

                            // Cuts the price and date arrays to the rows actually written, so 120
                            // rows with 3 dropped become 117 rows.
                            if (somethingStrange || basketToStart != BasketToStart.basket)
                            {
                                // remove any faulty rows from the data
                                basketPrices = ResizeArray(ref basketPrices, basketTempIndex, 5);

                                Array.Resize(ref basketDates, basketTempIndex);
                                candleCount = basketTempIndex;
                            }
                            // The basket provider is resolved from the service locator on every
                            // call that reaches this point.
                            var heatMapProviderNew = (IBasketProvider)ServiceLocator.Current.GetInstance(typeof(IBasketProvider));

                            // The converted series replaces any relative series the basket held
                            // for this period.
                            basket.allTimeFramePricesRelative[PeriodNumber] = basketPrices;
                            basket.allTimeFrameDatesRelative[PeriodNumber] = basketDates;
                            // Each of periods 3, 7 and 10 counts one fill attempt atomically.
                            // Relative timeframes are only populated from a non-empty series, and
                            // for period 3 only outside trader mode.
                            if (PeriodNumber == 3)
                            {
                                Interlocked.Increment(ref basket._basketProviderFillTimeFrameAttemptsRelative);
                                if (!basket.isInTraderMode && basket.allTimeFramePricesRelative != null &&
                                    basket.allTimeFramePricesRelative[3] != null &&
                                    basket.allTimeFramePricesRelative[3].GetLength(0) > 0)
                                {
                                    heatMapProviderNew.PopulateTimeFramesRelative(basket, 3, timerStarted);
                                }
                            }
                            // Period 7 populates relative timeframes whether or not the basket is
                            // in trader mode.
                            if (PeriodNumber == 7)
                            {
                                Interlocked.Increment(ref basket._basketProviderFillTimeFrameAttemptsRelative);
                                if (basket.allTimeFramePricesRelative != null &&
                                    basket.allTimeFramePricesRelative[7] != null &&
                                    basket.allTimeFramePricesRelative[7].GetLength(0) > 0)
                                {
                                    heatMapProviderNew.PopulateTimeFramesRelative(basket, 7, timerStarted);
                                }
                            }
                            // For period 10 the attempt is counted after population rather than
                            // before.
                            if (PeriodNumber == 10)
                            {
                                if (basket.allTimeFramePricesRelative != null &&
                                    basket.allTimeFramePricesRelative[10] != null &&
                                    basket.allTimeFramePricesRelative[10].GetLength(0) > 0)
                                {
                                    heatMapProviderNew.PopulateTimeFramesRelative(basket, 10, timerStarted);
                                }

                                Interlocked.Increment(ref basket._basketProviderFillTimeFrameAttemptsRelative);
                            }
                        }

                        // Once at least two relative fill attempts exist, counts how many relative
                        // timeframes hold more than 36 rows; this runs for any period on this
                        // path, not only for 3, 7 and 10.
                        int _filledTimeFrameCountRelative = 0;

                        if (basket._basketProviderFillTimeFrameAttemptsRelative >= 2)
                        {
                            // Trader mode counts slots 3 to 10 (eight slots), otherwise slots 1 to
                            // 7; with slots 1, 3 and 7 filled outside trader mode the count is 3.
                            if (basket.isInTraderMode)
                            {
                                for (int i2 = 3; i2 <= 10; i2++)
                                {
                                    if (basket.allTimeFramePricesRelative[i2] != null && basket.allTimeFramePricesRelative[i2].GetLength(0) > 36)
                                    {
                                        _filledTimeFrameCountRelative++;
                                    }
                                }
                            }
                            else
                            {
                                for (int i2 = 1; i2 <= 7; i2++)
                                {
                                    if (basket.allTimeFramePricesRelative[i2] != null && basket.allTimeFramePricesRelative[i2].GetLength(0) > 36)
                                    {
                                        _filledTimeFrameCountRelative++;
                                    }
                                }
                            }

                            basket._filledTimeFrameCountRelative = _filledTimeFrameCountRelative;
                        }
                    }
                    else
                    {
                        // currentPos compacts accepted rows in place. prevCcy remembers the last
                        // matched currency row, so the next search starts there and unmatched
                        // candles can reuse it.
                        int currentPos = 0;
                        int prevCcy = 0;

                        for (var i = 0; i < candleCount; i++)
                        {
                            // How to exclude bad or missing data?
                            if (basketDates[i] != DateTime.MinValue && Math.Abs(basketPrices[i, 0]) > 0 && basketDates[i] >= commonStartDate)
                            {
                                DateTime todaysDate = basketDates[i];

                                // Without a currency series, the row is copied unchanged to the
                                // cursor.
                                if (CCYBasketLength == 0)
                                {
                                    for (int hk = 0; hk < 5; hk++)
                                    {
                                        basketPrices[currentPos, hk] = basketPrices[i, hk];
                                    }
                                    basket.CalculationMethod = BelreLiaCalcType.CalcType.ABSOLUTE_NO_CURRENCY;
                                    basketDates[currentPos] = basketDates[i];
                                    currentPos++;
                                }
                                else
                                {
                                    // Searches the currency series from the last match for a row
                                    // that DatesMatch puts in the same period bucket as the
                                    // candle.
                                    int matchIndex = -1;
                                    for (int c = prevCcy; c < CCYBasketLength; c++)
                                    {
                                        if (DatesMatch(todaysDate, ccyBasketDates[c], PeriodNumber))
                                        {
                                            matchIndex = c;
                                            // For periods 3 and above, and for periods 1 and 2
                                            // when the dates are not exactly equal, the scan goes
                                            // on after a match, so later rows can still replace
                                            // the choice; only an exact match at period 1 or 2
                                            // stops it at once. With period 1 and rates on the 3rd
                                            // and 28th of one month, a candle on the 28th first
                                            // matches the 3rd, then stops on the 28th.
                                            if (PeriodNumber >= 3 || todaysDate != ccyBasketDates[c])
                                            {
                                                continue;
                                            }
                                            else
                                            {
                                                break;
                                            }
                                        }
                                        else if (ccyBasketDates[c] > todaysDate)
                                        {
                                            // At the first later row that does not match, picks
                                            // the nearer neighbour by tick distance. Interior rows
                                            // compare rows c-1 and c+1, the first row compares
                                            // itself with the next one, and the last row compares
                                            // itself with the previous one.
                                            if (c > 0 && c < CCYBasketLength - 1)
                                            {
                                                if (Math.Abs((todaysDate - ccyBasketDates[c - 1]).Ticks) <= Math.Abs((todaysDate - ccyBasketDates[c + 1]).Ticks))
                                                {
                                                    matchIndex = c - 1;
                                                }
                                                else
                                                {
                                                    matchIndex = c + 1;
                                                }
                                            }
                                            else if (c == 0)
                                            {
                                                if (Math.Abs((todaysDate - ccyBasketDates[c]).Ticks) <= Math.Abs((todaysDate - ccyBasketDates[c + 1]).Ticks))
                                                {
                                                    matchIndex = c;
                                                }
                                                else
                                                {
                                                    matchIndex = c + 1;
                                                }
                                            }
                                            else if (Math.Abs((todaysDate - ccyBasketDates[c]).Ticks) < Math.Abs((todaysDate - ccyBasketDates[c - 1]).Ticks))
                                            {
                                                matchIndex = c;
                                            }
                                            else
                                            {
                                                matchIndex = c - 1;
                                            }

                                            // Row c itself wins unless it is strictly further away
                                            // than the neighbour chosen above. For a candle at
                                            // 10:00 with rows at 09:30, 11:00 and 12:00, c-1 (30
                                            // minutes) is chosen first, and since row c is 60
                                            // minutes away the search stops on c-1; a tie keeps
                                            // row c.
                                            if (Math.Abs((todaysDate - ccyBasketDates[c]).Ticks) > Math.Abs((todaysDate - ccyBasketDates[matchIndex]).Ticks))
                                            {
                                                break;
                                            }
                                            else
                                            {
                                                matchIndex = c;
                                                break;
                                            }
                                        }
                                    }

                                    // A found row converts the candle through that currency rate;
                                    // basket close 150 with multiplier 1 and a rate of 1.5 with
                                    // multiplier 1 gives 100.
                                    if (matchIndex >= 0)
                                    {
                                        double currPrice = ccyBasketPrices[matchIndex, 0] / ccyBasketMultiplier;
                                        double basketPrice = basketPrices[i, 0];

                                        basketPrices[currentPos, 0] = basketPrice / basket.BSKT_MULT_FACTOR / currPrice;
                                        double CCYBasketPrices1 = ccyBasketPrices[matchIndex, 1] / ccyBasketMultiplier;
                                        basketPrices[currentPos, 1] = basketPrices[i, 1] / basket.BSKT_MULT_FACTOR / CCYBasketPrices1;
                                        basketPrices[currentPos, 2] = basketPrices[i, 2] / basket.BSKT_MULT_FACTOR / currPrice;
                                        basketPrices[currentPos, 3] = basketPrices[i, 3] / basket.BSKT_MULT_FACTOR / currPrice;
                                        basketPrices[currentPos, 4] = basketPrices[i, 4] / basket.BSKT_MULT_FACTOR / currPrice;

                                        // The next candle's search starts from this row, so
                                        // earlier currency rows are never revisited.
                                        prevCcy = matchIndex;
                                        basket.CalculationMethod = BelreLiaCalcType.CalcType.ABSOLUTE_CURRENCY;
                                        basketDates[currentPos] = basketDates[i];
                                        currentPos++;
                                    }
                                    else //if we can_t match the index then use the last one
                                    {
                                        // With no match, the last matched rate is reused; before
                                        // any match this is row 0 of the currency series.
                                        double curPosClose = basketPrices[i, 0];
                                        double prevCcyClose = ccyBasketPrices[prevCcy, 0] / ccyBasketMultiplier;
                                        double prevCcyOpen = ccyBasketPrices[prevCcy, 1] / ccyBasketMultiplier;

                                        basketPrices[currentPos, 0] = curPosClose / basket.BSKT_MULT_FACTOR / prevCcyClose;
                                        basketPrices[currentPos, 1] = basketPrices[i, 1] / basket.BSKT_MULT_FACTOR / prevCcyOpen;
                                        basketPrices[currentPos, 2] = basketPrices[i, 2] / basket.BSKT_MULT_FACTOR / prevCcyClose;
                                        basketPrices[currentPos, 3] = basketPrices[i, 3] / basket.BSKT_MULT_FACTOR / prevCcyClose;
                                        basketPrices[currentPos, 4] = basketPrices[i, 4] / basket.BSKT_MULT_FACTOR / prevCcyClose;
                                        basket.CalculationMethod = BelreLiaCalcType.CalcType.ABSOLUTE_CURRENCY;
                                        basketDates[currentPos] = basketDates[i];
                                        currentPos++;
                                    }
                                }
                            }
                        }

                        // As on the relative path, the arrays are cut to the rows written.
                        if (currentPos < candleCount)
                        {
                            // Rows that failed the date or price tests are dropped by cutting the
                            // arrays to the written count.
                            basketPrices = ResizeArray(ref basketPrices, currentPos, 5);
                            Array.Resize(ref basketDates, currentPos);
                            candleCount = currentPos;
                        }
                    }

                    Ohlc[] priceInfo = null;

                    new TickerTimeFrame(basket.Ticker, basket.Pair, 10, "").isGood = true;

                    // When every row was dropped, no Ohlc rows are built and nothing is published.
                    if (candleCount > 0)
                    {
                        // Relative results are calculated from the series stored on the basket, so
                        // one call can recalculate several slots once the provider has populated
                        // them.
                        if (basket.isRelative)
                        {
                            // Period 10 in trader mode recalculates slots 10, 9 and 8; outside
                            // trader mode period 10 publishes nothing here.
                            if (PeriodNumber == 10 && basket.isInTraderMode)
                            {
                                if (basket.allTimeFramePricesRelative[10] != null && basket.allTimeFramePricesRelative[10].GetLength(0) > 36)
                                {
                                    priceInfo = CreatePriceInfo(basket.allTimeFramePricesRelative[10], basket.allTimeFrameDatesRelative[10], basket.allTimeFrameDatesRelative[10].Count(), isVolume);
                                    CalculateScrubbedResult(basket, currentSettings, 10, calculateStats, priceInfo);
                                }

                                if (basket.allTimeFramePricesRelative[9] != null && basket.allTimeFramePricesRelative[9].GetLength(0) > 36)
                                {
                                    priceInfo = CreatePriceInfo(basket.allTimeFramePricesRelative[9], basket.allTimeFrameDatesRelative[9], basket.allTimeFrameDatesRelative[9].Count(), isVolume);
                                    CalculateScrubbedResult(basket, currentSettings, 9, calculateStats, priceInfo);
                                }

                                // Slot 8 passes this check with more than 8 rows, but
                                // CalculateScrubbedResult still returns without results unless
                                // CreatePriceInfo yields more than 36 records.
                                if (basket.allTimeFramePricesRelative[8] != null && basket.allTimeFramePricesRelative[8].GetLength(0) > 8)
                                {
                                    priceInfo = CreatePriceInfo(basket.allTimeFramePricesRelative[8], basket.allTimeFrameDatesRelative[8], basket.allTimeFrameDatesRelative[8].Count(), isVolume);
                                    CalculateScrubbedResult(basket, currentSettings, 8, calculateStats, priceInfo);
                                }
                            }
                            else if (PeriodNumber == 7)
                            {
                                // In trader mode, slot 7 only needs at least one date; outside it,
                                // more than 36 rows are required.
                                if (basket.isInTraderMode)
                                {
                                    if (basket.allTimeFramePricesRelative[7] != null && basket.allTimeFrameDatesRelative[7].Count() > 0)
                                    {
                                        priceInfo = CreatePriceInfo(basket.allTimeFramePricesRelative[7], basket.allTimeFrameDatesRelative[7], basket.allTimeFrameDatesRelative[7].Count(), isVolume);
                                        CalculateScrubbedResult(basket, currentSettings, 7, calculateStats, priceInfo);
                                    }
                                }
                                else if (basket.allTimeFramePricesRelative[7] != null && basket.allTimeFramePricesRelative[7].GetLength(0) > 36)
                                {
                                    priceInfo = CreatePriceInfo(basket.allTimeFramePricesRelative[7], basket.allTimeFrameDatesRelative[7], basket.allTimeFrameDatesRelative[7].Count(), isVolume);
                                    CalculateScrubbedResult(basket, currentSettings, 7, calculateStats, priceInfo);
                                }

                                // Period 7 also recalculates slots 4, 5, 6 and 3 when they hold
                                // more than 36 rows.
                                if (basket.allTimeFramePricesRelative[4] != null && basket.allTimeFramePricesRelative[4].GetLength(0) > 36)
                                {
                                    priceInfo = CreatePriceInfo(basket.allTimeFramePricesRelative[4], basket.allTimeFrameDatesRelative[4], basket.allTimeFrameDatesRelative[4].Count(), isVolume);
                                    CalculateScrubbedResult(basket, currentSettings, 4, calculateStats, priceInfo);
                                }

                                if (basket.allTimeFramePricesRelative[5] != null && basket.allTimeFramePricesRelative[5].GetLength(0) > 36)
                                {
                                    priceInfo = CreatePriceInfo(basket.allTimeFramePricesRelative[5], basket.allTimeFrameDatesRelative[5], basket.allTimeFrameDatesRelative[5].Count(), isVolume);
                                    CalculateScrubbedResult(basket, currentSettings, 5, calculateStats, priceInfo);
                                }

                                if (basket.allTimeFramePricesRelative[6] != null && basket.allTimeFramePricesRelative[6].GetLength(0) > 36)
                                {
                                    priceInfo = CreatePriceInfo(basket.allTimeFramePricesRelative[6], basket.allTimeFrameDatesRelative[6], basket.allTimeFrameDatesRelative[6].Count(), isVolume);
                                    CalculateScrubbedResult(basket, currentSettings, 6, calculateStats, priceInfo);
                                }

                                if (basket.allTimeFramePricesRelative[3] != null && basket.allTimeFramePricesRelative[3].GetLength(0) > 36)
                                {
                                    priceInfo = CreatePriceInfo(basket.allTimeFramePricesRelative[3], basket.allTimeFrameDatesRelative[3], basket.allTimeFrameDatesRelative[3].Count(), isVolume);
                                    CalculateScrubbedResult(basket, currentSettings, 3, calculateStats, priceInfo);
                                }
                            }
                            else if (PeriodNumber == 3)
                            {
                                // Period 3 recalculates slots 2 and 1, not slot 3 itself.
                                if (basket.allTimeFramePricesRelative[2] != null && basket.allTimeFramePricesRelative[2].GetLength(0) > 36)
                                {
                                    priceInfo = CreatePriceInfo(basket.allTimeFramePricesRelative[2], basket.allTimeFrameDatesRelative[2], basket.allTimeFrameDatesRelative[2].Count(), isVolume);
                                    CalculateScrubbedResult(basket, currentSettings, 2, calculateStats, priceInfo);
                                }

                                if (basket.allTimeFramePricesRelative[1] != null && basket.allTimeFramePricesRelative[1].GetLength(0) > 36)
                                {
                                    priceInfo = CreatePriceInfo(basket.allTimeFramePricesRelative[1], basket.allTimeFrameDatesRelative[1], basket.allTimeFrameDatesRelative[1].Count(), isVolume);
                                    CalculateScrubbedResult(basket, currentSettings, 1, calculateStats, priceInfo);
                                }
                            }
                        }
                        else
                        {
                            // Absolute baskets are calculated from the converted local arrays of
                            // the requested period.
                            priceInfo = CreatePriceInfo(basketPrices, basketDates, basketDates.Count(), isVolume);
                            CalculateScrubbedResult(basket, currentSettings, PeriodNumber, calculateStats, priceInfo);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Decides whether two dates fall in the same bucket for a timeframe number: 1 compares
        /// year and month, 2 compares week of year and year, 3 compares the calendar day, and any
        /// other value needs exact equality including the time.
        /// </summary>
        private bool DatesMatch(DateTime priceDate, DateTime ccyDate, int timeFrame)
        {
            switch (timeFrame)
            {
                case 1:
                    return (priceDate.Year == ccyDate.Year && priceDate.Month == ccyDate.Month);
                case 2:
                    // Weeks are numbered by the current culture's calendar, with weeks starting on
                    // Monday and week 1 being the first week with at least four days in the year.
                    // The extra year test means that two dates of one week on either side of 1
                    // January never match.
                    return (System.Globalization.CultureInfo.CurrentCulture.Calendar.GetWeekOfYear(priceDate, System.Globalization.CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday) == System.Globalization.CultureInfo.CurrentCulture.Calendar.GetWeekOfYear(ccyDate, System.Globalization.CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday) && priceDate.Year == ccyDate.Year);
                case 3:
                    return (priceDate.Date == ccyDate.Date);
                default:
                    return priceDate == ccyDate;
            }
        }

        /// <summary>
        /// Turns the first NumberOfPPrices rows into Ohlc records, skipping row 0, rows with a zero
        /// or NaN close and rows without a date, and returns an array cut to the records produced.
        /// </summary>
        private Ohlc[] CreatePriceInfo(double[,] basketPrices, DateTime[] basketDates, int NumberOfPPrices, bool isVolume)
        {
            int currentPos = 0;
            // The array is one shorter than the row count because the loop starts at row 1.
            Ohlc[] priceInfo = new Ohlc[NumberOfPPrices - 1];
            // Running volume total and count for each hour of the day, used only when isVolume is
            // set.
            double[,] volPrice = new double[24, 2]; // 24 hours

            for (int i = 1; i < NumberOfPPrices; i++)
            {
                if (Math.Abs(basketPrices[i, 0]) > 0 && !double.IsNaN(basketPrices[i, 0]))
                {
                    if (basketDates[i] != DateTime.MinValue)
                    {
                        // When either high/low column is zero, open and both high/low values are
                        // set to the close, giving a flat candle. These writes land in the
                        // caller's array, which for relative slots is the array stored on the
                        // basket.
                        if (Math.Abs(basketPrices[i, 2]) == 0 || Math.Abs(basketPrices[i, 3]) == 0)
                        {
                            var aClose = basketPrices[i, 0];
                            basketPrices[i, 1] = aClose;
                            basketPrices[i, 2] = aClose;
                            basketPrices[i, 3] = aClose;
                        }

                        // Replaces the prices with the bar's volume relative to the running mean
                        // volume for its hour, current bar included. A first 09:00 bar with volume
                        // 1000 gives 1.0, and a second 09:00 bar with 3000 gives 3000 / 2000 =
                        // 1.5; the volume column itself is left unchanged.
                        if (isVolume)
                        {
                            var tempPosition = basketDates[i].Hour;
                            volPrice[tempPosition, 0] += basketPrices[i, 4];
                            volPrice[tempPosition, 1] += 1;
                            double vol = basketPrices[i, 4] / (volPrice[tempPosition, 0] / volPrice[tempPosition, 1]);
                            basketPrices[i, 0] = vol;
                            basketPrices[i, 1] = vol;
                            basketPrices[i, 2] = vol;
                            basketPrices[i, 3] = vol;
                        }

                        var price = new Ohlc() { Close = basketPrices[i, 0], Open = basketPrices[i, 1] };
                        // The larger of the two high/low columns becomes High, so the columns may
                        // arrive in either order.
                        if (basketPrices[i, 2] > basketPrices[i, 3])
                        {
                            price.High = basketPrices[i, 2];
                            price.Low = basketPrices[i, 3];
                        }
                        else
                        {
                            price.High = basketPrices[i, 3];
                            price.Low = basketPrices[i, 2];
                        }

                        if (basketDates[i] != DateTime.MinValue)
                        {
                            price.Volume = basketPrices[i, 4];
                            price.PricePowerDate = basketDates[i];
                            priceInfo[currentPos] = price;
                            currentPos++;
                        }
                    }
                }

            }

            // Trims the unused slots left by skipped rows.
            if (NumberOfPPrices - 1 > currentPos)
            {
                Array.Resize(ref priceInfo, currentPos);
            }

            return priceInfo;
        }

        /// <summary>
        /// Produces the heat-map elements for one basket and period from Ohlc rows and publishes
        /// them.
        /// </summary>
        private void CalculateScrubbedResult(Basket tempBasket, SettingsClass currentSettings, int PeriodNumber, bool calculateStats, Ohlc[] priceInfo)
        {
            // The timeframe object is the sender passed to ScrubbedResultCall.
            TickerTimeFrame timeFrame = new TickerTimeFrame(tempBasket.Ticker, tempBasket.Pair, PeriodNumber, "");
            int numberOfPPrices = priceInfo.Count();
            // The settings argument is replaced by the settings selected for the basket's asset
            // class id, the period and the relative flag.
            currentSettings = SettingsSelector.SelectCorrectSettings(tempBasket.assetClass?.Id, PeriodNumber, tempBasket.isRelative);

            // Null inputs, or 36 rows or fewer, end the call with no event at all.
            if (!ValidateInputs(tempBasket, currentSettings, priceInfo, PeriodNumber))
            {
                return;
            }

            if (currentSettings != null)
            {
                timeFrame.isGood = true;

                // Invoked without a null test, so a handler must be attached before this runs; it
                // fires before the candle calculations start.
                ScrubbedResultCall(timeFrame, null);

                // The basket counts as called once every required timeframe has been called.
                if (tempBasket.isRelative)
                {
                    // The basket counts as called once the number of true entries in isAllCalled
                    // reaches GetRequiredTimeFrameCalls and more than one fill attempt has been
                    // made, for example 5 true flags, a requirement of 5 and 2 attempts.
                    if (tempBasket.isAllCalled.Where(k => k).Count() >= GetRequiredTimeFrameCalls(tempBasket) &&
                        tempBasket.basketProviderFillTimeFrameAttemptsRelative > 1)
                    {
                        tempBasket.isCalled = true;
                    }
                }
                else
                {
                    if (tempBasket.isAllCalled.Where(k => k).Count() >= GetRequiredTimeFrameCalls(tempBasket) &&
                        tempBasket.basketProviderFillTimeFrameAttempts > 1)
                    {
                        tempBasket.isCalled = true;
                    }
                }

                // stockElements collects the published copies; lineColour keeps the previous
                // line-break row so that dates without a row of their own reuse it.
                List<HeatMapElement> stockElements = new List<HeatMapElement>();
                List<HeatMapElement> rtnValues = new List<HeatMapElement>();
                List<HeatMapElement> hmeData = new List<HeatMapElement>();
                LineBreakRow lineColour = new LineBreakRow();
                // The first candle is compared against a blank, non-grey gain element.
                HeatMapElement lastDirection =
                    new HeatMapElement() { IsGain = true };
                int lolMethod = 1;
                int columnCounter = 1;
                int visibleColumnCounter = 1;
                double lastTradePrice = 0;
                double lastSplitSize = 0;
                HeatMapElement tempElementU = new HeatMapElement();

                #region Calculation Implementation

                // The line-break rows give each date its gain flag, category, reversal price,
                // trade price and split size.
                List<LineBreakRow> hybridPoints = HybridLineBreakNew.GetHybridLineBreakReversal(tempBasket.Ticker, priceInfo,
                    currentSettings.numberOfLinesToBreak, currentSettings.sdsFromTheMean,
                    currentSettings.SdLookBack, currentSettings.sdsFromTheMeanStop);

                // True-strength values use periods 5 and 9, and each returned value drives one
                // heat-map element.
                var trendPowerValues = TrueStrength.GetTrueStrengthClose(tempBasket.Ticker, SHORT_TSI_NUMBER, LONG_TSI_NUMBER, priceInfo, currentSettings);

                // Without trend-power values, the basket and this period are marked not called,
                // and only an empty result goes to GridResultDataUpdate subscribers.
                if (trendPowerValues != null && trendPowerValues.Any())
                {
                    // When useMA is set, the values go through MovingAverage.TrendPowerMa with 3;
                    // otherwise the loop copies Value into MaValue, so later code reads MaValue
                    // either way.
                    if (currentSettings.useMA)
                    {
                        MovingAverage.TrendPowerMa(3, trendPowerValues);
                    }

                    // The variables below carry state from candle to candle: open gap levels, the
                    // grey levels breakAtClose and breakAtOc, the range at the last direction
                    // change, breakout muting and suppression. counter indexes priceInfo, and
                    // tempReversal keeps a candle's own reversal price while it inherits the
                    // previous one.
                    List<HeatMapElement> StockElementsCollection = new List<HeatMapElement>();
                    List<HeatMapElement> rtnValuesCollection = new List<HeatMapElement>();
                    columnCounter = 1;
                    visibleColumnCounter = 1;
                    bool isThereAGapDown = false;
                    bool isThereAnOpenCloseDown = false;
                    double gapPxToBreak = 0;
                    double gapOcPxToBreak = 0;
                    double currentPbCount = 0;
                    double breakAtClose = 0;
                    double breakoutMuteLevel = 0;
                    double breakoutMuteColour = 0;
                    double breakAtOc = 0;
                    double minOfRangeAtBreak = double.MaxValue;
                    double maxOfRangeAtBreak = double.MinValue;
                    bool isWithinMaxSize = true;
                    bool isCurrentGreyDirectionBlue = false;
                    bool isInTheRightDirection = false;
                    bool suppressInAction = false;
                    double suppressionLevelToExceed = 0;
                    int counter = 0;
                    double tempReversal = 0;

                    // One element is built per trend-power value, in the order returned.
                    foreach (var trendPowerData in trendPowerValues)
                    {
                        // If this is not used then the MA is defaulted to trendpower (from the above calc)
                        if (!currentSettings.useMA)
                        {
                            trendPowerData.MaValue = trendPowerData.Value;
                        }

                        HeatMapElement tempElement = new HeatMapElement()
                        {
                            Ticker = tempBasket.Ticker,
                            ShortName = tempBasket.Name,
                            ElementDate = trendPowerData.Date,
                            CalculationMethod = tempBasket.CalculationMethod,
                            isRelative = tempBasket.isRelative,
                            Curncy = tempBasket.Curncy,
                            timePeriod = tempBasket.timePeriod,
                            assetClass = tempBasket.assetClass,
                            endDate = tempBasket.endDate,
                            startDate = tempBasket.startDate,
                            IsGrey = false,
                            RpBasketType = tempBasket.RpBasketType,
                            Pair = tempBasket.Pair,
                        };
                        // The period being calculated overrides the basket's own period.
                        tempElement.timePeriod = PeriodNumber;

                        // Takes the line-break row with the lowest PbCounter whose bar starts on
                        // exactly this date for this ticker.
                        var lineResult = hybridPoints.Where(k => k.BarStartDate == trendPowerData.Date && k.Ticker == trendPowerData.Ticker)
                                        .OrderBy(k => k.PbCounter).FirstOrDefault();

                        // A date with no row inherits the previous row, so the gain flag, category
                        // and reversal price carry forward.
                        if (lineResult == null)
                        {
                            lineResult = lineColour;
                        }

                        if (lineResult != null)
                        {
                            tempElement.IsGain = lineResult.IsGain;
                            tempElement.Category = lineResult.TypeTag;

                            // A zero PbCounter keeps the last non-zero count.
                            if (lineResult.PbCounter > 0)
                            {
                                currentPbCount = lineResult.PbCounter;
                            }

                            tempElement.PbCount = (int)currentPbCount;

                            // The trade price is copied only when the row has one, and the last
                            // value is remembered.
                            if (lineResult.TradePrice != 0)
                            {
                                lastTradePrice = lineResult.TradePrice;
                                tempElement.TradePrice = lastTradePrice;
                            }

                            // A zero reversal price leaves the element's reversal at zero; such
                            // elements are removed before publishing.
                            if (lineResult.ReversalPrice != 0)
                            {
                                tempElement.ReversalPrice = lineResult.ReversalPrice;
                            }

                            // While the previous candle is grey the reversal price stays with it.
                            if (lastDirection.IsGrey)
                            {
                                // The candle's own reversal price is parked in tempReversal and
                                // restored if the candle turns out not to be grey.
                                tempReversal = tempElement.ReversalPrice;
                                tempElement.ReversalPrice = lastDirection.ReversalPrice;
                            }

                            // AlgoSize is minus twice the split over the reversal price, so split
                            // 2 and reversal 100 give -0.04. Without a split on this row the
                            // carried split is used, and when none exists yet the bar range seeds
                            // it.
                            if (lineResult.SplitSize != 0 && lineResult.ReversalPrice != 0)
                            {
                                tempElement.AlgoSize = -((lineResult.SplitSize / lineResult.ReversalPrice) * 2);
                            }
                            else if (lastSplitSize != 0 && lineResult.ReversalPrice != 0)
                            {
                                tempElement.AlgoSize = -((lastSplitSize / lineResult.ReversalPrice) * 2);
                            }
                            else if (lastSplitSize == 0)
                            {
                                lastSplitSize = (lineResult.BarHigh) - (lineResult.BarLow);
                            }

                            // A non-zero split from the row becomes the split carried forward.
                            if (lineResult.SplitSize != 0)
                            {
                                lastSplitSize = lineResult.SplitSize;
                            }

                            // A negative reversal flips both signs: split 2 with reversal -100
                            // gives AlgoSize 0.04 before the flip and -0.04 after, and the carried
                            // split becomes -2.
                            if (tempElement.ReversalPrice < 0)
                            {
                                lastSplitSize = -lastSplitSize;
                                tempElement.AlgoSize = -tempElement.AlgoSize;
                            }

                            // MaxSizeBeforeSplit is the threshold most grey, gap and suppression
                            // tests below compare distances against.
                            tempElement.MaxSizeBeforeSplit = lastSplitSize;
                        }
                        else
                        {
                            tempElement.IsGain = lastDirection.IsGain;

                            if (lastDirection.MaxSizeBeforeSplit != 0)
                            {
                                tempElement.MaxSizeBeforeSplit = lastDirection.MaxSizeBeforeSplit;
                            }

                            tempElement.ReversalPrice = lastDirection.ReversalPrice;

                            tempElement.Category = lastDirection.Category;

                            tempElement.TradePrice = lastDirection.TradePrice;

                            tempElement.AlgoSize = lastDirection.AlgoSize;
                        }

                        // This row is the fallback for the next date that has no row of its own.
                        lineColour = lineResult;

                        tempElement.TrendPower = trendPowerData.MaValue;

                        // Moves the price cursor to the first Ohlc row dated on or after the
                        // trend-power date; if no row qualifies, the cursor stays where it was.
                        if (priceInfo[counter].PricePowerDate != trendPowerData.Date)
                        {
                            for (int i = counter; i < numberOfPPrices; i++)
                            {
                                if (priceInfo[i].PricePowerDate >= trendPowerData.Date)
                                {
                                    counter = i;
                                    break;
                                }
                            }
                        }

                        // A zero close leaves the OHLC fields unset and marks the element with
                        // volume -1.
                        if (Math.Abs(priceInfo[counter].Close) > 0)
                        {
                            tempElement.Close = priceInfo[counter].Close;
                            tempElement.Open = priceInfo[counter].Open;
                            tempElement.High = priceInfo[counter].High;
                            tempElement.Low = priceInfo[counter].Low;
                        }
                        else
                        {
                            tempElement.Volume = -1;
                        }
                        // The cursor advances one row per value, so consecutive dated values step
                        // through priceInfo without rescanning.
                        counter++;

                        // columnCounter is one more than the number of elements added so far, so
                        // this is the index of the previous element in StockElementsCollection.
                        int nBarsBackReversalLevel = columnCounter - 2;
                        double sMinOfRangeForTheLookBackBars = double.MaxValue;
                        double sMaxOfRangeForTheLookBackBars = double.MinValue;
                        double hireversalPrice = double.MinValue;
                        double lowReversalPrice = double.MaxValue;
                        double barHigh = double.MinValue;
                        double barLow = double.MaxValue;
                        string reason = string.Empty;

                        // The grey rule looks back over the last n candles from the current candle.
                        if ((currentSettings.useGreyRule) && (columnCounter > currentSettings.greyCandlesLookBack + 2))
                        {
                            if (currentSettings.useGreyRuleTwo)
                            {
                                // Reset the gaps if it's no longer blue.
                                if (!tempElement.IsGain)
                                {
                                    isThereAnOpenCloseDown = false;
                                    gapOcPxToBreak = 0;
                                    gapPxToBreak = 0;
                                    isThereAGapDown = false;
                                }

                                // A gap down opens when the previous and current candles are both
                                // gains and the previous low sits above the current high; the
                                // level to recover is the top of the previous body. Previous open
                                // 100, close 104 and low 99 with a current high of 98 give a level
                                // of 104.
                                if (((StockElementsCollection[nBarsBackReversalLevel].Low - tempElement.High) > 0) &&
                                    StockElementsCollection[nBarsBackReversalLevel].IsGain && tempElement.IsGain && !isThereAGapDown)
                                {
                                    isThereAGapDown = true;
                                    if (StockElementsCollection[nBarsBackReversalLevel].Open >= StockElementsCollection[nBarsBackReversalLevel].Close)
                                    {
                                        gapPxToBreak = StockElementsCollection[nBarsBackReversalLevel].Open;
                                    }
                                    else
                                    {
                                        gapPxToBreak = StockElementsCollection[nBarsBackReversalLevel].Close;
                                    }
                                }

                                // Without a gap, an open-close gap is flagged when the previous
                                // body's bottom sits more than MaxSizeBeforeSplit above the
                                // current body's top; bodies 100-104 and 96-97 with a split of 2
                                // give 100 - 97 = 3, which exceeds 2.
                                if (!isThereAGapDown)
                                {
                                    if (StockElementsCollection[nBarsBackReversalLevel].IsGain && tempElement.IsGain)
                                    {
                                        if (tempElement.Close > tempElement.Open)
                                        {
                                            barHigh = tempElement.Close;
                                        }
                                        else
                                        {
                                            barHigh = tempElement.Open;
                                        }

                                        if (StockElementsCollection[nBarsBackReversalLevel].Close < StockElementsCollection[nBarsBackReversalLevel].Open)
                                        {
                                            barLow = StockElementsCollection[nBarsBackReversalLevel].Close;
                                        }
                                        else
                                        {
                                            barLow = StockElementsCollection[nBarsBackReversalLevel].Open;
                                        }

                                        if ((barLow - barHigh) > tempElement.MaxSizeBeforeSplit)
                                        {
                                            isThereAnOpenCloseDown = true;

                                            // The open-close level is the body top of the element
                                            // two before the previous one.
                                            if (StockElementsCollection[nBarsBackReversalLevel - 2].Open >= StockElementsCollection[nBarsBackReversalLevel - 2].Close)
                                            {
                                                gapOcPxToBreak = StockElementsCollection[nBarsBackReversalLevel - 2].Open;
                                            }
                                            else
                                            {
                                                gapOcPxToBreak = StockElementsCollection[nBarsBackReversalLevel - 2].Close;
                                            }
                                        }
                                    }
                                }

                                // Highest high and lowest low of the last greyCandlesLookBack
                                // elements; highs 105, 107, 106 and lows 101, 103, 102 give a
                                // range of 101 to 107.
                                for (int i = 0; i < currentSettings.greyCandlesLookBack; i++)
                                {
                                    hireversalPrice = StockElementsCollection[nBarsBackReversalLevel - i].High;
                                    lowReversalPrice = StockElementsCollection[nBarsBackReversalLevel - i].Low;

                                    if (lowReversalPrice < sMinOfRangeForTheLookBackBars)
                                    {
                                        sMinOfRangeForTheLookBackBars = lowReversalPrice;
                                    }

                                    if (hireversalPrice > sMaxOfRangeForTheLookBackBars)
                                    {
                                        sMaxOfRangeForTheLookBackBars = hireversalPrice;
                                    }
                                }

                                // On a change of gain direction, the look-back range is frozen as
                                // the range at the break.
                                if (tempElement.IsGain != lastDirection.IsGain)
                                {
                                    minOfRangeAtBreak = sMinOfRangeForTheLookBackBars;
                                    maxOfRangeAtBreak = sMaxOfRangeForTheLookBackBars;
                                }

                                if (currentSettings.useGreyRuleTwo)
                                {
                                    // A close at or below the gap level labels the candle as a gap
                                    // down and fades it.
                                    if (isThereAGapDown && tempElement.Close <= gapPxToBreak)
                                    {
                                        tempElement.positionSizeString = GAP_DOWN_STRING;
                                        tempElement.IsFadedBlue = true;
                                    }

                                    // The gap closes when the candle is no longer a gain or the
                                    // close rises above the level.
                                    if ((isThereAGapDown && !tempElement.IsGain) || (gapPxToBreak != 0 && tempElement.Close > gapPxToBreak))
                                    {
                                        isThereAGapDown = false;
                                        gapPxToBreak = 0;
                                    }

                                    // A close at or below the open-close level labels the candle
                                    // with the open-close gap label.
                                    if (isThereAnOpenCloseDown && tempElement.Close <= gapOcPxToBreak)
                                    {
                                        tempElement.positionSizeString = OPEN_CLOSE_GAP_DOWN_STRING;
                                    }

                                    // The open-close gap also closes when the close equals its
                                    // level, which the plain gap above does not do.
                                    if ((isThereAnOpenCloseDown && !tempElement.IsGain) || (gapOcPxToBreak != 0 && tempElement.Close >= gapOcPxToBreak))
                                    {
                                        isThereAnOpenCloseDown = false;
                                        gapOcPxToBreak = 0;
                                    }
                                }
                            }

                            // Any non-gain candle under the grey rule clears both gaps and the
                            // faded flag, whether or not rule two is on.
                            if (!tempElement.IsGain)
                            {
                                isThereAnOpenCloseDown = false;
                                gapOcPxToBreak = 0;
                                gapPxToBreak = 0;
                                isThereAGapDown = false;
                                tempElement.IsFadedBlue = false;
                            }

                            // The body's top and bottom are reused as the reversal candidates for
                            // the tests below.
                            if (tempElement.Close >= tempElement.Open)
                            {
                                hireversalPrice = tempElement.Close;
                                lowReversalPrice = tempElement.Open;
                            }
                            else
                            {
                                hireversalPrice = tempElement.Open;
                                lowReversalPrice = tempElement.Close;
                            }

                            reason = string.Empty;
                            // The grey direction follows the previous candle's gain flag, or its
                            // grey gain flag when that candle was grey.
                            if (!lastDirection.IsGrey)
                            {
                                isCurrentGreyDirectionBlue = lastDirection.IsGain;
                            }
                            else
                            {
                                isCurrentGreyDirectionBlue = lastDirection.IsGreyGain;
                            }

                            // A candle after a grey one is outside the maximum size when its body
                            // top reaches the previous high plus the split (blue direction), or
                            // its body bottom reaches the previous low minus the split.
                            if (lastDirection.IsGrey)
                            {
                                if (isCurrentGreyDirectionBlue)
                                {
                                    if (hireversalPrice >= lastDirection.High + tempElement.MaxSizeBeforeSplit)
                                    {
                                        isWithinMaxSize = false;
                                    }
                                }
                                else if (lowReversalPrice <= lastDirection.Low - tempElement.MaxSizeBeforeSplit)
                                {
                                    isWithinMaxSize = false;
                                }
                            }
                            else
                            {
                                isWithinMaxSize = true;
                            }

                            // Grey zones are evaluated on a gain flip from a non-grey candle and
                            // on every candle after a grey one.
                            if ((!lastDirection.IsGrey && tempElement.IsGain != lastDirection.IsGain) || lastDirection.IsGrey)
                            {
                                // breakAtClose is the range edge at the break when that edge lies
                                // within one split of the reversal price, otherwise one split from
                                // the reversal. In the blue direction, reversal 100 and split 2
                                // give 99 for a range low of 99 and 98 for a range low of 95.
                                if (isCurrentGreyDirectionBlue)
                                {
                                    if (tempElement.ReversalPrice - minOfRangeAtBreak < tempElement.MaxSizeBeforeSplit)
                                    {
                                        breakAtClose = minOfRangeAtBreak;
                                    }
                                    else
                                    {
                                        breakAtClose = tempElement.ReversalPrice - tempElement.MaxSizeBeforeSplit;
                                    }
                                }
                                else
                                {
                                    if (maxOfRangeAtBreak - tempElement.ReversalPrice < tempElement.MaxSizeBeforeSplit)
                                    {
                                        breakAtClose = maxOfRangeAtBreak;
                                    }
                                    else
                                    {
                                        breakAtClose = tempElement.ReversalPrice + tempElement.MaxSizeBeforeSplit;
                                    }
                                }

                                // Inside grey block
                                isInTheRightDirection = false;
                                // After a grey candle, a close between breakAtClose and the
                                // reversal price, or past the previous close in the grey
                                // direction, counts as moving the right way.
                                if (lastDirection.IsGrey)
                                {
                                    if (breakAtClose > tempElement.ReversalPrice)
                                    {
                                        if (tempElement.Close < breakAtClose && tempElement.Close > tempElement.ReversalPrice)
                                        {
                                            isInTheRightDirection = true;
                                            reason = (reason + "isInTheRightDirection 1 ");
                                        }
                                    }
                                    else
                                    {
                                        if (tempElement.Close > breakAtClose && tempElement.Close < tempElement.ReversalPrice)
                                        {
                                            isInTheRightDirection = true;
                                            reason = (reason + "isInTheRightDirection 2 ");
                                        }
                                    }
                                    if (isCurrentGreyDirectionBlue)
                                    {
                                        if (tempElement.Close > lastDirection.Close)
                                        {
                                            isInTheRightDirection = true;
                                            reason = (reason + "isInTheRightDirection 3 ");
                                        }
                                    }
                                    else
                                    {
                                        if (tempElement.Close < lastDirection.Close)
                                        {
                                            isInTheRightDirection = true;
                                            reason = (reason + "isInTheRightDirection 4 ");
                                        }
                                    }
                                }

                                // Inside grey needs the close on the grey side of the range at the
                                // break, plus a matching gain flag, a right-direction move or a
                                // previous non-grey candle; the single '|' evaluates both operands
                                // but gives the same result as '||' here.
                                if ((!isCurrentGreyDirectionBlue && tempElement.Close <= maxOfRangeAtBreak)
                                    || (isCurrentGreyDirectionBlue && tempElement.Close >= minOfRangeAtBreak))
                                {
                                    if (((tempElement.IsGain == isCurrentGreyDirectionBlue)
                                    | isInTheRightDirection)
                                    || (lastDirection.IsGrey == false))
                                    {
                                        if (isWithinMaxSize)
                                        {
                                            tempElement.positionSizeString = "IG1";
                                            tempElement.IsGrey = true;
                                            tempElement.IsInsideGrey = true;
                                            reason = (reason + "IsInsideGrey ");
                                        }
                                    }
                                }

                                // breakAtOc starts at the previous candle's reversal price on the
                                // first flip out of a non-grey run; otherwise it keeps its value.
                                if (!lastDirection.IsGrey && tempElement.IsGain != lastDirection.IsGain)
                                {
                                    breakAtOc = lastDirection.ReversalPrice;
                                }

                                // Continuation grey block
                                isInTheRightDirection = false;
                                // The continuation tests repeat the right-direction checks against
                                // breakAtOc instead of breakAtClose.
                                if (lastDirection.IsGrey)
                                {
                                    if (breakAtOc > tempElement.ReversalPrice)
                                    {
                                        if (tempElement.Close < breakAtOc && tempElement.Close > tempElement.ReversalPrice)
                                        {
                                            isInTheRightDirection = true;
                                            reason = (reason + "isInTheRightDirection 5 ");
                                        }
                                    }
                                    else
                                    {
                                        if (tempElement.Close > breakAtOc && tempElement.Close < tempElement.ReversalPrice)
                                        {
                                            isInTheRightDirection = true;
                                            reason = (reason + "isInTheRightDirection 6 ");
                                        }
                                    }
                                    if (isCurrentGreyDirectionBlue)
                                    {
                                        if (tempElement.Close > lastDirection.Close)
                                        {
                                            isInTheRightDirection = true;
                                            reason = (reason + "isInTheRightDirection 7 ");
                                        }
                                    }
                                    else
                                    {
                                        if (tempElement.Close < lastDirection.Close)
                                        {
                                            isInTheRightDirection = true;
                                            reason = (reason + "isInTheRightDirection 8 ");
                                        }
                                    }
                                }

                                if ((!isCurrentGreyDirectionBlue && tempElement.Close <= breakAtOc)
                                    || (isCurrentGreyDirectionBlue && tempElement.Close >= breakAtOc))
                                {
                                    if (((tempElement.IsGain == isCurrentGreyDirectionBlue)
                                    | isInTheRightDirection)
                                    || (lastDirection.IsGrey == false))
                                    {
                                        if (isWithinMaxSize)
                                        {
                                            // Continuation is checked after the inside-grey test,
                                            // so when both pass, the continuation label replaces
                                            // the inside label.
                                            tempElement.positionSizeString = "GC1";
                                            tempElement.IsGrey = true;
                                            tempElement.IsGreyContinuation = true;
                                            reason = (reason + "IsGreyContinuation ");
                                            // breakAtOc is held within three splits of the
                                            // reversal price; in the blue direction, reversal 100,
                                            // split 2 and breakAtOc 90 give 100 - 90 = 10 > 6, so
                                            // it becomes 94.
                                            if (isCurrentGreyDirectionBlue)
                                            {
                                                if (tempElement.ReversalPrice - breakAtOc > (tempElement.MaxSizeBeforeSplit * 3))
                                                {
                                                    breakAtOc = tempElement.ReversalPrice - (tempElement.MaxSizeBeforeSplit * 3);
                                                }
                                            }
                                            else
                                            {
                                                if (breakAtOc - tempElement.ReversalPrice > (tempElement.MaxSizeBeforeSplit * 3))
                                                {
                                                    breakAtOc = tempElement.ReversalPrice + (tempElement.MaxSizeBeforeSplit * 3);
                                                }
                                            }

                                            tempElement.GreyReversalPrice = breakAtOc;
                                        }
                                    }
                                }
                            }
                        }

                        // The grey direction is stored on every element, grey or not, and becomes
                        // the next candle's reference.
                        tempElement.IsGreyGain = isCurrentGreyDirectionBlue;
                        // The max-size flag is reset for the next candle.
                        isWithinMaxSize = true;
                        // An open gap down cancels grey when the previous candle was not grey and
                        // the grey direction is not blue.
                        if ((!lastDirection.IsGrey && tempElement.IsGreyGain == false) & isThereAGapDown)
                        {
                            tempElement.IsGrey = false; // gaps override the grey zone
                        }

                        bool isWrongDirection = false;

                        // once the close has passed the reversal price the candle is no longer grey
                        if (!isCurrentGreyDirectionBlue && tempElement.IsGain == false
                        && tempElement.Close < lastDirection.ReversalPrice)
                        {
                            // A non-gain candle closing below the previous reversal price in a
                            // non-blue grey direction, or a gain candle closing above it in a blue
                            // one, is no longer grey.
                            tempElement.IsGrey = false;
                        }

                        if (isCurrentGreyDirectionBlue && tempElement.IsGain == true
                         && tempElement.Close > lastDirection.ReversalPrice)
                        {
                            tempElement.IsGrey = false;
                        }

                        // Continuation after a wrong direction trading zone.
                        if (!tempElement.IsGrey && lastDirection.IsGrey)
                        {
                            // The previous candle's body bounds decide whether this candle broke
                            // out of grey only to stay inside that body.
                            if (lastDirection.Close > lastDirection.Open)
                            {
                                lowReversalPrice = lastDirection.Open;
                                hireversalPrice = lastDirection.Close;
                            }
                            else
                            {
                                lowReversalPrice = lastDirection.Close;
                                hireversalPrice = lastDirection.Open;
                            }

                            double tliR = 0;

                            // tliR is the further of the previous reversal and grey reversal
                            // prices in the new candle's direction: the larger for a gain, the
                            // smaller otherwise.
                            if (tempElement.IsGain)
                            {
                                if (lastDirection.ReversalPrice > lastDirection.GreyReversalPrice)
                                {
                                    tliR = lastDirection.ReversalPrice;
                                }
                                else { tliR = lastDirection.GreyReversalPrice; }
                            }
                            else
                            {
                                if (lastDirection.ReversalPrice < lastDirection.GreyReversalPrice)
                                {
                                    tliR = lastDirection.ReversalPrice;
                                }
                                else { tliR = lastDirection.GreyReversalPrice; }
                            }

                            if (tliR != 0)
                            {
                                // A gain candle that closes below the previous body top, stays
                                // below the previous high and opens below tliR goes back into grey
                                // with the inside-breakout label; the non-gain case mirrors it.
                                // With previous body 100-104, high 105 and tliR 103, a gain candle
                                // opening at 102 and closing at 103.5 with a high of 104
                                // qualifies.
                                if (tempElement.IsGain && tempElement.Close < hireversalPrice
                                && tempElement.High < lastDirection.High
                                & tempElement.Open < tliR)
                                {
                                    tempElement.IsGrey = true;
                                    tempElement.positionSizeString = GREY_INSIDE_BREAK_OUT;
                                }
                                else if (!tempElement.IsGain && tempElement.Close > lowReversalPrice
                                    && tempElement.Low > lastDirection.Low
                                    && tempElement.Open > tliR)
                                {
                                    tempElement.IsGrey = true;
                                    tempElement.positionSizeString = GREY_INSIDE_BREAK_OUT;
                                }
                            }
                        }

                        // On the IBO cells, rely on the low or high of the previous trading zone as the vital point within the continuation zone
                        if (tempElement.IsGrey)
                        {
                            // A grey candle whose gain flag differs from that of a grey
                            // predecessor is going the wrong way.
                            if (lastDirection.IsGrey && lastDirection.IsGain != tempElement.IsGain)
                            {
                                isWrongDirection = true;
                            }

                            // In the blue direction, or for a non-gain candle going the wrong way,
                            // the continuation level breakAtOc is used when it lies below
                            // breakAtClose or breakAtClose was never set, capped at three splits
                            // below the reversal price.
                            if (isCurrentGreyDirectionBlue || (isWrongDirection && !tempElement.IsGain))
                            {
                                if ((breakAtOc < breakAtClose) || breakAtClose == double.MinValue)
                                {
                                    if (tempElement.ReversalPrice - breakAtOc >
                                       tempElement.MaxSizeBeforeSplit * 3)
                                    {
                                        breakAtOc = tempElement.ReversalPrice
                                        - (tempElement.MaxSizeBeforeSplit * 3);
                                    }

                                    tempElement.GreyReversalPrice = breakAtOc;
                                    tempElement.positionSizeString = "GC2";
                                }
                                else
                                {
                                    // Otherwise the previous grey reversal price is inherited, or,
                                    // when there is none, breakAtClose is capped at two splits
                                    // below the reversal price; reversal 100, split 2 and
                                    // breakAtClose 95 give 96.
                                    if (lastDirection.GreyReversalPrice != 0)
                                    {
                                        tempElement.GreyReversalPrice = lastDirection.GreyReversalPrice;
                                    }
                                    else
                                    {
                                        if ((tempElement.ReversalPrice - breakAtClose) > tempElement.MaxSizeBeforeSplit * 2)
                                        {
                                            breakAtClose = tempElement.ReversalPrice - tempElement.MaxSizeBeforeSplit * 2;
                                        }

                                        tempElement.GreyReversalPrice = breakAtClose;
                                    }

                                    tempElement.positionSizeString = "IG2";
                                }
                            }
                            else if (!isCurrentGreyDirectionBlue || (isWrongDirection && tempElement.IsGain))
                            {
                                // The non-blue direction mirrors the blue case, with levels above
                                // the reversal price.
                                if (breakAtOc > breakAtClose
                                    || breakAtClose == double.MaxValue)
                                {
                                    if (breakAtOc - tempElement.ReversalPrice
                                        > tempElement.MaxSizeBeforeSplit * 3)
                                    {
                                        breakAtOc = tempElement.ReversalPrice
                                        + (tempElement.MaxSizeBeforeSplit * 3);
                                    }

                                    tempElement.GreyReversalPrice = breakAtOc;
                                    tempElement.positionSizeString = "GC3";
                                }
                                else
                                {
                                    if (lastDirection.GreyReversalPrice != 0)
                                    {
                                        tempElement.GreyReversalPrice = lastDirection.GreyReversalPrice;
                                    }
                                    else
                                    {
                                        if ((breakAtClose - tempElement.ReversalPrice) > tempElement.MaxSizeBeforeSplit * 2)
                                        {
                                            breakAtClose = tempElement.ReversalPrice + tempElement.MaxSizeBeforeSplit * 2;
                                        }

                                        tempElement.GreyReversalPrice = breakAtClose;
                                    }

                                    tempElement.positionSizeString = "IG3";
                                }
                            }
                        }

                        // Mute the trend power after a breakout until the breakout level is exceeded
                        if (!(tempElement.IsGrey) && tempElement.IsGain != lastDirection.IsGain
                            || lastDirection.IsGrey && !tempElement.IsGrey)
                        {
                            // On a flip to a non-grey candle, or on leaving grey, a gain candle
                            // sets the mute level to its high and the mute colour to its trend
                            // power; any other candle clears both.
                            if (tempElement.IsGain)
                            {
                                breakoutMuteLevel = tempElement.High;
                                breakoutMuteColour = tempElement.TrendPower;
                            }
                            else
                            {
                                breakoutMuteLevel = 0;
                                breakoutMuteColour = 0;
                            }
                        }

                        // While the close stays below the mute level, trend power above the mute
                        // colour is pulled down to ten below it, so mute colour 40 and trend power
                        // 55 give 30. A close above the level ends muting; a close exactly at it
                        // does neither.
                        if (breakoutMuteLevel > 0)
                        {
                            if (tempElement.Close < breakoutMuteLevel && tempElement.TrendPower > breakoutMuteColour)
                            {
                                tempElement.TrendPower = breakoutMuteColour - 10;
                            }
                            else if (tempElement.Close > breakoutMuteLevel)
                            {
                                breakoutMuteLevel = 0;
                                breakoutMuteColour = 0;
                            }
                        }

                        // Non-grey candles clear the range at the break, so the next grey zone
                        // starts fresh.
                        if (!tempElement.IsGrey)
                        {
                            minOfRangeAtBreak = double.MaxValue;
                            maxOfRangeAtBreak = double.MinValue;
                        }

                        // Leaving grey restores the candle's own reversal price parked earlier.
                        if (lastDirection.IsGrey && !tempElement.IsGrey)
                        {
                            tempElement.ReversalPrice = tempReversal;
                        }

                        // Colour and pivot score are only set for finite trend power; other
                        // elements keep their defaults.
                        if (!double.IsNaN(tempElement.TrendPower) && !double.IsInfinity(tempElement.TrendPower))
                        {
                            tempElement.BackColour = Calculation.CalcColour.GetColourFromTrendPower(tempElement.TrendPower, tempElement.IsGain, tempElement.IsGrey);

                            // Labelled candles in a blue grey direction are lightened from the
                            // previous colour, capped at 245. A first gap-down candle adds 40 and
                            // later ones add 5; other labels add 30 after an unlabelled candle and
                            // 4 after a labelled one. A previous colour of 200 gives 240 for a
                            // first gap down.
                            if (tempElement.IsGreyGain && !string.IsNullOrEmpty(tempElement.positionSizeString))
                            {
                                if (tempElement.positionSizeString == GAP_DOWN_STRING)
                                {
                                    if (lastDirection.positionSizeString != GAP_DOWN_STRING)
                                    {
                                        tempElement.BackColour = Math.Min(lastDirection.BackColour + 40, 245);
                                    }
                                    else
                                    {
                                        tempElement.BackColour = Math.Min(lastDirection.BackColour + 5, 245);
                                    }
                                }
                                else if (!string.IsNullOrEmpty(tempElement.positionSizeString))
                                {
                                    if (string.IsNullOrEmpty(lastDirection.positionSizeString))
                                    {
                                        tempElement.BackColour = Math.Min(lastDirection.BackColour + 30, 245);
                                    }
                                    else
                                    {
                                        tempElement.BackColour = Math.Min(lastDirection.BackColour + 4, 245);
                                    }
                                }
                            }

                            // The pivot score is taken from the colour before the colour is made
                            // even.
                            tempElement.PivotScore = CalculatePivotScore(tempElement.BackColour);
                            // The colour is forced to a non-negative even number; 201 becomes 200.
                            tempElement.BackColour = Math.Abs(Convert.ToInt32(tempElement.BackColour / 2) * 2);
                        }

                        if (currentSettings.UseSuppression)
                        {
                            // Suppression is considered when a non-grey gain follows a non-gain
                            // candle, or when a grey gain candle gives way to a non-grey gain.
                            if ((!tempElement.IsGrey && tempElement.IsGain == true && lastDirection.IsGain == false)
                            ||
                                (lastDirection.IsGrey == true && lastDirection.IsGain == true && tempElement.IsGain == true
                                && tempElement.IsGrey == false))
                            {
                                // More earlier elements than NumberOfCandlesToAverage are
                                // required, so the backward walk stays in range.
                                if (nBarsBackReversalLevel > currentSettings.NumberOfCandlesToAverage)
                                {
                                    int averageCounter = 0;
                                    double totalPivotScore = 0;
                                    double averagePivotScore = 0;

                                    if (!suppressInAction)
                                    {
                                        // Averages pivot scores walking back from the previous
                                        // element and stops at the first gain candle (grey gain
                                        // for grey ones), so only the run of non-gain candles
                                        // before the flip counts. If the first element already
                                        // stops the walk, 0 / 0 is NaN and the trigger test below
                                        // fails.
                                        for (int lolm = 0; lolm < currentSettings.NumberOfCandlesToAverage; lolm++)
                                        {
                                            var element = StockElementsCollection[nBarsBackReversalLevel - lolm];
                                            if ((!element.IsGrey || element.IsGreyGain) && (element.IsGrey || element.IsGain))
                                            {
                                                break;
                                            }

                                            totalPivotScore += element.PivotScore;
                                            averageCounter++;
                                        }

                                        averagePivotScore = totalPivotScore / averageCounter;
                                    }

                                    // Suppression starts, or stays on, when the average reaches
                                    // SuppressionTrigger; the level to exceed is the previous high
                                    // plus its split times SuppressionSplitMultiple, e.g. 110 + 2
                                    // × 1.5 = 113.
                                    if (averagePivotScore >= currentSettings.SuppressionTrigger | suppressInAction)
                                    {
                                        suppressInAction = true;
                                        suppressionLevelToExceed = lastDirection.High + (lastDirection.MaxSizeBeforeSplit * currentSettings.SuppressionSplitMultiple);
                                    }
                                }
                            }

                            if (suppressInAction)
                            {
                                // A high above the level, or a non-gain candle, ends suppression.
                                // Otherwise the pivot is scaled by SuppressionFactor, the colour
                                // is raised by 30 percent up to 240 and the candle is labelled.
                                if (tempElement.High > suppressionLevelToExceed ||
                                     !tempElement.IsGain)
                                {
                                    suppressInAction = false;
                                    suppressionLevelToExceed = 0;
                                }
                                else
                                {
                                    tempElement.PivotScore = tempElement.PivotScore * currentSettings.SuppressionFactor;

                                    tempElement.BackColour = Math.Min((int)(tempElement.BackColour * 1.3), 240);

                                    tempElement.positionSizeString = SUPPRESSION_STRING;
                                }
                            }
                        }

                        // Grey candles fade the pivot score relative to the previous candle.
                        if (tempElement.IsGrey && lastDirection != null &&
                            !double.IsNaN(tempElement.TrendPower) && !double.IsInfinity(tempElement.TrendPower))
                        {
                            // The pivot change for grey candles is scaled by the gap between this
                            // candle's and the previous candle's trend power.
                            var pivotDiff = Math.Abs(tempElement.TrendPower - lastDirection.TrendPower);

                            if (!lastDirection.IsGrey)
                            {
                                // Entering grey scales the previous pivot by a multiplier clamped
                                // to 0.5 to 0.8. A difference of 10 gives 0.8333 - 0.167 = 0.6663,
                                // so a previous pivot of 60 becomes about 40.
                                var multiplierv = 0.8333 - (0.0167 * pivotDiff);
                                multiplierv = Math.Max(0.5, Math.Min(0.8, multiplierv));         // 50 to 80%

                                tempElement.PivotScore = lastDirection.PivotScore * multiplierv;
                            }
                            else
                            {
                                // Staying grey moves the pivot by 0.8 times the difference: up
                                // when the close moves with the grey direction, down otherwise; a
                                // difference of 5 gives a step of 4.
                                var tempUp = (tempElement.Close > lastDirection.Close);
                                var multiplierv = (pivotDiff) * 0.8;

                                if (tempElement.IsGreyGain)
                                {
                                    if (tempUp)
                                    {
                                        tempElement.PivotScore = lastDirection.PivotScore + multiplierv;
                                    }
                                    else
                                    {
                                        tempElement.PivotScore = lastDirection.PivotScore - multiplierv;
                                    }
                                }
                                else
                                {
                                    if (tempUp)
                                    {
                                        tempElement.PivotScore = lastDirection.PivotScore - multiplierv;
                                    }
                                    else
                                    {
                                        tempElement.PivotScore = lastDirection.PivotScore + multiplierv;
                                    }
                                }
                            }

                            // The grey pivot score is kept between 1 and 50.
                            tempElement.PivotScore = Math.Max(1, Math.Min(50, tempElement.PivotScore));
                        }

                        // Velocity is the change in pivot score from the previous element,
                        // including the blank element that precedes the first candle.
                        tempElement.TrendPowerVelocity = tempElement.PivotScore - lastDirection.PivotScore;
                        tempElement.PreviousBarExists = StockElementsCollection.Count > 0;

                        if (tempElement.PreviousBarExists)
                        {
                            tempElement.PreviousBarIsGain = lastDirection.IsGain;
                            tempElement.PreviousBarIsGrey = lastDirection.IsGrey;
                            tempElement.PreviousBarIsGreyGain = lastDirection.IsGreyGain;
                        }

                        lastDirection = tempElement;
                        // Every element gets the next visible column number, starting at 1.
                        tempElement.Column = visibleColumnCounter;
                        visibleColumnCounter++;

                        // Each element goes to StockElementsCollection, which the look-backs
                        // index, and to hmeData.
                        StockElementsCollection.Add(tempElement);
                        hmeData.Add(tempElement);
                        lastDirection = tempElement;

                        columnCounter++;
                    }

                    //Remove empty candles
                    for (int i = StockElementsCollection.Count() - 1; i >= 0; i--)
                    {
                        // Elements without a reversal price are removed only after the walk, so
                        // look-back indexes during the walk stay aligned with columnCounter;
                        // iterating backwards keeps RemoveAt from shifting items not yet visited.
                        if (StockElementsCollection[i].ReversalPrice == 0)
                        {
                            StockElementsCollection.RemoveAt(i);
                        }
                    }

                    foreach (var c in StockElementsCollection)
                    {
                        if (c.Column > 0)
                        {
                            if (c.Ticker != null)
                            {
                                if (c.Close != 0)
                                {
                                    HeatMapElement localT1 = new HeatMapElement();
                                    // Published elements are shallow copies, so changes to a
                                    // copy's own fields do not reach the calculation list.
                                    localT1 = c.ShallowCopy();
                                    localT1.timePeriod = PeriodNumber;
                                    // The element date is shifted by the settings' tzDFOffset
                                    // before publishing.
                                    localT1.ElementDate = c.ElementDate + currentSettings.tzDFOffset;
                                    // Grey copies carry their grey direction in IsGreyGain, and
                                    // other copies their gain flag.
                                    if (c.IsGrey)
                                    {
                                        localT1.IsGreyGain = c.IsGreyGain;
                                    }
                                    else
                                    {
                                        localT1.IsGreyGain = c.IsGain;
                                    }

                                    // Grey copies append their label to the category.
                                    if (c.IsGrey)
                                    {
                                        localT1.Category = c.Category + c.positionSizeString;
                                    }
                                    else
                                    {
                                        localT1.Category = c.Category;
                                    }

                                    stockElements.Add(localT1);
                                }
                            }
                        }
                    }

                    lolMethod++;
                }
                else
                {
                    // A period without trend power marks the basket as not called for that period.
                    tempBasket.isCalled = false;
                    tempBasket.isAllCalled[PeriodNumber] = false;
                }

                #endregion

                #region Publish Results

                HeatMapElement latestBreakLine = null;
                int stockElementCount = stockElements?.Count() ?? 0;
                if (stockElements != null && stockElementCount > 0)
                {
                    // The last published element carries the basket's last price and multipliers
                    // for display, each copied only when non-zero.
                    latestBreakLine = stockElements.Last();

                    latestBreakLine.CalculationMethod = tempBasket.CalculationMethod;

                    if ((tempBasket.PX_LAST != 0))
                    {
                        latestBreakLine.PX_LAST = tempBasket.PX_LAST;
                    }

                    // The multiplier of relative calculations may differ from the basket multiplier, so keep the basket's one for the display factor.
                    if (tempBasket.BSKT_MULT_FACTOR != 0 && tempBasket.BSKT_MULT_FACTOR != latestBreakLine.BSKT_MULT_FACTOR)
                    {
                        latestBreakLine.BSKT_MULT_FACTOR = tempBasket.BSKT_MULT_FACTOR;
                    }
                    if (tempBasket.BENCH_CCY_MULT_FACTOR != 0 && tempBasket.BENCH_CCY_MULT_FACTOR != latestBreakLine.BENCH_CCY_MULT_FACTOR)
                    {
                        latestBreakLine.BENCH_CCY_MULT_FACTOR = tempBasket.BENCH_CCY_MULT_FACTOR;
                    }

                    if (tempBasket.CCY_MULT_FACTOR != 0 && tempBasket.CCY_MULT_FACTOR != latestBreakLine.CCY_MULT_FACTOR)
                    {
                        latestBreakLine.CCY_MULT_FACTOR = tempBasket.CCY_MULT_FACTOR;
                    }

                    // Completed calls are only counted when at least one element was published.
                    Interlocked.Increment(ref tempBasket._callsCompleted);
                }

                // Store Grid Result Data for "Copy Performance Data" function
                if (GridResultDataUpdate != null)
                {
                    // A null pair on the basket is replaced with an empty string before the result
                    // is built.
                    tempBasket.Pair = tempBasket.Pair ?? string.Empty;

                    // The result is published even when the element list is empty, with a null
                    // latest element.
                    GridRequestResult gridResult = new GridRequestResult(tempBasket.Ticker, tempBasket.Pair, PeriodNumber, stockElements, latestBreakLine, 1);
                    GridResultDataUpdate(gridResult);
                }
                #endregion
            }
            else
            {
                timeFrame.isGood = false;
                ScrubbedResultCall(timeFrame, null);
            }
        }

        /// <summary>
        /// Requires a non-null basket, settings and rows, and more than 36 rows, the same figure
        /// used when counting filled timeframes.
        /// </summary>
        private bool ValidateInputs(Basket tempBasket, SettingsClass currentSettings, Ohlc[] priceInfo, int timeframe)
        {
            if (tempBasket == null || currentSettings == null || priceInfo == null)
            {
                return false;
            }

            if (priceInfo.Length <= 36)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs the helper-based calculation for a period at most once: the period's isAllCalled
        /// flag is set before anything else, so a second call for the same period does nothing.
        /// </summary>
        private void CalculateScrubbedResultrEFACTORED(Basket tempBasket, SettingsClass currentSettings, int PeriodNumber, bool calculateStats, Ohlc[] priceInfo)
        {
            TickerTimeFrame timeFrame = new TickerTimeFrame(tempBasket.Ticker, tempBasket.Pair, PeriodNumber, "");

            if (!tempBasket.isAllCalled[PeriodNumber])
            {
                tempBasket.isAllCalled[PeriodNumber] = true;
                timeFrame.isGood = true;

                // Fire ScrubbedResultCall BEFORE starting calcs so the first candle appears immediately
                ScrubbedResultCall(timeFrame, null);

                if (tempBasket.isRelative)
                {
                    // Same completion test as in CalculateScrubbedResult, applied after this
                    // period's flag has been set.
                    if (tempBasket.isAllCalled.Where(k => k).Count() >= GetRequiredTimeFrameCalls(tempBasket) &&
                        tempBasket.basketProviderFillTimeFrameAttemptsRelative > 1)
                    {
                        tempBasket.isCalled = true;
                    }
                }
                else
                {
                    if (tempBasket.isAllCalled.Where(k => k).Count() >= GetRequiredTimeFrameCalls(tempBasket) &&
                        tempBasket.basketProviderFillTimeFrameAttempts > 1)
                    {
                        tempBasket.isCalled = true;
                    }
                }

                // Skip calculation but keep isAllCalled=true
                if (!ValidateInputs(tempBasket, currentSettings, priceInfo, PeriodNumber))
                {
                    // Invalid input reports the timeframe a second time, now marked not good,
                    // while the called flag stays set.
                    timeFrame.isGood = false;
                    ScrubbedResultCall?.Invoke(timeFrame, null);
                    return;
                }

                List<HeatMapElement> stockElements = new List<HeatMapElement>();
                // Trend power is keyed by date and line-break rows are grouped by bar start date,
                // so each candle looks its values up directly.
                var trendPowerDict = CalculateTrendPower(tempBasket.Ticker, priceInfo, currentSettings);
                var hybridPointDict = CalculateHybridLineBreak(tempBasket.Ticker, priceInfo, currentSettings);

                // Initialize state for calculations
                CalculationState state = new CalculationState(currentSettings);
                // The state shares the output list, so helpers that look back read the elements
                // already built.
                state.StockElements = stockElements;
                state.PeriodNumber = PeriodNumber;

                // Loop through each candle to create a new row
                for (int i = 0; i < priceInfo.Length; i++)
                {
                    // Each Ohlc row yields one element; rows whose date has no trend power get 0.
                    HeatMapElement tempElement = CreateHeatMapElement(tempBasket, priceInfo[i], trendPowerDict, hybridPointDict, currentSettings, state);

                    stockElements.Add(tempElement);

                    // Updated after the element is added, so during the next call LastDirection
                    // and ThisCount both refer to the previous element.
                    state.LastDirection = tempElement;
                    state.ThisCount = i;
                }

                // Finalize the last element
                UpdateLastElementGreyStatus(stockElements, DateTime.Now.Date);

                // Publish results
                if (GridResultDataUpdate != null)
                {
                    // A latest element is only chosen when more than 36 elements exist; otherwise
                    // the timeframe is reported as not good.
                    var latestBreakLine = stockElements.Count > 36 ? stockElements[stockElements.Count - 1] : null;
                    if (latestBreakLine == null)
                    {
                        // Still need completion callback for controller
                        timeFrame.isGood = false;
                        ScrubbedResultCall?.Invoke(timeFrame, null);

                    }

                    tempBasket.Pair = tempBasket.Pair ?? string.Empty;

                    GridRequestResult gridResult = new GridRequestResult(tempBasket.Ticker, tempBasket.Pair, PeriodNumber, stockElements, latestBreakLine, 1);

                    // Relative results store the last close as PX_LAST_RELATIVE, absolute ones as
                    // PX_LAST_ADJUSTED.
                    if (latestBreakLine.isRelative)
                    {
                        latestBreakLine.PX_LAST_RELATIVE = latestBreakLine.Close;
                    }
                    else
                    {
                        latestBreakLine.PX_LAST_ADJUSTED = latestBreakLine.Close;
                    }

                    Interlocked.Increment(ref tempBasket._callsCompleted);
                    // The count attached is the basket's filledTimeFrameCount, whichever path
                    // produced the series.
                    gridResult.timeFrameCountForBasket = tempBasket.filledTimeFrameCount;
                    GridResultDataUpdate(gridResult);
                }
            }
        }

        /// <summary>
        /// Recomputes split size and AlgoSize from the state's last line-break row;
        /// CreateHeatMapElement calls it right after ApplyHybridPointData, which has already set
        /// that row and the carried split.
        /// </summary>
        private void UpdateSplitSizeAndAlgoSize(HeatMapElement hme, CalculationState state)
        {
            double splitSize = 0;
            double reversalPrice = hme.ReversalPrice;

            // Priority is the row's split, then the carried split, then the row's bar range; a row
            // split of 0 with a carried split of 3 gives 3.
            if (state.LastLineColour.SplitSize != 0)
            {
                splitSize = state.LastLineColour.SplitSize;
            }
            else if (state.LastSplitSize != 0)
            {
                splitSize = state.LastSplitSize;
            }
            else
            {
                splitSize = state.LastLineColour.BarHigh - state.LastLineColour.BarLow;
            }

            // AlgoSize keeps its previous value when the reversal price is zero.
            if (reversalPrice != 0)
            {
                hme.AlgoSize = -((splitSize / reversalPrice) * 2);
            }

            // A negative reversal flips split and AlgoSize, as in the main walk.
            if (reversalPrice < 0)
            {
                splitSize = -splitSize;
                hme.AlgoSize = -hme.AlgoSize;
            }

            // The carried split is updated, so a flipped split carries its sign forward.
            hme.MaxSizeBeforeSplit = splitSize;
            state.LastSplitSize = splitSize;
        }

        private Dictionary<DateTime, double> CalculateTrendPower(string ticker, Ohlc[] priceInfo, SettingsClass currentSettings)
        {
            var trendPowerValues = TrueStrength.GetTrueStrengthClose(
                ticker, SHORT_TSI_NUMBER, LONG_TSI_NUMBER, priceInfo, currentSettings);

            // Maps each date to the raw true-strength value, without the moving average; two
            // values on one date would make ToDictionary throw.
            return trendPowerValues.ToDictionary(tv => tv.Date, tv => tv.Value);
        }

        private Dictionary<DateTime, List<LineBreakRow>> CalculateHybridLineBreak(string ticker, Ohlc[] priceInfo, SettingsClass currentSettings)
        {
            var hybridPointValues = HybridLineBreakNew.GetHybridLineBreakReversal(
                ticker, priceInfo, currentSettings.numberOfLinesToBreak, currentSettings.sdsFromTheMean,
                currentSettings.SdLookBack, currentSettings.sdsFromTheMeanStop);

            // Rows are grouped by bar start date, so several rows on one date stay available for
            // the PbCounter choice.
            return hybridPointValues.GroupBy(p => p.BarStartDate)
                                    .ToDictionary(g => g.Key, g => g.ToList());
        }

        /// <summary>
        /// Builds an element from one Ohlc row with the basket's details and that date's trend
        /// power, defaulting to 0. Unlike CreateHeatMapElement, it takes timePeriod from the basket
        /// and applies no classification.
        /// </summary>
        private HeatMapElement InitializeHeatMapElement(Basket tempBasket, Ohlc priceInfo, Dictionary<DateTime, double> trendPowerDict)
        {
            return new HeatMapElement
            {
                Ticker = tempBasket.Ticker,
                ShortName = tempBasket.Name,
                ElementDate = priceInfo.PricePowerDate,
                Open = priceInfo.Open,
                High = priceInfo.High,
                Low = priceInfo.Low,
                Close = priceInfo.Close,
                CalculationMethod = tempBasket.CalculationMethod,
                isRelative = tempBasket.isRelative,
                Curncy = tempBasket.Curncy,
                timePeriod = tempBasket.timePeriod,
                assetClass = tempBasket.assetClass,
                endDate = tempBasket.endDate,
                startDate = tempBasket.startDate,
                RpBasketType = tempBasket.RpBasketType,
                Pair = tempBasket.Pair,
                TrendPower = trendPowerDict.TryGetValue(priceInfo.PricePowerDate, out double trendPower) ? trendPower : 0d
            };
        }

        private void UpdateRangeLevels(HeatMapElement hme, RangeLevels rangeLevels)
        {
            // The running range restarts when MinOfRange is zero or the element is grey, then
            // takes in this element's low and high.
            if (rangeLevels.MinOfRange == 0 || (hme.IsGrey && rangeLevels.MinOfRange != 0))
            {
                rangeLevels.MinOfRange = double.MaxValue;
                rangeLevels.MaxOfRange = double.MinValue;
            }

            rangeLevels.MinOfRange = Math.Min(rangeLevels.MinOfRange, hme.Low);
            rangeLevels.MaxOfRange = Math.Max(rangeLevels.MaxOfRange, hme.High);

            // Only non-grey elements widen the range at the break.
            if (!hme.IsGrey)
            {
                rangeLevels.MinOfRangeAtBreak = Math.Min(rangeLevels.MinOfRangeAtBreak, hme.Low);
                rangeLevels.MaxOfRangeAtBreak = Math.Max(rangeLevels.MaxOfRangeAtBreak, hme.High);
            }
        }

        /// <summary>
        /// For gain candles, compares the open with the previous candle's low and close less a
        /// threshold of MaxSizeBeforeSplit / gap_divisor; any other candle clears both gap flags.
        /// </summary>
        private void UpdateGapStatus(HeatMapElement hme, CalculationState state, SettingsClass currentSettings)
        {
            if (state.LastDirection != null && hme.IsGain)
            {
                // A split of 4 with a divisor of 2 gives a threshold of 2.
                double gapThreshold = hme.MaxSizeBeforeSplit / currentSettings.gap_divisor;

                // With a previous low of 100 and a previous close of 103, an open of 97 is below
                // 98, so a gap down opens at 100; an open of 100.5 is below 101, so an open-close
                // gap opens at 103.
                if (hme.Open < state.LastDirection.Low - gapThreshold)
                {
                    state.IsThereAGapDown = true;
                    state.GapPxToBreak = state.LastDirection.Low;
                    hme.positionSizeString = GAP_DOWN_STRING;
                }
                else if (hme.Open < state.LastDirection.Close - gapThreshold)
                {
                    state.IsThereAnOpenCloseDown = true;
                    state.GapOcPxToBreak = state.LastDirection.Close;
                    hme.positionSizeString = OPEN_CLOSE_GAP_DOWN_STRING;
                }
                else
                {
                    // An open within the threshold clears both flags; the stored levels are left
                    // as they were.
                    state.IsThereAGapDown = false;
                    state.IsThereAnOpenCloseDown = false;
                }
            }
            else
            {
                state.IsThereAGapDown = false;
                state.IsThereAnOpenCloseDown = false;
            }
        }

        /// <summary>
        /// Picks the line-break row for a candle and copies its reversal price, gain flag and
        /// split-derived sizes onto the element.
        /// </summary>
        private void ApplyHybridPointData(HeatMapElement hme, Dictionary<DateTime, List<LineBreakRow>> hybridPointDict, DateTime pricePowerDate, CalculationState state, int timeframe)
        {
            LineBreakRow hybridPoint = null;
            Func<DateTime, DateTime, bool> dateComparer = Shared.Code.Helpers.GetDateComparer(timeframe, false);

            // Keys accepted by the comparer from Helpers.GetDateComparer for this timeframe are
            // the candidates, and the latest of them is used.
            var filteredKeys = hybridPointDict.Keys.Where(date => dateComparer(date, pricePowerDate)).ToList();
            // Select the maximum date from filteredKeys
            bool hasMatchingDate = filteredKeys.Any();
            if (hasMatchingDate)
            {
                DateTime maxFilteredDate = filteredKeys.Max();
                List<LineBreakRow> correspondingList;

                if (hybridPointDict.TryGetValue(maxFilteredDate, out correspondingList))
                {
                    // Within that date, the row with the lowest PbCounter wins.
                    hybridPoint = correspondingList
                        .OrderBy(k => k.PbCounter)
                        .FirstOrDefault();
                }
            }

            // Without a row, the previous one is reused; on the first candle this is the blank row
            // created by CalculationState.
            if (hybridPoint == null)
            {
                hybridPoint = state.LastLineColour;
            }


            hme.ReversalPrice = hybridPoint.ReversalPrice;
            hme.IsGain = hybridPoint.IsGain;

            // The split comes from the row, else from the carried split, else from the row's bar
            // range.
            double splitSize = hybridPoint.SplitSize != 0 ? hybridPoint.SplitSize : state.LastSplitSize;
            if (splitSize == 0)
            {
                splitSize = hybridPoint.BarHigh - hybridPoint.BarLow;
            }

            if (hme.ReversalPrice != 0)
            {
                hme.AlgoSize = -((splitSize / hme.ReversalPrice) * 2);
            }

            //Flip for downwards
            if (hme.ReversalPrice < 0)
            {
                // A negative reversal price flips split and AlgoSize.
                splitSize = -splitSize;
                hme.AlgoSize = -hme.AlgoSize;
            }

            hme.MaxSizeBeforeSplit = splitSize;

            // The carried split and row are updated for the next candle.
            state.LastSplitSize = splitSize;
            state.LastLineColour = hybridPoint;
        }

        /// <summary>
        /// Returns true only after a grey candle, when the close lies between GreyUpperBound and
        /// the reversal price or moves past the previous close in the grey direction.
        /// </summary>
        private bool CheckGreyDirection(HeatMapElement hme, CalculationState state)
        {
            if (!state.LastDirection.IsGrey)
            {
                return false;
            }

            // The side of the reversal price on which GreyUpperBound lies decides the test; a
            // bound of 105 with a reversal of 100 accepts closes strictly between them.
            bool isInTheRightDirection = (state.GreyUpperBound > hme.ReversalPrice)
                ? hme.Close < state.GreyUpperBound && hme.Close > hme.ReversalPrice
                : hme.Close > state.GreyUpperBound && hme.Close < hme.ReversalPrice;

            return isInTheRightDirection ||
                   (state.IsCurrentGreyDirectionBlue && hme.Close > state.LastDirection.Close) ||
                   (!state.IsCurrentGreyDirectionBlue && hme.Close < state.LastDirection.Close);
        }

        /// <summary>
        /// Calculates whether we break out of grey or continue it
        /// </summary>
        /// <param name="hme"></param>
        /// <param name="state"></param>
        private void CheckGreyContinuation(HeatMapElement hme, CalculationState state)
        {
            // After a grey candle, grey ends when the bar reaches beyond the range at the break by
            // more than the previous split, or closes past the nearer grey bound against the grey
            // direction. Otherwise a close inside the range continues grey, and any other close
            // also ends it.
            if (state.LastDirection.IsGrey)
            {
                // Check if price has broken beyond the range
                bool breakOutOfRange = hme.High > state.MaxOfRangeAtBreak + state.LastDirection.MaxSizeBeforeSplit ||
                                       hme.Low < state.MinOfRangeAtBreak - state.LastDirection.MaxSizeBeforeSplit;

                // Price has closed beyond the grey bounds
                bool closeBeyondGreyBounds =
                    state.IsCurrentGreyDirectionBlue &&
                    hme.Close < Math.Min(state.GreyLowerBound, state.GreyUpperBound) ||
                    !state.IsCurrentGreyDirectionBlue &&
                    hme.Close > Math.Max(state.GreyLowerBound, state.GreyUpperBound);

                // With a range of 98 to 106 and a split of 2, a high of 108.5 exceeds 108 and ends
                // grey.
                if (breakOutOfRange | closeBeyondGreyBounds)
                {
                    ExitGreyZone(hme, state);
                }
                else if (hme.Close <= state.MaxOfRangeAtBreak && hme.Close >= state.MinOfRangeAtBreak)
                {
                    ContinueGreyZone(hme, state);
                }
                else
                {
                    ExitGreyZone(hme, state);
                }
            }
        }

        private void ExitGreyZone(HeatMapElement hme, CalculationState state)
        {
            // Leaving grey sets the reversal price to the lower grey bound and the gain flag to
            // whether the close is above it.
            hme.IsGrey = false;
            hme.GreyReversalPrice = 0;
            hme.ReversalPrice = state.GreyLowerBound;
            hme.IsGain = hme.Close > state.GreyLowerBound;

            // Reset state variables to indicate grey zone has ended
            state.MaxOfRangeAtBreak = double.MinValue;
            // The state is reset so the next grey entry starts with empty ranges and bounds.
            state.MinOfRangeAtBreak = double.MaxValue;
            state.IsCurrentGreyDirectionBlue = false;
            state.GreyUpperBound = 0;
            state.GreyLowerBound = 0;

        }

        /// <summary>
        /// Despite its name, nBarsBackReversalLevel is a price level here; after a grey candle the
        /// close must lie strictly between it and the reversal price.
        /// </summary>
        private bool CheckRightDirection(HeatMapElement hme, CalculationState state, bool isCurrentGreyDirectionBlue, double nBarsBackReversalLevel)
        {
            if (state.LastDirection.IsGrey)
            {
                if (nBarsBackReversalLevel > hme.ReversalPrice)
                {
                    return hme.Close < nBarsBackReversalLevel && hme.Close > hme.ReversalPrice;
                }
                else
                {
                    return hme.Close > nBarsBackReversalLevel && hme.Close < hme.ReversalPrice;
                }
            }

            return false;
        }

        private bool IsWithinGreyRange(HeatMapElement hme, CalculationState state, bool isCurrentGreyDirectionBlue, double nBarsBackReversalLevel, bool isInTheRightDirection)
        {
            // Within range means the close is on the grey side of the range at the break, and the
            // gain flag matches the grey direction, the move is in the right direction, or the
            // previous candle was not grey.
            return ((!isCurrentGreyDirectionBlue && hme.Close <= state.MaxOfRangeAtBreak) ||
                    (isCurrentGreyDirectionBlue && hme.Close >= state.MinOfRangeAtBreak)) &&
                   (hme.IsGain == isCurrentGreyDirectionBlue || isInTheRightDirection || !state.LastDirection.IsGrey);
        }

        private void CheckGreyContinuationLevels(HeatMapElement hme, CalculationState state, bool isCurrentGreyDirectionBlue, bool isInTheRightDirection, bool isWithinMaxSize)
        {

            // Applies on a gain flip from a non-grey candle or after any grey candle; && binds
            // tighter than ||, so the first two tests are grouped together.
            if (!state.LastDirection.IsGrey && hme.IsGain != state.LastDirection.IsGain || state.LastDirection.IsGrey)
            {
                // First change of direction from the previous candle, when the previous candle isn't yet in grey territory
                if (!state.LastDirection.IsGrey && hme.IsGain != state.LastDirection.IsGain)
                {
                    // The continuation level is the previous reversal price at the first flip.
                    state.GclLevelToBreak = state.LastDirection.ReversalPrice;
                }

                // Can only enter grey continuation if close is within range of previous grey period
                if (IsWithinContinuationRange(hme, state, isCurrentGreyDirectionBlue, isInTheRightDirection) && isWithinMaxSize)
                {

                    // A candle within the continuation range and the max size becomes grey
                    // continuation, with the level as its grey reversal price.
                    hme.positionSizeString = GREY_CONTINUATION_STRING;
                    hme.IsGrey = true;
                    hme.IsGreyContinuation = true;
                    hme.GreyReversalPrice = state.GclLevelToBreak;

                }

            }
        }
        // Helper method to check if we are within the range for continuation
        private bool IsWithinContinuationRange(HeatMapElement hme, CalculationState state, bool isCurrentGreyDirectionBlue, bool isInTheRightDirection)
        {
            // Same test as IsWithinGreyRange, but against GclLevelToBreak.
            return ((!isCurrentGreyDirectionBlue && hme.Close <= state.GclLevelToBreak) ||
                    (isCurrentGreyDirectionBlue && hme.Close >= state.GclLevelToBreak)) &&
                   (hme.IsGain == isCurrentGreyDirectionBlue || isInTheRightDirection || !state.LastDirection.IsGrey);
        }

        private void HandleGreyExit(HeatMapElement hme, CalculationState state)
        {
            // A candle that left grey but stays inside the previous high (gain) or low (non-gain)
            // and opens on the near side of the breakout point goes back into grey with the
            // inside-breakout label.
            if (!hme.IsGrey && state.LastDirection.IsGrey)
            {
                // The breakout point is the further of the previous reversal and grey reversal
                // prices in the candle's direction.
                var breakoutPoint = hme.IsGain ?
                    Math.Max(state.LastDirection.ReversalPrice, state.LastDirection.GreyReversalPrice) :
                    Math.Min(state.LastDirection.ReversalPrice, state.LastDirection.GreyReversalPrice);

                if (hme.IsGain && hme.Close < state.LastDirection.High && hme.High < state.LastDirection.High && hme.Open < breakoutPoint)
                {
                    hme.IsGrey = true;
                    hme.positionSizeString = GREY_INSIDE_BREAK_OUT;
                }
                else if (!hme.IsGain && hme.Close > state.LastDirection.Low && hme.Low > state.LastDirection.Low && hme.Open > breakoutPoint)
                {
                    hme.IsGrey = true;
                    hme.positionSizeString = GREY_INSIDE_BREAK_OUT;
                }
            }


            if (hme.IsGrey)
            {
                // A grey candle that flips direction after a grey one keeps the previous grey
                // direction, and takes its grey reversal from the previous grey reversal or
                // extreme, whichever lies further out.
                if (state.LastDirection.IsGrey && state.LastDirection.IsGain != hme.IsGain)
                {
                    // Direction change within grey zone

                    hme.IsGrey = true;
                    hme.IsGreyGain = state.LastDirection.IsGreyGain;

                    // Set the grey reversal price
                    if (hme.IsGreyGain)
                    {
                        hme.GreyReversalPrice = Math.Min(state.LastDirection.GreyReversalPrice, state.LastDirection.Low);
                    }
                    else
                    {
                        hme.GreyReversalPrice = Math.Max(state.LastDirection.GreyReversalPrice, state.LastDirection.High);
                    }

                    hme.positionSizeString = GREY_DIRECTION_CHANGE_STRING;

                    // Update the range high and lows
                    state.MinOfRangeAtBreak = Math.Min(state.MinOfRangeAtBreak, hme.Low);
                    // The range at the break widens to include this candle.
                    state.MaxOfRangeAtBreak = Math.Max(state.MaxOfRangeAtBreak, hme.High);

                    // Update levels to break on direction change
                    state.GclLevelToBreak = hme.IsGreyGain ? state.LastDirection.Low : state.LastDirection.High;
                    // The continuation level moves to the previous low (blue) or high, and
                    // breakout muting is cleared.
                    state.BreakoutMuteLevel = 0;
                    state.BreakoutMuteColour = 0;
                }

                // Every grey candle then goes through UpdateGreyReversalPrice, after any
                // direction-change adjustment.
                UpdateGreyReversalPrice(hme, state);

            }
            else
            {
                // Non-grey candles clear the range and the break levels.
                ResetGreyValues(state);
            }
        }

        /// <summary>
        /// Chooses between the continuation level and the inside-grey level for the grey reversal
        /// price and labels the candle to match.
        /// </summary>
        private void UpdateGreyReversalPrice(HeatMapElement hme, CalculationState state)
        {
            bool isTickerAndlastDirectionGreyBlue = state.LastDirection.IsGreyGain;

            if (isTickerAndlastDirectionGreyBlue ||
                    (!hme.IsGain && state.LastDirection.IsGain != hme.IsGain))
            {
                // In the blue case, the continuation level is used when it lies below the upper
                // bound or the bound is MinValue; otherwise the previous grey reversal is
                // inherited, or the upper bound when that is zero.
                if (state.GclLevelToBreak < state.GreyUpperBound || state.GreyUpperBound == double.MinValue)
                {
                    hme.GreyReversalPrice = state.GclLevelToBreak;
                    hme.positionSizeString = GREY_CONTINUATION_STRING;
                }
                else
                {
                    hme.GreyReversalPrice = state.LastDirection.GreyReversalPrice != 0 ? state.LastDirection.GreyReversalPrice : state.GreyUpperBound;
                    hme.positionSizeString = GREY_INSIDE_STRING;
                }

            }
            else if (!isTickerAndlastDirectionGreyBlue ||
                     (hme.IsGain && state.LastDirection.IsGain != hme.IsGain))
            {
                // The non-blue case mirrors it, with the level above the bound or the bound at
                // MaxValue.
                if (state.GclLevelToBreak > state.GreyUpperBound || state.GreyUpperBound == double.MaxValue)
                {
                    hme.GreyReversalPrice = state.GclLevelToBreak;
                    hme.positionSizeString = GREY_CONTINUATION_STRING;
                }
                else
                {
                    hme.GreyReversalPrice = state.LastDirection.GreyReversalPrice != 0 ? state.LastDirection.GreyReversalPrice : state.GreyUpperBound;
                    hme.positionSizeString = GREY_INSIDE_STRING;
                }

            }
        }

        private void ResetGreyValues(CalculationState state)
        {
            // The ranges are reset to the extremes, so the next Math.Min and Math.Max take the
            // first candle's values.
            state.MinOfRangeAtBreak = double.MaxValue;
            state.MaxOfRangeAtBreak = double.MinValue;
            state.LowAtBreak = double.MaxValue;
            state.HighAtBreak = double.MinValue;
        }

        /// <summary>
        /// Same muting as in the main walk; LastDirection must be set, since it is read without a
        /// null test.
        /// </summary>
        private void UpdateBreakoutMuteLevels(HeatMapElement hme, CalculationState state)
        {
            // Check for a change in direction OR grey status
            if ((!hme.IsGrey && hme.IsGain != state.LastDirection.IsGain) || (state.LastDirection.IsGrey && !hme.IsGrey))
            {
                if (hme.IsGain)
                {
                    state.BreakoutMuteLevel = hme.High;
                    state.BreakoutMuteColour = hme.TrendPower;
                }
                else
                {
                    state.BreakoutMuteLevel = 0;
                    state.BreakoutMuteColour = 0;
                }
            }

            if (state.BreakoutMuteLevel > 0)
            {
                if (hme.Close < state.BreakoutMuteLevel && hme.TrendPower > state.BreakoutMuteColour)
                {
                    hme.TrendPower = state.BreakoutMuteColour - 10;
                }
                else if (hme.Close > state.BreakoutMuteLevel)
                {
                    state.BreakoutMuteLevel = 0;
                    state.BreakoutMuteColour = 0;
                }
            }
        }

        private void ApplySuppression(HeatMapElement hme, CalculationState state)
        {
            // Suppression needs a previous element and the setting enabled; the velocity and
            // previous-bar fields at the end are only filled under these conditions.
            if (state.CurrentSettings.UseSuppression && state.LastDirection != null)
            {
                // Unlike the main walk, any flip of the gain flag, in either direction, can start
                // suppression.
                if ((hme.IsGain && !state.LastDirection.IsGain) ||
                    (!hme.IsGain && state.LastDirection.IsGain))
                {
                    // More prior elements than the averaging count are required, so the walk back
                    // stays in range.
                    if (state.ThisCount > state.CurrentSettings.NumberOfCandlesToAverage)
                    {
                        int averageCounter = 0;
                        double totalPivotScore = 0;
                        double averagePivotScore = 0;

                        if (!state.SuppressInAction)
                        {
                            for (int lolm = 0; lolm < state.CurrentSettings.NumberOfCandlesToAverage; lolm++)
                            {
                                // ThisCount is the previous element's index when this runs, so the
                                // walk starts at the element just before the current one.
                                var element = state.StockElements[state.ThisCount - lolm];
                                if ((!element.IsGrey || element.IsGreyGain) &&
                                    (element.IsGrey || element.IsGain))
                                {
                                    break;
                                }
                                totalPivotScore += element.PivotScore;
                                averageCounter++;
                            }

                            // If the first element examined stops the walk, 0 / 0 is NaN and the
                            // trigger test fails unless suppression is already active.
                            averagePivotScore = totalPivotScore / averageCounter;
                        }

                        if (averagePivotScore >= state.CurrentSettings.SuppressionTrigger || state.SuppressInAction)
                        {
                            state.SuppressInAction = true;
                            state.SuppressionLevelToExceed = state.LastDirection.High + (state.LastDirection.MaxSizeBeforeSplit * state.CurrentSettings.SuppressionSplitMultiple);
                        }
                    }
                }

                if (state.SuppressInAction)
                {
                    // Same release test as in the main walk: a high above the level or a non-gain
                    // candle.
                    if (hme.High > state.SuppressionLevelToExceed || !hme.IsGain)
                    {
                        state.SuppressInAction = false;
                        state.SuppressionLevelToExceed = 0;
                    }
                    else
                    {
                        hme.PivotScore *= state.CurrentSettings.SuppressionFactor;
                        hme.BackColour = Math.Min((int)(hme.BackColour * 1.3), 240);
                        hme.positionSizeString = SUPPRESSION_STRING;
                    }
                }
                // Velocity compares with the previous element's pivot score, which was set from
                // that element's final colour.
                hme.TrendPowerVelocity = hme.PivotScore - state.LastDirection.PivotScore;
                hme.PreviousBarExists = state.LastDirection != null;

                if (hme.PreviousBarExists)
                {
                    hme.PreviousBarIsGain = state.LastDirection.IsGain;
                    hme.PreviousBarIsGrey = state.LastDirection.IsGrey;
                    hme.PreviousBarIsGreyGain = state.LastDirection.IsGreyGain;
                }
            }
        }

        private void FinalizeGreyStatus(HeatMapElement hme, CalculationState state)
        {
            // A non-grey candle after a grey one takes the lower grey bound as its reversal price
            // and drops its grey reversal.
            if (!hme.IsGrey)
            {
                if (state.LastDirection.IsGrey)
                {
                    hme.ReversalPrice = state.GreyLowerBound;
                }
                hme.GreyReversalPrice = 0;
            }
        }

        /// <summary>
        /// Adjusts only the last element, and only when it is dated today and grey, relative to the
        /// element before it.
        /// </summary>
        private void UpdateLastElementGreyStatus(List<HeatMapElement> stockElements, DateTime today)
        {
            if (stockElements.Count > 1)
            {
                var hme = stockElements.Last();
                var lastDirectione = stockElements[stockElements.Count - 2];

                if (hme.ElementDate.Date == today && hme.IsGrey)
                {
                    // Moving in the grey direction lightens the colour by 15 down to 40; otherwise
                    // it darkens by 20 up to 245, so a previous colour of 100 gives 85 or 120.
                    if ((hme.IsGreyGain && hme.Close > lastDirectione.Close) || (!hme.IsGreyGain && hme.Close < lastDirectione.Close))
                    {
                        hme.BackColour = Math.Max(lastDirectione.BackColour - 15, 40);
                    }
                    else
                    {
                        hme.BackColour = Math.Min(lastDirectione.BackColour + 20, 245);
                    }

                    // The pivot score follows the adjusted colour.
                    hme.PivotScore = CalculatePivotScore(hme.BackColour);
                }
            }
        }

        /// <summary>
        /// Builds one element and classifies it; each helper reads state written by the ones before
        /// it, so the order below matters.
        /// </summary>
        private HeatMapElement CreateHeatMapElement(Basket tempBasket, Ohlc priceInfo, Dictionary<DateTime, double> trendPowerDict, Dictionary<DateTime, List<LineBreakRow>> hybridPointDict, SettingsClass currentSettings, CalculationState state)
        {
            var tempElement = new HeatMapElement
            {
                Ticker = tempBasket.Ticker,
                ShortName = tempBasket.Name,
                ElementDate = priceInfo.PricePowerDate,
                Open = priceInfo.Open,
                High = priceInfo.High,
                Low = priceInfo.Low,
                Close = priceInfo.Close,
                CalculationMethod = tempBasket.CalculationMethod,
                isRelative = tempBasket.isRelative,
                Curncy = tempBasket.Curncy,
                timePeriod = state.PeriodNumber,
                assetClass = tempBasket.assetClass,
                endDate = tempBasket.endDate,
                startDate = tempBasket.startDate,
                RpBasketType = tempBasket.RpBasketType,
                Pair = tempBasket.Pair,
                TrendPower = trendPowerDict.TryGetValue(priceInfo.PricePowerDate, out double trendPower) ? trendPower : 0d, // default to 0 if the date is not found
            };
            // Sets the reversal price, gain flag and split, and records the row and split in the
            // state.
            ApplyHybridPointData(tempElement, hybridPointDict, priceInfo.PricePowerDate, state, tempElement.timePeriod);
            UpdateSplitSizeAndAlgoSize(tempElement, state);
            // The gap checks compare against the previous element, still held in LastDirection.
            UpdateGapStatus(tempElement, state, currentSettings);
            // Grey status uses the state's bounds and the elements already built.
            UpdateGreyStatus(tempElement, state);
            ApplySuppression(tempElement, state);
            // The colour is computed from trend power, gain and grey status after suppression has
            // run, replacing any colour set before.
            tempElement.BackColour = Calculation.CalcColour.GetColourFromTrendPower(tempElement.TrendPower, tempElement.IsGain, tempElement.IsGrey);
            // Gap handling adjusts the colour computed above and may clear grey for non-gain
            // candles.
            HandleGapDowns(tempElement, state);
            // The final pivot score follows the final colour.
            tempElement.PivotScore = CalculatePivotScore(tempElement.BackColour);

            return tempElement;
        }

        /// <summary>
        /// Sets grey reversal prices and labels on moves into, out of and within grey.
        /// </summary>
        private void UpdateBreakoutLevels(HeatMapElement hme, CalculationState state)
        {
            if (state.LastDirection != null && hme.IsGrey && !state.LastDirection.IsGrey)
            {
                // Entering grey takes the previous high for a gain candle and the previous low
                // otherwise.
                hme.GreyReversalPrice = hme.IsGain ? state.LastDirection.High : state.LastDirection.Low;
            }
            else if (state.LastDirection != null && !hme.IsGrey && state.LastDirection.IsGrey &&
                ((hme.IsGain && hme.Close > state.LastDirection.High + hme.MaxSizeBeforeSplit) ||
                (!hme.IsGain && hme.Close < state.LastDirection.Low - hme.MaxSizeBeforeSplit)))
            {
                // Leaving grey with a close more than one split beyond the previous high (gain) or
                // low gets the inside-breakout label.
                hme.positionSizeString = GREY_INSIDE_BREAK_OUT;
            }
            else if (state.LastDirection != null && hme.IsGrey && state.LastDirection.IsGrey)
            {
                // Staying grey inherits the previous grey reversal price.
                hme.GreyReversalPrice = state.LastDirection.GreyReversalPrice;

                // A grey candle whose body is under a quarter of the split is labelled a
                // small-body break; a split of 4 means a body under 1.
                if (Math.Abs(hme.Close - hme.Open) < hme.MaxSizeBeforeSplit * 0.25)
                {
                    hme.positionSizeString = GREY_SMALL_BODY_BREAK;
                }
                else if ((hme.IsGain && hme.Close > state.LastDirection.High) || (!hme.IsGain && hme.Close < state.LastDirection.Low))
                {
                    hme.positionSizeString = GREY_CONTINUATION_STRING;
                }
            }
        }

        /// <summary>
        /// Returns the lowest-PbCounter line-break row for this ticker whose bar start falls in the
        /// same bucket as the element date.
        /// </summary>
        private LineBreakRow SelectRelevantLineBreakRow(List<LineBreakRow> hybridPoints, HeatMapElement hme, int timeframe)
        {
            // Define a comparer function for dates based on the timeframe
            Func<DateTime, DateTime, bool> dateComparer;

            switch (timeframe)
            {
                case 1:
                    dateComparer = (d1, d2) => d1.Year == d2.Year && d1.Month == d2.Month;
                    break;
                case 2:
                    // Weeks are matched by stepping each date back to its Sunday, since DayOfWeek
                    // counts Sunday as 0, and the same year is also required.
                    dateComparer = (d1, d2) => d1.Year == d2.Year && d1.AddDays(-(int)d1.DayOfWeek).Date == d2.AddDays(-(int)d2.DayOfWeek).Date;
                    break;
                default:
                    // Any other timeframe matches by calendar day.
                    dateComparer = (d1, d2) => d1.Date == d2.Date;
                    break;
            }

            return hybridPoints
                .Where(k => dateComparer(k.BarStartDate, hme.ElementDate) && k.Ticker == hme.Ticker)
                .OrderBy(k => k.PbCounter)
                .FirstOrDefault();
        }

        private void UpdateRangeLevels(HeatMapElement hme, List<HeatMapElement> stockElements, RangeLevels rangeLevels)
        {
            // The running range restarts on an empty list, or when grey begins after a non-grey
            // element.
            if (stockElements.Count == 0 || (hme.IsGrey && !stockElements.Last().IsGrey))
            {
                rangeLevels.MinOfRange = double.MaxValue;
                rangeLevels.MaxOfRange = double.MinValue;
            }

            rangeLevels.MinOfRange = Math.Min(rangeLevels.MinOfRange, hme.Low);
            rangeLevels.MaxOfRange = Math.Max(rangeLevels.MaxOfRange, hme.High);

            if (!hme.IsGrey)
            {
                rangeLevels.MinOfRangeAtBreak = Math.Min(rangeLevels.MinOfRangeAtBreak, hme.Low);
                rangeLevels.MaxOfRangeAtBreak = Math.Max(rangeLevels.MaxOfRangeAtBreak, hme.High);
            }
        }

        /// <summary>
        /// Update whether we're in grey / inside grey / grey continuation
        /// </summary>
        /// <param name="hme"></param>
        /// <param name="state"></param>
        private void UpdateGreyStatus(HeatMapElement hme, CalculationState state)
        {
            // The first element has no predecessor and is set up as non-grey; later ones go
            // through CalculateGreyRanges.
            if (state.LastDirection == null)
            {
                InitializeGreyStatus(hme);
            }
            else
            {
                CalculateGreyRanges(hme, state);
            }
        }

        private void InitializeGreyStatus(HeatMapElement hme)
        {
            hme.IsGrey = false;
            hme.GreyReversalPrice = 0;
            // The first element's grey direction is its own gain flag.
            hme.IsGreyGain = hme.IsGain;
        }

        /// <summary>
        /// On a direction change the candle becomes grey, with a grey reversal at the previous
        /// extreme or one split beyond the reversal price, whichever lies further out; otherwise
        /// grey only continues after a grey candle.
        /// </summary>
        private void UpdateGreyZone(HeatMapElement hme, CalculationState state, bool directionChange, double maxSplitSize)
        {
            if (directionChange)
            {
                hme.IsGrey = true;
                // A gain candle with a previous low of 97, reversal 100 and split 2 gives min(97,
                // 98) = 97.
                if (hme.IsGain)
                    hme.GreyReversalPrice = Math.Min(state.LastDirection.Low, (hme.ReversalPrice) - maxSplitSize);
                else
                    hme.GreyReversalPrice = Math.Max(state.LastDirection.High, (hme.ReversalPrice) + maxSplitSize);
            }
            else
            {
                if (state.LastDirection.IsGrey)
                {
                    ContinueGreyZone(hme, state);
                }
                else
                {
                    hme.IsGrey = false;
                }
            }
        }


        private void ContinueGreyZone(HeatMapElement hme, CalculationState state)
        {
            hme.IsGrey = true;
            // Grey continues in the same direction when the close moves past the previous close in
            // that direction by no more than the carried split. With split 2, a previous close of
            // 100 and blue grey, a close of 101 inherits, while 103 flips the grey direction and
            // uses 100 as the grey reversal.
            bool directionIsTheSame = (state.LastDirection.IsGreyGain && hme.Close > state.LastDirection.Close) || (!state.LastDirection.IsGreyGain && hme.Close < state.LastDirection.Close);
            bool customCondition = Math.Abs(hme.Close - state.LastDirection.Close) <= state.LastSplitSize;

            if (directionIsTheSame && customCondition)
            {
                hme.GreyReversalPrice = state.LastDirection.GreyReversalPrice;
                hme.IsGreyGain = state.LastDirection.IsGreyGain;
            }
            else
            {
                hme.IsGreyGain = !state.LastDirection.IsGreyGain;
                hme.GreyReversalPrice = state.LastDirection.Close;
            }
        }

        //checks whether we're still in grey or breaking out
        private void CheckTradingOutsideGrey(HeatMapElement hme, double maxSplitSize)
        {
            // Grey ends when a gain bar's high exceeds the reversal price plus the split, or a
            // non-gain bar's low falls below the reversal price minus the split.
            if (hme.IsGain && hme.High > hme.ReversalPrice + maxSplitSize)
            {
                hme.IsGrey = false;
            }
            else if (!hme.IsGain && hme.Low < hme.ReversalPrice - maxSplitSize)
            {
                hme.IsGrey = false;
            }
        }

        private void HandleDirectionChange(HeatMapElement hme, CalculationState state, double maxSplitSize)
        {
            hme.IsGrey = true;
            // The original reversal price is kept as the lower grey bound before the reversal is
            // replaced by the previous low (gain) or high.
            state.GreyLowerBound = hme.ReversalPrice;

            if (hme.IsGain)
            {
                hme.GreyReversalPrice = Math.Min(state.LastDirection.Low, hme.ReversalPrice - maxSplitSize);
                hme.ReversalPrice = state.LastDirection.Low;
            }
            else
            {
                hme.GreyReversalPrice = Math.Max(state.LastDirection.High, hme.ReversalPrice + maxSplitSize);
                hme.ReversalPrice = state.LastDirection.High;
            }
            // The grey direction follows the candle's own gain flag.
            hme.IsGreyGain = hme.IsGain;
        }

        /// <summary>
        /// Handles gaps lower and open-spot gaps lower
        /// </summary>
        /// <param name="hme"></param>
        /// <param name="state"></param>
        private void HandleGapDowns(HeatMapElement hme, CalculationState state)
        {
            // Code for gaps lower and open gaps lower
            if (!hme.IsGrey)
            {
                // With a gap open, a non-grey close at or below the level labels and fades the
                // candle and adds 45 to the colour; a close above the level closes the gap.
                if (state.IsThereAGapDown)
                {
                    if (hme.Close <= state.GapPxToBreak)
                    {
                        hme.positionSizeString = GAP_DOWN_STRING;
                        hme.IsFadedBlue = true; // only blue gaps are faded
                        AdjustBackColourForGapDown(hme, state.LastDirection, true);
                    }
                    else if (hme.Close > state.GapPxToBreak)
                    {
                        state.IsThereAGapDown = false;
                        state.GapPxToBreak = 0;
                        hme.IsFadedBlue = false;
                    }
                }

                // The open-close gap works the same way, but adds 30 and does not fade the candle.
                if (state.IsThereAnOpenCloseDown)
                {
                    if (hme.Close <= state.GapOcPxToBreak)
                    {
                        hme.positionSizeString = OPEN_CLOSE_GAP_DOWN_STRING;
                        AdjustBackColourForGapDown(hme, state.LastDirection, false);
                    }
                    else if (hme.Close > state.GapOcPxToBreak)
                    {
                        state.IsThereAnOpenCloseDown = false;
                        state.GapOcPxToBreak = 0;
                    }
                }
            }

            // A non-gain grey candle with either gap open is no longer grey.
            if (!hme.IsGain && hme.IsGrey)
            {
                if (state.IsThereAGapDown || state.IsThereAnOpenCloseDown)
                {
                    hme.IsGrey = false;
                }
            }

            // Any non-gain candle clears both gaps and their levels.
            if (!hme.IsGain)
            {
                state.IsThereAnOpenCloseDown = false;
                state.IsThereAGapDown = false;
                state.GapOcPxToBreak = 0;
                state.GapPxToBreak = 0;
                hme.IsFadedBlue = false;
            }

            // Calculate pivot score if trend power is valid
            if (!double.IsNaN(hme.TrendPower) && !double.IsInfinity(hme.TrendPower))
            {
                // The pivot follows the gap-adjusted colour.
                hme.PivotScore = CalculatePivotScore(hme.BackColour);
            }
        }


        /// <summary>
        /// Adjusts the background colour for gap-down scenarios.
        /// </summary>
        /// <param name="hme">The current HeatMapElement being processed.</param>
        /// <param name="lastDirection">The previous HeatMapElement.</param>
        /// <param name="isGapDown">Indicates whether it is a regular gap-down or an open-spot gap-down.</param>
        private void AdjustBackColourForGapDown(HeatMapElement hme, HeatMapElement lastDirection, bool isGapDown)
        {
            if (isGapDown)
            {
                // Additions are capped at 250; a colour of 200 becomes 245 for a gap down and 230
                // for an open-close gap.
                hme.BackColour = Math.Min(hme.BackColour + 45, 250);
            }
            else
            {
                hme.BackColour = Math.Min(hme.BackColour + 30, 250);

            }
        }

        /// <summary>
        /// Classifies a candle as grey or not, using the look-back range, the previous element and
        /// the grey bounds in the state, and updates those bounds.
        /// </summary>
        private void CalculateGreyRanges(HeatMapElement hme, CalculationState state)
        {
            var stockElements = state.StockElements;
            // The look-back shrinks to the elements built so far, so early candles use fewer rows.
            int lookBackCount = Math.Min(state.CurrentSettings.greyCandlesLookBack, stockElements.Count);

            double minRange = double.MaxValue;
            double maxRange = double.MinValue;

            if (lookBackCount > 0 && stockElements.Any())
            {
                // Takes the last lookBackCount elements; with 10 built and a look-back of 3, these
                // are elements 7 to 9.
                foreach (var element in stockElements.Skip(Math.Max(0, stockElements.Count - lookBackCount)))
                {
                    if (element.Low < minRange) { minRange = element.Low; }
                    if (element.High > maxRange) { maxRange = element.High; }
                }
            }
            else
            {
                // With nothing to look back on, the candle's own range is used.
                minRange = hme.Low;
                maxRange = hme.High;
            }

            // With no previous element, the bounds are seeded from the look-back range and the
            // reversal price, in the candle's own direction.
            if (state.LastDirection == null)
            {
                state.MinOfRangeAtBreak = minRange;
                state.MaxOfRangeAtBreak = maxRange;

                state.LowAtBreak = hme.Low;
                state.HighAtBreak = hme.High;

                state.IsCurrentGreyDirectionBlue = hme.IsGain;

                if (hme.IsGain)
                {
                    state.GreyUpperBound = maxRange;
                    state.GreyLowerBound = (hme.ReversalPrice);
                }
                else
                {
                    state.GreyUpperBound = hme.ReversalPrice;
                    state.GreyLowerBound = minRange;
                }

                return;
            }

            // Check if current and last candles are in the same direction
            bool isDirectionChange = hme.IsGain != state.LastDirection.IsGain;

            double reversalPriceMin = 0;
            double reversalPriceMax = 0;
            // Calculate reversal prices for min and max

            if (hme.IsGain)
            {
                // For a gain candle, the grey range runs between the previous reversal and grey
                // reversal prices.
                reversalPriceMin = Math.Min(state.LastDirection.ReversalPrice, state.LastDirection.GreyReversalPrice);
                reversalPriceMax = Math.Max(state.LastDirection.ReversalPrice, state.LastDirection.GreyReversalPrice);

            }
            else
            {
                // For a non-gain candle, it runs between the upper bound and this candle's
                // reversal price.
                reversalPriceMin = Math.Min(state.GreyUpperBound, (hme.ReversalPrice));
                reversalPriceMax = Math.Max(state.GreyUpperBound, (hme.ReversalPrice));

            }

            // Check if the current candle is within the grey range
            bool isWithinGreyRange = hme.Close >= reversalPriceMin && hme.Close <= reversalPriceMax;

            // All candles in grey need to be within max split size.
            bool isWithinMaxSize;

            // The max size applies after a grey candle or on a flip: the low must stay above the
            // previous low minus the split (blue), or the high below the previous high plus the
            // split. A previous low of 100, a split of 2 and a low of 98.5 pass.
            if (state.LastDirection.IsGrey || (!state.LastDirection.IsGrey && isDirectionChange))
            {
                if (state.IsCurrentGreyDirectionBlue)
                {
                    isWithinMaxSize = hme.Low > state.LastDirection.Low - hme.MaxSizeBeforeSplit;
                }
                else
                {
                    isWithinMaxSize = hme.High < state.LastDirection.High + hme.MaxSizeBeforeSplit;
                }

            }
            else
            {
                // Without a flip after a non-grey candle, there is no size limit.
                isWithinMaxSize = true;
            }

            // Check for grey zone / entry state
            if ((state.LastDirection.IsGrey || (!state.LastDirection.IsGrey && isDirectionChange)) &&
                isWithinGreyRange && isWithinMaxSize)
            {
                // Grey entry is labelled as a direction change on the first grey candle and as
                // inside grey afterwards.
                hme.IsGrey = true;
                hme.positionSizeString = (!state.LastDirection.IsGrey && isDirectionChange) ? GREY_DIRECTION_CHANGE_STRING : GREY_INSIDE_STRING;
                hme.IsInsideGrey = state.LastDirection.IsGrey;

                if (!state.LastDirection.IsGrey && isDirectionChange)
                {
                    // On entry, the bounds span the reversal price and the look-back range, and
                    // the grey direction is the previous candle's gain flag; reversal 98 with a
                    // range of 97 to 105 gives bounds 97 and 105.
                    state.GreyUpperBound = Math.Max((hme.ReversalPrice), maxRange);
                    state.GreyLowerBound = Math.Min((hme.ReversalPrice), minRange);
                    state.IsCurrentGreyDirectionBlue = state.LastDirection.IsGain;

                    hme.IsGreyGain = state.IsCurrentGreyDirectionBlue;
                }
                else if (state.LastDirection.IsGrey)
                {
                    // Pass down from previous candle
                    hme.IsGreyGain = state.IsCurrentGreyDirectionBlue;
                    // A flip back to the grey direction inside grey widens the bound on that side
                    // to the new reversal price.
                    if (isDirectionChange && hme.IsGain == state.IsCurrentGreyDirectionBlue)
                    {
                        if (hme.IsGain)
                        {
                            state.GreyUpperBound = Math.Max(state.GreyUpperBound, (hme.ReversalPrice));
                        }
                        else
                        {
                            state.GreyLowerBound = Math.Min(state.GreyLowerBound, (hme.ReversalPrice));
                        }
                    }
                }

                // Assign grey levels depending on direction
                if (state.IsCurrentGreyDirectionBlue)
                {
                    // In the blue direction, the reversal price becomes the lower bound and the
                    // grey reversal the upper bound, and the other direction swaps them; with
                    // bounds 97 and 105, a blue zone reports 97 and 105.
                    hme.ReversalPrice = state.GreyLowerBound;
                    hme.GreyReversalPrice = state.GreyUpperBound;
                }
                else
                {
                    hme.ReversalPrice = state.GreyUpperBound;
                    hme.GreyReversalPrice = state.GreyLowerBound;
                }
            }
            else
            {
                // No longer in grey zone
                hme.IsGrey = false;
                hme.GreyReversalPrice = 0;
                // Leaving a grey zone sets both bounds to NaN and the grey direction to not blue.
                if (state.LastDirection.IsGrey)
                {
                    state.GreyUpperBound = double.NaN;
                    state.GreyLowerBound = double.NaN;
                    state.IsCurrentGreyDirectionBlue = false;
                }
            }
        }

        public int CalculatePivotScore(double colourByte)
        {
            // Maps colour linearly to a score, truncated toward zero: 0 gives 94, 90 gives 61, 180
            // gives 28 and 245 gives 4.
            return (int)(colourByte * -33d / 90d + 94d);
        }

        /// <summary>
        /// Returns a new array with newCoNum rows and newRoNum columns and copies the leading rows
        /// into it. Array.Copy treats both arrays as flat row-major buffers, so each row is copied
        /// by offset.
        /// </summary>
        private static double[,] ResizeArray(ref double[,] original, int newCoNum, int newRoNum)
        {
            var newArray = new double[newCoNum, newRoNum];
            var columnCount = original.GetLength(1);
            var columnCountN = newRoNum;
            // The rows copied are those present in both arrays: 120 rows cut to 117 copy rows 0 to
            // 116, and a new row count of 0 copies nothing.
            Int32 columnCopyCount = Math.Min(original.GetUpperBound(0), newCoNum - 1);

            for (Int32 i = 0; i <= columnCopyCount; i++)
            {
                Array.Copy(original, (i * columnCount), newArray, (i * columnCountN), columnCount);
            }

            return newArray;
        }


        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            // Removing all subscribers stops further events from reaching former listeners; the
            // static PeriodEnum is cleared for every instance.
            GridResultDataUpdate = null;
            PerformanceLongUpdate = null;
            PerformanceShortUpdate = null;
            ScrubbedResultCall = null;
            PeriodEnum = null;
            GC.SuppressFinalize(this);
        }

        #endregion Methods

        #region subclasses

        /// <summary>
        /// Class RangeLevels.
        /// </summary>
        private class RangeLevels
        {
            /// <summary>
            /// Gets or sets the minimum of range.
            /// </summary>
            /// <value>The minimum of range.</value>
            public double MinOfRange { get; set; } = double.MaxValue;

            /// <summary>
            /// Gets or sets the maximum of range.
            /// </summary>
            /// <value>The maximum of range.</value>
            public double MaxOfRange { get; set; } = double.MinValue;

            /// <summary>
            /// Gets or sets the minimum of range at break.
            /// </summary>
            /// <value>The minimum of range at break.</value>
            public double MinOfRangeAtBreak { get; set; } = double.MaxValue;

            /// <summary>
            /// Gets or sets the maximum of range at break.
            /// </summary>
            /// <value>The maximum of range at break.</value>
            public double MaxOfRangeAtBreak { get; set; } = double.MinValue;
        }

        /// <summary>
        /// Class GapStatus.
        /// </summary>
        private class GapStatus
        {
            /// <summary>
            /// Gets or sets a value indicating whether [is there a gap down].
            /// </summary>
            /// <value><c>true</c> if [is there a gap down]; otherwise, <c>false</c>.</value>
            public bool IsThereAGapDown { get; set; }

            /// <summary>
            /// Gets or sets a value indicating whether [is there an open close down].
            /// </summary>
            /// <value><c>true</c> if [is there an open close down]; otherwise, <c>false</c>.</value>
            public bool IsThereAnOpenCloseDown { get; set; }

            /// <summary>
            /// Gets or sets the gap px to break.
            /// </summary>
            /// <value>The gap px to break.</value>
            public double GapPxToBreak { get; set; }

            /// <summary>
            /// Gets or sets the gap oc px to break.
            /// </summary>
            /// <value>The gap oc px to break.</value>
            public double GapOcPxToBreak { get; set; }
        }

        /// <summary>
        /// Class BreakoutLevels.
        /// </summary>
        private class BreakoutLevels
        {
            /// <summary>
            /// Gets or sets the GCL level to break.
            /// </summary>
            /// <value>The GCL level to break.</value>
            public double GclLevelToBreak { get; set; }

            /// <summary>
            /// Gets or sets the n bars back reversal level.
            /// </summary>
            /// <value>The n bars back reversal level.</value>
            public double NBarsBackReversalLevel { get; set; }
        }

        /// <summary>
        /// Class CalculationState.
        /// </summary>
        public class CalculationState
        {
            /// <summary>
            /// Gets or sets the last direction.
            /// </summary>
            /// <value>The last direction.</value>
            public HeatMapElement LastDirection { get; set; }

            /// <summary>
            /// Gets or sets the last line colour.
            /// </summary>
            /// <value>The last line colour.</value>
            public LineBreakRow LastLineColour { get; set; }

            /// <summary>
            /// Gets or sets the last trade price.
            /// </summary>
            /// <value>The last trade price.</value>
            public double LastTradePrice { get; set; }

            /// <summary>
            /// Gets or sets the last size of the split.
            /// </summary>
            /// <value>The last size of the split.</value>
            public double LastSplitSize { get; set; }

            /// <summary>
            /// Gets or sets the GCL level to break.
            /// </summary>
            /// <value>The GCL level to break.</value>
            public double GclLevelToBreak { get; set; }

            /// <summary>
            /// Gets or sets the grey upper bound.
            /// </summary>
            /// <value>The grey upper bound.</value>
            public double GreyUpperBound { get; set; }

            /// <summary>
            /// Gets or sets the grey lower bound.
            /// </summary>
            /// <value>The grey lower bound.</value>
            public double GreyLowerBound { get; set; }

            /// <summary>
            /// Gets or sets a value indicating whether [is current grey direction blue].
            /// </summary>
            /// <value><c>true</c> if [is current grey direction blue]; otherwise, <c>false</c>.</value>
            public bool IsCurrentGreyDirectionBlue { get; set; }

            /// <summary>
            /// Gets or sets a value indicating whether [is there a gap down].
            /// </summary>
            /// <value><c>true</c> if [is there a gap down]; otherwise, <c>false</c>.</value>
            public bool IsThereAGapDown { get; set; }

            /// <summary>
            /// Gets or sets a value indicating whether [is there an open close down].
            /// </summary>
            /// <value><c>true</c> if [is there an open close down]; otherwise, <c>false</c>.</value>
            public bool IsThereAnOpenCloseDown { get; set; }

            /// <summary>
            /// Gets or sets the gap px to break.
            /// </summary>
            /// <value>The gap px to break.</value>
            public double GapPxToBreak { get; set; }

            /// <summary>
            /// Gets or sets the gap oc px to break.
            /// </summary>
            /// <value>The gap oc px to break.</value>
            public double GapOcPxToBreak { get; set; }

            /// <summary>
            /// Gets or sets the minimum of range at break.
            /// </summary>
            /// <value>The minimum of range at break.</value>
            public double MinOfRangeAtBreak { get; set; } = double.MaxValue;

            /// <summary>
            /// Gets or sets the maximum of range at break.
            /// </summary>
            /// <value>The maximum of range at break.</value>
            public double MaxOfRangeAtBreak { get; set; } = double.MinValue;

            /// <summary>
            /// Gets or sets the low at break.
            /// </summary>
            /// <value>The low at break.</value>
            public double LowAtBreak { get; set; } = double.MaxValue;

            /// <summary>
            /// Gets or sets the high at break.
            /// </summary>
            /// <value>The high at break.</value>
            public double HighAtBreak { get; set; } = double.MinValue;

            /// <summary>
            /// Gets or sets the breakout mute level.
            /// </summary>
            /// <value>The breakout mute level.</value>
            public double BreakoutMuteLevel { get; set; }

            /// <summary>
            /// Gets or sets the breakout mute colour.
            /// </summary>
            /// <value>The breakout mute colour.</value>
            public double BreakoutMuteColour { get; set; }

            /// <summary>
            /// Gets or sets a value indicating whether [suppress in action].
            /// </summary>
            /// <value><c>true</c> if [suppress in action]; otherwise, <c>false</c>.</value>
            public bool SuppressInAction { get; set; }

            /// <summary>
            /// Gets or sets the suppression level to exceed.
            /// </summary>
            /// <value>The suppression level to exceed.</value>
            public double SuppressionLevelToExceed { get; set; }

            /// <summary>
            /// Gets or sets the iceberg level to break.
            /// </summary>
            /// <value>The iceberg level to break.</value>
            public double IcebergLevelToBreak { get; set; }

            /// <summary>
            /// Gets or sets the current settings.
            /// </summary>
            /// <value>The current settings.</value>
            public SettingsClass CurrentSettings { get; set; }

            /// <summary>
            /// Gets or sets the stock elements.
            /// </summary>
            /// <value>The stock elements.</value>
            public List<HeatMapElement> StockElements { get; set; }

            /// <summary>
            /// Gets or sets the this count.
            /// </summary>
            /// <value>The this count.</value>
            public int ThisCount { get; set; }

            /// <summary>
            /// Gets or sets the column counter.
            /// </summary>
            /// <value>The column counter.</value>
            public int ColumnCounter { get; set; }

            /// <summary>
            /// Gets or sets the visible column counter.
            /// </summary>
            /// <value>The visible column counter.</value>
            public int VisibleColumnCounter { get; set; }

            /// <summary>
            /// Gets or sets the period number.
            /// </summary>
            /// <value>The period number.</value>
            public int PeriodNumber { get; set; }

            /// <summary>
            /// Gets or sets the price info.
            /// </summary>
            /// <value>The price info.</value>
            public List<Ohlc> PriceInfo { get; set; }

            /// <summary>
            /// Gets or sets the number of prices.
            /// </summary>
            /// <value>The number of prices.</value>
            public int NumberOfPrices { get; set; }

            /// <summary>
            /// Gets or sets a value indicating whether this instance is within maximum size.
            /// </summary>
            /// <value><c>true</c> if this instance is within maximum size; otherwise, <c>false</c>.</value>
            public bool IsWithinMaxSize { get; set; }

            /// <summary>
            /// Gets or sets the grey reason.
            /// </summary>
            /// <value>The grey reason.</value>
            public string greyReason { get; set; }

            /// <summary>
            /// Initializes a new instance of the <see cref="CalculationState"/> class.
            /// </summary>
            /// <param name="settings">The settings.</param>
            public CalculationState(SettingsClass settings)
            {
                // The blank line-break row gives ApplyHybridPointData a fallback on the first
                // candle; StockElements is later replaced with the caller's output list.
                CurrentSettings = settings;
                StockElements = new List<HeatMapElement>();
                LastLineColour = new LineBreakRow();
                PriceInfo = new List<Ohlc>();
            }

            /// <summary>
            /// Resets this instance.
            /// </summary>
            public void Reset()
            {
                // Returns every field except CurrentSettings to its starting value; the lists are
                // cleared in place, so any holder of the same list sees it empty.
                LastDirection = null;
                LastLineColour = new LineBreakRow();
                LastTradePrice = 0;
                LastSplitSize = 0;
                MinOfRangeAtBreak = double.MaxValue;
                MaxOfRangeAtBreak = double.MinValue;
                LowAtBreak = double.MaxValue;
                HighAtBreak = double.MinValue;
                GclLevelToBreak = 0;
                GreyUpperBound = 0;
                GreyLowerBound = 0;
                IsCurrentGreyDirectionBlue = false;
                IsThereAGapDown = false;
                IsThereAnOpenCloseDown = false;
                GapPxToBreak = 0;
                GapOcPxToBreak = 0;
                BreakoutMuteLevel = 0;
                BreakoutMuteColour = 0;
                SuppressInAction = false;
                SuppressionLevelToExceed = 0;
                IcebergLevelToBreak = 0;
                ThisCount = 0;
                ColumnCounter = 0;
                VisibleColumnCounter = 0;
                PeriodNumber = 0;
                StockElements.Clear();
                PriceInfo.Clear();
                NumberOfPrices = 0;
            }
        }

        #endregion
    }
}
