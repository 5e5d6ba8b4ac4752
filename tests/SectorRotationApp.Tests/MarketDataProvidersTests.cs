/*
 * Tests the basket provider and list search against a temporary data folder, through the providers
 * that a Unity container registers and ServiceLocator.Current hands out. xUnit builds a fresh
 * instance for each test. Its constructor writes the folder, points TALROTRO_DATA_DIR at it,
 * registers the providers and resolves IBasketProvider, and Dispose restores the variable and
 * deletes the folder. Populate turns the callback API into a blocking call. Close(i) gives the
 * close of bar i, so the assertions can compute expected prices.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using CommonServiceLocator;
using SectorRotationApp.Interfaces;
using SectorRotationApp.Providers;
using SectorRotationApp.Providers.MarketData;
using SectorRotationApp.Shared.Code;
using SectorRotationApp.Shared.Models;
using Unity;
using Unity.Injection;
using Unity.Lifetime;
using Xunit;

namespace SectorRotationApp.Tests
{
    /// <summary>
    /// The providers as MainView registers them and the view model calls them, over the
    /// market-data replacement and a data folder each test writes: daily bars for 400 days and
    /// 30-minute bars for 20 days, both up to the start of yesterday (UTC).
    /// </summary>
    public class MarketDataProvidersTests : IDisposable
    {
        /// <summary>
        /// Yesterday's UTC midnight, fixed once per process. Daily bar i is stamped End-400d+i
        /// days, so the last one (i=399) falls one day before End. Half-hour bar i is stamped
        /// End-20d+i·30min, so bar 959 lands at End-30min and bar 960 at End exactly.
        /// </summary>
        private static readonly DateTime End = DateTime.UtcNow.Date.AddDays(-1);
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "Talrotro-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Saved so Dispose can put the variable back; null means it was unset, and setting null
        /// removes it again.
        /// </summary>
        private readonly string _previous = Environment.GetEnvironmentVariable("TALROTRO_DATA_DIR");
        private readonly UnityContainer _container = new UnityContainer();
        private readonly IBasketProvider _provider;

        public MarketDataProvidersTests()
        {
            string security = Path.Combine(_folder, "securities", "AAA US Equity");
            Directory.CreateDirectory(security);
            Directory.CreateDirectory(Path.Combine(_folder, "securities", "EURUSD Curncy"));
            Directory.CreateDirectory(Path.Combine(_folder, "lists", "PORTFOLIO"));
            // 400 daily bars, and 960 half-hour bars, which is 20 days times 48 per day.
            WriteBars("daily.csv", End.AddDays(-400), TimeSpan.FromDays(1), 0, 400);
            WriteBars("intraday.csv", End.AddDays(-20), TimeSpan.FromMinutes(30), 0, 960);
            // Tab-separated field name and value, read by the reference-data test.
            File.WriteAllText(Path.Combine(_folder, "securities", "EURUSD Curncy", "fields.txt"), "QUOTE_FACTOR\t100\n");
            // Tab-separated source id and title, with one folder per source holding one .txt list
            // per name.
            File.WriteAllText(Path.Combine(_folder, "lists", "sources.txt"), "PORTFOLIO\tPortfolios (PRTU)\n");
            File.WriteAllText(Path.Combine(_folder, "lists", "PORTFOLIO", "Tech.txt"), "AAA US Equity\nBBB US Equity\n");
            Environment.SetEnvironmentVariable("TALROTRO_DATA_DIR", _folder);

            RegisterProviders(_container);
            // Goes through the locator that RegisterProviders has just pointed at this container,
            // so this is the same singleton that the other providers are given.
            _provider = ServiceLocator.Current.GetInstance<IBasketProvider>();
        }

        /// <summary>
        /// The registrations of MainView.InitializeViewModel, the service locator pointed at them
        /// and the session started. Unity 5 refuses an InjectionFactory beside a mapped type, so
        /// the search provider is registered without SearchProvider as the type argument, as
        /// MainView must register it too.
        /// </summary>
        internal static void RegisterProviders(UnityContainer container)
        {
            // Every registration is container-controlled, so each type resolves to one instance
            // per container. The instances a test resolves are the ones the providers share with
            // each other.
            container.RegisterType<SessionManager>(new ContainerControlledLifetimeManager());
            container.RegisterType<IBasketProvider, BasketProvider>(new ContainerControlledLifetimeManager());
            container.RegisterType<IMarketDataProvider, MarketDataProvider>(new ContainerControlledLifetimeManager());
            container.RegisterType<ISubscriptionDataProvider, SubscriptionDataProvider>(new ContainerControlledLifetimeManager());
            container.RegisterType<IListSearchDataProvider, ListSearchDataProvider>(new ContainerControlledLifetimeManager());
            container.RegisterType<IInstrumentSearchDataProvider, InstrumentSearchDataProvider>(new ContainerControlledLifetimeManager());
            container.RegisterType<ISearchProvider>(new ContainerControlledLifetimeManager(),
                new InjectionFactory(c => new SearchProvider(c.Resolve<SessionManager>(), c.Resolve<IInstrumentSearchDataProvider>(), c.Resolve<IListSearchDataProvider>())));
            container.RegisterType<IGridResultProvider, GridResultProvider>(new ContainerControlledLifetimeManager());
            var locator = new UnityServiceLocator(container);
            // The locator provider is process-wide, and each test's constructor points it at its
            // own container. This is one reason the assembly disables parallel tests.
            ServiceLocator.SetLocatorProvider(() => locator);
            var session = container.Resolve<SessionManager>();
            session.Initialize();
            session.ApplyPendingUpdates();
        }

        public void Dispose()
        {
            _container.Dispose();
            Environment.SetEnvironmentVariable("TALROTRO_DATA_DIR", _previous);
            Directory.Delete(_folder, true);
        }

        private static double Close(int i)
        {
            return 100 + 10 * Math.Sin(i / 12.0) + i * 0.02;
        }

        /// <summary>
        /// Each line holds a sortable timestamp, then open (close-0.5), high (close+1), low
        /// (close-1), close and volume (1000+i), in the invariant culture. The from argument
        /// continues the index for later appends: from=960 stamps the first new bar at first+480h.
        /// </summary>
        private void WriteBars(string file, DateTime first, TimeSpan step, int from, int count)
        {
            File.AppendAllLines(Path.Combine(_folder, "securities", "AAA US Equity", file), Enumerable.Range(from, count).Select(i =>
                string.Format(CultureInfo.InvariantCulture, "{0:s},{1},{2},{3},{4},{5}", first.AddTicks(step.Ticks * i), Close(i) - 0.5, Close(i) + 1, Close(i) - 1, Close(i), 1000 + i)));
        }

        /// <summary>
        /// With no start date it uses the full-history overload. It waits at most 10 seconds for
        /// the callback and requires the callback to return the very basket passed in.
        /// </summary>
        private void Populate(Basket basket, int period, DateTime? startDate = null)
        {
            using (var done = new ManualResetEventSlim())
            {
                Basket calledBack = null;
                Action<Basket> callBack = b => { calledBack = b; done.Set(); };
                if (startDate == null)
                {
                    _provider.PopulateMarketData(basket, period, callBack);
                }
                else
                {
                    _provider.PopulateMarketData(basket, period, startDate.Value, callBack);
                }
                Assert.True(done.Wait(10000));
                Assert.Same(basket, calledBack);
            }
        }

        [Fact]
        public void PopulateMarketData_DailyAndHourly_FillEveryPeriodAndGiveHeatMaps()
        {
            // isAllCalled gets 11 slots; the assertions read the first 8.
            var basket = new Basket { Ticker = "AAA US Equity", isAllCalled = new bool[11] };
            Populate(basket, 3);
            Populate(basket, 7);

            // 30-minute bars from the folder come back as hourly bars, and the provider builds
            // the 2, 4 and 8-hour, weekly and monthly bars from those and the daily ones.
            Assert.Equal(new[] { 480, 240, 120, 60 }, new[] { 7, 6, 5, 4 }.Select(p => basket.allTimeFrameDates[p].Length));
            // The first hourly bar merges half-hour bars 0 and 1. Column 0 matches bar 1's close.
            // Column 3 matches bar 0's low, Close(0)-1, which is the lower low because Close rises
            // from i=0 to i=1.
            Assert.Equal(Close(1), basket.allTimeFramePrices[7][0, 0]);
            Assert.Equal(Close(0) - 1, basket.allTimeFramePrices[7][0, 3]);
            Assert.Equal(400, basket.allTimeFrameDates[3].Length);
            // A range rather than a count, because the bars built for period 1 from the 400 daily
            // ones depend on where End falls.
            Assert.InRange(basket.allTimeFrameDates[1].Length, 13, 15);
            // Monthly has too few bars; the other six count as filled and called.
            Assert.Equal(6, basket.filledTimeFrameCount);
            // Slots 2 through 7 are true and slots 0 and 1 false, matching the six filled time
            // frames.
            Assert.Equal(new[] { false, false, true, true, true, true, true, true }, basket.isAllCalled.Take(8));

            var grid = ServiceLocator.Current.GetInstance<IGridResultProvider>();
            var results = new List<IGridRequestResult>();
            grid.GridResultDataUpdate += results.Add;
            grid.ScrubbedResultCall += (s, e) => { };
            // Results are added in request order, which is why the next assertion expects 3 then
            // 6.
            foreach (int period in new[] { 3, 6 })
            {
                grid.GetGridResultEvent(period, basket, null, null, null, null, null, null,
                    SettingsSelector.SelectCorrectSettings(basket.assetClass.Id, period, false), 1, 1, 1, false, false, true);
            }
            Assert.Equal(new[] { 3, 6 }, results.Select(r => r.TimePeriod));
            Assert.All(results, r => Assert.NotEmpty(r.GridCalcResults));

            // Relative to a benchmark a quarter below it, where decimals are written with a comma.
            var bench = (double[,])basket.allTimeFramePrices[3].Clone();
            for (int i = 0; i < 400; i++)
                bench[i, 0] -= 0.25;
            basket.isRelative = true;
            var culture = CultureInfo.CurrentCulture;
            // German formatting uses a decimal comma, so this call shows whether the relative
            // calculation depends on the current culture. The finally block restores the thread's
            // culture even if the call throws.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                grid.GetGridResultEvent(3, basket, null, null, bench, basket.allTimeFrameDates[3], null, null,
                    SettingsSelector.SelectCorrectSettings(basket.assetClass.Id, 3, true), 1, 1, 1, false, false, true);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
            Assert.Equal(Close(399) / (Close(399) - 0.25), basket.allTimeFramePricesRelative[3][399, 0], 9);
        }

        [Fact]
        public void PopulateMarketData_WithAStartDate_AddsOnlyTheNewerBars()
        {
            var basket = new Basket { Ticker = "AAA US Equity", isInTraderMode = true };
            Populate(basket, 7);
            var before = basket.allTimeFrameDates[7];
            // Appends bars 960 to 963, stamped at End, End+30m, End+60m and End+90m. These make
            // two new hourly bars, which is why the count grows by 2.
            WriteBars("intraday.csv", End.AddDays(-20), TimeSpan.FromMinutes(30), 960, 4);

            // As the view model asks: from one bar before the newest it holds.
            Populate(basket, 7, before.Last().AddMinutes(-60));

            var after = basket.allTimeFrameDates[7];
            Assert.Equal(before.Length + 2, after.Length);
            Assert.Equal(before, after.Take(before.Length));
            Assert.Equal(Close(963), basket.allTimeFramePrices[7][after.Length - 1, 0]);
            // The new bars from End onward start one more 8-hour bar: 60 becomes 61.
            Assert.Equal(61, basket.allTimeFrameDates[4].Length);
            // Trader mode fetches no daily bars: they are built from the hourly ones.
            Assert.Equal(21, basket.allTimeFrameDates[3].Length);
        }

        [Fact]
        public void PopulateMarketData_UnknownTicker_CallsBackWithTheErrorCounted()
        {
            // No folder exists for this ticker, so both periods fail.
            var basket = new Basket { Ticker = "NONE US Equity" };
            Populate(basket, 3);
            Populate(basket, 7);

            Assert.Equal(2, basket.errorTimeFrameCount);
            Assert.Equal(0, basket.filledTimeFrameCount);
            // The message holds the ticker in upper case.
            Assert.Contains("NONE US EQUITY", basket.ErrorMessage);
        }

        [Fact]
        public void PopulateReferenceData_SetsTheQuoteFactorOnEveryCrossOfThatTicker()
        {
            // Two baskets share one ticker and differ only in period, and both must receive the
            // 100 from fields.txt.
            var crosses = new[] { new Basket { Ticker = "EURUSD Curncy", timePeriod = 3 }, new Basket { Ticker = "EURUSD Curncy", timePeriod = 7 } };

            _provider.PopulateReferenceData(crosses, new List<string> { "QUOTE_FACTOR" });

            Assert.All(crosses, b => Assert.Equal(100, b.BSKT_MULT_FACTOR));
        }

        [Fact]
        public void PopulatedBasket_GetsItsNewestPriceLive()
        {
            // The updates arrive on other threads; TryTake waits for them with a timeout.
            var updates = new BlockingCollection<IMarketDataSubscription>();
            _provider.TalrotroDataUpdate += updates.Add;
            var basket = new Basket { Ticker = "AAA US Equity" };
            Populate(basket, 7);

            Assert.True(updates.TryTake(out var update, 5000));
            Assert.Same(basket, update.Ticker);
            // Bar 959 is the newest in the file.
            Assert.Equal(Close(959), basket.PX_LAST);

            // Appending bar 960 to the file must produce a second update carrying its close.
            WriteBars("intraday.csv", End.AddDays(-20), TimeSpan.FromMinutes(30), 960, 1);
            Assert.True(updates.TryTake(out update, 5000));
            Assert.Equal(Close(960), basket.PX_LAST);
        }

        [Fact]
        public void Timer_RaisesUpdateTimedDataUntilStopped()
        {
            var ticks = new BlockingCollection<bool>();
            _provider.UpdateTimedData += ticks.Add;

            _provider.StartTimer(DateTime.UtcNow, 1, true);
            Assert.True(ticks.TryTake(out bool isLeftGrid, 5000));
            Assert.True(isLeftGrid);

            // Starts the timer 300 ms ahead and stops it at once. No tick may arrive within 600
            // ms.
            _provider.StartTimer(DateTime.UtcNow.AddMilliseconds(300), 1, false);
            _provider.StopTimer();
            Assert.False(ticks.TryTake(out _, 600));
        }

        [Fact]
        public void ListSearch_ListsTheSourcesAndImportsTheirListsTickers()
        {
            var lists = ServiceLocator.Current.GetInstance<IListSearchDataProvider>();
            var sources = new BlockingCollection<ISourceRequestResult>();
            var portfolios = new BlockingCollection<IPortfolioRequestResult>();
            lists.UpdateSourceData += sources.Add;
            lists.UpdateListData += portfolios.Add;

            lists.SearchType();
            Assert.True(sources.TryTake(out var found, 5000));
            var source = Assert.Single(found.Sources);
            // The count 1 is the single list file, Tech.txt, in the PORTFOLIO folder.
            Assert.Equal(("PORTFOLIO", "Portfolios (PRTU)", 1), (source.SourceId, source.SourceTitle, source.SourceCount));

            lists.SearchSourceResult("PORTFOLIO", true);
            Assert.True(portfolios.TryTake(out var portfolio, 5000));
            Assert.Equal("Tech", portfolio.PortfolioName);
            // The tickers keep the order of the lines in Tech.txt.
            Assert.Equal(new[] { "AAA US Equity", "BBB US Equity" }, portfolio.Tickers);
        }
    }
}
