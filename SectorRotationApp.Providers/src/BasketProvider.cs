using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using SectorRotationApp.Interfaces;
using SectorRotationApp.Providers.MarketData;
using SectorRotationApp.Shared;
using SectorRotationApp.Shared.Code;
using SectorRotationApp.Shared.Models;

namespace SectorRotationApp.Providers
{
    /// <summary>
    /// Fills baskets with bars for every period, sets their reference fields, keeps them updated
    /// with live fields and raises the timed refresh. Periods 3, 7 and 10 are fetched and the
    /// periods built from them are filled at the same time (in trader mode period 3 from 7).
    /// </summary>
    public class BasketProvider : IBasketProvider, IDisposable
    {
        /// <summary>
        /// The periods built from each fetched one.
        /// </summary>
        private static readonly Dictionary<int, int[]> builtPeriods = new Dictionary<int, int[]>
        {
            { 3, new[] { 1, 2 } },
            { 7, new[] { 4, 5, 6 } },
            { 10, new[] { 8, 9 } }
        };

        /// <summary>
        /// Fields whose Basket property has another name. MARKET_SECTOR_DES sets the asset class.
        /// </summary>
        private static readonly Dictionary<string, string> basketProperties = new Dictionary<string, string>
        {
            { "QUOTE_FACTOR", "BSKT_MULT_FACTOR" },
            { "CRNCY", "Curncy" },
            { "NAME", "Name" },
            { "VOLUME", "Volume" }
        };

        private static readonly List<string> liveFields = new List<string> { "PX_LAST", "VOLUME" };

        private readonly IMarketDataProvider _marketDataProvider;
        private readonly ISubscriptionDataProvider _subscriptionDataProvider;
        private readonly object _timerLock = new object();
        private Timer _timer;

        public event Action<IMarketDataSubscription> TalrotroDataUpdate;
        public event Action<bool> UpdateTimedData;

        public BasketProvider(IMarketDataProvider marketDataProvider, ISubscriptionDataProvider subscriptionDataProvider)
        {
            _marketDataProvider = marketDataProvider;
            _subscriptionDataProvider = subscriptionDataProvider;
            _subscriptionDataProvider.MarketDataUpdate += OnMarketDataUpdate;
        }

        /// <summary>
        /// Fetches the period's bars as far back as its settings say.
        /// </summary>
        public void PopulateMarketData(Basket basket, int period, Action<Basket> asyncCallBack)
        {
            PopulateMarketData(basket, period, DateTime.MinValue, asyncCallBack);
        }

        /// <summary>
        /// Fetches the period's bars from startDate and puts them in place of the basket's bars
        /// from that date on; DateTime.MinValue fetches all as the overload without a date. The
        /// callback gets the basket also when the fetch fails.
        /// </summary>
        public void PopulateMarketData(Basket basket, int period, DateTime startDate, Action<Basket> asyncCallBack)
        {
            DateTime endDate = DateTime.UtcNow;
            bool isUpdate = startDate != DateTime.MinValue;
            if (!isUpdate)
            {
                startDate = endDate.AddDays(GlobalPeriodSettings.PeriodEnum.First(p => p.periodNumber == period).calendarDaysBack);
            }
            try
            {
                _marketDataProvider.GetHistory(basket, period, startDate, endDate, result => OnHistory(basket, result, isUpdate, asyncCallBack));
            }
            catch (Exception ex)
            {
                OnHistory(basket, new MarketDataSyncHistoryResult(basket, Enumerable.Empty<string>(), null, null, period) { ErrorMessage = ex.Message }, isUpdate, asyncCallBack);
            }
        }

        private void OnHistory(Basket basket, IMarketDataSyncHistoryResult result, bool isUpdate, Action<Basket> asyncCallBack)
        {
            int period = result.TimePeriod;
            lock (basket)
            {
                if (basket.allTimeFramePrices == null)
                {
                    int periods = GlobalPeriodSettings.PeriodEnum.Count + 1;
                    basket.allTimeFramePrices = new double[periods][,];
                    basket.allTimeFrameDates = new DateTime[periods][];
                    basket.allTimeFramePricesRelative = new double[periods][,];
                    basket.allTimeFrameDatesRelative = new DateTime[periods][];
                }
                if (result.Prices == null)
                {
                    basket.ErrorMessage = result.ErrorMessage;
                    if (basket.isRelative)
                    {
                        Interlocked.Increment(ref basket._errorTimeFrameCountRelative);
                    }
                    else
                    {
                        Interlocked.Increment(ref basket._errorTimeFrameCount);
                    }
                    Trace.WriteLine(string.Format("No bars for {0} period {1}: {2}", basket.Ticker, period, result.ErrorMessage), "ERROR");
                }
                else
                {
                    Merge(basket, period, result.Prices, result.Dates.ToArray(), isUpdate);
                    var filled = new List<int> { period };
                    if (builtPeriods.ContainsKey(period))
                    {
                        foreach (int builtPeriod in builtPeriods[period])
                        {
                            BuildBars(basket.allTimeFramePrices[period], basket.allTimeFrameDates[period], builtPeriod,
                                out basket.allTimeFramePrices[builtPeriod], out basket.allTimeFrameDates[builtPeriod]);
                            filled.Add(builtPeriod);
                        }
                    }
                    // Trader mode fetches periods 7 and 10 only, so its daily bars are built from
                    // the hourly ones.
                    if (period == 7 && basket.isInTraderMode)
                    {
                        BuildBars(basket.allTimeFramePrices[7], basket.allTimeFrameDates[7], 3, out basket.allTimeFramePrices[3], out basket.allTimeFrameDates[3]);
                        filled.Add(3);
                    }
                    foreach (int filledPeriod in filled.Where(p => basket.allTimeFrameDates[p].Length > 36))
                    {
                        if (basket.isAllCalled != null && filledPeriod < basket.isAllCalled.Length)
                        {
                            basket.isAllCalled[filledPeriod] = true;
                        }
                    }
                }
                // As for the relative time frames, the filled count is taken once both fetches
                // of a pass are in.
                Interlocked.Increment(ref basket._basketProviderFillTimeFrameAttempts);
                if (basket._basketProviderFillTimeFrameAttempts >= 2)
                {
                    int first = basket.isInTraderMode ? 3 : 1;
                    int last = basket.isInTraderMode ? 10 : 7;
                    basket._filledTimeFrameCount = Enumerable.Range(first, last - first + 1)
                        .Count(p => basket.allTimeFrameDates[p] != null && basket.allTimeFrameDates[p].Length > 36);
                }
                basket.CallCompletedCount++;
            }
            if (result.Prices != null)
            {
                try
                {
                    _subscriptionDataProvider.Subscribe(basket, liveFields);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(string.Format("Subscription for {0} failed: {1}", basket.Ticker, ex.Message), "ERROR");
                }
            }
            asyncCallBack?.Invoke(basket);
        }

        /// <summary>
        /// An update keeps the bars before the first one fetched; otherwise the fetched bars
        /// replace the period's.
        /// </summary>
        private static void Merge(Basket basket, int period, double[,] prices, DateTime[] dates, bool isUpdate)
        {
            var oldDates = basket.allTimeFrameDates[period];
            int kept = 0;
            if (isUpdate && oldDates != null)
            {
                while (kept < oldDates.Length && (dates.Length == 0 || oldDates[kept] < dates[0]))
                {
                    kept++;
                }
            }
            var mergedPrices = new double[kept + dates.Length, 5];
            var mergedDates = new DateTime[kept + dates.Length];
            if (kept > 0)
            {
                Array.Copy(basket.allTimeFramePrices[period], mergedPrices, kept * 5);
                Array.Copy(oldDates, mergedDates, kept);
            }
            Array.Copy(prices, 0, mergedPrices, kept * 5, prices.Length);
            Array.Copy(dates, 0, mergedDates, kept, dates.Length);
            basket.allTimeFramePrices[period] = mergedPrices;
            basket.allTimeFrameDates[period] = mergedDates;
        }

        /// <summary>
        /// Bars of a longer period built from a shorter one's: the bars that fall in one bar of
        /// the period, by its date rule, give the last close, the first open, the highest high,
        /// the lowest low and the summed volume, dated as the first of them.
        /// </summary>
        private static void BuildBars(double[,] prices, DateTime[] dates, int period, out double[,] builtPrices, out DateTime[] builtDates)
        {
            var isSameBar = Helpers.GetDateComparer(period, false);
            var starts = new List<int>();
            for (int i = 0; i < dates.Length; i++)
            {
                if (starts.Count == 0 || !isSameBar(dates[i], dates[starts[starts.Count - 1]]))
                {
                    starts.Add(i);
                }
            }
            builtPrices = new double[starts.Count, 5];
            builtDates = new DateTime[starts.Count];
            for (int b = 0; b < starts.Count; b++)
            {
                int first = starts[b];
                int last = b + 1 < starts.Count ? starts[b + 1] - 1 : dates.Length - 1;
                builtDates[b] = dates[first];
                builtPrices[b, 0] = prices[last, 0];
                builtPrices[b, 1] = prices[first, 1];
                builtPrices[b, 2] = prices[first, 2];
                builtPrices[b, 3] = prices[first, 3];
                for (int i = first; i <= last; i++)
                {
                    builtPrices[b, 2] = Math.Max(builtPrices[b, 2], prices[i, 2]);
                    builtPrices[b, 3] = Math.Min(builtPrices[b, 3], prices[i, 3]);
                    builtPrices[b, 4] += prices[i, 4];
                }
            }
        }

        /// <summary>
        /// Builds the relative series of the periods made from this one out of its relative
        /// series.
        /// </summary>
        public void PopulateTimeFramesRelative(Basket basket, int period, bool timerStarted)
        {
            if (!builtPeriods.ContainsKey(period))
            {
                return;
            }
            lock (basket)
            {
                foreach (int builtPeriod in builtPeriods[period])
                {
                    BuildBars(basket.allTimeFramePricesRelative[period], basket.allTimeFrameDatesRelative[period], builtPeriod,
                        out basket.allTimeFramePricesRelative[builtPeriod], out basket.allTimeFrameDatesRelative[builtPeriod]);
                }
            }
        }

        /// <summary>
        /// Waits for the fields of the baskets' tickers and sets them on every basket of that
        /// ticker.
        /// </summary>
        public void PopulateReferenceData(IEnumerable<Basket> baskets, List<string> fields)
        {
            var withTicker = baskets.Where(b => !string.IsNullOrEmpty(b.Ticker)).ToList();
            try
            {
                foreach (var result in _marketDataProvider.GetReferenceData(withTicker.Select(b => b.Ticker).Distinct(), fields))
                {
                    foreach (var basket in withTicker.Where(b => b.Ticker == result.Ticker))
                    {
                        SetFields(basket, result.DataFields);
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(string.Format("Reference data {0} failed: {1}", string.Join(",", fields), ex.Message), "ERROR");
            }
        }

        /// <summary>
        /// Sets each field with a value on the Basket property of its name.
        /// </summary>
        private static void SetFields(Basket basket, IEnumerable<IDataField> fields)
        {
            foreach (var field in fields.Where(f => f.Value != null))
            {
                if (field.Name == "MARKET_SECTOR_DES")
                {
                    basket.assetClass = GlobalPeriodSettings.GetAssetClass(field.Value.ToString());
                    continue;
                }
                string name;
                var property = typeof(Basket).GetProperty(basketProperties.TryGetValue(field.Name, out name) ? name : field.Name);
                if (property != null && property.CanWrite)
                {
                    var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                    property.SetValue(basket, Convert.ChangeType(field.Value, type, CultureInfo.InvariantCulture));
                }
            }
        }

        private void OnMarketDataUpdate(IMarketDataSubscription subscription)
        {
            SetFields((Basket)subscription.Ticker, subscription.DataFields);
            TalrotroDataUpdate?.Invoke(subscription);
        }

        /// <summary>
        /// Subscribes the baskets that hold bars to the live fields again, as their fill did; a
        /// basket still subscribed is left as it is.
        /// </summary>
        public void Subscribe(IEnumerable<Basket> baskets)
        {
            foreach (var basket in baskets.Where(b => b != null && b.allTimeFrameDates != null && b.allTimeFrameDates.Any(d => d != null)))
            {
                _subscriptionDataProvider.Subscribe(basket, liveFields);
            }
        }

        public void UnSubscribe()
        {
            _subscriptionDataProvider.UnSubscribe();
        }

        /// <summary>
        /// Raises UpdateTimedData at startTime (at once if it has passed) and every
        /// periodInMinutes after, until StopTimer.
        /// </summary>
        public void StartTimer(DateTime startTime, int periodInMinutes, bool isLeftGrid)
        {
            lock (_timerLock)
            {
                _timer?.Dispose();
                var dueTime = startTime - DateTime.UtcNow;
                _timer = new Timer(state => UpdateTimedData?.Invoke(isLeftGrid), null,
                    dueTime > TimeSpan.Zero ? dueTime : TimeSpan.Zero, TimeSpan.FromMinutes(periodInMinutes));
            }
        }

        public void StopTimer()
        {
            lock (_timerLock)
            {
                _timer?.Dispose();
                _timer = null;
            }
        }

        public void Dispose()
        {
            StopTimer();
            UnSubscribe();
        }
    }
}
