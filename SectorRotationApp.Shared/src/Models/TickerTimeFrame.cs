/*
 * Identifies one entry by ticker, pair, time frame and setup, and carries flags for its
 * calculation state. Equality and hashing use only those four fields, with a null pair treated as
 * empty. Two instances that differ only in their flags therefore match as keys in dictionaries and
 * sets. The == operator, the typed Equals and the object Equals agree.
 */
using System;
using System.Collections.Generic;

namespace SectorRotationApp.Shared.Models
{
    public class TickerTimeFrame : IEquatable<TickerTimeFrame>
    {
        public string Ticker;
        public string Pair;
        public int TimeFrame;
        public string Setup;
        public bool IsCalculated;
        public bool IsCalculatedShort;
        public bool isGood;
        public bool isCalled;
        public bool isCalledShort;

        /// <summary>
        /// Maps null to empty and returns any other string unchanged, so a pair of null and a pair
        /// of "" compare equal.
        /// </summary>
        public static string NormalizePair(string pair)
        {
            return string.IsNullOrEmpty(pair) ? string.Empty : pair;
        }

        public TickerTimeFrame(string ticker, string pair, int timeFrame, string setup = "")
        {
            Ticker = ticker;
            Pair = NormalizePair(pair);
            TimeFrame = timeFrame;
            // A null setup is stored as empty, so later hashing of Setup has a string to work on.
            Setup = setup ?? string.Empty;
        }

        public TickerTimeFrame(string ticker, string pair, int timeFrame, string setup, bool? isCalculated, bool? iscalculatedShort = null) : this(ticker, pair, timeFrame, setup)
        {
            // Only supplied flags are copied, and a null argument leaves its flag at the default
            // of false.
            if (isCalculated.HasValue) IsCalculated = isCalculated.Value;
            if (iscalculatedShort.HasValue) IsCalculatedShort = iscalculatedShort.Value;
        }

        public override bool Equals(object other)
        {
            if (other is TickerTimeFrame item)
            {
                if (other == null) return false;
                if (ReferenceEquals(this, other)) return true;
                return Ticker == item.Ticker &&
                       TimeFrame == item.TimeFrame &&
                       NormalizePair(Pair) == NormalizePair(item.Pair) &&
                       Setup == item.Setup;
            }
            return false;
        }

        public bool Equals(TickerTimeFrame other)
        {
            if (other == null) return false;
            if (ReferenceEquals(this, other)) return true;
            return Ticker == other.Ticker &&
                   TimeFrame == other.TimeFrame &&
                   NormalizePair(Pair) == NormalizePair(other.Pair) &&
                   Setup == other.Setup;
        }

        public override string ToString()
        {
            return "TickerTimeFrame: " + Ticker + " TimeFrame: " + TimeFrame + " Pair: " + Pair + " Setup: " + Setup;
        }

        public static bool operator ==(TickerTimeFrame left, TickerTimeFrame right)
        {
            // EqualityComparer.Default checks for null first: two null operands are equal and one
            // null is not. Otherwise it calls the typed Equals.
            return EqualityComparer<TickerTimeFrame>.Default.Equals(left, right);
        }

        public static bool operator !=(TickerTimeFrame left, TickerTimeFrame right)
        {
            return !(left == right);
        }

        public int GetHashCode(TickerTimeFrame obj)
        {
            if (obj == null) return 0;
            unchecked
            {
                int hash = 17;
                hash = hash * 23 + Ticker.GetHashCode();
                hash = hash * 23 + (string.IsNullOrEmpty(Pair) ? 0 : Pair.GetHashCode());
                hash = hash * 23 + TimeFrame;
                hash = hash * 23 + Setup.GetHashCode();
                return hash;
            }
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Combines the same fields that Equals compares, starting at 17 and multiplying by
                // 23 at each step. Unchecked lets the sum wrap on overflow instead of throwing. A
                // null or empty Pair adds 0, matching NormalizePair, so equal keys hash alike.
                int hash = 17;
                hash = hash * 23 + Ticker.GetHashCode();
                hash = hash * 23 + (string.IsNullOrEmpty(Pair) ? 0 : Pair.GetHashCode());
                hash = hash * 23 + TimeFrame;
                hash = hash * 23 + Setup.GetHashCode();
                return hash;
            }
        }

    }

}
