using System;

namespace SectorRotationApp.Providers.Calculation
{
    public static class CalcColour
    {
        /// <summary>
        /// Cell colour value for the colour converters: 5 for the strongest trend down to 245 for
        /// none; grey cells stay pale, 195 to 245. Strength is the true strength (-100 to 100) in
        /// the cell's own direction, so a rise of 100 on a gain or of -100 on a loss is strongest.
        /// </summary>
        public static int GetColourFromTrendPower(double trendPower, bool isGain, bool isGrey)
        {
            double strength = Math.Max(0, Math.Min(100, isGain ? trendPower : -trendPower));
            if (isGrey)
            {
                return (int)Math.Round(245 - strength * 0.5);
            }
            return (int)Math.Round(245 - strength * 2.4);
        }
    }
}
