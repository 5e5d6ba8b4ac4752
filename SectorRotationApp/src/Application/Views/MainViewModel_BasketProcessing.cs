/*
 * Keeps heat-map cells and the portfolio run in step with live basket prices and with changes to
 * the left portfolio's settings. The currency and benchmark-currency handlers copy PX_LAST and
 * BSKT_MULT_FACTOR into matching HeatMapElement objects, both in the multi-period list and in the
 * dictionary keyed by TickerTimeFrame. Portfolio_Changed routes each setting change. Relative and
 * time-period changes reset shared counters and queue GetRelative or GetNewTimeFrame on the thread
 * pool with the current bgTokenSource token. CancelBackgroundRefresh tears that work down and
 * replaces the token source. GetRelative resets per-basket state in ProcessBaskets, then has
 * ProcessTimeFrames flag which periods hold more than 36 points of basket, currency, benchmark and
 * benchmark-currency data.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using CommonServiceLocator;
using SectorRotationApp.Interfaces;
using SectorRotationApp.Shared.Code;
using SectorRotationApp.Shared.Models;

namespace SectorRotationApp.Application.Views
{
    public partial class MainViewModel : INotifyPropertyChanged
    {
        #region Event Handlers
        /// <summary>
        /// Handler for currency baskets' PropertyChanged; only price and multiplier changes act. A
        /// cell matches when the base currency, the cell's CurncyUpper and " CURNCY", upper-cased,
        /// equal the basket's upper-cased ticker; with base "USD" and a cell currency "EUR", the
        /// basket must be "USDEUR CURNCY".
        /// </summary>
        public void ccyBasketPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "PX_LAST" || e.PropertyName == "BSKT_MULT_FACTOR")
            {
                // The sender must be a Basket, or the cast throws InvalidCastException.
                var ccyBasket = (Basket) sender;
                if (RealTimeHeatMapElementsMultiPeriod != null &&
                    RealTimeHeatMapElementsMultiPeriod.Count() > 0)
                {
                    // Only currency baskets whose isLeft is null update the cells. Cells are
                    // matched by their currency: the cross is the base currency then theirs.
                    if (ccyBasket.isLeft == null && !String.IsNullOrEmpty(LeftPortfolio.BaseCurrency))
                    {
                        // The basket's Ticker must be non-null here, because ToUpper is called on
                        // it for every candidate cell; the matches are materialised with ToList
                        // before any cell is changed.
                        foreach (HeatMapElement hme in RealTimeHeatMapElementsMultiPeriod.Where(k => k.Ticker != null && !string.IsNullOrEmpty(LeftPortfolio.BaseCurrency) && (LeftPortfolio.BaseCurrency + k.CurncyUpper + " CURNCY").ToUpper() == ccyBasket.Ticker.ToUpper()).ToList())
                        {
                            // A zero price or factor from the basket is never copied, so a cell
                            // keeps its earlier value until a real one arrives.
                            if (hme.PX_LAST_CCY != ccyBasket.PX_LAST && ccyBasket.PX_LAST != 0)
                            {
                                hme.PX_LAST_CCY = ccyBasket.PX_LAST;
                            }
                            if (hme.CCY_MULT_FACTOR != ccyBasket.BSKT_MULT_FACTOR && ccyBasket.BSKT_MULT_FACTOR != 0)
                            {
                                hme.CCY_MULT_FACTOR = ccyBasket.BSKT_MULT_FACTOR;
                            }
                        }
                    }
                }
                // The dictionary pass differs from the list pass: it does not filter on isLeft,
                // and it copies zero values as well.
                if (LeftPortfolio != null && AllRealtimeHeatMapElements != null &&
                    AllRealtimeHeatMapElements.Count > 0 && !String.IsNullOrEmpty(LeftPortfolio.BaseCurrency))
                {
                    int displayTimeFrame = LeftPortfolio.TimePeriod;
                    foreach (var kvp in AllRealtimeHeatMapElements.Where(k => k.Value.Ticker != null && !string.IsNullOrEmpty(LeftPortfolio.BaseCurrency) && (LeftPortfolio.BaseCurrency + k.Value.CurncyUpper + " CURNCY").ToUpper() == ccyBasket.Ticker.ToUpper()).Select(l => l.Value).ToList())
                    {
                        if (kvp.PX_LAST_CCY != ccyBasket.PX_LAST)
                        {
                            kvp.PX_LAST_CCY = ccyBasket.PX_LAST;
                        }
                        if (kvp.CCY_MULT_FACTOR != ccyBasket.BSKT_MULT_FACTOR)
                        {
                            kvp.CCY_MULT_FACTOR = ccyBasket.BSKT_MULT_FACTOR;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handler for the benchmark-currency basket. In the multi-period list every cell receives
        /// the values, with no ticker match; zeros are skipped there, as in
        /// ccyBasketPropertyChanged.
        /// </summary>
        public void benchCcyBasketPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "PX_LAST" || e.PropertyName == "BSKT_MULT_FACTOR")
            {
                var benchCcyBasket = (Basket) sender;
                if (RealTimeHeatMapElementsMultiPeriod != null &&
                    RealTimeHeatMapElementsMultiPeriod.Count() > 0 &&
                    !String.IsNullOrEmpty(LeftPortfolio.BaseCurrency))
                {
                    foreach (HeatMapElement hme in RealTimeHeatMapElementsMultiPeriod)
                    {
                        if (hme.PX_LAST_BENCH_CCY != benchCcyBasket.PX_LAST && benchCcyBasket.PX_LAST != 0)
                            hme.PX_LAST_BENCH_CCY = benchCcyBasket.PX_LAST;
                        if (hme.BENCH_CCY_MULT_FACTOR != benchCcyBasket.BSKT_MULT_FACTOR &&
                            benchCcyBasket.BSKT_MULT_FACTOR != 0)
                            hme.BENCH_CCY_MULT_FACTOR = benchCcyBasket.BSKT_MULT_FACTOR;
                    }
                }
                if ((LeftPortfolio != null) && (AllRealtimeHeatMapElements != null) &&
                    (AllRealtimeHeatMapElements.Count > 0) && (!String.IsNullOrEmpty(LeftPortfolio.BaseCurrency)))
                {
                    // Dictionary cells are chosen by their ticker: any containing "/", "+" or "*",
                    // or containing the selected basket's currency. selectedBasket must be
                    // non-null when this runs.
                    foreach (var kvp in
                        AllRealtimeHeatMapElements.Where(k => k.Value.Ticker != null &&
                            (
                            k.Value.Ticker.Contains("/") || k.Value.Ticker.Contains("+") || k.Value.Ticker.Contains("*") ||
                            (!string.IsNullOrEmpty(selectedBasket.CurncyUpper) && k.Value.Ticker.Contains(selectedBasket.CurncyUpper)))).Select(l => l.Value).ToList())
                    {
                        if (kvp.PX_LAST_BENCH_CCY != benchCcyBasket.PX_LAST) kvp.PX_LAST_BENCH_CCY = benchCcyBasket.PX_LAST;
                        if (kvp.BENCH_CCY_MULT_FACTOR != benchCcyBasket.BSKT_MULT_FACTOR)
                            kvp.BENCH_CCY_MULT_FACTOR = benchCcyBasket.BSKT_MULT_FACTOR;
                    }
                }
            }
        }

        /// <summary>
        /// GetNewTimeFrame clears this and then polls it every 100 ms until it turns true or 100
        /// polls pass.
        /// </summary>
        public bool readyStatus { get; set; }
        /// <summary>
        /// Guards GetNewTimeFrame: its body runs only while this is false, and it is set back to
        /// false only on that method's fallback path.
        /// </summary>
        public bool timeChangeFinished { get; set; }

        /// <summary>
        /// Does nothing until the view is loaded. In show-portfolios mode only Benchmark changes
        /// are handled; the other properties act only outside that mode.
        /// </summary>
        public void Portfolio_Changed(object sender, PropertyChangedEventArgs e)
        {
            if (isViewLoaded)
            {
                if (!isShowPortfolios)
                {
                    var chPortfolio = (Portfolio) sender;
                    // Only a portfolio turning default acts. Clearing IsDefaultId on the others
                    // raises this handler again with false, which this test then ignores, so the
                    // loop does not cascade.
                    if (e.PropertyName == "IsDefaultId" && chPortfolio.IsDefaultId)
                    {
                        defaultPortfolioId = chPortfolio.Id;
                        foreach (Portfolio p in portfolios)
                        {
                            if (p != chPortfolio)
                                p.IsDefaultId = false;
                        }
                    }
                    // Skipped while a run is working or the portfolio is refreshing, so a sort is
                    // not started in the middle of one. CalculationPortfolio takes the left
                    // portfolio's sort after SortHeatMap returns.
                    if (e.PropertyName == "Sort" && !isWorking && !chPortfolio.IsRefreshing)
                    {
                        IsWorking = true;
                        Trace.WriteLine($"sort Called by Property change {sw.Elapsed} grid is left? {isLeftGrid.ToString()}", "INFO");
                        var sortParameters = new SortParameters { IsleftGrid = isLeftGrid, source = "PortfolioChanged", SortType = sortType.BaseSort };
                        isManualSort = true;
                        SortHeatMap(sortParameters, "PortfolioChanged");
                        CalculationPortfolio.Sort = LeftPortfolio.Sort;
                    }
                    // CalculationPortfolio mirrors the new benchmark before BenchmarkHasChanged
                    // runs.
                    if (e.PropertyName == "Benchmark")
                    {
                        portfolioHasChanged = true;
                        CalculationPortfolio.Benchmark = LeftPortfolio.Benchmark;
                        BenchmarkHasChanged("Benchmark Changed", new EventArgs());
                        OnPropertyChanged("LeftPortfolio.IsRelative");
                    }
                    // The old timer is detached and dropped, the relative flag is mirrored, and
                    // the monthly performance counters are cleared. A spinner is queued on the
                    // dispatcher before GetRelative is queued with the current cancellation token.
                    // Ignored while isWorking is set.
                    if (e.PropertyName == "IsRelative" && !isWorking)
                    {
                        if (timer != null)
                        {
                            timer.Elapsed -= OnTimedEvent;
                            timer.Stop();
                            timer = null;
                        }
                        timerCreated = false;
                        CalculationPortfolio.IsRelative = LeftPortfolio.IsRelative;
                        isAllRequested = false;
                        timerStarted = false;
                        IsWorking = true;
                        monthlyPerfCounters = null;
                        monthlyPerfYearEnd = null;
                        overallMonthlyPerfCounter = null;
                        started = false;
                        _dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => ShowSpinner("Changing Relative", new EventArgs())));
                        ThreadPool.QueueUserWorkItem(GetRelative, bgTokenSource.Token);
                    }
                    // Flags a run as working, shows a spinner at Render priority and queues
                    // GetNewTimeFrame with the current token.
                    if (e.PropertyName == "TimePeriod")
                    {
                        IsWorking = true;
                        timerCreated = false;
                        CompPct = "Retrieving Data";
                        _dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() => ShowSpinner("Changing Time Period", new EventArgs())));
                        // Outside trader mode, periods above 7 are capped; for example a period of
                        // 9 becomes 7. Assigning TimePeriod raises this handler again with the
                        // capped value.
                        if (LeftPortfolio.TimePeriod > 7)
                        {
                            if (!IsInTraderMode)
                                LeftPortfolio.TimePeriod = 7;
                        }
                        else
                        {
                            // For periods up to 7, the last real-time fire time is reset to
                            // DateTime.MinValue.
                            LastTimeRtFired = DateTime.MinValue;
                        }
                        ThreadPool.QueueUserWorkItem(GetNewTimeFrame, bgTokenSource.Token);
                    }
                }
                else
                {
                    //showPortfolios mode
                    if (e.PropertyName == "Benchmark")
                    {
                        portfolioHasChanged = true;
                        CalculationPortfolio.Benchmark = LeftPortfolio.Benchmark;
                        BenchmarkHasChanged("Benchmark Changed", new EventArgs());
                        OnPropertyChanged("LeftPortfolio.IsRelative");
                    }
                }
            }
        }


        /// <summary>
        /// Stops background work in this order: timer, token, provider subscription, a wait for
        /// calculations still running, and then a fresh token source. With StayCancelled, the new
        /// source is cancelled at once, so any work queued with its token sees cancellation
        /// straight away.
        /// </summary>
        public void CancelBackgroundRefresh(string sender, bool StayCancelled)
        {
            if (bgTokenSource != null)
            {
                if (timer != null)
                {
                    timer.Elapsed -= OnTimedEvent;
                    timer.Stop();
                    timer.Dispose();
                    timer = null;
                }
                timerCreated = false;
                bgTokenSource.Cancel();
                ServiceLocator.Current.GetInstance<IBasketProvider>().UnSubscribe();
                Trace.WriteLine($"Background refresh cancel started  {sender} outstandingCalcCalls {outstandingCalcCalls}", "INFO");
                int callsThen = 0;
                // Waits for outstandingCalcCalls to reach zero. A round in which the count has not
                // moved gets one further wait; if the count is still unchanged, the loop exits, so
                // a stuck count cannot block it forever.
                while (outstandingCalcCalls > 0)
                {
                    callsThen = outstandingCalcCalls;
                    var SyncHack = new WaitCode();
                    SyncHack.WaitForVariableAsync(() => (outstandingCalcCalls > 0), 25).Wait();
                    Trace.WriteLine("outstanding Calc Calls " + outstandingCalcCalls);
                    if (callsThen == outstandingCalcCalls)
                    {
                        Trace.WriteLine("outstanding Calc Calls unchanged" + outstandingCalcCalls);
                        SyncHack.WaitForVariableAsync(() => (callsThen == outstandingCalcCalls), 25).Wait();
                        if (callsThen == outstandingCalcCalls) break;
                    }
                }
                // The old source is disposed only after the wait, and it is replaced so that later
                // queued work receives a new token.
                bgTokenSource.Dispose();
                bgTokenSource = new CancellationTokenSource();
                if (StayCancelled)
                {
                    bgTokenSource.Cancel();
                }
                RealTimeCalled = false;
                Trace.WriteLine($"Background refresh cancelled {sender}", "INFO");
                // The completion and performance counters are reset, so the next run starts
                // counting from zero.
                _completionCount = 0;
                _gridCountReference = 0;
                isPerformanceCompleted = false;
                isPerformanceShortCompleted = false;
                _completedPerformanceCount = 0;
                _completedPerformanceCountShort = 0;
            }
        }
        #endregion
        #region Methods
        /// <summary>
        /// Runs on the thread pool. A System.Threading.Timer calls CheckTimeFrameStatus with ttKey
        /// after 15 ms and then every 100 ms, while this thread polls readyStatus every 100 ms for
        /// up to 100 polls, about 10 seconds.
        /// </summary>
        void GetNewTimeFrame(object state)
        {
            int portfolioWaitCount;


            // Setting timeChangeFinished on entry means a second queued call skips its body until
            // the fallback path clears the flag.
            if (!timeChangeFinished)
            {
                if (timer != null)
                    timer.Elapsed -= OnTimedEvent;
                isTimeFrameUpdate = true;
                timeChangeFinished = true;
                isPerformanceCompleted = false;
                isPerformanceShortCompleted = false;
                _outstandingCalcCalls = 0;
                timerCreated = false;
                timerStarted = false;
                ServiceLocator.Current.GetInstance<IBasketProvider>().UnSubscribe();
                // Falls back to the first basket when none is selected; the key is built from its
                // ticker, pair and the new period.
                if (selectedBasket == null)
                    selectedBasket = baskets.FirstOrDefault();
                var ttKey = new TickerTimeFrame(selectedBasket.Ticker, selectedBasket.Pair, LeftPortfolio.TimePeriod, "");
                var spanTime = TimeSpan.FromMilliseconds(100);
                var spanDelay = TimeSpan.FromMilliseconds(15);
                var tfCheck = new System.Threading.Timer(CheckTimeFrameStatus, ttKey, spanDelay, spanTime);
                portfolioWaitCount = 0;
                CompPct = "Retrieving Data";

                readyStatus = false;
                while ((!readyStatus) && (portfolioWaitCount < 100))
                {
                    Thread.Sleep(100);
                    portfolioWaitCount++;
                }
                Trace.WriteLine($"portfolioWaitCount {portfolioWaitCount}");
                // The status timer is disposed once the wait ends, however it ended.
                tfCheck.Dispose();

                // The grid is finalised only if readiness came within 75 polls, about 7.5 seconds;
                // readiness at poll 80 still takes the fallback path.
                if (portfolioWaitCount < 75)
                {
                    FinaliseGrid("GetNewTimeFrame");
                }
                else
                {

                    _dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                    {
                        Trace.WriteLine($"Timeframe failed portfolioWaitCount {portfolioWaitCount} choosing another", "WARN");
                        CompPct = "Changing Timeframe";
                        Thread.Sleep(300);
                    }));
                    CompPct = "Changing Timeframe";
                    Thread.Sleep(1200);

                    // Fallback path: among periods from 1 up to maxTf - 1 (1 to 10 in trader mode,
                    // 1 to 6 otherwise), it picks the one with the most entries in
                    // AllRealtimeHeatMapElements. Only a strictly larger count replaces the best,
                    // so when periods 3 and 5 both hold 40 cells, 3 is kept.
                    isWorking = false;
                    int fullDatedTf = 0;
                    int fullDatedCount = 0;
                    if (selectedBasket != null && selectedBasket.allTimeFrameDates != null)
                    {
                        var maxTf = 11;
                        if (!isInTraderMode)
                            maxTf = 7;
                        for (int tf = 1; tf < maxTf; tf++)
                        {
                            var ttFrame = AllRealtimeHeatMapElements.Where(k => k.Key.TimeFrame == tf);
                            if ((ttFrame != null) && (ttFrame.Count() > fullDatedCount))
                            {
                                fullDatedTf = tf;
                                fullDatedCount = ttFrame.Count();
                            }
                        }
                        IsWorking = false;
                        // timeChangeFinished is cleared before TimePeriod is assigned, so the
                        // change handler can queue GetNewTimeFrame again for the chosen period.
                        timeChangeFinished = false;
                        LeftPortfolio.TimePeriod = fullDatedTf;
                    }

                    // If no period has entries, fullDatedTf stays 0; it is still assigned when the
                    // basket has dates, and the failure is logged as an error.
                    if (fullDatedTf == 0)
                        Trace.WriteLine($"Timeframe Change failed portfolioWaitCount {portfolioWaitCount}", "ERROR");
                }
            }
        }


        /// <summary>
        /// Rebuilds the run after a relative change. It unsubscribes and stops the timer first,
        /// then resets the counters and replaces the result dictionaries, so results from the
        /// previous mode do not mix in. Each provider event is detached before it is attached, so
        /// repeated calls leave a single registration.
        /// </summary>
        void GetRelative(object State)
        {
            var basketProvider = ServiceLocator.Current.GetInstance<IBasketProvider>();
            basketProvider.UnSubscribe();
            StopTimer("Relative",false);
            isPerformanceCompleted = isPerformanceShortCompleted = started = timerCreated = false;
            (_completedPerformanceCountShort, _completedPerformanceCount, _gridCountReference, _completionCount, _outstandingCalcCalls) = (0, 0, 0, 0, 0);
            ResetBasketCount();
            ResetDisplayTimeFrameTracking();
            perfCounters = new ConcurrentDictionary<TickerTimeFrame, PerformanceStatistics>();
            perfCountersShort = new ConcurrentDictionary<TickerTimeFrame, PerformanceStatistics>();
            tempHeatMapElements = new ConcurrentDictionary<TickerTimeFrame, ConcurrentStack<HeatMapElement>>();
            AllRealtimeHeatMapElements = new ConcurrentDictionary<TickerTimeFrame, HeatMapElement>();
            var rData = (IGridResultProvider)ServiceLocator.Current.GetInstance(typeof(IGridResultProvider));
            // A basket with a Pair is treated as relative even when the portfolio is not.
            selectedBasket.isRelative = leftPortfolio.IsRelative || !String.IsNullOrEmpty(selectedBasket.Pair);
            if (timer != null)
            {
                timer.Elapsed -= OnTimedEvent;
                timer.Stop();
                timer = null;
            }
            (rtWeeklyCount, rtCount, gridCountFailure, filledCount) = (0, 0, 0, 0);
            (StockDataHasbeenCalled, canSort) = (false, false);
            basketProvider.TalrotroDataUpdate -= provider_TalrotroDataUpdate;
            basketProvider.TalrotroDataUpdate += provider_TalrotroDataUpdate;
            rData.GridResultDataUpdate -= Resultprovider_GridResultDataUpdate;
            rData.GridResultDataUpdate += Resultprovider_GridResultDataUpdate;
            rData.PerformanceLongUpdate -= Resultprovider_PerformanceLongUpdate;
            rData.PerformanceLongUpdate += Resultprovider_PerformanceLongUpdate;
            rData.PerformanceShortUpdate -= Resultprovider_PerformanceShortUpdate;
            rData.PerformanceShortUpdate += Resultprovider_PerformanceShortUpdate;
            rData.ScrubbedResultCall -= Resultprovider_FailedCall;
            rData.ScrubbedResultCall += Resultprovider_FailedCall;
            calculationPortfolio.IsRelative = leftPortfolio.IsRelative;
            // Per-basket state is reset before any timeframe check. The timeframe checks run only
            // when the benchmark has price data, and isAllRequested is set only after
            // CallCompletedBaskets has been called.
            ProcessBaskets();
            if (benchmarkBasket != null && benchmarkBasket.allTimeFramePrices != null)
            {
                ProcessTimeFrames();
            }
            CallCompletedBaskets("GetRelative");
            isAllRequested = true;
        }

        /// <summary>
        /// Resets each basket for a new run and sets its relative flag the same way as GetRelative
        /// does for the selected basket.
        /// </summary>
        private void ProcessBaskets()
        {

            foreach (Basket basket in baskets)
            {
                basket.CCY_MULT_FACTOR = 1;
                (basket.isCalled, basket.isCalculated, basket.IsCounted, basket.IsCountedShort) = (false, false, false, false);
                (basket._callsCompleted, basket._isAllCalculated) = (0, 0);
                // Arrays of 11 let them be indexed directly by period number, 0 to 10.
                basket.isAllCalled = new bool[11];
                basket.isLocalAllCalled = new bool[11];
                basket.isRelative = leftPortfolio.IsRelative || !String.IsNullOrEmpty(basket.Pair);
                if (basket.isRelative)
                {
                    (basket._filledTimeFrameCountRelative, basket._basketProviderFillTimeFrameAttemptsRelative) = (0, 0);
                }
            }
        }

        /// <summary>
        /// Checks periods 3 to 10 in trader mode and 1 to 7 otherwise. Baskets without a currency
        /// come first, because OrderByDescending puts true first; the rest follow, ordered by
        /// currency.
        /// </summary>
        private void ProcessTimeFrames()
        {
            var processFrames = isInTraderMode
                ? pBase.Where(k => k != null && k.periodNumber >= 3 && k.periodNumber <= 10).ToList()
                : pBase.Where(k => k != null && k.periodNumber >= 1 && k.periodNumber <= 7).ToList();
            foreach (var processBasket in baskets.Where
                (k => !String.IsNullOrEmpty(k.Ticker) && k.allTimeFrameDates != null && k.RpBasketType == BasketType.Basket).OrderByDescending(k => String.IsNullOrEmpty(k.CurncyUpper))
                .ThenBy(k => k.CurncyUpper))
            {
                int failCount = 0;
                foreach (var pb in processFrames)
                {
                    ProcessBasketForTimeFrame(processBasket, pb, ref failCount);
                }

                // A basket is excluded when the number of short periods reaches one less than its
                // filled timeframe count and the provider has made exactly two fill attempts. For
                // example, with 4 filled timeframes, 3 short periods and 2 attempts, the basket is
                // dropped.
                if (failCount >= (processBasket.filledTimeFrameCount - 1) &&
                    processBasket.basketProviderFillTimeFrameAttempts == 2)
                {
                    ExcludeBasketFromPortfolioRun(processBasket, "RelativeFail");
                    Trace.WriteLine("Relative Fail " + processBasket.Ticker);
                }
            }
        }

        /// <summary>
        /// Sets the four data-sufficiency flags for one period, using more than 36 points as the
        /// threshold. Only a short basket series adds to failCount. The currency flag is set only
        /// when the portfolio is relative or the basket has a currency; otherwise it keeps its
        /// earlier value.
        /// </summary>
        private void ProcessBasketForTimeFrame(Basket bskt, PeriodBase pb, ref int failCount)
        {
            if (bskt.allTimeFrameDates[pb.periodNumber] != null && bskt.allTimeFrameDates[pb.periodNumber].Count() > 36)
            {
                bskt.hasSufficientBasketData[pb.periodNumber] = true;
            }
            else
            {
                bskt.hasSufficientBasketData[pb.periodNumber] = false;
                failCount++;
            }

            if (leftPortfolio.IsRelative || !String.IsNullOrEmpty(bskt.CurncyUpper))
            {
                bskt.hasSufficientCurrencyData[pb.periodNumber] = CheckCurrencyDataAvailability(bskt, pb);
            }

            bskt.hasSufficientBenchData[pb.periodNumber] = CheckBenchmarkDataAvailability(bskt, pb);
            bskt.hasSufficientBenchCcyData[pb.periodNumber] = CheckBenchmarkCurrencyDataAvailability(bskt, pb);
        }

        private bool CheckCurrencyDataAvailability(Basket bskt, PeriodBase pb)
        {
            // No base currency, or a basket already in the base currency, needs no conversion
            // series; the basket currency is compared with the upper-cased base currency.
            if (String.IsNullOrEmpty(LeftPortfolio.BaseCurrency) || (!String.IsNullOrEmpty(bskt.CurncyUpper) && bskt.CurncyUpper == LeftPortfolio.BaseCurrency.ToUpper()))
            {
                return true;
            }

            // The cross ticker uses CalculationPortfolio's base currency, for example "USD" with
            // "EUR" gives "USDEUR CURNCY". That cross must exist and hold more than 36 dates for
            // the period.
            var xRate = CalculationPortfolio.BaseCurrency + bskt.CurncyUpper + " CURNCY";
            var ccyBasket = CurrencyBaskets.FirstOrDefault(k => k.Ticker == xRate);

            return ccyBasket != null &&
                   ccyBasket.allTimeFramePrices != null &&
                   ccyBasket.allTimeFrameDates[pb.periodNumber] != null &&
                   ccyBasket.allTimeFrameDates[pb.periodNumber].Count() > 36;
        }


        /// <summary>
        /// True only when the benchmark's price array for the period has more than 36 rows.
        /// </summary>
        private bool CheckBenchmarkDataAvailability(Basket bskt, PeriodBase pb)
        {
            if (benchmarkBasket == null ||
                benchmarkBasket.allTimeFramePrices == null ||
                benchmarkBasket.allTimeFramePrices[pb.periodNumber] == null)
            {
                return false;
            }

            return benchmarkBasket.allTimeFramePrices[pb.periodNumber].GetLength(0) > 36;
        }


        /// <summary>
        /// A benchmark-currency series is required only when the basket is relative, the base,
        /// basket and benchmark currencies are all set, and the benchmark currency differs from the
        /// base. Without a benchmark basket, both benchmark flags stay true, so the method returns
        /// true.
        /// </summary>
        private bool CheckBenchmarkCurrencyDataAvailability(Basket bskt, PeriodBase pb)
        {
            bool baseCurrencyEmpty = String.IsNullOrEmpty(calculationPortfolio.BaseCurrency);
            bool benchmarkCurrencyEmpty = true;
            bool benchCurrencyEqualsBaseCurrency = true;
            if (benchmarkBasket != null)
            {
                benchmarkCurrencyEmpty = String.IsNullOrEmpty(benchmarkBasket.CurncyUpper);
                benchCurrencyEqualsBaseCurrency = benchmarkBasket.CurncyUpper == calculationPortfolio.BaseCurrency;
            }
            bool benchBasketCurrencyEmpty = String.IsNullOrEmpty(bskt.CurncyUpper);

            if (!bskt.isRelative || baseCurrencyEmpty || benchBasketCurrencyEmpty || benchmarkCurrencyEmpty || benchCurrencyEqualsBaseCurrency)
            {
                return true;
            }

            // A basket currency of "NA" also passes without a series.
            if (bskt.CurncyUpper == "NA")
            {
                return true;
            }

            if (benchCcyBasket == null ||
                benchCcyBasket.allTimeFramePrices == null ||
                benchCcyBasket.allTimeFramePrices[pb.periodNumber] == null)
            {
                return false;
            }

            // Otherwise the benchmark-currency price array for the period must have more than 36
            // rows.
            return benchCcyBasket.allTimeFramePrices[pb.periodNumber].GetLength(0) > 36;
        }


        #endregion
    }
}
