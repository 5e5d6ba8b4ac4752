/*
 * Handles each grid calculation result coming back from the result provider. It drops results from
 * a cancelled run, from a different portfolio or with no elements, and it stamps row and column
 * positions before the real-time timer starts. It keeps one ConcurrentStack per canonical
 * ticker/pair/time-frame key in tempHeatMapElements. Later results for a stored key are filtered
 * down to material bar changes and merged into the top of the stack, and the merged element
 * becomes the key's real-time snapshot. Each return path decrements the outstanding-call counter,
 * and the full path ends with a progress update and a completion check, while ProcessWorkItems
 * hands a stored stack to background long and short calculations.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using SectorRotationApp.Interfaces;
using SectorRotationApp.Providers;
using SectorRotationApp.Shared.Code;
using SectorRotationApp.Shared.Models;
using PropertyChangedEventHandler = System.ComponentModel.PropertyChangedEventHandler;

namespace SectorRotationApp.Application.Views
{
    public partial class MainViewModel : INotifyPropertyChanged
    {
        #region private methods

        /// <summary>
        /// Result callback for one ticker/pair/time frame. Each return, early or normal, decrements
        /// _outstandingCalcCalls exactly once, so any added early return needs the same decrement
        /// to keep that count consistent with the calls still pending.
        /// </summary>
        private void Resultprovider_GridResultDataUpdate(IGridRequestResult obj)
        {
            Basket mainBasket = null;
            // Skip this run if the user has requested a refresh.
            if(bgTokenSource.IsCancellationRequested)
            {
                Interlocked.Decrement(ref _outstandingCalcCalls);
                System.Diagnostics.Trace.WriteLine($"Back after cancel Resultprovider_GridResultDataUpdate outstandingCalcCalls {_outstandingCalcCalls}  basketCount {basketCount}");
                return;
            }
            // callCount is a field and is recounted from the baskets' isCalled flags on every
            // callback that passes the cancel check.
            callCount = baskets.Count(k => k.isCalled);
            var test = baskets.Where(k => k.isCalled).Select(K => K.Ticker + " " + K.Pair).ToList();
            // Results for a portfolio other than the one being calculated are dropped; this null
            // check on LeftPortfolio also covers the later LeftPortfolio.Benchmark access in the
            // non-trader branch.
            if (LeftPortfolio == null || leftPortfolio.Id != calculationPortfolio.Id)
            {
                Interlocked.Decrement(ref _outstandingCalcCalls);
                TraceDebugVerbose($"Skipped callback due to portfolio mismatch. outstandingCalcCalls {_outstandingCalcCalls}");
                return;
            }

            var requestResult = obj;
            IList<HeatMapElement> heatmapElements = requestResult.GridCalcResults;
            if (heatmapElements == null)
            {
                Interlocked.Decrement(ref _outstandingCalcCalls);
                TraceDebugVerbose($"Skipped callback due to null return value. outstandingCalcCalls {_outstandingCalcCalls}");
                return;
            }
            string returnedTicker = requestResult.Ticker;
            int returnedTimeFrame = requestResult.TimePeriod;
            // A null or empty pair becomes an empty string, so it matches a basket whose Pair is
            // null, which is coalesced the same way in the search below.
            var returnedPairNorm = string.IsNullOrEmpty(requestResult.Pair) ? "" : requestResult.Pair;

            int lookBackLength = 0;
            // Only a Risk basket with the same ticker and normalized pair counts; when none
            // matches, mainBasket stays null and the merge and calculated-flag steps are skipped,
            // but progress and completion still run.
            mainBasket = baskets.FirstOrDefault(bsks => bsks.RpBasketType == BasketType.Risk
                                                        && bsks.Ticker == returnedTicker
                                                        && (bsks.Pair ?? "") == returnedPairNorm);
            var thisTickerTimeFrame = new TickerTimeFrame(returnedTicker, returnedPairNorm, returnedTimeFrame, string.Empty);
            // The key is resolved to its canonical form so the stored stacks, the real-time
            // dictionary and later lookups all share one key per ticker/pair/time frame.
            var tickerTimeFrame = ResolveCanonicalTimeFrameKey(thisTickerTimeFrame);
            var temp = heatmapElements.Count();
            if (temp > 0 && timerStarted)
            {
                if (AllRealtimeHeatMapElements.TryGetValue(tickerTimeFrame, out var heatmap))
                {
                    var tempTr = heatmap?.Row;
                }
            }
            if (mainBasket != null)
            {
                // Interlocked keeps this increment atomic against other callbacks; the response
                // for the display time frame is recorded together with the element count.
                Interlocked.Increment(ref mainBasket._isAllCalculated);
                MarkDisplayTimeFrameResponse(returnedTicker, returnedPairNorm, returnedTimeFrame, temp);
            }

            //Increment grid count reference
            int gridRow = Interlocked.Increment(ref _gridCountReference);
            // The first result of a pass (counter reaches 1) before the timer starts clears the
            // visible and real-time lists under gridLock, so a new grid does not keep rows from
            // the previous one.
            if (gridRow == 1 && !timerStarted)
            {
                lock (gridLock)
                {
                    visibleHeatMapElements = new List<HeatMapElement>();
                    realTimeHeatMapElements = new List<HeatMapElement>();
                }
            }

            var dates = string.Empty;
            int ctr = 1;
            // Every element gets the shared talrotroFunctions. Before the timer starts, elements
            // take this callback's row and a 1-based column, and ctr also advances on null
            // entries, so for [a, null, b] the columns are 1 and 3.
            foreach (var heatmapElement in heatmapElements)
            {
                if (heatmapElement != null)
                {
                    heatmapElement.TalrotroFunctions = talrotroFunctions;
                    if (!timerStarted)
                    {
                        heatmapElement.Row = gridRow;
                        heatmapElement.Column = ctr;
                    }
                    if (ctr == 1)
                    {
                        dates += heatmapElement.Ticker + " ";
                    }
                }
                ctr++;
            }

            //======================== MAKE CHANGES BEFORE THIS
            if (temp > 0 && mainBasket != null)
            {
                if (calculationPortfolio.IsLeftPortfolio != null)
                {
                    // First result for this key: the whole list becomes the stack. The
                    // ConcurrentStack constructor pushes in list order, so the list's last element
                    // sits on top and is what TryPeek returns.
                    if (!tempHeatMapElements.ContainsKey(tickerTimeFrame))
                    {
                        var once = new ConcurrentStack<HeatMapElement>(heatmapElements);
                        // If another callback added the key between the check and TryAdd, this
                        // result is only traced and is not merged.
                        if (!tempHeatMapElements.TryAdd(tickerTimeFrame, once))
                        {
                            System.Diagnostics.Trace.WriteLine($"Problem adding {requestResult.Ticker} TimePeriod {requestResult.TimePeriod} Current Period Count {_completionCount}", "INFO");
                        }
                        else
                        {
                            // Reset algo flags before building the real-time snapshot.
                            ResetAlgoScoreFlagsForTimeFrame(returnedTicker, returnedPairNorm, returnedTimeFrame);
                            // The list's last element becomes the real-time snapshot for the key.
                            UpdateRealTimeHeatMapElements(heatmapElements.Last(), tickerTimeFrame, mainBasket.LengthOfTradingDay);
                        }
                    }
                    else
                    {
                        // This TIME FRAME has already been added to the concurrent dictionary
                        var ar = tempHeatMapElements[tickerTimeFrame];

                        // The third newest stored bar is the reference date for selecting incoming
                        // bars; with fewer than three stored elements the result is null and this
                        // callback merges nothing.
                        var maxRow = FindThirdLargestByDate(ar);
                        if (maxRow != null)
                        {
                            // Both comparers come from GetDateComparer for the result's time
                            // period: the one built with true filters incoming bars against the
                            // reference date, the one built with false tests whether two dates
                            // fall in the same bar.
                            Func<DateTime, DateTime, bool> dateComparerFunc = SectorRotationApp.Shared.Code.Helpers.GetDateComparer(requestResult.TimePeriod, true);
                            Func<DateTime, DateTime, bool> bucketEquals = SectorRotationApp.Shared.Code.Helpers.GetDateComparer(requestResult.TimePeriod, false);

                            // newestAll is lazy and is evaluated once, by the loop below.
                            var newestAll = heatmapElements.Where(k => dateComparerFunc(k.ElementDate, maxRow.ElementDate));

                            // Upsert (merge) new elements into the existing stack tail.
                            // Build tail window view (descending order preserved)
                            var headWindow = ar.Take(Math.Max(6, 12)).ToList();

                            var appendCandidates = new List<HeatMapElement>();
                            // A cell is kept only if no earlier candidate shares its bar and
                            // IsMaterialBarChange reports a change against the stored bar it
                            // matches. When nothing in the twelve-entry window matches, the
                            // current real-time element is tried, so a bar just outside the window
                            // is still compared instead of being passed in as null.
                            foreach (var newCell in newestAll)
                            {
                                if (newCell == null) continue;
                                if (appendCandidates.Any(d => bucketEquals(d.ElementDate, newCell.ElementDate)))
                                {
                                    System.Diagnostics.Trace.WriteLine($"Duplicate Push Element {newCell.ElementDate.ToString("HH:mm:ss")} Element {newCell.Ticker} TimeFrame {thisTickerTimeFrame.TimeFrame}", "INFO");
                                    continue;
                                }
                                else
                                {
                                    // Find matching existing cell (to stay bucket-equal) for diff evaluation.
                                    var matchingExisting = headWindow.FirstOrDefault(h => h != null && bucketEquals(h.ElementDate, newCell.ElementDate));
                                    // Check the existing list of elements in the upsert window. It is possible the index is out of the current window
                                    if(matchingExisting == null && TryGetExistingRealtimeElement(returnedTicker, returnedPairNorm, returnedTimeFrame, out var headMap))
                                    {
                                        if (bucketEquals(headMap.ElementDate, newCell.ElementDate))
                                        {
                                            matchingExisting = headMap;
                                        }
                                    }
                                    if (!IsMaterialBarChange(matchingExisting, newCell, requestResult.TimePeriod))
                                    {
                                        TraceDebugVerbose($"Skipped non-material bar {returnedTicker} {returnedPairNorm} TF {returnedTimeFrame} {newCell.ElementDate:O}");
                                        continue;
                                    }
                                    else
                                    {
                                        appendCandidates.Add(newCell); // treat as update candidate
                                    }
                                }
                            }

                            // Append eligible cells if any.
                            if (appendCandidates.Count > 0)
                            {
                                // Preserve earlier semantic that we replace the most recent portion of the stack with the freshly computed tail slice.
                                // Build ordered collection of resulting head elements from captured snapshot (descending expected by consumer of TryPeek).
                                var snapshotHeads = ar.Take(Math.Max(appendCandidates.Count * 2, 6)).ToList();

                                // Detect whether we have evidence that at least some overlap exists (ahead-of-time candidate date matching head snapshot dates)
                                var hasOverlapEvidence = snapshotHeads.Count > 0 && appendCandidates.All(c => snapshotHeads.Any(h => h != null && h.ElementDate == c.ElementDate));

                                List<HeatMapElement> rebuiltHead;
                                HeatMapElement lastInserted = null;
                                // Rebuild keeps the stack depth. Each snapshot head whose date has
                                // a candidate is swapped for it (the last candidate wins per
                                // date), the same number of entries is popped, and the list is
                                // pushed reversed because PushRange puts the array's last item on
                                // top, restoring the top-first order.
                                if (hasOverlapEvidence)
                                {
                                    // REBUILD path: old heads replaced by fresh candidates
                                    var groupedByDate = appendCandidates
                                        .Where(k => k != null)
                                        .GroupBy(k => k.ElementDate)
                                        .ToDictionary(g => g.Key, g => g.Last());
                                    rebuiltHead = new List<HeatMapElement>(snapshotHeads.Count);
                                    foreach (var head in snapshotHeads)
                                    {
                                        if (head != null && groupedByDate.TryGetValue(head.ElementDate, out var cand))
                                            rebuiltHead.Add(cand); else rebuiltHead.Add(head);
                                    }
                                    // Remove snapshot heads
                                    for (int i = 0; i < snapshotHeads.Count; i++) ar.TryPop(out var _);
                                    // Push reconstructed ordering (most recent first)
                                    ar.PushRange(rebuiltHead.AsEnumerable().Reverse().ToArray());
                                    // The newest date in the rebuilt head, whether candidate or
                                    // old head, drives the snapshot update.
                                    lastInserted = rebuiltHead.Where(k => k != null).OrderBy(k => k.ElementDate).LastOrDefault();
                                }
                                else
                                {
                                    // PURE APPEND path: only the heads the candidates replace go
                                    PushAppendCandidates(ar, appendCandidates, dateComparerFunc, bucketEquals);
                                    // On this path the snapshot uses the last non-null candidate
                                    // in arrival order.
                                    lastInserted = appendCandidates.LastOrDefault(k => k != null);
                                }

                                if (lastInserted != null)
                                {
                                    // Algo flags are reset before the snapshot is replaced, in the
                                    // same order as on the first-result path.
                                    ResetAlgoScoreFlagsForTimeFrame(returnedTicker, returnedPairNorm, returnedTimeFrame);
                                    UpdateRealTimeHeatMapElements(lastInserted, tickerTimeFrame, mainBasket.LengthOfTradingDay);
                                }
                            }
                        }
                    }
                }
            }

            // Update status and collect results
            // Make the called status true
            if(mainBasket != null)
                TryMarkBasketCalculated(mainBasket, "GridResultCallback");
            //==================================================================


            /* ======================================================
             * Count the completed results and check for callback
             * ====================================================== */
            
            int NumElementsFound = 0;

            
            // NumElementsFound comes from the benchmark basket's date lists. In trader mode it is
            // the integer mean of the counts at index 10 and at the portfolio time period, e.g.
            // 100 and 51 give 75, with a missing index-10 list counted as zero. Otherwise it is
            // the portfolio time-period count alone, and it stays 0 without a benchmark.
            if (isInTraderMode)
            {
                if (LeftPortfolio != null
                    && !string.IsNullOrEmpty(LeftPortfolio.Benchmark)
                    && benchmarkBasket != null
                    && benchmarkBasket.allTimeFrameDates != null
                    && benchmarkBasket.allTimeFrameDates[LeftPortfolio.TimePeriod] != null)
                {
                    NumElementsFound = 0;
                    if (benchmarkBasket.allTimeFrameDates[10] != null)
                        NumElementsFound = benchmarkBasket.allTimeFrameDates[10].Count();

                    int portfolioTfDateCount = 0;
                    if (benchmarkBasket.allTimeFrameDates[LeftPortfolio.TimePeriod] != null)
                        portfolioTfDateCount = benchmarkBasket.allTimeFrameDates[LeftPortfolio.TimePeriod].Count();

                    NumElementsFound = ((portfolioTfDateCount) + NumElementsFound) / 2;
                }
            }
            else
            {   // !isInTraderMode
                if (!string.IsNullOrEmpty(LeftPortfolio.Benchmark)
                    && benchmarkBasket != null
                    && benchmarkBasket.allTimeFrameDates != null
                    && benchmarkBasket.allTimeFrameDates[LeftPortfolio.TimePeriod] != null)
                {
                    NumElementsFound = benchmarkBasket.allTimeFrameDates[LeftPortfolio.TimePeriod].Count();
                }
            }
            if(started)
            {
                TraceDebugVerbose(
                    $"Results Back After {requestResult.Ticker} TimePeriod {requestResult.TimePeriod} " +
                    $"_completionCount {_completionCount} started {started} outstandingCalcCalls {outstandingCalcCalls}");
            }

            // Calculate the percentage complete
            if (!timerStarted)
            {
                int expectedTarget = GetExpectedCompletionTarget();
                // Progress text is set on the UI thread through the dispatcher. With at most 40
                // baskets it updates on every callback; with more it updates on every third
                // completion and near the end, e.g. target 60 gives 3, 6, … and then every count
                // from 57 on. Nothing is posted once the timer has started.
                if (basketCount <= 40 || (basketCount > 40 && (_completionCount % 3 == 0 || _completionCount >= expectedTarget - 3)))
                {
                    _dispatcher.BeginInvoke((Action)(() =>
                    {
                        CompPct = $"{_completionCount} of {expectedTarget}";
                    }), DispatcherPriority.Normal);
                }
            }
            // The decrement comes before the completion check so this call no longer counts as
            // outstanding when readiness is evaluated.
            Interlocked.Decrement(ref _outstandingCalcCalls);
            TryCompleteGridIfReady("CalculationsFinished");
        }

        /// <summary>
        /// The stored heads from the oldest candidate's bar on are lifted: those a candidate
        /// replaces (same bar date) go, the others go back with the candidates in date order, so
        /// the newest bar ends on top of the stack.
        /// </summary>
        private void PushAppendCandidates(ConcurrentStack<HeatMapElement> ar, List<HeatMapElement> appendCandidates, Func<DateTime, DateTime, bool> dateComparerFunc, Func<DateTime, DateTime, bool> bucketEquals)
        {
            // Min throws on an empty list, so this relies on the caller passing at least one
            // candidate. Lifting stops at the first head the filter rejects, at a null head, or
            // when the stack is empty.
            var oldestCandidate = appendCandidates.Min(k => k.ElementDate);
            var liftedHeads = new List<HeatMapElement>();
            while (ar.TryPeek(out var head) && head != null && dateComparerFunc(head.ElementDate, oldestCandidate) && ar.TryPop(out head))
            {
                liftedHeads.Add(head);
            }
            // Sorting ascending before PushRange leaves the newest date on top; a lifted head in
            // the same bar as any candidate is dropped, so the candidate replaces it instead of
            // sitting beside it.
            ar.PushRange(liftedHeads.Where(h => !appendCandidates.Any(c => bucketEquals(c.ElementDate, h.ElementDate))).Concat(appendCandidates).OrderBy(k => k.ElementDate).ToArray());
        }

        /// <summary>
        /// Finds the third largest HeatMapElement  by date from an enumerable of <see cref="HeatMapElement"/>
        /// </summary>
        /// <param name="elements">IEnumerable&lt;HeatMapElement&gt; list to be acted upon</param>
        /// <example>
        /// Given a list of elements from a heatmap with these dates:
        /// 01/22/2022
        /// 01/23/2022
        /// 01/24/2022
        /// 01/25/2022
        /// 
        /// This function returns the date "01/23/2022"
        /// </example>
        private HeatMapElement FindThirdLargestByDate(IEnumerable<HeatMapElement> elements)
        {
            // Keeps the three newest dates in one pass, shifting slots down whenever a larger date
            // appears; a date equal to the current maximum falls into a lower slot. Elements must
            // be non-null because ElementDate is read directly.
            HeatMapElement maxRow = null;
            HeatMapElement secondMaxRow = null;
            HeatMapElement thirdMaxRow = null;

            foreach (var element in elements)
            {
                if (maxRow == null || element.ElementDate > maxRow.ElementDate)
                {
                    thirdMaxRow = secondMaxRow;
                    secondMaxRow = maxRow;
                    maxRow = element;
                }
                else if (secondMaxRow == null || element.ElementDate > secondMaxRow.ElementDate)
                {
                    thirdMaxRow = secondMaxRow;
                    secondMaxRow = element;
                }
                else if (thirdMaxRow == null || element.ElementDate > thirdMaxRow.ElementDate)
                {
                    thirdMaxRow = element;
                }
            }

            return thirdMaxRow;
        }

        private void UpdateRealTimeHeatMapElements(HeatMapElement element, TickerTimeFrame thisTickerTimeFrame, TimeSpan DayLength)
        {
            // Passing the day time length along to support A/T
            element.LengthOfTradingDay = DayLength;
            var canonicalKey = ResolveCanonicalTimeFrameKey(thisTickerTimeFrame);
            // Newness is checked before the write because the indexer assignment both adds and
            // replaces.
            bool isNewInDictionary = !_allRealtimeHeatMapElements.ContainsKey(canonicalKey);
            _allRealtimeHeatMapElements[canonicalKey] = element;
            // The matching display row is synced on every update, not only for new keys.
            SyncDisplayRowFromRealtimeSnapshot(element, canonicalKey);
            // Only notify for a new ticker/timeframe combination that is already shown in the real-time rows.
            if (isNewInDictionary && realTimeHeatMapElements != null && realTimeHeatMapElements.Any(e => 
                e != null && 
                e.Ticker == canonicalKey.Ticker && 
                TickerTimeFrame.NormalizePair(e.Pair) == TickerTimeFrame.NormalizePair(canonicalKey.Pair)))
            {
                // The notification is queued on the UI dispatcher at Background priority, so it
                // runs after pending higher-priority work.
                _dispatcher.BeginInvoke((Action)(() =>
                {
                    OnPropertyChanged(nameof(AllRealtimeHeatMapElements));
                }), DispatcherPriority.Background);
            }
        }
        #endregion

        #region UpdateValue

        /// <summary>
        /// Stored elements are snapshotted into a list in top-first order; a missing key or an
        /// empty stack means no calculation. Settings are chosen by asset class, time frame and the
        /// relative flag.
        /// </summary>
        private void ProcessWorkItems(Basket completedBasket, TickerTimeFrame tickerTimeFrame)
        {
            if (!tempHeatMapElements.TryGetValue(tickerTimeFrame, out var stockCollection))
            {
                return;
            }
            List<HeatMapElement> originalElements = stockCollection.ToList();
            if(!originalElements.Any())
            {
                return;
            }

            var settings = SettingsSelector.SelectCorrectSettings(completedBasket.assetClass.Id, tickerTimeFrame.TimeFrame, completedBasket.isRelative);

            // The long calculation receives the original element objects, the same ones still held
            // in the stack.
            PerformLongCalculation(settings, originalElements, tickerTimeFrame);

            // copies keep the short calculation from touching the displayed elements
            var currentElements = originalElements
                .Select(k => k.ShallowCopy())
                .ToList();

            PerformShortCalculation(settings, currentElements, tickerTimeFrame);

        }

        // Background mode to offload HUGE historic calc with no deltas
        private void PerformLongCalculation(SettingsClass settings, List<HeatMapElement> stockElements, TickerTimeFrame tickerTimeFrame)
        {
            // Queues the work object on the thread pool and returns at once. The object carries
            // the settings, grey-candle look-back, element list, time frame and pair as fields for
            // DoLongCalculationWork.
            ThreadPool.QueueUserWorkItem(new CalculatePerformanceWork { currentSettings = settings, greyCandlesLookBack = settings.greyCandlesLookBack, stockElements = stockElements, timePeriod = tickerTimeFrame.TimeFrame, pair = tickerTimeFrame.Pair }.DoLongCalculationWork);
        }

        // Quick calc mode for Live deltas
        private void PerformShortCalculation(SettingsClass settings, List<HeatMapElement> stockElements, TickerTimeFrame tickerTimeFrame)
        {
            // Same pattern as the long calculation. The two are queued independently, so which one
            // finishes first is not fixed.
            ThreadPool.QueueUserWorkItem(new CalculatePerformanceShortWork { currentSettings = settings, greyCandlesLookBack = settings.greyCandlesLookBack, stockElements = stockElements, timePeriod = tickerTimeFrame.TimeFrame, pair = tickerTimeFrame.Pair }.DoShortCalculationWork);
        }
        #endregion
    }
}
