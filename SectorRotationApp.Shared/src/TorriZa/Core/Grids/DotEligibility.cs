/*
 * Decides whether a candle on a grid gets circle dots, from one DotEligibilityInput per candle.
 * ShouldShowCircles first applies score limits, then defers to ShouldSuppressDots.
 * ShouldSuppressDots runs label checks, a momentum check and an adverse-close check in turn, and
 * these reuse the small label and direction helpers. Every method is static and keeps no state,
 * and a null input never produces circles.
 */
using System;

namespace TorriZa.Core.Grids
{
    public sealed class DotEligibilityInput
    {
        public int AlgoScore { get; set; }
        public double PivotScore { get; set; }
        public string StatusLabel { get; set; }
        public bool IsGrey { get; set; }
        public double TrendPowerVelocity { get; set; }
        public bool IsGain { get; set; }
        public bool IsGreyGain { get; set; }
        public double High { get; set; }
        public double Low { get; set; }
        public double Close { get; set; }
        public double MaxSizeBeforeSplit { get; set; }
        public double AlgoSize { get; set; }

        public DotEligibilityInput()
        {
            StatusLabel = string.Empty;
        }
    }

    public static class DotEligibility
    {
        /// <summary>
        /// The candle's High-Low range must be at least this fraction of the split size to count as
        /// appreciable.
        /// </summary>
        private const double MinAppreciableCandleRangeRatio = 0.25;

        public static bool IsWatchLabel(string label)
        {
            return !string.IsNullOrEmpty(label)
                && label.EndsWith("-Watch", StringComparison.Ordinal);
        }

        public static bool IsRangeLabel(string label)
        {
            return string.Equals(label, "Range", StringComparison.Ordinal);
        }

        public static bool ShouldSuppressDotLabel(string label)
        {
            return IsWatchLabel(label) || IsRangeLabel(label);
        }

        public static bool IsFirstColourChangeCandle(string statusLabel)
        {
            return string.Equals(statusLabel, "NewUp", StringComparison.Ordinal)
                || string.Equals(statusLabel, "NewDown", StringComparison.Ordinal);
        }

        /// <summary>
        /// Grey candles take their direction from IsGreyGain instead of IsGain. True means an up
        /// trend.
        /// </summary>
        public static bool GetTrendDirection(bool isGain, bool isGrey, bool isGreyGain)
        {
            return isGrey ? isGreyGain : isGain;
        }

        public static bool IsMomentumWeakening(DotEligibilityInput input)
        {
            // A NewUp or NewDown candle is never treated as weakening, even when its velocity is
            // negative.
            if (input == null || IsFirstColourChangeCandle(input.StatusLabel))
                return false;

            return input.TrendPowerVelocity < 0;
        }

        public static bool HasAdverseCloseOnAppreciableCandle(DotEligibilityInput input)
        {
            if (input == null)
                return false;

            double rawRange = input.High - input.Low;
            if (rawRange <= 0)
                return false;

            // A non-positive split size falls back to the absolute AlgoSize. If both are zero,
            // the check below treats the candle as not appreciable.
            double maxSizeBeforeSplit = input.MaxSizeBeforeSplit <= 0
                ? Math.Abs(input.AlgoSize)
                : input.MaxSizeBeforeSplit;
            // For example, High 105 and Low 100 give a range of 5. A split size of 20 gives a
            // ratio of 0.25, which passes. A split size of 21 gives about 0.238, which returns
            // false.
            if (maxSizeBeforeSplit <= 0 || rawRange / maxSizeBeforeSplit < MinAppreciableCandleRangeRatio)
                return false;

            // With a range of 5 the threshold is 0.5. In an up trend, a close at or below 100.5 is
            // adverse. In a down trend, a close at or above 104.5 is adverse.
            double adverseThreshold = rawRange / 10.0;
            bool trendDirection = GetTrendDirection(input.IsGain, input.IsGrey, input.IsGreyGain);

            if (trendDirection)
                return input.Close <= input.Low + adverseThreshold;

            return input.Close >= input.High - adverseThreshold;
        }

        public static bool ShouldSuppressDots(DotEligibilityInput input)
        {
            if (input == null)
                return true;

            // Grey candles are suppressed outright, before any of the later checks run.
            if (input.IsGrey || ShouldSuppressDotLabel(input.StatusLabel))
                return true;

            if (string.Equals(input.StatusLabel, "WeakRed", StringComparison.Ordinal)
                || string.Equals(input.StatusLabel, "WeakBlue", StringComparison.Ordinal))
            {
                return true;
            }

            if (IsMomentumWeakening(input))
                return true;

            if (HasAdverseCloseOnAppreciableCandle(input))
                return true;

            return false;
        }

        public static bool ShouldShowCircles(DotEligibilityInput input)
        {
            if (input == null)
                return false;

            // Both score limits are checked before suppression. An AlgoScore of 11 or more passes,
            // and a PivotScore must be 59 or less.
            if (input.AlgoScore <= 10)
                return false;

            if (input.PivotScore > 59)
                return false;

            if (ShouldSuppressDots(input))
                return false;

            return true;
        }
    }
}
