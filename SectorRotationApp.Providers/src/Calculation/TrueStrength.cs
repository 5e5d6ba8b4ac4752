/*
 * Computes a true strength index series for one ticker from bar prices, with one method over
 * closes and one over opens. Each method builds a bar-to-bar momentum list and double-smooths it,
 * first with a long-period and then a short-period exponential moving average. It then overwrites
 * that same list with absolute values and double-smooths it again. Each output value is 100 times
 * the smoothed momentum divided by the smoothed absolute momentum for that bar.
 */
using SectorRotationApp.Shared.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SectorRotationApp.Providers.Calculation
{
    class TrueStrength
    {
        public static List<DateValue> GetTrueStrengthClose(string Ticker, int ShortPeriod, int LongPeriod, Ohlc[] PriceInfo, SettingsClass CurrentSettings)
        {
            List<DateValue> trueStrength = new List<DateValue>();
            // trueStrength_ holds the raw closes as DateValue items, so each momentum can be taken
            // as the difference from the previous entry.
            List<DateValue> trueStrength_ = new List<DateValue>();
            List<DateValue> momentumAllDays = new List<DateValue>();

            for (int i = 0; i < PriceInfo.GetLength(0); i++)
            {
                DateValue dateval = new DateValue();
                DateValue dv = new DateValue();
                dateval.Ticker = Ticker;
                dv.Ticker = Ticker;
                dv.Date = PriceInfo[i].PricePowerDate;
                dateval.Date = dv.Date;
                dv.Value = PriceInfo[i].Close;
                trueStrength_.Add(dv);
                // Bar 0 has no previous price, so its momentum Value is left unset but it still
                // gets an entry, keeping momentumAllDays the same length and order as PriceInfo.
                if (i > 0)
                {
                    dateval.Value = trueStrength_[i].Value - trueStrength_[i - 1].Value;
                }
                momentumAllDays.Add(dateval); 
            }

            // Smoothing runs long period first, then short period over that result.
            MovingAverageResult TSI1 = MovingAverage.ema(LongPeriod, momentumAllDays);
            MovingAverageResult TSI = MovingAverage.ema(ShortPeriod, TSI1.ResultDateValues.ToList());

            // The signed smoothing above must run before this loop, because this loop overwrites
            // momentumAllDays in place with absolute values.
            for (int i = 0; i < PriceInfo.GetLength(0); i++)
            {
                momentumAllDays[i].Value = Math.Abs(momentumAllDays[i].Value);
            }
            MovingAverageResult TSI2 = MovingAverage.ema(LongPeriod, momentumAllDays);
            MovingAverageResult TSI_S = MovingAverage.ema(ShortPeriod, TSI2.ResultDateValues.ToList());
            // Both smoothed results are indexed at every bar position, so this relies on ema
            // returning one entry per input item in the same order; dates are taken from the
            // signed result.
            for (int i = 0; i < PriceInfo.GetLength(0); i++)
            {
                DateValue dateval_ = new DateValue();
                dateval_.Date = TSI.ResultDateValues[i].Date;
                dateval_.Ticker = Ticker;
                // For example, a smoothed momentum of 0.6 over a smoothed absolute momentum of 1.2
                // gives 100 × 0.5 = 50.
                dateval_.Value = 100 * ((TSI.ResultDateValues[i].Value) / (TSI_S.ResultDateValues[i].Value));
                trueStrength.Add(dateval_);
            }

            return trueStrength;
        }
  

        /// <summary>
        /// Follows the same steps as GetTrueStrengthClose but reads Open prices; the two methods
        /// must be changed together.
        /// </summary>
        public static List<DateValue> GetTrueStrengthOpen(string Ticker, int ShortPeriod, int LongPeriod, Ohlc[] PriceInfo, SettingsClass CurrentSettings)
        {
            List<DateValue> trueStrength = new List<DateValue>();
            List<DateValue> trueStrength_ = new List<DateValue>();
            List<DateValue> momentumAllDays = new List<DateValue>();

            for (int i = 0; i < PriceInfo.GetLength(0); i++)
            {
                DateValue dateval = new DateValue();
                DateValue dv = new DateValue();
                dateval.Ticker = Ticker;
                dv.Ticker = Ticker;
                dv.Date = PriceInfo[i].PricePowerDate;
                dateval.Date = dv.Date;
                // Momentum here is the open-to-open change.
                dv.Value = PriceInfo[i].Open;
                trueStrength_.Add(dv);
                if (i > 0)
                {
                    dateval.Value = trueStrength_[i].Value - trueStrength_[i - 1].Value;
                }
                momentumAllDays.Add(dateval);
            }

            MovingAverageResult TSI1 = MovingAverage.ema(LongPeriod, momentumAllDays);
            MovingAverageResult TSI = MovingAverage.ema(ShortPeriod, TSI1.ResultDateValues.ToList());

            // As in the close version, the absolute-value overwrite comes only after the signed
            // series has been smoothed.
            for (int i = 0; i < PriceInfo.GetLength(0); i++)
            {
                momentumAllDays[i].Value = Math.Abs(momentumAllDays[i].Value);
            }
            MovingAverageResult TSI2 = MovingAverage.ema(LongPeriod, momentumAllDays);
            MovingAverageResult TSI_S = MovingAverage.ema(ShortPeriod, TSI2.ResultDateValues.ToList());
            for (int i = 0; i < PriceInfo.GetLength(0); i++)
            {
                DateValue dateval_ = new DateValue();
                dateval_.Date = TSI.ResultDateValues[i].Date;
                dateval_.Ticker = Ticker;
                dateval_.Value = 100 * ((TSI.ResultDateValues[i].Value) / (TSI_S.ResultDateValues[i].Value));
                trueStrength.Add(dateval_);
            }

            return trueStrength;
        }
    }
}
