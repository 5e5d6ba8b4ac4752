/*
 * Drives MainViewModel's load, sort, real-time, refresh and drill-down jobs, mostly by calling its
 * private members through reflection. The data comes from a folder the constructor writes and
 * points TALROTRO_DATA_DIR at. NewViewModel makes instances without their constructor and fills
 * only the fields these jobs use. Providers are registered by RegisterProviders and fetched
 * through ServiceLocator.Current, with their events hooked to queues or counters. Results arrive
 * on other threads, so each test waits with a timeout on a condition or event before asserting.
 * Dispose cancels each instance's background work and timer before the container and folder go.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using CommonServiceLocator;
using SectorRotationApp.Application.Views;
using SectorRotationApp.BelreLiaCalcType;
using SectorRotationApp.Interfaces;
using SectorRotationApp.Shared;
using SectorRotationApp.Shared.Code;
using SectorRotationApp.Shared.Models;
using Unity;
using Xunit;

namespace SectorRotationApp.Tests
{
    /// <summary>
    /// The view model's grid, sort, real-time and drill-down jobs and the view's search box, with
    /// the providers registered as MainView registers them over a data folder each test writes:
    /// 400 daily bars of two stocks and an index up to the start of yesterday (UTC). The view model
    /// is made without its constructor, which takes a WPF Dispatcher.
    /// </summary>
    public class MainViewModelJobsTests : IDisposable
    {
        /// <summary>
        /// Lets Field and Call reach private as well as public instance members.
        /// </summary>
        private const BindingFlags Flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        /// <summary>
        /// Static, so every test in a run shares one End: midnight UTC at the start of yesterday,
        /// the date of the newest daily bar.
        /// </summary>
        private static readonly DateTime End = DateTime.UtcNow.Date.AddDays(-1);
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "torriza-jobs-" + Guid.NewGuid().ToString("N"));
        private readonly string _previous = Environment.GetEnvironmentVariable("TALROTRO_DATA_DIR");
        private readonly UnityContainer _container = new UnityContainer();
        /// <summary>
        /// Every instance NewViewModel makes is kept here so Dispose can stop its background work.
        /// </summary>
        private readonly List<MainViewModel> _viewModels = new List<MainViewModel>();

        public MainViewModelJobsTests()
        {
            foreach (var security in new[] { "AAA US Equity", "BBB US Equity", "SPX Index" })
            {
                string folder = Directory.CreateDirectory(Path.Combine(_folder, "securities", security)).FullName;
                File.WriteAllLines(Path.Combine(folder, "daily.csv"), Enumerable.Range(0, 400).Select(i =>
                {
                    // i runs 0 to 399, dated End minus 399 days up to End, with close = 100 +
                    // 10·sin(i/12) + 0.02·i. At i = 0 the row after the date reads 99.5, 101, 99,
                    // 100, 1000.
                    double close = 100 + 10 * Math.Sin(i / 12.0) + i * 0.02;
                    return string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd},{1},{2},{3},{4},1000", End.AddDays(i - 399), close - 0.5, close + 1, close - 1, close);
                }));
            }
            // Tab-separated: gives AAA a NAME field, which the load test expects to land in
            // Basket.Name.
            File.WriteAllText(Path.Combine(_folder, "securities", "AAA US Equity", "fields.txt"), "NAME\tAlpha Inc\n");
            // Only AAA and BBB are listed with descriptions; the search box test reads its matches
            // from here.
            File.WriteAllText(Path.Combine(_folder, "securities.txt"), "AAA US Equity\tAlpha Inc\nBBB US Equity\tBeta Corp\n");
            // Set only after every file exists, so nothing reading the folder sees it half
            // written.
            Environment.SetEnvironmentVariable("TALROTRO_DATA_DIR", _folder);

            MarketDataProvidersTests.RegisterProviders(_container);
        }

        public void Dispose()
        {
            foreach (var viewModel in _viewModels)
            {
                viewModel.bgTokenSource.Cancel();
                ((System.Timers.Timer)Field("timer").GetValue(viewModel))?.Dispose();
            }
            _container.Dispose();
            // A null previous value removes the variable again.
            Environment.SetEnvironmentVariable("TALROTRO_DATA_DIR", _previous);
            Directory.Delete(_folder, true);
        }

        private static FieldInfo Field(string name)
        {
            return typeof(MainViewModel).GetField(name, Flags);
        }

        private static object Call(MainViewModel viewModel, string method, params object[] args)
        {
            // Exceptions thrown inside the method reach the test wrapped in
            // TargetInvocationException.
            return typeof(MainViewModel).GetMethod(method, Flags).Invoke(viewModel, args);
        }

        /// <summary>
        /// What the constructor and the field initialisers give these jobs.
        /// </summary>
        private MainViewModel NewViewModel()
        {
            // GetUninitializedObject runs neither constructor nor field initialisers, so every
            // field starts null or zero until set below.
            var viewModel = (MainViewModel)RuntimeHelpers.GetUninitializedObject(typeof(MainViewModel));
            foreach (var name in new[] { "thisLock", "gridLock", "mtfLock", "timerLock", "_timerLock", "checkStatusLock", "_calculationLock", "_calculationQueue",
                "_memoryMonitor", "bgTokenSource", "realTimeHeatMapElements", "visibleHeatMapElements", "_tempHeatMapElements", "_allRealtimeHeatMapElements", "_baseCurrencies" })
            {
                // Each listed field gets a fresh instance from its type's parameterless
                // constructor; nonPublic true lets a non-public one be used. Fields not listed
                // stay null.
                Field(name).SetValue(viewModel, Activator.CreateInstance(Field(name).FieldType, true));
            }
            // Set on its own because SemaphoreSlim needs an initial count: 4 here, with a maximum
            // of 4.
            Field("_semaphoreBasket").SetValue(viewModel, new SemaphoreSlim(4, 4));
            // PeriodEnum is static, so it is set before AssignPeriods on every new instance.
            MainViewModel.PeriodEnum = GlobalPeriodSettings.PeriodEnum;
            viewModel.AssignPeriods();
            _viewModels.Add(viewModel);
            return viewModel;
        }

        private static HeatMapElement Element(string ticker, bool isGain, double pivotScore, int daysBack)
        {
            // Pair is empty, and the date lies daysBack days before End, so 0 gives the newest
            // bar.
            return new HeatMapElement { Ticker = ticker, Pair = "", IsGain = isGain, PivotScore = pivotScore, AlgoSize = 1, BackColour = 100, ElementDate = End.AddDays(-daysBack) };
        }

        /// <summary>
        /// GetTalrotroStaticData fetches the baskets' fields and prices, the callbacks send each
        /// basket's periods to GridResultProvider. Resultprovider_GridResultDataUpdate, which stores
        /// the results, posts its progress to the WPF dispatcher and so cannot run here (nor can
        /// FinaliseGrid, which posts WorkEnded): the results are stored as it stores a first
        /// result, and the grid is built by FinaliseGrid's BuildGrid.
        /// </summary>
        [Fact]
        public void LoadPath_FromBasketsThroughTheProvidersToAFinishedGrid()
        {
            var viewModel = NewViewModel();
            // TimePeriod 3 is the period the finished grid shows, as the assertions on
            // VisibleHeatMapElements check.
            viewModel.LeftPortfolio = viewModel.CalculationPortfolio = new Portfolio { Id = "P", TimePeriod = 3 };
            var aaa = new Basket { Ticker = "AAA US Equity", RpBasketType = BasketType.portfolio };
            var bbb = new Basket { Ticker = "BBB US Equity", RpBasketType = BasketType.portfolio };
            viewModel.baskets = new List<Basket> { aaa, bbb };
            // A concurrent queue, because the provider raises GridResultDataUpdate from worker
            // threads.
            var results = new ConcurrentQueue<IGridRequestResult>();
            var grid = ServiceLocator.Current.GetInstance<IGridResultProvider>();
            grid.GridResultDataUpdate += results.Enqueue;
            grid.ScrubbedResultCall += (s, e) => { };

            Call(viewModel, "GetTalrotroStaticData");

            // Weekly and daily have enough bars; monthly and the intraday periods (no bars) not.
            Assert.True(SpinWait.SpinUntil(() => results.Count >= 4, 30000));
            // Results carry the tickers upper-cased, and each basket gives exactly periods 2 and
            // 3.
            Assert.Equal(new[] { "AAA US EQUITY 2", "AAA US EQUITY 3", "BBB US EQUITY 2", "BBB US EQUITY 3" }, results.Select(r => r.Ticker + " " + r.TimePeriod).OrderBy(k => k));
            // hasSufficientBasketData is indexed by period: of 1 to 4, only 2 and 3 are true, the
            // two periods that gave results.
            Assert.Equal(new[] { false, true, true, false }, new[] { 1, 2, 3, 4 }.Select(p => aaa.hasSufficientBasketData[p]));
            Assert.Equal("Alpha Inc", aaa.Name);
            foreach (var result in results)
            {
                var key = new TickerTimeFrame(result.Ticker, result.Pair, result.TimePeriod);
                // Stored as a first result is stored: every element of the period as its stack,
                // and the newest as its real-time element.
                viewModel.tempHeatMapElements[key] = new ConcurrentStack<HeatMapElement>(result.GridCalcResults);
                viewModel.AllRealtimeHeatMapElements[key] = result.GridCalcResults.Last();
            }

            Assert.True((bool)Call(viewModel, "BuildGrid"));

            // One real-time row per basket, numbered in basket order, each with its upper-cased
            // ticker.
            Assert.Equal(new[] { "AAA US EQUITY 1", "BBB US EQUITY 2" }, viewModel.RealTimeHeatMapElements.Select(k => k.Ticker + " " + k.Row));
            // The grid shows every element of period 3 and no other period.
            Assert.Equal(results.Where(r => r.TimePeriod == 3).Sum(r => r.GridCalcResults.Count), viewModel.VisibleHeatMapElements.Count);
            Assert.All(viewModel.VisibleHeatMapElements, k => Assert.Equal(3, k.timePeriod));
            Assert.All(viewModel.VisibleHeatMapElements, k => Assert.Equal(k.Ticker == aaa.Ticker ? 1 : 2, k.Row));
            Assert.Same(aaa, viewModel.SelectedBasket);

            // FinaliseGrid's statistics of a full load: each stored period through GridResultProvider
            // into perfCounters, each basket counted once, then LongStatsComplete. One period at a
            // time: RowPerformance reads and writes the newest elements of the other periods.
            viewModel.SetInitialSetups(true);
            viewModel.perfCounters = new ConcurrentDictionary<TickerTimeFrame, PerformanceStatistics>();
            object statsEnded = null;
            // FinaliseGrid's end of statistics is seen through its sender, the string "Completed".
            viewModel.LongStatsComplete += (s, e) => statsEnded = s;
            int longResults = 0;
            // The view model's private handler, bound by name since the test cannot refer to it
            // directly.
            grid.PerformanceLongUpdate += (Action<IGridRequestResult>)Delegate.CreateDelegate(typeof(Action<IGridRequestResult>), viewModel, "Resultprovider_PerformanceLongUpdate");
            // A multicast delegate calls its handlers in order on the raising thread. The counter
            // therefore moves only after the view model's handler has returned for that result.
            grid.PerformanceLongUpdate += r => Interlocked.Increment(ref longResults);
            // The keys are copied to a list first; the wait inside the loop lets each key's
            // statistics finish before the next starts.
            foreach (var key in viewModel.tempHeatMapElements.Select(k => k.Key).ToList())
            {
                int before = longResults;
                Call(viewModel, "ProcessWorkItems", key.Ticker == aaa.Ticker ? aaa : bbb, key);
                Assert.True(SpinWait.SpinUntil(() => longResults > before, 10000));
            }
            Assert.Equal("Completed", statsEnded);
            // Distinct shows both baskets reached perfCounters; the test does not count their
            // entries.
            Assert.Equal(new[] { "AAA US EQUITY", "BBB US EQUITY" }, viewModel.perfCounters.Select(k => k.Key.Ticker).Distinct().OrderBy(k => k));
        }

        [Theory]
        [InlineData(MainViewModel.SortEnum.Name, "AAA,BBB,CCC")]
        [InlineData(MainViewModel.SortEnum.Strength, "CCC,AAA,BBB")]
        public void SortHeatMap_OrdersTheRowsAndTheirCellsByThePortfoliosSort(MainViewModel.SortEnum sort, string order)
        {
            var viewModel = NewViewModel();
            viewModel.LeftPortfolio = new Portfolio { Sort = (int)sort };
            // CCC gains 60, AAA gains 30 and BBB loses 40. The expected Strength order puts both
            // gains, 60 then 30, ahead of the loss, though 40 is above 30.
            viewModel.RealTimeHeatMapElements = new List<HeatMapElement> { Element("CCC", true, 60, 0), Element("AAA", true, 30, 0), Element("BBB", false, 40, 0) };
            // Each row gets an older cell a day earlier with the opposite IsGain and score 10,
            // placed before it, giving six visible cells.
            viewModel.VisibleHeatMapElements = viewModel.RealTimeHeatMapElements.SelectMany(k => new[] { Element(k.Ticker, !k.IsGain, 10, 1), k }).ToList();
            var request = new SortParameters { IsleftGrid = true, SortType = sortType.UpdateAll };
            object started = null;
            object ended = null;
            using (var done = new ManualResetEventSlim())
            {
                viewModel.StartSort += (s, e) => started = s;
                viewModel.EndSort += (s, e) => { ended = s; done.Set(); };

                viewModel.SortHeatMap(request, "Test");

                // The sort ends asynchronously; EndSort sets the event, and ten seconds is the
                // limit.
                Assert.True(done.Wait(10000));
            }
            // Both events carry the request object itself as sender.
            Assert.Same(request, started);
            Assert.Same(request, ended);
            Assert.Equal(order, string.Join(",", viewModel.RealTimeHeatMapElements.Select(k => k.Ticker)));
            Assert.Equal(new[] { 1, 2, 3 }, viewModel.RealTimeHeatMapElements.Select(k => k.Row));
            Assert.Equal(6, viewModel.VisibleHeatMapElements.Count);
            // After the sort every cell takes the row number of its ticker's row.
            Assert.All(viewModel.VisibleHeatMapElements, k => Assert.Equal(viewModel.RealTimeHeatMapElements.Single(r => r.Ticker == k.Ticker).Row, k.Row));
        }

        /// <summary>
        /// The merge itself is in Resultprovider_GridResultDataUpdate, which cannot run here: it
        /// finds the stored bar (the ticker's case may differ) and replaces it only when
        /// IsMaterialBarChange says so.
        /// </summary>
        [Fact]
        public void RealtimeMerge_ReplacesAChangedBarAndKeepsAnUnchangedOne()
        {
            var viewModel = NewViewModel();
            var stored = Element("AAA US Equity", true, 30, 0);
            stored.Open = 1;
            stored.Close = 2;
            var key = new TickerTimeFrame(stored.Ticker, "", 3);
            viewModel.tempHeatMapElements[key] = new ConcurrentStack<HeatMapElement>(new[] { stored });
            viewModel.AllRealtimeHeatMapElements[key] = stored;
            var changed = stored.ShallowCopy();
            changed.Close = 2.5;

            // The fourth slot receives the out argument: reflection writes out values back into
            // the argument array. The lower-case ticker checks that the lookup ignores case.
            var args = new object[] { "aaa us equity", "", 3, null };
            Assert.True((bool)Call(viewModel, "TryGetExistingRealtimeElement", args));
            Assert.Same(stored, args[3]);
            // An unchanged copy is no material change. Close moving from 2 to 2.5 is one, and so
            // is any bar when nothing is stored yet.
            Assert.False((bool)Call(viewModel, "IsMaterialBarChange", stored, stored.ShallowCopy(), 3));
            Assert.True((bool)Call(viewModel, "IsMaterialBarChange", stored, changed, 3));
            Assert.True((bool)Call(viewModel, "IsMaterialBarChange", null, changed, 3));
        }

        [Fact]
        public void LiveBenchmarkPrice_GivesTheRelativeRowsTheirRelativePrice()
        {
            var viewModel = NewViewModel();
            var element = new HeatMapElement { Ticker = "AAA US Equity", isRelative = true, CalculationMethod = CalcType.NO_CURRENCY };
            element.PX_LAST = 50;
            viewModel.AllRealtimeHeatMapElements[new TickerTimeFrame(element.Ticker, "", 3)] = element;
            // BSKT_MULT_FACTOR 2 divides the benchmark's price in the expected relative price
            // below.
            var benchmark = new Basket { Ticker = "SPX Index", RpBasketType = BasketType.benchmark, BSKT_MULT_FACTOR = 2 };
            viewModel.BenchmarkBasket = benchmark;
            var provider = ServiceLocator.Current.GetInstance<IBasketProvider>();
            provider.TalrotroDataUpdate += (Action<IMarketDataSubscription>)Delegate.CreateDelegate(typeof(Action<IMarketDataSubscription>), viewModel, "provider_TalrotroDataUpdate");

            // A filled basket is subscribed to its live fields, which come at once.
            provider.PopulateMarketData(benchmark, 3, b => { });

            Assert.True(SpinWait.SpinUntil(() => element.PX_LAST_RELATIVE != 0, 10000));
            // 50 divided by half the benchmark price, to 9 decimal places. A benchmark at 120, for
            // example, gives 50 / 60 ≈ 0.8333.
            Assert.Equal(50 / (benchmark.PX_LAST / 2), element.PX_LAST_RELATIVE, 9);
        }

        private static FieldInfo Counter(string name)
        {
            // The run counters are static, so they carry from one test to the next unless reset.
            return typeof(MainViewModel).GetField(name, BindingFlags.NonPublic | BindingFlags.Static);
        }

        /// <summary>
        /// A basket taken out of the run lowers the target only: with one of the other two
        /// results in, the grid is not finalised (FinaliseGrid cannot run here).
        /// </summary>
        [Fact]
        public void ExcludedBasket_LeavesTheRunWaitingForTheOthers()
        {
            var viewModel = NewViewModel();
            viewModel.LeftPortfolio = viewModel.CalculationPortfolio = new Portfolio { Id = "P", TimePeriod = 3 };
            var baskets = new[] { "AAA US Equity", "BBB US Equity", "CCC US Equity" }.Select(t => new Basket { Ticker = t, RpBasketType = BasketType.portfolio }).ToList();
            viewModel.baskets = baskets;
            // Sets the target from the three baskets; the exclusion below should bring it to 2.
            Call(viewModel, "ResetBasketCount");
            // Both static counters are zeroed because earlier tests may have left them moved.
            Counter("_completionCount").SetValue(null, 0);
            Counter("_outstandingCalcCalls").SetValue(null, 0);
            Field("isAllRequested").SetValue(viewModel, true);

            Call(viewModel, "ExcludeBasketFromPortfolioRun", baskets[2], "Thin");
            // Records one finished result: completionCount + 1, starting from zero.
            Counter("_completionCount").SetValue(null, MainViewModel.completionCount + 1);
            Call(viewModel, "TryCompleteGridIfReady", "Test");

            // One of the two remaining results is in, so the grid must not have started finishing.
            Assert.False((bool)Field("started").GetValue(viewModel));
            Assert.Equal(2, MainViewModel.basketCount);
        }

        /// <summary>
        /// A refresh calculates each period once, after its own fetches of the hourly and 5-minute
        /// bars are in (trader mode, which calculates both), and not on the bars of the load.
        /// </summary>
        /// <summary>
        /// A trader-mode view model over one basket whose hourly and minute bars are fetched.
        /// </summary>
        private MainViewModel IntradayFetched(Basket basket)
        {
            var viewModel = NewViewModel();
            Field("isInTraderMode").SetValue(viewModel, true);
            // TimePeriod 7, and fills of periods 7 and 10 below, give the helper's basket both
            // intraday periods.
            viewModel.LeftPortfolio = viewModel.CalculationPortfolio = new Portfolio { Id = "P", TimePeriod = 7 };
            viewModel.baskets = new List<Basket> { basket };
            var provider = ServiceLocator.Current.GetInstance<IBasketProvider>();
            // Two signals, one for each period's fill, and the helper returns only after both.
            using (var filled = new CountdownEvent(2))
            {
                provider.PopulateMarketData(basket, 7, b => filled.Signal());
                provider.PopulateMarketData(basket, 10, b => filled.Signal());
                Assert.True(filled.Wait(10000));
            }
            return viewModel;
        }

        [Fact]
        public void Refresh_CalculatesOnItsOwnFetches()
        {
            DateTime start = DateTime.UtcNow.AddHours(-3);
            // start truncated to the hour: now 14:25 gives start 11:25 and hour 11:00.
            DateTime hour = start.Date.AddHours(start.Hour);
            string intraday = Path.Combine(_folder, "securities", "AAA US Equity", "intraday.csv");
            Func<int, string> bar = i =>
            {
                // Bar i is dated hour + i hours, with close = 100 + 5·sin(i/7).
                double close = 100 + 5 * Math.Sin(i / 7.0);
                return string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-ddTHH:mm},{1},{2},{3},{4},1000", hour.AddHours(i), close - 0.5, close + 1, close - 1, close);
            };
            // Range(-239, 240) gives i = -239 to 0, so the bars the helper fetches end at hour.
            File.WriteAllLines(intraday, Enumerable.Range(-239, 240).Select(bar));
            var viewModel = IntradayFetched(new Basket { Ticker = "AAA US Equity", RpBasketType = BasketType.portfolio });
            // Two newer bars at hour + 1 and hour + 2, written after the load's fetch. hour is at
            // least three hours back, so both lie in the past.
            File.AppendAllLines(intraday, new[] { bar(1), bar(2) });
            var results = new ConcurrentQueue<IGridRequestResult>();
            var grid = ServiceLocator.Current.GetInstance<IGridResultProvider>();
            grid.GridResultDataUpdate += results.Enqueue;
            grid.ScrubbedResultCall += (s, e) => { };

            Call(viewModel, "GetTalrotroDataLatest");

            // Waits until both intraday periods have a result that ends on the newest appended
            // bar.
            Assert.True(SpinWait.SpinUntil(() => new[] { 7, 10 }.All(p => results.Any(r => r.TimePeriod == p && r.GridCalcResults.Last().ElementDate == hour.AddHours(2))), 30000));
            // Then waits for the requests and the calculation queue to go idle, so any late extra
            // result has had time to arrive.
            Assert.True(SpinWait.SpinUntil(() => MainViewModel.outstandingRequests == 0 && !(bool)Field("_isProcessingQueue").GetValue(viewModel), 10000));
            // No period was calculated twice.
            Assert.Equal(results.Count, results.Select(r => r.TimePeriod).Distinct().Count());
            // No intraday result ends on the load's bars.
            Assert.All(results.Where(r => r.TimePeriod >= 7), r => Assert.Equal(hour.AddHours(2), r.GridCalcResults.Last().ElementDate));
        }

        [Fact]
        public void Refresh_RequestsABasketThatHasNoIntradayBars()
        {
            // BBB has no intraday.csv, so its fills of periods 7 and 10 have no bars.
            var viewModel = IntradayFetched(new Basket { Ticker = "BBB US Equity", RpBasketType = BasketType.portfolio });

            Call(viewModel, "GetTalrotroDataLatest");

            // The refresh must still mark everything requested and bring outstandingRequests back
            // to zero rather than stall.
            Assert.True(SpinWait.SpinUntil(() => (bool)Field("isAllRequested").GetValue(viewModel), 10000));
            Assert.True(SpinWait.SpinUntil(() => MainViewModel.outstandingRequests == 0, 10000));
        }

        /// <summary>
        /// The refresh merge's append (Resultprovider_GridResultDataUpdate cannot run here): the
        /// changed last bar replaces the stored bar of its date, new bars go on top, and every
        /// older bar stays, also one newer than a replaced bar.
        /// </summary>
        [Fact]
        public void RefreshMerge_ReplacesOnlyTheBarsOfTheCandidatesDates()
        {
            var viewModel = NewViewModel();
            // Ten stored bars at End plus 0 to 9 hours.
            var stored = Enumerable.Range(0, 10).Select(i => { var k = Element("AAA US Equity", true, 30, 0); k.ElementDate = End.AddHours(i); return k; }).ToList();
            // Each candidate is a new copy, so the reference comparisons below tell a candidate
            // from a stored bar of the same date.
            Func<int, HeatMapElement> bar = i => { var k = stored[0].ShallowCopy(); k.ElementDate = End.AddHours(i); return k; };
            // Two comparers from GetDateComparer(7, ...) with true and false, passed as
            // PushAppendCandidates' last two arguments.
            var comparers = new object[] { Helpers.GetDateComparer(7, true), Helpers.GetDateComparer(7, false) };

            // Built from a sequence, the stack pushes in order, so stored[9] is on top.
            // Enumeration runs top first, which is why the checks compare its reverse.
            var stack = new ConcurrentStack<HeatMapElement>(stored);
            // Candidate 9 replaces stored[9], and candidates 10 to 12 go on top.
            var candidates = new List<HeatMapElement> { bar(9), bar(10), bar(11), bar(12) };
            Call(viewModel, "PushAppendCandidates", new object[] { stack, candidates }.Concat(comparers).ToArray());
            Assert.Equal<object>(stored.Take(9).Concat(candidates), stack.Reverse(), ReferenceEqualityComparer.Instance);

            stack = new ConcurrentStack<HeatMapElement>(stored);
            // Candidate 8 replaces stored[8], stored[9] stays above it, and candidate 10 goes on
            // top.
            candidates = new List<HeatMapElement> { bar(8), bar(10) };
            Call(viewModel, "PushAppendCandidates", new object[] { stack, candidates }.Concat(comparers).ToArray());
            Assert.Equal<object>(stored.Take(8).Concat(new[] { candidates[0], stored[9], candidates[1] }), stack.Reverse(), ReferenceEqualityComparer.Instance);
        }

        /// <summary>
        /// The end of a load subscribes the shown baskets again after a switch unsubscribed them,
        /// and the row quoted in pence gets the rate of its cross: its newest Close is the live
        /// price converted.
        /// </summary>
        [Fact]
        public void EndOfLoad_GivesAConvertedRowItsLivePriceAtTheCrossRate()
        {
            var viewModel = NewViewModel();
            // SubscribeLock is not in NewViewModel's list, so this test gives it its own.
            Field("SubscribeLock").SetValue(viewModel, new object());
            viewModel.LeftPortfolio = viewModel.CalculationPortfolio = new Portfolio { BaseCurrency = "USD" };
            viewModel.timerStarted = true;
            var aaa = new Basket { Ticker = "AAA US Equity", RpBasketType = BasketType.portfolio };
            viewModel.baskets = new List<Basket> { aaa };
            var cross = new Basket { Ticker = "USDGBP CURNCY" };
            // The rate 0.8 is the divisor in the expected price below.
            cross.PX_LAST = 0.8;
            viewModel.CurrencyBaskets = new[] { cross };
            // A GBp row, quoted in pence, with currency conversion as its calculation method.
            var element = new HeatMapElement { Ticker = aaa.Ticker, Pair = "", Curncy = "GBp", CalculationMethod = CalcType.ABSOLUTE_CURRENCY };
            viewModel.AllRealtimeHeatMapElements[new TickerTimeFrame(aaa.Ticker, "", 3)] = element;
            var provider = ServiceLocator.Current.GetInstance<IBasketProvider>();
            using (var filled = new ManualResetEventSlim())
            {
                provider.PopulateMarketData(aaa, 3, b => filled.Set());
                Assert.True(filled.Wait(10000));
            }
            Assert.True(SpinWait.SpinUntil(() => aaa.PX_LAST != 0, 10000));
            // Unsubscribes as a switch of portfolio would, so the live price must come from
            // SubscribeForCurrentUpdates subscribing again.
            provider.UnSubscribe();

            viewModel.SubscribeForCurrentUpdates();

            Assert.True(SpinWait.SpinUntil(() => element.Close != 0, 10000));
            // Pence to pounds, then the cross rate: a PX_LAST of 100 gives 100 / 100 / 0.8 = 1.25.
            Assert.Equal(aaa.PX_LAST / 100 / 0.8, element.Close, 9);
        }

        [Fact]
        public void Constituents_OfAnIndexBecomeAPortfolioHeaviestFirst()
        {
            // Weights 2.5 for AAA and 7.5 for BBB, so heaviest first puts BBB first.
            File.WriteAllText(Path.Combine(_folder, "securities", "SPX Index", "INDX_MWEIGHT.txt"), "AAA US Equity\t2.5\nBBB US Equity\t7.5\n");
            var viewModel = NewViewModel();
            viewModel.LeftPortfolio = new Portfolio { Group = "Tab", TimePeriod = 3 };
            object shown = null;
            object ended = null;
            viewModel.ShowPortfoliosNow += (s, e) => shown = s;
            viewModel.EndGetMembers += (s, e) => ended = s;

            // The assertions follow with no wait, so the call is expected to finish the portfolio
            // before returning.
            viewModel.GetStockConstituents("SPX Index");

            var portfolio = Assert.Single(viewModel.Portfolios);
            Assert.Same(portfolio, shown);
            Assert.Equal("SPX Index", ended);
            // The new portfolio is named after the index plus " Members", benchmarked on the
            // index, and takes LeftPortfolio's group.
            Assert.Equal(new[] { "SPX Index Members", "SPX Index", "Tab" }, new[] { portfolio.Name, portfolio.Benchmark, portfolio.Group });
            Assert.Equal(new[] { "BBB US EQUITY", "AAA US EQUITY" }, portfolio.Tickers.Select(k => k.Ticker));
        }

        /// <summary>
        /// TextBoxAutoComplete's default provider, which reaches the search through the service
        /// locator as the view does.
        /// </summary>
        [Fact]
        public void SearchBoxProvider_FindsSecuritiesWithTheirDescriptions()
        {
            var search = new MyDataProviderEng();

            // "alpha" matches AAA's description regardless of case, and both key and description
            // come back upper-cased.
            Assert.Equal(new Dictionary<object, string> { { "AAA US EQUITY", "ALPHA INC" } }, search.DoSearch("alpha").Results);
            // Both listed securities match "us equity".
            Assert.Equal(2, search.DoSearch("us equity").Results.Count);
            // SearchByKey finds a security by its exact key.
            Assert.Equal(new Dictionary<object, string> { { "BBB US EQUITY", "BETA CORP" } }, search.SearchByKey("BBB US EQUITY").Results);
        }
    }
}
