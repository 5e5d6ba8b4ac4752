using CommonServiceLocator;
using SectorRotationApp.Interfaces;
using SectorRotationApp.Providers.Calculation;
using SectorRotationApp.Shared.Code;
using SectorRotationApp.Shared.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Threading;

namespace SectorRotationApp.Application.Views
{
    /// <summary>
    /// The grid pipeline, real-time updates, sorting, statistics, drill-down and breadth, as their
    /// callers call them.
    /// </summary>
    public partial class MainViewModel : INotifyPropertyChanged
    {
        // Reference fields every basket needs before its prices: its currency (a price in hundredths
        // sets its factor), its name and its asset class, which picks its calculation settings.
        private static readonly List<string> staticFields = new List<string> { "CRNCY", "NAME", "MARKET_SECTOR_DES" };

        // The completion timer ticks every second; a run whose completions stand still this many
        // ticks is resolved, and forced after the second count.
        private const int COMPLETION_TIMER_MS = 1000;
        private const int STALL_TICKS = 10;
        private const int FORCE_STALL_TICKS = 30;

        // Columns of the multi-time-frame grid, the newest on the right.
        private const int MTF_COLUMNS = 100;

        #region Grid pipeline

        /// <summary>
        /// Starts a run for the baskets GetPortfolioMap built: the reference fields of the baskets
        /// and the benchmark, then their prices (PopulateTalrotroPriceData), on the thread pool.
        /// </summary>
        private void GetTalrotroStaticData()
        {
            started = false;
            isAllRequested = false;
            Interlocked.Exchange(ref _completionCount, 0);
            Interlocked.Exchange(ref _gridCountReference, 0);
            Interlocked.Exchange(ref _outstandingRequests, 0);
            ResetBasketCount();
            tempHeatMapElements = new ConcurrentDictionary<TickerTimeFrame, ConcurrentStack<HeatMapElement>>();
            AllRealtimeHeatMapElements = new ConcurrentDictionary<TickerTimeFrame, HeatMapElement>();
            var staticBaskets = BenchmarkBasket == null ? baskets.ToList() : baskets.Concat(new[] { BenchmarkBasket }).ToList();
            ThreadPool.QueueUserWorkItem(state => RunLogged("GetTalrotroStaticData", () =>
            {
                ServiceLocator.Current.GetInstance<IBasketProvider>().PopulateReferenceData(staticBaskets, staticFields);
                PopulateTalrotroPriceData(state);
            }), bgTokenSource.Token);
        }

        /// <summary>
        /// Every run expects each numerator; those without data are taken out of it again.
        /// </summary>
        private void ResetBasketCount()
        {
            Interlocked.Exchange(ref _basketCount, baskets.Count(k => k.RpBasketType == BasketType.Numerator && !string.IsNullOrEmpty(k.Ticker)));
        }

        private static void RunLogged(string name, Action work)
        {
            try
            {
                work();
            }
            catch (Exception ex)
            {
                Trace.WriteLine(string.Format("{0} failed: {1}", name, ex.Message), "ERROR");
            }
        }

        /// <summary>
        /// New bars of a basket go to the calculation again.
        /// </summary>
        private void OnBasketDataPopulated(Basket basket)
        {
            OnDataPopulated("BasketData");
        }

        private void OnBenchmarkDataPopulated(Basket basket)
        {
            OnDataPopulated("BenchmarkData");
        }

        private void OnCcyBasketDataPopulated(Basket basket)
        {
            OnDataPopulated("CurrencyData");
        }

        private void OnBenchCcyBasketDataPopulated(Basket basket)
        {
            OnDataPopulated("BenchCurrencyData");
        }

        /// <summary>
        /// A fetch is back (on the session's thread): one request fewer, and the baskets whose
        /// series are now all in go to the calculation.
        /// </summary>
        private void OnDataPopulated(string source)
        {
            Interlocked.Decrement(ref _outstandingRequests);
            if (!bgTokenSource.IsCancellationRequested)
            {
                CallCompletedBaskets(source);
            }
        }

        private static bool HasBars(Basket source, int period)
        {
            return source != null && source.allTimeFrameDates != null && source.allTimeFrameDates[period] != null && source.allTimeFrameDates[period].Length > 36;
        }

        /// <summary>
        /// The periods of the run: 3 to 10 in trader mode, else 1 to 7.
        /// </summary>
        private List<PeriodBase> GetRunPeriods()
        {
            return pBase.Where(k => k != null && (isInTraderMode ? k.periodNumber >= 3 && k.periodNumber <= 10 : k.periodNumber >= 1 && k.periodNumber <= 7)).ToList();
        }

        /// <summary>
        /// Sends each numerator basket whose own, currency, benchmark (or pair) and benchmark
        /// currency fetches are all in to the calculation, once per fetch of its own: it records
        /// per period whether each series has enough bars and queues the periods where all do (a
        /// relative basket its fetched periods, from which the others are built). A basket with
        /// none is taken out of the run.
        /// </summary>
        private void CallCompletedBaskets(string source)
        {
            if (baskets == null || pBase == null)
            {
                return;
            }
            var periods = GetRunPeriods();
            var works = new List<CalculationWork>();
            foreach (var basket in baskets.Where(k => k.RpBasketType == BasketType.Numerator && !string.IsNullOrEmpty(k.Ticker)).ToList())
            {
                string xRate = (CalculationPortfolio.BaseCurrency + basket.CurncyUpper + " CURNCY").ToUpper();
                var ccyBasket = CurrencyBaskets == null ? null : CurrencyBaskets.FirstOrDefault(k => k.Ticker == xRate);
                var bench = !basket.isRelative ? null : string.IsNullOrEmpty(basket.Pair) ? benchmarkBasket : baskets.FirstOrDefault(k => k.Ticker == basket.Pair && k.Pair == basket.Ticker);
                var benchCcy = basket.isRelative && string.IsNullOrEmpty(basket.Pair) ? benchCcyBasket : null;
                if (new[] { basket, ccyBasket, bench, benchCcy }.Any(k => k != null && k.CallCompletedCount < 2))
                {
                    continue;
                }
                var calcPeriods = new List<int>();
                lock (basket)
                {
                    if (basket.isLocalAllCalled == null || basket.isLocalAllCalled.Any(k => k) || basket.hasSufficientBasketData == null || basket.isCalculated)
                    {
                        continue;
                    }
                    foreach (var pb in periods)
                    {
                        int p = pb.periodNumber;
                        basket.hasSufficientBasketData[p] = HasBars(basket, p);
                        // With no crosses the currency flag stays as the request set it.
                        basket.hasSufficientCurrencyData[p] = CurrencyBaskets == null ? basket.hasSufficientCurrencyData[p] : CheckCurrencyDataAvailability(basket, pb);
                        basket.hasSufficientBenchData[p] = !basket.isRelative || HasBars(bench, p);
                        basket.hasSufficientBenchCcyData[p] = CheckBenchmarkCurrencyDataAvailability(basket, pb);
                        if (basket.hasSufficientBasketData[p] && basket.hasSufficientCurrencyData[p] && basket.hasSufficientBenchData[p] && basket.hasSufficientBenchCcyData[p]
                            && (!basket.isRelative || p == 3 || p == 7 || p == 10))
                        {
                            basket.isLocalAllCalled[p] = true;
                            calcPeriods.Add(p);
                        }
                    }
                }
                if (calcPeriods.Count == 0)
                {
                    ExcludeBasketFromPortfolioRun(basket, source + "-NoProcessableTimeFrames");
                    continue;
                }
                foreach (int p in calcPeriods)
                {
                    works.Add(new CalculationWork
                    {
                        periodNumber = p,
                        basket = basket,
                        ccyBasketPrices = ccyBasket?.allTimeFramePrices?[p],
                        ccyBasketDates = ccyBasket?.allTimeFrameDates?[p],
                        benchmarkBasketPrices = bench?.allTimeFramePrices?[p],
                        benchmarkBasketDates = bench?.allTimeFrameDates?[p],
                        benchCcyBasketPrices = benchCcy?.allTimeFramePrices?[p],
                        benchCcyBasketDates = benchCcy?.allTimeFrameDates?[p],
                        _AlgoSettingsCurrent = SettingsSelector.SelectCorrectSettings(basket.assetClass.Id, p, basket.isRelative),
                        ccyBasketMultiplier = ccyBasket?.BSKT_MULT_FACTOR ?? 1,
                        benchCcyBasketMultiplier = benchCcy?.BSKT_MULT_FACTOR ?? 1,
                        benchInstrumentMultiplier = bench?.BSKT_MULT_FACTOR ?? 1,
                        timerStarted = timerStarted,
                        isVolume = IsVolume,
                        calculateStats = true
                    });
                }
            }
            if (works.Count > 0)
            {
                QueueCalculations(works, source);
            }
            StartCompletionTimer();
        }

        private void QueueCalculations(List<CalculationWork> works, string source)
        {
            lock (_calculationLock)
            {
                works.ForEach(_calculationQueue.Enqueue);
                _queuedCalculations = _calculationQueue.Count;
                TraceDebugVerbose(string.Format("Calculations queued [{0}] {1} queued {2}", source, works.Count, _queuedCalculations));
                if (_isProcessingQueue)
                {
                    return;
                }
                _isProcessingQueue = true;
            }
            ThreadPool.QueueUserWorkItem(ProcessCalculationQueue);
        }

        /// <summary>
        /// Runs the queued calculations BATCH_SIZE at a time: each basket's periods in order on one
        /// thread, since a relative basket's later periods read what its earlier ones built, and up
        /// to _semaphoreBasket baskets at once. It waits while memory runs high.
        /// </summary>
        private void ProcessCalculationQueue(object state)
        {
            while (true)
            {
                var batch = new List<CalculationWork>();
                lock (_calculationLock)
                {
                    while (batch.Count < BATCH_SIZE && _calculationQueue.Count > 0)
                    {
                        batch.Add(_calculationQueue.Dequeue());
                    }
                    _queuedCalculations = _calculationQueue.Count;
                    if (batch.Count == 0)
                    {
                        _isProcessingQueue = false;
                        return;
                    }
                }
                Task.WaitAll(batch.GroupBy(k => k.basket).Select(group => Task.Run(() =>
                {
                    _semaphoreBasket.Wait();
                    try
                    {
                        foreach (var work in group)
                        {
                            if (!bgTokenSource.IsCancellationRequested)
                            {
                                RunLogged("Calculation " + work.basket.Ticker + " " + work.periodNumber, work.DoCalculationWork);
                            }
                            work.Clear();
                        }
                    }
                    finally
                    {
                        _semaphoreBasket.Release();
                    }
                })).ToArray());
                long memory = GC.GetTotalMemory(false);
                _memoryMonitor.AddReading(memory);
                if (memory > MEMORY_THRESHOLD_BYTES || _memoryMonitor.IsMemoryGrowingTooFast())
                {
                    Thread.Sleep(THROTTLE_WAIT_MS);
                }
            }
        }

        private void StartCompletionTimer()
        {
            lock (timerLock)
            {
                if (timerCreated || started)
                {
                    return;
                }
                timerCreated = true;
                lastCompletionCount = completionCount;
                stagnantCompletionTicks = 0;
                timer = new System.Timers.Timer(COMPLETION_TIMER_MS);
                timer.Elapsed += OnTimedEvent;
                timer.Start();
            }
        }

        /// <summary>
        /// Builds the grid of the period on display, starts the statistics of a full load and
        /// hands the grid to the view; with no row to show, the data is insufficient.
        /// </summary>
        private void FinaliseGrid(string source)
        {
            if (!BuildGrid())
            {
                NotEnuffData(source);
                return;
            }
            if (!timerStarted)
            {
                foreach (var key in tempHeatMapElements.Select(k => k.Key).ToList())
                {
                    var pairKey = GetTickerPairKey(key.Ticker, key.Pair);
                    var basket = baskets.FirstOrDefault(k => k.RpBasketType == BasketType.Numerator && GetTickerPairKey(k) == pairKey);
                    if (basket != null)
                    {
                        ProcessWorkItems(basket, key);
                    }
                }
            }
            TraceRunSummary(string.Format("Grid finalised [{0}] rows {1} cells {2} elapsed {3}", source, NumGridRow, VisibleHeatMapElements.Count, sw.Elapsed));
            IsWorking = false;
            _dispatcher.BeginInvoke(new Action(() => WorkEnded?.Invoke(source, EventArgs.Empty)), DispatcherPriority.Normal);
        }

        /// <summary>
        /// The grid of the period on display from the stored results: a row per numerator basket in
        /// basket order, its newest element in RealTimeHeatMapElements and all its elements in
        /// VisibleHeatMapElements. The baskets the view takes over are set, and the selected basket
        /// when it is not one of them. False when no basket has a row.
        /// </summary>
        private bool BuildGrid()
        {
            int displayTimeFrame = GetDisplayTimeFrame();
            var rows = new List<HeatMapElement>();
            var cells = new List<HeatMapElement>();
            foreach (var basket in baskets.Where(k => k.RpBasketType == BasketType.Numerator && !string.IsNullOrEmpty(k.Ticker)))
            {
                var key = ResolveCanonicalTimeFrameKey(new TickerTimeFrame(basket.Ticker, basket.Pair, displayTimeFrame));
                ConcurrentStack<HeatMapElement> stack;
                if (!tempHeatMapElements.TryGetValue(key, out stack) || stack.IsEmpty)
                {
                    continue;
                }
                var history = stack.Where(k => k != null).OrderBy(k => k.ElementDate).ToList();
                HeatMapElement latest;
                if (!AllRealtimeHeatMapElements.TryGetValue(key, out latest))
                {
                    latest = history.Last();
                }
                int row = rows.Count + 1;
                history.ForEach(k => k.Row = row);
                latest.Row = row;
                basket.timePeriod = displayTimeFrame;
                rows.Add(latest);
                cells.AddRange(history);
            }
            lock (gridLock)
            {
                RealTimeHeatMapElements = rows;
                VisibleHeatMapElements = cells;
            }
            NumGridRow = rows.Count;
            TempBaskets = baskets;
            tempBenchBaskets = BenchmarkBasket;
            tempPortfolio = LeftPortfolio;
            if (tempPortfolio != null)
            {
                // The view calculates from a copy of it from now on (a change of mode), which
                // must count as the left grid's.
                tempPortfolio.IsLeftPortfolio = CalculationPortfolio.IsLeftPortfolio;
            }
            tempCurrencyBaskets = CurrencyBaskets;
            if (rows.Count > 0 && (selectedBasket == null || !baskets.Contains(selectedBasket)))
            {
                SelectedBasket = baskets.FirstOrDefault(k => GetTickerPairKey(k) == GetTickerPairKey(rows[0].Ticker, rows[0].Pair));
            }
            return rows.Count > 0;
        }

        private void NotEnuffData(string source)
        {
            TraceRunSummary(string.Format("Insufficient data [{0}] completionCount {1} basketCount {2}", source, completionCount, basketCount));
            IsWorking = false;
            InsufficientData?.Invoke(source, EventArgs.Empty);
        }

        #endregion

        #region Real-time updates

        /// <summary>
        /// A refresh run: the newest bars of every basket (PopulateTalrotroDataLatest), counted
        /// from none.
        /// </summary>
        private void GetTalrotroDataLatest()
        {
            Interlocked.Exchange(ref _completionCount, 0);
            Interlocked.Exchange(ref _outstandingRequests, 0);
            ResetBasketCount();
            ThreadPool.QueueUserWorkItem(state => RunLogged("PopulateTalrotroDataLatest", PopulateTalrotroDataLatest), bgTokenSource.Token);
        }

        /// <summary>
        /// The run's completion timer: it sends baskets whose series came in meanwhile, resolves
        /// numerators whose completions stand still once no calculation is left, and completes the
        /// run when it can.
        /// </summary>
        private void OnTimedEvent(object sender, ElapsedEventArgs e)
        {
            if (started || bgTokenSource.IsCancellationRequested || !Monitor.TryEnter(_timerLock))
            {
                return;
            }
            try
            {
                CallCompletedBaskets("Timer");
                if (completionCount != lastCompletionCount)
                {
                    lastCompletionCount = completionCount;
                    stagnantCompletionTicks = 0;
                }
                else if (isAllRequested && !_isProcessingQueue)
                {
                    stagnantCompletionTicks++;
                }
                if (stagnantCompletionTicks >= STALL_TICKS)
                {
                    TraceCompletionSnapshot("Timer", true);
                    TraceUncalledBasketDiagnostics("Timer");
                    ResolveStalledNumeratorBaskets(stagnantCompletionTicks >= FORCE_STALL_TICKS ? "TimerForceStall" : "TimerStall");
                }
                TryCompleteGridIfReady("Timer");
            }
            finally
            {
                Monitor.Exit(_timerLock);
            }
        }

        /// <summary>
        /// Ready once the selected basket has a result on the new period.
        /// </summary>
        private void CheckTimeFrameStatus(object state)
        {
            lock (checkStatusLock)
            {
                ConcurrentStack<HeatMapElement> stack;
                readyStatus = tempHeatMapElements.TryGetValue(ResolveCanonicalTimeFrameKey((TickerTimeFrame)state), out stack) && !stack.IsEmpty;
            }
        }

        /// <summary>
        /// A live price of a basket (set on it by the provider) moves the newest elements of its
        /// rows; a benchmark's or pair's moves the relative rows over it, with its multiplier.
        /// </summary>
        private void provider_TalrotroDataUpdate(IMarketDataSubscription subscription)
        {
            var basket = subscription.Ticker as Basket;
            if (basket == null || basket.PX_LAST == 0 || bgTokenSource.IsCancellationRequested)
            {
                return;
            }
            var basketKey = GetTickerPairKey(basket);
            foreach (var element in AllRealtimeHeatMapElements.Select(k => k.Value).Where(k => k != null))
            {
                if (GetTickerPairKey(element.Ticker, element.Pair) == basketKey)
                {
                    element.Volume = basket.Volume;
                    element.PX_LAST = basket.PX_LAST;
                }
                else if (element.isRelative && (string.IsNullOrEmpty(element.Pair) ? basket == benchmarkBasket : basket.Ticker == element.Pair))
                {
                    element.BENCH_INSTRUMENT_MULTIPLIER = basket.BSKT_MULT_FACTOR;
                    element.PX_LAST_BENCH = basket.PX_LAST;
                }
                else
                {
                    continue;
                }
                CalcTriggerPct(element, CalculationPortfolio?.BaseCurrency);
            }
        }

        /// <summary>
        /// After a load: live prices reach the grid, the currency baskets their rows, and the
        /// refresh timer starts at the next bar of the shortest period.
        /// </summary>
        public void SubscribeForCurrentUpdates()
        {
            lock (SubscribeLock)
            {
                var provider = ServiceLocator.Current.GetInstance<IBasketProvider>();
                provider.TalrotroDataUpdate -= provider_TalrotroDataUpdate;
                provider.TalrotroDataUpdate += provider_TalrotroDataUpdate;
                provider.UpdateTimedData -= provider_UpdateTimedData;
                provider.UpdateTimedData += provider_UpdateTimedData;
                foreach (var ccyBasket in CurrencyBaskets ?? Enumerable.Empty<Basket>())
                {
                    ccyBasket.PropertyChanged -= ccyBasketPropertyChanged;
                    ccyBasket.PropertyChanged += ccyBasketPropertyChanged;
                    // The rows shown now take the rate the cross already has.
                    if (ccyBasket.PX_LAST != 0)
                    {
                        ccyBasketPropertyChanged(ccyBasket, new PropertyChangedEventArgs("PX_LAST"));
                    }
                }
                if (benchCcyBasket != null)
                {
                    benchCcyBasket.PropertyChanged -= benchCcyBasketPropertyChanged;
                    benchCcyBasket.PropertyChanged += benchCcyBasketPropertyChanged;
                }
                // A switch of mode or time frame unsubscribed them: the shown baskets get live
                // prices again.
                provider.Subscribe(baskets.Concat(CurrencyBaskets ?? Enumerable.Empty<Basket>()).Concat(new[] { BenchmarkBasket, benchCcyBasket }));
                if (!timerStarted)
                {
                    int minutes = GetIntraMinutes();
                    ThreadPool.QueueUserWorkItem(new TimerWork { startTime = CalculateNextStartTime(minutes), periodInMinutes = minutes, isLeftGrid = IsLeftGrid }.DoTimerWork);
                    EnableTimer();
                }
            }
        }

        /// <summary>
        /// A bar differs from the stored one in its bucket, prices or colour; a bar with none
        /// stored is new.
        /// </summary>
        private bool IsMaterialBarChange(HeatMapElement existing, HeatMapElement incoming, int timePeriod)
        {
            if (existing == null)
            {
                return true;
            }
            return !Helpers.GetDateComparer(timePeriod, false)(existing.ElementDate, incoming.ElementDate)
                   || existing.Open != incoming.Open || existing.High != incoming.High || existing.Low != incoming.Low || existing.Close != incoming.Close
                   || existing.BackColour != incoming.BackColour || existing.IsGain != incoming.IsGain || existing.IsGrey != incoming.IsGrey || existing.IsGreyGain != incoming.IsGreyGain;
        }

        private bool TryGetExistingRealtimeElement(string ticker, string pair, int timeFrame, out HeatMapElement element)
        {
            return AllRealtimeHeatMapElements.TryGetValue(ResolveCanonicalTimeFrameKey(new TickerTimeFrame(ticker, pair, timeFrame)), out element);
        }

        /// <summary>
        /// The key a ticker, pair and period are stored under: the stored one that matches them
        /// ignoring case, else the same key with no setup.
        /// </summary>
        private TickerTimeFrame ResolveCanonicalTimeFrameKey(TickerTimeFrame tickerTimeFrame)
        {
            var key = new TickerTimeFrame(tickerTimeFrame.Ticker, tickerTimeFrame.Pair, tickerTimeFrame.TimeFrame, string.Empty);
            if (tempHeatMapElements == null || tempHeatMapElements.ContainsKey(key))
            {
                return key;
            }
            var pairKey = GetTickerPairKey(key.Ticker, key.Pair);
            return tempHeatMapElements.Select(k => k.Key).FirstOrDefault(k => k.TimeFrame == key.TimeFrame && k.Setup == key.Setup && GetTickerPairKey(k.Ticker, k.Pair) == pairKey) ?? key;
        }

        /// <summary>
        /// A new newest element of the period on display takes its basket's place in the grid's
        /// rows.
        /// </summary>
        private void SyncDisplayRowFromRealtimeSnapshot(HeatMapElement element, TickerTimeFrame tickerTimeFrame)
        {
            if (tickerTimeFrame.TimeFrame != GetDisplayTimeFrame())
            {
                return;
            }
            lock (gridLock)
            {
                var pairKey = GetTickerPairKey(tickerTimeFrame.Ticker, tickerTimeFrame.Pair);
                int index = realTimeHeatMapElements.FindIndex(k => k != null && GetTickerPairKey(k.Ticker, k.Pair) == pairKey);
                if (index >= 0 && realTimeHeatMapElements[index] != element)
                {
                    element.Row = realTimeHeatMapElements[index].Row;
                    realTimeHeatMapElements[index] = element;
                }
            }
        }

        /// <summary>
        /// The statistics keep the highest algo score an element reached, so the element a new
        /// result replaces starts over.
        /// </summary>
        private void ResetAlgoScoreFlagsForTimeFrame(string ticker, string pair, int timeFrame)
        {
            HeatMapElement element;
            if (TryGetExistingRealtimeElement(ticker, pair, timeFrame, out element))
            {
                element.AlgoScore = 0;
                element.AlgoScoreSet = false;
            }
        }

        /// <summary>
        /// The hover marker gets an element of its own, so that what the view writes into it
        /// reaches no grid cell.
        /// </summary>
        public void ClearLastHovered()
        {
            if (LastHoveredCell != null && LastHoveredCell.Collection.Count > 0)
            {
                LastHoveredCell.Collection[0] = new HeatMapElement();
            }
        }

        /// <summary>
        /// The element shown as the last price stops updating the chart before another takes its
        /// place.
        /// </summary>
        public void ClearLastPrice()
        {
            if (LastPrice != null && LastPrice.Collection.Count > 0 && LastPrice.Collection[0] != null)
            {
                LastPrice.Collection[0].PropertyChanged -= GraphElementChanged;
            }
        }

        public void ClearLastPriceTop()
        {
            if (LastPriceTop != null && LastPriceTop.Collection.Count > 0 && LastPriceTop.Collection[0] != null)
            {
                LastPriceTop.Collection[0].PropertyChanged -= GraphElementChangedTop;
            }
        }

        /// <summary>
        /// A live price moved the element the chart shows as its last price.
        /// </summary>
        public void GraphElementChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Close")
            {
                OnPropertyChanged("LastPrice");
            }
        }

        public void GraphElementChangedTop(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Close")
            {
                OnPropertyChanged("LastPriceTop");
            }
        }

        #endregion

        #region Sorting

        /// <summary>
        /// Sorts the grid on the sorting worker, StartSort and EndSort (with the parameters as
        /// sender) around it. A request made while a sort runs waits, and a newer one replaces it.
        /// </summary>
        public void SortHeatMap(SortParameters sortParameters, string source)
        {
            if (sortParameters.source == null)
            {
                sortParameters.source = source;
            }
            lock (thisLock)
            {
                if (sortingWorker == null)
                {
                    sortingWorker = new BackgroundWorker();
                    sortingWorker.DoWork += (sender, e) =>
                    {
                        e.Result = e.Argument;
                        RunLogged("Sort", () => SortGrids((SortParameters)e.Argument));
                    };
                    sortingWorker.RunWorkerCompleted += SortingWorker_RunWorkerCompleted;
                }
                if (sortingWorker.IsBusy)
                {
                    pendingSortParameters = sortParameters;
                    return;
                }
                sortParameters.RequestId = ++activeSortGeneration;
                StartSort?.Invoke(sortParameters, EventArgs.Empty);
                sortingWorker.RunWorkerAsync(sortParameters);
            }
        }

        private void SortingWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            EndSort?.Invoke(e.Result, EventArgs.Empty);
            SortParameters pending;
            lock (thisLock)
            {
                pending = pendingSortParameters;
                pendingSortParameters = null;
            }
            if (pending != null)
            {
                SortHeatMap(pending, pending.source);
            }
        }

        /// <summary>
        /// The grid's rows in the left portfolio's sort; a sort on a column ranks by strength each
        /// row's cell nearest its date. The multi-time-frame grid keeps its rows in period order.
        /// </summary>
        private void SortGrids(SortParameters sortParameters)
        {
            if (sortParameters.SortType == sortType.UpdateMtfOnly)
            {
                return;
            }
            List<HeatMapElement> rows;
            List<HeatMapElement> cells;
            lock (gridLock)
            {
                rows = realTimeHeatMapElements.ToList();
                cells = visibleHeatMapElements.ToList();
            }
            int sort = LeftPortfolio != null ? LeftPortfolio.Sort : DefaultSort;
            var sortEnum = sortParameters.SortDate != DateTime.MinValue || !Enum.IsDefined(typeof(SortEnum), sort) ? SortEnum.Strength : (SortEnum)sort;
            if (sortParameters.SortDate != DateTime.MinValue)
            {
                cells = cells.OrderBy(k => (k.ElementDate - sortParameters.SortDate).Duration()).ToList();
            }
            var sorted = SortGrid(cells, rows, LeftPortfolio?.Tickers, sortEnum, sortParameters.IsleftGrid, IsTickerFirst, DefaultSortTopCount, sortParameters);
            lock (gridLock)
            {
                RealTimeHeatMapElements = sorted.RtElements;
                VisibleHeatMapElements = sorted.Elements;
            }
            NumGridRow = sorted.RtElements.Count;
        }

        #endregion

        #region Statistics, drill-down, breadth, multi-time-frame

        /// <summary>
        /// The selected basket over every period of the run, from the results of the load: a row
        /// per period, its last MTF_COLUMNS bars right-aligned (copies, the grid's rows stay). The
        /// 480-minute row shows only for instruments trading longer than 16 hours. MtfWorkEnded
        /// follows, then the multi-time-frame sort.
        /// </summary>
        public void GetMultiTimeFrameMap()
        {
            var rows = new List<HeatMapElement>();
            var cells = new List<HeatMapElement>();
            var basket = SelectedBasket;
            if (basket != null && pBase != null)
            {
                foreach (var pb in GetRunPeriods())
                {
                    ConcurrentStack<HeatMapElement> stack;
                    if (!tempHeatMapElements.TryGetValue(ResolveCanonicalTimeFrameKey(new TickerTimeFrame(basket.Ticker, basket.Pair, pb.periodNumber)), out stack))
                    {
                        continue;
                    }
                    var history = stack.Where(k => k != null).OrderBy(k => k.ElementDate).ToList();
                    if (history.Count == 0 || (pb.periodNumber == 4 && TimeSpan.Compare(history.Last().LengthOfTradingDay, new TimeSpan(16, 0, 0)) != 1))
                    {
                        continue;
                    }
                    var shown = history.Skip(Math.Max(0, history.Count - MTF_COLUMNS)).Select(k => k.ShallowCopy()).ToList();
                    for (int i = 0; i < shown.Count; i++)
                    {
                        shown[i].Row = rows.Count + 1;
                        shown[i].Column = MTF_COLUMNS - shown.Count + i + 1;
                    }
                    rows.Add(shown.Last());
                    cells.AddRange(shown);
                }
            }
            lock (mtfLock)
            {
                RealTimeHeatMapElementsMultiPeriod = rows;
                VisibleHeatMapElementsMultiPeriod = cells;
            }
            MtfWorkEnded?.Invoke("GetMultiTimeFrameMap", EventArgs.Empty);
            SortHeatMap(new SortParameters { SortType = sortType.UpdateMtfOnly }, "GetMultiTimeFrameMap");
        }

        /// <summary>
        /// Drill down: the index's groups (INDX_GWEIGHT) become a new portfolio.
        /// </summary>
        public void GetSectorConstituents(string ticker)
        {
            GetConstituents(ticker, "INDX_GWEIGHT", "Sectors");
        }

        /// <summary>
        /// Get members: the index's members (INDX_MWEIGHT) become a new portfolio.
        /// </summary>
        public void GetStockConstituents(string ticker)
        {
            GetConstituents(ticker, "INDX_MWEIGHT", "Members");
        }

        /// <summary>
        /// A portfolio of the index's constituents, heaviest first, against the index, in the left
        /// portfolio's group; it is saved and shown. EndGetMembers ends the request either way.
        /// </summary>
        private void GetConstituents(string ticker, string field, string kind)
        {
            try
            {
                var result = ServiceLocator.Current.GetInstance<IMarketDataProvider>().GetReferenceData(new[] { ticker }, new List<string> { field }).FirstOrDefault();
                if (result == null || result.Tickers == null || result.Tickers.Count == 0)
                {
                    Trace.WriteLine(string.Format("No {0} for {1}", field, ticker), "WARN");
                }
                else
                {
                    drillCount++;
                    var members = result.Tickers.Select((k, i) => new { k.Ticker, Weight = result.Weights[i] }).OrderByDescending(k => k.Weight);
                    drillPortfolio = new Portfolio
                    {
                        Id = Guid.NewGuid().ToString(),
                        Name = ticker + " " + kind,
                        Group = LeftPortfolio != null ? LeftPortfolio.Group : SelectedGroup?.ToString(),
                        Benchmark = ticker,
                        BaseCurrency = LeftPortfolio != null ? LeftPortfolio.BaseCurrency : DefaultCurrency,
                        TimePeriod = LeftPortfolio != null ? LeftPortfolio.TimePeriod : DefaultPeriod,
                        Sort = LeftPortfolio != null ? LeftPortfolio.Sort : DefaultSort,
                        Tickers = new ObservableCollection<NamedValuePair>(members.Select(k => new NamedValuePair { Ticker = k.Ticker }))
                    };
                    AddPortfolio(drillPortfolio);
                    TabSource = portfolios.Where(k => k.Group == drillPortfolio.Group).ToList();
                    Trace.WriteLine(string.Format("Drill {0}: {1} {2} tickers", drillCount, drillPortfolio.Name, drillPortfolio.Tickers.Count), "INFO");
                    SavePortfoliosNow?.Invoke("Drill Down", EventArgs.Empty);
                    ShowPortfoliosNow?.Invoke(drillPortfolio, EventArgs.Empty);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(string.Format("Constituents of {0} failed: {1}", ticker, ex.Message), "ERROR");
            }
            IsWorking = false;
            EndGetMembers?.Invoke(ticker, EventArgs.Empty);
        }

        /// <summary>
        /// Breadth of the grid: per date, how many rows are up, down and grey.
        /// </summary>
        public void CalcBreadth()
        {
            List<HeatMapElement> cells;
            lock (gridLock)
            {
                cells = visibleHeatMapElements.Where(k => k != null).ToList();
            }
            BreadthList = cells.GroupBy(k => k.UtcElementDate).OrderBy(k => k.Key).Select(k => new BreadthResult
            {
                Date = k.Key,
                Bullish = k.Count(HeatMapElement.IsBullish),
                Bearish = k.Count(HeatMapElement.IsBearish),
                Grey = k.Count(l => l.IsGrey)
            }).ToList();
        }

        /// <summary>
        /// The "~Blue" setup year by year for each basket on the period on display.
        /// </summary>
        public void GetAnnualPerfNumbers()
        {
            var annual = new ConcurrentDictionary<TickerTimeFrame, PerformanceStatistics>();
            int timeFrame = GetDisplayTimeFrame();
            foreach (var basket in (baskets ?? Enumerable.Empty<Basket>()).Where(k => k.RpBasketType == BasketType.Numerator && !string.IsNullOrEmpty(k.Ticker)))
            {
                var key = ResolveCanonicalTimeFrameKey(new TickerTimeFrame(basket.Ticker, basket.Pair, timeFrame));
                ConcurrentStack<HeatMapElement> stack;
                if (!tempHeatMapElements.TryGetValue(key, out stack) || !stack.Any(k => k != null && k.Close != 0))
                {
                    continue;
                }
                var latest = AllRealtimeHeatMapElements.Where(k => k.Key.Ticker == key.Ticker && k.Key.Pair == key.Pair).ToDictionary(k => k.Key, k => k.Value);
                foreach (var stats in RowPerformance.GetAnnualResults(stack.Where(k => k != null).ToList(), latest, testElements, key.Ticker, key.Pair, timeFrame, true))
                {
                    annual[new TickerTimeFrame(key.Ticker, key.Pair, timeFrame, stats.SetupName + " " + stats.StartDate.Year)] = stats;
                }
            }
            perfCountersAnnual = annual;
        }

        public static void CalcTriggerPct(HeatMapElement element, string baseCurrency)
        {
            RowPerformance.CalcTriggerPct(element);
        }

        #endregion
    }
}
