using SectorRotationApp.Shared.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using Microsoft.Win32;
using System.Data.SQLite;
using System.Text.RegularExpressions;

namespace SectorRotationApp.Application.Views
{
    public partial class MainViewModel : INotifyPropertyChanged
    {
        private static string NormalizeKeyPart(string value)
        {
            return (value ?? String.Empty).Trim().ToUpperInvariant();
        }

        /// <summary>Must match <see cref="PreserveAllSortInputRows"/> and MTF snapshot keys.</summary>
        private static string MtfTickerPairKey(string ticker, string pair)
        {
            // The separator keeps "AB"+"C" and "A"+"BC" apart. Ticker and pair are trimmed and
            // upper-cased, so differences in case or padding map to one key.
            return NormalizeKeyPart(ticker) + "|" + NormalizeKeyPart(pair);
        }

        /// <summary>
        /// Display gainers first (blue) then grey-gain; grey-loss then losers last — per ordering rule negatives bottom.
        /// <paramref name="metricSelector"/> maps a <see cref="HeatMapElement"/> to the value used to compute Gain/Grey/PivotScore.
        /// </summary>
        private static IEnumerable<HeatMapElement> OrderByStrengthElements(
            IEnumerable<HeatMapElement> source,
            Func<HeatMapElement, HeatMapElement> metricSelector = null)
        {
            Func<HeatMapElement, HeatMapElement> select = metricSelector ?? (hme => hme);

            return source
                .Where(hme =>
                {
                    var m = select(hme);
                    return (!m.IsGrey && m.IsGain) || (m.IsGrey && m.IsGreyGain);
                }).OrderBy(hme => select(hme).IsGrey).ThenByDescending(hme => select(hme).IsReversingToBlue)
                    .ThenByDescending(hme => select(hme).PivotScore).ThenBy(hme => -(select(hme).ToTriggerPct / select(hme).AlgoSize))
                .Concat(source
                .Where(hme =>
                {
                    var m = select(hme);
                    return (!m.IsGrey && !m.IsGain) || (m.IsGrey && !m.IsGreyGain);
                }).OrderByDescending(hme => select(hme).IsGrey).ThenByDescending(hme => select(hme).IsGreyGain).ThenBy(hme => select(hme).PivotScore).ThenBy(hme => -(select(hme).ToTriggerPct / select(hme).AlgoSize)));
        }

        /// <summary>
        /// <see cref="OrderByStrengthElements"/> bucket order must be a permutation of <paramref name="originalRtList"/> or rows vanish
        /// (MTF synthetics + Grey/momentum filters may omit keys). Preserve sorted order first, then append any missing inputs.
        /// </summary>
        private static List<HeatMapElement> PreserveAllSortInputRows(
            List<HeatMapElement> originalRtList,
            IEnumerable<HeatMapElement> sortedRt)
        {
            var sorted = sortedRt == null ? null : sortedRt.Where(k => k != null).ToList();
            if (sorted == null)
                sorted = new List<HeatMapElement>();
            // With no original rows, the sorted rows are returned without deduplication.
            if (originalRtList == null || originalRtList.Count == 0)
                return sorted;

            // Deduplication is by normalised ticker and pair, so a row's timeframe is ignored.
            // Only the first row per pair survives, and rows that came out of the sort take
            // precedence over the originals.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var merged = new List<HeatMapElement>(originalRtList.Count);
            foreach (var hme in sorted)
            {
                var key = MtfTickerPairKey(hme.Ticker, hme.Pair);
                if (!seen.Add(key))
                    continue;
                merged.Add(hme);
            }
            foreach (var hme in originalRtList)
            {
                // Null originals are dropped rather than preserved, so the merged count can be
                // lower than the input count.
                if (hme == null)
                    continue;
                var key = MtfTickerPairKey(hme.Ticker, hme.Pair);
                if (!seen.Add(key))
                    continue;
                merged.Add(hme);
            }
            return merged;
        }

        /// <summary>
        /// Ascending bucket rank for heatmap RT sort.
        /// Perfect classes 0..3 (see <see cref="ComputeMtfPerfectClass"/>) keep their rank;
        /// all other rows go below them, blue (4) above red (5).
        /// </summary>
        private static int MtfBucketOrder(int perfectClass, bool dir0)
        {
            switch (perfectClass)
            {
                case 0:
                    return 0;
                case 1:
                    return 1;
                case 2:
                    return 2;
                case 3:
                    return 3;
                default:
                    // Class 4 and any unknown value fall below the perfect classes, split by the
                    // row's own direction.
                    return dir0 ? 4 : 5;
            }
        }

        private static string MtfKey(string ticker, string pair, int timeFrame)
        {
            return NormalizeKeyPart(ticker) + "|" + NormalizeKeyPart(pair) + "|" + timeFrame;
        }

        /// <summary>
        /// The result is not range-checked; callers must discard values outside 1..11 themselves.
        /// </summary>
        private static int TimeFrameMaths(int timeframe, int addend, TimeSpan lengthOfTradingDay)
        {
            // TimeSpan.Compare returns 1 only when the day is strictly longer than 16 hours, so a
            // day of exactly 16 hours counts as not regular.
            var isRegularHoursFlag = TimeSpan.Compare(lengthOfTradingDay, new TimeSpan(16, 0, 0));
            var isRegularHours = isRegularHoursFlag == 1;

            var targetTimeFrame = timeframe + addend;

            // On a day that is not regular, timeframe 4 is skipped when stepping across it, unless
            // the start is 4 itself. Example: 3 + 2 gives 6 instead of 5, and 6 - 3 gives 2
            // instead of 3.
            if (!isRegularHours && timeframe != 4)
            {
                if (targetTimeFrame > timeframe)
                {
                    // forward
                    if (timeframe <= 4 && targetTimeFrame >= 4)
                        targetTimeFrame += 1;
                }
                else
                {
                    // backwards
                    if (timeframe >= 4 && targetTimeFrame <= 4)
                        targetTimeFrame -= 1;
                }
            }

            return targetTimeFrame;
        }
        /// <summary>
        /// Peak-in-zone multiplier in [0,1].
        /// Balanced mode: 25–45 green, small falloff below 25 and above 45 (never punish low readings hard).
        /// </summary>
        private static double MomentumFactor(double momentum, bool isShorterTimeframe)
        {
            double peakMax = isShorterTimeframe ? 60.0 : 45.0;
            // NaN, infinite, zero or negative momentum gives a neutral factor of 1.0, so missing
            // momentum data neither boosts nor penalises a row.
            if (double.IsNaN(momentum) || double.IsInfinity(momentum) || momentum <= 0)
                return 1.0;

            double factor;
            if (momentum < 25.0)                 // below peak — slight falloff toward 0
                factor = Math.Max(0.0, momentum / 25.0);
            else if (momentum <= peakMax)         // peak zone
                factor = 1.0;
            else                                  // above peak — falloff toward 0
            {
                double falloffSpan = isShorterTimeframe ? 25.0 : 15.0;
                // Example for a longer timeframe: momentum 52 gives 1 - (52 - 45) / 15 = 0.533; at
                // 60 or above it clamps to 0.
                factor             = Math.Max(0.0, 1.0 - (momentum - peakMax) / falloffSpan);
            }

            // Boost readings in the green zone (25-45) by 15%
            if (momentum >= 25.0 && momentum <= 45.0)
            {
                // The 15% boost applies only to 25..45 whatever the timeframe, so on shorter
                // timeframes readings of 45..60 sit in the peak zone at 1.0 while 25..45 reaches
                // 1.15; the result can exceed 1.
                factor *= 1.15;
            }

            return factor;
        }

        /// <summary>
        /// Timeframe distance weight: primary window (±2) dominant; ±3..±6 decays as 0.15 × 0.7^(d−3)
        /// (×1.10 for shorter timeframes).
        /// </summary>
        private static double TimeframeDistanceWeight(int distance, bool isInPrimaryWindow, bool isShorterTf)
        {
            // --- Window A (d = 0..2): Primary, dominant ---
            if (distance <= 0) return 0.55;                               // current timeframe context only
            if (distance == 1) return isShorterTf ? 0.95 : 1.15;          // primary TF
            if (distance == 2) return isShorterTf ? 0.70 : 0.80;          // secondary TF context

            // --- Window B (d = 3..6): Non-primary horizon (decays exponentially). ---
            if (isInPrimaryWindow)
                return 0.0;

            // Example: distance 5 gives 0.15 * 0.7^2 = 0.0735, or 0.08085 for a shorter timeframe.
            double baseFarWeight = 0.15 * Math.Pow(0.7, Math.Max(0, distance - 3));

            return isShorterTf ? baseFarWeight * 1.10 : baseFarWeight;
        }
        private static void TraceMtfSnapshotSummary(List<HeatMapElement> rtList, KeyValuePair<TickerTimeFrame, HeatMapElement>[] snapPairs, Dictionary<string, MtfSnapshot> snap)
        {
            // Tracing must never break the sort, so any failure while summarising is logged and
            // swallowed.
            try
            {
                int rt = rtList != null ? rtList.Count : 0;
                int pairCount = snapPairs != null ? snapPairs.Length : 0;
                int snapCount = snap != null ? snap.Count : 0;
                int distinctTF = snapPairs == null
                    ? 0
                    : snapPairs.Select(k => k.Key).Where(k => k != null).Select(k => k.TimeFrame).Distinct().Count();
                int distinctPairs = snapPairs == null
                    ? 0
                    : snapPairs.Select(k => k.Key).Where(k => k != null)
                        .Select(k => NormalizeKeyPart(k.Ticker) + "|" + NormalizeKeyPart(k.Pair)).Distinct().Count();
                int withPivot = snapPairs == null
                    ? 0
                    : snapPairs.Count(k => k.Value != null && k.Value.PivotScore > 0);
                TraceDebugVerbose($"MTF snapshot summary: rtList={rt} AllRealtimeHeatMapElements(snapPairs)={pairCount} snapKeys={snapCount} distinctTF={distinctTF} distinctTickerPairs={distinctPairs}");
                TraceDebugVerbose($"  PivotScore>0 entries (used for momentum weight): {withPivot}/{pairCount}");
                if (rtList != null)
                {
                    foreach (var e0 in rtList.Take(5))
                    {
                        if (e0 == null) continue;
                        int tf0 = e0.timePeriod;
                        var match = MtfKey(e0.Ticker, e0.Pair, tf0);
                        bool keyHit = snap != null && snap.ContainsKey(match);
                        int availableTF = snapPairs == null
                            ? 0
                            : snapPairs.Count(k => k.Key != null
                                && string.Equals(NormalizeKeyPart(k.Key.Ticker), NormalizeKeyPart(e0.Ticker), StringComparison.Ordinal)
                                && string.Equals(NormalizeKeyPart(k.Key.Pair), NormalizeKeyPart(e0.Pair), StringComparison.Ordinal));
                        TraceDebugVerbose($"  sample {NormalizeKeyPart(e0.Ticker)} {NormalizeKeyPart(e0.Pair)} tf0={tf0} keyHit(tf0)={(keyHit ? 1 : 0)} availAllTF={availableTF}");
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("MTF snapshot summary failed: " + ex.Message, "ERROR");
            }
        }
        private static double ColourConfidenceWeight(bool isGrey, bool isCurrentTimeframe, bool isPrimaryWindow)
        {
            // Solid colour: always high confidence (aligned alert).
            // Grey = wavering.
            //   - At the row's own timeframe: strip it toward neutral.
            //   - At other aligned TFs: still count it, but modestly. Grey in primary
            //     window counts more than in the far set.
            if (!isGrey) return isPrimaryWindow ? 1.10 : 1.0;
            if (isCurrentTimeframe) return 0.05;
            return isPrimaryWindow ? 0.25 : 0.15;
        }

        private bool InferDirectionFromNeighbors(string ticker, string pair, int tf0, TimeSpan lengthOfTradingDay,
            bool fallbackDir,
            Dictionary<string, MtfSnapshot> snap)
        {
            if (snap == null || string.IsNullOrEmpty(ticker)) return fallbackDir;
            double s = 0;
            for (int k = -2; k <= 2; k++)
            {
                if (k == 0) continue;
                var tfn = TimeFrameMaths(tf0, k, lengthOfTradingDay);
                MtfSnapshot sn;
                if (!snap.TryGetValue(MtfKey(ticker, pair, tfn), out sn) || sn.IsGrey) continue;
                bool sd = GetDirection(sn.IsGain, sn.IsGrey, sn.IsGreyGain);
                bool isShorterTf = tfn > tf0;
                // Distances here are only 1 or 2, so the primary-window flag never reaches the
                // zero-weight branch.
                double w = TimeframeDistanceWeight(Math.Abs(k), true, isShorterTf);
                s += sd ? w : -w;
            }
            // Weights on each side can cancel exactly, for example one aligned and one opposed row
            // at the same distance and length. The caller's direction is then kept, not an
            // arbitrary one.
            if (Math.Abs(s) < 1e-9) return fallbackDir;
            return s > 0;
        }

        private double ComputeMtfAlignmentScore(string ticker, string pair, int tf0, TimeSpan lengthOfTradingDay,
            bool dir0, bool isCurrentGrey,
            Dictionary<string, MtfSnapshot> snap,
            bool debugMtf, HashSet<string> debugTickers)
        {
            if (snap == null || string.IsNullOrEmpty(ticker)) return 0;

            // Timeframe windows (1–11 only):
            //   PRIMARY: |d| <= 2  → full weight
            //   FAR    : d = 3..6  → small weight, UNLESS already inside primary window (excluded)
            // Out-of-universe offsets (e.g. tf 10/11 from d=2 or beyond range) are skipped.
            var targets = new List<MtfTfTarget>(12);
            for (int off = -2; off <= 2; off++)
            {
                var tf = TimeFrameMaths(tf0, off, lengthOfTradingDay);
                // Offsets that leave 1..11 are skipped one by one, so a row near either edge still
                // keeps whatever neighbours exist on the other side.
                if (tf < 1 || tf > 11) continue;
                targets.Add(new MtfTfTarget { TimeFrame = tf, Distance = Math.Abs(off), IsPrimaryWindow = true });
            }
            for (int off = 3; off <= 6; off++)
            {
                var tf = TimeFrameMaths(tf0, off, lengthOfTradingDay);
                // The far offsets only grow, so once one leaves range every later one does too;
                // breaking out of the loop is equivalent to skipping the rest.
                if (tf < 1 || tf > 11) break;           // out of bounds — don't wrap
                targets.Add(new MtfTfTarget { TimeFrame = tf, Distance = off, IsPrimaryWindow = false });
            }

            double align = 0, ctx = 0;
            int primarySolid = 0, primaryGrey = 0;

            // Tickers in the debug filter must already be upper-case, because only the lookup
            // value is upper-cased here.
            var dbgThis = debugMtf && (debugTickers == null || debugTickers.Count == 0 || debugTickers.Contains(ticker.ToUpperInvariant()));

            // The two highest timeframes above tf0 get the dominant (occam tie-break) boost.
            var shortestTfSet = targets
                .Select(t => t.TimeFrame).Distinct()
                .Where(x => x > tf0)
                .OrderByDescending(x => x).Take(2).ToList();
            int shortestTfHighest = shortestTfSet.Count > 0 ? shortestTfSet[0] : int.MinValue;
            int shortestTfNext = shortestTfSet.Count > 1 ? shortestTfSet[1] : int.MinValue;
            if (dbgThis)
            {
                Trace.WriteLine($"MTF sort debug: {ticker} {(String.IsNullOrEmpty(pair) ? "" : pair)} tf0={tf0} dir0={(dir0 ? "BLUE" : "RED")} currentGrey={isCurrentGrey}", "INFO");
                if (shortestTfHighest != int.MinValue)
                    Trace.WriteLine($"  shortest TFs (pivot boost): {shortestTfHighest}{(shortestTfNext != int.MinValue ? ", " + shortestTfNext : string.Empty)}", "INFO");
            }

            foreach (var t in targets)
            {
                MtfSnapshot sn;
                if (!snap.TryGetValue(MtfKey(ticker, pair, t.TimeFrame), out sn)) continue;
                bool sd = GetDirection(sn.IsGain, sn.IsGrey, sn.IsGreyGain);
                bool isAligned = (sd == dir0);
                bool isShorterTf = t.TimeFrame > tf0;

                double tfDistWeight = TimeframeDistanceWeight(t.Distance, t.IsPrimaryWindow, isShorterTf);
                if (tfDistWeight <= 0) continue;                  // skip in-primary extra (d>2 gated)
                bool isCurrentTf = (t.Distance == 0);
                double colourWeight = ColourConfidenceWeight(sn.IsGrey, isCurrentTf, t.IsPrimaryWindow);

                if (t.IsPrimaryWindow)
                {
                    if (sn.IsGrey) primaryGrey++; else primarySolid++;
                }

                double momF = MomentumFactor(sn.MomentumScore, isShorterTf);

                double sign = isAligned ? +1.0 : -1.0;
                double contribution = sign * tfDistWeight * colourWeight;
                align += contribution;

                // Trigger-pull adjustment, scaled by distance to trigger.
                double triggerBonus = 0;
                // A zero or non-finite trigger distance adds nothing, so a missing trigger is not
                // read as sitting right at the trigger.
                if (!double.IsNaN(sn.ToTriggerPct) && !double.IsInfinity(sn.ToTriggerPct) && Math.Abs(sn.ToTriggerPct) > 1e-9)
                {
                    bool isApproachingFromCorrectSide = (sn.ToTriggerPct > 0) == (dir0);
                    // The value is multiplied by 5, so 0.2 or more saturates at full strength.
                    // Example: 0.05 gives 0.25, and with weights 1.15 * 1.10 the bonus is 3 *
                    // 1.265 * 0.25 = 0.949.
                    double proximity = Math.Min(1.0, Math.Abs(sn.ToTriggerPct) * 5); // 20bp = 1.0 max strength
                    triggerBonus = (isApproachingFromCorrectSide ? 1.0 : -1.0) * tfDistWeight * colourWeight * 3.0 * proximity;
                    align += triggerBonus;
                }

                // The momentum term is negative whenever the factor is below 1, so an aligned
                // timeframe with weak momentum lowers the context score.
                double momAdj = (momF - 1.0);
                // Higher tf = dominant with occam's razor
                double razorWeight = 1.0;
                if (t.TimeFrame == shortestTfHighest) razorWeight = 1.35;      // +35% for highest
                else if (t.TimeFrame == shortestTfNext) razorWeight = 1.05;    // +5% for second

                // Momentum weight: weak coefficient — should not dominate the alignment score.
                var momc = sign * tfDistWeight * colourWeight * momAdj * razorWeight;
                ctx += momc;

                if (dbgThis)
                {
                    Trace.WriteLine($"  tf={t.TimeFrame} d={t.Distance} primary={(t.IsPrimaryWindow ? 1 : 0)} dir={(sd ? "B" : "R")} grey={(sn.IsGrey ? 1 : 0)} piv={sn.MomentumScore:0.000} trig={sn.ToTriggerPct:0.000000} wDist={tfDistWeight:0.00} wCol={colourWeight:0.00} wMom={momF:0.000} same={(isAligned ? 1 : 0)} align={contribution:0.0000} trigAdj={triggerBonus:0.0000} momAdj={momc:0.0000}", "INFO");
                }
            }

            int primaryTotal = primarySolid + primaryGrey;
            if (primaryTotal > 0)
            {
                // Prefer solid context over grey noise.
                double ratio = (primarySolid + 0.25 * primaryGrey) / primaryTotal;
                align *= ratio; ctx *= ratio;
                if (dbgThis) Trace.WriteLine($"  primary solid={primarySolid} grey={primaryGrey} confidence={ratio:0.00}", "INFO");
            }
            if (isCurrentGrey) { align *= 0.6; ctx *= 0.6; if (dbgThis) Trace.WriteLine($"  current-grey penalty applied: *0.60", "INFO"); }

            if (dbgThis)
            {
                double score = align * 10 + ctx;
                Trace.WriteLine($"  alignment={align:0.0000} momentumBonus={ctx:0.0000}", "INFO");
                Trace.WriteLine($"  FINAL SCORE = {score:0.0000}", "INFO");
            }

            // Moderated: alignment still dominates, but extended-alignment bonus cannot
            // easily promote contras. Occam-razor / dominant TF already boost context.
            return align * 10.0 + ctx;
        }

        /// <summary>
        /// MTF perfect-class tier from **all** sampled timeframes for this ticker (not the sort window set).
        /// 0 = every row Blue, no Grey — best bucket (top of RT).
        /// 1 = every row Red, no Grey — second bucket.
        /// 2 = every row Blue, some Grey.
        /// 3 = every row Red, some Grey.
        /// 4 = mixed directions, or no snapshot data.
        /// </summary>
        private int ComputeMtfPerfectClass(string ticker, string pair, Dictionary<string, List<MtfSnapshot>> byTickerPair)
        {
            if (byTickerPair == null) return 4;
            List<MtfSnapshot> list;
            // A missing or empty list falls into class 4, which MtfBucketOrder turns into rank 4
            // or 5 by direction.
            if (!byTickerPair.TryGetValue(MtfTickerPairKey(ticker, pair), out list) || list == null || list.Count == 0)
                return 4;

            bool hasGrey = false;
            bool allBlueSolid = true, allRedSolid = true;
            foreach (var s in list)
            {
                if (s.IsGrey) hasGrey = true;
                var d = GetDirection(s.IsGain, s.IsGrey, s.IsGreyGain);
                // Once a row is grey it adopts its grey direction, so "solid" in these flags means
                // direction only. The grey check happens separately through hasGrey.
                if (!d) allBlueSolid = false; else allRedSolid = false;
            }
            if (allBlueSolid && !hasGrey) return 0;   // full blue: top bucket
            if (allRedSolid && !hasGrey) return 1;   // full red: next bucket
            if (allBlueSolid) return 2;
            if (allRedSolid) return 3;
            return 4;
        }

        private bool GetDirection(bool isGain, bool isGrey, bool isGreyGain)
        {
            if (isGrey) isGain = isGreyGain;
            return isGain;

        }
        public void NewTab()
        {
            // Set Grid
            isLeftGrid = true;

            // Create Portfolio
            var leftPortfolio = new Portfolio()
            {
                Id = System.Guid.NewGuid().ToString(),
                Name = "New Portfolio",
                Group = "New Tab"
            };

            AddPortfolio(leftPortfolio);
            // Groups is rebuilt from all portfolios after the add, so the new "New Tab" group is
            // present before SelectedGroup points at it.
            Groups = portfolios.Where(grps => !String.IsNullOrWhiteSpace(grps.Group)).Select(grps => grps.Group).Distinct().ToList();

            // Set Group
            SelectedGroup = "New Tab";

            // Select
            LeftPortfolio = leftPortfolio;
        }

        public void WatchListTab()
        {
            // The group list is refreshed only when "WatchLists" is missing. Groups must not be
            // null here.
            if (!Groups.Contains("WatchLists"))
                Groups = (portfolios.Where(grps => !String.IsNullOrWhiteSpace(grps.Group)).Select(grps => grps.Group).Distinct().ToList());

        }
    }
}
