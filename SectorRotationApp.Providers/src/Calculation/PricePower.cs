/*
 * Derives a per-bar price power reading from a series of OHLC bars. Assigning XOHLC4 stores the
 * bars and clears the cache. The first GetPointPower call then builds fast and slow weighted
 * averages and a VTS series over all bars, and later calls read those arrays by index until new
 * bars arrive. GetPricePower runs GetPointPower over every bar but the last, combining the gap
 * between the averages with VTS.
 */
using SectorRotationApp.Shared.Models;
using System.Collections.Generic;

namespace SectorRotationApp.Providers.Calculation
{
    public class PricePower
    {
        /// <summary>
        /// Holds the two window lengths under the keys LengthFast and LengthSlow; the parameterless
        /// constructor uses 4 and 8.
        /// </summary>
        private readonly Dictionary<string, int> fpArray;
        /// <summary>
        /// True once xMAFast, xMASlow and xVTS match the bars in xOHLC4; the XOHLC4 setter clears
        /// it.
        /// </summary>
        private bool bInit;
        private double[] xMAFast;
        private double[] xMASlow;
        private double[] xVTS;
        private int numberOfPrices;
        private Ohlc[] xOHLC4;
        public bool UseHl2Ma { get; set; }
        public bool UseHl2Tp { get; set; }

        public PricePower()
        {
            fpArray = new Dictionary<string, int>()
            {
                {"LengthFast", 4},
                {"LengthSlow", 8}
            };
        }
        public PricePower(int LengthFast, int LengthSlow)
        {
            fpArray = new Dictionary<string, int>()
            {
                {"LengthFast", LengthFast},
                {"LengthSlow", LengthSlow}
            };
        }

        public Ohlc[] XOHLC4
        {
            // Resets the bar count and bInit, so a second assignment rebuilds the averages from
            // the new bars.
            set {
                xOHLC4 = value;
                numberOfPrices = value.GetLength(0);
                bInit = false;
            }
        }


        /// <summary>
        /// Linearly weighted average of either the close or (High + Low) / 2, with weight
        /// MovingAveragePeriod on the current bar down to 1; for period 4 the weights are 4, 3, 2,
        /// 1 over a divisor of 10. Entries below index MovingAveragePeriod stay 0.
        /// </summary>
        private double[] wma(int MovingAveragePeriod)
        {
            double[] newMovingAveragePeriod = new double[MovingAveragePeriod];
            double[] data = new double[numberOfPrices];

            for (int counter = MovingAveragePeriod; counter < xOHLC4.GetLength(0); counter++)
            {
                double sum = 0;
                int denominator = 0;
                for (int i = 0; i < MovingAveragePeriod; i++)
                { 
                    if (UseHl2Ma)
                    {
                        sum += ((xOHLC4[counter - i].High + xOHLC4[counter - i].Low)/2) * (MovingAveragePeriod - i);
                    }
                    else
                    {
                        sum += xOHLC4[counter - i].Close * (MovingAveragePeriod - i);
                    }

                    denominator += (MovingAveragePeriod - i);
                }

                data[counter] = sum / denominator;
            }

            return data;
        }

        /// <summary>
        /// The final slot stays null because the loop stops one bar short, and each reading carries
        /// the date of the bar after the one it was computed on. With no bars assigned this returns
        /// an empty array.
        /// </summary>
        public PricePowerResult[] GetPricePower()
        {
            PricePowerResult[] pricePower = new PricePowerResult[numberOfPrices];

            for (int counter = 0; counter < numberOfPrices -1; counter++)
            {
                pricePower[counter] = GetPointPower(counter);
                pricePower[counter].PricePowerDate = xOHLC4[counter + 1].PricePowerDate;
            }

            return pricePower;
        }

        public PricePowerResult GetPointPower(int PriceCounter)
        {
            int LengthFast = fpArray["LengthFast"];  // this is length for fast price
            int LengthSlow = fpArray["LengthSlow"];  // this is length for slow price
            // Forces the slow window to be longer than the fast one, so lengths 8 and 8 become 8
            // and 9.
            if (LengthSlow <= LengthFast)
                LengthSlow = LengthFast + 1;

            if (!bInit)
            {
                xMAFast = wma(LengthFast);
                xMASlow = wma(LengthSlow);
                xVTS = Calc_VTS(LengthFast, LengthSlow);
                bInit = true;
            }

            double MAf = xMAFast[PriceCounter];
            double MAs = xMASlow[PriceCounter];
            double VTS = xVTS[PriceCounter];

            // Example: MAf 12, MAs 9 and VTS 4 give price 3, tp 3.5, TpAbs 2 and _vj 1.
            double price = MAf - MAs;
            double tp = (VTS + price) / 2;
            double TpAbs = VTS / 2;
            double _vj = price - TpAbs;

            PricePowerResult result = new PricePowerResult();
            // Readings where VTS is zero or negative are reported as all zeros.
            if (TpAbs > 0)
            {
                result.Ff = price;
                result.Vk = tp;
                result.Vd = TpAbs;
                result.Vj = _vj;
            }
            else
            {
                result.Ff = 0;
                result.Vk = 0;
                result.Vd = 0;
                result.Vj = 0;
            }

            // Just in case there is an outlier, limit the 
            // number to the max allowed (150). This only
            // needs to be done on the Ff.
            if (result.Ff > 150)
            {
                if (TpAbs != 0)
                    result.Ff = 150;
            }

            return result;
        }

        /// <summary>
        /// For each bar from index LengthSlow on, step i takes the mean typical price of the i bars
        /// before that bar, the bar itself excluded; the value is the mean of the first LengthFast
        /// step means minus the mean of all LengthSlow of them. With lengths 2 and 3 and step means
        /// a1, a2, a3 that is (a1 + a2) / 2 - (a1 + a2 + a3) / 3. Earlier bars get 0.
        /// </summary>
        private double[] Calc_VTS(int LengthFast, int LengthSlow)
        {
            double[] vtsValues = new double[numberOfPrices];
            
            for (int barCounter = 0; barCounter < numberOfPrices; barCounter++)
            {
                double sum_tp = 0;
                double _VTS_level4 = 0;
                double xVTS_level3 = 0;
                for (int i = 0; i <= LengthSlow; i++)
                {
                    double tp = 0;
                    if (i != 0) // i = 0, tp = 0
                    {
                        if (barCounter >= LengthSlow)
                        {
                            for (int j = 1; j <= i; j++)
                            {
                                // Typical price is the mean of open, high, low and close unless
                                // UseHl2Tp selects (High + Low) / 2.
                                if (UseHl2Tp)
                                {
                                    tp += ((xOHLC4[barCounter - j].High + xOHLC4[barCounter - j].Low)/2);
                                }
                                else
                                {
                                    tp += (xOHLC4[barCounter - j].Open + xOHLC4[barCounter - j].High + xOHLC4[barCounter - j].Low + xOHLC4[barCounter - j].Close) / 4;
                                }
                            }
                        }
                        tp = tp / i;
                        sum_tp = sum_tp + tp;
                        if (i == LengthFast)
                            _VTS_level4 = sum_tp / LengthFast;
                        if (i == LengthSlow)
                            xVTS_level3 = sum_tp / LengthSlow;
                    }
                    vtsValues[barCounter] = _VTS_level4 - xVTS_level3;
                }
            }

            return vtsValues;
        }
    }
}
