/*
 * Drives the portfolio map part of the main view model: renaming group tabs, stopping realtime
 * updates, and starting a map calculation whose results come back through provider events.
 * GetPortfolioMap and GetPortfolioMapRealTime share a guard that refuses portfolios of more than
 * 250 tickers. Past that guard, both reset the shared completion counters, flags and stopwatch
 * before handing off to a data fetch. GetPortfolioMap also rebuilds the basket list from
 * CalculationPortfolio and subscribes the handlers below to the basket and grid result providers.
 * Resultprovider_FailedCall and Resultprovider_PerformanceLongUpdate then run once per result,
 * adjusting _outstandingCalcCalls and _completedPerformanceCount until the grid or the long
 * statistics can be declared complete, and both check bgTokenSource before doing so.
 */
using CommonServiceLocator;
using SectorRotationApp.Application.Desktop;
using SectorRotationApp.Interfaces;
using SectorRotationApp.Shared;
using SectorRotationApp.Shared.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace SectorRotationApp.Application.Views
{
    public partial class MainViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Renames a group tab by rewriting Group on every portfolio that carries the old name,
        /// then refreshes the tab source, the left portfolio and the distinct group list. For the
        /// "+" tab no portfolios are renamed and TabSource is left unchanged, so only LeftPortfolio
        /// (in left-grid mode) and Groups are refreshed.
        /// </summary>
        public void TabEdited(string OldGroupName, string newgroupName)
        {
            if (OldGroupName != "+")
            {
                // matches is a lazy query, so Count() and the foreach each re-run it; the foreach
                // rewrites Group only on elements the predicate has just accepted.
                var matches = Portfolios.Where(pig => pig.Group.ToString() == OldGroupName.ToString());

                if (matches.Count() > 0)
                {
                    foreach (var pig in matches)
                    {
                        pig.Group = newgroupName;
                    }
                    // SelectedGroup follows the rename only when at least one portfolio moved;
                    // otherwise it keeps its previous value, which the left-grid lookup below then
                    // uses.
                    SelectedGroup = newgroupName;
                }
                TabSource = Portfolios.Where(k => k.Group.ToString() == newgroupName).ToList();
            }
            if (isLeftGrid)
            {
                LeftPortfolio = Portfolios.FirstOrDefault(k => k.Group.ToString() == SelectedGroup.ToString());
            }

            // Rebuilt from the portfolios field without blank names or duplicates, so a renamed
            // group appears once under its new name and the old name drops out once no portfolio
            // uses it.
            Groups = portfolios.Where(grps => !string.IsNullOrWhiteSpace(grps.Group)).Select(grps => grps.Group).Distinct().ToList();
        }
        #region Realtime Data
        public void EnableTimer()
        {
            // Only raises the flag; no provider timer is started here.
            timerStarted = true;
        }

        /// <summary>
        /// Tears down realtime updates: marks the timer stopped, stops the basket provider's timer
        /// when one is resolved, and cancels the background refresh with the caller's source and
        /// StayCancelled. It then clears the hovered and last price state. Any exception is written
        /// to Trace with its message, stack trace and inner exception, and is not rethrown.
        /// </summary>
        public void StopTimer(string source, bool StayCancelled)
        {
            try
            {
                timerStarted = false;
                var provider = ServiceLocator.Current.GetInstance<IBasketProvider>();

                if (provider != null)
                {
                    provider.StopTimer();
                }
                CancelBackgroundRefresh(source, StayCancelled);
                ClearLastHovered();
                ClearLastPrice();
                ClearLastPriceTop();


            }
            catch (Exception ex)
            {
                Trace.WriteLine("Failed to Stop Timer: " + ex.Message);
                Trace.WriteLine("Failed to Stop Timer Exception stack trace: " + ex.StackTrace);
                if (ex.InnerException != null)
                {
                    Trace.WriteLine("Failed to Stop Timer Inner exception: " + ex.InnerException.Message);
                    Trace.WriteLine("Failed to Stop Timer Inner exception stack trace: " + ex.InnerException.StackTrace);
                }
            }
        }
        /// <summary>
        /// Restart used for realtime data: applies the same ticker guard and counter reset as
        /// GetPortfolioMap, but rebuilds no baskets and changes no event subscriptions before
        /// calling GetTalrotroDataLatest.
        /// </summary>
        public void GetPortfolioMapRealTime()
        {
            // A portfolio with 251 or more tickers is rejected. The modal dialog's size limits are
            // cleared and the TooManyTickers view is shown. The spinner and IsWorking are then
            // reset before returning, so no counter is touched.
            if (LeftPortfolio != null &&
            leftPortfolio.Tickers != null && leftPortfolio.Tickers.Any() && LeftPortfolio.Tickers.Count() > 250)
            {
                SectorRotationApp.Application.Desktop.ModalDialog.Instance.ClearMaxHeight();
                SectorRotationApp.Application.Desktop.ModalDialog.Instance.ClearMaxWidth();
                SectorRotationApp.Application.Desktop.ModalDialog.Instance.ClearMinHeight();
                SectorRotationApp.Application.Desktop.ModalDialog.Instance.ClearMinWidth();
                SectorRotationApp.Application.Desktop.ModalDialog.Instance.Title = "Too Many Tickers ";
                SectorRotationApp.Application.Desktop.ModalDialog.Instance.ShowDialog(new SectorRotationApp.Application.Views.TooManyTickers());
                HideSpinner(@"GetPortfolioMap", null);
                IsWorking = false;
                return;
            }

            // Zeroed with Interlocked because the result handlers below change these counters the
            // same way from provider callbacks.
            System.Threading.Interlocked.Exchange(ref _outstandingCalcCalls, 0);
            ResetDisplayTimeFrameTracking();

            isPerformanceCompleted = false;
            isPerformanceShortCompleted = false;
            System.Threading.Interlocked.Exchange(ref _completedPerformanceCount, 0);
            System.Threading.Interlocked.Exchange(ref _completedPerformanceCountShort, 0);

            timerCreated = false;
            sw.Reset();
            sw.Start();
            var provider = ServiceLocator.Current.GetInstance<IBasketProvider>();

            // Relative mode is switched off on CalculationPortfolio whenever it has no benchmark;
            // GetPortfolioMap switches it off on LeftPortfolio instead.
            if (String.IsNullOrEmpty(CalculationPortfolio.Benchmark))
            {
                CalculationPortfolio.IsRelative = false;
            }
            filledCount = 1;

            rtCount = 0;
            rtWeeklyCount = 0;

            GetTalrotroDataLatest();
        }

        #endregion
        /// <summary>
        /// Starts a full map calculation. After the ticker guard and the counter reset, it
        /// unsubscribes the basket provider and wires the result handlers. It then turns
        /// CalculationPortfolio's tickers into baskets, pair baskets and an optional benchmark
        /// basket, and rewrites the ticker list from those baskets before requesting static data.
        /// </summary>
        public void GetPortfolioMap()
        {
            if (LeftPortfolio != null &&
            leftPortfolio.Tickers != null && leftPortfolio.Tickers.Any() && LeftPortfolio.Tickers.Count() > 250)
            {
                SectorRotationApp.Application.Desktop.ModalDialog.Instance.ClearMaxHeight();
                SectorRotationApp.Application.Desktop.ModalDialog.Instance.ClearMaxWidth();
                SectorRotationApp.Application.Desktop.ModalDialog.Instance.ClearMinHeight();
                SectorRotationApp.Application.Desktop.ModalDialog.Instance.ClearMinWidth();
                SectorRotationApp.Application.Desktop.ModalDialog.Instance.Title = "Too Many Tickers...";
                SectorRotationApp.Application.Desktop.ModalDialog.Instance.ShowDialog(new SectorRotationApp.Application.Views.TooManyTickers());
                HideSpinner(@"GetPortfolioMap", null);
                IsWorking = false;
                return;
            }

            System.Threading.Interlocked.Exchange(ref _outstandingCalcCalls, 0);
            ResetDisplayTimeFrameTracking();

            sw.Reset();
            sw.Start();


            IBasketProvider provider = ServiceLocator.Current.GetInstance<IBasketProvider>();

            isPerformanceCompleted = false;
            isPerformanceShortCompleted = false;
            timerCreated = false;
            System.Threading.Interlocked.Exchange(ref _completedPerformanceCountShort, 0);
            System.Threading.Interlocked.Exchange(ref _completedPerformanceCount, 0);

            try
            {
                // When the subscription service is not open this throws; the failure is logged,
                // the status text is set through the dispatcher at Background priority, and the
                // method carries on.
                provider.UnSubscribe();
            }
            catch (Exception ex)
            {
                Trace.WriteLine(String.Format("Subscription Service not open {0} ", ex.Message), "INFO");
                _dispatcher.BeginInvoke(new Action(() =>
                {
                    this.CompPct = "Wait For Talrotro Services";
                }), DispatcherPriority.Background, null);
            }
            if (String.IsNullOrEmpty(CalculationPortfolio.Benchmark))
            {
                LeftPortfolio.IsRelative = false;
            }
            filledCount = 1;

            rtCount = 0;
            rtWeeklyCount = 0;
            canSort = false;

            StockDataHasbeenCalled = false;

            // Each handler is removed before it is added, so repeated calls leave exactly one
            // subscription per handler and each event is handled once.
            provider.TalrotroDataUpdate -= provider_TalrotroDataUpdate;
            provider.UpdateTimedData -= provider_UpdateTimedData;
            provider.TalrotroDataUpdate += provider_TalrotroDataUpdate;
            provider.UpdateTimedData += provider_UpdateTimedData;
            IGridResultProvider calculationProvider = (IGridResultProvider)ServiceLocator.Current.GetInstance(typeof(IGridResultProvider));
            calculationProvider.GridResultDataUpdate -= Resultprovider_GridResultDataUpdate;
            calculationProvider.GridResultDataUpdate += Resultprovider_GridResultDataUpdate;
            calculationProvider.PerformanceLongUpdate -= Resultprovider_PerformanceLongUpdate;
            calculationProvider.PerformanceLongUpdate += Resultprovider_PerformanceLongUpdate;
            calculationProvider.PerformanceShortUpdate -= Resultprovider_PerformanceShortUpdate;
            calculationProvider.PerformanceShortUpdate += Resultprovider_PerformanceShortUpdate;
            calculationProvider.ScrubbedResultCall -= Resultprovider_FailedCall;
            calculationProvider.ScrubbedResultCall += Resultprovider_FailedCall;

            List<Basket> basketList = new List<Basket>();
            if (CalculationPortfolio != null && CalculationPortfolio.Tickers != null)
            {
                // Tickers are de-duplicated on ticker, pair and currency together and taken in
                // ticker order; one ticker and pair under two currencies survives Distinct but is
                // collapsed by the basket lookup below.
                var queryList = CalculationPortfolio.Tickers.Where(tks => !string.IsNullOrEmpty(tks.Ticker)).OrderBy(tks => tks.Ticker).Select(tks => new { Ticker = tks.Ticker, Pair = tks.Pair, Currency = tks.Currency }).Distinct().ToList();
                foreach (var myTicker in queryList)
                {
                    if (!string.IsNullOrEmpty(myTicker.Ticker))
                    {
                        var basket = basketList.FirstOrDefault(k => k.Ticker == myTicker.Ticker && k.Pair == myTicker.Pair);
                        if (basket == null)
                        {

                            // Each portfolio basket starts with LeftPortfolio's relative setting,
                            // and any basket with a pair is then forced relative.
                            Basket b = new Basket() { Ticker = myTicker.Ticker, isRelative = LeftPortfolio.IsRelative, RpBasketType = BasketType.portfolio, Pair = myTicker.Pair, Curncy = myTicker.Currency };


                            // Example: ticker A paired with B, and ticker B paired with A.
                            // Processing A adds a pair basket (B, pair A) and a portfolio basket
                            // (A, pair B). Processing B finds that (B, pair A) basket at the
                            // lookup above and is skipped, so the pairing yields two baskets, not
                            // four.
                            if (!string.IsNullOrEmpty(myTicker.Pair))
                            {
                                b.isRelative = true;
                                // The reverse lookup prevents a second counterpart basket when one
                                // for this pairing is already in the list.
                                var matchBasket = basketList.FirstOrDefault(k => k.Ticker == myTicker.Pair && k.Pair == myTicker.Ticker);
                                if (matchBasket == null)
                                {
                                    Basket p1 = new Basket() { Ticker = myTicker.Pair, isRelative = true, RpBasketType = BasketType.pair, Pair = myTicker.Ticker };
                                    basketList.Add(p1);
                                }



                            }

                            basketList.Add(b);
                        }
                    }

                }
                // The benchmark goes only to BenchmarkBasket, not into basketList, so it is never
                // among the baskets iterated or counted here.
                if (!string.IsNullOrEmpty(CalculationPortfolio.Benchmark))
                {
                    Basket b = new Basket() { timePeriod = calculationPortfolio.TimePeriod, Ticker = CalculationPortfolio.Benchmark, RpBasketType = BasketType.benchmark };
                    BenchmarkBasket = b;
                }

                SelectedTimeFrame = CalculationPortfolio.TimePeriod;

                // Tickers is replaced with one entry per basket, so counterpart pair baskets now
                // appear as tickers too, each carrying its pair back-reference.
                CalculationPortfolio.Tickers = new ObservableCollection<NamedValuePair>();

                this.baskets = basketList;

                int counter = 0;
                foreach (var basket in baskets)
                {
                    NamedValuePair nvpRelative = new NamedValuePair() { Ticker = basket.Ticker, Currency = basket.Curncy, Pair = basket.Pair };
                    CalculationPortfolio.AddTicker(nvpRelative, false);
                    counter += 1;
                }

            }
            else
            {
                // Only the ticker list is reset here; baskets keeps whatever it held from an
                // earlier call.
                CalculationPortfolio.Tickers = new ObservableCollection<NamedValuePair>();

            }
            TraceDebugVerbose(String.Format("Talrotro Data Call begins ={0}", sw.Elapsed));
            GetTalrotroStaticData();


        }

        /// <summary>
        /// Raised per scrubbed result, with the TickerTimeFrame as sender. Before cancellation, a
        /// good result increments _outstandingCalcCalls and a failed one decrements it. After
        /// cancellation, every call decrements it, whatever its outcome.
        /// </summary>
        private void Resultprovider_FailedCall(object sender, EventArgs e)
        {
            var b = (TickerTimeFrame)sender;


            if (!bgTokenSource.IsCancellationRequested)
            {
                if (!b.isGood)
                {
                    var failedTicker = b.Ticker;
                    // A null pair is compared as empty, so a failure with no pair still matches a
                    // portfolio basket whose Pair is null or empty.
                    var failedPair = b.Pair ?? string.Empty;

                    // Only portfolio baskets match. A failure for a pair basket, a benchmark
                    // basket or an unknown ticker changes no counter, not even
                    // _outstandingCalcCalls.
                    var basket = baskets.FirstOrDefault(k => k.Ticker == failedTicker && (k.Pair ?? string.Empty) == failedPair && k.RpBasketType == BasketType.portfolio);

                    if (basket != null)
                    {
                        int requiredFrames = 0;
                        int completed = 0;

                        // The lock keeps the error increment together with the reads of required
                        // and completed frames, so the traced figures describe the same moment.
                        lock (basket)
                        {
                            if (basket.isRelative)
                            {
                                System.Threading.Interlocked.Increment(ref basket._errorTimeFrameCountRelative);
                            }
                            else
                            {
                                System.Threading.Interlocked.Increment(ref basket._errorTimeFrameCount);
                            }

                            requiredFrames = GetBasketRequiredFrameCount(basket);
                            completed = basket.isAllCalculated;

                            TraceRunSummary(string.Format(
                                "Failed Call {0} {1} Timeframe {2} requiredFrames {3} completedFrames {4}",
                                failedTicker, failedPair, b.TimeFrame, requiredFrames, completed));
                        }

                        // A failure may be the final completion signal, so re-evaluate this basket now.
                        TryMarkBasketCalculated(basket, "FailedCall");

                        // Decremented after the basket is re-evaluated, so TryCompleteGridIfReady
                        // sees both the updated basket and the lowered outstanding count.
                        Interlocked.Decrement(ref _outstandingCalcCalls);
                        TryCompleteGridIfReady("FailedCallsFinished");
                    }
                }
                else
                {
                    Interlocked.Increment(ref _outstandingCalcCalls);
                }
            }
            else
            {
                Trace.WriteLine(string.Format("New Call is Cancellation _outstandingCalcCalls -- {0} Timeframe {1}",
                    outstandingCalcCalls, ((TickerTimeFrame)sender).TimeFrame, "INFO"));
                Interlocked.Decrement(ref _outstandingCalcCalls);
            }
        }


        /// <summary>
        /// Handles long performance results for one ticker and pair. Each result with trades is
        /// stored in perfCounters. The basket is counted as completed once enough of its timeframes
        /// are calculated, and when the completed count reaches basketCount, LongStatsComplete is
        /// raised.
        /// </summary>
        private void Resultprovider_PerformanceLongUpdate(IGridRequestResult obj)
        {
            if (bgTokenSource.IsCancellationRequested) return;

            // A null result set, or one with 36 or fewer entries, is ignored entirely.
            if (obj.GridCalcResults == null || obj.GridCalcResults.Count() <= 36) return;

            var basket = baskets.FirstOrDefault(k => k.Ticker == obj.Ticker && k.Pair == obj.Pair);
            if (basket == null) return;


            int domax = basket.hasSufficientBasketData
                .Select((value, index) => new { value, index })
                .Where(x => x.value)
                .Select(x => x.index)
                .DefaultIfEmpty(0)
                .Max();

            int domin = basket.hasSufficientBasketData
                .Select((value, index) => new { value, index })
                .Where(x => x.value)
                .Select(x => x.index)
                .DefaultIfEmpty(0)
                .Min();

            // The setup index range passed to GetResults is fixed by mode: 7 to 10 in trader mode,
            // 1 to 7 otherwise.
            if (IsInTraderMode)
            {
                domax = 10;
                domin = 7;
            }
            else
            {
                domax = 7;
                domin = 1;
            }
            // Realtime elements are narrowed to this ticker and pair and copied into a new
            // dictionary, which is what GetResults reads.
            var localRealtimeLookup = AllRealtimeHeatMapElements
    .Where(k => k.Key.Ticker == obj.Ticker && k.Key.Pair == obj.Pair)
    .ToDictionary(i => i.Key, i => i.Value);

            foreach (var singleresult in SectorRotationApp.Providers.Calculation.RowPerformance.GetResults(
                obj.GridCalcResults,
                localRealtimeLookup,
                testElements,
                obj.Ticker,
                obj.Pair,
                obj.TimePeriod,
                true,
                domin,
                domax,
                null))
            {
                if (singleresult != null && singleresult.Trades?.Any() == true)
                {
                    var checkDict = new TickerTimeFrame(
                        singleresult.Ticker,
                        obj.Pair,
                        singleresult.TimePeriod,
                        singleresult.SetupName,
                        true,
                        null);

                    // When an equal key is already stored, the stored key instance is fetched, so
                    // IsCalculated is set on the object perfCounters holds rather than on the new
                    // equal copy; the value is then replaced with the latest result.
                    if (!perfCounters.TryAdd(checkDict, singleresult))
                    {
                        checkDict = perfCounters.FirstOrDefault(k => k.Key.Equals(checkDict)).Key ?? checkDict;
                        checkDict.IsCalculated = true;
                        perfCounters[checkDict] = singleresult;
                    }
                }

                // count how many timeframes are now marked calculated for THIS ticker/pair
                var countOfCompleted = perfCounters.Count(k =>
                    k.Key.Ticker == obj.Ticker &&
                    k.Key.Pair == obj.Pair &&
                    k.Key.IsCalculated);

                // IsCounted lets each basket add to _completedPerformanceCount at most once. It
                // counts only when callsCompleted is positive, calculated timeframes reach it and
                // fill attempts exceed one. For example, callsCompleted 4 with four calculated
                // keys and 2 attempts counts, while 1 attempt does not.
                if (!basket.IsCounted)
                {
                    if (basket.callsCompleted > 0 &&
                        countOfCompleted >= basket.callsCompleted &&
                        basket.basketProviderFillTimeFrameAttempts> 1)
                    {
                        basket.IsCounted = true;
                        Interlocked.Increment(ref _completedPerformanceCount);
                    }
                }
            }

            // isPerformanceCompleted latches, so LongStatsComplete is raised once, until
            // GetPortfolioMap or GetPortfolioMapRealTime clears the flag.
            if (!isPerformanceCompleted && completedPerformanceCount >= basketCount)
            {
                isPerformanceCompleted = true;
                LongStatsComplete("Completed", new EventArgs());
            }
        }









    }
}
