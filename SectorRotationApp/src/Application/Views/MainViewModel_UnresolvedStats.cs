/*
 * Resolves long and short performance statistics for heat-map entries and tracks when every basket
 * has finished each direction. The two Request methods sweep AllRealtimeHeatMapElements for keys
 * not yet flagged as calculated for their direction. The short update handler processes one
 * incoming grid result at a time. All three pass the heat-map entries for one ticker and pair to
 * RowPerformance.GetResults and store each result with trades in perfCounters or
 * perfCountersShort. Once a basket has enough distinct calculated time frames, it is marked
 * counted and a shared completion counter is bumped with Interlocked; when that counter reaches
 * basketCount, a one-shot flag is set and LongStatsComplete or ShortStatsComplete is raised.
 */
#region

using SectorRotationApp.Interfaces;
using SectorRotationApp.Providers.Calculation;
using SectorRotationApp.Shared.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Threading;

#endregion

namespace SectorRotationApp.Application.Views
{
    public partial class MainViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Recomputes long statistics for every heat-map key whose IsCalculated is false, passing
        /// MinTf and MaxTf straight to RowPerformance.GetResults as the time-frame range.
        /// </summary>
        public void RequestUnresolvedLongs(int MinTf, int MaxTf)
        {
            //debug
            TraceDebugVerbose($"completedPerformanceCount {completedPerformanceCount}  callCount {callCount}");

            // The matching keys are copied into a list first, so the set of keys to process is
            // fixed before any IsCalculated flags change inside the loop.
            foreach (var ttf in AllRealtimeHeatMapElements.Where(k => k.Key.IsCalculated == false).Select(k => k.Key).ToList())
            {
                // Gathers every heat-map entry for the same ticker and pair, across all time
                // frames and setups, into a new dictionary handed to GetResults.
                var setupElements = (from k in AllRealtimeHeatMapElements
                    .Where(k => k.Key.Ticker == ttf.Ticker && k.Key.Pair == ttf.Pair) select new {k.Key, k.Value}).ToDictionary(i=>i.Key, i=>i.Value);

                PerformanceStatistics statsEntry;
                // statsEntry stays null when no long statistics are stored yet for this key, and
                // that null is passed on to GetResults.
                perfCounters.TryGetValue(ttf, out statsEntry);

                // Differs from the short sweep's call only in passing true and in taking the
                // existing entry from perfCounters.
                var ResultLong = RowPerformance.GetResults(
                    _tempHeatMapElements[ttf],
                    setupElements,
                    testElements,
                    ttf.Ticker,
                    ttf.Pair,
                    ttf.TimeFrame,
                    true,
                    MinTf,
                    MaxTf,statsEntry);

                // Results are stored only when a basket exists for this ticker and pair; otherwise
                // they are dropped and the completion counter is not touched.
                var basket = baskets.FirstOrDefault(k => k.Ticker == ttf.Ticker && k.Pair == ttf.Pair);
                if (basket != null)
                {
                    foreach (var basketStats in ResultLong)
                    {
                        // Only results holding at least one trade are stored; a null result or a
                        // null Trades list fails the null-conditional check.
                        if (basketStats?.Trades?.Any() == true)
                        {
                            var checkDict = new TickerTimeFrame(ttf.Ticker, ttf.Pair, ttf.TimeFrame,
                                basketStats.SetupName, true);
                            // TryAdd fails when an equal key is already present; the stored key
                            // instance is then looked up so that its IsCalculated flag is the one
                            // set, and its value is replaced with the new statistics.
                            if (!perfCounters.TryAdd(checkDict, basketStats))
                            {
                                // Falls back to the freshly built key if no equal key is found in
                                // the dictionary.
                                checkDict = perfCounters.FirstOrDefault(k => k.Key.Equals(checkDict)).Key ?? checkDict;
                                checkDict.IsCalculated = true;
                                perfCounters[checkDict] = basketStats;
                            }
                        }

                        //per basket count over all setups
                        var countSetups = perfCounters.Where(k =>
                            k.Key.Ticker == ttf.Ticker && k.Key.Pair == ttf.Pair && k.Key.IsCalculated).Select(k => k.Key.TimeFrame).Distinct().ToList().Count;


                        // Counts the basket once. This needs callsCompleted above zero, at least
                        // that many distinct calculated time frames for the pair, and more than
                        // one fill attempt. Example: callsCompleted 3 with calculated keys on time
                        // frames 2, 4 and 4 gives countSetups 2, so the basket waits; a key on
                        // time frame 5 raises it to 3 and the basket is counted. The check runs
                        // for every result, including those without trades.
                        if (
                            basket.IsCounted == false 
                            && basket.callsCompleted > 0 
                            && countSetups >= basket.callsCompleted 
                            && basket.basketProviderFillTimeFrameAttempts > 1
                            )
                        {
                            // IsCounted is set before the increment so later results for the same
                            // basket cannot count it again.
                            basket.IsCounted = true;
                            Interlocked.Increment(ref _completedPerformanceCount);
                        }
                    }
                }
            }

            //debug
            TraceDebugVerbose($"_completedPerformanceCount {_completedPerformanceCount}   basketCount {basketCount}");

            // Checked once after the whole sweep; isPerformanceCompleted keeps the long completion
            // event from firing again while it stays true.
            if (isPerformanceCompleted == false && completedPerformanceCount >= basketCount)
            {
                isPerformanceCompleted = true;
                LongStatsComplete.Invoke("Completed", new EventArgs());
            }
        }

        /// <summary>
        /// Handles one short-side grid result. Unless the background token is cancelled, it derives
        /// a time-frame range from the basket's data flags, computes short statistics and updates
        /// perfCountersShort and the short completion count.
        /// </summary>
        private void Resultprovider_PerformanceShortUpdate(IGridRequestResult obj)
        {
            if (bgTokenSource.IsCancellationRequested == false)
            {

                var maxTf = 0;
                var minTF = 0;

                // Results with no grid entries or with 36 or fewer are not processed, but the
                // completion check below still runs.
                if (obj.GridCalcResults != null && obj.GridCalcResults.Count() > 36)
                {
                    var basket = baskets.Where(k => k.Ticker == obj.Ticker && k.Pair == obj.Pair).ToList()
                        .FirstOrDefault();

                    bool isMinSet = false;

                    if (basket == null)
                        return;

                    // minTF becomes the first index with sufficient data and maxTf the last.
                    // Example: flags false, true, true, false, true give minTF 1 and maxTf 4; with
                    // no true flags, both stay 0.
                    for (var u = 0; u < basket.hasSufficientBasketData.Length; u++)
                    {
                        if (basket.hasSufficientBasketData[u])
                        {
                            if (!isMinSet)
                            {
                                isMinSet = true;
                                minTF = u;
                            }
                            maxTf = u;
                        }
                    }

                    // Clamps the range to at most 10 and at least 7 in trader mode, and to 1
                    // through 7 otherwise. Example: in normal mode, 1 and 4 stay 1 and 4, while 2
                    // and 9 become 2 and 7.
                    if (IsInTraderMode)
                    {
                        maxTf = Math.Min(maxTf, 10);
                        minTF = Math.Max(minTF, 7);
                    }
                    else
                    {
                        maxTf = Math.Min(maxTf, 7);
                        minTF = Math.Max(minTF, 1);
                    }

                    var setupElements = (from k in AllRealtimeHeatMapElements.Where(k =>
                        k.Key.Ticker == obj.Ticker &&
                        k.Key.Pair == obj.Pair) select new {k.Key, k.Value}).ToDictionary(i=>i.Key, i=>i.Value);

                    
                    // No stored statistics are passed here, unlike the Request methods, which pass
                    // the existing entry for the key.
                    var results = RowPerformance.GetResults(obj.GridCalcResults, setupElements, testElements, obj.Ticker,
                        obj.Pair, obj.TimePeriod, false, minTF, maxTf, null);

                    if (basket != null)
                    {
                        foreach (var basketStats in results)
                        {
                            if (basketStats?.Trades?.Any() == true)
                            {
                                // Short keys use the constructor overload with a null argument
                                // before true, unlike the long key built in
                                // RequestUnresolvedLongs.
                                var checkDict = new TickerTimeFrame(obj.Ticker, obj.Pair, obj.TimePeriod,
                                    basketStats.SetupName, null, true);

                                if (!perfCountersShort.TryAdd(checkDict, basketStats))
                                {
                                    // On a collision, the stored key is found by matching ticker,
                                    // pair, setup and time frame rather than by Equals, and its
                                    // IsCalculatedShort flag is set.
                                    checkDict = perfCountersShort.Where(k =>
                                            k.Key.Ticker == obj.Ticker && k.Key.Pair == obj.Pair &&
                                            k.Key.Setup == basketStats.SetupName &&
                                            k.Key.TimeFrame == obj.TimePeriod)
                                        .FirstOrDefault().Key;
                                    checkDict.IsCalculatedShort = true;
                                    perfCountersShort[checkDict] = basketStats;
                                }
                            }

                            var countSetups = perfCountersShort.Where(k =>
                                k.Key.Ticker == obj.Ticker && k.Key.Pair == obj.Pair && k.Key.IsCalculatedShort).Select(k => k.Key.TimeFrame).Distinct().ToList().Count;
                                    

                            // Same counting rule as the long path, tracked separately through
                            // IsCountedShort and the short counter.
                            if (basket.IsCountedShort ==false && basket.callsCompleted > 0 && countSetups >= basket.callsCompleted && basket.basketProviderFillTimeFrameAttempts > 1)
                            {
                                basket.IsCountedShort = true;
                                Interlocked.Increment(ref _completedPerformanceCountShort);
                            }
                        }
                    }
                }

                

                // isPerformanceShortCompleted keeps ShortStatsComplete from firing again once the
                // short count has reached basketCount.
                if (isPerformanceShortCompleted == false && completedPerformanceCountShort >= basketCount)
                {
                    isPerformanceShortCompleted = true;
                    ShortStatsComplete.Invoke("Completed", new EventArgs());
                }
            }
            else
            {
                // When cancelled, the update still advances the short completion counter, without
                // calling GetResults or running the completion check.
                Interlocked.Increment(ref _completedPerformanceCountShort);
            }
        }

        /// <summary>
        /// Sweeps heat-map keys whose IsCalculatedShort is false and recomputes their short
        /// statistics. It mirrors RequestUnresolvedLongs but reads and writes perfCountersShort and
        /// the short completion counter.
        /// </summary>
        public void RequestUnResolvedShorts(int MinTf, int MaxTf)
        {
            TraceDebugVerbose($"completedPerformanceCount {completedPerformanceCountShort}  callCount {callCount}");

            // Also logs the long completion count and callCount as a run summary.
            TraceRunSummary($"COMPLETE completedPerformanceCount {completedPerformanceCount}  callCount {callCount}");

            // Unlike the long sweep, the keys are not copied to a list first, so the
            // IsCalculatedShort filter is evaluated as enumeration proceeds.
            foreach (var ttf in AllRealtimeHeatMapElements.Where(k => k.Key.IsCalculatedShort == false).Select(k => k.Key)
            )
            {


                var setupElements = (from k in AllRealtimeHeatMapElements.Where(k =>
                    k.Key.Ticker == ttf.Ticker &&
                    k.Key.Pair == ttf.Pair) select new {k.Key, k.Value}).ToDictionary(i => i.Key, i => i.Value);

                PerformanceStatistics statsEntry;
                // statsEntry stays null when no short statistics are stored yet for this key.
                perfCountersShort.TryGetValue(ttf, out statsEntry);

                var ResultShort = RowPerformance.GetResults(
                    _tempHeatMapElements[ttf], 
                    setupElements,
                    testElements, 
                    ttf.Ticker, 
                    ttf.Pair, 
                    ttf.TimeFrame, 
                    false, 
                    MinTf, 
                    MaxTf, 
                    statsEntry
                    );

                var basket = baskets.Where(k => k.Ticker == ttf.Ticker && k.Pair == ttf.Pair).ToList()
                    .FirstOrDefault();

                if (basket != null)
                {
                    foreach (var basketStats in ResultShort)
                    {
                        if (basketStats?.Trades?.Any() == true)
                        {
                            var checkDict = new TickerTimeFrame(ttf.Ticker, ttf.Pair, ttf.TimeFrame,
                                basketStats.SetupName, null, true);

                            if (!perfCountersShort.TryAdd(checkDict, basketStats))
                            {
                                checkDict = perfCountersShort.Where(k =>
                                        k.Key.Ticker == ttf.Ticker && k.Key.Pair == ttf.Pair &&
                                        k.Key.Setup == basketStats.SetupName &&
                                        k.Key.TimeFrame == ttf.TimeFrame)
                                    .FirstOrDefault().Key;
                                checkDict.IsCalculatedShort = true;
                                perfCountersShort[checkDict] = basketStats;
                            }

                        }

                        var countSetups = perfCountersShort.Where(k =>
                            k.Key.Ticker == ttf.Ticker && k.Key.Pair == ttf.Pair && k.Key.IsCalculatedShort).Select(k => k.Key.TimeFrame).Distinct().ToList().Count;

                        // Counts the basket toward short completion once, under the same
                        // conditions as the short update handler.
                        if (basket.callsCompleted > 0 && basket.IsCountedShort ==false && countSetups >= basket.callsCompleted && basket.basketProviderFillTimeFrameAttempts > 1)
                        {
                            basket.IsCountedShort = true;
                            Interlocked.Increment(ref _completedPerformanceCountShort);
                        }
                    }
                }
            }

            // Fires the short completion event only once, after the sweep, when the short count
            // has reached basketCount.
            if (isPerformanceShortCompleted == false && completedPerformanceCountShort >= basketCount)
            {
                isPerformanceShortCompleted = true;

                ShortStatsComplete.Invoke("Completed", new EventArgs());
            }
        }
    }
}
