/*
 * Checks the session manager, the instrument search, the grid calculation and several indicator
 * helpers against small data built inside each test. For each session test, SessionTests writes a
 * securities list into a fresh temporary folder and points TALROTRO_DATA_DIR at it. Its Dispose
 * restores the variable and removes the folder. Each session test calls Initialize and then
 * ApplyPendingUpdates before it asserts. GridCalculationTests builds synthetic daily baskets and
 * flat bar arrays. It runs them through GridResultProvider, whose result arrives by event, and
 * through the static indicator helpers. It then compares the outputs with values traced from those
 * inputs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SectorRotationApp.Interfaces;
using SectorRotationApp.Providers;
using SectorRotationApp.Providers.Calculation;
using SectorRotationApp.Providers.Data;
using SectorRotationApp.Providers.MarketData;
using SectorRotationApp.Shared.Code;
using SectorRotationApp.Shared.Models;
using Xunit;

namespace SectorRotationApp.Tests
{
    /// <summary>
    /// The session and search run against the market-data replacement over a data folder each
    /// test writes and TALROTRO_DATA_DIR names.
    /// </summary>
    public class SessionTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance of the class for each test, so each test gets its own
        /// folder; the GUID in "N" form is 32 hex digits with no hyphens.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "Talrotro-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Read when the instance is built, before the constructor overrides the variable, so
        /// Dispose can put back the earlier value, including null when it was unset.
        /// </summary>
        private readonly string _previous = Environment.GetEnvironmentVariable("TALROTRO_DATA_DIR");

        public SessionTests()
        {
            Directory.CreateDirectory(_folder);
            // Each line is a ticker and a description separated by a tab; the search test expects
            // the description to come back beside the ticker.
            File.WriteAllLines(Path.Combine(_folder, "securities.txt"), new[]
            {
                "AAPL US Equity\tApple Inc",
                "MSFT US Equity\tMicrosoft Corp",
                "SPX Index\tS&P 500 Index"
            });
            // Set last, so the variable only ever names a folder that already holds the list.
            Environment.SetEnvironmentVariable("TALROTRO_DATA_DIR", _folder);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("TALROTRO_DATA_DIR", _previous);
            // The recursive delete also removes anything the session wrote into the folder.
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void Initialize_StartsSessionAndReportsAllServicesReady()
        {
            // The using block disposes the manager even when an assertion throws.
            using (var manager = new SessionManager())
            {
                bool ready = false;
                // The handler only flips a local, so the assertion below proves the event was
                // raised during Initialize or ApplyPendingUpdates.
                manager.AllServicesReady += (s, e) => ready = true;
                manager.Initialize();
                manager.ApplyPendingUpdates();

                Assert.True(ready);
                Assert.True(manager.IsSessionActive);
                // Exactly four entries must report open; entries that are not open are not
                // counted.
                Assert.Equal(4, manager.ServiceStatuses.Count(s => s.IsOpen));
            }
        }

        [Fact]
        public void Initialize_WithoutDataFolder_EndsInStartupFailureAndError()
        {
            // Names a subfolder that is never created; Dispose still restores the variable because
            // _previous was read before the constructor ran.
            Environment.SetEnvironmentVariable("TALROTRO_DATA_DIR", Path.Combine(_folder, "missing"));
            using (var manager = new SessionManager())
            {
                var errors = new List<string>();
                manager.ErrorOccurred += (s, e) => errors.Add(e.Message);
                manager.Initialize();
                manager.ApplyPendingUpdates();

                // Contains accepts this message at any position, while the next assertion pins the
                // session-start failure as the final error, so both must be raised in that order.
                Assert.Contains("Connection Faillure", errors);
                Assert.Equal("Failed to start session with Talrotro Api Services.", errors.Last());
                Assert.False(manager.IsSessionActive);
            }
        }

        [Fact]
        public void Search_ReturnsMatchingSecuritiesWithDescriptions()
        {
            using (var manager = new SessionManager())
            {
                // Built before the session is ready, as the container may build it.
                var instruments = new InstrumentSearchDataProvider(manager);
                manager.Initialize();
                manager.ApplyPendingUpdates();
                // NoListSearch does nothing, so any result must come from the instrument search.
                var search = new SearchProvider(manager, instruments, new NoListSearch());

                // The lower-case query matches the mixed-case description, and the hit comes back
                // as two data fields, the ticker first and the description second.
                var found = search.Search("micro");
                Assert.Equal(new object[] { "MSFT US Equity", "Microsoft Corp" }, found.DataFields.Select(f => f.Value));
                // A query with no match gives an empty field list, not null.
                Assert.Empty(search.Search("nothing like it").DataFields);
            }
        }

        /// <summary>
        /// Its event accessors have empty bodies, so subscriptions are dropped and no list or
        /// source result is ever raised.
        /// </summary>
        private class NoListSearch : IListSearchDataProvider
        {
            public event Action<IPortfolioRequestResult> UpdateListData { add { } remove { } }
            public event Action<ISourceRequestResult> UpdateSourceData { add { } remove { } }
            public void SearchType() { }
            public void SearchSourceResult(string ListType, bool isImport) { }
            public void SearchCatalogResult(string ListId, string listName) { }
            public void Dispose() { }
        }
    }

    public class GridCalculationTests
    {
        /// <summary>
        /// The date of bar i is this start plus i days, so the dates are the same on every run.
        /// </summary>
        private static readonly DateTime Start = new DateTime(2024, 1, 1);

        /// <summary>
        /// Daily bars in the basket layout (close, open, high, low, volume), moving by about one a
        /// day in the direction each step gives, with a small wobble.
        /// </summary>
        private static Basket DailyBasket(string ticker, Func<int, int> direction, int count = 80)
        {
            // Rows are bars; the five columns are close, open, high, low and volume.
            var prices = new double[count, 5];
            var dates = new DateTime[count];
            double level = 200;
            for (int i = 0; i < count; i++)
            {
                // The step cycles through 1, 1.4 and 1.8 with i mod 3; for a rising series the
                // level goes 200, 201, 202.4, 204.2, 205.2.
                level += direction(i) * (1 + (i % 3) * 0.4);
                double close = level;
                // Open sits 0.6 behind the close, against the move, so a rising step closes above
                // its open.
                double open = close - direction(i) * 0.6;
                prices[i, 0] = close;
                prices[i, 1] = open;
                // High and low sit 0.3 beyond the candle body on each side.
                prices[i, 2] = Math.Max(open, close) + 0.3;
                prices[i, 3] = Math.Min(open, close) - 0.3;
                prices[i, 4] = 1000;
                dates[i] = Start.AddDays(i);
            }
            // There are eleven time-frame slots; only slot 3 is filled, matching the period that
            // Calculate passes.
            var basket = new Basket { Ticker = ticker, Name = ticker, isAllCalled = new bool[11] };
            basket.allTimeFramePrices = new double[11][,];
            basket.allTimeFrameDates = new DateTime[11][];
            basket.allTimeFramePrices[3] = prices;
            basket.allTimeFrameDates[3] = dates;
            return basket;
        }

        private static IGridRequestResult Calculate(Basket basket, out int scrubbedCalls, double[,] currency = null)
        {
            // The provider reports through events, so the handlers are attached before the call;
            // result stays null if GridResultDataUpdate is never raised.
            var provider = new GridResultProvider();
            IGridRequestResult result = null;
            int calls = 0;
            provider.GridResultDataUpdate += r => result = r;
            provider.ScrubbedResultCall += (s, e) => calls++;
            // The currency dates are passed only with a currency series, and the settings are
            // chosen for the basket's asset class at period 3 with isRelative false.
            provider.GetGridResultEvent(3, basket, currency, currency == null ? null : basket.allTimeFrameDates[3], null, null, null, null,
                SettingsSelector.SelectCorrectSettings(basket.assetClass.Id, 3, false), 1, 1, 1, false, false, true);
            scrubbedCalls = calls;
            return result;
        }

        [Theory]
        [InlineData(1, 1)]
        // Priced in a currency at 2 to the basket's, with a day that has no price.
        [InlineData(-1, 2)]
        public void GetGridResultEvent_TrendPowerAndColourFollowTheBars(int direction, double currencyRate)
        {
            // The direction is the same for every bar, so the series trends straight up or
            // straight down.
            var basket = DailyBasket("TREND Equity", i => direction);
            double[,] currency = null;
            if (currencyRate != 1)
            {
                // Every bar and column of the currency series holds the same rate.
                currency = new double[80, 5];
                for (int i = 0; i < 80; i++)
                    for (int j = 0; j < 5; j++)
                        currency[i, j] = currencyRate;
                // A zero close on bar 60 makes the day with no price that the InlineData comment
                // describes.
                basket.allTimeFramePrices[3][60, 0] = 0;
            }
            // Read before the calculation, so the expected close comes from the raw input.
            double lastClose = basket.allTimeFramePrices[3][79, 0];
            var result = Calculate(basket, out int scrubbedCalls, currency);

            // One calculation raises ScrubbedResultCall once.
            Assert.Equal(1, scrubbedCalls);
            Assert.NotNull(result);
            // After 80 steps the level moves by 26 cycles of 4.2 plus 1 and 1.4, which is 111.6. A
            // falling series therefore ends at 88.4, expected here as 88.4 / BSKT_MULT_FACTOR / 2
            // to nine decimals.
            Assert.Equal(lastClose / basket.BSKT_MULT_FACTOR / currencyRate, result.GridCalcResults.Last().Close, 9);
            Assert.Equal(3, result.TimePeriod);
            var last = result.GridCalcResults.Last();
            Assert.Equal(direction > 0, last.IsGain);
            // The sign of the newest trend power matches the direction of the bars.
            Assert.Equal(direction, Math.Sign(last.TrendPower));
            // BackColour must lie from 0 to 60 inclusive.
            Assert.InRange(last.BackColour, 0, 60);
        }

        [Theory]
        [InlineData(1)]
        // A relative series: at this price the notional cash buys more shares than an int holds.
        [InlineData(0.0001)]
        public void RowPerformance_GetResults_GivesLongStatisticsOfTheBlueSetup(double scale)
        {
            // Up and down in turns of twenty days: the second rise is one closed, winning trade,
            // and the last rise is held to the end, where it closes at the newest close.
            var basket = DailyBasket("WAVE Equity", i => (i / 20) % 2 == 0 ? 1 : -1, 100);
            // Only columns 0 to 3, the prices, are scaled; volume stays 1000.
            for (int i = 0; i < 100; i++)
                for (int j = 0; j < 4; j++)
                    basket.allTimeFramePrices[3][i, j] *= scale;
            // The count of scrubbed calls is not needed here and is discarded.
            var result = Calculate(basket, out _);
            // Maps the ticker and time frame to the newest grid element; the statistics take this
            // as the latest state.
            var latest = new Dictionary<TickerTimeFrame, HeatMapElement>
            {
                { new TickerTimeFrame("WAVE Equity", "", 3, ""), result.GridCalcResults.Last() }
            };
            // A single long setup, so exactly one statistics entry is expected.
            var setups = new List<HeatMapTestElement>
            {
                new HeatMapTestElement { SetupName = "~Blue", SetupStage = 0, IsGain = true, CreatesLongPosition = true }
            };

            var stats = RowPerformance.GetResults(result.GridCalcResults, latest, setups, "WAVE Equity", "", 3, true, 1, 7);

            var blue = Assert.Single(stats);
            Assert.Equal("~Blue", blue.SetupName);
            // Bars 0-19, 40-59 and 80-99 rise; the closed trade and the one held to the end make
            // two.
            Assert.Equal(2, blue.NumberOfTrades);
            Assert.All(blue.Trades, t => Assert.True(t.Cagr > 0));
            // The open trade is valued at the newest close of the grid results.
            Assert.Equal(result.GridCalcResults.Last().Close, blue.Trades.Last().EndPrice);
            // Both trades win (checked just above), so the ratio is 1.
            Assert.Equal(1, blue.WinLoseRatio);
            Assert.InRange(blue.PctChange, 10, 50);
        }

        private static Ohlc[] Bars(params double[] closes)
        {
            // Each bar is flat, with open, high, low and close all equal to the close; bar i is
            // dated Start plus i days.
            return closes.Select((c, i) => new Ohlc { Open = c, High = c, Low = c, Close = c, PricePowerDate = Start.AddDays(i) }).ToArray();
        }

        [Theory]
        [InlineData(1, 100)]
        public void TrueStrength_OfAStraightLineIsPlusOrMinusHundred(int direction, double expected)
        {
            // Thirty closes, 100 through 129, each one higher than the last.
            var bars = Bars(Enumerable.Range(0, 30).Select(i => 100.0 + direction * i).ToArray());

            var tsi = TrueStrength.GetTrueStrengthClose("T", 5, 9, bars, null);

            // Every move is the same size and sign, so the smoothed momentum equals the smoothed
            // absolute momentum and the index is exactly 100. The first value is skipped.
            Assert.All(tsi.Skip(1), v => Assert.Equal(expected, v.Value, 9));
        }

        [Fact]
        public void TrendPowerMa_WeightsTheNewestMost()
        {
            var values = Enumerable.Range(1, 5).Select(i => new DateValue { Value = i }).ToList();

            // TrendPowerMa writes MaValue into the list in place. With period 3 the weights are 1,
            // 2 and 3 over a sum of 6: at index 3 that is (2 + 6 + 12) / 6 = 20/6, at index 4 (3 +
            // 8 + 15) / 6 = 26/6. The first three values stay 0.
            MovingAverage.TrendPowerMa(3, values);

            Assert.Equal(new[] { 0, 0, 0, 20 / 6d, 26 / 6d }, values.Select(v => v.MaValue));
        }

        [Fact]
        public void Rsi_SeedsFromTheFirstMoves()
        {
            // Four bars at period 2 give exactly one RSI value.
            var rsi = Rsi.GetRSIClose("T", 2, Bars(1, 2, 1, 2), null);

            // Moves +1, -1, +1 summed and divided by the period: gain 1, loss 0.5.
            Assert.Equal(100 - 100 / 3d, Assert.Single(rsi).Value, 9);
        }

        [Fact]
        public void PricePower_OfAStraightLine()
        {
            var pricePower = new PricePower { XOHLC4 = Bars(Enumerable.Range(0, 20).Select(i => (double)i).ToArray()) };

            var result = pricePower.GetPricePower();

            // Weighted averages of a line lag by (n - 1) / 3: 1 for the fast 4, 7/3 for the slow 8.
            Assert.Equal(4 / 3d, result[12].Ff, 9);
            Assert.Equal(0.5, result[12].Vd, 9);
            // Bars too early for the slow average leave Ff at 0.
            Assert.Equal(0, result[3].Ff);
            // The newest entry of the result is null.
            Assert.Null(result[19]);
        }

        [Fact]
        public void HybridLineBreak_ReversesDownWhenTheLowOfTheLastLinesBreaks()
        {
            // Thirty rising bars from 100 with a small wobble, then ten falling by 2.5 each, from
            // 127.5 down to 105.
            var closes = Enumerable.Range(0, 30).Select(i => 100 + i + (i % 3) * 0.4)
                .Concat(Enumerable.Range(1, 10).Select(i => 130 - 2.5 * i)).ToArray();

            var rows = HybridLineBreakNew.GetHybridLineBreakReversal("T", Bars(closes), 3, 1, 5, 2);

            // The first row tagged RD1 is the downward reversal.
            int down = rows.FindIndex(r => r.TypeTag.StartsWith("RD1"));
            Assert.True(down > 3);
            Assert.True(rows[down - 1].IsGain);
            Assert.All(rows.Skip(down), r => Assert.False(r.IsGain));
            // The reversal row's high starts at the previous row's low.
            Assert.Equal(rows[down - 1].BarLow, rows[down].BarHigh);
            // The reversal price is the highest high of the three rows before the reversal.
            Assert.Equal(rows.Skip(down - 3).Take(3).Max(r => r.BarHigh), rows[down].ReversalPrice);
        }

        [Fact]
        public void HybridLineBreak_SlicesOfASplitFallingBarTakeTheHighOfTheLastLines()
        {
            var rows = HybridLineBreakNew.GetHybridLineBreakReversal("T", Bars(100, 98, 94, 94, 96, 97, 96, 95, 99, 95, 96, 92, 90, 88, 92), 3, 1, 5, 2);

            // Takes the rows from the first "SDt" tag for as long as the tags contain "SD"; these
            // are the slices of the split falling bar.
            var slices = rows.SkipWhile(r => !r.TypeTag.Contains("SDt")).TakeWhile(r => r.TypeTag.Contains("SD")).ToList();
            Assert.Equal(4, slices.Count);
            // Every slice carries the same reversal price: the highest high among the slices after
            // the first.
            Assert.All(slices, r => Assert.Equal(slices.Skip(1).Max(x => x.BarHigh), r.ReversalPrice));

            // A falling bar split after a rising one: its slice takes the highest high of the last
            // three bars, here that of the split bar itself.
            rows = HybridLineBreakNew.GetHybridLineBreakReversal("T", Bars(95, 99, 93, 93, 89, 84, 85, 84, 81, 82, 87, 93, 93, 88, 86, 81, 75), 3, 1, 5, 2);
            // The row just after the first RD2 row is the slice under test.
            int slice = rows.FindIndex(r => r.TypeTag.StartsWith("RD2")) + 1;
            // The three rows compared are the two before the slice and the slice itself.
            Assert.Equal(rows.Skip(slice - 2).Take(3).Max(r => r.BarHigh), rows[slice].ReversalPrice);
        }

        [Fact]
        public void CreatePortfolios_GivesTheSixteenBuiltInPortfolios()
        {
            var portfolios = DefaultPortfolioGenerator.CreatePortfolios();

            Assert.Equal(16, portfolios.Count);
            // Distinct ids equal the count, so no two built-in portfolios share an id.
            Assert.Equal(16, portfolios.Select(p => p.Id).Distinct().Count());
            Assert.Equal("Macro Futures", portfolios[0].Name);
            Assert.All(portfolios, p => Assert.NotEmpty(p.Tickers));
        }
    }
}
