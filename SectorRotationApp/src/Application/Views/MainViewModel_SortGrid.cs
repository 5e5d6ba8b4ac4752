/*
 * Reorders one refresh of realtime heat-map rows by the chosen sort mode and turns the result into
 * numbered grid rows with their history cells. SortGrid first takes null-free copies of the
 * realtime and grid inputs. A switch then replaces RealTimeElements with an ordered sequence:
 * Update merges with the previous order, Strength ranks by strength, MTF (and the grey rows in
 * Algo) score agreement across timeframes using AllRealtimeHeatMapElements, and Name, Reversal and
 * RowColumn use their own orderings. Except for RowColumn, PreserveAllSortInputRows then adds back
 * input rows the sort left out. Each resulting row gets the next row number, which is copied to
 * the grid elements sharing its ticker and pair; RowColumn instead builds a fixed 100-cell row per
 * ticker and pair.
 */
using SectorRotationApp.Shared.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;

namespace SectorRotationApp.Application.Views
{
    public partial class MainViewModel : INotifyPropertyChanged
    {
        // Sorts the incoming realtime rows and expands each of them into its grid row.
        // Rows dropped by a sort are restored so a refresh never loses input rows.
        private GridElements SortGrid(IEnumerable<HeatMapElement> GridElements, IEnumerable<HeatMapElement> RealTimeElements, IEnumerable<NamedValuePair> _Tickers,
            SortEnum Sort, bool? isLeft, bool isTickerFirst, int TopCount, SortParameters sortParams = null)
        {
            // Update mode in the sort parameters overrides whatever Sort value was passed in.
            if (sortParams != null && sortParams.SortType == sortType.UpdateMode)
            {
                Sort = SortEnum.Update;
            }

            // Counted before nulls are removed, so InputRtCount reports the raw input size; a null
            // input counts as zero.
            int sortGridInputRtCount = RealTimeElements != null ? RealTimeElements.Count() : 0;
            var gridElements = new GridElements { IsLeft = isLeft, SortParams = sortParams };

            TraceDebugVerbose("Sort " + Sort + " SortType " + (sortParams != null ? sortParams.SortType.ToString() : ""));

            var elements = new List<HeatMapElement>();
            var rtElements = new List<HeatMapElement>();
            // Null sequences and null entries are dropped and both inputs are materialized, so the
            // Update, Strength, grid-expansion and restore steps all work on stable, null-free
            // lists.
            var gridElementList = (GridElements ?? Enumerable.Empty<HeatMapElement>()).Where(e => e != null).ToList();
            var rtElementList = (RealTimeElements ?? Enumerable.Empty<HeatMapElement>()).Where(e => e != null).ToList();

            switch (Sort)
            {
                    // Rows are matched to the previous realtime state by ticker and pair, ignoring
                    // case, and each ticker-pair key is emitted once. Example: previous order B,
                    // A, C with input A, D, B gives B, A from the previous order, then D; C is
                    // skipped because it is absent from the input.
                    case SortEnum.Update:
                        var updateInput = rtElementList;
                        var uniqueUpdateOutputList = new List<HeatMapElement>(updateInput.Count);
                        var seenUpdateTickerPairKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        // Keep the same incoming row order from the old RealTime state first.
                        if (RealTimeHeatMapElementsBeforeUpdate != null)
                        {
                            foreach (var previousHme in RealTimeHeatMapElementsBeforeUpdate)
                            {
                                if (previousHme == null) continue;
                                // FirstOrDefault takes the first input row for that ticker and
                                // pair, so a later duplicate row for the same pair is rejected by
                                // the key check in the next loop.
                                var matchingHme = updateInput.FirstOrDefault(inputHme =>
                                    inputHme != null &&
                                    string.Equals(inputHme.Ticker, previousHme.Ticker, StringComparison.OrdinalIgnoreCase) &&
                                    string.Equals(inputHme.Pair, previousHme.Pair, StringComparison.OrdinalIgnoreCase));
                                if (matchingHme == null) continue;
                                var matchingKey = MtfTickerPairKey(matchingHme.Ticker, matchingHme.Pair);
                                if (seenUpdateTickerPairKeys.Add(matchingKey))
                                    uniqueUpdateOutputList.Add(matchingHme);
                            }
                        }
                        // Then append every new/changed RTD row from this partial refresh exactly once.
                        foreach (var hme in updateInput)
                        {
                            // Input rows with no match in the previous state keep their incoming
                            // order after the matched rows; a repeated key keeps only its first
                            // occurrence.
                            var tickerPairKey = MtfTickerPairKey(hme.Ticker, hme.Pair);
                            if (seenUpdateTickerPairKeys.Add(tickerPairKey))
                                uniqueUpdateOutputList.Add(hme);
                        }
                        // The merged list replaces the sequence that the later steps restore,
                        // number and expand.
                        RealTimeElements = uniqueUpdateOutputList;
                        break;
                    case SortEnum.Strength:
                        var strengthInput = rtElementList;
                        // A real SortDate switches to a two-group ordering: realtime rows whose
                        // ticker and pair have a qualifying grid element are ranked using that
                        // grid element, and the remaining rows follow in input order.
                        if (sortParams != null && sortParams.SortDate != DateTime.MinValue)
                        {
                            // Grid elements qualify when they have a red or green trigger in
                            // strict-trigger mode, or otherwise when HeatMapElement.IsSearchable
                            // accepts them; GroupBy plus First keeps one element per ticker-pair
                            // key, so ToDictionary cannot meet a duplicate key.
                            var sortDateLookup = gridElementList
                                .Where(ge => sortParams.StrengthModeStrictTrigger ? (ge.IsRedTriggered || ge.IsGreenTriggered) : HeatMapElement.IsSearchable(ge))
                                .GroupBy(he => MtfTickerPairKey(he.Ticker, he.Pair))
                                .ToDictionary(g => g.Key, g => g.First());
                            Func<HeatMapElement, bool> hasSortDate = sp => sortDateLookup.ContainsKey(MtfTickerPairKey(sp.Ticker, sp.Pair));
                            // Applied only to rows that passed hasSortDate, so the indexer always
                            // finds its key.
                            Func<HeatMapElement, HeatMapElement> selectCurrentDate = sp => sortDateLookup[MtfTickerPairKey(sp.Ticker, sp.Pair)];
                            var triggerElements = strengthInput.Where(hasSortDate);
                            var nonTriggerElements = strengthInput.Where(sp => !hasSortDate(sp));
                            RealTimeElements = OrderByStrengthElements(triggerElements, selectCurrentDate)
                                .Concat(nonTriggerElements);
                        }
                        else
                        {
                            // Without a sort date the whole input goes to OrderByStrengthElements
                            // with no selector.
                            RealTimeElements = OrderByStrengthElements(strengthInput, null);
                        }
                        break;
                    case SortEnum.MTF:
                        // Cross-timeframe agreement is scored using the realtime elements of every timeframe.
                        {
                            // This mode reads the original RealTimeElements, nulls included,
                            // rather than the filtered copy; the scoring loop below skips the
                            // nulls.
                            var mtfInput = (RealTimeElements != null ? RealTimeElements.ToList() : null) ?? new List<HeatMapElement>();

                            // Debug tickers are trimmed and upper-cased, and blank entries are
                            // dropped, so " x " and "X" name the same ticker for the scoring
                            // trace.
                            var debugMtfTickers = new HashSet<string>(
                                sortParams != null && sortParams.DebugMtfTickers != null
                                    ? sortParams.DebugMtfTickers.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim().ToUpperInvariant())
                                    : Enumerable.Empty<string>());
                            // Diagnostic scoring output is on when the sort parameters request it,
                            // or whenever a debugger is attached.
                            bool mtfSortDebugOutput = (sortParams != null && sortParams.DebugMtfSort) || Debugger.IsAttached;

                            var realtimePairs = AllRealtimeHeatMapElements != null ? AllRealtimeHeatMapElements.ToArray() : new KeyValuePair<TickerTimeFrame, HeatMapElement>[0];

                            // Two indexes cover every timeframe: one snapshot per ticker, pair and
                            // timeframe key, and a list per ticker-pair key that
                            // ComputeMtfPerfectClass reads.
                            var mtfSnapshotByTfKey = new Dictionary<string, MtfSnapshot>(realtimePairs.Length);
                            var mtfSnapshotsByTickerPair = new Dictionary<string, List<MtfSnapshot>>(64);
                            foreach (var pair in realtimePairs)
                            {
                                var tf = pair.Key;
                                var hme = pair.Value;
                                // Entries with no timeframe, no element or an empty ticker are
                                // left out of both indexes.
                                if (tf == null || hme == null) continue;
                                if (string.IsNullOrEmpty(tf.Ticker)) continue;


                                // A later entry with the same ticker, pair and timeframe key
                                // replaces the earlier snapshot in this dictionary.
                                mtfSnapshotByTfKey[MtfKey(tf.Ticker, tf.Pair, tf.TimeFrame)] = new MtfSnapshot
                                {
                                    TimeFrame = tf.TimeFrame,
                                    IsGrey = hme.IsGrey,
                                    IsGain = hme.IsGain,
                                    IsGreyGain = hme.IsGreyGain,
                                    MomentumScore = hme.PivotScore,
                                    ToTriggerPct = hme.ToTriggerPct,
                                    LengthOfTradingDay = hme.LengthOfTradingDay
                                };

                                var keyX = MtfTickerPairKey(tf.Ticker, tf.Pair);
                                List<MtfSnapshot> snapListX;
                                if (!mtfSnapshotsByTickerPair.TryGetValue(keyX, out snapListX)) { snapListX = new List<MtfSnapshot>(8); mtfSnapshotsByTickerPair[keyX] = snapListX; }
                                // The list receives the snapshot that was just stored, adding one
                                // entry for each accepted realtime pair.
                                snapListX.Add(mtfSnapshotByTfKey[MtfKey(tf.Ticker, tf.Pair, tf.TimeFrame)]);
                            }

                            if (mtfSortDebugOutput)
                                TraceMtfSnapshotSummary(mtfInput, realtimePairs, mtfSnapshotByTfKey);

                            // Build a scored DTO list so ordering uses TF+Ticker safely without requiring
                            // the UI element object to carry TimeFrame.
                            var scoredList = new List<MtfScoredElement>(mtfInput.Count);
                            foreach (var ele in mtfInput)
                            {
                                if (ele == null) continue;
                                var pi = ele.timePeriod;
                                var dir = GetDirection(ele.IsGain, ele.IsGrey, ele.IsGreyGain);
                                // A grey row takes the direction inferred from its neighboring timeframes.
                                var dir0 = dir;
                                // Only grey rows consult neighboring timeframes. The inferred
                                // direction is used for scoring when it differs from the row's
                                // own, while Dir0 in the scored record keeps the row's own
                                // direction.
                                if (ele.IsGrey)
                                {
                                    var inferred = InferDirectionFromNeighbors(ele.Ticker, ele.Pair, pi, ele.LengthOfTradingDay, dir, mtfSnapshotByTfKey);
                                    if (inferred != dir) dir0 = inferred;
                                }
                                var score = ComputeMtfAlignmentScore(ele.Ticker, ele.Pair, pi, ele.LengthOfTradingDay, dir0, ele.IsGrey, mtfSnapshotByTfKey, mtfSortDebugOutput, debugMtfTickers);
                                // The perfect class is computed per ticker and pair, so every
                                // timeframe row of that ticker and pair shares it.
                                var perfectClass = ComputeMtfPerfectClass(ele.Ticker, ele.Pair, mtfSnapshotsByTickerPair);

                                scoredList.Add(new MtfScoredElement
                                {
                                    Element = ele,
                                    Dir0 = dir,
                                    CurrentIsGrey = ele.IsGrey,
                                    PerfectClass = perfectClass,
                                    Score = score
                                });
                            }

                            // Rows are ordered by lower PerfectClass first, then non-grey before
                            // grey within a class, then higher score, then earlier Row as the
                            // tie-break. Example: two non-grey rows in class 0 with scores 5 and 8
                            // come out 8 then 5, and a grey class-0 row scoring 9 still follows
                            // both.
                            RealTimeElements = scoredList
                                .OrderBy(x => x.PerfectClass)
                                .ThenBy(x => x.CurrentIsGrey ? 1 : 0)
                                .ThenByDescending(x => x.Score)
                                .ThenBy(x => x.Element.Row)
                                .Select(x => x.Element);
                        }
                        break;
                    case SortEnum.Name:
                        if (isTickerFirst)
                        {
                            // Ticker-first mode orders by ticker, then by pair.
                            RealTimeElements = RealTimeElements.OrderBy(ele => ele.Ticker).ThenBy(ele => ele.Pair);
                        }
                        else
                        {
                            // Rows with a pair come before rows whose pair is null or empty,
                            // because false sorts before true; after that, rows are ordered by
                            // pair and then ticker.
                            RealTimeElements = RealTimeElements.OrderBy(ele => string.IsNullOrEmpty(ele.Pair)).ThenBy(ele => ele.Pair).ThenBy(ele => ele.Ticker);
                        }
                        break;
                    case SortEnum.Reversal:
                        // row starts at 1 and is incremented before each assignment, so the first
                        // numbered row gets 2 and any row still at 0 sorts ahead of every numbered
                        // row.
                        int row = 1;
                        int Length = 0;
                        foreach (var hme in RealTimeElements)
                        {
                            // Clearing Row first lets the grey pass tell rows already numbered
                            // (Row of 1 or more) from unnumbered ones.
                            hme.Row = 0;
                        }
                        if (TopCount == 0)
                        {
                            // With no TopCount, the bullish and bearish groups are each capped at
                            // half the rows, rounded up; 7 rows give a Length of 4.
                            Length = (int)Math.Ceiling(RealTimeElements.Count() / 2d);
                        }
                        else
                        {
                            Length = TopCount;
                        }

                        // The lowest RRS values on each side are numbered first; rows beyond
                        // Length keep a Row of 0 unless a later pass numbers them.
                        foreach (var hme in RealTimeElements.Where(he => HeatMapElement.IsBullish(he)).OrderBy(ele => ele.RRS).Take(Length))
                        {
                            row++;
                            hme.Row = row;
                        }
                        foreach (var hme in RealTimeElements.Where(he => HeatMapElement.IsBearish(he)).OrderBy(ele => ele.RRS).Take(Length))
                        {
                            row++;
                            hme.Row = row;
                        }
                        var hmeEles = RealTimeElements.Where(he => he.IsGrey);
                        // Grey-bear rows come before grey-bull rows, each group in ascending RRS
                        // order.
                        hmeEles = hmeEles.Where(he => HeatMapElement.IsGreyBear(he)).OrderBy(ele => ele.RRS).Concat(hmeEles.Where(he => HeatMapElement.IsGreyBull(he)).OrderBy(ele => ele.RRS));
                        foreach (var hme in hmeEles)
                        {
                            row++;
                            // row advances for every grey row, but only a row not already numbered
                            // takes the value, so the numbers can have gaps.
                            if (hme.Row < 1)
                            {
                                hme.Row = row;
                            }
                        }
                        // No-change rows are numbered last and overwrite any number they received
                        // earlier.
                        foreach (var hme in RealTimeElements.Where(he => HeatMapElement.IsNoChange(he)))
                        {
                            row++;
                            hme.Row = row;
                        }
                        // Only the relative order matters here, because the final numbering pass
                        // renumbers from 1.
                        RealTimeElements = RealTimeElements.OrderBy(he => he.Row);
                        break;

                    case SortEnum.RowColumn:
                        // RowColumn keeps ColumnNumber order and is the one mode that skips the
                        // restore step below.
                        RealTimeElements = RealTimeElements.OrderBy(ele => ele.ColumnNumber);
                        break;
                    case SortEnum.Algo:
                        // Algo builds four buckets in this order: alive rows, scored grey rows,
                        // rows that are neither alive, grey nor white, and white rows. In the
                        // alive, non-alive and white buckets, rows passing IsGreyGreen precede
                        // rows passing IsGreyRed; rows passing neither are not placed here and are
                        // left to the restore step.
                        var myhmes = (RealTimeElements ?? Enumerable.Empty<HeatMapElement>()).Where((he) => he != null).ToList();

                        Func<HeatMapElement, bool> isGreyGreen = he => HeatMapElement.IsGreyGreen(he);
                        Func<HeatMapElement, bool> isGreyRed = he => HeatMapElement.IsGreyRed(he);

                        var algoGridSource = myhmes.Where(re => HeatMapElement.IsAlive(re));
                        var greyGreenSource = myhmes.Where(re => !HeatMapElement.IsAlive(re) && !re.IsGrey && !HeatMapElement.IsWhite(re));

                        // Non-alive, non-grey, non-white rows are ranked by Contract.AlgoSize,
                        // largest first.
                        var greyGreenGrid = greyGreenSource.Where(isGreyGreen).OrderByDescending(gg => gg.Contract.AlgoSize)
                            .Concat(greyGreenSource.Where(isGreyRed).OrderByDescending(gg => gg.Contract.AlgoSize));

                        // Alive rows are ranked by Contract.AbsPivotValue, largest first.
                        var greenGreyGrid = algoGridSource.Where(isGreyGreen).OrderByDescending(gg => gg.Contract.AbsPivotValue)
                            .Concat(algoGridSource.Where(isGreyRed).OrderByDescending(gg => gg.Contract.AbsPivotValue));


                        // Grey rows get the same cross-timeframe scoring as the MTF sort, built
                        // over their own set of indexes.
                        var algoGreyElementsInput = myhmes.Where(re => re.IsGrey).ToList();
                        var algoWhiteElements = myhmes.Where(re => HeatMapElement.IsWhite(re));

                        var algoSortDebugOutput = (sortParams != null && sortParams.DebugMtfSort) || Debugger.IsAttached;
                        var algoDebugMtfTickers = new HashSet<string>(
                            sortParams != null && sortParams.DebugMtfTickers != null
                                ? sortParams.DebugMtfTickers.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim().ToUpperInvariant())
                                : Enumerable.Empty<string>());

                        var algoRealtimePairs = AllRealtimeHeatMapElements != null ? AllRealtimeHeatMapElements.ToArray() : new KeyValuePair<TickerTimeFrame, HeatMapElement>[0];
                        var algoMtfSnapshotByTfKey = new Dictionary<string, MtfSnapshot>(algoRealtimePairs.Length);
                        var algoMtfSnapshotsByTickerPair = new Dictionary<string, List<MtfSnapshot>>(64);
                        foreach (var pair in algoRealtimePairs)
                        {
                            var tf = pair.Key;
                            var hme = pair.Value;
                            if (tf == null || hme == null) continue;
                            // The same skip rules as the MTF sort keep incomplete entries out of
                            // both indexes.
                            if (string.IsNullOrEmpty(tf.Ticker)) continue;

                            var algoSnapshot = new MtfSnapshot
                            {
                                TimeFrame = tf.TimeFrame,
                                IsGrey = hme.IsGrey,
                                IsGain = hme.IsGain,
                                IsGreyGain = hme.IsGreyGain,
                                MomentumScore = hme.PivotScore,
                                ToTriggerPct = hme.ToTriggerPct,
                                LengthOfTradingDay = hme.LengthOfTradingDay
                            };
                            algoMtfSnapshotByTfKey[MtfKey(tf.Ticker, tf.Pair, tf.TimeFrame)] = algoSnapshot;

                            var algoSnapKey = MtfTickerPairKey(tf.Ticker, tf.Pair);
                            List<MtfSnapshot> algoSnapList;
                            if (!algoMtfSnapshotsByTickerPair.TryGetValue(algoSnapKey, out algoSnapList)) { algoSnapList = new List<MtfSnapshot>(8); algoMtfSnapshotsByTickerPair[algoSnapKey] = algoSnapList; }
                            // The per-ticker-pair list holds the same snapshot object as the
                            // dictionary entry.
                            algoSnapList.Add(algoSnapshot);
                        }

                        if (algoSortDebugOutput)
                            TraceMtfSnapshotSummary(myhmes, algoRealtimePairs, algoMtfSnapshotByTfKey);

                        // Grey rows are ordered by their cross-timeframe agreement score.

                        var algoGreyScored = new List<MtfScoredElement>(algoGreyElementsInput.Count);
                        foreach (var ele in algoGreyElementsInput)
                        {
                            if (ele == null) continue;
                            var pi = ele.timePeriod;
                            var dir = GetDirection(ele.IsGain, ele.IsGrey, ele.IsGreyGain);
                            // A grey row takes the direction inferred from its neighboring timeframes.
                            var dir0 = dir;
                            if (ele.IsGrey)
                            {
                                var inferred = InferDirectionFromNeighbors(ele.Ticker, ele.Pair, pi, ele.LengthOfTradingDay, dir, algoMtfSnapshotByTfKey);
                                if (inferred != dir) dir0 = inferred;
                            }
                            var score = ComputeMtfAlignmentScore(ele.Ticker, ele.Pair, pi, ele.LengthOfTradingDay, dir0, ele.IsGrey, algoMtfSnapshotByTfKey, algoSortDebugOutput, algoDebugMtfTickers);
                            var perfectClass = ComputeMtfPerfectClass(ele.Ticker, ele.Pair, algoMtfSnapshotsByTickerPair);
                            algoGreyScored.Add(new MtfScoredElement
                            {
                                Element = ele,
                                Dir0 = dir,
                                CurrentIsGrey = ele.IsGrey,
                                PerfectClass = perfectClass,
                                Score = score
                            });
                        }
                        // The order matches MTF but has no Row tie-break; rows with equal keys
                        // keep their input order because OrderBy is stable.
                        var algoGreyTriggerElements = algoGreyScored
                            .OrderBy(x => x.PerfectClass)
                            .ThenBy(x => x.CurrentIsGrey ? 1 : 0)
                            .ThenByDescending(x => x.Score)
                            .Select(x => x.Element);

                        // White rows use the same AlgoSize ranking as the non-alive bucket.
                        var algoWhiteGrid = algoWhiteElements.Where(isGreyGreen).OrderByDescending(gg => gg.Contract.AlgoSize)
                            .Concat(algoWhiteElements.Where(isGreyRed).OrderByDescending(gg => gg.Contract.AlgoSize));

                        // The buckets are joined alive, grey, non-alive, then white, and this
                        // joined sequence is what the restore step receives.
                        var algo = greenGreyGrid.Concat(algoGreyTriggerElements).Concat(greyGreenGrid).Concat(algoWhiteGrid);
                        RealTimeElements = algo;
                        break;
            }

            if (Sort != SortEnum.RowColumn)
            {
                var beforePreserveCount = RealTimeElements != null ? RealTimeElements.Count() : 0;
                // Every mode except RowColumn passes through here, using the null-free input copy
                // as the reference list of rows that must appear.
                RealTimeElements = PreserveAllSortInputRows(rtElementList, RealTimeElements);
                var afterPreserveCount = RealTimeElements != null ? RealTimeElements.Count() : 0;
                // Only a growth in the count is reported; a zero or negative difference logs
                // nothing.
                var restoredCount = afterPreserveCount - beforePreserveCount;
                if (restoredCount > 0)
                {
                    TraceRunSummary(string.Format(
                        "Sort {0} restored {1} row(s) that would have been filtered out (input={2})",
                        Sort, restoredCount, rtElementList.Count));
                }
            }

            // Row numbers in the outputs start at 1 and follow the final sorted order.
            int row1 = 1;

            if(Sort != SortEnum.RowColumn)
            {
                // When initial realtime elements are supplied, rtElements is rebuilt from them
                // instead of from the sorted rows themselves.
                if (sortParams != null && sortParams.InitialRealTimeElements != null)
                {
                    rtElements = new List<HeatMapElement>();
                }
                foreach (var hme in RealTimeElements)
                {
                    hme.Row = row1;
                    if (sortParams != null && sortParams.InitialRealTimeElements != null)
                    {
                        // The initial elements of the row's ticker and pair take its row number.
                        foreach (var rt in sortParams.InitialRealTimeElements.Where(e => (e.Pair == hme.Pair && e.Ticker == hme.Ticker)).OrderBy(e => e.Row).ToList())
                        {
                            // Each initial element with the same ticker and pair (compared
                            // exactly, case-sensitive) takes the sorted row's number and is added
                            // in its previous Row order.
                            rt.Row = row1;
                            rtElements.Add(rt);
                        }
                    }
                    else
                    {
                        rtElements.Add(hme);
                    }

                    // Expand sector elements into full grid rows using the full elements list.
                    foreach (var element in gridElementList.Where(e => (e.Pair == hme.Pair && e.Ticker == hme.Ticker)).OrderBy(e => e.Row).ToList())
                    {
                        // Grid elements matching the row's ticker and pair all take its number and
                        // are appended in their previous Row order, so elements ends up grouped
                        // row by row.
                        element.Row = row1;
                        elements.Add(element);
                    }

                    row1 = row1 + 1;
                }
            }
            else
            {
                // Every laid-out row produces exactly this many cells, whether they are real or
                // blank.
                int columnCount = 100;
                int Gap = 0;
                foreach (var hme in RealTimeElements)
                {
                    // A row whose timePeriod is not 4 is always laid out; a row with timePeriod 4
                    // is laid out only when LengthOfTradingDay exceeds 16 hours, so 16:30 passes
                    // and exactly 16:00 does not. A skipped row gets no number and appears in
                    // neither output list.
                    if (hme.timePeriod !=4 || 
                        (hme.timePeriod == 4 && TimeSpan.Compare(hme.LengthOfTradingDay, new TimeSpan(16, 00, 0)) == 1))
                    {

                        hme.Row = row1;
                        rtElements.Add(hme);

                        // Expand sector elements into full grid rows using the full elements list.
                        var MyElms = gridElementList.Where(e => (e.Pair == hme.Pair && e.Ticker == hme.Ticker)).OrderByDescending(e => e.Date).Take(columnCount).OrderBy(e => e.Date).ToList();
                        Gap = 0;
                        var elecount = (MyElms.Count() + 1);
                        // difference marks the last blank column. Example: 3 elements give
                        // elecount 4 and difference 96, so columns 0 to 96 are blanks (Gap reaches
                        // 97) and columns 97, 98 and 99 take elements 0, 1 and 2. With 100
                        // elements, difference is -1 and no blank is made.
                        var difference = columnCount - elecount;
                        // When no grid element matches the row, the realtime row's own timeframe
                        // is used for the blank cells.
                        var firsttimeperiod = MyElms.Count > 0 ? MyElms[0].timePeriod : hme.timePeriod;
                        for (var i = 0; i < columnCount; i++)
                        {
                            if (i > difference)
                            {
                                // i - Gap maps the column to an element index that starts at 0
                                // just after the last blank.
                                MyElms[(i - Gap)].ColumnNumber = i;
                                MyElms[(i - Gap)].Column = i;
                                MyElms[(i - Gap)].Row = row1;
                                MyElms[(i - Gap)].RowNumber = row1;
                                elements.Add(MyElms[(i - Gap)]);
                            }
                            else
                            {
                                Gap += 1;
                                // Blank cells fill the left columns and share the row number of
                                // the row they pad, along with the timeframe picked above.
                                HeatMapElement Blankel = new HeatMapElement();
                                Blankel.Ticker = "Price History Has Not Started At This Date";
                                Blankel.AlgoSize = 0;
                                Blankel.BackColour = 255;
                                Blankel.PivotScore = -1;
                                Blankel.timePeriod = firsttimeperiod;
                                Blankel.Column = i;
                                Blankel.ColumnNumber = i;
                                Blankel.Row = row1;
                                Blankel.RowNumber = row1;

                                elements.Add(Blankel);
                            }

                        }
                        // row1 advances only for rows that were laid out, so skipped rows leave no
                        // gap in the numbering.
                        row1 = row1 + 1;
                    }
                }
            }
            // Elements holds the expanded grid cells, RtElements holds one entry per numbered row
            // (or the matching initial elements), and InputRtCount holds the raw input size.
            gridElements.Elements = elements;
            gridElements.RtElements = rtElements;
            gridElements.InputRtCount = sortGridInputRtCount;

            // The summary compares the raw input count with both output lists, including rows
            // RowColumn skipped.
            TraceSortRowSummary(
                "SortGrid",
                sortParams,
                rtElements,
                elements,
                sortGridInputRtCount);

            return gridElements;
        }
    }
}
