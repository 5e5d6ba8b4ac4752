/*
 * Computes Wilder-style relative strength index series for one ticker from an array of bars. One
 * method works on closing prices and one on opening prices, with otherwise identical steps. Each
 * method seeds average gain and loss from a sum of bar-to-bar changes at the first output bar. It
 * then smooths each later bar from the previous output entry, so entries must be built in date
 * order. Each entry carries the ticker, the bar date, both averages and the index value.
 */
using SectorRotationApp.Shared.Models;
using System.Collections.Generic;

namespace SectorRotationApp.Providers.Calculation
{
    public static class Rsi
    {
        
        public static List<DateValue> GetRSIClose(string Ticker, int LongPeriod, Ohlc[] PriceInfo, SettingsClass CurrentSettings)
        {
            // Output needs at least LongPeriod + 2 bars, because the loop starts at LongPeriod +
            // 1. With exactly LongPeriod + 1 bars the guard passes but the loop body never runs,
            // and an empty list is returned.
            int cnt = PriceInfo.GetLength(0);
            // i counts the entries already added, so RSI[i - 1] is the entry for the previous bar;
            // i always equals index - (LongPeriod + 1).
            int i = 0;
            List<DateValue> RSI = new List<DateValue>();

            // gain and loss are running totals used only while seeding the first output bar.
            double gain = 0;
            double loss = 0;
            double move;
            if (cnt > LongPeriod)
            {
                for (int index = LongPeriod + 1; index < cnt; index++)  //calc RSI
                {
                    DateValue dateval = new DateValue();
                    dateval.Ticker = Ticker;
                    dateval.Date = PriceInfo[index].PricePowerDate;
                    // The first output bar seeds the averages from a window of raw changes; every
                    // later bar is smoothed from its predecessor.
                    if (index == LongPeriod + 1)
                    {
                        // _loop_index runs from LongPeriod down to 0, so the changes summed run
                        // from bar 1 minus bar 0 up to bar LongPeriod + 1 minus bar LongPeriod,
                        // oldest first; falls are added to loss as positive amounts.
                        for (int _loop_index = LongPeriod; _loop_index >= 0; _loop_index += -1)
                        {
                            move = PriceInfo[index - _loop_index].Close - PriceInfo[index - (_loop_index + 1)].Close;
                            if (move >= 0)
                            {
                                gain = gain + move;

                            }
                            else
                            {
                                loss = loss - move;
                            }

                        }

                        // Both totals are divided by LongPeriod to give the seed averages stored
                        // on this first entry.
                        dateval.avgGain = gain / LongPeriod;
                        dateval.avgLoss = loss / LongPeriod;
                    }
                    else
                    {
                        // Wilder smoothing: new average = (previous average × (LongPeriod − 1) +
                        // today's gain or loss) / LongPeriod, and the side that did not move adds
                        // 0. For example, with LongPeriod 14, a previous avgGain of 1.0 and a rise
                        // of 2.4: (13 + 2.4) / 14 = 1.1.
                        move = PriceInfo[index].Close - PriceInfo[index - 1].Close;
                        // A zero change takes this branch as a gain of 0, so both averages simply
                        // decay.
                        if (move >=0)
                        {
                            dateval.avgLoss = (RSI[i - 1].avgLoss * (LongPeriod - 1) + 0) / LongPeriod;
                            dateval.avgGain = (RSI[i - 1].avgGain * (LongPeriod - 1) + move) / LongPeriod;

                        }
                        else
                        {
                            dateval.avgLoss = (RSI[i - 1].avgLoss * (LongPeriod - 1) - move) / LongPeriod;
                            dateval.avgGain = (RSI[i - 1].avgGain * (LongPeriod - 1) + 0) / LongPeriod;
                        }
                    }

                    // RS is avgGain / avgLoss and the index is 100 − 100 / (1 + RS); for example,
                    // avgGain 2 and avgLoss 1 give 100 − 33.33 = 66.67.
                    if (dateval.avgLoss != 0)
                    {
                        dateval.Value = 100 - (100 / (1 + dateval.avgGain / dateval.avgLoss));

                    }
                    else
                    {
                        // With no average loss the division is skipped and the index is pinned at
                        // 100, even when prices have not moved at all.
                        dateval.Value = 100;
                    }

                    i += 1;
                    RSI.Add(dateval);

                }
            }

            return RSI;

        }
        /// <summary>
        /// Follows the same steps as GetRSIClose but reads Open prices; the two methods must be
        /// changed together to stay consistent.
        /// </summary>
        public static List<DateValue> GetRsiOpen(string Ticker, int LongPeriod, Ohlc[] PriceInfo, SettingsClass CurrentSettings)
        {
            int cnt = PriceInfo.GetLength(0);
            int i = 0;
            List<DateValue> RSI = new List<DateValue>();

            double gain = 0;
            double loss = 0;
            double move=0;
            if (cnt > LongPeriod)
            {
                for (int index = LongPeriod + 1; index < cnt; index++)  //calc RSI
                {
                    DateValue dateval = new DateValue();
                    dateval.Ticker = Ticker;
                    dateval.Date = PriceInfo[index].PricePowerDate;
                    if (index == LongPeriod + 1)
                    {
                        // Uses the same seed window as the close version, applied to opening
                        // prices.
                        for (int _loop_index = LongPeriod; _loop_index >= 0; _loop_index += -1)
                        {
                            move = PriceInfo[index - _loop_index].Open - PriceInfo[index - (_loop_index + 1)].Open;
                            if (move >= 0)
                            {
                                gain = gain + move;

                            }
                            else
                            {
                                loss = loss - move;
                            }

                        }

                        dateval.avgGain = gain / LongPeriod;
                        dateval.avgLoss = loss / LongPeriod;
                    }
                    else
                    {
                        // Smooths from the previous entry using the open-to-open change, as the
                        // close version does with closes.
                        move = PriceInfo[index].Open - PriceInfo[index - 1].Open;
                        if (move >=0)
                        {
                            dateval.avgLoss = (RSI[i - 1].avgLoss * (LongPeriod - 1) + 0) / LongPeriod;
                            dateval.avgGain = (RSI[i - 1].avgGain * (LongPeriod - 1) + move) / LongPeriod;

                        }
                        else
                        {
                            dateval.avgLoss = (RSI[i - 1].avgLoss * (LongPeriod - 1) - move) / LongPeriod;
                            dateval.avgGain = (RSI[i - 1].avgGain * (LongPeriod - 1) + 0) / LongPeriod;
                        }
                    }

                    if (dateval.avgLoss != 0)
                    {
                        dateval.Value = 100 - (100 / (1 + dateval.avgGain / dateval.avgLoss));

                    }
                    else
                    {
                        dateval.Value = 100;
                    }

                    i += 1;
                    RSI.Add(dateval);

                }
            }

            return RSI;

        }

    }
}
