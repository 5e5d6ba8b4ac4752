/*
 * Decides when a sector-rotation calculation run is finished, and also holds the bindable
 * view-model properties that the main window reads. Completion checks run in a fixed order: the
 * run must not have started finalising, all requests must be sent, no calc calls may be
 * outstanding, and the completion count must reach the expected target. When no numerator baskets
 * remain, the no-numerator path runs instead. Stalled numerators are resolved in one of three
 * ways: marked calculated, partially completed from the frames that arrived, or removed from the
 * denominator through `_basketCount`. The completion paths share the `started` flag, the `timer`,
 * the completion and basket counters, the display-time-frame dictionaries and the heat-map
 * collections. The properties mostly store a backing field and raise `PropertyChanged`, and some
 * also push their value into the cached `PeriodSettings`.
 */
using SectorRotationApp.Application.Views;
using SectorRotationApp.Shared.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Talrotrolp.TerminalApiEx;
using CommonServiceLocator;
using Unity;
using System.Timers;
using System.Windows.Controls;
using MessageBox = System.Windows.MessageBox;
using System.Xml.Serialization;
using Microsoft.VisualBasic.FileIO;
using System.Windows.Documents;
using System.Windows.Xps.Packaging;
using System.Windows.Xps;

namespace SectorRotationApp.Application.Views
{
    public partial class MainViewModel : INotifyPropertyChanged
    {
        #region Completion / stall helpers

        /// <summary>
        /// Checks run in order and the first failing check returns. With an expected target of 5, a
        /// `completionCount` of 4 returns at the count check, and a count of 5 with no calc calls
        /// in flight goes on to finalise the grid.
        /// </summary>
        private void TryCompleteGridIfReady(string source)
        {
            // Once either completion path sets `started`, every later call stops here while it
            // stays true, so `FinaliseGrid` or `NotEnuffData` is not reached twice.
            if (started) return;

            if (!isAllRequested) return;

            var expectedTarget = GetExpectedCompletionTarget();
            // A target of zero or below means there are no numerator baskets left to count
            // against, so the no-numerator path makes the decision and this method returns
            // whatever that path does.
            if (expectedTarget <= 0)
            {
                TryCompleteWhenNoNumeratorsRemain(source);
                return;
            }

            // A calc call still in flight may raise `completionCount` or change the target, so
            // completion is deferred. A later call must retry; nothing here schedules one.
            if (GetOutstandingCalcCallsSafe() >= 1)
            {
                return;
            }

            if (completionCount < expectedTarget)
            {
                return;
            }

            // This flag is set before the timer teardown and `FinaliseGrid`, so a call that
            // arrives while they run returns at the first check.
            started = true;

            TraceRunSummary(string.Format(
                "Finished [{0}] callCount {1} CompletionCount {2} ExpectedTarget {3} isAllRequested {4} NumberOfBaskets {5} Timer {6} outstandingCalcCalls {7}",
                source, callCount, completionCount, expectedTarget, isAllRequested, basketCount, timerStarted, outstandingCalcCalls));

            try
            {
                // The `Elapsed` handler is detached before stopping, so `OnTimedEvent` is no
                // longer wired to this timer. The field is nulled and `timerCreated` cleared so
                // that code checking either one sees no timer.
                if (timer != null)
                {
                    timer.Elapsed -= OnTimedEvent;
                    timer.Stop();
                    timer = null;
                }

                timerCreated = false;
            }
            catch (Exception exc)
            {
                // A teardown failure is only traced, so the grid is still finalised after an
                // exception here.
                Trace.WriteLine(exc.Message, "ERROR");
            }

            FinaliseGrid(source);
        }

        private bool IsPortfolioRunExhausted()
        {
            // True when no numerator baskets remain to process and at least one completion has been counted.
            return GetExpectedCompletionTarget() == 0 && completionCount >= 1;
        }

        // Preconditions shared by NotEnuffData paths; used when there are no eligible numerators left.
        private bool CanCompleteWithNoNumerators(string source, out string blockReason)
        {
            // `blockReason` stays null only when the method returns true. Each false return names
            // the first check that failed, for example "started" before "expectedTarget>0".
            blockReason = null;

            if (started)
            {
                blockReason = "started";
                return false;
            }

            if (GetExpectedCompletionTarget() > 0)
            {
                blockReason = "expectedTarget>0";
                return false;
            }

            if (GetOutstandingCalcCallsSafe() >= 1)
            {
                blockReason = "outstandingCalcCalls";
                return false;
            }

            // Outstanding requests block completion only while the run is not exhausted. With
            // target 0, `completionCount` 3 and `outstandingRequests` 2, this check passes because
            // at least one completion was counted.
            if (!IsPortfolioRunExhausted()
                && outstandingRequests > 0)
            {
                blockReason = "outstandingRequests";
                return false;
            }

            // If requests are not all sent, at least one counted completion is needed. By this
            // point the target is 0, so a count of 1 or more also means the run is exhausted.
            if (!isAllRequested && completionCount < 1)
            {
                blockReason = "notAllRequested";
                return false;
            }

            return true;
        }

        private void TryCompleteWhenNoNumeratorsRemain(string source)
        {
            // Classify why completion is deferred instead of waiting silently.
            if (!CanCompleteWithNoNumerators(source, out string blockReason))
            {
                // The target is read again here, so a block for "expectedTarget>0" is normally not
                // traced because the target is still above zero. The other reasons are logged with
                // the counters that caused them.
                if (GetExpectedCompletionTarget() == 0
                    && blockReason != null)
                {
                    TraceCompletionInfo(string.Format(
                        "No numerators remain deferred [{0}] reason {1} completionCount {2} outstandingRequests {3} isAllRequested {4}",
                        source, blockReason, completionCount, outstandingRequests, isAllRequested));
                }

                return;
            }

            // This is the same one-shot guard as the grid path. `started` is set before teardown
            // so any call arriving during `NotEnuffData` returns early.
            started = true;
            TraceRunSummary(string.Format(
                "No numerators remain [{0}] completionCount {1} outstandingCalcCalls {2} outstandingRequests {3}",
                source, completionCount, outstandingCalcCalls, outstandingRequests));

            // The timer teardown matches the grid path: detach `OnTimedEvent`, stop, null the
            // field and clear `timerCreated`, tracing any exception without stopping.
            try
            {
                if (timer != null)
                {
                    timer.Elapsed -= OnTimedEvent;
                    timer.Stop();
                    timer = null;
                }

                timerCreated = false;
            }
            catch (Exception exc)
            {
                Trace.WriteLine(exc.Message, "ERROR");
            }

            // With no numerators left, the run ends through `NotEnuffData` instead of
            // `FinaliseGrid`.
            NotEnuffData(source);
        }

        private static bool HasPartialNumeratorHistory(Basket basket)
        {
            // Only numerator baskets can have partial history. A null or non-numerator basket
            // returns false, so the exclusion check that relies on this never excludes one.
            if (basket == null || basket.RpBasketType != BasketType.Numerator)
            {
                return false;
            }

            // Any processable time frame or any received callback — partial data viable.
            return CountProcessableTimeFrames(basket) > 0
                   || GetBasketReceivedFrameCount(basket) > 0;
        }

        /// <summary>Numerators are excluded only once retries are exhausted and no partial history exists.</summary>
        private bool ShouldExcludeNumeratorForInsufficientPriceData(Basket basket, int requestsBeforeDecrement)
        {
            // `requestsBeforeDecrement` is the request count read before it is lowered. A value of
            // 2 or more means a retry remains; 1, 0 or negative falls through to the history
            // check.
            if (basket == null || basket.RpBasketType != BasketType.Numerator)
            {
                return false;
            }

            // Retries not exhausted — keep going.
            if (requestsBeforeDecrement > 1)
            {
                // Example: with 2 requests left this returns false. With 1 left, no processable
                // frame and no received callback, the numerator may be excluded. With 1 left and
                // one callback received, it is kept.
                return false;
            }

            // Exhausted retries with no history — allow exclusion (unblock denominator gate).
            return !HasPartialNumeratorHistory(basket);
        }

        // Usable time frames for basket-level aggregate status (not full DisplayTimeFrame row completion).
        private static int CountProcessableTimeFrames(Basket basket)
        {
            // If any of the four flag arrays is null, no frame can be judged, so the count is 0.
            if (basket?.hasSufficientBasketData == null
                || basket.hasSufficientBenchCcyData == null
                || basket.hasSufficientBenchData == null
                || basket.hasSufficientCurrencyData == null)
            {
                return 0;
            }

            // The basket-data array sets the frame count. The other three arrays must be at least
            // as long, or the indexing below throws.
            var frames = basket.hasSufficientBasketData.Length;
            var count = 0;
            for (var d = 0; d < frames; d++)
            {
                // A frame counts only when all four flags are true at that index. Basket flags
                // [T,T,F] with the other arrays all true gives 2.
                if (basket.hasSufficientBasketData[d]
                    && basket.hasSufficientBenchCcyData[d]
                    && basket.hasSufficientBenchData[d]
                    && basket.hasSufficientCurrencyData[d])
                {
                    count++;
                }
            }

            return count;
        }

        // Grid column the user is viewing (intraday vs daily differ — unlike basket.isAllCalculated).
        private int GetDisplayTimeFrame()
        {
            // The left portfolio's period takes precedence, then the calculation portfolio's, and
            // period 3 is used when neither exists.
            if (LeftPortfolio != null)
            {
                return LeftPortfolio.TimePeriod;
            }

            return CalculationPortfolio?.TimePeriod ?? 3;
        }

        // Case-insensitive basket identity; BLP may return FOREX/eurusd while DB/user uses Forex/EURUSD.
        private static string GetTickerPairKey(string ticker, string pair)
        {
            // Null ticker or pair becomes an empty string before the key is built, so the key
            // builder always receives two strings.
            return MtfTickerPairKey(ticker ?? string.Empty, pair ?? string.Empty);
        }

        private string GetTickerPairKey(Basket basket)
        {
            // A null basket yields an empty key, which both "seen" checks below treat as not
            // recorded.
            return basket != null ? GetTickerPairKey(basket.Ticker, basket.Pair) : string.Empty;
        }

        private void MarkDisplayTimeFrameResponse(string ticker, string pair, int returnedPeriod, int returnedCount)
        {
            // Only responses for the period currently on display, with at least one returned row,
            // are recorded. A response for another period, or with a zero count, leaves tracking
            // unchanged.
            if (returnedPeriod != GetDisplayTimeFrame() || returnedCount <= 0)
            {
                return;
            }

            var key = GetTickerPairKey(ticker, pair);
            // Indexer assignment overwrites a key that is already there, so repeated responses for
            // one basket do not throw. Both dictionaries are written together here.
            _displayTfResponseSeen[key] = true;
            _displayTfReturnedData[key] = true;
        }

        private bool HasDisplayTimeFrameResponseSeen(Basket basket)
        {
            var key = GetTickerPairKey(basket);
            // Presence of the key is what matters; the stored value is not read.
            return !string.IsNullOrEmpty(key) && _displayTfResponseSeen.ContainsKey(key);
        }

        // False when no positive response was recorded for DisplayTimeFrame.
        private bool HasDisplayTimeFrameReturnedData(Basket basket)
        {
            var key = GetTickerPairKey(basket);
            return !string.IsNullOrEmpty(key) && _displayTfReturnedData.ContainsKey(key);
        }

        private void ResetDisplayTimeFrameTracking()
        {
            // Both dictionaries are cleared together, so no key recorded earlier counts as seen or
            // as having returned data afterwards.
            _displayTfResponseSeen.Clear();
            _displayTfReturnedData.Clear();
        }

        // Is the grid column the user is viewing usable for this basket?
        private bool IsDisplayTimeFrameProcessable(Basket basket)
        {
            if (basket == null)
            {
                return false;
            }

            // The display time frame is used directly as an array index. An index outside the
            // arrays, such as 8 against arrays of length 7, returns false instead of throwing.
            var displayTf = GetDisplayTimeFrame();
            if (basket.hasSufficientBasketData == null
                || basket.hasSufficientBenchCcyData == null
                || basket.hasSufficientBenchData == null
                || basket.hasSufficientCurrencyData == null
                || displayTf < 0
                || displayTf >= basket.hasSufficientBasketData.Length)
            {
                return false;
            }

            // Example: with display frame 3 and all four flags true at index 3 the basket is
            // usable. One false flag at that index makes it unusable, even if other frames are
            // complete.
            return basket.hasSufficientBasketData[displayTf]
                   && basket.hasSufficientBenchCcyData[displayTf]
                   && basket.hasSufficientBenchData[displayTf]
                   && basket.hasSufficientCurrencyData[displayTf];
        }

        /// <summary>True when DisplayTimeFrame produced a grid row cell (not just worker calc / MTF heatmap).</summary>
        private bool BasketHasDisplayTimeFrameHeatMap(Basket basket)
        {
            // With no heat-map store or no basket there is no row to find.
            if (basket == null || tempHeatMapElements == null)
            {
                return false;
            }

            var pair = basket.Pair ?? string.Empty;
            // The lookup key is the basket ticker, the pair with null read as empty, the current
            // display time frame and an empty string. An entry is found only under an equal key.
            var key = new TickerTimeFrame(basket.Ticker, pair, GetDisplayTimeFrame(), "");
            // A stack that exists but is empty counts as no row.
            return tempHeatMapElements.TryGetValue(key, out var stack)
                   && stack != null
                   && !stack.IsEmpty;
        }

        // Exclude a still-uncalled numerator from the portfolio denominator when it has no grid row.
        private bool MarkBasketHandledWithoutGridRow(Basket basket, string reason)
        {
            // Only uncalculated numerators can be handled here. A basket that is already
            // calculated returns false, so the basket count is decremented at most once per basket
            // through this method.
            if (basket == null || basket.RpBasketType != BasketType.Numerator)
            {
                return false;
            }

            // The check-and-set runs under the basket lock that `TryMarkBasketCalculated` also
            // takes, so one basket cannot be both counted as complete and removed from the
            // denominator by these two methods.
            lock (basket)
            {
                if (basket.isCalculated)
                {
                    return false;
                }

                // Setting `isCalculated` and `isCalled` stops the completion paths from counting
                // this basket later. Decrementing `_basketCount` shrinks the denominator instead
                // of raising the completion count.
                basket.isCalculated = true;
                basket.isCalled = true;
                Interlocked.Decrement(ref _basketCount);

                TraceRunSummary(string.Format(
                    "Handled without grid row [{0}] {1} {2} displayTf {3} completionCount {4} basketCount {5} expectedTarget {6}",
                    reason, basket.Ticker, basket.Pair ?? string.Empty, GetDisplayTimeFrame(),
                    _completionCount, _basketCount, GetExpectedCompletionTarget()));
                return true;
            }
        }

        // Timeframes the portfolio expects BLP to return (trader mode 3–10, otherwise 1–7).
        // Used with isAllCalculated only — NOT DisplayTimeFrameProcessable or CountProcessableTimeFrames.
        private int GetPortfolioExpectedTimeFrameCount()
        {
            // With no cached period list there are no expected frames.
            if (pBase == null)
            {
                return 0;
            }

            // The bounds are inclusive and null entries are skipped. For periods 1 to 10, trader
            // mode counts 8 (periods 3–10) and the default counts 7 (periods 1–7).
            if (isInTraderMode)
            {
                return pBase.Count(k => k != null
                                        && k.periodNumber >= 3
                                        && k.periodNumber <= 10);
            }

            return pBase.Count(k => k != null
                                    && k.periodNumber >= 1
                                    && k.periodNumber <= 7);
        }

        // Distinct (ticker,pair) snapshots in AllRealtimeHeatMapElements — independent of isAllCalculated counter races.
        private int CountRealtimeMtfSnapshotsForBasket(Basket basket)
        {
            if (basket == null || AllRealtimeHeatMapElements == null)
            {
                return 0;
            }

            // The ticker is compared with `==`, which is ordinal and case-sensitive, and a null
            // pair is read as empty on both sides.
            var pair = basket.Pair ?? string.Empty;
            return AllRealtimeHeatMapElements.Count(kvp => kvp.Key != null
                                                            && kvp.Key.Ticker == basket.Ticker
                                                            && (kvp.Key.Pair ?? string.Empty) == pair);
        }

        /// <summary>
        /// A basket's own fill results take precedence over the portfolio-wide count: filled frames
        /// minus errored frames, then processable frames after more than one fill attempt, then the
        /// portfolio expectation.
        /// </summary>
        private int GetBasketRequiredFrameCount(Basket basket)
        {
            if (basket == null)
            {
                return 0;
            }

            var portfolioExpected = GetPortfolioExpectedTimeFrameCount();
            if (basket.isRelative)
            {
                // Example: 7 filled and 2 errored relative frames require 5. More errors than
                // fills floors at 0, which callers treat as "no working frames".
                if (basket.filledTimeFrameCountRelative > 0)
                {
                    return Math.Max(0, basket.filledTimeFrameCountRelative - basket.errorTimeFrameCountRelative);
                }

                // After repeated relative attempts with nothing filled, at least 1 frame is
                // required even when none is processable. The non-relative branch falls back to
                // the portfolio count instead.
                if (basket.basketProviderFillTimeFrameAttemptsRelative > 1)
                {
                    return Math.Max(CountProcessableTimeFrames(basket), 1);
                }

                return portfolioExpected;
            }

            if (basket.filledTimeFrameCount > 0)
            {
                return Math.Max(0, basket.filledTimeFrameCount - basket.errorTimeFrameCount);
            }

            // Example: 2 attempts, 0 filled and 4 processable frames require 4. With 0
            // processable, the requirement falls back to the portfolio expectation, such as 7.
            if (basket.basketProviderFillTimeFrameAttempts > 1)
            {
                var processable = CountProcessableTimeFrames(basket);
                return processable > 0 ? processable : portfolioExpected;
            }

            return portfolioExpected;
        }

        /// <summary>
        /// Fill counts as ready after more than one provider attempt or once any frame is filled.
        /// Relative baskets use the relative counters.
        /// </summary>
        private static bool IsBasketFillReadyForCompletion(Basket basket)
        {
            if (basket == null)
            {
                return false;
            }

            if (basket.isRelative)
            {
                return basket.basketProviderFillTimeFrameAttemptsRelative > 1
                       || basket.filledTimeFrameCountRelative > 0;
            }

            return basket.basketProviderFillTimeFrameAttempts > 1
                   || basket.filledTimeFrameCount > 0;
        }

        // Looser than IsBasketFillReadyForCompletion: also accepts baskets whose callbacks already arrived.
        private static bool IsBasketFillReadyForStallResolution(Basket basket)
        {
            return IsBasketFillReadyForCompletion(basket)
                   || GetBasketReceivedFrameCount(basket) > 0;
        }

        private static bool IsForceStallResolution(string source)
        {
            // Example: a source of "TimerStallForce" or "force-check" selects forced resolution; a
            // null or empty source never does.
            return !string.IsNullOrEmpty(source)
                   && source.IndexOf("Force", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Callback/worker count anchor.
        private static int GetBasketReceivedFrameCount(Basket basket)
        {
            if (basket == null)
            {
                return 0;
            }

            // This takes the larger of the worker counter and the callback counter, floored at 0.
            // Counters of 3 and 5 give 5, and two negative counters give 0.
            return Math.Max(0, Math.Max(basket.isAllCalculated, basket.callsCompleted));
        }

        // Marks a numerator as calculated once its required time frames, display row and MTF snapshots are in place.
        private bool TryMarkBasketCalculated(Basket basket, string source, int? requiredOverride = null, int? mtfRequiredOverride = null)
        {
            // A null basket, a non-numerator or an already calculated basket returns false at
            // once, so these never increment `_completionCount`.
            if (basket == null
                || basket.RpBasketType != BasketType.Numerator
                || basket.isCalculated)
            {
                return false;
            }

            // Passing either override switches readiness to the looser stall check. The stall path
            // passes both overrides.
            if (requiredOverride == null && mtfRequiredOverride == null)
            {
                // Normal path — full fill handshake required.
                if (!IsBasketFillReadyForCompletion(basket))
                {
                    return false;
                }
            }
            else
            {
                // Stall recovery — callbacks may exist while fill bookkeeping still reads 0.
                if (!IsBasketFillReadyForStallResolution(basket))
                {
                    return false;
                }
            }

            // The worker counter `isAllCalculated`, not the larger received count, must reach the
            // requirement. A required count of 0 or less never completes a basket here.
            var required = requiredOverride ?? GetBasketRequiredFrameCount(basket);
            if (required <= 0 || basket.isAllCalculated < required)
            {
                return false;
            }

            // DisplayTimeFrame row must exist.
            if (!BasketHasDisplayTimeFrameHeatMap(basket))
            {
                return false;
            }

            // The snapshot requirement defaults to the frame requirement. Example: required 5 and
            // `isAllCalculated` 5 with 4 snapshots is deferred and traced; 5 snapshots pass.
            var mtfRequired = mtfRequiredOverride ?? required;
            var mtfSnapshots = CountRealtimeMtfSnapshotsForBasket(basket);
            if (mtfSnapshots < mtfRequired)
            {
                TraceCompletionInfo(string.Format(
                    "Deferring basket calculated [{0}] {1} {2} mtfSnapshots {3} mtfRequired {4} required {5} isAllCalculated {6} filled {7} attempts {8} processableTf {9}",
                    source, basket.Ticker, basket.Pair ?? string.Empty, mtfSnapshots, mtfRequired, required,
                    basket.isAllCalculated, basket.filledTimeFrameCount, basket.basketProviderFillTimeFrameAttempts,
                    CountProcessableTimeFrames(basket)));
                return false;
            }

            // The checks above run without the lock, so `isCalculated` is tested again under it.
            // Only the first caller increments `_completionCount` for this basket.
            lock (basket)
            {
                if (basket.isCalculated)
                {
                    return false;
                }

                basket.isCalculated = true;
                Interlocked.Increment(ref _completionCount);

                var note = string.Format(
                    "Marked basket calculated [{0}] {1} {2} required {3} mtfSnapshots {4} isAllCalculated {5} filled {6} attempts {7} completionCount {8} expectedTarget {9}",
                    source, basket.Ticker, basket.Pair ?? string.Empty, required, mtfSnapshots, basket.isAllCalculated,
                    basket.filledTimeFrameCount, basket.basketProviderFillTimeFrameAttempts, _completionCount,
                    GetExpectedCompletionTarget());
                // Sources containing "Stall", including the "-StallPartial" suffix the stall path
                // appends, are logged to the run summary; all others go to the per-basket log.
                if (source.IndexOf("Stall", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    TraceRunSummary(note);
                }
                else
                {
                    TracePerBasketCompletion(note);
                }

                return true;
            }
        }

        // Stall path: progress-based — complete what arrived when MTF covers the received work.
        private bool TryMarkBasketCalculatedAtStall(Basket basket, string source)
        {
            // Only uncalculated numerators whose fill is ready, or that have any callback, are
            // considered.
            if (basket == null
                || basket.RpBasketType != BasketType.Numerator
                || basket.isCalculated
                || !IsBasketFillReadyForStallResolution(basket))
            {
                return false;
            }

            var required = GetBasketRequiredFrameCount(basket);
            var received = GetBasketReceivedFrameCount(basket);
            // Already every callback home — normal path can evaluate it.
            if (required <= 0 || received <= 0 || received >= required)
            {
                return false;
            }

            // Defer until callback counter aligns with the worker counter.
            if (basket.isAllCalculated != basket.callsCompleted)
            {
                TraceCompletionInfo(string.Format(
                    "Stall waiting callbacks [{0}] {1} isAllCalculated {2} callsCompleted {3} required {4}",
                    source, basket.Ticker, basket.isAllCalculated, basket.callsCompleted, required));
                return false;
            }

            // No display row for this numerator — close it and let the run finalize.
            if (!BasketHasDisplayTimeFrameHeatMap(basket))
            {
                TraceRunSummary(string.Format(
                    "Stall without display row [{0}] {1} received {2} required {3}",
                    source, basket.Ticker, received, required));
                // With no display row, the basket leaves the denominator through `_basketCount`
                // instead of raising the completion count.
                return MarkBasketHandledWithoutGridRow(
                    basket,
                    source + "-StallNoDisplayHeatmap");
            }

            var mtfSnapshots = CountRealtimeMtfSnapshotsForBasket(basket);
            // The requirement is lowered to what arrived. The snapshot requirement is the lower of
            // that and the snapshot count, but never below 1.
            var effectiveRequired = received;
            // Example: 4 received with 2 snapshots requires 2; with 6 snapshots it requires 4;
            // with 0 snapshots it requires 1, so the basket is deferred until a snapshot exists.
            var effectiveMtfRequired = Math.Min(effectiveRequired, Math.Max(mtfSnapshots, 1));
            TraceRunSummary(string.Format(
                "Stall partial complete [{0}] {1} received {2} required {3} mtfSnapshots {4} effectiveRequired {5} effectiveMtfRequired {6}",
                source, basket.Ticker, received, required, mtfSnapshots, effectiveRequired, effectiveMtfRequired));
            return TryMarkBasketCalculated(basket, source + "-StallPartial", effectiveRequired, effectiveMtfRequired);
        }

        #endregion

        #region Basket & time-frame aggregate helpers

        // Resolve numerators that stalled: mark them calculated, partially complete them or exclude them from the run.
        private bool ResolveStalledNumeratorBaskets(string source)
        {
            // Nothing is resolved while any calc call is outstanding or while there is no basket
            // list. The return value tells the caller whether any basket changed.
            if (GetOutstandingCalcCallsSafe() >= 1 || baskets == null)
            {
                return false;
            }

            var resolved = false;
            // Candidates are uncalculated numerators with a ticker. Each one goes through the
            // steps below, and the first step that succeeds ends its turn with `continue`.
            var stalled = baskets.Where(k => k.RpBasketType == BasketType.Numerator && !string.IsNullOrEmpty(k.Ticker)
                                                                         && !k.isCalculated);

            foreach (var basket in stalled)
            {
                // With a requirement of 0 and some activity (an attempt or a calculated frame),
                // the basket is excluded. With no activity it is left alone for a later pass.
                var required = GetBasketRequiredFrameCount(basket);
                if (required <= 0)
                {
                    if (basket.basketProviderFillTimeFrameAttempts >= 1 || basket.isAllCalculated > 0)
                    {
                        ExcludeBasketFromPortfolioRun(basket, source + "-NoWorkingTimeFrames");
                        resolved = true;
                    }

                    continue;
                }

                // The full requirement is tried first, then partial completion. A basket that
                // passes the full check never reaches the stall variant.
                if (TryMarkBasketCalculated(basket, source))
                {
                    resolved = true;
                    continue;
                }

                if (TryMarkBasketCalculatedAtStall(basket, source))
                {
                    resolved = true;
                    continue;
                }

                // Only forced sources exclude a basket, and only one that has received nothing and
                // shows at most one attempt with no filled frame. Relative baskets use their
                // relative counters.
                if (IsForceStallResolution(source) && GetBasketReceivedFrameCount(basket) == 0)
                {
                    var neverFilled = basket.isRelative
                        ? basket.basketProviderFillTimeFrameAttemptsRelative <= 1 && basket.filledTimeFrameCountRelative == 0
                        : basket.basketProviderFillTimeFrameAttempts <= 1 && basket.filledTimeFrameCount == 0;

                    if (neverFilled)
                    {
                        ExcludeBasketFromPortfolioRun(basket, source + "-NeverCalled");
                        resolved = true;
                        continue;
                    }
                }

                // Last case: fill is ready and enough frames are done, but the display row is
                // missing. This is the same state that stops `TryMarkBasketCalculated` at its
                // display check, so the basket is removed from the denominator.
                if (IsBasketFillReadyForCompletion(basket)
                    && basket.isAllCalculated >= required
                    && !BasketHasDisplayTimeFrameHeatMap(basket)
                    && MarkBasketHandledWithoutGridRow(basket, source + "-NoDisplayHeatmap"))
                {
                    resolved = true;
                }
            }

            return resolved;
        }

        // Tag failures so stall logs show why the numerator sits 1/2 with denominators done (no guesswork).
        private void TraceUncalledBasketDiagnostics(string source)
        {
            // A null basket list and an empty candidate list both produce the single "none" line.
            var uncalled = baskets?
                .Where(k => k.RpBasketType == BasketType.Numerator && !string.IsNullOrEmpty(k.Ticker)
                                                               && !k.isCalculated)
                .ToList();

            if (uncalled == null || uncalled.Count <= 0)
            {
                TraceCompletionInfo("Uncalled Basket [" + source + "] none");
                return;
            }

            TraceCompletionInfo(string.Format("Uncalled Basket [{0}] count {1}", source, uncalled.Count));

            // At most 8 baskets get a detail line, although the header reports the full count.
            foreach (var basket in uncalled.Take(8))
            {
                // The sufficiency text is "true/length", for example "5/7", and "null" when the
                // basket-data flags are missing.
                var sufCount = "null";
                if (basket.hasSufficientBasketData != null)
                {
                    var trueCount = basket.hasSufficientBasketData.Count(k => k);
                    sufCount = string.Format("{0}/{1}", trueCount, basket.hasSufficientBasketData.Length);
                }

                // The required count, snapshot count and display-row flag are worked out with the
                // same helpers the completion paths use, so the logged values match what blocked
                // the basket.
                var required = GetBasketRequiredFrameCount(basket);
                var mtfSnapshots = CountRealtimeMtfSnapshotsForBasket(basket);
                var displayHeatmap = BasketHasDisplayTimeFrameHeatMap(basket);

                TraceCompletionInfo(string.Format(
                    "Uncalled Basket [{0}] ticker {1} pair {2} isRelative {3} isValid {4} isCalculated {5} isCalled {6} callsCompleted {7} isAllCalculated {8} required {9} filled {10} errors {11} attempts {12} sufficientTf {13} mtfSnapshots {14} hasDisplayRow {15}",
                    source, basket.Ticker, basket.Pair ?? string.Empty, basket.isRelative, basket.isValid,
                    basket.isCalculated, basket.isCalled, basket.callsCompleted, basket.isAllCalculated,
                    required, basket.filledTimeFrameCount, basket.errorTimeFrameCount,
                    basket.basketProviderFillTimeFrameAttempts, sufCount, mtfSnapshots, displayHeatmap));
            }
        }
        #endregion

        /// <summary>Refresh tzDFOffset on cached PeriodBase when the grid time zone changes.</summary>

        public int TZDFOffset
        {
            get { return tZDFOffset; }
            set
            {
                // The offset is taken at the current UTC instant, so a daylight-saving change
                // after this set is not reflected until the property is set again.
                var tzDF = TimeZoneInfo.FindSystemTimeZoneById(TimeZoneList.Where(k => k.Key == value).FirstOrDefault().Value);

                if (pBase != null)
                {
                    // Each non-null period entry is cast to `PeriodSettings`; an entry of any
                    // other type throws here. The backing field is stored afterwards, and no
                    // property change is raised.
                    foreach (PeriodBase k in pBase.Where(k => k != null))
                    {
                        ((PeriodSettings)k).tzDFOffset = tzDF.GetUtcOffset(DateTime.UtcNow);
                    }
                }

                tZDFOffset = value;
            }
        }

        public List<HeatMapTestElement> testElements
        {
            get { return _testElements; }
            set
            {
                _testElements = value;
                // The change notification uses the lower-case property name, which must match the
                // binding path.
                this.OnPropertyChanged("testElements");
            }
        }

        public DateTime LastTimeRtFired { get; set; }
        public int MinutesInPeriod { get; set; }

        public static int completedPerformanceCount
        {
            // These static properties only expose their backing fields; they have no setter and
            // raise no change notification.
            get => _completedPerformanceCount;
        }

        public static int completedPerformanceCountShort { get => _completedPerformanceCountShort; }

        public static int portfoliosToRefresh
        {
            get => _portfoliosToRefresh;
        }

        public static int gridCountReference
        {
            get => _gridCountReference;
        }
        public int gridCountFailure { get; set; }
        public int completeMissing { get; set; }

        public string[] TalrotroFunctions
        {
            get { return talrotroFunctions; }
            set
            {
                talrotroFunctions = value;
                OnPropertyChanged("TalrotroFunctions");
            }
        }

        public string MainGridTitle
        {
            get { return mainGridTitle; }
            set
            {
                mainGridTitle = value;
                OnPropertyChanged("MainGridTitle");
            }
        }

        public string Calculating
        {
            get { return calculating; }
            set
            {

                calculating = value;
                OnPropertyChanged("Calculating");
            }
        }

        public string RightTitle
        {
            get { return rightTitle; }
            set
            {

                // A null or empty title is ignored, keeping the previous title and raising no
                // notification.
                if (!string.IsNullOrEmpty(value))
                {
                    rightTitle = value;
                    OnPropertyChanged("RightTitle");
                }
            }
        }

        public string MultiTitle
        {
            get { return multiTitle; }
            set
            {

                multiTitle = value;
                OnPropertyChanged("MultiTitle");
            }
        }

        public bool IsInHelpMode
        {
            get { return isInHelpMode; }
            set
            {
                // The field is set before the help event, so handlers read the new value. The
                // event is raised only after the view has loaded.
                isInHelpMode = value;
                if (isViewLoaded) HelpModeActivated("Is In Help Mode", new EventArgs());
                OnPropertyChanged("IsInHelpMode");
            }
        }

        public bool IsInTourMode
        {
            get { return isInTourMode; }
            set
            {
                isInTourMode = value;
                OnPropertyChanged("IsInTourMode");
            }
        }

        #region Properties Trader Mode

        public IEnumerable<BreadthResult> BreadthList
        {
            get { return breadthList; }
            set
            {
                breadthList = value;

                OnPropertyChanged("BreadthList");
            }
        }

        public bool IsInTraderMode
        {
            get { return isInTraderMode; }
            set
            {
                // Trader labels show only when trader mode is switched on for the left grid; every
                // other combination hides them.
                if (value && isLeftGrid)
                {
                    ShowTraderLabels = true;
                }
                else
                {
                    ShowTraderLabels = false;
                }

                // Turning trader mode off also clears one-minute trader mode.
                if (!value) OneMinTraderMode = false;

                if (leftPortfolio != null)
                {
                    if (value)
                    {
                        // Trader mode uses periods 3–10, and a period outside them is reset to 3.
                        // Example: period 1 becomes 3, and period 5 stays.
                        if (leftPortfolio.TimePeriod < 3 || leftPortfolio.TimePeriod > 10) LeftPortfolio.TimePeriod = 3;
                    }
                    else
                    {
                         // Leaving trader mode resets period 7 or above to 3, so period 8 becomes
                         // 3 and period 5 stays.
                         if (leftPortfolio.TimePeriod >= 7) LeftPortfolio.TimePeriod = 3;
                    }
                }


                // The field changes after the period adjustments, so code triggered by the
                // `LeftPortfolio` setter during them still reads the old mode.
                isInTraderMode = value;
                OnPropertyChanged("IsInTraderMode");
            }
        }        

        public bool IsShowMtfRow
        {
            get { return isShowMtfRow; }
            set
            {

                isShowMtfRow = value;
                OnPropertyChanged("IsShowMtfRow");
            }
        }

        public bool OneMinTraderMode
        {
            get { return oneMinTraderMode; }
            set
            {
                oneMinTraderMode = value;
                OnPropertyChanged("OneMinTraderMode");
            }
        }

        public bool IsIndividualInstrumentCalculation
        {
            get { return _isIndividualInstrumentCalculation; }
            set
            {
                // The notification is raised only when the value actually changes.
                if (_isIndividualInstrumentCalculation != value)
                {
                    _isIndividualInstrumentCalculation = value;
                    OnPropertyChanged("IsIndividualInstrumentCalculation");
                }
            }
        }

        public bool DefaultTradeStyle
        {
            get { return defaultTradeStyle; }
            set
            {
                // The new style is pushed to every non-null period entry, cast to
                // `PeriodSettings`, before the field is stored.
                if (pBase != null)
                {
                    foreach (PeriodBase k in pBase.Where(k => k != null))
                    {
                        ((PeriodSettings)k).tradeStyleAggressive = value;
                    }
                }

                defaultTradeStyle = value;

                OnPropertyChanged("DefaultTradeStyle");
            }
        }

        public bool IsShowResults
        {
            get { return isShowResults; }
            set
            {
                isShowResults = value;
                OnPropertyChanged("IsShowResults");
            }
        }

        public bool IsShowPortfolios
        {
            get { return isShowPortfolios; }
            set
            {
                isShowPortfolios = value;
                OnPropertyChanged("IsShowPortfolios");
                // The restore-visibility property is computed from this flag, so it is notified
                // too.
                OnPropertyChanged("IsRestoreLocalPortfoliosVisible");
            }
        }

        public bool ShowRestorePortfolioButton
        {
            get { return showRestorePortfolioButton; }
            set
            {
                showRestorePortfolioButton = value;
                OnPropertyChanged("ShowRestorePortfolioButton");
                // Both inputs of `IsRestoreLocalPortfoliosVisible` notify it, so the binding
                // updates whichever one changes.
                OnPropertyChanged("IsRestoreLocalPortfoliosVisible");
            }
        }

        /// <summary>True when portfolios are shown and the restore button is enabled.</summary>
        public bool IsRestoreLocalPortfoliosVisible
        {
            get { return IsShowPortfolios && ShowRestorePortfolioButton; }
        }

        public bool LegacyPortfoliosRestoredThisSession { get; private set; }

        public bool UseMTFNotChart
        {
            get { return useMTFNotChart; }
            set
            {
                useMTFNotChart = value;
                OnPropertyChanged("UseMTFNotChart");
            }
        }

        public int DefaultSortTopCount
        {
            get { return _DefaultSortTopCount; }
            set
            {
                // A negative value is clamped to 0. The notification is raised even when the value
                // is unchanged.
                if (value < 0)
                {
                    value = 0;
                }
                _DefaultSortTopCount = value;
                OnPropertyChanged("DefaultSortTopCount");


            }
        }

        public int SelectedInstrumentIndex
        {
            get { return _SelectedInstrumentIndex; }
            set
            {
                _SelectedInstrumentIndex = value;
                OnPropertyChanged("SelectedInstrumentIndex");
            }
        }

        public NamedValuePair SelectedInstrument
        {
            get { return _SelectedInstrument; }
            set
            {
                _SelectedInstrument = value;
                OnPropertyChanged("SelectedInstrument");
            }
        }

        public List<HeatMapElement> SelectedElements
        {
            get { return selectedElements; }
            set
            {
                selectedElements = value;
                OnPropertyChanged("SelectedElements");
            }
        }

        public List<HeatMapElement> SelectedElementsMulti
        {
            get { return selectedElementsMulti; }
            set
            {
                selectedElementsMulti = value;
                OnPropertyChanged("SelectedElementsMulti");
            }
        }

        public bool IsShowCurrentPriceLine
        {
            get { return isShowCurrentPriceLine; }
            set
            {
                isShowCurrentPriceLine = value;
                OnPropertyChanged("IsShowCurrentPriceLine");
            }
        }

        public bool IsDiagnosticLoggingEnabled
        {
            get { return isDiagnosticLoggingEnabled; }
            set
            {
                // The early return stops unchanged sets from reconfiguring file logging. Verbose
                // info logging and file logging both follow the new flag.
                if (isDiagnosticLoggingEnabled == value)
                {
                    return;
                }

                isDiagnosticLoggingEnabled = value;
                EnableVerboseInfoLogging = value;
                ConfigureDiagnosticFileLogging(value);
                OnPropertyChanged("IsDiagnosticLoggingEnabled");
            }
        }

        #endregion


        #region N-Size properties

        public int DefaultMomentumFontSize
        {
            get { return _DefaultMomentumFontSize; }
            set
            {
                // Example: 3 is stored as 5 and 25 as 20, while 12 is kept. The notification is
                // raised after clamping.
                if (value < 5)
                {
                    value = 5;
                }
                // The upper bound is 20 and the lower bound is 5.
                if (value > 20)
                {
                    value = 20;
                }
                _DefaultMomentumFontSize = value;
                OnPropertyChanged("DefaultMomentumFontSize");
            }
        }

        public void AddBaseCurrency(string newCurrency)
        {
            // Existing entries are matched on `CcyValue` with ordinal `==`, so "usd" and "USD" are
            // treated as different currencies.
            bool alreadyExists = false;

            foreach (var k in _baseCurrencies)
            {
                if (k.CcyValue == newCurrency)
                {
                    alreadyExists = true;
                    break;
                }
            }

            // A duplicate is ignored without notification. A new entry uses the given string as
            // both constructor arguments and is added to the current list in place.
            if (!alreadyExists) { _baseCurrencies.Add(new Currency(newCurrency, newCurrency)); OnPropertyChanged("BaseCurrencies"); }
        }

        public List<Currency> BaseCurrencies
        {
            get { return _baseCurrencies; }
            set
            {
                // This replaces the list instance; later `AddBaseCurrency` calls change whichever
                // list was set last.
                _baseCurrencies = value;
                OnPropertyChanged("BaseCurrencies");
            }
        }
        #endregion

    }
}
