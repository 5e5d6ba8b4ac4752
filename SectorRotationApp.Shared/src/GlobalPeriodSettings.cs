/*
 * Holds shared static settings: a list of period settings, a write-only default trade style flag,
 * a time zone offset that records whether it was assigned, and an asset class lookup table.
 */
using SectorRotationApp.Shared.Models;
using System;
using System.Collections;
using System.Collections.Generic;

namespace SectorRotationApp.Shared
{
    public static partial class GlobalPeriodSettings
    {
        public static List<PeriodSettings> PeriodEnum { get; private set; }
        /// <summary>
        /// Any caller can set this, but only code inside this class can read it.
        /// </summary>
        public static bool DefaultTradeStyle { private get; set; }

        private static TimeSpan _tzOffset;
        public static TimeSpan tzOffset
        {
            get
            {
                return _tzOffset;
            }
            set
            {
                _tzOffset = value;
                // Records that the offset was assigned, so a deliberately set zero offset can be
                // told apart from the unassigned default of TimeSpan.Zero.
                tzSet = true;
            }
        }
        public static bool tzSet { get; private set; }

        public static readonly System.Collections.Hashtable AssetClassLookup;
    }
}
