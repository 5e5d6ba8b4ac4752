/*
 * Builds a hybrid line-break chart from daily price rows. Each day's close either extends the
 * current up or down bar, starts a new bar in the same direction, or reverses once price crosses a
 * level set by the last NumberOfLinesToBreak bars. The Ohlc overload packs prices into a
 * close/open/high/low matrix and calls the matrix overload. That overload keeps a rolling mean and
 * standard deviation of absolute close-to-close changes and turns them into a move size, which
 * filters reversals after large gaps and is handed to SplitTest to cut oversized bars into stacked
 * slices. GetReversalPrice supplies the highest high or lowest low of the latest bars, and all
 * rows go into one list that is returned.
 */
using System;
using System.Collections.Generic;
using SectorRotationApp.Shared.Models;
using System.Linq;


namespace SectorRotationApp.Providers.Calculation
{
    /// <summary>
    /// Stateless: all working state lives in locals of the matrix overload, so calls for different
    /// tickers share no data.
    /// </summary>
    public static class HybridLineBreakNew
    {
        /// <summary>
        /// Expects one matrix row per date, with column 0 close, 2 high and 3 low, as laid out by
        /// the Ohlc overload, and at least as many rows as BasketDates has entries. Returns null
        /// for a null matrix or fewer than nine rows. Until the volatility window is full and
        /// yields a positive size, the list holds only the seed bar.
        /// </summary>
        public static List<LineBreakRow> GetHybridLineBreakReversal(string Ticker, double[,] BasketPrices, DateTime[] BasketDates,
            int NumberOfLinesToBreak, double NumberofSDsFromTheMean, int SdLookback, double sdsFromTheMeanStop)
        {
            // The chart being built. Rows are appended in time order, and existing rows are also
            // edited in place: end dates, reversal prices and tags.
            var pbBars = new List<LineBreakRow>();
            // Counts the reversal and down bars handed to SplitTest; the count is not part of the
            // result.
            var splitCount = 0;
            if (BasketPrices == null) return null;
            if (BasketPrices.GetLength(0) <= 8) return null;
            // Ring buffer of the last SdLookback absolute close changes. With SdLookback zero or
            // less it stays empty, no size is ever computed, and only the seed bar is produced.
            var sdArray = SdLookback > 0 ? new double[SdLookback] : new double[0];
            // Running sum and sum of squares of the buffered changes, so the mean and variance
            // update in constant time per day.
            double sdRunning = 0;
            double sqSdRunning = 0;
            // Move size used by the gap filters and by SplitTest. It keeps its last value on days
            // it is not recomputed, and while it is zero none of the bar logic runs.
            double standardDeviation = 0;
            // Clamp band for the move size: mean plus or minus sd times sdsFromTheMeanStop.
            var candleSdUp = 0.0;
            var candleSdDn = 0.0;
            // history always refers to the most recently created row. The seed row takes the first
            // close as its reversal level.
            var history = new LineBreakRow() { Ticker = Ticker, ReversalPrice = BasketPrices[0, 0]};
            // Starts at 1 because each day is compared with the previous close; the loop is
            // bounded by the date array, not the price rows.
            for (var i = 1; i < BasketDates.Count(); i++)
            {
                // Set once a branch has added or handled a bar for day i, so later branches in the
                // same iteration add nothing more.
                var isCandleAddHandledHere = false;
                // The first day seeds an up bar labeled IB whose low is the first close and whose
                // high is the second close, whatever their order. The flag it sets blocks every
                // other addition that day.
                if (i == 1)
                {
                    history.BarStartDate = BasketDates[i - 1];
                    history.BarEndDate = BasketDates[i];
                    history.IsGain = true;
                    history.BarHigh = BasketPrices[i, 0];
                    history.BarLow = BasketPrices[i - 1, 0];
                    history.BarPrice = history.BarLow;
                    history.ReversalPrice = BasketPrices[i - 1, 0];
                    history.TypeTag = "IB";
                    history.PbCounter = 1;
                    pbBars.Add(history);
                    isCandleAddHandledHere = true;
                }

                // Because the row history points to is held in pbBars, this stretches the latest
                // created row to the current date even on days that add nothing.
                history.BarEndDate = BasketDates[i];
                double sd, m;
                // The absolute change between consecutive closes feeds the volatility window.
                var lastsd = Math.Abs(BasketPrices[i, 0] - BasketPrices[i - 1, 0]);
                if (SdLookback > 0)
                {
                    // The slot for this change cycles through the buffer. Once i - 1 reaches
                    // SdLookback, the slot still holds the change from SdLookback days earlier, so
                    // that change is taken out of both sums before being overwritten.
                    var index = (i - 1) % SdLookback;
                    if (i - 1 >= SdLookback)
                    {
                        var removedSd = sdArray[index];
                        sdRunning -= removedSd;
                        sqSdRunning -= removedSd * removedSd;
                    }

                    sdArray[index] = lastsd;
                    sdRunning += lastsd;
                    sqSdRunning += lastsd * lastsd;


                    // The window first holds SdLookback changes when i equals SdLookback; before
                    // that no size is computed.
                    if (i >= SdLookback)
                    {
                        m = sdRunning / SdLookback;


                        // Population standard deviation, computed as the mean of squares minus the
                        // squared mean. Example with SdLookback 3 and changes 1, 2, 3: sum 6,
                        // squares 14, m = 2, variance 14/3 - 4 ≈ 0.667, sd ≈ 0.816.
                        sd = Math.Sqrt(sqSdRunning / SdLookback - m * m);
                        candleSdUp = m + sd * sdsFromTheMeanStop;
                        candleSdDn = m - sd * sdsFromTheMeanStop;

                        // When the mean is zero the previous size is kept.
                        if (m != 0 && m + sd != 0)
                        {
                            // Continuing the example with NumberofSDsFromTheMean 1 and a stop of
                            // 0.5: the size is 2.816 and the band runs from 1.592 to 2.408, so the
                            // size is clamped to 2.408.
                            standardDeviation = m + NumberofSDsFromTheMean * sd;
                            if (standardDeviation > candleSdUp)
                            {
                                standardDeviation = candleSdUp;
                            }

                            if (standardDeviation < candleSdDn)
                            {
                                standardDeviation = candleSdDn;
                            }
                        }
                    }
                }

                // No bar logic runs until a positive move size exists.
                if (standardDeviation > 0)
                {
                    int barCount;
                    if (pbBars.Count() > 0)
                    {
                        barCount = pbBars.Count();

                        // First pass when the last bar is rising. It tests in turn for a down
                        // reversal (RD1), a new up bar (NU), and an extension of the current bar
                        // (DB+).
                        if (pbBars[barCount - 1].IsGain)
                        {
                            // The reversal level of an up bar is its stored ReversalPrice. Once
                            // more than NumberOfLinesToBreak bars exist, it is instead the lowest
                            // BarLow of the last NumberOfLinesToBreak bars. Example with 3 lines
                            // and lows 10, 11, 12: the level is 10.
                            var maxOfMin = pbBars.Last().ReversalPrice;
                            if (barCount > NumberOfLinesToBreak)
                            {
                                var minClose = double.MaxValue;
                                for (var x = 1; x <= NumberOfLinesToBreak; x++)
                                {
                                    if (pbBars[barCount - x].BarLow < minClose)
                                        minClose = pbBars[barCount - x].BarLow;
                                }
                                maxOfMin = minClose;
                            }

                            // Reverses down when the day's low pierces that level. A day whose low
                            // dips through, but whose close stays more than twice the move size
                            // above the level, is not treated as a reversal.
                            if (!isCandleAddHandledHere && barCount > NumberOfLinesToBreak && pbBars.Last().IsGain &&
                                BasketPrices[i, 3] < maxOfMin && !(BasketPrices[i, 0] - maxOfMin > standardDeviation * 2))
                            {
                                // The new down bar hangs from the previous bar's low down to
                                // today's close.
                                history = new LineBreakRow() {Ticker = Ticker};
                                pbBars[barCount - 1].BarEndDate = BasketDates[i];

                                history.BarHigh = pbBars[barCount - 1].BarLow;
                                history.BarLow = BasketPrices[i, 0];
                                history.BarStartDate = BasketDates[i];
                                history.BarEndDate = BasketDates[i];
                                history.IsGain = false;
                                history.BarPrice = history.BarLow;
                                history.TypeTag = "RD1 " + barCount.ToString();
                                // The new bar's level is the highest BarHigh of the last
                                // NumberOfLinesToBreak bars, taken before the new bar is added.
                                var maxMin = GetReversalPrice(pbBars, barCount, NumberOfLinesToBreak, true);
                                history.ReversalPrice = maxMin;
                                // If the close is above the bar's top, today's low becomes the
                                // bottom instead.
                                if (history.BarHigh < history.BarLow)
                                    history.BarLow = BasketPrices[i, 3];

                                splitCount++;

                                history.PbCounter = barCount;
                                // SplitTest returns null when the bar fits within the move size.
                                // Otherwise it returns the shortened bar followed by its slices,
                                // running top to bottom for a down bar, and they are appended
                                // together.
                                var split = SplitTest(history, standardDeviation, maxMin, NumberOfLinesToBreak);
                                if (split == null)
                                    pbBars.Add(history);
                                else
                                {
                                    pbBars.AddRange(split);
                                    barCount = pbBars.Count();
                                    // The level is recomputed over the newest rows, which now
                                    // include the slices. It is written only to the newest
                                    // split.Count() - 1 rows, the slices; the shortened bar at the
                                    // front of the split keeps the level SplitTest gave it.
                                    maxMin = GetReversalPrice(pbBars, barCount, NumberOfLinesToBreak, true);
                                    for (var sx = 0; sx < split.Count() - 1; sx++)
                                    {
                                        pbBars[barCount - (1 + sx)].ReversalPrice = maxMin;
                                    }
                                }

                                isCandleAddHandledHere = true;
                            }

                            // The NU test uses the lowest low of the last NumberOfLinesToBreak
                            // bars, or the first bar's low while the chart is not longer than
                            // that.
                            barCount = pbBars.Count();
                            var xxxx = pbBars[0].BarLow;
                            if (barCount > NumberOfLinesToBreak)
                                xxxx = GetReversalPrice(pbBars, barCount, NumberOfLinesToBreak, false);
                            // A new up bar needs a close above the last bar's high and a day's low
                            // above that level.
                            if (barCount > NumberOfLinesToBreak && !isCandleAddHandledHere &&
                                BasketPrices[i, 0] > pbBars.Last().BarHigh && (BasketPrices[i, 3] > xxxx))
                            {
                                if (!isCandleAddHandledHere)
                                {
                                    barCount = pbBars.Count();
                                    history = new LineBreakRow()
                                    {
                                        Ticker = Ticker, IsGain = true,
                                        BarStartDate = BasketDates[i]
                                    };
                                    pbBars[barCount - 1].BarEndDate = BasketDates[i];
                                    history.BarHigh = BasketPrices[i, 0];
                                    // The new up bar rises from the previous bar's high to today's
                                    // close.
                                    history.BarLow = pbBars[barCount - 1].BarHigh;
                                    history.BarEndDate = BasketDates[i];
                                    history.BarPrice = history.BarHigh;
                                    history.PbCounter = barCount;
                                    history.TypeTag = "NU";

                                    // The previous bar's level, kept only for the diagnostic tag.
                                    var xx = pbBars[barCount - 1].ReversalPrice;
                                    // The level for the new bar is the lowest BarLow of the last
                                    // NumberOfLinesToBreak existing bars.
                                    var maxOfMax = GetReversalPrice(pbBars, barCount, NumberOfLinesToBreak, false);
                                    if (barCount > NumberOfLinesToBreak)
                                    {

                                        history.ReversalPrice = maxOfMax;

                                        var split = SplitTest(history, standardDeviation, maxOfMax, NumberOfLinesToBreak);
                                        if (split == null)
                                        {
                                            maxOfMax = GetReversalPrice(pbBars, barCount, NumberOfLinesToBreak, false);
                                            pbBars.Add(history);
                                            barCount = pbBars.Count();
                                            history.ReversalPrice = maxOfMax;
                                            // The tag records the new bar count, the new level and
                                            // the previous bar's level.
                                            history.TypeTag = "NU" + barCount.ToString() + " " + maxOfMax.ToString() + " OLD " + xx.ToString();
                                        }
                                        else
                                        {
                                            pbBars.AddRange(split);
                                            barCount = pbBars.Count();
                                            // After a split, the level is recomputed over the rows
                                            // just added and written to every split row, including
                                            // the shortened original bar.
                                            maxOfMax = GetReversalPrice(pbBars, barCount, NumberOfLinesToBreak, false);
                                            history.ReversalPrice = maxOfMax;
                                            for (int sx = 0; sx < split.Count(); sx++)
                                            {
                                                pbBars[barCount - (1 + sx)].ReversalPrice = maxOfMax;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        history.ReversalPrice = maxOfMax;
                                        pbBars.Add(history);
                                    }
                                        
                                    isCandleAddHandledHere = true;
                                }
                            }
                            else if (!isCandleAddHandledHere && BasketPrices[i, 3] > pbBars[pbBars.Count() - 1].ReversalPrice)
                            {
                                barCount = pbBars.Count();
                                if (barCount > NumberOfLinesToBreak + 1)
                                {
                                    var minClose = double.MaxValue;
                                    for (var x = 1; x <= NumberOfLinesToBreak; x++)
                                    {
                                        if (pbBars[barCount - x].BarLow < minClose)
                                            minClose = pbBars[barCount - x].BarLow;
                                    }
                                    pbBars[barCount - 1].ReversalPrice = minClose;
                                }
                                else
                                {
                                    pbBars[pbBars.Count() - 1].ReversalPrice = pbBars[0].BarLow;
                                }
                                // A top slice (tag starting SUn) moves its start date to the first
                                // day that extends it. The DB+ marker appended afterwards stops
                                // later days from moving it again.
                                var rtag = pbBars[barCount - 1].TypeTag;
                                if (rtag.StartsWith("SUn") && !rtag.Contains("DB+"))
                                {
                                    pbBars[barCount - 1].BarStartDate = BasketDates[i];
                                }


                                pbBars[barCount - 1].TypeTag += "DB+";
                                pbBars[barCount - 1].BarEndDate = BasketDates[i];
                            }
                        }
                        else
                        {
                            // First pass when the last bar is falling. It mirrors the rising case
                            // with an up reversal (RU1), and while the chart is still short, a bar
                            // labeled BRI.
                            var minOfMax = pbBars.Last().ReversalPrice;
                            barCount = pbBars.Count();
                            // The level of a down bar is its stored ReversalPrice, or the highest
                            // BarHigh of the last NumberOfLinesToBreak bars once more than
                            // NumberOfLinesToBreak + 1 bars exist.
                            if (barCount > NumberOfLinesToBreak && barCount > NumberOfLinesToBreak + 1)
                            {
                                var maxClose = double.MinValue;
                                for (var x = 1; x <= NumberOfLinesToBreak; x++)
                                {
                                    if (pbBars[barCount - x].BarHigh > maxClose)
                                        maxClose = pbBars[barCount - x].BarHigh;
                                }
                                minOfMax = maxClose;
                            }

                            // Reverses up when the day's high crosses the level, unless the close
                            // is still more than twice the move size below it.
                            if (pbBars.Count() > NumberOfLinesToBreak && BasketPrices[i, 2] > minOfMax &&
                                !(minOfMax - BasketPrices[i, 0] > standardDeviation * 2))
                            {
                                if (!isCandleAddHandledHere)
                                {
                                    history = new LineBreakRow()
                                    {
                                        Ticker = Ticker, IsGain = true,
                                        BarStartDate = BasketDates[i]
                                    };
                                    pbBars[barCount - 1].BarEndDate = BasketDates[i];
                                    history.BarHigh = BasketPrices[i, 0];
                                    // The up bar rises from the previous bar's high to today's
                                    // close. If the close is under that base, the day's high and
                                    // low form the bar instead.
                                    history.BarLow = pbBars[barCount - 1].BarHigh;
                                    if (history.BarHigh < history.BarLow)
                                    {
                                        history.BarHigh = BasketPrices[i, 2];
                                        history.BarLow = BasketPrices[i, 3];
                                    }

                                    history.BarEndDate = BasketDates[i];
                                    history.BarPrice = history.BarHigh;
                                    history.TypeTag = "RU1 " + barCount.ToString();

                                    // The level for the new bar is the lowest BarLow of the last
                                    // NumberOfLinesToBreak bars. After a split it is recomputed
                                    // over the newest rows and written to every split row.
                                    var maxMin = GetReversalPrice(pbBars, barCount, NumberOfLinesToBreak, false);
                                    history.ReversalPrice = maxMin;
                                    splitCount++;

                                    history.PbCounter = barCount;
                                    var split = SplitTest(history, standardDeviation, maxMin, NumberOfLinesToBreak);
                                    if (split == null)
                                        pbBars.Add(history);
                                    else
                                    {
                                        pbBars.AddRange(split);
                                        barCount = pbBars.Count();
                                        maxMin = GetReversalPrice(pbBars, barCount, NumberOfLinesToBreak, false);
                                        for (var sx = 0; sx < split.Count(); sx++)
                                        {
                                            pbBars[barCount - (1 + sx)].ReversalPrice = maxMin;
                                        }
                                    }

                                    isCandleAddHandledHere = true;
                                }
                            }
                            else if (pbBars.Count() <= NumberOfLinesToBreak && pbBars.Count() > 0)
                            {
                                var lessThat = true;
                                for (var x = 1; x <= pbBars.Count(); x++)
                                {
                                    if (BasketPrices[i, 0] > pbBars[pbBars.Count() - x].BarHigh) lessThat = true;
                                }

                                if (lessThat)
                                {
                                    if (!isCandleAddHandledHere)
                                    {
                                        history = new LineBreakRow()
                                        {
                                            Ticker = Ticker, IsGain = true,
                                            BarStartDate = BasketDates[i]
                                        };
                                        // The BRI bar rises from the last bar's high to today's
                                        // close and starts the counter at 1.
                                        pbBars[pbBars.Count() - 1].BarEndDate = BasketDates[i];
                                        history.BarHigh = BasketPrices[i, 0];
                                        history.BarLow = pbBars[pbBars.Count() - 1].BarHigh;
                                        history.BarEndDate = BasketDates[i];
                                        history.BarPrice = history.BarHigh;
                                        history.TypeTag = "BRI";
                                        history.PbCounter = 1;
                                        // Its level is the first day's high. When the split yields
                                        // at least NumberOfLinesToBreak rows, every split row is
                                        // set back to that high, replacing the level SplitTest
                                        // computed.
                                        var maxMin = BasketPrices[0, 2];
                                        history.ReversalPrice = maxMin;

                                        var split = SplitTest(history, standardDeviation, maxMin, NumberOfLinesToBreak);
                                        if (split == null)
                                            pbBars.Add(history);
                                        else
                                        {
                                            pbBars.AddRange(split);
                                            if (split.Count() > NumberOfLinesToBreak - 1)
                                            {
                                                foreach (var spl in split)
                                                {
                                                    spl.ReversalPrice = maxMin;
                                                }
                                            }
                                        }

                                        isCandleAddHandledHere = true;
                                    }
                                }
                                else
                                {
                                    pbBars[pbBars.Count() - 1].BarEndDate = BasketDates[i];
                                    pbBars[pbBars.Count() - 1].BarHigh = BasketPrices[i, 0];
                                    pbBars[pbBars.Count() - 1].TypeTag += "H+";
                                }
                            }
                        }
                    }

                    if (i == 1)
                    {
                        if (!isCandleAddHandledHere)
                        {
                            history.BarStartDate = BasketDates[i - 1];
                            history.BarEndDate = BasketDates[i];
                            history.IsGain = false;
                            history.BarHigh = BasketPrices[i - 1, 0];
                            history.BarLow = BasketPrices[i, 0];
                            history.BarPrice = history.BarLow;
                            history.TypeTag = "IL";
                            history.ReversalPrice = BasketPrices[i - 1, 0];
                            splitCount++;
                            history.PbCounter = 1;
                            var maxMin = history.ReversalPrice;
                            var split = SplitTest(history, standardDeviation, maxMin, NumberOfLinesToBreak);
                            if (split == null)
                                pbBars.Add(history);
                            else
                            {
                                pbBars.AddRange(split);
                                if (split.Count() > NumberOfLinesToBreak - 1)
                                {
                                    maxMin = history.ReversalPrice;
                                    foreach (var spl in split)
                                    {
                                        spl.ReversalPrice = maxMin;
                                    }
                                }
                            }

                            isCandleAddHandledHere = true;
                        }
                    }
                    else if (!pbBars[pbBars.Count() - 1].IsGain)
                    {
                        barCount = pbBars.Count();
                        var maxOfMin = pbBars.Last().ReversalPrice;
                        if (barCount > NumberOfLinesToBreak && barCount > NumberOfLinesToBreak + 1)
                        {
                            var maxClose = double.MinValue;
                            for (var x = 1; x <= NumberOfLinesToBreak; x++)
                            {
                                if (pbBars[barCount - x].BarHigh > maxClose)
                                    maxClose = pbBars[barCount - x].BarHigh;
                            }
                            maxOfMin = maxClose;
                        }

                        // RU2 differs from RU1 in two ways. A close more than one size below the
                        // level, rather than two, blocks the reversal. And only the day's high
                        // replaces a top that would sit below the base.
                        if (pbBars.Count() > NumberOfLinesToBreak && BasketPrices[i, 2] > maxOfMin &&
                            !(maxOfMin - BasketPrices[i, 0] > standardDeviation) && !isCandleAddHandledHere)
                        {
                            history = new LineBreakRow()
                            {
                                Ticker = Ticker, IsGain = true,
                                BarStartDate = BasketDates[i]
                            };
                            pbBars[barCount - 1].BarEndDate = BasketDates[i];
                            history.BarHigh = BasketPrices[i, 0];
                            history.BarLow = pbBars[barCount - 1].BarHigh;
                            if (history.BarHigh < history.BarLow)
                                history.BarHigh = BasketPrices[i, 2];

                            history.BarEndDate = BasketDates[i];
                            history.BarPrice = history.BarHigh;
                            history.TypeTag = "RU2 " + barCount.ToString();

                            var maxMin = GetReversalPrice(pbBars, barCount, NumberOfLinesToBreak, false);
                            history.ReversalPrice = maxMin;
                            splitCount++;

                            history.PbCounter = barCount;
                            var split = SplitTest(history, standardDeviation, maxMin, NumberOfLinesToBreak);
                            if (split == null)
                                pbBars.Add(history);
                            else
                            {
                                pbBars.AddRange(split);
                                barCount = pbBars.Count();
                                // After a split, the recomputed level goes to the newest
                                // split.Count() - 1 rows, the slices, and not to the shortened
                                // bar.
                                maxMin = GetReversalPrice(pbBars, barCount, NumberOfLinesToBreak, false);
                                for (var sx = 0; sx < split.Count() - 1; sx++)
                                {
                                    pbBars[barCount - (1 + sx)].ReversalPrice = maxMin;
                                }
                            }

                            isCandleAddHandledHere = true;
                        }

                        barCount = pbBars.Count();
                        // ND test: a new down bar needs a close under the last bar's low and a
                        // day's high under the highest BarHigh of the last NumberOfLinesToBreak
                        // bars.
                        var xxx = GetReversalPrice(pbBars, barCount, NumberOfLinesToBreak, true);
                        if (BasketPrices[i, 0] < pbBars[barCount - 1].BarLow && BasketPrices[i, 2] < xxx)
                        {
                            if (!isCandleAddHandledHere)
                            {
                                history = new LineBreakRow()
                                {
                                    Ticker = Ticker, IsGain = false,
                                    BarStartDate = BasketDates[i]
                                };
                                pbBars[barCount - 1].BarEndDate = BasketDates[i];
                                // The new down bar hangs from the previous bar's low to today's
                                // close.
                                history.BarLow = BasketPrices[i, 0];
                                history.BarHigh = pbBars[barCount - 1].BarLow;
                                history.BarEndDate = BasketDates[i];
                                history.BarPrice = history.BarLow;
                                history.TypeTag = "ND";
                                if (barCount > NumberOfLinesToBreak)
                                {
                                    barCount = pbBars.Count();
                                    history.PbCounter = barCount;
                                    var xx = pbBars[barCount - 1].ReversalPrice;
                                    // The level is the highest high of the last
                                    // NumberOfLinesToBreak bars. In the split path it is taken
                                    // before the slices are appended and is then written to every
                                    // split row.
                                    var maxMin = GetReversalPrice(pbBars, barCount, NumberOfLinesToBreak, true);
                                    history.ReversalPrice = maxMin;
                                    var split = SplitTest(history, standardDeviation, maxMin, NumberOfLinesToBreak);
                                    if (split == null)
                                    {
                                        maxMin = GetReversalPrice(pbBars, barCount, NumberOfLinesToBreak, true);
                                        pbBars.Add(history);
                                        barCount = pbBars.Count();
                                        history.ReversalPrice = maxMin;
                                        history.TypeTag = "ND" + barCount.ToString() + " " + maxMin.ToString() + " OLD " + xx.ToString();
                                    }
                                    else
                                    {
                                        maxMin = GetReversalPrice(pbBars, barCount, NumberOfLinesToBreak, true);
                                        pbBars.AddRange(split);
                                        barCount = pbBars.Count();
                                        history.ReversalPrice = maxMin;
                                        for (var sx = 0; sx < split.Count(); sx++)
                                        {
                                            pbBars[barCount - (1 + sx)].ReversalPrice = maxMin;
                                        }
                                    }
                                }
                                else
                                {
                                    // With no more than NumberOfLinesToBreak bars, the level falls
                                    // back to the first bar's high, or to the first day's high if
                                    // the chart is empty.
                                    if (pbBars.Count() == 0)
                                        history.ReversalPrice = BasketPrices[0, 2];
                                    else
                                        history.ReversalPrice = pbBars[0].BarHigh;

                                    pbBars.Add(history);
                                }

                                isCandleAddHandledHere = true;
                            }
                        }
                        else if (!isCandleAddHandledHere)
                        {
                            barCount = pbBars.Count();
                            if (barCount > NumberOfLinesToBreak)
                            {
                                pbBars[barCount - 1].ReversalPrice = GetReversalPrice(pbBars, barCount, NumberOfLinesToBreak, true);
                            }
                            else
                            {
                                pbBars[barCount - 1].ReversalPrice = pbBars[0].BarHigh;
                            }

                            var rtag = pbBars[barCount - 1].TypeTag;
                            // A bottom slice (tag starting SDn) moves its start date on the first
                            // extending day only, because of the DR+ marker appended below.
                            if (rtag.StartsWith("SDn") && !rtag.Contains("DR+"))
                            {
                                pbBars[barCount - 1].BarStartDate = BasketDates[i];
                            }

                            pbBars[barCount - 1].BarEndDate = BasketDates[i];
                            pbBars[barCount - 1].TypeTag += "DR+";
                        }
                    }
                    else
                    {
                        // Second pass when the last bar is rising. RD2 compares the day's low with
                        // the last bar's stored ReversalPrice directly, without recomputing it
                        // from recent lows, and applies the same two-size close filter as RD1.
                        barCount = pbBars.Count();
                        var checkClose = pbBars.Last().ReversalPrice;
                        if (!isCandleAddHandledHere && barCount > NumberOfLinesToBreak && pbBars.Last().IsGain &&
                            BasketPrices[i, 3] < checkClose && !(BasketPrices[i, 0] - checkClose > standardDeviation * 2))
                        {
                            history = new LineBreakRow() {Ticker = Ticker};
                            pbBars[barCount - 1].BarEndDate = BasketDates[i];
                            history.BarHigh = pbBars[barCount - 1].BarLow;
                            history.BarLow = BasketPrices[i, 0];
                            history.BarStartDate = BasketDates[i];
                            history.BarEndDate = BasketDates[i];
                            history.IsGain = false;
                            history.BarPrice = history.BarLow;
                            history.TypeTag = "RD2 " + barCount.ToString();


                            // The new down bar's level is the highest high of the last
                            // NumberOfLinesToBreak bars before it is added.
                            var maxMin = GetReversalPrice(pbBars, barCount, NumberOfLinesToBreak, true);
                            history.ReversalPrice = maxMin;
                            if (history.BarHigh < history.BarLow)
                                history.BarLow = BasketPrices[i, 3];

                            splitCount++;
                            history.PbCounter = barCount;
                            var split = SplitTest(history, standardDeviation, maxMin, NumberOfLinesToBreak);
                            if (split == null)
                                pbBars.Add(history);
                            else
                            {
                                pbBars.AddRange(split);
                                barCount = pbBars.Count();
                                // The level for the slices is the highest high of the last
                                // NumberOfLinesToBreak bars.
                                maxMin = GetReversalPrice(pbBars, barCount, NumberOfLinesToBreak, true);
                                // Only the newest split.Count() - 1 rows, the slices, take this
                                // level; the shortened bar keeps its own.
                                for (var sx = 0; sx < split.Count() - 1; sx++)
                                {
                                    pbBars[barCount - (1 + sx)].ReversalPrice = maxMin;
                                }
                            }

                            isCandleAddHandledHere = true;
                        }
                        else if (pbBars.Count() <= NumberOfLinesToBreak && pbBars.Count() > 0 && !isCandleAddHandledHere)
                        {
                            barCount = pbBars.Count();
                            history = new LineBreakRow() {Ticker = Ticker};
                            pbBars[barCount - 1].BarEndDate = BasketDates[i];
                            history.BarHigh = pbBars[barCount - 1].BarLow;
                            if (BasketPrices[i, 0] < history.BarHigh)
                                history.BarLow = BasketPrices[i, 0];
                            else
                                history.BarLow = BasketPrices[i, 3];
                            history.BarStartDate = BasketDates[i];
                            history.BarEndDate = BasketDates[i];
                            history.IsGain = false;
                            history.BarPrice = history.BarLow;
                            history.TypeTag = "ED" + barCount.ToString();
                            splitCount++;
                            history.PbCounter = barCount;
                            // The ED bar's level is the first bar's high. A split is appended as
                            // SplitTest returns it.
                            var maxMin = pbBars[0].BarHigh;
                            history.ReversalPrice = maxMin;
                            var split = SplitTest(history, standardDeviation, maxMin, NumberOfLinesToBreak);
                            if (split == null)
                                pbBars.Add(history);
                            else
                            {
                                pbBars.AddRange(split);
                            }

                            isCandleAddHandledHere = true;
                        }
                    }

                    // The newest row records the move size in effect if it has none yet; rows
                    // produced by SplitTest already carry the size they were cut with.
                    if (pbBars[(pbBars.Count() - 1)].SplitSize == 0)
                    {
                        pbBars[(pbBars.Count() - 1)].SplitSize = standardDeviation;
                    }
                }
            }

            return pbBars;
        }

        /// <summary>
        /// Copies each Ohlc into a row with column 0 close, 1 open, 2 high and 3 low, takes each
        /// date from PricePowerDate, then delegates with the same parameters. Returns null for null
        /// input.
        /// </summary>
        public static List<LineBreakRow> GetHybridLineBreakReversal(string Ticker, Ohlc[] PriceInfo,
            int NumberOfLinesToBreak, double NumberOfSDsFromTheMean, int SdLookback, double sdsFromTheMeanStop)
        {
            if (PriceInfo == null) return null;
            var numRows = PriceInfo.Length;
            var pxDates = new double[numRows, 4];
            var dates = new DateTime[numRows];
            for (var i = 0; i < numRows; i++)
            {
                pxDates[i, 0] = PriceInfo[i].Close;
                pxDates[i, 1] = PriceInfo[i].Open;
                pxDates[i, 2] = PriceInfo[i].High;
                pxDates[i, 3] = PriceInfo[i].Low;
                dates[i] = PriceInfo[i].PricePowerDate;
            }

            return GetHybridLineBreakReversal(Ticker, pxDates, dates, NumberOfLinesToBreak, NumberOfSDsFromTheMean,
                SdLookback, sdsFromTheMeanStop);
        }

        /// <summary>
        /// Returns the highest BarHigh (isMax) or the lowest BarLow of the numberOfLinesToBreak
        /// rows ending at index barCount - 1, so barCount must be at least numberOfLinesToBreak.
        /// Example: highs 10, 12, 11 in the last three rows with three lines gives 12. With
        /// numberOfLinesToBreak zero or less it returns double.MinValue or double.MaxValue.
        /// </summary>
        static double GetReversalPrice(List<LineBreakRow> pbBars, int barCount, int numberOfLinesToBreak, bool isMax)
        {
            double xxx;
            int x;
            if (isMax)
            {
                xxx = double.MinValue;
                for (x = 1; x <= numberOfLinesToBreak; x++)
                {
                    if (pbBars[barCount - x].BarHigh > xxx)
                        xxx = pbBars[barCount - x].BarHigh;
                }
                return xxx;
            }
            xxx = double.MaxValue;
            for (x = 1; x <= numberOfLinesToBreak; x++)
            {
                if (pbBars[barCount - x].BarLow < xxx)
                    xxx = pbBars[barCount - x].BarLow;
            }
            return xxx;
        }

        /// <summary>
        /// Cuts a bar taller than maxMoveBeforeSplit into slices of exactly that height, peeled
        /// from its far end: the top of an up bar, the bottom of a down bar. Returns the shortened
        /// bar followed by its slices, or null when no split happens. The bar passed in is changed
        /// in place either way.
        /// </summary>
        private static List<LineBreakRow> SplitTest(LineBreakRow candleToTest, double maxMoveBeforeSplit, double reversalPx, int numberOfLinesToBreak)
        {
            List<LineBreakRow> rowHits = null;
            // Splitting is skipped for a non-positive size, an infinite BarHigh, or a size no more
            // than reversalPx / 5000. For a level of 100, the size must exceed 0.02.
            if ((maxMoveBeforeSplit > 0)
                && !double.IsInfinity(candleToTest.BarHigh)
                && maxMoveBeforeSplit > reversalPx / 5000)
            {
                var movement = double.MaxValue;
                if (candleToTest.BarHigh - candleToTest.BarLow > maxMoveBeforeSplit)
                {
                    rowHits = new List<LineBreakRow>();
                    // Each pass removes one slice. It stops when the remaining height is at most
                    // the size, after ten slices, or if the bar's tag carries a slice marker.
                    // Example: an up bar from 100 to 106.5 with size 2 gives slices 104.5–106.5,
                    // 102.5–104.5 and 100.5–102.5, leaving 100–100.5.
                    while (movement > maxMoveBeforeSplit && !candleToTest.TypeTag.Contains("SUn") && !candleToTest.TypeTag.Contains("SDn") && rowHits.Count() < 10)
                    {
                        var newR = new LineBreakRow();
                        var barLow = candleToTest.BarLow;
                        var barHigh = candleToTest.BarHigh;
                        // Each slice inherits the bar's dates, direction and ticker, and both the
                        // slice and the bar record the size used.
                        newR.BarEndDate = candleToTest.BarEndDate;
                        newR.BarStartDate = candleToTest.BarStartDate;
                        newR.IsGain = candleToTest.IsGain;
                        newR.Ticker = candleToTest.Ticker;
                        newR.SplitSize = maxMoveBeforeSplit;
                        candleToTest.SplitSize = maxMoveBeforeSplit;
                        newR.TypeTag = "SR";
                        double newVal;
                        if (candleToTest.IsGain)
                        {
                            newVal = candleToTest.BarHigh - maxMoveBeforeSplit;
                            // movement is the height left on the bar after this cut, and it drives
                            // the loop test.
                            movement = newVal - barLow;
                            newR.BarHigh = candleToTest.BarHigh;
                            newR.BarLow = newVal;
                            newR.BarPrice = 0;
                            newR.TypeTag = "SUn ";
                            candleToTest.BarHigh = newVal;
                            candleToTest.BarLow = barLow;
                            if (!candleToTest.TypeTag.Contains("SUt"))
                                candleToTest.TypeTag += "SUt ";
                        }
                        else
                        {
                            // For a down bar, the slice takes the bottom band and the bar's low
                            // rises by one size.
                            newVal = candleToTest.BarLow + maxMoveBeforeSplit;
                            newR.BarLow = candleToTest.BarLow;
                            newR.BarHigh = newVal;
                            newR.BarPrice = 0;
                            newR.TypeTag = "SDn ";
                            movement = barHigh - newVal;
                            candleToTest.BarLow = newVal;
                            if (!candleToTest.TypeTag.Contains("SDt"))
                                candleToTest.TypeTag += "SDt ";
                        }
                        // Every slice starts with the caller's level. The tag suffix is the
                        // slice's index in creation order.
                        newR.ReversalPrice = reversalPx;
                        newR.TypeTag += rowHits.Count().ToString();
                        rowHits.Add(newR);
                    }
                }
            }

            if (rowHits != null)
            {
                // The original bar's tag gets the slice count appended.
                candleToTest.TypeTag += rowHits.Count().ToString();
                var lastNew = rowHits.Last();
                // A leftover shorter than a third of the size is merged: the leftover and the
                // nearest slice split their combined span equally. In the example, the 0.5
                // leftover is under 0.667, so the span 100–102.5 is divided at 101.25.
                if (candleToTest.BarHigh - candleToTest.BarLow < maxMoveBeforeSplit / 3)
                    if (candleToTest.IsGain)
                    {
                        var dif = lastNew.BarHigh - candleToTest.BarLow;
                        var hf = candleToTest.BarLow + dif / 2;
                        candleToTest.BarHigh = hf;
                        lastNew.BarLow = hf;
                    }
                    else
                    {
                        var dif = candleToTest.BarHigh - lastNew.BarLow;
                        var hf = candleToTest.BarHigh - dif / 2;
                        candleToTest.BarLow = hf;
                        lastNew.BarHigh = hf;
                    }

                // The shortened bar takes the caller's level too, before the count-based override
                // below.
                candleToTest.ReversalPrice = reversalPx;

                rowHits.Add(candleToTest);
                // Reversing puts the shortened bar first and the slices after it, nearest first,
                // so rows run upward for a gain and downward for a loss.
                rowHits.Reverse();
                // With at least numberOfLinesToBreak rows, every row's level becomes the BarLow
                // (gain) or BarHigh (loss) of the row numberOfLinesToBreak places from the end,
                // which is the extreme among the last numberOfLinesToBreak pieces. PbCounter then
                // counts up from the original bar's value. Example: four rows and three lines on a
                // gain give the BarLow of row 1.
                if (rowHits.Count() > numberOfLinesToBreak - 1)
                {
                    var i = 0;
                    foreach (var s in rowHits)
                    {

                        if (candleToTest.IsGain)
                            s.ReversalPrice = rowHits[rowHits.Count() - numberOfLinesToBreak].BarLow;
                        else
                            s.ReversalPrice = rowHits[rowHits.Count() - numberOfLinesToBreak].BarHigh;
                        s.PbCounter = candleToTest.PbCounter+ i;
                        i++;
                    }
                }

            }
            return rowHits;
        }
    }
}
