/*
 * Computes smoothed series over lists of DateValue points: TrendPowerMa writes a linearly weighted
 * average into each point's MaValue, and ema builds a new array whose Value is an exponential
 * average seeded by plain averages. Both walk a window backwards from the current index, so the
 * period decides how many earlier entries must exist, and neither checks the list length.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SectorRotationApp.Shared.Models;

namespace SectorRotationApp.Providers.Calculation
{
    public static class MovingAverage
    {
        /// <summary>
        /// Weights run from MovingAveragePeriod on the current point down to 1 on the oldest in the
        /// window; with period 3 at index 5 the result is (3*v5 + 2*v4 + 1*v3) / 6. Points before
        /// index MovingAveragePeriod keep whatever MaValue they already had.
        /// </summary>
        public static List<DateValue> TrendPowerMa(int MovingAveragePeriod, List<DateValue> trendPowerResult)
        {
            DateValue[] data = trendPowerResult.ToArray();

            for (int counter = data.Count(), startingCounter = MovingAveragePeriod; startingCounter < counter; startingCounter++)
            {
                double num = 0.0;
                int denominator = 0;
                DateValue dv = new DateValue();
                for (int i = 0; i < MovingAveragePeriod; i++)
                {
                    num += data[startingCounter - i].Value * (MovingAveragePeriod - i);
                    denominator += (MovingAveragePeriod - i);
                }

                data[startingCounter].MaValue = num / denominator;
            }

            return data.ToList();

        }

        /// <summary>
        /// Needs at least MovingAveragePeriod + 1 input points, because the seeding loop indexes
        /// position MovingAveragePeriod directly.
        /// </summary>
        public static MovingAverageResult ema(int MovingAveragePeriod, List<DateValue> inputDateValues)
        {
            int countInputDates = inputDateValues.Count();
            DateValue[] resultDateValues = new DateValue[countInputDates];

            double emaMultiplier = 2.0 / (MovingAveragePeriod + 1);
            // this must be a simple MA
            for (int counter = 0; counter <= MovingAveragePeriod; counter++)
            {
                double sum = 0;
                DateValue dv = new DateValue();
                // For counter up to the period, this sums the values at indices counter down to 1,
                // and the sum is then divided by counter.
                int denominator = Math.Min(counter, MovingAveragePeriod);

                for (int backCounter = 0; backCounter < denominator; backCounter++)
                { 
                    sum += inputDateValues[counter - backCounter].Value;
                }

                dv.Ticker = inputDateValues[counter].Ticker;
                dv.Value = sum / counter;
                dv.Date = inputDateValues[counter].Date;
                resultDateValues[counter] = dv;

            }

            // now we are switching over and calculating the real EMA
            for (int counter = MovingAveragePeriod + 1; counter < countInputDates; counter++)
            {
                // Each step moves the previous result toward the new value by emaMultiplier; with
                // period 9 the multiplier is 0.2, so a previous 10 and a value 15 give 11.
                DateValue dv = new DateValue()
                                {
                                    Ticker = inputDateValues[counter].Ticker,
                                    Value = (emaMultiplier * (inputDateValues[counter].Value - resultDateValues[counter - 1].Value) + resultDateValues[counter - 1].Value),
                                    Date = inputDateValues[counter].Date
                                };

                resultDateValues[counter] = dv;
            }

            MovingAverageResult result = new MovingAverageResult()
            {
                ResultDateValues = resultDateValues,
                MovingAveragePeriod = MovingAveragePeriod
            };

            return result;

        }
    }
}
