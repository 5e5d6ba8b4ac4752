/*
 * Drives the timed refresh and the full data reload for the main view. The timer handler either
 * starts a refresh of the left portfolio or shuts the provider timer down. The interval helper
 * turns a period's minute length into the next aligned UTC start time. The reload tears down the
 * local timer and resets each basket's per-period sufficiency flags. It then queues real-time
 * (period 10) and hourly (period 7) fetches on the thread pool for benchCcyBasket, the benchmark
 * and each basket, throttled by the shared outstanding-request count, and only after everything is
 * queued marks all requested and schedules the completion check.
 */
using System;
using System.Linq;
using System.Timers;
using System.Threading;
using System.Runtime.CompilerServices;
using System.ComponentModel;

using CommonServiceLocator;

using SectorRotationApp.Shared.Models;

using SectorRotationApp.Shared.Code;
using SectorRotationApp.Interfaces;

namespace SectorRotationApp.Application.Views
{
    public partial class MainViewModel : INotifyPropertyChanged
    {
        #region Timer

        /// <summary>
        /// Reads intraMinutes from the PeriodEnum entry numbered 11 when OneMinTraderMode is set,
        /// and from entry 10 otherwise.
        /// </summary>
        private int GetIntraMinutes()
        {
            if (!OneMinTraderMode)
                return PeriodEnum.FirstOrDefault(k => k.periodNumber == 10).intraMinutes;
            else
                return PeriodEnum.FirstOrDefault(k => k.periodNumber == 11).intraMinutes;
                            
        }

        /// <summary>
        /// Floors the current UTC time to a whole multiple of the interval, counted in ticks from
        /// DateTime's zero point, then adds one interval. For 5 minutes at 10:07:30 the remainder
        /// is 2:30, the floor is 10:05 and the result is 10:10. Exactly at 10:05 it also returns
        /// 10:10, never the current instant. intraMinutes must be positive, since zero makes the
        /// tick modulo divide by zero.
        /// </summary>
        private DateTime CalculateNextStartTime(int intraMinutes)
        {
            TimeSpan ts = TimeSpan.FromMinutes(intraMinutes);

            DateTime now = DateTime.UtcNow;
            long r = now.Ticks % ts.Ticks;
            // now.Kind is carried over so the result stays marked as UTC.
            return new DateTime(now.Ticks - r, now.Kind).Add(ts);
        }

        /// <summary>
        /// While isShowPortfolios is false and a left portfolio exists, records the fire time,
        /// marks the portfolio refreshing and hands off to WorkStarted. In every other case it
        /// stops the provider's timer and clears timerStarted.
        /// </summary>
        private void provider_UpdateTimedData(bool isLeftGrid)
        {
            if (!isShowPortfolios)
            {
                if (LeftPortfolio != null)
                {
                    // LastTimeRtFired and IsLeftGrid are set before WorkStarted, so the work it
                    // starts already sees them.
                    LastTimeRtFired = DateTime.UtcNow;
                    IsLeftGrid = isLeftGrid;

                    LeftPortfolio.IsRefreshing = true;

                    WorkStarted("Timer", new EventArgs());
                }
                else if (LeftPortfolio == null)
                {
                    //stop any more events
                    ServiceLocator.Current.GetInstance<IBasketProvider>().StopTimer();

                    timerStarted = false;
                }
            }
            else
            {
                // With isShowPortfolios set, the view model's own timer is stopped as well as the
                // provider's.
                StopTimer("Timer", true);
                //stop any more events
                ServiceLocator.Current.GetInstance<IBasketProvider>().StopTimer();

                timerStarted = false;
            }
        }
        #endregion

        #region Talrotro

        /// <summary>
        /// Skips everything once bgTokenSource is cancelled; the same token is passed to every work
        /// item queued below.
        /// </summary>
        private void PopulateTalrotroDataLatest()
        {
            if (!bgTokenSource.Token.IsCancellationRequested)
            {
                // isAllRequested stays false until the last fetch is queued, so a completion check
                // running meanwhile can tell that queuing is not finished.
                isAllRequested = false;
                started = false;

                // Under timerLock the local timer is detached from OnTimedEvent, stopped and
                // dropped, and timerCreated is cleared, so no timer handler stays attached during
                // the reload.
                lock (timerLock)
                {
                    if (timer != null)
                    {
                        timer.Elapsed -= OnTimedEvent;
                        timer.Stop();
                        timer = null;
                    }
                    timerCreated = false;
                }
                CalculationPortfolio.isBenchPopulated = false;


                var provider = ServiceLocator.Current.GetInstance<IBasketProvider>();
                
                // rtMinutes and historyMinutes are the bar lengths of periods 10 and 7. Each
                // request's start is shifted back by one bar: a last real-time bar at 14:30 with
                // rtMinutes 1 gives a start of 14:29.
                int rtMinutes = pBase.Where(k => k != null && k.periodNumber == 10).FirstOrDefault().intraMinutes;
                int historyMinutes = pBase.Where(k => k != null && k.periodNumber == 7).FirstOrDefault().intraMinutes;


                // Baskets without a currency come first, then the rest sorted by currency code.
                // Only baskets with a ticker get their flags reset here.
                foreach (var currBasket in baskets.Where(k => !string.IsNullOrEmpty(k.Ticker)).OrderByDescending(k => string.IsNullOrEmpty(k.CurncyUpper)).ThenBy(k => k.CurncyUpper))
                {
                    // Each array gets one slot more than there are periods, so it can be indexed
                    // directly by periodNumber, as the next loop does.
                    int pLength = pBase.Count() + 1;
                    currBasket._isAllCalculated = 0;
                    currBasket.isCalculated = false;

                    currBasket.hasSufficientBasketData = new bool[pLength];
                    currBasket.hasSufficientBenchCcyData = new bool[pLength];
                    currBasket.hasSufficientBenchData = new bool[pLength];
                    currBasket.hasSufficientCurrencyData = new bool[pLength];

                    // Interlocked keeps the decrement atomic against other threads touching the
                    // counter.
                    Interlocked.Decrement(ref currBasket._basketProviderFillTimeFrameAttempts);

                    // Always force RealTime FX correct on start
                    if (string.IsNullOrEmpty(CalculationPortfolio.BaseCurrency) ||
                        (!string.IsNullOrEmpty(currBasket.CurncyUpper) && currBasket.CurncyUpper == CalculationPortfolio.BaseCurrency))
                        currBasket.isRealTimeFx = false;
                    else if (currBasket.CurncyUpper != CalculationPortfolio.BaseCurrency && calculationPortfolio.TimePeriod > 6)
                    {
                        // isRealTimeFx becomes true only when the currency differs from the base
                        // and TimePeriod is above 6. A differing currency with TimePeriod 6 or
                        // less leaves the previous value.
                        currBasket.isRealTimeFx = true;
                    }
                }


                // Currency data is queued first, and only when the portfolio lists at least one
                // currency.
                if (CalculationPortfolio.Currencies != null && CalculationPortfolio.Currencies.Count() > 0)
                {
                    ThreadPool.QueueUserWorkItem(PopulateCurrencyData, bgTokenSource.Token);
                }
                foreach (var currBasket in baskets.Where(k => !string.IsNullOrEmpty(k.Ticker)).OrderByDescending(k => string.IsNullOrEmpty(k.CurncyUpper)).ThenBy(k => k.CurncyUpper))
                {
                    foreach (var periodKey in pBase)
                    {
                        // Currency data counts as sufficient when there is no base currency or
                        // when the basket's currency equals the uppercased base. A basket currency
                        // of NA also counts as sufficient and clears Curncy.
                        if (periodKey != null && periodKey.periodNumber > 0)
                        {
                            if (string.IsNullOrEmpty(CalculationPortfolio.BaseCurrency)
                                || (!string.IsNullOrEmpty(currBasket.CurncyUpper) && currBasket.CurncyUpper == CalculationPortfolio.BaseCurrency.ToUpper()))
                                currBasket.hasSufficientCurrencyData[periodKey.periodNumber] = true;
                            else
                                currBasket.hasSufficientCurrencyData[periodKey.periodNumber] = false;
                            if (currBasket.CurncyUpper == "NA")
                            {
                                currBasket.hasSufficientCurrencyData[periodKey.periodNumber] = true;
                                currBasket.Curncy = String.Empty;
                            }
                            // Bench data is sufficient for a non-relative basket with no Pair and
                            // insufficient whenever Pair is set. Otherwise it stays at the false
                            // it was allocated with.
                            if ((!currBasket.isRelative) && string.IsNullOrEmpty(currBasket.Pair))
                                currBasket.hasSufficientBenchData[periodKey.periodNumber] = true;
                            if (!string.IsNullOrEmpty(currBasket.Pair))
                                currBasket.hasSufficientBenchData[periodKey.periodNumber] = false;
                            // noBenchCcy and basePort start true, so with no benchmarkBasket the
                            // bench-currency flag always comes out true.
                            bool noPortCcy = string.IsNullOrEmpty(calculationPortfolio.BaseCurrency);
                            bool noBenchCcy = true;
                            bool basePort = true;
                            if (benchmarkBasket != null)
                            {
                                noBenchCcy = string.IsNullOrEmpty(benchmarkBasket.CurncyUpper);
                                basePort = benchmarkBasket.CurncyUpper == calculationPortfolio.BaseCurrency;
                            }
                            bool nobasketccy = string.IsNullOrEmpty(currBasket.CurncyUpper);

                            // The non-short-circuit | evaluates every term; none has side effects.
                            // The flag is false only for a relative basket with its own currency,
                            // when the portfolio and the benchmark both have currencies and they
                            // differ.
                            currBasket.hasSufficientBenchCcyData[periodKey.periodNumber] = (!currBasket.isRelative) | noPortCcy | nobasketccy | noBenchCcy | basePort;
                        }


                    }
                }


                // Captured here and used later to decide whether benchCcyBasket is cleared.
                bool isLeftPortfolioRelative = leftPortfolio.IsRelative;

                // benchCcyBasket is fetched only for a relative left portfolio whose benchmark
                // currency is set and differs from a non-empty base currency. benchCcyBasket must
                // also have a real-time date array.
                if (BenchmarkBasket != null && LeftPortfolio.IsRelative
                    && !string.IsNullOrEmpty(BenchmarkBasket.CurncyUpper)
                    && BenchmarkBasket.CurncyUpper != CalculationPortfolio.BaseCurrency
                    && !string.IsNullOrEmpty(CalculationPortfolio.BaseCurrency)
                    && benchCcyBasket.allTimeFrameDates[10] != null)
                {
                    // Blocks this thread while more than 120 requests are outstanding, checking
                    // about every 2 units, to throttle the Talrotro load.
                    new WaitCode().WaitForVariableAsync(() => outstandingRequests > 120, 2).Wait();
                    benchCcyBasket.isInTraderMode = isInTraderMode;
                    // BackgroundWork object and variables for each currency. 
                    ////currency related real-time code
                    var cBGworkRt = new BackgroundWork();                  
                    // The real-time start is the last stored real-time date that isn't MinValue,
                    // moved back by rtMinutes. With no such date, MinValue is sent.
                    DateTime currStartDate = DateTime.MinValue;
                    if (benchCcyBasket.allTimeFrameDates[10] != null  
                        &&  benchCcyBasket.allTimeFrameDates[10].Any())  
                        currStartDate = benchCcyBasket.allTimeFrameDates[10].Where(k => k != DateTime.MinValue).LastOrDefault();
                    cBGworkRt.Data = benchCcyBasket;
                    cBGworkRt.Period = 10;
                    cBGworkRt.StartDate = currStartDate == DateTime.MinValue ? DateTime.MinValue : currStartDate.AddMinutes(-rtMinutes); //accounting for different bar type length
                    cBGworkRt.asyncCallBack = OnBenchCcyBasketDataPopulated;
                    // The outstanding count is raised before queuing, so the throttle counts this
                    // request before the worker can run.
                    Interlocked.Increment(ref _outstandingRequests);
                    ThreadPool.QueueUserWorkItem(cBGworkRt.DoBackgroundWork, bgTokenSource.Token);


                    // historical variables
                    var cBGwork = new BackgroundWork();
                    // With no stored hourly date, the full history is requested.
                    bool hasHourlyDate = benchCcyBasket.allTimeFrameDates[7] != null && benchCcyBasket.allTimeFrameDates[7].Any(k => k != DateTime.MinValue);
                    // The hourly start is one historyMinutes before the last stored hourly date
                    // and is also kept in benchCcyBasket.startDate. The fetch is made only when
                    // that date is older than historyMinutes: with 60 minutes, a last bar at 13:00
                    // and now 14:30, 90 minutes have passed, so it starts at 12:00.
                    if (hasHourlyDate)
                    {
                        currStartDate = benchCcyBasket.allTimeFrameDates[7].Where(k => k != DateTime.MinValue).Last();
                        benchCcyBasket.startDate = currStartDate.AddMinutes(-historyMinutes);
                    }
                    // When the hourly data is fresh, no hourly request is queued here. Unlike the
                    // benchmark and the baskets below, no completion is counted in its place.
                    if (!hasHourlyDate || DateTime.UtcNow - currStartDate > TimeSpan.FromMinutes(historyMinutes))
                    {
                        cBGwork.Data = benchCcyBasket;
                        cBGwork.Period = 7;
                        if (hasHourlyDate)
                            cBGwork.StartDate = currStartDate.AddMinutes(-historyMinutes); //accounting for different bar type length
                        cBGwork.asyncCallBack = OnBenchCcyBasketDataPopulated;
                        Interlocked.Increment(ref _outstandingRequests);
                        ThreadPool.QueueUserWorkItem(cBGwork.DoBackgroundWork, bgTokenSource.Token);
                    }
                }
                
        

                // if there is a benchmark, do benchmarks
                if (BenchmarkBasket != null && !string.IsNullOrEmpty(BenchmarkBasket.Ticker) && BenchmarkBasket.allTimeFrameDates != null)
                {
                    new WaitCode().WaitForVariableAsync(() => outstandingRequests > 120, 2).Wait();
                    // Call counters are reset before queuing, so completions for this reload are
                    // counted from zero.
                    BenchmarkBasket.isCalled = false;
                    BenchmarkBasket._callsCompleted = 0;
                    BenchmarkBasket.CallCompletedCount = 0;
                    BenchmarkBasket.isInTraderMode = isInTraderMode;

                    // BackgroundWork object and variables for each date type field. 

                    ////benchmark related real-time code
                    var bGworkRt = new BackgroundWork();                  
                    DateTime benchStartDate = DateTime.MinValue;
                    if (BenchmarkBasket.allTimeFrameDates[10] != null  
                        &&  BenchmarkBasket.allTimeFrameDates[10].Any())  
                        benchStartDate = BenchmarkBasket.allTimeFrameDates[10].Where(k => k != DateTime.MinValue).LastOrDefault();

                    // Uses the last stored date that is not MinValue; with none, MinValue is kept.
                    if (BenchmarkBasket.allTimeFrameDates[10] != null)
                        bGworkRt.StartDate = benchStartDate == DateTime.MinValue ? DateTime.MinValue : benchStartDate.AddMinutes(-rtMinutes); //accounting for different bar type length
                    else
                        bGworkRt.StartDate = DateTime.MinValue;
                    bGworkRt.Data = BenchmarkBasket;
                    bGworkRt.Period = 10;
                    bGworkRt.asyncCallBack = OnBenchmarkDataPopulated;
                    Interlocked.Increment(ref _outstandingRequests);
                    ThreadPool.QueueUserWorkItem(bGworkRt.DoBackgroundWork, bgTokenSource.Token);

                    //historical variables
                    var bGwork = new BackgroundWork();
                    // With no stored hourly date, the full history is requested.
                    bool hasHourlyBenchDate = BenchmarkBasket.allTimeFrameDates[7] != null && BenchmarkBasket.allTimeFrameDates[7].Any(k => k != DateTime.MinValue);
                    // Same freshness rule as for benchCcyBasket, with the start kept in
                    // BenchmarkBasket.startDate.
                    if (hasHourlyBenchDate)
                    {
                        benchStartDate = BenchmarkBasket.allTimeFrameDates[7].Where(k => k != DateTime.MinValue).Last();
                        BenchmarkBasket.startDate = benchStartDate.AddMinutes(-historyMinutes);
                    }
                    if (!hasHourlyBenchDate || DateTime.UtcNow - benchStartDate > TimeSpan.FromMinutes(historyMinutes))
                    {
                        bGwork.Data = BenchmarkBasket;
                        bGwork.Period = 7;
                        if (hasHourlyBenchDate)
                            bGwork.StartDate = benchStartDate.AddMinutes(-historyMinutes); //accounting for different bar type length
                        bGwork.asyncCallBack = OnBenchmarkDataPopulated;
                        Interlocked.Increment(ref _outstandingRequests);
                        ThreadPool.QueueUserWorkItem(bGwork.DoBackgroundWork, bgTokenSource.Token);
                    }
                    else
                    {
                        // Hourly bars still current: the fetch not made counts as in.
                        lock (BenchmarkBasket) { BenchmarkBasket.CallCompletedCount++; }
                    }

                }



                
                // benchCcyBasket is dropped when the left portfolio is relative with no currency
                // list, or when the list exists but is empty.
                if ((isLeftPortfolioRelative && CalculationPortfolio.Currencies == null) 
                        || (CalculationPortfolio.Currencies != null && CalculationPortfolio.Currencies.Count() == 0))
                    benchCcyBasket = null;

                // Unlike the earlier loops, this one covers every basket, with or without a
                // ticker, in the same currency order.
                foreach (var currBasket in baskets.OrderByDescending(k => string.IsNullOrEmpty(k.CurncyUpper)).ThenBy(k => k.CurncyUpper))
                {
                    // Each basket waits on the same 120-request throttle before its two fetches
                    // are queued.
                    new WaitCode().WaitForVariableAsync(() => outstandingRequests > 120, 2).Wait();
                    currBasket.isCalled = false;
                    currBasket._callsCompleted = 0;
                    currBasket.CallCompletedCount = 0;
                    currBasket.IsCountedShort = false;
                    currBasket.IsCounted = false;

                    // Eleven slots cover indices 0 through 10, so period 10 fits.
                    currBasket.isAllCalled = new bool[11];
                    currBasket.isLocalAllCalled = new bool[11];
                    currBasket.isInTraderMode = isInTraderMode;
                    // BackgroundWork object and variables for each date type field. 
                    ////basket related real-time code
                    var basketBGworkRt = new BackgroundWork();                                          
                    DateTime basketStartDate = DateTime.MinValue;

                    if (currBasket.allTimeFrameDates[10] != null  
                        &&  currBasket.allTimeFrameDates[10].Any())  
                        basketStartDate = currBasket.allTimeFrameDates[10].Where(k => k != DateTime.MinValue).LastOrDefault();

                    // Same real-time start rule as for the benchmark: last non-MinValue real-time
                    // date minus rtMinutes, or MinValue when there is none.
                    if (currBasket.allTimeFrameDates != null && currBasket.allTimeFrameDates[10] != null)
                        basketBGworkRt.StartDate = basketStartDate == DateTime.MinValue ? DateTime.MinValue : basketStartDate.AddMinutes(-rtMinutes); //accounting for different bar type length
                    else
                        basketBGworkRt.StartDate = DateTime.MinValue;

                    basketBGworkRt.Data = currBasket;
                    basketBGworkRt.Period = 10;
                    basketBGworkRt.asyncCallBack = OnBasketDataPopulated;
                    Interlocked.Increment(ref _outstandingRequests);
                    ThreadPool.QueueUserWorkItem(basketBGworkRt.DoBackgroundWork, bgTokenSource.Token);


                    //historical variables
                    var basketBGwork = new BackgroundWork();
                    // With a stored hourly date, the start moves back by historyMinutes and is
                    // kept in startDate. A fresh hourly series counts as a completed call instead
                    // of a request. With no hourly date at all, the full history is requested with
                    // no StartDate.
                    if (currBasket.allTimeFrameDates[7] != null && currBasket.allTimeFrameDates[7].Any(k => k != DateTime.MinValue))
                    {
                        basketStartDate = currBasket.allTimeFrameDates[7].Where(k => k != DateTime.MinValue).Last();
                        currBasket.startDate = basketStartDate.AddMinutes(-historyMinutes); //accounting for different bar type length
                        if (DateTime.UtcNow - basketStartDate > TimeSpan.FromMinutes(historyMinutes))
                        {
                            basketBGwork.Data = currBasket;
                            basketBGwork.Period = 7;
                            basketBGwork.StartDate = basketStartDate.AddMinutes(-historyMinutes); //accounting for different bar type length
                            basketBGwork.asyncCallBack = OnBasketDataPopulated;                       
                            Interlocked.Increment(ref _outstandingRequests);
                            ThreadPool.QueueUserWorkItem(basketBGwork.DoBackgroundWork, bgTokenSource.Token);
                        }
                        else
                        {
                            // Hourly bars still current: the fetch not made counts as in.
                            lock (currBasket) { currBasket.CallCompletedCount++; }
                        }
                    }
                    else
                    {
                        basketBGwork.Data = currBasket;
                        basketBGwork.Period = 7;
                        basketBGwork.asyncCallBack = OnBasketDataPopulated;
                        Interlocked.Increment(ref _outstandingRequests);
                        ThreadPool.QueueUserWorkItem(basketBGwork.DoBackgroundWork, bgTokenSource.Token);
                    }

                }

                // Set only after every fetch above has been queued. The completion check is
                // scheduled right after, tagged with this method's name.
                isAllRequested = true;
                ScheduleTryCompleteWhenNoNumeratorsRemain("PopulateTalrotroDataLatest");
            }
        }
        #endregion Talrotro
    }
}
